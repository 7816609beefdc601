/*
 * Groups one send event with the receive events that follow it, so they can be serialized and
 * searched as one unit. Write emits each present part as an int type tag followed by that event's
 * own serialized form. The send comes first, then the receives in list order, and a null send or
 * null list is omitted. ContainsSubstring reports a match if the send or any receive contains the
 * text.
 */
using System.Collections.Generic;

using System.IO;

namespace Brareza.Profiling.GCProfiling
{
    /// <summary>
    /// Represents a sequence of events that begins with a send and ends with zero or more receives
    /// </summary>
    public class CombinedGCProfilingEvent : GCProfilerData
    {
        /// <summary>
        /// Tags the instance as combined data through the base constructor.
        /// </summary>
        public CombinedGCProfilingEvent() : base(GCProfilerDataType.Combined) { }
        private SendEvent sendEvent;
        private IList<ReceiveEvent> receiveEvents;

        public SendEvent SendEvent
        {
            get { return sendEvent; }
            set { sendEvent = value; }
        }

        public IList<ReceiveEvent> ReceiveEvents
        {
            get { return receiveEvents; }
            set { receiveEvents = value; }
        }

        public static void Write(CombinedGCProfilingEvent data, BinaryWriter writer)
        {
            if (data.sendEvent != null)
            {
                // Each event is preceded by an int tag from SecurityProfilerDataType, so a reader
                // can tell a send from a receive.
                writer.Write((int)SecurityProfilerDataType.Send);
                SendEvent.Write(data.sendEvent, writer);
            }
            if (data.receiveEvents != null)
            {
                // One tag is written per receive, so three receives give three tag-and-event
                // pairs; an empty list writes nothing.
                foreach (ReceiveEvent singleReceiveEvent in data.receiveEvents)
                {
                    writer.Write((int)SecurityProfilerDataType.Receive);
                    ReceiveEvent.Write(singleReceiveEvent, writer);
                }
            }
        }

        /// <summary>
        /// Instance shortcut for the static Write.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            Write(this, writer);
        }
        
        public override bool ContainsSubstring(string substring)
        {
            //check on send event
            if (sendEvent != null && sendEvent.ContainsSubstring(substring)) return true;

            //check on receive events
            if (receiveEvents != null && receiveEvents.Count > 0)
                foreach (ReceiveEvent receiveEvent in receiveEvents)
                    if (receiveEvent.ContainsSubstring(substring)) return true;
            
            // Also reached when both parts are null or the list is empty.
            return false;
        }

    }
}
