namespace Obrotro.Portica.EventLogger
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Diagnostics.Eventing;

    /// <summary>
    /// Class to execute manifest free events using template manifest.
    /// </summary>
    internal class EventProviderVersionTwo : EventProvider
    {
        internal EventProviderVersionTwo(Guid id)
            : base(id)
        {
        }

        /// <summary>
        /// Execute Manifest Free event which has no event data.
        /// </summary>
        /// <param name="eventDescriptor">Event Descriptor</param>
        /// <returns>True if the event was written or is disabled; otherwise false.</returns>
        internal bool TemplateEventDescriptor(ref EventDescriptor eventDescriptor)
        {
            if (!IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                return true;
            }

            return WriteEvent(ref eventDescriptor, 0, IntPtr.Zero);
        }  

        /// <summary>
        /// Execute Manifest Free event which has event data.
        /// </summary>
        /// <param name="eventDescriptor">Event Descriptor</param>
        /// <returns>True if the event was written or is disabled; otherwise false.</returns>
        internal unsafe bool TemplatetItemStatus(ref EventDescriptor eventDescriptor, string Item, string Status)
        {
            int userDataCount = 2;
            bool status = true;

            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[userDataCount];
                userData->Size = (uint)((Item.Length + 1)*2);
                userData[1].Size = (uint)((Status.Length + 1)*2);

                fixed (char* itemPointer = Item, statusPointer = Status)
                {
                    userData->DataPointer = (ulong)itemPointer;
                    userData[1].DataPointer = (ulong)statusPointer;

                    status = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData);
                }
            }
            return status;
        }

        /// <summary>
        /// Execute Manifest Free event which has event data.
        /// </summary>
        /// <param name="eventDescriptor">Event Descriptor</param>
        /// <returns>True if the event was written or is disabled; otherwise false.</returns>
        internal unsafe bool TemplatetSession(ref EventDescriptor eventDescriptor, uint Session)
        {
            int userDataCount = 1;
            bool status = true;

            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[userDataCount];
                userData->DataPointer = (ulong)&Session;
                userData->Size = 4; //sizeof(uint32);

                status = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData); 
            }
            return status;
        }

        /// <summary>
        /// Execute Manifest Free event which has event data.
        /// </summary>
        /// <param name="eventDescriptor">Event Descriptor</param>
        /// <returns>True if the event was written or is disabled; otherwise false.</returns>
        internal unsafe bool TemplatetSessionType(ref EventDescriptor eventDescriptor, uint Session, uint Type)
        {
            int userDataCount = 2;
            bool status = true;

            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[userDataCount];
                userData->DataPointer = (ulong)&Session;
                userData->Size = 4; //sizeof(uint32);
                userData[1].DataPointer = (ulong)&Type;
                userData[1].Size = 4; //sizeof(uint32);

                status = WriteEvent(ref eventDescriptor, userDataCount, (IntPtr)userData); 
            }
            return status;
        }

        /// <summary>
        /// Event Data Description
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        private struct EventData
        {
            [FieldOffset(0)]
            internal ulong DataPointer;
            [FieldOffset(8)]
            internal uint Size;
            [FieldOffset(12)]
            internal int Reserved;
        }
    }
}
