using System;

namespace MelsaVex.Helper.Constant
{
    public enum ISBNHUProviderType
    {
        USB,
    }

    public enum ISBNHUEventType
    {
        USBAlert,
    }

    /// <summary>
    /// Usages a platform's SKU can be entitled to, each a flag of the platform capability.
    /// </summary>
    [Flags]
    public enum ITDUsage : uint
    {
        USBBlocking = 0x1,
    }

    public enum PSkuErrorCode
    {
        Success = 0,
        UsageNotAvailable = 1,
    }
}
