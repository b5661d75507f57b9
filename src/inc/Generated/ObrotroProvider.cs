/*
 * Writes Windows ETW events for a fixed set of error and status conditions through one shared
 * provider instance. ObrotroProvider holds a static EventDescriptor for each event and exposes one
 * EventWrite method per event. Methods taking a single string hand it straight to the base
 * EventProvider.WriteEvent overload. Methods taking two strings or UInt32 values first call
 * IsEnabled() and then call a matching Template method on EventProviderVersionTwo. Each Template
 * method rechecks the descriptor's level and keywords, lays out its arguments as an array of
 * native 16-byte data descriptors on the stack, and passes that array to the base WriteEvent; when
 * the event is disabled it returns true without writing.
 */
using System;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.EventLog
{
    public static class ObrotroProvider
    {
        /// <summary>
        /// Single provider shared by every EventWrite method. It is created and registered with
        /// this Guid when the class is first used, so all events below share one provider identity.
        /// </summary>
        internal static EventProviderVersionTwo m_provider = new EventProviderVersionTwo(new Guid("d90259ce-e290-4352-bf3c-a9d8b40b6048"));
        /// <summary>
        /// Arguments follow the EventDescriptor order: id, version, channel, level, opcode, task,
        /// keywords. The Error descriptors use channel 16 and keyword 0x4000000000000000. Levels
        /// follow the ETW convention of 2 for error, 3 for warning and 4 for informational, so id 1
        /// is logged at warning level despite its name. Ids run without gaps from 0x01 to 0x24, so
        /// a new event needs the next unused id.
        /// </summary>
        private static EventDescriptor ErrorAcrReconnectFailedBadCookie = new EventDescriptor(0x00000001, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        /// <summary>
        /// Despite the Error prefix, level 4 makes this informational; the same holds for ids 0x07,
        /// 0x08, 0x0A and 0x0B.
        /// </summary>
        private static EventDescriptor ErrorAcrReconnectSucceeded = new EventDescriptor(0x00000002, 0, 16, 4, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorEncryptionLevelTooLow = new EventDescriptor(0x00000003, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorInvalidConfigurationUsed = new EventDescriptor(0x00000004, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorConfigRequestFailed = new EventDescriptor(0x00000005, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        /// <summary>
        /// Level 2 (error) is used here and for ids 0x0C, 0x0D, 0x14, 0x15, 0x21, 0x22 and 0x23.
        /// </summary>
        private static EventDescriptor ErrorCouldNotSwitchToRemoteDisplay = new EventDescriptor(0x00000006, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorIdleTimerExpired = new EventDescriptor(0x00000007, 0, 16, 4, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorCnxnTimerExpired = new EventDescriptor(0x00000008, 0, 16, 4, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorFailedXteCfgUpdate = new EventDescriptor(0x00000009, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorUnsupportedThinwireVersion = new EventDescriptor(0x0000000A, 0, 16, 4, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorDisconTimerExpired = new EventDescriptor(0x0000000B, 0, 16, 4, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorDefaultConfigFailure = new EventDescriptor(0x0000000C, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorUnbrokeredRdpDisconnected = new EventDescriptor(0x0000000D, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorIcaSetSessionResolutionInfo = new EventDescriptor(0x0000000E, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorIcaSetMonitorLayoutInfo = new EventDescriptor(0x0000000F, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorIcaSetThinwireSettings = new EventDescriptor(0x00000010, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorIcaSetMaxColorDepth = new EventDescriptor(0x00000011, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorIcaStackSendKeepalivePdu = new EventDescriptor(0x00000012, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorMsiPortPolicyContainsDuplicatePorts = new EventDescriptor(0x00000013, 0, 16, 3, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorServiceFailedToStart = new EventDescriptor(0x00000014, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorBrokeragentFailedToValidateConnection = new EventDescriptor(0x00000015, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        /// <summary>
        /// Status events switch to channel 17 and keyword 0x2000000000000000, all at level 4. A
        /// session can therefore enable them separately from the error group by keyword.
        /// </summary>
        private static EventDescriptor EventServiceStarted = new EventDescriptor(0x00000016, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventServiceStopped = new EventDescriptor(0x00000017, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventDisplaySwitchedToLocal = new EventDescriptor(0x00000018, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventIcaSessionConnected = new EventDescriptor(0x00000019, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventIcaSessionDisconnected = new EventDescriptor(0x0000001A, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventIcaConnectionBroken = new EventDescriptor(0x0000001B, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventDisplaySwitchedToRemote = new EventDescriptor(0x0000001C, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventSessionCreated = new EventDescriptor(0x0000001D, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventSessionDestroyed = new EventDescriptor(0x0000001E, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventStartListening = new EventDescriptor(0x0000001F, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        private static EventDescriptor EventStopListening = new EventDescriptor(0x00000020, 0, 17, 4, 0, 0, unchecked((long)0x2000000000000000));
        /// <summary>
        /// Ids resume after the status block, and these three return to the error group's channel
        /// and keyword.
        /// </summary>
        private static EventDescriptor ErrorBrokeredUserNotLoggedOnUser = new EventDescriptor(0x00000021, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorEnforceAutoLogon = new EventDescriptor(0x00000022, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        private static EventDescriptor ErrorNoLicenseAvailable = new EventDescriptor(0x00000023, 0, 16, 2, 0, 0, unchecked((long)0x4000000000000000));
        /// <summary>
        /// Although the name has the Event prefix, this descriptor uses the error group's channel
        /// 16 and keyword at level 4. A session enabling only keyword 0x2000000000000000 will not
        /// receive it.
        /// </summary>
        private static EventDescriptor EventDebugInfo = new EventDescriptor(0x00000024, 0, 16, 4, 0, 0, unchecked((long)0x4000000000000000));
        /// <summary>
        /// Single-string events pass the string to the base EventProvider.WriteEvent(ref
        /// EventDescriptor, string) overload, which does the marshalling itself. No IsEnabled()
        /// pre-check is made here, unlike the template-based methods.
        /// </summary>
        public static Boolean EventWriteErrorAcrReconnectFailedBadCookie(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorAcrReconnectFailedBadCookie, unicodeString);
        }
        public static Boolean EventWriteErrorAcrReconnectSucceeded(String User)
        {
            return m_provider.WriteEvent(ref ErrorAcrReconnectSucceeded, User);
        }
        public static Boolean EventWriteErrorEncryptionLevelTooLow(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorEncryptionLevelTooLow, unicodeString);
        }
        public static Boolean EventWriteErrorInvalidConfigurationUsed(String Error)
        {
            return m_provider.WriteEvent(ref ErrorInvalidConfigurationUsed, Error);
        }
        /// <summary>
        /// Two-string events route through a Template method that packs both strings into native
        /// data descriptors, instead of using the base single-string overload.
        /// </summary>
        public static Boolean EventWriteErrorConfigRequestFailed(String Item, String Status)
        {
            // Cheap check of whether any session has enabled the provider at all. When none has,
            // the method returns true without building the payload, so a true result means either
            // written or skipped.
            if (!m_provider.IsEnabled())
            {
                return true; ;
            }
            return m_provider.TemplateErrorConfigRequestFailed(ref ErrorConfigRequestFailed, Item, Status);
        }
        public static Boolean EventWriteErrorCouldNotSwitchToRemoteDisplay(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorCouldNotSwitchToRemoteDisplay, unicodeString);
        }
        public static Boolean EventWriteErrorIdleTimerExpired(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIdleTimerExpired, unicodeString);
        }
        public static Boolean EventWriteErrorCnxnTimerExpired(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorCnxnTimerExpired, unicodeString);
        }
        public static Boolean EventWriteErrorFailedXteCfgUpdate(String File)
        {
            return m_provider.WriteEvent(ref ErrorFailedXteCfgUpdate, File);
        }
        public static Boolean EventWriteErrorUnsupportedThinwireVersion(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorUnsupportedThinwireVersion, unicodeString);
        }
        public static Boolean EventWriteErrorDisconTimerExpired(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorDisconTimerExpired, unicodeString);
        }
        public static Boolean EventWriteErrorDefaultConfigFailure(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorDefaultConfigFailure, unicodeString);
        }
        public static Boolean EventWriteErrorUnbrokeredRdpDisconnected(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorUnbrokeredRdpDisconnected, unicodeString);
        }
        public static Boolean EventWriteErrorIcaSetSessionResolutionInfo(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetSessionResolutionInfo, unicodeString);
        }
        public static Boolean EventWriteErrorIcaSetMonitorLayoutInfo(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetMonitorLayoutInfo, unicodeString);
        }
        public static Boolean EventWriteErrorIcaSetThinwireSettings(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetThinwireSettings, unicodeString);
        }
        public static Boolean EventWriteErrorIcaSetMaxColorDepth(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetMaxColorDepth, unicodeString);
        }
        public static Boolean EventWriteErrorIcaStackSendKeepalivePdu(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaStackSendKeepalivePdu, unicodeString);
        }
        public static Boolean EventWriteErrorMsiPortPolicyContainsDuplicatePorts(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorMsiPortPolicyContainsDuplicatePorts, unicodeString);
        }
        public static Boolean EventWriteErrorServiceFailedToStart(String Reason)
        {
            return m_provider.WriteEvent(ref ErrorServiceFailedToStart, Reason);
        }
        public static Boolean EventWriteErrorBrokeragentFailedToValidateConnection(String Reason)
        {
            return m_provider.WriteEvent(ref ErrorBrokeragentFailedToValidateConnection, Reason);
        }
        public static Boolean EventWriteEventServiceStarted(String unicodeString)
        {
            return m_provider.WriteEvent(ref EventServiceStarted, unicodeString);
        }
        public static Boolean EventWriteEventServiceStopped(String unicodeString)
        {
            return m_provider.WriteEvent(ref EventServiceStopped, unicodeString);
        }
        public static Boolean EventWriteEventDisplaySwitchedToLocal(String unicodeString)
        {
            return m_provider.WriteEvent(ref EventDisplaySwitchedToLocal, unicodeString);
        }
        /// <summary>
        /// UInt32 payloads also go through a template, so the value is written as a raw 4-byte
        /// integer.
        /// </summary>
        public static Boolean EventWriteEventIcaSessionConnected(UInt32 Session)
        {
            if (!m_provider.IsEnabled())
            {
                return true; ;
            }
            return m_provider.TemplateEventIcaSessionConnected(ref EventIcaSessionConnected, Session);
        }
        public static Boolean EventWriteEventIcaSessionDisconnected(UInt32 Session)
        {
            if (!m_provider.IsEnabled())
            {
                return true; ;
            }
            return m_provider.TemplateEventIcaSessionDisconnected(ref EventIcaSessionDisconnected, Session);
        }
        public static Boolean EventWriteEventIcaConnectionBroken(String unicodeString)
        {
            return m_provider.WriteEvent(ref EventIcaConnectionBroken, unicodeString);
        }
        public static Boolean EventWriteEventDisplaySwitchedToRemote(UInt32 Session)
        {
            if (!m_provider.IsEnabled())
            {
                return true; ;
            }
            return m_provider.TemplateEventDisplaySwitchedToRemote(ref EventDisplaySwitchedToRemote, Session);
        }
        /// <summary>
        /// Session and Type are written in that order: the template puts Session in slot 0 and Type
        /// in slot 1, and anything decoding the event depends on that order.
        /// </summary>
        public static Boolean EventWriteEventSessionCreated(UInt32 Session, UInt32 Type)
        {
            if (!m_provider.IsEnabled())
            {
                return true; ;
            }
            return m_provider.TemplateEventSessionCreated(ref EventSessionCreated, Session, Type);
        }
        public static Boolean EventWriteEventSessionDestroyed(UInt32 Session)
        {
            if (!m_provider.IsEnabled())
            {
                return true; ;
            }
            return m_provider.TemplateEventSessionDestroyed(ref EventSessionDestroyed, Session);
        }
        public static Boolean EventWriteEventStartListening(String unicodeString)
        {
            return m_provider.WriteEvent(ref EventStartListening, unicodeString);
        }
        public static Boolean EventWriteEventStopListening(String unicodeString)
        {
            return m_provider.WriteEvent(ref EventStopListening, unicodeString);
        }
        /// <summary>
        /// BrokeredUserSid is written first and LoggedOnUserSid second. Neither may be null,
        /// because the template reads Length before pinning.
        /// </summary>
        public static Boolean EventWriteErrorBrokeredUserNotLoggedOnUser(String BrokeredUserSid, String LoggedOnUserSid)
        {
            if (!m_provider.IsEnabled())
            {
                return true; ;
            }
            return m_provider.TemplateErrorBrokeredUserNotLoggedOnUser(ref ErrorBrokeredUserNotLoggedOnUser, BrokeredUserSid, LoggedOnUserSid);
        }
        public static Boolean EventWriteErrorEnforceAutoLogon(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorEnforceAutoLogon, unicodeString);
        }
        public static Boolean EventWriteErrorNoLicenseAvailable(String unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorNoLicenseAvailable, unicodeString);
        }
        /// <summary>
        /// Last descriptor, id 0x24. Its free-form text payload goes through the same single-string
        /// base overload.
        /// </summary>
        public static Boolean EventWriteEventDebugInfo(String Info)
        {
            return m_provider.WriteEvent(ref EventDebugInfo, Info);
        }
    }
    /// <summary>
    /// Adds typed write helpers on top of the base EventProvider for events whose payload is more
    /// than one string or contains integers. Each helper follows the same steps: check the level
    /// and keywords, stackalloc one EventData per argument, fill in pointer and size, then call the
    /// base WriteEvent with the count and the array address. Each returns that call's result, or
    /// true when the event is disabled.
    /// </summary>
    class EventProviderVersionTwo : EventProvider
    {
        /// <summary>
        /// Mirrors the native 16-byte event data descriptor: a 64-bit address at offset 0, a 32-bit
        /// byte count at offset 8 and 32 reserved bits at offset 12. The pointer is always stored
        /// as UInt64, so explicit offsets keep the layout identical in 32-bit and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        unsafe private struct EventData
        {
            [FieldOffset(0)]
            internal UInt64 DataPointer;
            [FieldOffset(8)]
            internal uint Size;
            [FieldOffset(12)]
            internal int Reserved;
        }
        /// <summary>
        /// Passing the Guid to the base constructor registers the provider; ObrotroProvider calls
        /// this once, from its static field.
        /// </summary>
        internal EventProviderVersionTwo(Guid id) : base(id) { }
        unsafe internal Boolean TemplateErrorConfigRequestFailed(ref EventDescriptor eventDescriptor, String Item, String Status)
        {
            Int32 argumentCount = 2;
            Boolean status = true;
            // Finer check against this descriptor's own level and keywords; the caller's
            // IsEnabled() only tells whether any session listens to the provider.
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                // One EventData per argument is placed on the stack, so nothing is heap-allocated
                // and the array vanishes when the method returns. The pointers stored in it must
                // not outlive this call.
                EventData* userData = stackalloc EventData[argumentCount];
                // Sizes count UTF-16 bytes plus the terminating null char; for example, Item "abc"
                // gives (3 + 1) * 2 = 8 bytes. A null Item or Status throws NullReferenceException
                // here, before anything is written.
                userData[0].Size = (uint)(Item.Length + 1) * 2;
                userData[1].Size = (uint)(Status.Length + 1) * 2;
                // Pinning both strings stops the garbage collector from moving them while
                // WriteEvent reads their characters. For that reason, the pointers are taken and
                // used only inside the nested fixed blocks. The extra char counted above is the
                // null that .NET keeps after each string's characters.
                fixed (char* arg_0_ptr = Item)
                {
                    fixed (char* val_1_ptr = Status)
                    {
                        userData[0].DataPointer = (ulong)(arg_0_ptr);
                        userData[1].DataPointer = (ulong)(val_1_ptr);
                        // The base call takes the argument count and the descriptor array's
                        // address, and its Boolean result becomes this method's return value.
                        status = base.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
                    }
                }
            }
            return status;
        }
        unsafe internal Boolean TemplateEventIcaSessionConnected(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            Int32 argumentCount = 1;
            Boolean status = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[argumentCount];
                // Session is a by-value parameter on the stack, so its address can be taken
                // without fixed. The size of 4 below matches UInt32.
                userData[0].DataPointer = (ulong)&Session;
                userData[0].Size = 4;
                status = base.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
            }
            return status;
        }
        /// <summary>
        /// Same single-UInt32 layout as TemplateEventIcaSessionConnected, applied to the disconnect
        /// descriptor.
        /// </summary>
        unsafe internal Boolean TemplateEventIcaSessionDisconnected(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            Int32 argumentCount = 1;
            Boolean status = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[argumentCount];
                userData[0].DataPointer = (ulong)&Session;
                userData[0].Size = 4;
                status = base.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
            }
            return status;
        }
        /// <summary>
        /// Same single-UInt32 layout again, used for the switch-to-remote descriptor.
        /// </summary>
        unsafe internal Boolean TemplateEventDisplaySwitchedToRemote(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            Int32 argumentCount = 1;
            Boolean status = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[argumentCount];
                userData[0].DataPointer = (ulong)&Session;
                userData[0].Size = 4;
                status = base.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
            }
            return status;
        }
        unsafe internal Boolean TemplateEventSessionCreated(ref EventDescriptor eventDescriptor, UInt32 Session, UInt32 Type)
        {
            Int32 argumentCount = 2;
            Boolean status = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[argumentCount];
                userData[0].DataPointer = (ulong)&Session;
                userData[0].Size = 4;
                // Type fills slot 1 the same way, with 4 bytes from its own parameter address.
                // argumentCount of 2 must match the number of filled slots.
                userData[1].DataPointer = (ulong)&Type;
                userData[1].Size = 4;
                status = base.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
            }
            return status;
        }
        /// <summary>
        /// Same single-UInt32 layout, used for the session-destroyed descriptor.
        /// </summary>
        unsafe internal Boolean TemplateEventSessionDestroyed(ref EventDescriptor eventDescriptor, UInt32 Session)
        {
            Int32 argumentCount = 1;
            Boolean status = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[argumentCount];
                userData[0].DataPointer = (ulong)&Session;
                userData[0].Size = 4;
                status = base.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
            }
            return status;
        }
        unsafe internal Boolean TemplateErrorBrokeredUserNotLoggedOnUser(ref EventDescriptor eventDescriptor, String BrokeredUserSid, String LoggedOnUserSid)
        {
            Int32 argumentCount = 2;
            Boolean status = true;
            if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
            {
                EventData* userData = stackalloc EventData[argumentCount];
                // Each SID string is sized as UTF-16 bytes plus its null terminator; for example,
                // a 12-character SID gives (12 + 1) * 2 = 26 bytes.
                userData[0].Size = (uint)(BrokeredUserSid.Length + 1) * 2;
                userData[1].Size = (uint)(LoggedOnUserSid.Length + 1) * 2;
                // Both strings stay pinned until the base WriteEvent returns, because the
                // descriptors hold raw addresses into them.
                fixed (char* arg_0_ptr = BrokeredUserSid)
                {
                    fixed (char* val_1_ptr = LoggedOnUserSid)
                    {
                        userData[0].DataPointer = (ulong)(arg_0_ptr);
                        userData[1].DataPointer = (ulong)(val_1_ptr);
                        status = base.WriteEvent(ref eventDescriptor, argumentCount, (IntPtr)userData);
                    }
                }
            }
            // Returns true when the level or keyword check fails, otherwise whatever the base
            // WriteEvent reported.
            return status;
        }
    }
}
