/*
 * Carries the validated proof, its feature id and a per-run random nonce from the gate's Begin
 * call to its Checkpoint calls.
 */
namespace _valmeTia.LicenseV2
{
    internal sealed class SecureFeatureExecutionContext
    {
        internal SecureEntitlementProof Proof { get; set; }

        internal string FeatureId { get; set; }

        internal string ProcessNonce { get; set; }
    }
}
