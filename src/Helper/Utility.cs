using System.IO;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.Utility
{
    public static class PlatformSKU
    {
        /// <summary>
        /// Success when the usage's flag is set in the platform capability.
        /// </summary>
        public static PSkuErrorCode IsUsageAvailable(uint capability, ITDUsage usage)
        {
            return (capability & (uint)usage) == (uint)usage ? PSkuErrorCode.Success : PSkuErrorCode.UsageNotAvailable;
        }
    }

    public static partial class ISBNHUUtility
    {
        /// <summary>
        /// The folder the program's assembly runs from, with no trailing separator.
        /// </summary>
        public static string GetCurrentDirectory()
        {
            return Path.GetDirectoryName(typeof(ISBNHUUtility).Assembly.Location);
        }
    }
}
