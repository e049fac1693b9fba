/*
 * Gates a feature call in two stages and throws when either stage fails. First, the entitlement is
 * fetched through ProtectedSubassemblyRuntime on every call. Then a per-feature guard state
 * decides whether the device binding of the feature package must be validated again. That happens
 * when the package file's size or write time changes, or when 15 seconds have passed since the
 * last success. Each denial and each successful binding check is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using _valmeTia.LicenseV2;

namespace _valmeTia
{
    /// <summary>
    /// Runtime access guard.
    /// PKT missing/corrupt/wrong-device => feature call fails immediately.
    /// </summary>
    public static class ProtectedSacRuntimeGuard
    {
        private static readonly object StatesSync = new object();
        private static readonly Dictionary<string, GuardState> States =
            new Dictionary<string, GuardState>(StringComparer.OrdinalIgnoreCase);

        private sealed class GuardState
        {
            internal readonly object Sync = new object();
            internal DateTime NextBindingCheckUtc = DateTime.MinValue;
            /// <summary>
            /// These initial values equal those used for a missing file, so the MinValue schedule
            /// is what forces the first check.
            /// </summary>
            internal long LastPktLength = -1;
            internal DateTime LastPktWriteUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Checks the general retaining wall feature.
        /// </summary>
        public static void CheckGeneralRetainingWall()
        {
            CheckFeature("E1F-DB77AEA2-8330-4B03-8999-4F4B9637298B");
        }

        /// <summary>
        /// Generic runtime access guard for one or more protected PKT packages.
        /// </summary>
        public static void CheckFeature(string featureId)
        {
            // Empty ids are rejected before any entitlement or guard state is created.
            if (string.IsNullOrWhiteSpace(featureId)) throw new UnauthorizedAccessException("1E1 featureId bos.");
            SecureEntitlementProof proof;
            string reason;
            if (!ProtectedSubassemblyRuntime.TryGetRuntimeEntitlement(featureId, out proof, out reason))
            {
                ProtectedSubassemblyDiagnostics.Log("COREWF_GATE_DENIED", "feature=" + featureId + "; " + reason);
                throw new UnauthorizedAccessException("1E1 lisans doğrulaması başarısız [" + featureId + "]: " + reason);
            }

            GuardState state = GetState(featureId);
            lock (state.Sync)
            {
                // Fast loop protection: re-check the feature PKT only when needed.
                string pktPath = ProtectedSubassemblyRuntime.GetRuntimePktPath(featureId);
                long pktLength = -1;
                DateTime pktWriteUtc = DateTime.MinValue;
                // A missing or unreadable file leaves -1 and MinValue, which differ from any
                // recorded real size, so a vanished package triggers a check.
                try
                {
                    if (File.Exists(pktPath))
                    {
                        FileInfo fi = new FileInfo(pktPath);
                        pktLength = fi.Length;
                        pktWriteUtc = fi.LastWriteTimeUtc;
                    }
                }
                catch { }

                DateTime now = DateTime.UtcNow;
                // A package rewritten with the same size still triggers a check through its new
                // write time. Unchanged files are rechecked at most every 15 seconds.
                if (pktLength != state.LastPktLength ||
                    pktWriteUtc != state.LastPktWriteUtc ||
                    now >= state.NextBindingCheckUtc)
                {
                    try
                    {
                        ProtectedSubassemblyRuntime.ValidateCoreWfGuardBindingOrThrow(featureId, proof);
                        // The file stamp is recorded only after success, so later calls compare
                        // against the last validated package.
                        state.LastPktLength = pktLength;
                        state.LastPktWriteUtc = pktWriteUtc;
                        state.NextBindingCheckUtc = now.AddSeconds(15);
                        ProtectedSubassemblyDiagnostics.Log("COREWF_GATE_OK", "feature=" + featureId + "; device-bound runtime guard OK");
                    }
                    catch (Exception ex)
                    {
                        // Resetting the schedule makes the next call check again instead of
                        // waiting. The original exception is rethrown.
                        state.NextBindingCheckUtc = DateTime.MinValue;
                        ProtectedSubassemblyDiagnostics.Log("COREWF_GATE_DENIED", "feature=" + featureId + "; " + ex);
                        throw;
                    }
                }
            }
        }

        private static GuardState GetState(string featureId)
        {
            lock (StatesSync)
            {
                GuardState state;
                if (!States.TryGetValue(featureId, out state))
                {
                    state = new GuardState();
                    States[featureId] = state;
                }
                return state;
            }
        }
    }
}
