using System;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Client monitor layout: the monitor count followed by one ICA_TW_MONITOR_INFO per monitor.
    /// </summary>
    internal struct ICA_TW_MONITOR_LAYOUT_INFO
    {
        public UInt32 MonitorCount;
        public ICA_TW_MONITOR_INFO[] Monitors;

        // Bytes of the layout in its wire form (0 when the client reported no monitor).
        public UInt32 Size
        {
            get
            {
                if (Monitors == null || Monitors.Length == 0)
                {
                    return 0;
                }
                return (UInt32)(sizeof(UInt32) + Monitors.Length * Marshal.SizeOf(typeof(ICA_TW_MONITOR_INFO)));
            }
        }

        // Write the wire form at offset; the buffer's Length becomes offset + Size, or 0 if there is no layout.
        public void ToUnmanagedBuffer(UnmanagedBuffer buffer, UInt32 offset)
        {
            if (Size == 0 || buffer.Size < offset + Size)
            {
                buffer.Length = 0;
                return;
            }

            IntPtr p = IntPtr.Add(buffer.Address, (int)offset);
            Marshal.WriteInt32(p, Monitors.Length);
            p = IntPtr.Add(p, sizeof(UInt32));
            foreach (ICA_TW_MONITOR_INFO monitor in Monitors)
            {
                Marshal.StructureToPtr(monitor, p, false);
                p = IntPtr.Add(p, Marshal.SizeOf(typeof(ICA_TW_MONITOR_INFO)));
            }
            buffer.Length = offset + Size;
        }

        // Read the wire form written by the stack (count, then the monitors).
        public static ICA_TW_MONITOR_LAYOUT_INFO FromPtr(IntPtr p, UInt32 length)
        {
            ICA_TW_MONITOR_LAYOUT_INFO layout = new ICA_TW_MONITOR_LAYOUT_INFO();
            if (length < sizeof(UInt32))
            {
                return layout;
            }

            int count = Marshal.ReadInt32(p);
            int infoSize = Marshal.SizeOf(typeof(ICA_TW_MONITOR_INFO));
            if (count < 0 || sizeof(UInt32) + count * infoSize > length)
            {
                return layout;
            }

            layout.MonitorCount = (UInt32)count;
            layout.Monitors = new ICA_TW_MONITOR_INFO[count];
            for (int i = 0; i < count; i++)
            {
                layout.Monitors[i] = (ICA_TW_MONITOR_INFO)Marshal.PtrToStructure(IntPtr.Add(p, sizeof(UInt32) + i * infoSize), typeof(ICA_TW_MONITOR_INFO));
            }
            return layout;
        }
    }
}
