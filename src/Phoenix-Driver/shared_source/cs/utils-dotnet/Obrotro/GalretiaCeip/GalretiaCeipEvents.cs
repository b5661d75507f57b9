/*
 * Writes five kinds of ETW events, each carrying a domain, subdomain and key string, an optional
 * string, integer or float value, and a client type code. GALRETIA_CEIP_PROVIDER holds one
 * provider registered under a fixed GUID and five event descriptors. Each public EventWrite method
 * first checks that any session is listening, then hands its descriptor by ref to the matching
 * template on EventProviderVersionTwo. Each template builds an array of data descriptors on the
 * stack, pins the strings, and passes the array to WriteEvent.
 */
using System;
using System.Diagnostics.Eventing;
using System.Runtime.InteropServices;
using System.Security;

namespace Obrotro.GalretiaCeip
{


/// <summary>
/// Adds typed write helpers over EventProvider; each builds the raw data-descriptor array that
/// WriteEvent(ref, int, IntPtr) takes.
/// </summary>
internal class EventProviderVersionTwo : EventProvider
{
    //
    // Constructor.
    //
    internal EventProviderVersionTwo(System.Guid id)
        : base(id)
    {}

#region Templates
    
    /// <summary>
    /// Mirrors the native 16-byte ETW data descriptor: an address, a byte count and a reserved slot
    /// at fixed offsets, so an array of these can be handed to WriteEvent as raw memory.
    /// DataPointer is a ulong, so it can hold a 64-bit address in any process.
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
    
#endregion

    #region Templates Wrappers
    //
    // Event Write wrappers
    //
    internal unsafe bool TemplateDomainStringString(ref EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, string Value, uint ClientType)
    {
        const int nDataDescriptors = 5;
        bool result = true;
        // The level and keyword check skips all marshalling when no session wants this event;
        // result stays true, so a filtered-out event reports success.
        if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
        {
            // Stack storage for five 16-byte descriptors, 80 bytes in all, released when the
            // method returns; WriteEvent reads it before that happens.
            byte* pData = stackalloc byte[sizeof(EventData) * nDataDescriptors];

            EventData* pEventData = (EventData*)pData;

            // Each size counts the terminating null that .NET strings keep after their last char:
            // Domain "Io" gives 2*2+2 = 6 bytes. Reading Length here requires every string
            // argument to be non-null.
            pEventData->Size = (uint)(sizeof(char) * Domain.Length + sizeof(char));
            pEventData[1].Size = (uint)(sizeof(char) * SubDomain.Length + sizeof(char));
            pEventData[2].Size = (uint)(sizeof(char) * Key.Length + sizeof(char));
            pEventData[3].Size = (uint)(sizeof(char) * Value.Length + sizeof(char));
            // ClientType is a by-value parameter in this stack frame, so its address stays valid
            // without pinning for as long as WriteEvent runs.
            pEventData[4].DataPointer = (ulong)(&ClientType);
            pEventData[4].Size = 4;

            // Pinning keeps the garbage collector from moving the strings while the native writer
            // reads them, so their addresses are taken only inside this block.
            fixed(char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key, pValue = Value)
            {
                pEventData->DataPointer = (ulong)(pDomain);
                pEventData[1].DataPointer = (ulong)(pSubDomain);
                pEventData[2].DataPointer = (ulong)(pKey);
                pEventData[3].DataPointer = (ulong)(pValue);

                // Descriptor order is payload field order: Domain, SubDomain, Key, Value,
                // ClientType. WriteEvent returns false when the write fails.
                result = WriteEvent(ref eventDescriptor, nDataDescriptors, (IntPtr)pData);
            }
        }

        return result;
    }

    /// <summary>
    /// Same layout as the string template, but Value is an 8-byte ulong read from its parameter
    /// slot, so only three strings are pinned.
    /// </summary>
    internal unsafe bool TemplateDomainStringInteger(ref EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, ulong Value, uint ClientType)
    {
        const int nDataDescriptors = 5;
        bool result = true;
        if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
        {
            byte* pData = stackalloc byte[sizeof(EventData) * nDataDescriptors];

            EventData* pEventData = (EventData*)pData;

            pEventData->Size = (uint)(sizeof(char) * Domain.Length + sizeof(char));
            pEventData[1].Size = (uint)(sizeof(char) * SubDomain.Length + sizeof(char));
            pEventData[2].Size = (uint)(sizeof(char) * Key.Length + sizeof(char));
            pEventData[3].DataPointer = (ulong)(&Value);
            pEventData[3].Size = 8;
            pEventData[4].DataPointer = (ulong)(&ClientType);
            pEventData[4].Size = 4;

            fixed(char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key)
            {
                pEventData->DataPointer = (ulong)(pDomain);
                pEventData[1].DataPointer = (ulong)(pSubDomain);
                pEventData[2].DataPointer = (ulong)(pKey);

                result = WriteEvent(ref eventDescriptor, nDataDescriptors, (IntPtr)pData);
            }
        }

        return result;
    }

    /// <summary>
    /// Four descriptors instead of five: there is no value field, and ClientType is the fourth and
    /// last.
    /// </summary>
    internal unsafe bool TemplateDomainString(ref EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, uint ClientType)
    {
        const int nDataDescriptors = 4;
        bool result = true;
        if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
        {
            byte* pData = stackalloc byte[sizeof(EventData) * nDataDescriptors];

            EventData* pEventData = (EventData*)pData;

            pEventData->Size = (uint)(sizeof(char) * Domain.Length + sizeof(char));
            pEventData[1].Size = (uint)(sizeof(char) * SubDomain.Length + sizeof(char));
            pEventData[2].Size = (uint)(sizeof(char) * Key.Length + sizeof(char));
            pEventData[3].DataPointer = (ulong)(&ClientType);
            pEventData[3].Size = 4;

            fixed(char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key)
            {
                pEventData->DataPointer = (ulong)(pDomain);
                pEventData[1].DataPointer = (ulong)(pSubDomain);
                pEventData[2].DataPointer = (ulong)(pKey);

                result = WriteEvent(ref eventDescriptor, nDataDescriptors, (IntPtr)pData);
            }
        }

        return result;
    }

    /// <summary>
    /// Value is a 4-byte float, so its descriptor has the same size as ClientType's.
    /// </summary>
    internal unsafe bool TemplateDomainStringFloat(ref EventDescriptor eventDescriptor, string Domain, string SubDomain, string Key, float Value, uint ClientType)
    {
        const int nDataDescriptors = 5;
        bool result = true;
        if (IsEnabled(eventDescriptor.Level, eventDescriptor.Keywords))
        {
            byte* pData = stackalloc byte[sizeof(EventData) * nDataDescriptors];

            EventData* pEventData = (EventData*)pData;

            pEventData->Size = (uint)(sizeof(char) * Domain.Length + sizeof(char));
            pEventData[1].Size = (uint)(sizeof(char) * SubDomain.Length + sizeof(char));
            pEventData[2].Size = (uint)(sizeof(char) * Key.Length + sizeof(char));
            pEventData[3].DataPointer = (ulong)(&Value);
            pEventData[3].Size = 4;
            pEventData[4].DataPointer = (ulong)(&ClientType);
            pEventData[4].Size = 4;

            fixed(char* pDomain = Domain, pSubDomain = SubDomain, pKey = Key)
            {
                pEventData->DataPointer = (ulong)(pDomain);
                pEventData[1].DataPointer = (ulong)(pSubDomain);
                pEventData[2].DataPointer = (ulong)(pKey);

                result = WriteEvent(ref eventDescriptor, nDataDescriptors, (IntPtr)pData);
            }
        }

        return result;
    }

    #endregion

}
}

namespace Obrotro.GalretiaCeip
{




/// <summary>
/// Each instance owns its own provider registration under the fixed GUID.
/// </summary>
public class GALRETIA_CEIP_PROVIDER
{
    EventProviderVersionTwo m_provider = new EventProviderVersionTwo(new System.Guid(0x87ba6f7b, 0x670a, 0x42f6, 172, 183, 47, 79, 85, 234, 51, 88));
    
    /// <summary>
    /// These are fields rather than locals because the templates take them by ref.
    /// </summary>
    EventDescriptor SET_STRING_VALUE;
    EventDescriptor SET_NUMERIC_VALUE;
    EventDescriptor SET_EVENT;
    EventDescriptor APPEND_STRING_VALUE;
    EventDescriptor SET_FLOAT_VALUE;
    
    public GALRETIA_CEIP_PROVIDER()
    {
    	// The five descriptors differ only in their first argument, the event id 1 to 5.
    	// SET_STRING_VALUE and APPEND_STRING_VALUE share one template, so the id alone tells them
    	// apart. The keyword literal needs unchecked because 0x8000000000000000 exceeds
    	// long.MaxValue.
    	SET_STRING_VALUE = new EventDescriptor(0x1, 0x1, 0x10, 0x4, 0x0, 0x0, unchecked((long)0x8000000000000000));
    	SET_NUMERIC_VALUE = new EventDescriptor(0x2, 0x1, 0x10, 0x4, 0x0, 0x0, unchecked((long)0x8000000000000000));
    	SET_EVENT = new EventDescriptor(0x3, 0x1, 0x10, 0x4, 0x0, 0x0, unchecked((long)0x8000000000000000));
    	APPEND_STRING_VALUE = new EventDescriptor(0x4, 0x1, 0x10, 0x4, 0x0, 0x0, unchecked((long)0x8000000000000000));
    	SET_FLOAT_VALUE = new EventDescriptor(0x5, 0x1, 0x10, 0x4, 0x0, 0x0, unchecked((long)0x8000000000000000));
    }

    public bool EventWriteSET_STRING_VALUE(string Domain, string SubDomain, string Key, string Value, uint ClientType)
    {
        // Cheap check that any session has enabled the provider; when none has, the call returns
        // true without building any payload.
        if (!m_provider.IsEnabled()) return true;
        
        return m_provider.TemplateDomainStringString(ref SET_STRING_VALUE , Domain, SubDomain, Key, Value, ClientType);
    }

    public bool EventWriteSET_NUMERIC_VALUE(string Domain, string SubDomain, string Key, ulong Value, uint ClientType)
    {
        if (!m_provider.IsEnabled()) return true;
        
        return m_provider.TemplateDomainStringInteger(ref SET_NUMERIC_VALUE , Domain, SubDomain, Key, Value, ClientType);
    }

    public bool EventWriteSET_EVENT(string Domain, string SubDomain, string Key, uint ClientType)
    {
        if (!m_provider.IsEnabled()) return true;
        
        return m_provider.TemplateDomainString(ref SET_EVENT , Domain, SubDomain, Key, ClientType);
    }

    public bool EventWriteAPPEND_STRING_VALUE(string Domain, string SubDomain, string Key, string Value, uint ClientType)
    {
        if (!m_provider.IsEnabled()) return true;
        
        return m_provider.TemplateDomainStringString(ref APPEND_STRING_VALUE , Domain, SubDomain, Key, Value, ClientType);
    }

    public bool EventWriteSET_FLOAT_VALUE(string Domain, string SubDomain, string Key, float Value, uint ClientType)
    {
        if (!m_provider.IsEnabled()) return true;
        
        return m_provider.TemplateDomainStringFloat(ref SET_FLOAT_VALUE , Domain, SubDomain, Key, Value, ClientType);
    }
}
}
