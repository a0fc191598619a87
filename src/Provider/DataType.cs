/*
 * Configuration context and the status codes the USB service's calls return.
 */
namespace MelsaVex.Provider.DataType
{
    public class ConfigureContext
    {
    }

    public enum ProviderStatus
    {
        SUCCESS,
        ERROR,
        MONITOR_STARTED,
        ALREADY_MONITORING,
    }
}
