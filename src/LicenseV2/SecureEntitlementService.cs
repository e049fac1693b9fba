/*
 * Grants per-feature entitlement proofs. TryAuthorize first waits for the session's main license
 * decision to allow, then loads the activation id and device key and reads the running assembly's
 * SHA-256 and MVID. It reuses an in-memory proof while that context still matches and the ticket
 * has more than ten minutes left. Otherwise it requests a feature ticket over the live session,
 * and if that fails and online is not required, it falls back to a disk-cached ticket. Validated
 * proofs go into the shared Memory dictionary under Sync; Demand turns failure into an exception,
 * and ValidateProof rechecks a proof a caller already holds.
 */
using System;
using System.Collections.Generic;
using DeviceKeyInfo = _valmeTia.LicenseV2.SecureContentPublicKeyInfo;
using DeviceKeyService = _valmeTia.LicenseV2.SecureContentKeyService;

namespace _valmeTia.LicenseV2
{
    internal static class SecureEntitlementService
    {
        /// <summary>
        /// Total polling time for the wait loop. At one poll every 150 ms, 12000 ms gives roughly
        /// 80 checks of the session decision.
        /// </summary>
        private const int MainLicenseWaitMilliseconds = 12000;

        private static readonly object Sync = new object();
        /// <summary>
        /// Holds one proof per feature id, and keys compare case-insensitively, so "Export" and
        /// "export" share an entry. It is read and written only while holding Sync.
        /// </summary>
        private static readonly Dictionary<string, SecureEntitlementProof> Memory
            = new Dictionary<string, SecureEntitlementProof>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A cached proof is reused only if its ticket expires later than now plus this margin. A
        /// ticket with 9 minutes left therefore triggers a fresh request even though it is still
        /// valid.
        /// </summary>
        private static readonly TimeSpan RefreshBefore = TimeSpan.FromMinutes(10);
        private static readonly object MainLicenseRefreshSync = new object();
        /// <summary>
        /// Throttle timestamp, read and written only inside MainLicenseRefreshSync. While now is
        /// earlier than this value, callers return false at once instead of starting another wait.
        /// </summary>
        private static DateTime NextMainLicenseRetryUtc = DateTime.MinValue;

        /// <summary>
        /// Returns true together with the allowing decision. The unlocked check serves the common
        /// case cheaply; the lock makes waiting threads queue up, so only one wait runs at a time.
        /// </summary>
        private static bool TryEnsureMainLicenseActive(out LicenseV2Decision active)
        {
            active = null;

            if (LicenseV2Runtime.TryGetSessionActiveDecision(out active)
                && active != null
                && active.Allow)
                return true;

            lock (MainLicenseRefreshSync)
            {
                // Checked again after taking the lock, because another thread may have finished a
                // successful wait while this one was blocked.
                if (LicenseV2Runtime.TryGetSessionActiveDecision(out active)
                    && active != null
                    && active.Allow)
                    return true;

                DateTime now = DateTime.UtcNow;
                if (now < NextMainLicenseRetryUtc)
                    return false;

                // Set before waiting, so the 15-second window overlaps the 12-second wait. For
                // example, a wait starting at t=0 times out at t=12; a caller at t=13 gets false
                // immediately, and a new wait may begin at t=15.
                NextMainLicenseRetryUtc = now.AddSeconds(15);

                try { LicenseV2Client.DebugLog("SECURE ENT MAIN LICENSE WAIT START"); } catch { }
                // Called once before polling. Any exception is swallowed so the poll loop still
                // runs.
                try { _valmeTia.Class6.bardak(); } catch { }

                DateTime end = DateTime.UtcNow.AddMilliseconds(MainLicenseWaitMilliseconds);

                while (DateTime.UtcNow < end)
                {
                    if (LicenseV2Runtime.TryGetSessionActiveDecision(out active)
                        && active != null
                        && active.Allow)
                    {
                        try { LicenseV2Client.DebugLog("SECURE ENT MAIN LICENSE WAIT OK"); } catch { }
                        return true;
                    }

                    System.Threading.Thread.Sleep(150);
                }

                try { LicenseV2Client.DebugLog("SECURE ENT MAIN LICENSE WAIT TIMEOUT"); } catch { }
                // Clears whatever the last poll wrote, so a false return never carries a decision.
                active = null;
                return false;
            }
        }
        /// <summary>
        /// Wraps TryAuthorize and throws InvalidOperationException with the reason code in brackets
        /// at the end of the message.
        /// </summary>
        internal static SecureEntitlementProof Demand(string featureId, bool requireOnline)
        {
            SecureEntitlementProof proof;
            string reason;
            if (!TryAuthorize(featureId, requireOnline, out proof, out reason))
            {
                throw new InvalidOperationException(
                    "Bu korumali arac icin gecerli lisans hakki dogrulanamadi. [" + reason + "]");
            }
            return proof;
        }

        internal static bool TryAuthorize(
            string featureId,
            bool requireOnline,
            out SecureEntitlementProof proof,
            out string reason)
        {
            proof = null;
            reason = string.Empty;

            if (string.IsNullOrWhiteSpace(featureId))
            {
                reason = "ENT_FEATURE_EMPTY";
                return false;
            }

            LicenseV2Decision active;
            if (!TryEnsureMainLicenseActive(out active))
            {
                reason = "ENT_MAIN_LICENSE_INACTIVE";
                return false;
            }

            LicenseV2State state = LicenseV2State.Load();
            // A missing state and a null ActivationId both end up as an empty string and fail the
            // check below.
            string activationId = state == null ? string.Empty : state.ActivationId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(activationId))
            {
                reason = "ENT_ACTIVATION_EMPTY";
                return false;
            }

            DeviceKeyInfo device;
            try { device = DeviceKeyService.GetOrCreate(); }
            catch (Exception ex)
            {
                // A failure to load or create the device key becomes a reason code built from the
                // exception's type name.
                reason = "ENT_DEVICE_KEY:" + ex.GetType().Name;
                return false;
            }

            string assemblySha = SecureAssemblyIdentity.GetSha256();
            string mvid = SecureAssemblyIdentity.GetMvid();

            SecureEntitlementProof memoryProof;
            lock (Sync)
            {
                Memory.TryGetValue(featureId, out memoryProof);
            }

            // Reuse requires all three conditions: an entry exists, it still matches the current
            // context and passes the verifier, and it expires after now plus RefreshBefore. If
            // validation fails, reason keeps the verifier's code, which survives to the end unless
            // a later step overwrites it.
            if (memoryProof != null &&
                ValidateProofInternal(memoryProof, featureId, activationId, device.PublicKeyHash, assemblySha, mvid, out reason) &&
                memoryProof.Ticket.ExpiresUtc > DateTime.UtcNow.Add(RefreshBefore))
            {
                proof = memoryProof;
                return true;
            }

            string sessionId;
            string sessionToken;
            // Without live session identifiers no server request is made. Control then depends
            // only on requireOnline.
            bool hasSession = LicenseV2Runtime.TryGetLiveSessionIdentifiers(out sessionId, out sessionToken);

            if (hasSession)
            {
                try
                {
                    V2Response response = LicenseV2Client.FeatureTicket(
                        sessionId,
                        sessionToken,
                        featureId,
                        device.PublicKeyHash,
                        assemblySha,
                        mvid);

                    SecureEntitlementTicket ticket = ParseResponse(response);
                    string verifyReason = string.Empty;
                    // Short-circuit order matters for the reason chosen below. A transport failure
                    // yields ENT_TRANSPORT plus the error; a false "ok" leaves verifyReason empty
                    // and yields ENT_SERVER_DENIED plus the status; a verifier rejection keeps the
                    // verifier's own code.
                    if (response.TransportOk &&
                        response.IsTrue("ok") &&
                        SecureEntitlementVerifier.TryValidate(ticket, featureId, activationId, device.PublicKeyHash, assemblySha, mvid, out verifyReason))
                    {
                        SecureEntitlementProof newProof = new SecureEntitlementProof
                        {
                            Ticket = ticket,
                            LocalAssemblySha256 = assemblySha,
                            LocalAssemblyMvid = mvid,
                            LocalDevicePublicKeyHash = device.PublicKeyHash,
                            ValidatedUtc = DateTime.UtcNow
                        };

                        lock (Sync)
                        {
                            Memory[featureId] = newProof;
                        }

                        // Also persisted under the activation id and device hash, so the offline
                        // fallback below can find it later.
                        SecureEntitlementCache.Save(ticket, activationId, device.PublicKeyHash);
                        proof = newProof;
                        try { LicenseV2Client.DebugLog("SECURE ENT ACTIVE | feature=" + featureId + " | ticket=" + ticket.TicketId); } catch { }
                        return true;
                    }

                    reason = response.TransportOk
                        ? string.IsNullOrWhiteSpace(verifyReason) ? "ENT_SERVER_DENIED:" + response["status"] : verifyReason
                        : "ENT_TRANSPORT:" + response.Error;
                }
                catch (Exception ex)
                {
                    reason = "ENT_ONLINE_ERROR:" + ex.GetType().Name;
                }

                // With requireOnline, a failed online attempt ends here. Otherwise control falls
                // through to the cache, with reason still describing the online failure.
                if (requireOnline)
                    return false;
            }
            else if (requireOnline)
            {
                reason = "ENT_ONLINE_REQUIRED";
                return false;
            }

            SecureEntitlementTicket cached;
            // Offline fallback. It is reached after a failed online attempt, or with no session
            // when online is not required.
            if (SecureEntitlementCache.TryLoad(featureId, activationId, device.PublicKeyHash, out cached))
            {
                string cacheReason;
                // The cached ticket is checked against the same activation, device, assembly hash
                // and MVID as an online ticket.
                if (SecureEntitlementVerifier.TryValidate(cached, featureId, activationId, device.PublicKeyHash, assemblySha, mvid, out cacheReason))
                {
                    SecureEntitlementProof newProof = new SecureEntitlementProof
                    {
                        Ticket = cached,
                        LocalAssemblySha256 = assemblySha,
                        LocalAssemblyMvid = mvid,
                        LocalDevicePublicKeyHash = device.PublicKeyHash,
                        ValidatedUtc = DateTime.UtcNow
                    };

                    lock (Sync)
                    {
                        Memory[featureId] = newProof;
                    }

                    proof = newProof;
                    // Set even on success, so callers can tell that this proof came from the disk
                    // cache.
                    reason = "ENT_OFFLINE_CACHE";
                    return true;
                }

                // A cached ticket that fails validation is removed, so later calls don't load it
                // again.
                SecureEntitlementCache.Clear(featureId);
                reason = cacheReason;
            }

            // Reached when no step left a specific code, for example when the cache has nothing
            // for this feature.
            if (string.IsNullOrWhiteSpace(reason))
                reason = "ENT_NO_VALID_TICKET";

            return false;
        }

        /// <summary>
        /// Rebuilds the current context the same way TryAuthorize does, but any exception from
        /// GetOrCreate propagates to the caller, and a null ActivationId is passed through as is.
        /// </summary>
        internal static bool ValidateProof(SecureEntitlementProof proof, string expectedFeatureId, out string reason)
        {
            reason = string.Empty;
            if (proof == null)
            {
                reason = "ENT_PROOF_NULL";
                return false;
            }

            LicenseV2State state = LicenseV2State.Load();
            DeviceKeyInfo device = DeviceKeyService.GetOrCreate();

            return ValidateProofInternal(
                proof,
                expectedFeatureId,
                state == null ? string.Empty : state.ActivationId,
                device.PublicKeyHash,
                SecureAssemblyIdentity.GetSha256(),
                SecureAssemblyIdentity.GetMvid(),
                out reason);
        }

        private static bool ValidateProofInternal(
            SecureEntitlementProof proof,
            string featureId,
            string activationId,
            string deviceHash,
            string assemblySha,
            string mvid,
            out string reason)
        {
            if (proof == null || proof.Ticket == null)
            {
                reason = "ENT_PROOF_EMPTY";
                return false;
            }

            // Compares the context recorded in the proof with the current one, case-insensitively
            // and treating null as empty. A rebuilt assembly with a new SHA-256, for instance,
            // fails here with ENT_PROOF_CONTEXT_CHANGED before the verifier runs.
            if (!string.Equals(proof.LocalAssemblySha256 ?? string.Empty, assemblySha ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(proof.LocalAssemblyMvid ?? string.Empty, mvid ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(proof.LocalDevicePublicKeyHash ?? string.Empty, deviceHash ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                reason = "ENT_PROOF_CONTEXT_CHANGED";
                return false;
            }

            return SecureEntitlementVerifier.TryValidate(
                proof.Ticket,
                featureId,
                activationId,
                deviceHash,
                assemblySha,
                mvid,
                out reason);
        }

        /// <summary>
        /// Copies the response fields into a ticket without checking them. Tick fields that are
        /// missing or not numeric stay 0 because TryParse's result is ignored, and the verifier
        /// judges the result.
        /// </summary>
        private static SecureEntitlementTicket ParseResponse(V2Response r)
        {
            long issued = 0;
            long expires = 0;

            long.TryParse(r["issuedUtcTicks"], out issued);
            long.TryParse(r["expiresUtcTicks"], out expires);

            return new SecureEntitlementTicket
            {
                Version = r["ticketVersion"],
                FeatureId = r["featureId"],
                ActivationId = r["activationId"],
                DevicePublicKeyHash = r["devicePublicKeyHash"],
                AssemblySha256 = r["assemblySha256"],
                AssemblyMvid = r["assemblyMvid"],
                PluginBuild = r["pluginBuild"],
                TicketId = r["ticketId"],
                Nonce = r["nonce"],
                IssuedUtcTicks = issued,
                ExpiresUtcTicks = expires,
                SignatureBase64 = r["signature"]
            };
        }
    }
}
