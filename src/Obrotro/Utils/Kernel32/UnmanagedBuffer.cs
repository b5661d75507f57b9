using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// A block of unmanaged memory for driver I/O: Size is the capacity, Length the number of valid bytes
    /// (set by the copy that filled it or by the I/O that returned data). Freed on Dispose, zeroed first when
    /// SecureZeroMem is set.
    /// </summary>
    internal class UnmanagedBuffer : IDisposable
    {
        private IntPtr _address;
        private readonly uint _size;
        private uint _length;
        private bool _secureZeroMem;

        public UnmanagedBuffer(uint size, MethodBase owner)
        {
            _size = size;
            _address = Marshal.AllocHGlobal((int)Math.Max(size, 1u));
            Zero(_address, Math.Max(size, 1u));
        }

        ~UnmanagedBuffer()
        {
            Free();
        }

        // A buffer holding a copy of value (Length = its marshalled size).
        public static UnmanagedBuffer AllocCopy<T>(T value, MethodBase owner)
        {
            UnmanagedBuffer buffer = new UnmanagedBuffer(SizeOf<T>(), owner);
            if (typeof(T).IsPrimitive)
            {
                byte[] bytes = PrimitiveBytes(value);
                Marshal.Copy(bytes, 0, buffer.Address, bytes.Length);
            }
            else
            {
                Marshal.StructureToPtr(value, buffer.Address, false);
            }
            buffer.Length = buffer.Size;
            return buffer;
        }

        // An empty (zeroed) buffer large enough for a T.
        public static UnmanagedBuffer Alloc<T>(T value, MethodBase owner)
        {
            return new UnmanagedBuffer(SizeOf<T>(), owner);
        }

        public IntPtr Address
        {
            get { return _address; }
        }

        public uint Size
        {
            get { return _size; }
        }

        public uint Length
        {
            get { return _length; }
            set { _length = Math.Min(value, _size); }
        }

        public bool SecureZeroMem
        {
            set { _secureZeroMem = value; }
        }

        // Read a T at offset; false if it does not fit in the buffer.
        public bool ToStructure<T>(uint offset, ref T value)
        {
            if (offset + SizeOf<T>() > _size)
            {
                return false;
            }
            value = (T)Marshal.PtrToStructure(IntPtr.Add(_address, (int)offset), typeof(T));
            return true;
        }

        // The valid bytes (Length of them).
        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[_length];
            Marshal.Copy(_address, bytes, 0, (int)_length);
            return bytes;
        }

        public void Dispose()
        {
            Free();
            GC.SuppressFinalize(this);
        }

        private void Free()
        {
            if (_address != IntPtr.Zero)
            {
                if (_secureZeroMem)
                {
                    Zero(_address, Math.Max(_size, 1u));
                }
                Marshal.FreeHGlobal(_address);
                _address = IntPtr.Zero;
            }
        }

        private static uint SizeOf<T>()
        {
            return (uint)Marshal.SizeOf(typeof(T));
        }

        private static byte[] PrimitiveBytes(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Byte: return new byte[] { (byte)value };
                case TypeCode.SByte: return new byte[] { (byte)(sbyte)value };
                case TypeCode.Int16: return BitConverter.GetBytes((short)value);
                case TypeCode.UInt16: return BitConverter.GetBytes((ushort)value);
                case TypeCode.Int32: return BitConverter.GetBytes((int)value);
                case TypeCode.UInt32: return BitConverter.GetBytes((uint)value);
                case TypeCode.Int64: return BitConverter.GetBytes((long)value);
                case TypeCode.UInt64: return BitConverter.GetBytes((ulong)value);
                case TypeCode.Boolean: return BitConverter.GetBytes((bool)value ? 1 : 0);
                default: throw new ArgumentException("Unsupported primitive: " + value.GetType());
            }
        }

        private static void Zero(IntPtr address, uint size)
        {
            byte[] zeros = new byte[size];
            Marshal.Copy(zeros, 0, address, (int)size);
        }
    }
}
