/*
 * A dialog that links a TBM machine instance to a Civil 3D alignment, profile and profile view,
 * and stores that link in the drawing as a route binding. On load it reads one repository snapshot
 * of instances and bindings from the active document's database. It then fills the TBM and
 * alignment lists and preselects the requested TBM, or the first one. Picking a TBM restores that
 * TBM's saved alignment. Picking an alignment refills the profile and profile view lists for it
 * and then applies any binding saved for that TBM and alignment pair. Saving writes one binding
 * under a document lock and reloads the binding list, so later lookups see the saved record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia.TBMProgressModulu
{
    public sealed class TbmProfilBaglantiForm : Form
    {
        /// <summary>
        /// TBM name to preselect. OnLoad matches it exactly against the listed names. If it is
        /// blank or not found, the first TBM is selected instead.
        /// </summary>
        private readonly string _initialTbmName;
        private ComboBox cmbTbm;
        private ComboBox cmbAlignment;
        private ComboBox cmbProfile;
        private ComboBox cmbProfileView;
        private CheckBox chkEnabled;
        private Label lblStatus;
        /// <summary>
        /// Both caches come from the repository snapshot. _instances is sorted by name so the TBM
        /// list shows in that order. _bindings is replaced after each save.
        /// </summary>
        private List<TbmMachineInstance> _instances = new List<TbmMachineInstance>();
        private List<TbmRouteBinding> _bindings = new List<TbmRouteBinding>();

        public TbmProfilBaglantiForm(string initialTbmName = null)
        {
            _initialTbmName = initialTbmName;
            BuildUi();
            // The lists are filled on Load, after the handlers are wired. Setting
            // cmbTbm.SelectedIndex during that fill therefore already runs LoadExistingBinding.
            Load += OnLoad;
        }

        /// <summary>
        /// Null when no document is active. Every handler that touches the database checks for this
        /// and stops.
        /// </summary>
        private Database CurrentDatabase => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;

        private void BuildUi()
        {
            Text = "TBM Profil Bağlantısı";
            Width = 650;
            Height = 345;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;

            var lblTbm = new Label { Left = 20, Top = 28, Width = 130, Text = "TBM:" };
            cmbTbm = new ComboBox { Left = 160, Top = 24, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            // Changing the TBM selects its saved alignment. That selection in turn reloads the
            // profile lists through cmbAlignment's own handler.
            cmbTbm.SelectedIndexChanged += (s, e) => LoadExistingBinding();
            var lblAlignment = new Label { Left = 20, Top = 75, Width = 130, Text = "Güzergah:" };
            cmbAlignment = new ComboBox { Left = 160, Top = 71, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbAlignment.SelectedIndexChanged += (s, e) => OnAlignmentChanged();
            var lblProfile = new Label { Left = 20, Top = 122, Width = 130, Text = "Tünel Profili:" };
            cmbProfile = new ComboBox { Left = 160, Top = 118, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            var lblView = new Label { Left = 20, Top = 169, Width = 130, Text = "Profil Görünümü:" };
            cmbProfileView = new ComboBox { Left = 160, Top = 165, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            // Checked is only the starting value. LoadExistingBindingForCurrentAlignment
            // overwrites it with the saved flag, or resets it to true for a new pair.
            chkEnabled = new CheckBox { Left = 160, Top = 207, Width = 300, Text = "Profil zincirini aktif güncelle", Checked = true };
            lblStatus = new Label { Left = 20, Top = 242, Width = 580, Height = 28 };
            var btnSave = new Button { Left = 382, Top = 270, Width = 105, Height = 32, Text = "Kaydet" };
            btnSave.Click += (s, e) => SaveBinding();
            var btnClose = new Button { Left = 495, Top = 270, Width = 105, Height = 32, Text = "Kapat" };
            btnClose.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { lblTbm, cmbTbm, lblAlignment, cmbAlignment, lblProfile, cmbProfile, lblView, cmbProfileView, chkEnabled, lblStatus, btnSave, btnClose });
        }

        private void OnLoad(object sender, EventArgs e)
        {
            var db = CurrentDatabase;
            if (db == null) return;
            var snapshot = TbmModuleRepository.Load(db);
            // Only names go into cmbTbm. GetSelectedInstance maps a name back to an instance
            // case-insensitively, so with duplicate names the first instance in this sorted list
            // wins.
            _instances = snapshot.Instances.OrderBy(x => x.Name).ToList();
            _bindings = snapshot.Bindings.ToList();
            foreach (var instance in _instances) cmbTbm.Items.Add(instance.Name);
            // Alignments are added as objects. The handlers cast SelectedItem back to
            // TbmCivilObjectItem to read Handle and Name, and they return early if the cast gives
            // null.
            foreach (var alignment in TbmCivilCatalogService.GetAlignments(db)) cmbAlignment.Items.Add(alignment);
            if (!string.IsNullOrWhiteSpace(_initialTbmName))
            {
                var idx = cmbTbm.FindStringExact(_initialTbmName);
                if (idx >= 0) cmbTbm.SelectedIndex = idx;
            }
            // No alignment is chosen here. If the selected TBM has no saved binding,
            // OnAlignmentChanged finds no alignment and leaves the profile lists empty until the
            // user picks one.
            if (cmbTbm.SelectedIndex < 0 && cmbTbm.Items.Count > 0) cmbTbm.SelectedIndex = 0;
        }

        private void OnAlignmentChanged()
        {
            var db = CurrentDatabase;
            var alignment = cmbAlignment.SelectedItem as TbmCivilObjectItem;
            if (db == null || alignment == null) return;
            // Both lists are cleared before refilling, so entries from the previous alignment
            // never remain. Each list then defaults to its first item, or stays empty.
            cmbProfile.Items.Clear();
            cmbProfileView.Items.Clear();
            foreach (var item in TbmCivilCatalogService.GetProfiles(db, alignment.Handle)) cmbProfile.Items.Add(item);
            foreach (var item in TbmCivilCatalogService.GetProfileViews(db, alignment.Handle)) cmbProfileView.Items.Add(item);
            if (cmbProfile.Items.Count > 0) cmbProfile.SelectedIndex = 0;
            if (cmbProfileView.Items.Count > 0) cmbProfileView.SelectedIndex = 0;
            // Applied after the defaults, so a saved profile and view replace the first-item
            // choice whenever their handles are still in the lists.
            LoadExistingBindingForCurrentAlignment();
        }

        private void LoadExistingBinding()
        {
            if (cmbTbm.SelectedItem == null) return;
            var instance = GetSelectedInstance();
            if (instance == null) return;
            // The match is on machine only, so a TBM with bindings on several alignments restores
            // whichever one comes first in _bindings.
            var binding = _bindings.FirstOrDefault(x => x.MachineInstanceId == instance.Id);
            if (binding == null)
            {
                // With no saved binding, the lists go back to their defaults for the shown
                // alignment and the status reports a new binding.
                OnAlignmentChanged();
                return;
            }
            // If the saved alignment handle is not in the list, the current alignment stays
            // selected. SelectedIndexChanged fires only when the index actually changes. The
            // explicit call on the next line covers the case where that alignment was already
            // selected.
            SelectComboByHandle(cmbAlignment, binding.AlignmentHandle);
            LoadExistingBindingForCurrentAlignment();
        }

        private void LoadExistingBindingForCurrentAlignment()
        {
            var instance = GetSelectedInstance();
            var alignment = cmbAlignment.SelectedItem as TbmCivilObjectItem;
            if (instance == null || alignment == null) return;
            // Same key as SaveBinding uses: machine Id plus alignment handle, compared
            // case-insensitively.
            var binding = _bindings.FirstOrDefault(x => x.MachineInstanceId == instance.Id && string.Equals(x.AlignmentHandle, alignment.Handle, StringComparison.OrdinalIgnoreCase));
            if (binding == null)
            {
                chkEnabled.Checked = true;
                lblStatus.Text = "Bu güzergah için yeni profil bağlantısı.";
                return;
            }
            chkEnabled.Checked = binding.ProfileEnabled;
            SelectComboByHandle(cmbProfile, binding.ProfileHandle);
            SelectComboByHandle(cmbProfileView, binding.ProfileViewHandle);
            lblStatus.Text = "Kayıtlı bağlantı yüklendi.";
        }

        private void SaveBinding()
        {
            var db = CurrentDatabase;
            var instance = GetSelectedInstance();
            var alignment = cmbAlignment.SelectedItem as TbmCivilObjectItem;
            if (db == null || instance == null || alignment == null)
            {
                MessageBox.Show("TBM ve güzergah seçiniz.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var profile = cmbProfile.SelectedItem as TbmCivilObjectItem;
            var profileView = cmbProfileView.SelectedItem as TbmCivilObjectItem;
            // With updating disabled, a binding can be saved without a profile or view. The
            // missing handles and names are stored as empty strings.
            if (chkEnabled.Checked && (profile == null || profileView == null))
            {
                MessageBox.Show("Profil güncelleme aktifken tünel profili ve profil görünümü seçilmelidir.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reusing the existing Id keeps the same identity for this machine and alignment pair.
            // Without a match, a new Guid is generated.
            var existing = _bindings.FirstOrDefault(x => x.MachineInstanceId == instance.Id && string.Equals(x.AlignmentHandle, alignment.Handle, StringComparison.OrdinalIgnoreCase));
            var binding = new TbmRouteBinding
            {
                Id = existing?.Id ?? Guid.NewGuid(),
                MachineInstanceId = instance.Id,
                AlignmentHandle = alignment.Handle,
                AlignmentName = alignment.Name,
                ProfileHandle = profile?.Handle ?? string.Empty,
                ProfileName = profile?.Name ?? string.Empty,
                ProfileViewHandle = profileView?.Handle ?? string.Empty,
                ProfileViewName = profileView?.Name ?? string.Empty,
                ProfileEnabled = chkEnabled.Checked
            };
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Writing to the drawing database from the dialog needs the document lock. The using
            // block releases it even if SaveBinding throws.
            using (doc.LockDocument())
            {
                TbmModuleRepository.SaveBinding(db, binding);
            }
            lblStatus.Text = "Profil bağlantısı kaydedildi.";
            // Reloading brings the saved record into _bindings, so switching TBM or alignment
            // afterwards finds it and a second save reuses its Id.
            var snapshot = TbmModuleRepository.Load(db);
            _bindings = snapshot.Bindings.ToList();
        }

        /// <summary>
        /// The combo holds plain name strings. The instance is found again by a case-insensitive
        /// name match and is null when nothing is selected.
        /// </summary>
        private TbmMachineInstance GetSelectedInstance()
        {
            var name = cmbTbm.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) return null;
            return _instances.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Selects the first item whose handle matches, ignoring case. A blank handle or no match
        /// leaves the current selection unchanged.
        /// </summary>
        private static void SelectComboByHandle(ComboBox combo, string handle)
        {
            if (string.IsNullOrWhiteSpace(handle)) return;
            for (var i = 0; i < combo.Items.Count; i++)
            {
                var item = combo.Items[i] as TbmCivilObjectItem;
                if (item != null && string.Equals(item.Handle, handle, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }
    }
}
