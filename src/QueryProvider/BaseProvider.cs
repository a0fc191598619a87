using System;
using System.Collections.Generic;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.DataType;
using MelsaVex.Provider.Event;

namespace ISBNHUBaseProvider.QueryProvider
{
    /// <summary>
    /// The host's query context; providers read nothing of it.
    /// </summary>
    public class InventoryQueryContext
    {
    }

    /// <summary>
    /// Base of the providers the host loads. A provider registers the event types it publishes,
    /// and the host receives them through ProviderEvent.
    /// </summary>
    public abstract class BaseProvider
    {
        private readonly HashSet<ISBNHUEventType> m_events = new HashSet<ISBNHUEventType>();

        public event EventHandler<ISBNHUEventArgs> ProviderEvent;

        protected BaseProvider(ISBNHUProviderType providerType)
        {
            ProviderType = providerType;
        }

        public ISBNHUProviderType ProviderType { get; }

        public abstract bool IsProviderAvailable();

        public abstract BaseDataObject GetConfiguration(ConfigureContext context);

        public abstract int SetConfiguration(ConfigureContext context, BaseDataObject dataobj);

        public abstract ComplianceBaseObject GetComplianceInfo(InventoryQueryContext context, DateTime start, DateTime end);

        public abstract bool Initialize();

        public abstract void Uninitialize();

        public abstract bool IsProviderActived();

        protected void Log(ISBNHULogLevel level, string format, params object[] args)
        {
            ISBNHULogger.GetLogger().Log(level, GetType().Name, format, args);
        }

        protected void AddEvent(ISBNHUEventType eventType)
        {
            m_events.Add(eventType);
        }

        /// <summary>
        /// Raises ProviderEvent to the host, for event types the provider has registered only.
        /// </summary>
        protected void OnEvent(ISBNHUEventType eventType, ISBNHUEventArgs args)
        {
            if (m_events.Contains(eventType))
            {
                ProviderEvent?.Invoke(this, args);
            }
        }
    }
}
