// Stand-in for the USB device-management service and its driver, which watch and block USB
// devices on the real platform; these machines have neither. The service keeps its monitoring
// state and block policy in memory, and USBEvent.DriverNotify stands for the driver's
// notification of a device or policy event.
using System.Collections.Generic;
using MelsaVex.Provider.DataType;

namespace UDMService
{
    public interface IUSBManagement
    {
        bool IsProviderAvailable();

        uint IsMonitoringEnabled();

        ProviderStatus InitUSB(bool bReqMaster);

        ProviderStatus StartMonitor();

        uint GetBlockPolicy();

        ProviderStatus SetBlockPolicy(uint u32Mask, uint u32Action);

        void UnLoad();
    }

    public static class USBObjCreator
    {
        public static IUSBManagement Create()
        {
            return new USBManagement();
        }
    }

    internal class USBManagement : IUSBManagement
    {
        private bool m_bMonitoring;
        private uint m_u32Policy;

        public bool IsProviderAvailable()
        {
            return true;
        }

        public uint IsMonitoringEnabled()
        {
            return m_bMonitoring ? 16u : 0u;
        }

        public ProviderStatus InitUSB(bool bReqMaster)
        {
            return ProviderStatus.SUCCESS;
        }

        public ProviderStatus StartMonitor()
        {
            if (m_bMonitoring)
            {
                return ProviderStatus.ALREADY_MONITORING;
            }
            m_bMonitoring = true;
            return ProviderStatus.MONITOR_STARTED;
        }

        public uint GetBlockPolicy()
        {
            return m_u32Policy;
        }

        public ProviderStatus SetBlockPolicy(uint u32Mask, uint u32Action)
        {
            m_u32Policy = (m_u32Policy & ~u32Mask) | (u32Action & u32Mask);
            return ProviderStatus.SUCCESS;
        }

        public void UnLoad()
        {
            m_bMonitoring = false;
        }
    }

    public class USBEvent
    {
        private static readonly List<USBEvent> m_started = new List<USBEvent>();

        public delegate void USBEventNotification(USBEvent usbevent, uint eNum, string szID);

        public event USBEventNotification FireEvent;

        public void Start()
        {
            lock (m_started)
            {
                if (!m_started.Contains(this))
                {
                    m_started.Add(this);
                }
            }
        }

        /// <summary>
        /// The driver's notification: eNum is the USB class code or policy code, szID the device
        /// id. FireEvent is raised on every USBEvent that has been started.
        /// </summary>
        public static void DriverNotify(uint eNum, string szID)
        {
            USBEvent[] started;
            lock (m_started)
            {
                started = m_started.ToArray();
            }
            foreach (USBEvent usbEvent in started)
            {
                usbEvent.FireEvent?.Invoke(usbEvent, eNum, szID);
            }
        }
    }
}
