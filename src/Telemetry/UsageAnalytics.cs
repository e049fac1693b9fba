/*
 * Records feature-usage telemetry for the plugin's AutoCAD commands and its WinForms dialogs, and
 * blocks dialog actions the current license does not allow. Input reaches it on two paths. A
 * message filter sees left-button presses and Enter/Space key presses on forms from this assembly
 * and resolves a feature id from a control tag, a fixed control map, or an id built from module,
 * form and control names. A CommandWillStart handler on each hooked document sees commands whose
 * names start with 1E1. Both paths check the license index and CanOpen, mark plugin activity and
 * call UsageTelemetry.TrackFeature. Echo state guarded by Sync keeps a command started by a
 * tracked click or explicit call from being counted twice.
 */
using System;
using LicenseAccess = _valmeTia.Class6;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.Telemetry
{
    /// <summary>
    /// All mutable state is static and is only read or written under Sync, and each lock is held
    /// just for the state update.
    /// </summary>
    internal static class UsageAnalyticsRuntime
    {
        /// <summary>
        /// Guards _initialized, HookedDocuments, ExplicitCommandEchoes and the pair of automatic UI
        /// echo fields.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool _initialized;
        /// <summary>
        /// Documents whose CommandWillStart already has the handler attached; checking it keeps a
        /// second subscription from firing the handler twice per command.
        /// </summary>
        private static readonly HashSet<Document> HookedDocuments = new HashSet<Document>();
        /// <summary>
        /// Maps a normalized feature id, ignoring case, to the UTC time TrackExplicitCommand
        /// tracked it; each entry suppresses at most one later CommandWillStart with the same name.
        /// </summary>
        private static readonly Dictionary<string, DateTime> ExplicitCommandEchoes = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An id marked at time t suppresses a command that starts at t+4s but not one that starts
        /// at t+6s.
        /// </summary>
        private static readonly TimeSpan ExplicitCommandEchoLifetime = TimeSpan.FromSeconds(5d);
        /// <summary>
        /// Single slot: a newer generated UI click overwrites the older one, and an empty value
        /// means nothing is pending.
        /// </summary>
        private static string _lastAutomaticUiFeature = string.Empty;
        private static DateTime _lastAutomaticUiUtc = DateTime.MinValue;
        private static readonly TimeSpan AutomaticUiCommandEchoLifetime = TimeSpan.FromMilliseconds(1200d);
        /// <summary>
        /// Kept so Shutdown removes the same instance that Initialize added.
        /// </summary>
        private static AnalyticsInputFilter _inputFilter;
        /// <summary>
        /// Written into Control.Tag by TagControl and read back by ResolveTaggedFeature.
        /// </summary>
        private const string AnalyticsTagPrefix = "1E1ANALYTICS:";

        /// <summary>
        /// Runs on the WinForms message loop before each message is dispatched; it returns true,
        /// which swallows the message, only when the resolved feature is license-blocked.
        /// </summary>
        private sealed class AnalyticsInputFilter : System.Windows.Forms.IMessageFilter
        {
            public bool PreFilterMessage(ref System.Windows.Forms.Message m)
            {
                // 0x0201 is WM_LBUTTONDOWN; 0x0100 and 0x0104 are WM_KEYDOWN and WM_SYSKEYDOWN,
                // where WParam holds the virtual key, so only Enter or Space count as a key
                // activation.
                bool enterOrDoubleClick = m.Msg == 0x0201;
                if (m.Msg == 0x0100 || m.Msg == 0x0104)
                {
                    int key = m.WParam.ToInt32();
                    enterOrDoubleClick = key == (int)System.Windows.Forms.Keys.Enter || key == (int)System.Windows.Forms.Keys.Space;
                }
                if (!enterOrDoubleClick)
                    return false;

                try
                {
                    // Control.FromHandle returns null when the window is not a WinForms control of
                    // this process, so host and native windows pass straight through.
                    System.Windows.Forms.Control control = System.Windows.Forms.Control.FromHandle(m.HWnd);
                    if (control == null)
                        return false;

                    // Drop-downs and context menus are top-level windows with no parent form, so
                    // the following steps reach the form through the owning strip or the source
                    // control.
                    System.Windows.Forms.Form form = control.FindForm();
                    if (form == null)
                    {
                        var dropDown = control as System.Windows.Forms.ToolStripDropDown;
                        if (dropDown != null && dropDown.OwnerItem != null && dropDown.OwnerItem.Owner != null)
                            form = dropDown.OwnerItem.Owner.FindForm();
                    }
                    if (form == null)
                    {
                        var menu = control as System.Windows.Forms.ContextMenuStrip;
                        if (menu != null && menu.SourceControl != null)
                            form = menu.SourceControl.FindForm();
                    }
                    if (form == null)
                        return false;
                    // Only forms whose type is defined in this assembly are tracked, so dialogs
                    // from other assemblies and host windows are ignored.
                    if (form.GetType().Assembly != typeof(UsageAnalyticsRuntime).Assembly)
                        return false;

                    // A tag takes precedence; a generated id is used only when no tag is found,
                    // and generatedUiId records that so only generated ids arm the automatic echo
                    // slot.
                    string feature = ResolveTaggedFeature(control, form);
                    bool generatedUiId = false;
                    if (string.IsNullOrWhiteSpace(feature))
                    {
                        feature = ResolveAutomaticUiFeature(control, form, m);
                        generatedUiId = !string.IsNullOrWhiteSpace(feature);
                    }
                    if (string.IsNullOrWhiteSpace(feature))
                        return false;

                    int licenseIndex;
                    // Returning true stops the click or key press from reaching the control, and
                    // the user sees the blocked-feature line in the command line instead.
                    if (TryGetLicenseIndexForCommand(feature, out licenseIndex) && !LicenseAccess.CanOpen(licenseIndex))
                    {
                        TryWriteLicenseBlockedMessage(feature);
                        return true;
                    }

                    // A failure while marking activity is ignored, so tracking still happens.
                    try { _valmeTia.LicenseV2.LicenseV2Runtime.MarkPluginActivity(feature); } catch { }

                    UsageTelemetry.TrackFeature(feature);
                    // Arms the automatic echo, so that if this click starts a product command
                    // within 1.2 s, OnCommandWillStart does not count it again.
                    if (generatedUiId)
                        MarkAutomaticUiInteraction(feature);
                }
                catch
                {
                }

                // Reached after success and after any exception, so a failure inside telemetry
                // never blocks input.
                return false;
            }
        }

        /// <summary>
        /// Idempotent: the flag is set under the lock, then each host registration runs in its own
        /// try so one failure does not skip the others. The active document is hooked here, and
        /// documents created later are hooked by OnDocumentCreated.
        /// </summary>
        public static void Initialize()
        {
            lock (Sync)
            {
                if (_initialized)
                    return;
                _initialized = true;
            }

            try { Application.DocumentManager.DocumentCreated += OnDocumentCreated; } catch { }
            try { HookDocument(Application.DocumentManager.MdiActiveDocument); } catch { }
            // On failure the field is reset to null, so Shutdown does not try to remove a filter
            // that was never added.
            try { _inputFilter = new AnalyticsInputFilter(); System.Windows.Forms.Application.AddMessageFilter(_inputFilter); } catch { _inputFilter = null; }
        }

        /// <summary>
        /// Takes a snapshot and resets all state under the lock, then unsubscribes and removes the
        /// filter after the lock is released.
        /// </summary>
        public static void Shutdown()
        {
            List<Document> docs;
            AnalyticsInputFilter filter;
            lock (Sync)
            {
                if (!_initialized)
                    return;
                // Clearing the flag first makes any HookDocument call running at the same time
                // return without subscribing.
                _initialized = false;
                docs = new List<Document>(HookedDocuments);
                HookedDocuments.Clear();
                ExplicitCommandEchoes.Clear();
                _lastAutomaticUiFeature = string.Empty;
                _lastAutomaticUiUtc = DateTime.MinValue;
                filter = _inputFilter;
                _inputFilter = null;
            }

            try { Application.DocumentManager.DocumentCreated -= OnDocumentCreated; } catch { }
            foreach (Document doc in docs)
            {
                if (doc == null)
                    continue;
                try { doc.CommandWillStart -= OnCommandWillStart; } catch { }
            }
            if (filter != null)
            {
                try { System.Windows.Forms.Application.RemoveMessageFilter(filter); } catch { }
            }
        }

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try { HookDocument(e.Document); } catch { }
        }

        /// <summary>
        /// The _initialized check under the lock keeps documents from being hooked after Shutdown.
        /// A document is added to the set only after subscribing succeeds, so a failed subscription
        /// can be tried again.
        /// </summary>
        private static void HookDocument(Document doc)
        {
            if (doc == null)
                return;

            lock (Sync)
            {
                if (!_initialized)
                    return;
                if (HookedDocuments.Contains(doc))
                    return;

                try
                {
                    doc.CommandWillStart += OnCommandWillStart;
                    HookedDocuments.Add(doc);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Order matters: activity is marked for every product command, even one that is later
        /// blocked or treated as an echo; a license-blocked command is neither tracked nor reported
        /// here; the explicit echo is checked before the automatic one, so a matching explicit
        /// entry leaves the automatic slot armed.
        /// </summary>
        private static void OnCommandWillStart(object sender, CommandEventArgs e)
        {
            try
            {
                if (e == null)
                    return;
                // The command's global name is normalized so that it matches ids coming from the
                // UI and explicit paths.
                string command = UsageTelemetry.NormalizeFeatureId(e.GlobalCommandName);
                if (!IsProductCommand(command))
                    return;

                try
                {
                    _valmeTia.LicenseV2.LicenseV2Runtime.MarkPluginActivity(command);
                }
                catch
                {
                }

                int licenseIndex;
                if (TryGetLicenseIndexForCommand(command, out licenseIndex) && !LicenseAccess.CanOpen(licenseIndex))
                    return;

                if (TryConsumeExplicitCommandEcho(command))
                    return;
                // The automatic echo does not compare names: any product command starting inside
                // the window after a generated UI click is skipped once.
                if (TryConsumeAutomaticUiEcho())
                    return;

                UsageTelemetry.TrackFeature(command);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts names that start with 1E1, ignoring case, except the privacy and analytics
        /// status commands, which are never counted. For example, 1E1_KESIT_EDITORU is accepted,
        /// while 1E1_ANALITIK_DURUM and LINE are not.
        /// </summary>
        private static bool IsProductCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;
            if (string.Equals(command, "DERSNET", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(command, "1E1_GIZLILIK", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(command, "1E1_ANALITIK_DURUM", StringComparison.OrdinalIgnoreCase))
                return false;

            return command.StartsWith("1E1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tracks without arming an echo, so a later CommandWillStart with the same name is counted
        /// as well.
        /// </summary>
        public static void TrackExplicit(string featureId)
        {
            TrackExplicitCore(featureId);
        }

        /// <summary>
        /// The echo is armed only when tracking succeeded; a repeated call overwrites the
        /// timestamp, and the key is normalized the same way as in TryConsumeExplicitCommandEcho.
        /// </summary>
        public static void TrackExplicitCommand(string featureId)
        {
            string feature = UsageTelemetry.NormalizeFeatureId(featureId);
            if (!TrackExplicitCore(feature))
                return;

            lock (Sync)
            {
                ExplicitCommandEchoes[feature] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Returns true only when TrackFeature was reached; it returns false for non-product ids,
        /// for license-blocked ids and for any exception.
        /// </summary>
        private static bool TrackExplicitCore(string featureId)
        {
            try
            {
                string feature = UsageTelemetry.NormalizeFeatureId(featureId);
                if (!IsProductCommand(feature))
                    return false;

                int licenseIndex;
                if (TryGetLicenseIndexForCommand(feature, out licenseIndex) && !LicenseAccess.CanOpen(licenseIndex))
                    return false;

                try { _valmeTia.LicenseV2.LicenseV2Runtime.MarkPluginActivity(feature); } catch { }

                UsageTelemetry.TrackFeature(feature);
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Looking up a name removes its entry whether it is fresh or stale. A negative age, which
        /// happens when the clock has moved back, counts as stale, so that command is tracked.
        /// </summary>
        private static bool TryConsumeExplicitCommandEcho(string command)
        {
            string normalized = UsageTelemetry.NormalizeFeatureId(command);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            lock (Sync)
            {
                DateTime markedUtc;
                if (!ExplicitCommandEchoes.TryGetValue(normalized, out markedUtc))
                    return false;

                ExplicitCommandEchoes.Remove(normalized);
                TimeSpan age = DateTime.UtcNow.Subtract(markedUtc);
                return age >= TimeSpan.Zero && age <= ExplicitCommandEchoLifetime;
            }
        }

        /// <summary>
        /// The first product command after a click clears the slot whether or not it falls inside
        /// the window.
        /// </summary>
        private static bool TryConsumeAutomaticUiEcho()
        {
            lock (Sync)
            {
                if (string.IsNullOrWhiteSpace(_lastAutomaticUiFeature))
                    return false;

                TimeSpan age = DateTime.UtcNow.Subtract(_lastAutomaticUiUtc);
                _lastAutomaticUiFeature = string.Empty;
                _lastAutomaticUiUtc = DateTime.MinValue;
                // With a click at t, a command at t+0.8s is skipped while one at t+1.5s is
                // tracked.
                return age >= TimeSpan.Zero && age <= AutomaticUiCommandEchoLifetime;
            }
        }

        private static void MarkAutomaticUiInteraction(string feature)
        {
            lock (Sync)
            {
                _lastAutomaticUiFeature = feature ?? string.Empty;
                _lastAutomaticUiUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Overwrites any existing Tag, and ignores ids that fail IsSafeProductFeatureId. For
        /// example, TagControl(btn, "1E1_KESIT_EDITORU") stores the prefix followed by the
        /// normalized id.
        /// </summary>
        public static void TagControl(System.Windows.Forms.Control control, string featureId)
        {
            if (control == null)
                return;
            string feature = UsageTelemetry.NormalizeFeatureId(featureId);
            if (!UsageTelemetry.IsSafeProductFeatureId(feature))
                return;
            control.Tag = AnalyticsTagPrefix + feature;
        }

        /// <summary>
        /// Copies the counters under the lock; the menu counts in the last segment are fixed text
        /// and are not computed.
        /// </summary>
        public static string GetDiagnosticText()
        {
            int hookedDocs;
            bool initialized;
            lock (Sync)
            {
                initialized = _initialized;
                hookedDocs = HookedDocuments.Count;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("Analytics Runtime: ");
            sb.Append(initialized ? "ACTIVE" : "INACTIVE");
            sb.Append(" | Hooked Documents: ");
            sb.Append(hookedDocs);
            sb.Append(" | Pending Features: ");
            sb.Append(UsageTelemetry.PendingFeatureCount());
            sb.Append(" | Pending Operations: ");
            sb.Append(UsageTelemetry.PendingOperationCount());
            sb.Append(" | Main Menus: 10 | Auto Submenus: ACTIVE");
            return sb.ToString();
        }

        /// <summary>
        /// Forms of type AnaForm yield nothing here, so on them only tagged controls are tracked.
        /// Otherwise the fixed control map is tried first, then a hit test on a tool strip, then
        /// the nearest clickable ancestor.
        /// </summary>
        private static string ResolveAutomaticUiFeature(System.Windows.Forms.Control control, System.Windows.Forms.Form form, System.Windows.Forms.Message message)
        {
            if (control == null || form == null)
                return string.Empty;

            string formType = form.GetType().Name ?? string.Empty;
            if (string.Equals(formType, "AnaForm", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string known = ResolveKnownUiFeature(control, form);
            if (!string.IsNullOrWhiteSpace(known))
                return known;

            ToolStrip strip = control as ToolStrip;
            if (strip != null && message.Msg == 0x0201)
            {
                // For WM_LBUTTONDOWN, LParam holds client x in the low word and y in the high
                // word; the cast to short keeps negative coordinates. For example, 0x00140032
                // gives x=50 and y=20.
                long packed = message.LParam.ToInt64();
                int x = (short)(packed & 0xffff);
                int y = (short)((packed >> 16) & 0xffff);
                ToolStripItem item = strip.GetItemAt(x, y);
                if (item == null || !item.Enabled)
                    return string.Empty;

                // An unnamed item gets a position-based name such as ITEM_3, which changes if the
                // items are reordered.
                string actionName = item.Name;
                if (string.IsNullOrWhiteSpace(actionName))
                {
                    int itemIndex = strip.Items.IndexOf(item);
                    actionName = "ITEM_" + itemIndex.ToString();
                }
                return BuildAutomaticUiFeatureId(form, actionName, item.GetType().Name);
            }

            // Key presses, including those on tool strips, and clicks on other controls take this
            // path.
            Control actionControl = FindActionControl(control, form);
            if (actionControl == null || !actionControl.Enabled)
                return string.Empty;

            return BuildAutomaticUiFeatureId(form, actionControl.Name, actionControl.GetType().Name);
        }

        /// <summary>
        /// Walks up from the clicked control and stops at the form. It returns the first Button,
        /// LinkLabel or PictureBox, or the first Label or Panel whose cursor is Cursors.Hand; it
        /// returns null otherwise, so clicks on inputs such as text boxes are not tracked.
        /// </summary>
        private static Control FindActionControl(Control control, System.Windows.Forms.Form form)
        {
            Control current = control;
            while (current != null)
            {
                if (current is System.Windows.Forms.Button ||
                    current is System.Windows.Forms.LinkLabel ||
                    current is System.Windows.Forms.PictureBox)
                {
                    return current;
                }

                System.Windows.Forms.Label label = current as System.Windows.Forms.Label;
                if (label != null && label.Cursor == System.Windows.Forms.Cursors.Hand)
                    return current;

                System.Windows.Forms.Panel panel = current as System.Windows.Forms.Panel;
                if (panel != null && panel.Cursor == System.Windows.Forms.Cursors.Hand)
                    return current;

                if (current == form)
                    break;
                current = current.Parent;
            }
            return null;
        }

        /// <summary>
        /// Two specific form and control-name pairs map to fixed ids, checked at each ancestor up
        /// to the form.
        /// </summary>
        private static string ResolveKnownUiFeature(Control control, System.Windows.Forms.Form form)
        {
            string formType = form.GetType().Name ?? string.Empty;
            Control current = control;
            while (current != null)
            {
                string name = current.Name ?? string.Empty;
                if (string.Equals(formType, "SubStructures", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(name, "btnMenfezModulu", StringComparison.OrdinalIgnoreCase))
                    return "1E1_MENFEZ_MODULU";

                if (string.Equals(formType, "KoridorMenu", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(name, "button14", StringComparison.OrdinalIgnoreCase))
                    return "1E1_ALTYAPI_ARACLARI";

                if (current == form)
                    break;
                current = current.Parent;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds 1E1_SUB_&lt;module&gt;_&lt;form&gt;_&lt;action&gt;. For example, a form
        /// KesitEditor with button btnCiz gives module KESIT and 1E1_SUB_KESIT_KESITEDITOR_BTNCIZ
        /// before normalization. The action falls back to a 20-character token of the control type
        /// name when the name is empty, and an empty form or action token yields no id.
        /// </summary>
        private static string BuildAutomaticUiFeatureId(System.Windows.Forms.Form form, string actionName, string actionType)
        {
            string module = ResolveModuleCode(form);
            string form8 = MakeStableToken(form.GetType().Name, 28);
            string action = MakeStableToken(actionName, 28);
            if (string.IsNullOrWhiteSpace(action))
                action = MakeStableToken(actionType, 20);
            if (string.IsNullOrWhiteSpace(form8) || string.IsNullOrWhiteSpace(action))
                return string.Empty;

            string genericId = "1E1_SUB_" + module + "_" + form8 + "_" + action;
            return UsageTelemetry.NormalizeFeatureId(genericId);
        }

        /// <summary>
        /// The first matching rule wins, so order matters: a type named ProfilNokta gives PROFIL
        /// because PROFIL is tested before NOKTA. Most tests look at the type name, and only
        /// SURFACE and the two module tests read the full name, which includes the namespace. The
        /// result GENEL has no license prefix, so such ids are tracked but never blocked.
        /// </summary>
        private static string ResolveModuleCode(System.Windows.Forms.Form form)
        {
            Type type = form.GetType();
            string name = (type.Name ?? string.Empty).ToUpperInvariant();
            string full = (type.FullName ?? name).ToUpperInvariant();
            if (name == "YuzeyAnaliz".ToUpperInvariant() || full.Contains("SURFACE"))
                return "YUZEY";

            if (name.Contains("DEVER"))
                return "DEVER";
            if (name.Contains("GUZERGAH") || name.Contains("ALIGNMENT"))
                return "GUZERGAH";
            if (name.Contains("PROFIL") || name.Contains("PROFILE"))
                return "PROFIL";
            if (name.Contains("NOKTA") || name.Contains("COGO") || name.Contains("POINT"))
                return "NOKTA";
            if (name.Contains("SUBSTRUCT") || name.Contains("NETWORK") ||
                name.Contains("MANHOLE") || name.Contains("BORU") ||
                name.Contains("BACA") || full.Contains("MENFEZMODULU") ||
                full.Contains("SUBSTRUCTUREMODULU"))
                return "ALTYAPI";
            if (name.Contains("KESIT") || name.Contains("SECTION"))
                return "KESIT";
            if (name.Contains("TUNEL") || name.Contains("TUNNEL") || name.Contains("TBM"))
                return "TUNEL";
            if (name.Contains("HESAP") || name.Contains("HELMERT") ||
                name.Contains("POLIGON") || name.Contains("POLYGON"))
                return "HESAP";
            if (name.Contains("KORIDOR") || name.Contains("CORRIDOR"))
                return "KORIDOR";
            if (name.Contains("RASAT") || name.Contains("NIVEL") || name.Contains("TRIG"))
                return "ALTYAPI";

            // Ozel durum formunun acan pencerede atanmis karsiligi daha guclu bir alandir.
            if (form.Owner != null && !object.ReferenceEquals(form.Owner, form))
            {
                // Recurses through the owner chain; an owner that also resolves to GENEL is
                // ignored.
                string ownerModule = ResolveModuleCode(form.Owner);
                if (!string.Equals(ownerModule, "GENEL", StringComparison.OrdinalIgnoreCase))
                    return ownerModule;
            }

            return "GENEL";
        }

        /// <summary>
        /// Uppercases the text, maps Turkish letters to ASCII, keeps A–Z and 0–9, turns each run of
        /// other characters into one underscore and stops at maxLength. For example, "Kesit Çiz-2"
        /// becomes KESIT_CIZ_2.
        /// </summary>
        private static string MakeStableToken(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            string source = value.Trim().ToUpperInvariant();
            foreach (char raw in source)
            {
                char c = raw;
                switch (c)
                {
                    case 'Ç': c = 'C'; break;
                    case 'Ğ': c = 'G'; break;
                    case 'İ': c = 'I'; break;
                    case 'Ö': c = 'O'; break;
                    case 'Ş': c = 'S'; break;
                    case 'Ü': c = 'U'; break;
                    case 'I': c = 'I'; break;
                }

                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '_')
                    sb.Append('_');

                if (sb.Length >= maxLength)
                    break;
            }

            // Leading underscores are never appended, and the trim removes a trailing one, so the
            // result can be shorter than maxLength.
            return sb.ToString().Trim('_');
        }

        /// <summary>
        /// The first ancestor up to the form with a valid prefixed tag wins, so a tag on a
        /// container covers all of its children. Non-string tags are compared by their string form,
        /// and an invalid id lets the walk continue.
        /// </summary>
        private static string ResolveTaggedFeature(System.Windows.Forms.Control control, System.Windows.Forms.Form form)
        {
            Control current = control;
            while (current != null)
            {
                try
                {
                    string tag = System.Convert.ToString(current.Tag);
                    if (!string.IsNullOrWhiteSpace(tag) && tag.StartsWith(AnalyticsTagPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        string raw = tag.Substring(AnalyticsTagPrefix.Length);
                        string feature = UsageTelemetry.NormalizeFeatureId(raw);
                        if (UsageTelemetry.IsSafeProductFeatureId(feature))
                            return feature;
                    }
                }
                catch { }

                if (current == form)
                    break;
                current = current.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// At each ancestor the control name is matched first, then the text of a button control.
        /// </summary>
        private static string ResolveAnaFormFeature(Control control, System.Windows.Forms.Form form)
        {
            Control current = control;
            while (current != null)
            {
                string name = (current.Name ?? string.Empty).Trim().ToUpperInvariant();
                switch (name)
                {
                    case "YUZEYANALIZI":
                    case "YÜZEYANALIZI": return "1E1_YUZEY_ANALIZI";
                    case "BUTTON1": return "1E1_DEVER_EDITORU";
                    case "BUTTON2": return "1E1_GUZERGAH_EDITORU";
                    case "BUTTON3": return "1E1_PROFIL_EDITORU";
                    case "BUTTON4": return "1E1_ALTYAPI_ARACLARI";
                    case "BUTTON5": return "1E1_KESIT_EDITORU";
                    case "BUTTON6": return "1E1_NOKTA_EDITORU";
                    case "BUTTON7": return "1E1_TUNEL_KONTROLU";
                    case "BUTTON8": return "1E1_HESAP_ARACLARI";
                    case "BUTTON9": return "1E1_KORIDOR_ARACLARI";
                }

                System.Windows.Forms.ButtonBase button = current as System.Windows.Forms.ButtonBase;
                if (button != null)
                {
                    string byText = ResolveAnaFormFeatureByText(button.Text);
                    if (!string.IsNullOrWhiteSpace(byText))
                        return byText;
                }

                if (current == form)
                    break;
                current = current.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// Line breaks become spaces so that multi-line captions match. Order matters:
        /// "Yüzey\nDüzenleme" becomes YÜZEY DÜZENLEME and maps to 1E1_TRIEDIT, before the plain
        /// YÜZEY test. The İ variants catch captions already written with a dotted capital.
        /// </summary>
        private static string ResolveAnaFormFeatureByText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            string t = text.Replace("\r", " ").Replace("\n", " ").Trim().ToUpperInvariant();
            if (t.Contains("MENFEZ")) return "1E1_MENFEZ_MODULU";
            if (t.Contains("RASAT")) return "1E1_RASAT";
            if (t.Contains("TRİG") || t.Contains("TRIG")) return "1E1_TRIGNIV";
            if (t.Contains("NİVELMAN") || t.Contains("NIVELMAN")) return "1E1_NIVELMAN_GSI";
            if ((t.Contains("YÜZEY") || t.Contains("YUZEY")) && (t.Contains("DÜZEN") || t.Contains("DUZEN"))) return "1E1_TRIEDIT";
            if (t.Contains("KORİDOR") || t.Contains("KORIDOR")) return "1E1_KORIDOR_ARACLARI";
            if (t.Contains("ALTYAPI")) return "1E1_ALTYAPI_ARACLARI";
            if (t.Contains("TÜNEL") || t.Contains("TUNEL")) return "1E1_TUNEL_KONTROLU";
            if (t.Contains("HESAP")) return "1E1_HESAP_ARACLARI";
            if (t.Contains("KESİT") || t.Contains("KESIT")) return "1E1_KESIT_EDITORU";
            if (t.Contains("NOKTA")) return "1E1_NOKTA_EDITORU";
            if (t.Contains("PROFİL") || t.Contains("PROFIL")) return "1E1_PROFIL_EDITORU";
            if (t.Contains("GÜZERGAH") || t.Contains("GUZERGAH")) return "1E1_GUZERGAH_EDITORU";
            if (t.Contains("DEVER")) return "1E1_DEVER_EDITORU";
            if (t.Contains("KOORDİNAT") || t.Contains("KOORDINAT")) return "1E1CS";
            if (t.Contains("VİDEO") || t.Contains("VIDEO")) return "1E1VIDEO";
            if (t.Contains("YÜZEY") || t.Contains("YUZEY")) return "1E1_YUZEY_ANALIZI";
            return string.Empty;
        }

        /// <summary>
        /// True means the feature is gated by the returned index, and false, with index -1, means
        /// it is ungated. The exact HESAP id is tested before the prefixes, because the HESAP
        /// prefix would give it 8: 1E1_SUB_HESAP_HESAPLAR_BUTTON7 gives 5, while 1E1_SUB_HESAP_X
        /// gives 8.
        /// </summary>
        private static bool TryGetLicenseIndexForCommand(string command, out int index)
        {
            index = -1;
            string c = UsageTelemetry.NormalizeFeatureId(command);
            if (string.Equals(c, "1E1_SUB_HESAP_HESAPLAR_BUTTON7", StringComparison.OrdinalIgnoreCase))
            { index = 5; return true; }
            if (c.StartsWith("1E1_SUB_YUZEY_", StringComparison.OrdinalIgnoreCase)) { index = 0; return true; }
            if (c.StartsWith("1E1_SUB_GUZERGAH_", StringComparison.OrdinalIgnoreCase)) { index = 1; return true; }
            if (c.StartsWith("1E1_SUB_DEVER_", StringComparison.OrdinalIgnoreCase)) { index = 2; return true; }
            if (c.StartsWith("1E1_SUB_PROFIL_", StringComparison.OrdinalIgnoreCase)) { index = 3; return true; }
            if (c.StartsWith("1E1_SUB_NOKTA_", StringComparison.OrdinalIgnoreCase)) { index = 4; return true; }
            if (c.StartsWith("1E1_SUB_ALTYAPI_", StringComparison.OrdinalIgnoreCase)) { index = 5; return true; }
            if (c.StartsWith("1E1_SUB_KESIT_", StringComparison.OrdinalIgnoreCase)) { index = 6; return true; }
            if (c.StartsWith("1E1_SUB_TUNEL_", StringComparison.OrdinalIgnoreCase)) { index = 7; return true; }
            if (c.StartsWith("1E1_SUB_HESAP_", StringComparison.OrdinalIgnoreCase)) { index = 8; return true; }
            if (c.StartsWith("1E1_SUB_KORIDOR_", StringComparison.OrdinalIgnoreCase)) { index = 9; return true; }
            // Unlike the prefix tests above, this switch compares exactly, including case.
            switch (c)
            {
                case "1E1_YUZEY_ANALIZI":
                case "1E1CS": index = 0; return true;
                case "1E1_GUZERGAH_EDITORU": index = 1; return true;
                case "1E1_DEVER_EDITORU": index = 2; return true;
                case "1E1_PROFIL_EDITORU": index = 3; return true;
                case "1E1_NOKTA_EDITORU": index = 4; return true;
                case "1E1_ALTYAPI_ARACLARI":
                case "1E1_MENFEZ_MODULU":
                case "1E1_RASAT":
                case "1E1_NIVELMAN_GSI":
                case "1E1_TRIGNIV": index = 5; return true;
                case "1E1_KESIT_EDITORU": index = 6; return true;
                case "1E1_TUNEL_KONTROLU": index = 7; return true;
                case "1E1_HESAP_ARACLARI": index = 8; return true;
                case "1E1_KORIDOR_ARACLARI":
                case "1E1_TRIEDIT": index = 9; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Writes to the active document's command line; with no active document, or on any
        /// failure, nothing is shown.
        /// </summary>
        private static void TryWriteLicenseBlockedMessage(string feature)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;
                doc.Editor.WriteMessage("\nzennorel.NET: Bu arac mevcut lisans haklarinda aktif degil. [" + feature + "]\n");
            }
            catch { }
        }
    }

    public class UsageAnalyticsCommands
    {
        /// <summary>
        /// Calls Initialize first, which does nothing if the runtime is already running, so running
        /// this command also starts tracking. A failure while loading consent is shown as off, and
        /// the command itself is never counted because IsProductCommand excludes it.
        /// </summary>
        [CommandMethod("1E1_ANALITIK_DURUM")]
        public void AnalyticsStatus()
        {
            try
            {
                UsageAnalyticsRuntime.Initialize();

                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                    return;

                bool consent = false;
                try { consent = _valmeTia.LicenseV2.LicenseV2State.Load().AnalyticsConsent; } catch { }

                doc.Editor.WriteMessage("\nzennorel.NET Analitik Durumu:");
                doc.Editor.WriteMessage("\nAnalytics izin: " + (consent ? "ACIK" : "KAPALI"));
                doc.Editor.WriteMessage("\n" + UsageAnalyticsRuntime.GetDiagnosticText());
                doc.Editor.WriteMessage("\n");
            }
            catch
            {
            }
        }
    }
}
