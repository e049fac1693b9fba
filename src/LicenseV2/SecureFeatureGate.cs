/*
 * Guards protected tools. Begin gets a proof from SecureEntitlementService.Demand and wraps it
 * with a fresh nonce. Checkpoint revalidates that proof at later stages. It throws
 * InvalidOperationException tagged with the stage name if the context is incomplete or validation
 * fails, which stops a run at that stage.
 */
using System;

namespace _valmeTia.LicenseV2
{
    internal static class SecureFeatureGate
    {
        internal static SecureFeatureExecutionContext BeginGeneralRetainingWall(bool requireOnline)
        {
            return Begin(SecureFeatureCatalog.GeneralRetainingWall, requireOnline);
        }

        internal static SecureFeatureExecutionContext Begin(string featureId, bool requireOnline)
        {
            // requireOnline is passed to Demand unchanged, and whatever Demand returns becomes the
            // context's proof.
            SecureEntitlementProof proof = SecureEntitlementService.Demand(featureId, requireOnline);

            return new SecureFeatureExecutionContext
            {
                Proof = proof,
                FeatureId = featureId,
                ProcessNonce = Guid.NewGuid().ToString("N")
            };
        }

        internal static void Checkpoint(SecureFeatureExecutionContext context, string stage)
        {
            if (context == null || context.Proof == null || string.IsNullOrWhiteSpace(context.ProcessNonce))
                throw new InvalidOperationException("Korumali arac calisma baglami gecersiz. [" + (stage ?? "?") + "]");

            string reason;
            // Validation uses the feature id stored in the context, not the id inside the proof's
            // ticket.
            if (!SecureEntitlementService.ValidateProof(context.Proof, context.FeatureId, out reason))
            {
                throw new InvalidOperationException(
                    "Korumali arac lisans dogrulamasi kaybedildi. [" + (stage ?? "?") + ":" + reason + "]");
            }
        }
    }
}
