/*
 * Data objects a provider returns; the USB answer carries monitoring, the block policy, an enabled
 * flag and the alert history.
 */
namespace MelsaVex.Helper.DataObject
{
    public abstract class BaseDataObject
    {
    }

    public class ComplianceBaseObject : BaseDataObject
    {
    }

    public class UsbBlockingComplianceObject : ComplianceBaseObject
    {
        public bool bConfigured;
        public uint nBlockingType;
        public bool bEnabled;
        public string warningMessageList;
    }
}
