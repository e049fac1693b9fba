using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace _valmeTia {
	class Class7 {
		public string[] dbData = new string[] { "" };
		public string[] tempDbData = new string[] { "" };
		public string[] tempDbData2 = new string[] { "" };
		public string[] tempDbData3 = new string[] { "" };
		public string[] tempDbData4 = new string[] { "" };
		public string[] tempDbData5 = new string[] { "" };
		public string[] tempDbData6 = new string[] { "" };
		public string[] tempDbData11 = new string[] { "" };
		public string[] tempDbData12 = new string[] { "" };
		public string[] tempDbData13 = new string[] { "" };
		public string[] tempDbData14 = new string[] { "" };
		public string[] tempDbData15 = new string[] { "" };
		public string[] tempDbData16 = new string[] { "" };
		public string[] tempDbData17 = new string[] { "" };

		string gS = "";
		string txt1 = "";
		string txt2 = "";

		Autodesk.Civil.ApplicationServices.CivilDocument CivDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

		public int login = 0;
		Autodesk.AutoCAD.ApplicationServices.Document AcadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
		Autodesk.AutoCAD.EditorInput.Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
		Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

		public string erkanLorbeto = string.Empty;

		public System.Collections.Generic.List<string[]> liste = new System.Collections.Generic.List<string[]>();
		public System.Collections.Generic.List<string> F1
		{
			get;
			set;
		}
		private string[] a;
		private string[] b;
		private string[] c;
		double l = Math.Pow(5.47, 1) - Math.Sqrt(10.4976) - 2.23;

		public string temp
		{
			get;
			set;
		}
		public string tempGn
		{
			get;
			set;
		}
		public string tempInf1
		{
			get;
			set;
		}
		public string tempInf2
		{
			get;
			set;
		}
		public string tempInf3
		{
			get;
			set;
		}
		public string tempInf11
		{
			get;
			set;
		}
		public string tempInf12
		{
			get;
			set;
		}
		public string tempInf13
		{
			get;
			set;
		}
		public string tempInf14
		{
			get;
			set;
		}
		public string tempInf15
		{
			get;
			set;
		}
		public string tempInf16
		{
			get;
			set;
		}
		public string tempInf17
		{
			get;
			set;
		}
		private string traveller0
		{
			get;
			set;
		}
		private string travelleR1
		{
			get;
			set;
		}
		private string travelleR2
		{
			get;
			set;
		}
		private string travelleR3
		{
			get;
			set;
		}
		private string travelleR4
		{
			get;
			set;
		}
		private double intDays
		{
			get;
			set;
		}
		private string surum
		{
			get;
			set;
		}
		private bool E
		{
			get;
			set;
		}
		private bool e
		{
			get;
			set;
		}
		private int lDays
		{
			get;
			set;
		}
		internal void AnaForm_Load()
		{
			setTexts();
			runLang();

			System.Threading.Tasks.Task<BackgroundLicenseLoadResult> loadTask =
				System.Threading.Tasks.Task.Run(() => LoadLicenseDataInBackground());

			EventHandler idleHandler = null;
			// Runs on AutoCAD's main thread through the Idle event, so the loaded data is applied
			// where editor and menu calls are allowed. It keeps returning until the background
			// task has finished.
			idleHandler = (object sender, EventArgs e) =>
			{
				if (!loadTask.IsCompleted)
					return;

				// The handler removes itself before doing any work, so the result is applied only
				// once even if a later step throws.
				Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= idleHandler;

				if (loadTask.IsCanceled) {
					return;
				}

				// A faulted or cancelled load leaves every array at its one-empty-string default
				// and leaves the menus as they were.
				if (loadTask.IsFaulted) {
					try {
						_valmeTia.LicenseV2.LicenseV2Client.DebugLog(
							"CLASS7 BACKGROUND LOAD EXCEPTION | " + loadTask.Exception?.ToString());
					}
					catch { }
					return;
				}

				BackgroundLicenseLoadResult result = loadTask.Result;
				dbData = result.DbData;
				tempDbData = result.TempDbData;
				tempDbData2 = result.TempDbData2;
				tempDbData3 = result.TempDbData3;
				tempDbData4 = result.TempDbData4;
				tempDbData5 = result.TempDbData5;
				tempDbData6 = result.TempDbData6;
				erkanLorbeto = result.LegacyAds ?? string.Empty;

				// Fields are copied from the result before this call because runProcess reads
				// them.
				runProcess(result.V2Decision);
			};

			Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += idleHandler;
		}

		private sealed class BackgroundLicenseLoadResult
		{
			public string[] DbData;
			public string[] TempDbData;
			public string[] TempDbData2;
			public string[] TempDbData3;
			public string[] TempDbData4;
			public string[] TempDbData5;
			public string[] TempDbData6;
			public string LegacyAds;
			public _valmeTia.LicenseV2.LicenseV2Decision V2Decision;
		}

		/// <summary>
		/// Runs on a thread-pool thread, so it only fills a result object and never touches the
		/// editor. Each array starts as a single empty string, so a failed download still gives
		/// runProcess arrays it can loop over. Only WebException is caught here; any other
		/// exception faults the task.
		/// </summary>
		private BackgroundLicenseLoadResult LoadLicenseDataInBackground()
		{
			BackgroundLicenseLoadResult result = new BackgroundLicenseLoadResult
			{
				DbData = new string[] { "" },
				TempDbData = new string[] { "" },
				TempDbData2 = new string[] { "" },
				TempDbData3 = new string[] { "" },
				TempDbData4 = new string[] { "" },
				TempDbData5 = new string[] { "" },
				TempDbData6 = new string[] { "" }
			};

			try {
				sil license = new sil();
				var loaded = license.Sil(
					result.DbData,
					result.TempDbData,
					result.TempDbData2,
					result.TempDbData3,
					result.TempDbData4,
					result.TempDbData5,
					result.TempDbData6);

				result.DbData = loaded.Item1;
				result.TempDbData = loaded.Item2;
				result.TempDbData2 = loaded.Item3;
				result.TempDbData3 = loaded.Item4;
				result.TempDbData4 = loaded.Item5;
				result.TempDbData5 = loaded.Item6;
				result.TempDbData6 = loaded.Item7;
			}
			catch (WebException exception) {
				try {
					_valmeTia.LicenseV2.LicenseV2Client.DebugLog(
						"CLASS7 LEGACY DOWNLOAD ERROR | " + exception.Message);
				}
				catch { }
			}

			// The machine string is built whether or not the download succeeded, because both the
			// V2 check and the legacy table match against it.
			result.LegacyAds = BuildLegacyAds();

			try {
				result.V2Decision = _valmeTia.LicenseV2.LicenseV2Runtime.EvaluateAfterLegacy(result.LegacyAds);
			}
			catch (Exception exception) {
				try {
					_valmeTia.LicenseV2.LicenseV2Client.DebugLog(
						"CLASS7 V2 BACKGROUND EXCEPTION | " + (exception == null ? null : exception.ToString()));
				}
				catch { }
				// A null decision makes runProcess fall back to the legacy table.
				result.V2Decision = null;
			}

			return result;
		}

		void setTexts()
		{
			if (setFs())
			{
				try
				{
					txt1 = F1[5];
					txt2 = F1[6];
				}
				catch (NullReferenceException)
				{
				}
			}
		}

		bool setFs()
		{
			Dil dil = new Dil();
			dil.getSettings();
			// Entry 20 of the loaded language table holds this form's texts. Items 5 and 6 are
			// used below.
			F1 = dil.loadLanguage()[20];
			dil = null;
			return true;
		}
		private string BuildLegacyAds()
		{
			z zd = new z();
			StringBuilder sb = new StringBuilder();
			WP wp = new WP();
			List<string> pieces = wp.Cek();
			if (pieces != null)
			{
				foreach (string piece in pieces)
				{
					sb.Append(piece ?? string.Empty);
				}
			}
			return zd.edt(sb.ToString());
		}

		public void gete()
		{
			erkanLorbeto = BuildLegacyAds();
		}
		/// <summary>
		/// Returns the third entry of tempDbData11 after refreshing the seven arrays. It returns an
		/// empty string if any step throws.
		/// </summary>
		public string gate()
		{
			sil s = new sil();
			string surum = "";
			try
			{
				(this.tempDbData11, this.tempDbData12, this.tempDbData13, this.tempDbData14, this.tempDbData15, this.tempDbData16, this.tempDbData17) = s.Ver(this.tempDbData11, this.tempDbData12, this.tempDbData13, this.tempDbData14, this.tempDbData15, this.tempDbData16, this.tempDbData17);
				surum = this.tempDbData11[2];
			}
			catch
			{
			}
			return surum;
		}
		void yaz(string s)
		{
			ed?.WriteMessage("\n" + s + "\n");
		}

		public void runProcess()
		{
			_valmeTia.LicenseV2.LicenseV2Decision v2 = null;
			try {
				v2 = _valmeTia.LicenseV2.LicenseV2Runtime.EvaluateAfterLegacy(erkanLorbeto);
			}
			catch { }
			runProcess(v2);
		}

		/// <summary>
		/// An authoritative V2 decision always wins and returns early. Only a missing or
		/// non-authoritative decision, or one that throws while being applied, reaches the legacy
		/// table below. Whenever access is refused, expired or unmatched, ten zero rights are
		/// applied.
		/// </summary>
		private void runProcess(_valmeTia.LicenseV2.LicenseV2Decision v2)
		{
			wp(erkanLorbeto);

			try {
				if (v2 != null && v2.Authoritative) {
					string v2Rights = v2.Allow
						? (v2.Rights ?? string.Empty)
						: string.Join(",", Enumerable.Repeat("0", 10));

					if (v2.Allow) {
						bool v2ConfigurationOk = ekoneo(v2Rights, v2.Bdzmn ?? string.Empty, v2.Gn ?? string.Empty,
							v2.Info1 ?? string.Empty, v2.Info2 ?? string.Empty);
						if (!v2ConfigurationOk) {
							// Rights are granted by V2, but the date check failed, so every menu
							// is disabled.
							v2Rights = string.Join(",", Enumerable.Repeat("0", 10));
						}
					}

					Initialization.ApplyMenuRightsFromTemp(v2Rights);
					if (!v2.Allow && !string.IsNullOrWhiteSpace(v2.Message)) {
						ed?.WriteMessage("\nzennorel.NET V2 lisans: " + v2.Message + "\n");
					}
					return;
				}
			}
			catch (Exception v2Exception) {
				try { _valmeTia.LicenseV2.LicenseV2Client.DebugLog("CLASS7 V2 APPLY EXCEPTION | " + (v2Exception == null ? null : v2Exception.ToString())); } catch { }
			}

			bool deneme = false;
			// Each tempDbData row is comma-separated, with the status in field 2 and the device in
			// field 3. The settings for row i are read from tempDbData2 at i+2 to i+6, so that
			// array must hold at least i+7 entries.
			for (int i = 0; i < dbData.Length - 1; i++)
			{
				string[] parts = tempDbData[i].Split(',');
				// Rows with fewer than four fields cannot name a device and are skipped.
				if (parts.Length <= 3) continue;

				string device = parts[3];
				string status = parts[2];
				if (device != erkanLorbeto) continue;

				deneme = true;
				// Status "1" applies the stored rights if the date check passes. Status "0"
				// disables everything. Any other status keeps searching.
				if (status == "1")
				{
					try { _valmeTia.LicenseV2.LicenseV2Runtime.PromptMigrationNoticeAfterLegacyAuthorized(erkanLorbeto); } catch { }
					temp = tempDbData2[i + 2];
					tempGn = tempDbData2[i + 3];
					tempInf1 = tempDbData2[i + 4];
					tempInf2 = tempDbData2[i + 5];
					tempInf3 = tempDbData2[i + 6];
					bool configurationOk = ekoneo(temp, tempGn, tempInf1, tempInf2, tempInf3);
					if (!configurationOk)
					{
						temp = string.Join(",", Enumerable.Repeat("0", 10));
					}
					Initialization.ApplyMenuRightsFromTemp(temp);
					return;
				}
				if (status == "0")
				{
					string deactiveRights = string.Join(",", Enumerable.Repeat("0", 10));
					Initialization.ApplyMenuRightsFromTemp(deactiveRights);
					return;
				}
			}
			// No row matched this machine, so every menu is disabled.
			if (!deneme)
			{
				string noneRights = string.Join(",", Enumerable.Repeat("0", 10));
				Initialization.ApplyMenuRightsFromTemp(noneRights);
			}
		}

		/// <summary>
		/// Unlike runProcess, a matching active row does not return, so later matching rows are
		/// also applied.
		/// </summary>
		public void runProcess0()
		{
			wp(erkanLorbeto);
			for (int i = 0; i < dbData.Length - 1; i++)
			{
				if (tempDbData[i].Split(',').Length > 1)
				{
					if (tempDbData[i].Split(',')[3] == erkanLorbeto && tempDbData[i].Split(',')[2] == "1")
					{
						temp = tempDbData2[i + 2];
						tempGn = tempDbData2[i + 3];
						tempInf1 = tempDbData2[i + 4];
						tempInf2 = tempDbData2[i + 5];
						tempInf3 = tempDbData2[i + 6];
						bool configurationOk = ekoneo(temp, tempGn, tempInf1, tempInf2, tempInf3);
						if (!configurationOk)
						{
							temp = string.Join(",", Enumerable.Repeat(Convert.ToInt32(Math.Round(l, 6)), 10));
							tempGn = "0";
						}
						Initialization.ApplyMenuRightsFromTemp(temp);
					}
					if (tempDbData[i].Split(',')[3] == erkanLorbeto && tempDbData[i].Split(',')[2] == "0")
					{
						string deactiveRights = string.Join(",", Enumerable.Repeat("0", 10));
						Initialization.ApplyMenuRightsFromTemp(deactiveRights);
						return;
					}
				}
			}
		}

		/// <summary>
		/// st0 is the rights list, and st1 is a start date written as year.month.day, with only the
		/// part before any '-' used. st2 is the allowed number of days. Returns true while days
		/// remain. For example, 30 days after the start with st2 = "365", lDays is 335 and the
		/// result is true. If a NullReferenceException occurs, the value of E from the previous
		/// call is returned.
		/// </summary>
		public bool ekoneo(string st0, string st1, string st2, string st3, string st4)
		{
			DateTime bugun = DateTime.Now;
			try
			{
				traveller0 = st0;
				travelleR1 = st1;
				travelleR2 = st2;
				travelleR3 = st3;
				travelleR4 = st4;
				string[] configuredRights = new string[] { "" };

				configuredRights = st0.Split(',');
				int cy = Convert.ToInt32(bugun.Year);
                int cm = Convert.ToInt32(bugun.Month);
                int cd = Convert.ToInt32(bugun.Year);

                int by = Convert.ToInt32(st1.Split('-')[0].Split('.')[0]);
                int bm = Convert.ToInt32(st1.Split('-')[0].Split('.')[1]);
                int bd = Convert.ToInt32(st1.Split('-')[0].Split('.')[2]);

                DateTime buYil = new DateTime(by, bm, bd);
				intDays = (DateTime.Today.Subtract(buYil).TotalDays);

				E = ee(Convert.ToInt32(intDays), Convert.ToInt32(st2));
				lDays = Convert.ToInt32(st2) - Convert.ToInt32(intDays);
			}
			catch (NullReferenceException)
			{
			}
			return E;
		}
		public void sifreKontrol()
		{
			System.Collections.Generic.List<string> cek = new System.Collections.Generic.List<string>();
			cek.Add("SerialNumber");
		}
		/// <summary>
		/// True only when b is strictly greater than a, so on the last allowed day the result is
		/// already false.
		/// </summary>
		bool ee(int a, int b)
		{
			if (((b - a) > 0))
				return true;
			else
				return false;
		}
		void wp(string w)
		{
			chariStan PC = new chariStan();
			System.Random rastsayi = new System.Random();
			int a = rastsayi.Next(1, 9);
			string str = w ?? string.Empty;
			for (int i = 0; i < str.Length; i++)
			{
				var ch = str[i];
			}
		}
		public string BuVersiyon
		{
			get;
			set;
		}

		/// <summary>
		/// Ensures the settings file exists and its first non-blank line names a language, writing
		/// "TR" when the file is missing or empty. Every exception is swallowed so startup
		/// continues.
		/// </summary>
		public void runLang()
		{
			try
			{
				string dosyaYolu = SettingsPath.GetSettingsFilePath();
				if (!File.Exists(dosyaYolu))
				{
					File.WriteAllText(dosyaYolu, "TR", Encoding.UTF8);
					return;
				}
				string[] lines = File.ReadAllText(dosyaYolu, Encoding.UTF8)
					.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				string lang = lines.FirstOrDefault();
				if (string.IsNullOrWhiteSpace(lang))
				{
					File.WriteAllText(dosyaYolu, "TR", Encoding.UTF8);
				}
			}
			catch { }
		}

		void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			UrlHelper.OpenUrl("http://vendor.example");
		}

		void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			UrlHelper.OpenUrl("http://vendor.example/test.aspx");
		}

		void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			UrlHelper.OpenUrl("http://vendorshop.example/urun-kategori/23/eklenti-lisanslari");
		}
	}
}
