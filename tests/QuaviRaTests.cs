/*
 * Exercises the USB-blocking provider against the in-memory USB service. Each test seeds
 * USBLog.xml, initializes, fires driver notifications through USBEvent.DriverNotify, and reads
 * back the rewritten log and the alerts raised to the host. The expected mappings, pruning and
 * policy outcomes are the provider's behaviour as these tests pin it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ISBNHUBaseProvider.QueryProvider;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Utility;
using MelsaVex.Provider.DataType;
using MelsaVex.Provider.Event;
using UDMService;
using Xunit;

namespace MelsaVex.Provider.ConfigProvider.Tests
{
    // QuaviRa keeps its state in statics and subscribes the first initialized instance to the
    // driver's events, so every test runs in this one class, in turn, on one provider.
    public class QuaviRaTests
    {
        private static readonly QuaviRa Provider = new QuaviRa();
        /// <summary>
        /// The alert history the provider loads on Initialize and rewrites; every test that calls
        /// Start overwrites it first.
        /// </summary>
        private static readonly string UsbLog = ISBNHUUtility.GetCurrentDirectory() + "\\USBLog.xml";

        private static string Alert(DateTime time, string uid)
        {
            // Time uses the current culture's format, which is the format DateTime.Parse reads
            // back in the alert test.
            return "<Alert Time=\"" + time.ToString() + "\" Type=\"DISK_CLSID\" UID=\"" + uid + "\" Level=\"WARNING\" />";
        }

        // Starts from the given USBLog.xml and initializes; returns the alerts the host receives.
        private static List<ISBNHUEventArgs> Start(string log)
        {
            // Written before Initialize, because that is when the provider loads the history, as
            // the unreadable-log test shows.
            File.WriteAllText(UsbLog, log);
            Assert.True(Provider.Initialize());
            List<ISBNHUEventArgs> received = new List<ISBNHUEventArgs>();
            // Each call attaches one more handler to the shared provider; handlers from earlier
            // tests stay attached but only fill their own lists.
            Provider.ProviderEvent += (sender, e) => received.Add(e);
            return received;
        }

        private static XmlNodeList LoggedAlerts()
        {
            XmlDocument log = new XmlDocument();
            log.Load(UsbLog);
            // The provider keeps USBAlert as the root element even after it has rewritten the
            // file.
            Assert.Equal("USBAlert", log.DocumentElement.Name);
            return log.DocumentElement.GetElementsByTagName("Alert");
        }

        private static UsbBlockingComplianceObject Compliance()
        {
            return (UsbBlockingComplianceObject)Provider.GetComplianceInfo(new InventoryQueryContext(), DateTime.Now, DateTime.Now);
        }

        [Fact]
        public void IsProviderActived_RefusesWithoutPlatformCapability()
        {
            // The platform capability reports no USB-blocking flag, so activation is refused.
            Assert.False(Provider.IsProviderActived());
        }

        [Fact]
        public void IsProviderAvailable_AnswersTheUsbService()
        {
            Assert.Equal(USBObjCreator.Create().IsProviderAvailable(), Provider.IsProviderAvailable());
        }

        [Fact]
        public void Initialize_StartsMonitoringAndSubscribesOnce()
        {
            // Stops monitoring first so this test does not depend on what earlier tests left
            // running.
            Provider.Uninitialize();
            List<ISBNHUEventArgs> received = Start("<USBAlert/>");
            Assert.Equal(16u, Provider.IsMonitoringEnabled());
            // A second Initialize still succeeds, and the single alert after it shows the driver
            // subscription was not doubled.
            Assert.True(Provider.Initialize());
            USBEvent.DriverNotify(8, "USB\\VID_0001");
            Assert.Single(received);
        }

        [Fact]
        public void InitializeAsSlave_StartsMonitoringAndUninitializeStopsIt()
        {
            Provider.Uninitialize();
            Assert.Equal(0u, Provider.IsMonitoringEnabled());
            Assert.True(Provider.InitializeAsSlave());
            Assert.True(Provider.InitializeAsSlave());
            Assert.Equal(16u, Provider.IsMonitoringEnabled());
            Provider.Uninitialize();
            Assert.Equal(0u, Provider.IsMonitoringEnabled());
        }

        [Fact]
        public void BlockPolicy_PassesThroughAndDecidesWhetherDrivesAreBlocked()
        {
            // A full mask replaces the whole policy, so any earlier value gives 0x20.
            Assert.Equal(ProviderStatus.SUCCESS, Provider.SetBlockPolicy(0xFFFFFFFFu, 0x20u));
            Assert.Equal(0x20u, Provider.GetBlockPolicy());
            Assert.True(Provider.IsUSBDriveBlocked());
            // Masking only the top bit keeps 0x20 and adds that bit, 0x20 | 0x80000000 =
            // 0x80000020; with that bit set, drives no longer count as blocked.
            Provider.SetBlockPolicy(0x80000000u, 0x80000000u);
            Assert.Equal(0x80000020u, Provider.GetBlockPolicy());
            Assert.False(Provider.IsUSBDriveBlocked());
            Provider.SetBlockPolicy(0xFFFFFFFFu, 0u);
            Assert.False(Provider.IsUSBDriveBlocked());
        }

        [Theory]
        [InlineData(8u, "DISK_CLSID", "WARNING")]
        [InlineData(19u, "POLICY_ENABLED", "INFOONLY")]
        [InlineData(34u, "USB_STOPPED", "CRITICAL")]
        public void UsbAlert_IsLoggedAndForwardedToTheHost(uint eNum, string type, string level)
        {
            List<ISBNHUEventArgs> received = Start("<USBAlert/>");
            USBEvent.DriverNotify(eNum, "USB\\VID_0001");
            XmlElement alert = (XmlElement)Assert.Single(LoggedAlerts());
            Assert.Equal(type, alert.GetAttribute("Type"));
            Assert.Equal(level, alert.GetAttribute("Level"));
            Assert.True(DateTime.Now - DateTime.Parse(alert.GetAttribute("Time")) < TimeSpan.FromMinutes(1));
            Assert.NotEmpty(alert.GetAttribute("UID"));
            ISBNHUEventArgs args = Assert.Single(received);
            Assert.Equal(ISBNHUEventType.USBAlert, args.EventType);
            Assert.Equal(type, args.EventData);
        }

        [Fact]
        public void UnknownEvent_IsNeitherLoggedNorForwarded()
        {
            List<ISBNHUEventArgs> received = Start("<USBAlert/>");
            // Code 3 matches none of the codes the theory maps, so nothing is logged or forwarded.
            USBEvent.DriverNotify(3, "USB\\VID_0001");
            Assert.Empty(LoggedAlerts());
            Assert.Empty(received);
        }

        [Fact]
        public void Initialize_FallsBackToAnEmptyHistoryWithNoAlertForAnUnreadableLog()
        {
            Start("not xml");
            // An unparsable log yields no history rather than a failure, and the next alert starts
            // a fresh file.
            Assert.Null(Compliance().warningMessageList);
            USBEvent.DriverNotify(8, "USB\\VID_0001");
            Assert.Single(LoggedAlerts());
        }

        [Fact]
        public void GetComplianceInfo_ReportsTheServiceAndPrunesOldAlerts()
        {
            // Alerts four months old are dropped when compliance is read; the current one, UID 2,
            // stays.
            DateTime old = DateTime.Now.AddMonths(-4);
            Start("<USBAlert>" + Alert(old, "1") + Alert(DateTime.Now, "2") + Alert(old, "3") + "</USBAlert>");
            Provider.SetBlockPolicy(0xFFFFFFFFu, 0x80000020u);
            UsbBlockingComplianceObject compliance = Compliance();
            Assert.True(compliance.bConfigured);
            Assert.Equal(0x80000020u, compliance.nBlockingType);
            Assert.False(compliance.bEnabled);
            XmlElement kept = (XmlElement)Assert.Single(LoggedAlerts());
            Assert.Equal("2", kept.GetAttribute("UID"));
            // The history returned is the pruned file's XML as written.
            Assert.Equal(kept.OwnerDocument.InnerXml, compliance.warningMessageList);

            // With monitoring stopped bConfigured is false, and with the policy cleared to 0
            // bEnabled is true, where 0x80000020 gave false.
            Provider.Uninitialize();
            Provider.SetBlockPolicy(0xFFFFFFFFu, 0u);
            compliance = Compliance();
            Assert.False(compliance.bConfigured);
            Assert.True(compliance.bEnabled);
        }
    }
}
