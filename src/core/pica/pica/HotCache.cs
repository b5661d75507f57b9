/*
 * Publishes session, stack and configuration state to other processes through a named,
 * pagefile-backed shared memory block laid out as the CacheData struct. A named manual-reset event
 * is pulsed after writes so waiters learn that something changed. The constructor creates or
 * attaches to the event, creates the mapping with a descriptor built from an SDDL string, maps a
 * writable view, then runs the state setters once through InitDefaults so the block starts from
 * known values. State setters compare against private mirror fields under one lock and write and
 * pulse only on change, some also stamping connect, disconnect or logon times. The Update methods
 * read the configuration manager singleton, then write and pulse unconditionally; Dispose or the
 * finalizer unmaps the view and closes both handles.
 */
using Obrotro.Utils;
using Obrotro.Utils.Advapi32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.EventLog;
using CDE;
using Obrotro.Portica.Properties;

namespace Obrotro.Portica
{
    /// <summary>
    /// Manages memory mapped file, exposed as event and properties. Used for sharing state between Portica and ICA.
    /// The file provides the setters for all the state variables as well as reading the values
    /// from the Config Manager.
    /// </summary>
    /// @ingroup porticasvc2
    class HotCache : IDisposable
    {
        /// <summary>Memory mapped file name.</summary>
        private const string HotCacheMemName = @"Global\PicaHotCache";
        /// <summary>Event name.</summary>
        private const string HotCacheEventName = @"Global\PicaHotCacheEvent";

        /// <summary>Handle value requesting a mapping backed by the paging file.</summary>
        private const uint INVALID_HANDLE_VALUE = 0xFFFFFFFF;
        /// <summary>Page protection: read/write access.</summary>
        private const uint PAGE_READWRITE = 4;
        /// <summary>View access: read/write.</summary>
        private const uint FILE_MAP_WRITE = 2;

        /// <summary>
        /// DACL for Memory mapped file: full access for LocalService, read access for
        /// authenticated users and for S-1-15-2-1
        /// </summary>
        private const string MemMappedFileSddl = @"D:(A;;GA;;;LS)(A;;GR;;;AU) (A;;GR;;;S-1-15-2-1)";

        /// <summary>File mapping handle.</summary>
        private IntPtr _memMappedFile = IntPtr.Zero;
        /// <summary>View of file.</summary>
        private IntPtr _viewOfFile = IntPtr.Zero;
        /// <summary>Event.</summary>
        private EventWaitHandle _event = null;

        // offsets used to access cache data.
        private static readonly IntPtr IsIcaSessionRunningOffset = Marshal.OffsetOf(typeof(CacheData), "IsIcaSessionRunning");
        /// <summary>
        /// Each offset is the byte position of the named field in CacheData's marshaled layout.
        /// Every field is a 4-byte int in declaration order with no padding, so the value is four
        /// times the field's index: PorticaState is at 4 and ConnectionId at 8.
        /// </summary>
        private static readonly IntPtr PorticaStateOffset = Marshal.OffsetOf(typeof(CacheData), "PorticaState");
        private static readonly IntPtr ConnectionIdOffset = Marshal.OffsetOf(typeof(CacheData), "ConnectionId");
        private static readonly IntPtr MinOutstandingBufferLimitOffset = Marshal.OffsetOf(typeof(CacheData), "MinOutstandingBufferLimit");
        private static readonly IntPtr MaxOutstandingBufferLimitOffset = Marshal.OffsetOf(typeof(CacheData), "MaxOutstandingBufferLimit");
        private static readonly IntPtr MaxOutstandingMillisecsOffset = Marshal.OffsetOf(typeof(CacheData), "MaxOutstandingMillisecs");
        private static readonly IntPtr SndRecSleepOffset = Marshal.OffsetOf(typeof(CacheData), "SndRecSleep");
        private static readonly IntPtr FastAcknowledgeOffset = Marshal.OffsetOf(typeof(CacheData), "FastAcknowledge");
        private static readonly IntPtr SendSilenceOffset = Marshal.OffsetOf(typeof(CacheData), "SendSilence");
        private static readonly IntPtr CallbackDeltaOffset = Marshal.OffsetOf(typeof(CacheData), "CallbackDelta");
        private static readonly IntPtr EnableAdaptiveBufferOffset = Marshal.OffsetOf(typeof(CacheData), "EnableAdaptiveBuffer");
        private static readonly IntPtr EnablePCMGovernorOffset = Marshal.OffsetOf(typeof(CacheData), "EnablePCMGovernor");
        private static readonly IntPtr PCMOutputFormatOffset = Marshal.OffsetOf(typeof(CacheData), "PCMOutputFormat");
        private static readonly IntPtr PCMSamplesPerSecOffset = Marshal.OffsetOf(typeof(CacheData), "PCMSamplesPerSec");
        private static readonly IntPtr PCMChannelsOffset = Marshal.OffsetOf(typeof(CacheData), "PCMChannels");
        private static readonly IntPtr PCMBitsPerSampleOffset = Marshal.OffsetOf(typeof(CacheData), "PCMBitsPerSample");
        private static readonly IntPtr ClientAudioQualityOffset = Marshal.OffsetOf(typeof(CacheData), "ClientAudioQuality");
        private static readonly IntPtr ClientAudioQualityPolicyOffset = Marshal.OffsetOf(typeof(CacheData), "ClientAudioQualityPolicy");
        private static readonly IntPtr PolicyDisableClientAudioMappingOffset = Marshal.OffsetOf(typeof(CacheData), "PolicyDisableClientAudioMapping");
        private static readonly IntPtr PolicyTurnOnClientAudioMicrophoneOffset = Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOnClientAudioMicrophone");
        private static readonly IntPtr PrintSessionStateOffset = Marshal.OffsetOf(typeof(CacheData), "PrintSessionState");
        private static readonly IntPtr PolicyTurnOffWallpaperOffset = Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOffWallpaper");
        private static readonly IntPtr PolicyTurnOffMenuWindowAnimationOffset = Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOffMenuWindowAnimation");
        private static readonly IntPtr PolicyDoNotShowWindowContentsWhileDraggingOffset = Marshal.OffsetOf(typeof(CacheData), "PolicyDoNotShowWindowContentsWhileDragging");
        private static readonly IntPtr SpeedScreenMultimediaEnabledOffset = Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaEnabled");
        private static readonly IntPtr SpeedScreenMultimediaShadowDisableOffset = Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaShadowDisable");
        private static readonly IntPtr SpeedScreenMultimediaUseDefaultBufferSizeOffset = Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaUseDefaultBufferSize");
        private static readonly IntPtr SpeedScreenMultimediaUserBufferSizeOffset = Marshal.OffsetOf(typeof(CacheData), "SpeedScreenMultimediaUserBufferSize");
        private static readonly IntPtr IsSmartCardOffset = Marshal.OffsetOf(typeof(CacheData), "IsSmartCard");
        private static readonly IntPtr IsIcaSessionDisconnectingOffset = Marshal.OffsetOf(typeof(CacheData), "IsIcaSessionDisconnecting");
        /// <summary>
        /// This offset locates the PolicyTurnOnClientAudioMicrophonePolicyState field, at index 29
        /// and byte 116. That is a different slot from PolicyTurnOnClientAudioMicrophone at byte
        /// 76, which UpdatePolicyTurnOnClientAudioMicrophone writes in the same call.
        /// </summary>
        private static readonly IntPtr PolicyTurnOnClientAudioMicrophoneOffsetPolicyStateOffset = Marshal.OffsetOf(typeof(CacheData), "PolicyTurnOnClientAudioMicrophonePolicyState");
        private static readonly IntPtr SessionIdOffset = Marshal.OffsetOf(typeof(CacheData), "SessionId");
        private static readonly IntPtr IcaSessionIdOffset = Marshal.OffsetOf(typeof(CacheData), "IcaSessionId");
        private static readonly IntPtr ResultantSdkStateOffset = Marshal.OffsetOf(typeof(CacheData), "ResultantSdkState");
        private static readonly IntPtr SessionLoggedOnOffset = Marshal.OffsetOf(typeof(CacheData), "SessionLoggedOn");
        /// <summary>
        /// Connect, disconnect and logon times each take two slots holding the low and high 32 bits
        /// of one 64-bit file time, at bytes 136/140, 144/148 and 152/156 respectively.
        /// </summary>
        private static readonly IntPtr ConnectTimeLoOffset = Marshal.OffsetOf(typeof(CacheData), "ConnectTimeLo");
        private static readonly IntPtr ConnectTimeHiOffset = Marshal.OffsetOf(typeof(CacheData), "ConnectTimeHi");
        private static readonly IntPtr DisconnectTimeLoOffset = Marshal.OffsetOf(typeof(CacheData), "DisconnectTimeLo");
        private static readonly IntPtr DisconnectTimeHiOffset = Marshal.OffsetOf(typeof(CacheData), "DisconnectTimeHi");
        private static readonly IntPtr LogonTimeLoOffset = Marshal.OffsetOf(typeof(CacheData), "LogonTimeLo");
        private static readonly IntPtr LogonTimeHiOffset = Marshal.OffsetOf(typeof(CacheData), "LogonTimeHi");
        /// <summary>
        /// The LastDisconnectedIcaSessionId slot at byte 160 is written only by the disconnect
        /// branch of SetIsIcaSessionRunning.
        /// </summary>
        private static readonly IntPtr LastDisconnectedIcaSessionIdOffset = Marshal.OffsetOf(typeof(CacheData), "LastDisconnectedIcaSessionId"); 

        /// <summary>Data placed to the mem map.</summary>
        private struct CacheData
        {
            /// <summary>
            /// The field order here is the shared format: readers find values at fixed byte
            /// offsets, so inserting or reordering a field moves every later slot. The 42 ints make
            /// the mapping 168 bytes, because its size is taken from Marshal.SizeOf of this struct.
            /// </summary>
            public int IsIcaSessionRunning;
            public int PorticaState;
            public int ConnectionId;
            public int MinOutstandingBufferLimit;
            public int MaxOutstandingBufferLimit;
            public int MaxOutstandingMillisecs;
            public int SndRecSleep;
            public int FastAcknowledge;
            public int SendSilence;
            public int CallbackDelta;
            public int EnableAdaptiveBuffer;
            public int EnablePCMGovernor;
            public int PCMOutputFormat;
            public int PCMSamplesPerSec;
            public int PCMChannels;
            public int PCMBitsPerSample;
            public int ClientAudioQuality;
            public int ClientAudioQualityPolicy;
            public int PolicyDisableClientAudioMapping;
            public int PolicyTurnOnClientAudioMicrophone;
            public int PrintSessionState;
            public int PolicyTurnOffWallpaper;
            public int PolicyTurnOffMenuWindowAnimation;
            public int PolicyDoNotShowWindowContentsWhileDragging;
            public int SpeedScreenMultimediaEnabled;
            public int SpeedScreenMultimediaShadowDisable;
            public int SpeedScreenMultimediaUseDefaultBufferSize;
            public int SpeedScreenMultimediaUserBufferSize;
            public int IsSmartCard;
            public int PolicyTurnOnClientAudioMicrophonePolicyState;
            public int SessionId;
            public int IcaSessionId;
            public int ResultantSdkState;
            public int SessionLoggedOn;
            public int ConnectTimeLo;
            public int ConnectTimeHi;
            public int DisconnectTimeLo;
            public int DisconnectTimeHi;
            public int LogonTimeLo;
            public int LogonTimeHi;
            public int LastDisconnectedIcaSessionId;
            /// <summary>
            /// This is the last slot, at byte 164, even though its offset constant is declared
            /// among the earlier ones; only the order of fields in this struct decides placement.
            /// </summary>
            public int IsIcaSessionDisconnecting;
        }
        #region CacheProperties

        /// <summary>
        /// Guards the mirror fields below, the state setters' writes to the view and the time
        /// stamps; the Update methods write without taking it.
        /// </summary>
        Object _lock = new Object();

        /// <summary>
        /// Private mirrors of values already written to the view. Setters compare against them to
        /// skip the write and pulse when nothing changed, and this class never reads the view back.
        /// </summary>
        bool _bIsIcaSessionRunning;

        /// <summary>
        /// Mirror of the PorticaState slot; InitDefaults seeds it with Shutdown so that its later
        /// assignment of Idle counts as a change and is written.
        /// </summary>
        StackManager.StackState _state;

        PrintManager.SessionState _printSessionState;

        bool _bIsSmartCard;

        bool _bIsIcaSessionDisconnecting;

        /// <summary>
        /// Mirror of the SessionId slot at byte 120; a sentinel seed makes InitDefaults' assignment
        /// of 0 a real change.
        /// </summary>
        int _SessionId;

        /// <summary>
        /// The last ICA session id passed to SetIsIcaSessionRunning. The disconnect branch reports
        /// this value as the session that ended, before it is replaced.
        /// </summary>
        int _icaSessionId;
    
        /// <summary>
        /// Mirror of the ResultantSdkState slot at byte 128; a transition to Disconnected also
        /// stamps the disconnect time.
        /// </summary>
        IcaStackStateEnum _ResultantSdkState;

        /// <summary>
        /// Mirror of the SessionLoggedOn slot at byte 132; only a change to true stamps the logon
        /// time.
        /// </summary>
        bool _SessionLoggedOn = false;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public HotCache()
        {
            // Exit is called in the finally block, so the trace closes on every path, including
            // each throw below.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // Declared outside the try so the finally block can free the descriptor even when a
            // later step throws.
            IntPtr sdSecDescriptor = System.IntPtr.Zero;
            try
            {
                // These three SIDs are the same principals named in MemMappedFileSddl, so the
                // event and the mapping grant access to the same accounts.
                SecurityIdentifier localserviceSid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);        // LS
                SecurityIdentifier authenticatedUserSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null); // AU
                SecurityIdentifier winbaselogonsidSid = new SecurityIdentifier("S-1-15-2-1");

                EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
                // LocalService gets modify, delete and synchronize rights. The other two
                // principals get synchronize only, which lets them wait on the event but not set
                // or reset it.
                EventWaitHandleRights ewhrAllAccess = EventWaitHandleRights.Modify | EventWaitHandleRights.Delete | EventWaitHandleRights.Synchronize;

                // Each rule is added as an allow entry; the event's security object is built fully
                // before the event is created, because the descriptor is applied only at creation.
                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(localserviceSid, ewhrAllAccess, AccessControlType.Allow));
                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(authenticatedUserSid, EventWaitHandleRights.Synchronize, AccessControlType.Allow));
                eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(winbaselogonsidSid, EventWaitHandleRights.Synchronize, AccessControlType.Allow));

                bool createdEvent;
                try
                {
                    // Starts non-signaled in manual-reset mode. If an event with this name already
                    // exists, the call attaches to it, createdEvent becomes false, and the
                    // supplied security is not applied to the existing object.
                    _event = new EventWaitHandle(false, EventResetMode.ManualReset, HotCacheEventName, out createdEvent, eventSecurity);
                }
                catch (UnauthorizedAccessException )
                {
                    // No rights to create new events, but the event could already exist (created by SYSTEM account)
                    // Just attach to the event and continue
                    ft.Log("Try attaching to existing HotCache event");
                    // The requested rights include Modify, which the Set and Reset calls need
                    // later. If this open is refused too, the exception leaves the constructor.
                    _event = EventWaitHandle.OpenExisting(HotCacheEventName, ewhrAllAccess);
                }

                // Receives the descriptor length reported by the conversion call.
                ulong secDescriptorSize;

                // Converts the SDDL string at revision 1 into a descriptor that the system
                // allocates; the finally block must release it with LocalFree.
                if (!Advapi32.ConvertStringSecurityDescriptorToSecurityDescriptor(MemMappedFileSddl, 1, out sdSecDescriptor, out secDescriptorSize))
                {
                    // Captured right after the failing call and carried, together with a resource
                    // message, in the thrown Win32ErrorException; the same pattern follows the
                    // mapping and view failures.
                    int win32Error = Marshal.GetLastWin32Error();
                    ft.Log("Failed to create security descriptor for mem mapped file, error: {0}", win32Error);
                    throw new Win32ErrorException(win32Error, string.Format("{0} {1}", Resources.HotCache_CreateSecDescriptorException, win32Error));
                }

                // The security attributes carry the descriptor into CreateFileMapping and mark the
                // handle as not inheritable by child processes.
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                sa.Length = (uint)secDescriptorSize;
                sa.SecurityDescriptor = sdSecDescriptor;
                sa.InheritHandle = false;

                //
                // Create memory mapped file
                //
                _memMappedFile = MemMappedFile.CreateFileMapping(INVALID_HANDLE_VALUE,
                                                                 ref sa,                            // security settings
                                                                 PAGE_READWRITE,                    // protection - read/write access
                                                                 0,                                 // high-order 32 bits of object size
                                                                 (uint)Marshal.SizeOf(typeof(CacheData)),  // low-order 32 bits of object size
                                                                 HotCacheMemName);

                // A zero handle means failure. Under the Win32 API, a mapping that already exists
                // with this name is returned as a nonzero handle, so an existing block is reused
                // rather than treated as an error.
                if (IntPtr.Zero == _memMappedFile)
                {
                    int win32Error = Marshal.GetLastWin32Error();
                    ft.Log("Failed to create file mapping, error: {0}", win32Error);
                    throw new Win32ErrorException(win32Error, string.Format("{0} {1}", Resources.HotCache_CreateFileMappingException, win32Error));
                }

                // Passing zero for both the offset and the byte count maps the whole 168-byte
                // object with write access, which also allows reading.
                _viewOfFile = MemMappedFile.MapViewOfFile(_memMappedFile, FILE_MAP_WRITE, 0, 0, 0);
                if (IntPtr.Zero == _viewOfFile)
                {
                    int win32Error = Marshal.GetLastWin32Error();
                    ft.Log("Failed to map view of file, error: {0}", win32Error);
                    throw new Win32ErrorException(win32Error, string.Format("{0} {1}", Resources.HotCache_MapViewFileException, win32Error));
                }

                // Runs only once both the event and the view exist, because every setter it calls
                // writes to the view and pulses the event.
                InitDefaults();
            }
            finally
            {
                // The descriptor is needed only while the mapping is created, so it is freed on
                // every path, whether the constructor succeeds or throws.
                if (System.IntPtr.Zero != sdSecDescriptor)
                {
                    Kernel32.LocalFree(sdSecDescriptor);
                }
                ft.Exit();
            }
        }


        /// <summary>
        /// Destructor
        /// </summary>
        ~HotCache()
        {
            // Releases the view and handles when Dispose was never called. Cleanup checks each
            // handle, so a partly built instance releases only what it holds.
            Cleanup();
        }

        /// <summary>
        /// Dispose. Must call this as we don't currently support starting and stopping Portica.
        /// </summary>
        public void Dispose()
        {
            // Cleanup zeroes each field after releasing it, so a second Dispose call does nothing.
            Cleanup();
            // Suppressing finalization stops the finalizer from running Cleanup again after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
        }

       /// <summary>
        /// Initialize mem map to default values.
        /// </summary>
        private void InitDefaults()
        {
            _bIsIcaSessionRunning = true;               // Initialize to true => 
                                                        // when SetIsIcaSessionRunning() called with false => 
                                                        // isIcaRunning != _bIsIcaSessionRunning =>
                                                        // CDE.IcaStressEvent.IcaDisconnect((uint)_icaSessionId) will be executed

            _state = StackManager.StackState.Shutdown;
            _printSessionState = PrintManager.SessionState.Ended;
            _bIsSmartCard = true;                       // Set IsSmartCard to true, so that setting it to false below is written
            _bIsIcaSessionDisconnecting = true;         // Initialize to true => 
                                                        // when IsIcaSessionDisconnecting is set with false => 
                                                        // _bIsIcaSessionDisconnecting != value => value is written

            _SessionId = 0x0BADF00D;                    // Set with some value not equal to 0, so that SessionId = 0 below is written
            // A nonzero sentinel for the ICA id. The SetIsIcaSessionRunning(false, -1) call below
            // takes its disconnect branch, records this value as the last disconnected id, and
            // then -1 replaces it.
            _icaSessionId = 0x0BADBEEF;
            // Offline here and Available below make the ResultantSdkState setter see a change, so
            // that slot is written during initialization.
            _ResultantSdkState = IcaStackStateEnum.Offline;
            // Starts false so the final SessionLoggedOn = true is a change: it writes 1 and also
            // stamps the logon time.
            _SessionLoggedOn = false;

            // Runs first. Because the -1 id differs from the sentinel and false differs from the
            // seeded true, both the running flag and the id slot are written under a single pulse.
            SetIsIcaSessionRunning(false, -1);
                
            // Idle is not Connected, so initialization stamps no connect time; the connect and
            // disconnect time slots keep whatever the mapping already held.
            State = StackManager.StackState.Idle;
            // SetSequenceId has no change check, so ConnectionId is always written as 0 here. The
            // configuration-backed slots are not written during initialization; each keeps its
            // prior content until its Update method is called.
            SetSequenceId(0);
            PrintSessionState = PrintManager.SessionState.Idle;
            IsSmartCard = false;
            IsIcaSessionDisconnecting = false;
            SessionId = 0;
            ResultantSdkState = IcaStackStateEnum.Available;
            SessionLoggedOn = true;
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        private void Cleanup()
        {
            // The view is unmapped before the mapping handle is closed. Each field is zeroed after
            // release so that repeated calls skip work already done.
            if (IntPtr.Zero != _viewOfFile)
            {
                MemMappedFile.UnmapViewOfFile(_viewOfFile);
                _viewOfFile = IntPtr.Zero;
            }

            if (IntPtr.Zero != _memMappedFile)
            {
                Kernel32.CloseHandle(_memMappedFile);
                _memMappedFile = IntPtr.Zero;
            }

            // Closing drops only this process's handle; the named event and mapping stay alive
            // while other processes still hold handles to them.
            if (_event != null)
            {
                _event.Close();
                _event = null;
            }
        }  

        /// <summary>
        /// Gets the current local time as a FILETIME value split into
        /// its low and high 32 bits.
        /// </summary>
        /// <param name="FileTimeLo">The low 32 bits of the 64-bit FILETIME value to retrieve.</param>
        /// <param name="FileTimeHi">The high 32 bits of the 64-bit FILETIME value to retrieve.</param>
        private void GetSystemTimeAsFileTime(out UInt32 FileTimeLo, out UInt32 FileTimeHi)
        {
            Int64 TimeInIcaFormat;
            // ToFileTime yields a 64-bit count of 100-nanosecond intervals since 1601. It is split
            // into two halves because every slot in the block is 32 bits wide.
            TimeInIcaFormat = DateTime.Now.ToFileTime();

            try
            {
                // The mask keeps the low 32 bits and the shift keeps the high 32. For
                // 0x01D5000012345678, Lo becomes 0x12345678 and Hi becomes 0x01D50000.
                FileTimeLo = (UInt32)(TimeInIcaFormat & 0xFFFFFFFFL);
                FileTimeHi = (UInt32)(TimeInIcaFormat >> 32);
            }
            catch (OverflowException)
            {
                FileTimeLo = 0;
                FileTimeHi = 0;
            }
        }

        /// <summary>
        /// SetConnectTime
        /// </summary>
        private void SetConnectTime()
        {
            UInt32 FileTimeLo;
            UInt32 FileTimeHi;
            // Both halves are written inside one locked section, so another locked setter in this
            // process cannot interleave between them. No event pulse follows these writes.
            lock (_lock)
            {
                // Called only from the State setter, after a change to Connected.
                GetSystemTimeAsFileTime(out FileTimeLo, out FileTimeHi);
                // Casting to int keeps the bit pattern, so a low half of 0x80000000 is stored as
                // -2147483648.
                Marshal.WriteInt32(_viewOfFile, ((IntPtr)ConnectTimeLoOffset).ToInt32(), (int)FileTimeLo);
                Marshal.WriteInt32(_viewOfFile, ((IntPtr)ConnectTimeHiOffset).ToInt32(), (int)FileTimeHi);
            }
        }

        /// <summary>
        /// SetDisconnectTime
        /// </summary>
        private void SetDisconnectTime()
        {
            UInt32 FileTimeLo;
            UInt32 FileTimeHi;
            lock (_lock)
            {
                GetSystemTimeAsFileTime(out FileTimeLo, out FileTimeHi);
                // Called only from the ResultantSdkState setter, after a change to Disconnected;
                // the halves land at bytes 144 and 148.
                Marshal.WriteInt32(_viewOfFile, ((IntPtr)DisconnectTimeLoOffset).ToInt32(), (int)FileTimeLo);
                Marshal.WriteInt32(_viewOfFile, ((IntPtr)DisconnectTimeHiOffset).ToInt32(), (int)FileTimeHi);
            }
        }

        /// <summary>
        /// SetLogonTime
        /// </summary>
        private void SetLogonTime()
        {
            UInt32 FileTimeLo;
            UInt32 FileTimeHi;
            lock (_lock)
            {
                GetSystemTimeAsFileTime(out FileTimeLo, out FileTimeHi);
                // Called only from the SessionLoggedOn setter, after a change to true; the halves
                // land at bytes 152 and 156.
                Marshal.WriteInt32(_viewOfFile, ((IntPtr)LogonTimeLoOffset).ToInt32(), (int)FileTimeLo);
                Marshal.WriteInt32(_viewOfFile, ((IntPtr)LogonTimeHiOffset).ToInt32(), (int)FileTimeHi);
            }
        }


        /// <summary>Get a flag indicating if the ICA session is running.</summary>
        public bool GetIsIcaSessionRunning()
        {
            bool val;
            lock (_lock)
            {
                // Reads the mirror, not the view; after construction it is false.
                val = _bIsIcaSessionRunning;
            }
            return val;
        }

        /// <summary>Get a flag indicating if the ICA session is running and the ICA session ID</summary>
        public bool GetIsIcaSessionRunning(ref int icaSessionId)
        {
            bool val;
            lock (_lock)
            {
                // The caller's icaSessionId is overwritten only while a session is running;
                // otherwise it keeps the value the caller passed in.
                if (_bIsIcaSessionRunning)
                {
                    icaSessionId = _icaSessionId;
                }

                val = _bIsIcaSessionRunning;
            }

            return val;
        }

        /// <summary>
        /// Set the is ICA running flag
        /// </summary>
        /// <param name="isIcaRunning">Flag indicating if the ICA session is currently running.</param>
        /// <param name="icaSessionId">The ICA session ID.</param>
        public void SetIsIcaSessionRunning(bool isIcaRunning, int icaSessionId)
        {
            // Traced at verbose level only, with both arguments logged before any change is
            // applied.
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.VERBOSE);
            ft.Log("isIcaRunning={0}, icaSessionId={1}", isIcaRunning, icaSessionId);

            lock (_lock)
            {
                bool hotcacheChanged = false;

                // The running flag and the id are compared separately, so one call can change
                // either or both, but it pulses the event at most once.
                if (isIcaRunning != _bIsIcaSessionRunning)
                {
                    if (isIcaRunning)
                    {
                        // On connect, both the stress event and the provider event report the new
                        // id that was passed in.
                        IcaStressEvent.IcaConnectComplete((uint)icaSessionId);
                        ObrotroProvider.EventWriteEventIcaSessionConnected((uint)icaSessionId);
                    }
                    else
                    {
                        // On disconnect, the stress event and the last-disconnected slot take the
                        // previous _icaSessionId, so this branch must run before the id update
                        // below. The provider event is given the id argument instead.
                        IcaStressEvent.IcaDisconnect((uint)_icaSessionId);
                        ObrotroProvider.EventWriteEventIcaSessionDisconnected((uint)icaSessionId);
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)LastDisconnectedIcaSessionIdOffset).ToInt32(), _icaSessionId);
                    }

                    _bIsIcaSessionRunning = isIcaRunning;
                    // Convert.ToInt32 stores true as 1 and false as 0 in the slot at byte 0.
                    Marshal.WriteInt32(_viewOfFile, ((IntPtr)IsIcaSessionRunningOffset).ToInt32(), Convert.ToInt32(isIcaRunning));
                    hotcacheChanged = true;
                }

                // Example: with session 5 running, SetIsIcaSessionRunning(false, 7) writes 5 as
                // the last disconnected id, 0 as the running flag, then 7 as the id, and pulses
                // once.
                if (icaSessionId != _icaSessionId)
                {
                    _icaSessionId = icaSessionId;
                    Marshal.WriteInt32(_viewOfFile, ((IntPtr)IcaSessionIdOffset).ToInt32(), icaSessionId);
                    hotcacheChanged = true;
                }

                if (hotcacheChanged)
                {
                    // Set followed at once by Reset on a manual-reset event releases the threads
                    // already waiting and leaves it non-signaled. A process that starts waiting
                    // after the Reset does not see this change.
                    _event.Set();
                    _event.Reset();
                }
            }

            ft.Exit();
        }

        /// <summary>Set the stack state </summary>
        /// <value>The stack state .</value>
        public StackManager.StackState State
        {
            set
            {
                bool isConnected = false;

                lock (_lock)
                {
                    // Equal values neither write nor pulse.
                    if (value != _state)
                    {
                        _state = value;

                        // The enum is stored as its int value in the PorticaState slot at byte 4.
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)PorticaStateOffset).ToInt32(), (int)value);

                        _event.Set();
                        _event.Reset();

                        // The flag is captured inside the lock, but the connect time is written
                        // after leaving it, in SetConnectTime's own locked section.
                        if (value == StackManager.StackState.Connected)
                            isConnected = true;
                    }
                }

                // Only a transition into Connected stamps the connect time. The state pulse has
                // already fired by then, and the time write has no pulse of its own.
                if (isConnected)
                    SetConnectTime();
            }
        }

        /// <summary>Set the Resultant Sdk state </summary>
        /// <value>The Resultant Sdk state .</value>
        public IcaStackStateEnum ResultantSdkState
        {
            set
            {
                bool isDisconnected = false;

                lock (_lock)
                {
                    if (value != _ResultantSdkState)
                    {
                        _ResultantSdkState = value;

                        // Stored as the enum's int value at byte 128.
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)ResultantSdkStateOffset).ToInt32(), (int)value);

                        _event.Set();
                        _event.Reset();

                        if (value == IcaStackStateEnum.Disconnected)
                            isDisconnected = true;
                    }
                }

                // Only a change to Disconnected stamps the disconnect time, written after the
                // state pulse in its own locked section.
                if (isDisconnected)
                    SetDisconnectTime();
            }
        }

        /// <summary>Set the Session Logged On </summary>
        /// <value>The Session Logged On .</value>
        public bool SessionLoggedOn
        {
            set
            {
                bool sessionLoggedOnChanged = false;

                lock (_lock)
                {
                    if (value != _SessionLoggedOn)
                    {
                        _SessionLoggedOn = value;

                        // Stored as 1 or 0 at byte 132.
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)SessionLoggedOnOffset).ToInt32(), Convert.ToInt32(value));

                        _event.Set();
                        _event.Reset();

                        // This is true only for a false-to-true change, so logging off writes 0
                        // and pulses but records no time.
                        sessionLoggedOnChanged = value;
                    }
                }

                if (sessionLoggedOnChanged)
                    SetLogonTime();
            }
        }


        /// <summary>
        /// Set sequence id
        /// </summary>
        /// <param name="id">The sequence Id.</param>
        public void SetSequenceId(UInt32 id)
        {
            // No change check: every call writes and pulses, even when the id is the same.
            lock (_lock)
            {
                // The uint is reinterpreted as Int32, so ids above 2147483647 are stored as
                // negatives; for example, 4294967295 becomes -1.
                Marshal.WriteInt32(_viewOfFile, ((IntPtr)ConnectionIdOffset).ToInt32(), (Int32)id);
                _event.Set();
                _event.Reset();
            }
        }

        /// <summary>Update MinOutstandingBufferLimit </summary>
        public void UpdateMinOutstandingBufferLimit()
        {
            // val starts at 0, so if GetNumberValue leaves it unchanged, 0 is written. The value
            // is written and pulsed without comparison to what the slot held.
            uint val = 0;

            // The configuration manager is a process-wide singleton; each Update call reads its
            // current value afresh.
            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.MinOutstandingBufferLimit, ref val);
            // The uint is stored bit for bit at byte 12, so values above 2147483647 appear
            // negative to an int reader.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)MinOutstandingBufferLimitOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update MaxOutstandingBufferLimit </summary>
        public void UpdateMaxOutstandingBufferLimit()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.MaxOutstandingBufferLimit, ref val);
            // Same pattern as the minimum limit, writing to byte 16.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)MaxOutstandingBufferLimitOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update MaxOutstandingMillisecs </summary>
        public void UpdateMaxOutstandingMillisecs()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.MaxOutstandingMillisecs, ref val);
            // Written to byte 20; a zero default is written if the configuration supplies nothing.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)MaxOutstandingMillisecsOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update SndRecSleep </summary>
        public void UpdateSndRecSleep()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.SndRecSleep, ref val);
            // Written to byte 24, with the same uint-to-int reinterpretation.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)SndRecSleepOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update FastAcknowledge </summary>
        public void UpdateFastAcknowledge()
        {
            bool val = false;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            // GetBoolValue fills val by reference; if it leaves val unchanged, false is written as
            // 0.
            cm.GetBoolValue(ConfigSystem.FastAcknowledge, ref val);
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)FastAcknowledgeOffset).ToInt32(), Convert.ToInt32(val));

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update SendSilence </summary>
        public void UpdateSendSilence()
        {
            bool val = false;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetBoolValue(ConfigSystem.SendSilence, ref val);
            // Stored as 1 or 0 at byte 32.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)SendSilenceOffset).ToInt32(), Convert.ToInt32(val));

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update CallbackDelta</summary>
        public void UpdateCallbackDelta()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.CallbackDelta, ref val);
            // Written to byte 36.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)CallbackDeltaOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update EnableAdaptiveBuffer</summary>
        public void UpdateEnableAdaptiveBuffer()
        {
            bool val = false;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetBoolValue(ConfigSystem.EnableAdaptiveBuffer, ref val);
            // Stored as 1 or 0 at byte 40.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)EnableAdaptiveBufferOffset).ToInt32(), Convert.ToInt32(val));

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update EnablePCMGovernor</summary>
        public void UpdateEnablePCMGovernor()
        {
            bool val = false;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetBoolValue(ConfigSystem.EnablePCMGovernor, ref val);
            // Stored as 1 or 0 at byte 44.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)EnablePCMGovernorOffset).ToInt32(), Convert.ToInt32(val));

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PCMOutputFormat</summary>
        public void UpdatePCMOutputFormat()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.PCMOutputFormat, ref val);
            // Written to byte 48; the four PCM values occupy consecutive slots at 48 through 60.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PCMOutputFormatOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PCMSamplesPerSec</summary>
        public void UpdatePCMSamplesPerSec()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.PCMSamplesPerSec, ref val);
            // Written to byte 52.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PCMSamplesPerSecOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PCMChannels</summary>
        public void UpdatePCMChannels()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.PCMChannels, ref val);
            // Written to byte 56.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PCMChannelsOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PCMBitsPerSample</summary>
        public void UpdatePCMBitsPerSample()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.PCMBitsPerSample, ref val);
            // Written to byte 60.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PCMBitsPerSampleOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update ClientAudioQuality</summary>
        public void UpdateClientAudioQuality()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.ClientAudioQuality, ref val);
            // Written to byte 64.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)ClientAudioQualityOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update ClientAudioQualityPolicy</summary>
        public void UpdateClientAudioQualityPolicy()
        {
            // PolicyState starts as unknown and is stored as its enum's integer value; the other
            // policy-state Update methods follow the same pattern.
            PolicyState policyState = PolicyState.unknown;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetPolicyState(ConfigSystem.ClientAudioQualityPolicy, ref policyState);
            // Written to byte 68.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)ClientAudioQualityPolicyOffset).ToInt32(), (Int32)policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PolicyDisableClientAudioMapping</summary>
        public void UpdatePolicyDisableClientAudioMapping()
        {
            PolicyState policyState = PolicyState.unknown;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetPolicyState(ConfigSystem.DisableClientAudioMapping, ref policyState);
            // Written to byte 72.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PolicyDisableClientAudioMappingOffset).ToInt32(), (Int32)policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PolicyTurnOnClientAudioMicrophone</summary>
        public void UpdatePolicyTurnOnClientAudioMicrophone()
        {
            // Two configuration reads feed two different slots in one call.
            PolicyState policyState = PolicyState.unknown;
            bool policyValue = false;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetPolicyState(ConfigSystem.TurnOnClientAudioMicrophonePolicyState, ref policyState);
            cm.GetBoolValue(ConfigSystem.TurnOnClientAudioMicrophone, ref policyValue);

            // The bool goes to byte 76 and the policy state to byte 116, and both are written
            // before a single pulse, so a woken reader can see the pair together.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PolicyTurnOnClientAudioMicrophoneOffset).ToInt32(), Convert.ToInt32(policyValue));
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PolicyTurnOnClientAudioMicrophoneOffsetPolicyStateOffset).ToInt32(), Convert.ToInt32(policyState));

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Set Print Session State.
        /// </summary>
        public PrintManager.SessionState PrintSessionState
        {
            set
            {
                lock (_lock)
                {
                    // Change-checked like the other setters; InitDefaults moves it from Ended to
                    // Idle, so the slot at byte 80 is written once at startup.
                    if (value != _printSessionState)
                    {
                        _printSessionState = value;

                        // The session state occupies 4 bytes in the mem map, so it is written as int.
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)PrintSessionStateOffset).ToInt32(), (int)value);

                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }

        /// <summary>Update PolicyTurnOffWallpaper</summary>
        public void UpdatePolicyTurnOffWallpaper()
        {
            PolicyState policyState = PolicyState.unknown;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetPolicyState(ConfigSystem.TurnOffWallpaper, ref policyState);
            // Written to byte 84.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PolicyTurnOffWallpaperOffset).ToInt32(), (int)policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PolicyTurnOffMenuWindowAnimation</summary>
        public void UpdatePolicyTurnOffMenuWindowAnimation()
        {
            PolicyState policyState = PolicyState.unknown;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetPolicyState(ConfigSystem.TurnOffMenuWindowAnimation, ref policyState);
            // Written to byte 88.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PolicyTurnOffMenuWindowAnimationOffset).ToInt32(), (int)policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update PolicyDoNotShowWindowContentsWhileDragging</summary>
        public void UpdatePolicyDoNotShowWindowContentsWhileDragging()
        {
            PolicyState policyState = PolicyState.unknown;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetPolicyState(ConfigSystem.DoNotShowWindowContentsWhileDragging, ref policyState);
            // Written to byte 92.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)PolicyDoNotShowWindowContentsWhileDraggingOffset).ToInt32(), (int)policyState);

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update SpeedScreenMultimediaEnabled</summary>
        public void UpdateSpeedScreenMultimediaEnabled()
        {
            bool val = false;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetBoolValue(ConfigSystem.SpeedScreenMultimediaEnabled, ref val);
            // Stored as 1 or 0 at byte 96.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)SpeedScreenMultimediaEnabledOffset).ToInt32(), Convert.ToInt32(val));

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update SpeedScreenMultimediaShadowDisable</summary>
        public void UpdateSpeedScreenMultimediaShadowDisable()
        {
            // This is the only Update method whose bool starts as true, so a value the
            // configuration leaves unset is written as 1.
            bool val = true;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetBoolValue(ConfigSystem.SpeedScreenMultimediaShadowDisable, ref val);
            // Stored at byte 100.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)SpeedScreenMultimediaShadowDisableOffset).ToInt32(), Convert.ToInt32(val));

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update SpeedScreenMultimediaUseDefaultBufferSize</summary>
        public void UpdateSpeedScreenMultimediaUseDefaultBufferSize()
        {
            bool val = false;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetBoolValue(ConfigSystem.SpeedScreenMultimediaUseDefaultBufferSize, ref val);
            // Stored as 1 or 0 at byte 104.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)SpeedScreenMultimediaUseDefaultBufferSizeOffset).ToInt32(), Convert.ToInt32(val));

            _event.Set();
            _event.Reset();
        }

        /// <summary>Update SpeedScreenMultimediaUserBufferSize</summary>
        public void UpdateSpeedScreenMultimediaUserBufferSize()
        {
            uint val = 0;

            ConfigurationManager cm = Base.Singleton<ConfigurationManager>.Instance;
            cm.GetNumberValue(ConfigSystem.SpeedScreenMultimediaUserBufferSize, ref val);
            // Written to byte 108, reinterpreted from uint.
            Marshal.WriteInt32(_viewOfFile, ((IntPtr)SpeedScreenMultimediaUserBufferSizeOffset).ToInt32(), (Int32)val);

            _event.Set();
            _event.Reset();
        }

        /// <summary>
        /// Set Is Smart Card variable in HotCache.
        /// </summary>
        public bool IsSmartCard
        {
            get
            {
                bool val;
                lock (_lock)
                {
                    // Returns the mirror, which is false after construction.
                    val = _bIsSmartCard;
                }
                return val;
            }
            set
            {
                lock (_lock)
                {
                    if (value != _bIsSmartCard)
                    {
                        _bIsSmartCard = value;

                        // Writes 1 or 0 at byte 112, and only on change.
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)IsSmartCardOffset).ToInt32(), Convert.ToInt32(value));
                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Set Is Ica Session disconnecting variable in HotCache.
        /// </summary>
        public bool IsIcaSessionDisconnecting
        {
            get
            {
                bool val;
                lock (_lock)
                {
                    // Returns the mirror, which is false after construction.
                    val = _bIsIcaSessionDisconnecting;
                }
                return val;
            }

            set
            {
                lock (_lock)
                {
                    if (value != _bIsIcaSessionDisconnecting)
                    {
                        _bIsIcaSessionDisconnecting = value;
                        // Writes 1 or 0 at byte 164, the final slot of the block, and only on
                        // change.
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)IsIcaSessionDisconnectingOffset).ToInt32(), Convert.ToInt32(value));
                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Set Session Id.
        /// </summary>
        public int SessionId
        {
            set
            {
                lock (_lock)
                {
                    if (value != _SessionId)
                    {
                        _SessionId = value;

                        // Written to byte 120 only on change.
                        Marshal.WriteInt32(_viewOfFile, ((IntPtr)SessionIdOffset).ToInt32(), value);

                        _event.Set();
                        _event.Reset();
                    }
                }
            }
        }

        /// <summary>Get ICA Session Id</summary>
        public int GetIcaSessionId()
        {
            // Returns the mirror set by SetIsIcaSessionRunning, which is -1 after construction. It
            // keeps the last id even after the session stops, whereas GetIsIcaSessionRunning(ref)
            // reports the id only while a session is running.
            return _icaSessionId;
        }
    }
}
