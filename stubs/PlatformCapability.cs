// Stand-in for the platform firmware that tells which usages this platform's SKU is entitled to.
// No such firmware is on these machines, so it reports no capability, always: this is an
// entitlement check, and nothing changes its answer.
namespace MelsaVex.Helper.Utility
{
    public static partial class ISBNHUUtility
    {
        public static uint GetPlatformCapability()
        {
            return 0u;
        }
    }
}
