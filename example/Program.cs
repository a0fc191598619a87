/*
 * Runs the USB-blocking provider as a console host. It checks in turn that the platform is
 * entitled, that the USB service answers and that the provider initializes, and exits with 1 at
 * the first refusal. It then prints the compliance answer once and keeps the process alive,
 * printing each alert, until Enter stops the provider and the program returns 0.
 */
using System;
using ISBNHUBaseProvider.QueryProvider;
using MelsaVex.Helper.DataObject;
using MelsaVex.Provider.ConfigProvider;

namespace Example
{
    /// <summary>
    /// The host's part: loads the provider, asks whether it may run, initializes it, prints its
    /// alerts and compliance answer, and unloads it when Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            QuaviRa provider = new QuaviRa();
            if (!provider.IsProviderActived())
            {
                Console.WriteLine("USB blocking is not available on this platform.");
                return 1;
            }

            // Attached before Initialize, so alerts raised from that call onward reach the
            // console.
            provider.ProviderEvent += (sender, e) => Console.WriteLine("Alert: {0} {1}", e.EventType, e.EventData);
            if (!provider.IsProviderAvailable())
            {
                Console.WriteLine("The USB service is not available.");
                return 1;
            }
            if (!provider.Initialize())
            {
                Console.WriteLine("The provider could not be initialized.");
                return 1;
            }

            UsbBlockingComplianceObject compliance = (UsbBlockingComplianceObject)provider.GetComplianceInfo(new InventoryQueryContext(), DateTime.Now, DateTime.Now);
            Console.WriteLine("Configured: {0}", compliance.bConfigured);
            Console.WriteLine("Enabled: {0}", compliance.bEnabled);
            // X8 pads to eight hex digits, so a policy of 0x20 prints as 0x00000020.
            Console.WriteLine("Blocking type: 0x{0:X8}", compliance.nBlockingType);
            Console.WriteLine("Alert history: {0}", compliance.warningMessageList);

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            provider.Uninitialize();
            return 0;
        }
    }
}
