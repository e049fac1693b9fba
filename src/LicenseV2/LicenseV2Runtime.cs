using System;

namespace _valmeTia.LicenseV2
{
    /// <summary>
    /// The live V2 licence session of this AutoCAD process: evaluated once after the legacy table has been
    /// read (Class7), then read by the ribbon, the download center and the protected features. Only an
    /// allowing decision opens a session; a refusal or a failed transport leaves none.
    /// </summary>
    internal static class LicenseV2Runtime
    {
        private static readonly object Sync = new object();
        private static LicenseV2Decision _active;
        private static string _activationId = string.Empty;
        private static string _sessionId = string.Empty;
        private static DateTime _lastActivityUtc = DateTime.MinValue;

        internal static LicenseV2Decision EvaluateAfterLegacy(string machineId)
        {
            LicenseV2State state = LicenseV2State.Load();
            V2Response r = LicenseV2Client.Evaluate(machineId, state.ActivationId, HardwareSnapshotService.Capture().CivilVersion);
            LicenseV2Client.DebugLog("V2 EVALUATE | transport=" + r.TransportOk + " | ok=" + r["ok"] + " | allow=" + r["allow"] + " | error=" + r.Error);
            if (!r.TransportOk)
                return new LicenseV2Decision { Authoritative = false, Message = r.Error };

            var d = new LicenseV2Decision
            {
                Authoritative = r.Has("allow") || r.IsTrue("authoritative"),
                Allow = r.IsTrue("ok") && r.IsTrue("allow"),
                Rights = r["rights"],
                Bdzmn = r["bdzmn"],
                Gn = r["gn"],
                Info1 = r["info1"],
                Info2 = r["info2"],
                Message = r["message"].Length > 0 ? r["message"] : r.Error
            };

            lock (Sync)
            {
                if (d.Allow)
                {
                    _active = d;
                    _activationId = r["activationId"].Length > 0 ? r["activationId"] : state.ActivationId ?? string.Empty;
                    _sessionId = r["sessionId"];
                }
                else
                {
                    _active = null;
                    _activationId = string.Empty;
                    _sessionId = string.Empty;
                }
            }
            if (d.Allow && !string.Equals(state.ActivationId ?? string.Empty, _activationId, StringComparison.Ordinal))
            {
                state.ActivationId = _activationId;
                state.Save();
            }
            return d;
        }

        /// <summary>The rights of the live session, or empty when there is none.</summary>
        internal static string GetCurrentEffectiveRights()
        {
            lock (Sync) return _active != null && _active.Allow ? _active.Rights ?? string.Empty : string.Empty;
        }

        internal static bool TryGetSessionActiveDecision(out LicenseV2Decision decision)
        {
            lock (Sync) decision = _active;
            return decision != null && decision.Allow;
        }

        internal static bool TryGetLiveSessionIdentifiers(out string activationId, out string sessionId)
        {
            lock (Sync)
            {
                activationId = _activationId ?? string.Empty;
                sessionId = _sessionId ?? string.Empty;
                return _active != null && _active.Allow && activationId.Length > 0 && sessionId.Length > 0;
            }
        }

        internal static void MarkPluginActivity(string feature)
        {
            lock (Sync) _lastActivityUtc = DateTime.UtcNow;
        }

        /// <summary>Ends the live session on the server (AutoCAD is closing).</summary>
        internal static void ShutdownPresence()
        {
            string activationId, sessionId;
            if (!TryGetLiveSessionIdentifiers(out activationId, out sessionId)) return;
            LicenseV2Client.End(activationId, sessionId);
            lock (Sync) { _active = null; _sessionId = string.Empty; }
        }

        /// <summary>True when the session is live but the current privacy notice is not yet accepted.</summary>
        internal static bool IsDownloadCenterNoticePending()
        {
            return !LicenseV2State.Load().IsCurrentNoticeAccepted();
        }

        internal static bool TryRequestDownloadCenterNotice()
        {
            try { ShowPrivacyNotice(null); return true; }
            catch (Exception ex) { LicenseV2Client.DebugLog("V2 NOTICE ERROR | " + ex.Message); return false; }
        }

        /// <summary>
        /// A legacy-authorized machine is asked to move to V2: the privacy notice first (when its current
        /// version is not accepted), then the migration code that links this device's key.
        /// </summary>
        internal static void PromptMigrationNoticeAfterLegacyAuthorized(string machineId)
        {
            LicenseV2State state = LicenseV2State.Load();
            if (state.V2Locked) return;
            if (!state.IsCurrentNoticeAccepted()) ShowPrivacyNotice(ShowMigrationCode);
            else ShowMigrationCode();
        }

        private static void ShowPrivacyNotice(Action then)
        {
            var form = new PrivacyNoticeForm(analytics =>
            {
                LicenseV2State s = LicenseV2State.Load();
                s.NoticeAccepted = true;
                s.PrivacyVersion = LicenseV2BuildInfo.PrivacyNoticeVersion;
                s.AnalyticsConsent = analytics;
                s.AnalyticsConsentVersion = LicenseV2BuildInfo.AnalyticsConsentVersion;
                s.LastPrivacyPromptUtc = DateTime.UtcNow;
                s.Save();
                then?.Invoke();
            });
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(form);
        }

        private static void ShowMigrationCode()
        {
            string hash = SecureContentKeyService.GetOrCreate().PublicKeyHash;
            var form = new MigrationCodeForm(hash, () =>
            {
                LicenseV2State s = LicenseV2State.Load();
                s.V2Locked = true;
                s.Save();
            });
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(form);
        }
    }
}
