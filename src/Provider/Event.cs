/*
 * Event arguments handed to the host: the event type and its data, which for USB alerts is the
 * alert type.
 */
using System;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Provider.Event
{
    public class ISBNHUEventArgs : EventArgs
    {
        public ISBNHUEventArgs(ISBNHUEventType eventType, string eventData)
        {
            EventType = eventType;
            EventData = eventData;
        }

        public ISBNHUEventType EventType { get; }

        public string EventData { get; }
    }
}
