/*
 * Decides whether Windows Forms may open, based on per-module state held in two static fields: a
 * session flag and a ten-entry bool array. Has answers from that state, and CanOpen also writes a
 * diagnostic log line when it denies. Each OpenIfLicensed variant calls CanOpen before showing a
 * form. Reset clears both fields, so every module is denied until they are set again.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using System.Windows.Forms;

namespace _valmeTia
{
    internal static class Class6
    {

        internal static bool Has(int index)
        {
            if (!SessionOk) return false;
            if (Flags == null) return false;
            // A negative or out-of-range index is denied rather than throwing; for example, index
            // 10 on the ten-entry array returns false.
            if (index < 0 || index >= Flags.Length) return false;
            return Flags[index];
        }

        internal static bool CanOpen(int index)
        {
            bool ok = Has(index);

            if (!ok)
            {
                // Any failure while logging is swallowed, so a denial still returns false.
                try
                {
                    // Builds a ten-value snapshot, "1" for each set flag and "0" where Flags is
                    // null, too short or false.
                    string[] tmp = new string[10];
                    for (int k = 0; k < 10; k++)
                        tmp[k] = (Flags != null && k < Flags.Length && Flags[k]) ? "1" : "0";

                    _valmeTia.LicenseV2.LicenseV2Client.DebugLog(
                        "LICENSE-DIAG CANOPEN DENY | index=" + index +
                        " | sessionOk=" + SessionOk +
                        " | flags=" + string.Join(",", tmp)
                    );
                }
                catch { }
            }

            return ok;
        }

        internal static void Reset()
        {
            SessionOk = false;
            // The array is recreated only if it is null; an existing array keeps its length and is
            // cleared in place.
            if (Flags == null) Flags = new bool[10];
            for (int i = 0; i < Flags.Length; i++) Flags[i] = false;
        }

        internal static void OpenIfLicensed<T>(int moduleIndex, Func<T> formFactory)
            where T : Form
        {
            if (!CanOpen(moduleIndex))
                return;

            // The first open, undisposed form of type T is reused by showing it, restoring it from
            // minimized and focusing it, so no second instance is created.
            foreach (Form f in Application.OpenForms)
            {
                T tf = f as T;
                if (tf != null && !tf.IsDisposed && !tf.Disposing)
                {
                    if (!tf.Visible) tf.Show();
                    if (tf.WindowState == FormWindowState.Minimized)
                        tf.WindowState = FormWindowState.Normal;
                    tf.BringToFront();
                    tf.Activate();
                    return;
                }
            }

            T form = formFactory();
            form.FormClosed += delegate { };
            form.Show();
        }

        internal static void OpenIfLicensed<T>(LicenseFeature feature, Func<T> formFactory)
            where T : Form
        {
            // The enum value is cast to its integer, which is used as the Flags index.
            OpenIfLicensed((int)feature, formFactory);
        }

        internal static void OpenIfLicensedESKISI<T>(int moduleIndex, Func<T> formFactory)
          where T : Form
        {
            // Unlike OpenIfLicensed, this creates a new form on every call without searching the
            // open forms.
            if (!CanOpen(moduleIndex))
                return;



            T form = formFactory();
            form.Show();
        }

        internal static void bardak()
        {
            try
            {
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Application
                     .DocumentManager.MdiActiveDocument?.Editor;
                // Any exception from AnaForm_Load is caught and not rethrown.
                Class7 class7 = new Class7();
                class7.AnaForm_Load();
            }
            catch (Exception)
            {
                Editor ed = Autodesk.AutoCAD.ApplicationServices.Application
                     .DocumentManager.MdiActiveDocument?.Editor;
            }

        }

        internal static bool SessionOk = false;

        /// <summary>
        /// Entry i decides whether CanOpen allows index i; all entries start false.
        /// </summary>
        internal static bool[] Flags = new bool[10];
    }
}
