/*
 * Wraps a USB management interface as a provider: it reports availability, block policy and
 * monitoring state, starts monitoring, and turns numbered USB events into alerts. All instances
 * share static state: one USB interface, one event manager and one XML alert document that is
 * mirrored to USBLog.xml in the current directory. Initialize or InitializeAsSlave must run first,
 * because InitUSB creates and loads the alert document that LogAlert appends to and
 * GetComplianceInfo prunes. LogAlert writes each alert's Time attribute before its Type attribute,
 * and GetAlertTime depends on that order to read the time back.
 */
using System;
using System.Xml;
using System.IO;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Utility;
using MelsaVex.Provider.Event;
using MelsaVex.Provider.DataType;
using UDMService;
using ISBNHUBaseProvider.QueryProvider;
using Microsoft.Win32;
using System.Collections.Generic;

namespace MelsaVex.Provider.ConfigProvider
{
    public class QuaviRa : BaseProvider
    {
        /// <summary>
        /// Severity of an alert; LogAlert writes it as the Level attribute, using the member's name
        /// as the text.
        /// </summary>
        public enum NOTIFY_TYPE : int
        {
            CRITICAL = 0,
            WARNING = 1,
            INFOONLY = 2,
        }

        /// <summary>
        /// Created and loaded only when InitUSB succeeds and null until then, so logging an alert
        /// or reading compliance before that ends in their catch blocks.
        /// </summary>
        private static XmlDocument EventObj;
        /// <summary>
        /// Negative month offset for the compliance window: alerts older than three months before
        /// now are dropped.
        /// </summary>
        private int MONTH_BACKLOG = -3;

        private static string HV_REG_KEY = "SOFTWARE\\Intel\\Intel(R) IT Director";
        /// <summary>
        /// Built once from the current directory when the class is first used; every load and save
        /// of alerts uses this path.
        /// </summary>
        private static string USBLOG = string.Concat(ISBNHUUtility.GetCurrentDirectory(), "\\USBLog.xml");
        /// <summary>
        /// Static, so the event subscription in Initialize happens once per process, however many
        /// instances there are.
        /// </summary>
        private static bool m_bInitEvent = false;
        /// <summary>
        /// Created when the type is initialized and shared by all instances; every USB query and
        /// command goes through it.
        /// </summary>
        private static IUSBManagement g_USBInterface = USBObjCreator.Create();
        private static USBEvent eventMgr = new USBEvent();

        public QuaviRa()
            : base(ISBNHUProviderType.USB)
        {
        }

        public override bool IsProviderAvailable()
        {
            return g_USBInterface.IsProviderAvailable();
        }

        /// <summary>
        /// Returns the raw monitoring state; GetComplianceInfo reads its 0x10 bit as the configured
        /// flag.
        /// </summary>
        public uint IsMonitoringEnabled()
        {
            return g_USBInterface.IsMonitoringEnabled();
        }

        public override BaseDataObject GetConfiguration(ConfigureContext context)
        {
            return null;
        }

        public override int SetConfiguration(ConfigureContext context, BaseDataObject dataobj)
        {
            return -1;
        }

        /// <summary>
        /// Builds a compliance snapshot from the block policy and the alert log. The start and end
        /// arguments are only logged: the window is recomputed as the three months before now,
        /// older alerts are removed from the document and the file, and the remaining XML becomes
        /// warningMessageList. Any exception is logged and the partly filled object is returned.
        /// </summary>
        public override ComplianceBaseObject GetComplianceInfo(InventoryQueryContext context, DateTime start, DateTime end)
        {
            UsbBlockingComplianceObject compliance = new UsbBlockingComplianceObject();
            try
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Info, "QuaviRa", "GetComplianceInfo start = {0}  end = {1}", start, end);

                // The configured flag is the 0x10 bit of the monitoring state returned by the USB
                // interface.
                compliance.bConfigured = (g_USBInterface.IsMonitoringEnabled() & 0x10u) == 0x10u;
                compliance.nBlockingType = GetBlockPolicy();
                // Enabled means the high bit of the block policy is clear, so 0x20 gives true and
                // 0x80000020 gives false.
                compliance.bEnabled = (compliance.nBlockingType & 0x80000000u) != 0x80000000u;
                // Stays null when the document holds no Alert element.
                compliance.warningMessageList = null;

                // GetElementsByTagName returns a live list, so removing a node shifts the later
                // alerts down and the same index then names the next one; that is why index
                // advances only when an alert is kept.
                XmlNodeList alerts = EventObj.DocumentElement.GetElementsByTagName("Alert");
                int index = 0;
                end = DateTime.Now;
                // For example, if now is the 15th of a month, start is the 15th three months
                // earlier.
                start = end.AddMonths(MONTH_BACKLOG);

                if (alerts[index] != null)
                {
                    // Runs only while the current alert has a following sibling, so the last alert
                    // is left for the separate check after the loop.
                    while (alerts[index].NextSibling != null)
                    {
                        if (GetAlertTime(alerts[index]).CompareTo(start) < 0)
                        {
                            alerts[index].ParentNode.RemoveChild(alerts[index]);
                        }
                        else
                        {
                            index++;
                        }
                    }

                    if (GetAlertTime(alerts[index]).CompareTo(start) < 0)
                    {
                        alerts[index].ParentNode.RemoveChild(alerts[index]);
                    }

                    // Saving here keeps the file in step with the pruned document.
                    EventObj.Save(USBLOG);
                    compliance.warningMessageList = EventObj.InnerXml;
                }
            }
            catch (Exception ex)
            {
                Log(ISBNHULogLevel.Error, "GetComplianceInfo : {0}", ex.Message);
            }
            return compliance;
        }

        /// <summary>
        /// Reads the Time attribute by position in the markup, not by name. Substring(13) skips the
        /// 13 characters of the opening tag, a space, Time= and the opening quote, and
        /// Remove(typeIndex - 2) cuts the closing quote and the space before Type. This only works
        /// when Time is the first attribute and Type follows it. DateTime.Parse uses the current
        /// culture, as DateTime.Now.ToString() in LogAlert does.
        /// </summary>
        private static DateTime GetAlertTime(XmlNode alert)
        {
            string time = alert.OuterXml.Substring(13);
            int typeIndex = time.IndexOf("Type");
            time = time.Remove(typeIndex - 2);
            return DateTime.Parse(time);
        }

        /// <summary>
        /// Registers the USBAlert event type and hooks OnUSBEvent to the shared event manager once
        /// per process. It then requests master access through InitUSB(true) and starts monitoring.
        /// Returns true only when InitUSB succeeds and StartMonitor reports success, started or
        /// already monitoring.
        /// </summary>
        public override bool Initialize()
        {
            Log(ISBNHULogLevel.Info, "Initialize");
            if (!m_bInitEvent)
            {
                AddEvent(ISBNHUEventType.USBAlert);
                SubscribeEvent(eventMgr);
                eventMgr.Start();
                m_bInitEvent = true;
            }

            bool result = InitUSB(true) == ProviderStatus.SUCCESS;
            if (result)
            {
                result = IsMonitorStarted(StartMonitor());
            }
            return result;
        }

        /// <summary>
        /// Follows the same steps as Initialize but asks InitUSB for non-master access and does no
        /// event registration itself.
        /// </summary>
        public bool InitializeAsSlave()
        {
            Log(ISBNHULogLevel.Info, "Initialize");
            bool result = InitUSB(false) == ProviderStatus.SUCCESS;
            if (result)
            {
                result = IsMonitorStarted(StartMonitor());
            }
            return result;
        }

        private static bool IsMonitorStarted(ProviderStatus status)
        {
            return status == ProviderStatus.SUCCESS
                || status == ProviderStatus.MONITOR_STARTED
                || status == ProviderStatus.ALREADY_MONITORING;
        }

        /// <summary>
        /// Unloads the shared interface but leaves the event subscription and m_bInitEvent set, so
        /// a later Initialize does not subscribe again.
        /// </summary>
        public override void Uninitialize()
        {
            Log(ISBNHULogLevel.Info, "Uninitialize");
            g_USBInterface.UnLoad();
        }

        public uint GetBlockPolicy()
        {
            return g_USBInterface.GetBlockPolicy();
        }

        /// <summary>
        /// Any exception while subscribing is swallowed, and Initialize goes on regardless.
        /// </summary>
        public void SubscribeEvent(USBEvent eMgr)
        {
            try
            {
                eMgr.FireEvent += OnUSBEvent;
            }
            catch (Exception)
            {
            }
        }

        public ProviderStatus SetBlockPolicy(uint u32Mask, uint u32Action)
        {
            return g_USBInterface.SetBlockPolicy(u32Mask, u32Action);
        }

        /// <summary>
        /// Asks the interface for master or non-master access. On success it replaces the alert
        /// document with one loaded from USBLOG, and uses an empty USBAlert root if the file is
        /// missing or is not valid XML. An exception from the interface gives ERROR, and a
        /// non-success status leaves the previous document in place.
        /// </summary>
        public static ProviderStatus InitUSB(bool bReqMaster)
        {
            ProviderStatus status = ProviderStatus.SUCCESS;
            try
            {
                status = g_USBInterface.InitUSB(bReqMaster);
                if (status == ProviderStatus.SUCCESS)
                {
                    EventObj = new XmlDocument();
                }
            }
            catch (Exception)
            {
                return ProviderStatus.ERROR;
            }

            if (status == ProviderStatus.SUCCESS)
            {
                try
                {
                    EventObj.Load(USBLOG);
                }
                catch (Exception)
                {
                    EventObj.LoadXml("<USBAlert/>");
                }
            }
            return status;
        }

        /// <summary>
        /// Only ThreadAbortException becomes ERROR; any other exception reaches the caller of
        /// Initialize.
        /// </summary>
        public static ProviderStatus StartMonitor()
        {
            try
            {
                return g_USBInterface.StartMonitor();
            }
            catch (System.Threading.ThreadAbortException)
            {
                return ProviderStatus.ERROR;
            }
        }

        public bool IsUSBDriveBlocked()
        {
            uint policy = GetBlockPolicy();
            // A drive counts as blocked only when the 0x20 bit is set and the high bit 0x80000000
            // is clear. For example, 0x20 gives true and 0x80000020 gives false.
            return (policy & 0x20u) != 0u && (policy & 0x80000000u) == 0u;
        }

        public ProviderStatus ProvisionUSB(uint uState)
        {
            return ProviderStatus.SUCCESS;
        }

        /// <summary>
        /// Maps a numeric event code to an alert type, message and severity. Severity defaults to
        /// WARNING; codes 19, 20 and 33 are INFOONLY, and 34 to 36 are CRITICAL. Codes without a
        /// case, such as 3 or 10, leave alertType null and are dropped without logging or an event.
        /// </summary>
        private void OnUSBEvent(USBEvent usbevent, uint eNum, string szID)
        {
            string alertType = null;
            string message = null;
            NOTIFY_TYPE severity = NOTIFY_TYPE.WARNING;

            switch (eNum)
            {
                case 1:
                    alertType = "AUDIO_CLSID";
                    message = "Detected a non-compliance Audio device.";
                    break;
                case 2:
                    alertType = "COMM1_CLSID";
                    message = "Detected a non-compliance Communication device (i.e. Network).";
                    break;
                case 5:
                    alertType = "GAME_CLSID";
                    message = "Detected a non-compliance Gaming device.";
                    break;
                case 6:
                    alertType = "IMAGE_CLSID";
                    message = "Detected a non-compliance Imaging device.";
                    break;
                case 7:
                    alertType = "PRINTER_CLSID";
                    message = "Detected a non-compliance Printer device.";
                    break;
                case 8:
                    alertType = "DISK_CLSID";
                    message = "Detected a non-compliance Storage device. (i.e. USB Flash Drive, USB Hard drive)";
                    break;
                case 9:
                    alertType = "USBHUB_CLSID";
                    message = "Detected a non-compliance USB Hub device.";
                    break;
                case 11:
                    alertType = "SMARTCARD_CLSID";
                    message = "Detected a non-compliance Smart Card device.";
                    break;
                case 13:
                    alertType = "CONTENT_SECURITY_CLSID";
                    message = "Detected a non-compliance Content Security device.";
                    break;
                case 14:
                    alertType = "VIDEO_CLSID";
                    message = "Detected a non-compliance Video device. (i.e. Webcam)";
                    break;
                case 15:
                    alertType = "HEALTH_CLSID";
                    message = "Detected a non-compliance Personal Health device.";
                    break;
                case 17:
                    alertType = "POLICY_DISABLED";
                    message = "USB Blocking Policy is disabled.";
                    break;
                case 18:
                    alertType = "POLICY_CHANGED";
                    message = "USB Blocking Policy has been changed.";
                    break;
                case 19:
                    alertType = "POLICY_ENABLED";
                    severity = NOTIFY_TYPE.INFOONLY;
                    message = "USB Blocking Policy is enabled.";
                    break;
                case 20:
                    alertType = "POLICY_ENABLE_CHANGED";
                    severity = NOTIFY_TYPE.INFOONLY;
                    message = "USB Blocking Policy is enabled and has been changed.";
                    break;
                case 21:
                    alertType = "POLICY_DISABLE_CHANGED";
                    message = "USB Blocking Policy is disabled and has been changed.";
                    break;
                case 33:
                    alertType = "USB_STARTED";
                    severity = NOTIFY_TYPE.INFOONLY;
                    message = "USB Device Monitoring has started.";
                    break;
                case 34:
                    alertType = "USB_STOPPED";
                    severity = NOTIFY_TYPE.CRITICAL;
                    message = "USB Device Monitoring has stopped.";
                    break;
                case 35:
                    alertType = "USB_MONITORING_FAILURE";
                    severity = NOTIFY_TYPE.CRITICAL;
                    message = "A failure occured in the USB Device Monitoring.";
                    break;
                case 36:
                    alertType = "USB_MONITORING_ERROR";
                    severity = NOTIFY_TYPE.CRITICAL;
                    message = "An error occured in the USB Device Monitoring.";
                    break;
                case 224:
                    alertType = "WIRELESS_CLSID";
                    message = "Detected a non-compliance Wireless device.";
                    break;
                case 239:
                    alertType = "MISC_CLSID";
                    message = "Detected a non-compliance USB Sync device. (i.e. Active Sync)";
                    break;
                case 254:
                    alertType = "IRDA_CLSID";
                    message = "Detected a non-compliance InfraRed device.";
                    break;
                case 255:
                    alertType = "GENERIC_CLSID";
                    message = "Detected a non-compliance unknown USB device.";
                    break;
            }

            // The alert is written to the file before the event is raised. LogAlert's status is
            // not used, so the event is still raised if saving failed.
            if (alertType != null)
            {
                ISBNHUEventArgs eventArgs = new ISBNHUEventArgs(ISBNHUEventType.USBAlert, alertType);
                LogAlert(alertType, severity);
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Info, "QuaviRa", "Alert: {0}", message);

                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Info, "QuaviRa", "Sending Alert!!!");
                OnEvent(ISBNHUEventType.USBAlert, eventArgs);
            }
        }

        /// <summary>
        /// Appends one Alert element and saves the whole document to USBLOG on every call. Time
        /// must be set before Type because GetAlertTime finds the time by position. UID uses the
        /// current tick count. Any failure, including a null document before InitUSB succeeds,
        /// returns ERROR.
        /// </summary>
        private static ProviderStatus LogAlert(string szAlert, NOTIFY_TYPE u32Severity)
        {
            try
            {
                XmlElement alert = EventObj.CreateElement("Alert");
                alert.SetAttribute("Time", DateTime.Now.ToString());
                alert.SetAttribute("Type", szAlert);
                alert.SetAttribute("UID", DateTime.Now.Ticks.ToString());
                switch (u32Severity)
                {
                    case NOTIFY_TYPE.CRITICAL:
                        alert.SetAttribute("Level", "CRITICAL");
                        break;
                    case NOTIFY_TYPE.WARNING:
                        alert.SetAttribute("Level", "WARNING");
                        break;
                    case NOTIFY_TYPE.INFOONLY:
                        alert.SetAttribute("Level", "INFOONLY");
                        break;
                }
                EventObj.DocumentElement.AppendChild(alert);
                EventObj.Save(USBLOG);
                return ProviderStatus.SUCCESS;
            }
            catch (Exception)
            {
                return ProviderStatus.ERROR;
            }
        }

        /// <summary>
        /// Active only when the platform capability reports USB blocking usage as available; the
        /// result is logged on every call.
        /// </summary>
        public override bool IsProviderActived()
        {
            bool actived = PlatformSKU.IsUsageAvailable(ISBNHUUtility.GetPlatformCapability(), ITDUsage.USBBlocking) == PSkuErrorCode.Success;
            Log(ISBNHULogLevel.Info, "IsProviderActived : {0}", actived);
            return actived;
        }
    }
}
