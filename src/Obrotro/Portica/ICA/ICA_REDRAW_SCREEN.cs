/*
 * Builds a redraw-screen message as a flat byte image and copies it into unmanaged memory. ToBytes
 * is the single serialiser: Size measures its output and ToPtr copies it. A caller therefore reads
 * Size to allocate at least that many bytes and then calls ToPtr on that buffer. Fields are only
 * data until ToBytes writes them in a fixed order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Redraw-screen message that switches the display driver to the remote client:
    /// mode, Thinwire 2 cache sizes, client name and monitor layout.
    /// </summary>
    internal struct ICA_REDRAW_SCREEN
    {
        /// <summary>
        /// Field order here does not set the layout, because the order of writes in ToBytes alone
        /// decides it.
        /// </summary>
        public ICA_CHANNEL_COMMAND Cmd;
        public UInt32 BitsPerPixel;
        public UInt32 HorizontalResolution;
        public UInt32 VerticalResolution;
        public byte Tw2CachePower;
        public byte Tw2CacheHandlePower;
        public UInt32 Tw2MaxCacheObjSize;
        public UInt32 Tw2MinDiskCacheObjSize;
        public string ClientName;
        public ICA_TW_MONITOR_LAYOUT_INFO MonitorLayout;

        // Size in bytes of the message written by ToPtr.
        public UInt32 Size
        {
            // Every read of Size serialises the whole message again, and it equals what ToPtr
            // writes because both call ToBytes.
            get { return (UInt32)ToBytes().Length; }
        }

        // Write the message (little endian fields, ClientName as CLIENTNAME_LENGTH+1 UTF-16 chars, then the layout).
        public void ToPtr(IntPtr destination)
        {
            byte[] bytes = ToBytes();
            // Marshal.Copy does not check the destination's length, so the buffer must hold at
            // least Size bytes.
            Marshal.Copy(bytes, 0, destination, bytes.Length);
        }

        private byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((Int32)Cmd);
                writer.Write(BitsPerPixel);
                writer.Write(HorizontalResolution);
                writer.Write(VerticalResolution);
                writer.Write(Tw2CachePower);
                writer.Write(Tw2CacheHandlePower);
                // Two zero bytes follow the two one-byte powers, so Tw2MaxCacheObjSize starts at
                // offset 20 (4 + 4 + 4 + 4 + 1 + 1 + 2).
                writer.Write((UInt16)0);
                writer.Write(Tw2MaxCacheObjSize);
                writer.Write(Tw2MinDiskCacheObjSize);

                // Names longer than CLIENTNAME_LENGTH are cut, and the extra slot always stays a
                // zero char.
                char[] name = new char[ICA_CONST.CLIENTNAME_LENGTH + 1];
                if (ClientName != null)
                {
                    ClientName.CopyTo(0, name, 0, Math.Min(ClientName.Length, ICA_CONST.CLIENTNAME_LENGTH));
                }
                writer.Write(Encoding.Unicode.GetBytes(name));
                writer.Write((UInt16)0);

                // The count comes from the Monitors array length, not from MonitorCount, and a
                // null array writes 0 with no entries.
                writer.Write(MonitorLayout.Monitors == null ? 0 : MonitorLayout.Monitors.Length);
                if (MonitorLayout.Monitors != null)
                {
                    foreach (ICA_TW_MONITOR_INFO monitor in MonitorLayout.Monitors)
                    {
                        // Each monitor writes its Rect and then its WorkArea, each as left, top,
                        // right, bottom.
                        writer.Write(monitor.Rect.left);
                        writer.Write(monitor.Rect.top);
                        writer.Write(monitor.Rect.right);
                        writer.Write(monitor.Rect.bottom);
                        writer.Write(monitor.WorkArea.left);
                        writer.Write(monitor.WorkArea.top);
                        writer.Write(monitor.WorkArea.right);
                        writer.Write(monitor.WorkArea.bottom);
                    }
                }
                // Flush pushes any buffered bytes into the stream before ToArray reads it.
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
