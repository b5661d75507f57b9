using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Auto client reconnect cookie: the ACR_KEY_LENGTH bytes the client presents on reconnection.
    /// Held in a fixed buffer so that value equality compares the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ACRCOOKIE
    {
        public const int KeyLength = 32;

        public fixed byte Key[KeyLength];

        public byte[] ToArray()
        {
            byte[] bytes = new byte[KeyLength];
            fixed (byte* p = Key)
            {
                Marshal.Copy((IntPtr)p, bytes, 0, KeyLength);
            }
            return bytes;
        }

        // Two cookies are equal when all their key bytes are.
        public override bool Equals(object obj)
        {
            if (!(obj is ACRCOOKIE))
            {
                return false;
            }
            byte[] mine = ToArray();
            byte[] other = ((ACRCOOKIE)obj).ToArray();
            for (int i = 0; i < KeyLength; i++)
            {
                if (mine[i] != other[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return BitConverter.ToInt32(ToArray(), 0);
        }

        public static ACRCOOKIE FromArray(byte[] bytes)
        {
            ACRCOOKIE cookie = new ACRCOOKIE();
            Marshal.Copy(bytes, 0, (IntPtr)cookie.Key, Math.Min(bytes.Length, KeyLength));
            return cookie;
        }
    }
}
