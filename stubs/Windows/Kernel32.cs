// Stand-in for kernel32.dll (CloseHandle, LocalFree, GetCurrentThreadId, LoadLibrary, GetProcAddress, FreeLibrary).
// Handles: the objects the stand-ins create (file-mapping sections, ...) get handle values from a process-wide
// table here; CloseHandle releases them. Local memory: what a stand-in hands out as LocalAlloc'd memory
// (security descriptors) is tracked here and freed by LocalFree. Libraries are loaded for real with the
// host's dynamic loader (dlopen/dlsym/dlclose), so a Windows DLL path fails the way a missing module does.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obrotro.Utils.Kernel32
{
    public static class Kernel32
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<long, object> _handles = new Dictionary<long, object>();
        private static readonly HashSet<long> _localMemory = new HashSet<long>();
        private static long _nextHandle = 0x1000;

        #region Handles

        /// <summary>Gives a stand-in object a handle value (multiples of 4, like kernel handles).</summary>
        internal static IntPtr RegisterHandle(object target)
        {
            lock (_lock)
            {
                _nextHandle += 4;
                _handles[_nextHandle] = target;
                return new IntPtr(_nextHandle);
            }
        }

        /// <summary>The object behind a handle, or null when the handle is not open.</summary>
        internal static T LookupHandle<T>(IntPtr handle) where T : class
        {
            lock (_lock)
            {
                object target;
                _handles.TryGetValue(handle.ToInt64(), out target);
                return target as T;
            }
        }

        public static bool CloseHandle(IntPtr handle)
        {
            object target;
            lock (_lock)
            {
                if (!_handles.TryGetValue(handle.ToInt64(), out target))
                {
                    LastError.Set(LastError.ERROR_INVALID_HANDLE);
                    return false;
                }
                _handles.Remove(handle.ToInt64());
            }

            IDisposable disposable = target as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            return true;
        }

        #endregion

        #region Local memory

        /// <summary>Allocates memory that the caller frees with LocalFree (LMEM_ZEROINIT).</summary>
        internal static IntPtr LocalAlloc(int size)
        {
            IntPtr memory = Marshal.AllocHGlobal(Math.Max(size, 1));
            for (int i = 0; i < size; i++)
            {
                Marshal.WriteByte(memory, i, 0);
            }
            lock (_lock)
            {
                _localMemory.Add(memory.ToInt64());
            }
            return memory;
        }

        /// <summary>Frees local memory; returns IntPtr.Zero on success, the pointer itself on failure.</summary>
        public static IntPtr LocalFree(IntPtr memory)
        {
            lock (_lock)
            {
                if (!_localMemory.Remove(memory.ToInt64()))
                {
                    LastError.Set(LastError.ERROR_INVALID_HANDLE);
                    return memory;
                }
            }
            Marshal.FreeHGlobal(memory);
            return IntPtr.Zero;
        }

        #endregion

        #region Threads

        [DllImport("libc", EntryPoint = "gettid")]
        private static extern int gettid();

        public static uint GetCurrentThreadId()
        {
            try
            {
                return (uint)gettid();
            }
            catch (Exception)
            {
                return (uint)Thread.CurrentThread.ManagedThreadId;
            }
        }

        #endregion

        #region Libraries

        private const int RTLD_NOW = 2;

        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2", EntryPoint = "dlsym")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        [DllImport("libdl.so.2", EntryPoint = "dlclose")]
        private static extern int dlclose(IntPtr handle);

        public static IntPtr LoadLibrary(string fileName)
        {
            IntPtr module = string.IsNullOrEmpty(fileName) ? IntPtr.Zero : dlopen(fileName, RTLD_NOW);
            if (module == IntPtr.Zero)
            {
                LastError.Set(LastError.ERROR_MOD_NOT_FOUND);
            }
            return module;
        }

        public static IntPtr GetProcAddress(IntPtr module, string procName)
        {
            IntPtr proc = module == IntPtr.Zero ? IntPtr.Zero : dlsym(module, procName);
            if (proc == IntPtr.Zero)
            {
                LastError.Set(module == IntPtr.Zero ? LastError.ERROR_INVALID_HANDLE : LastError.ERROR_PROC_NOT_FOUND);
            }
            return proc;
        }

        public static bool FreeLibrary(IntPtr module)
        {
            if (module == IntPtr.Zero || dlclose(module) != 0)
            {
                LastError.Set(LastError.ERROR_INVALID_HANDLE);
                return false;
            }
            return true;
        }

        #endregion
    }
}
