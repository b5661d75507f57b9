// Stand-in for kernel32's file-mapping calls (CreateFileMapping, MapViewOfFile, UnmapViewOfFile) as HotCache uses
// them for its shared section. Only sections backed by the paging file exist here: process memory, zeroed, named in
// a process-wide table so that a second CreateFileMapping under the same name opens the same section
// (ERROR_ALREADY_EXISTS), as on Windows. There is no other process on Linux that reads the section.
// A section lives until its last handle is closed (Kernel32.CloseHandle) and its last view is unmapped.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    public static class MemMappedFile
    {
        private const uint INVALID_HANDLE_VALUE = 0xFFFFFFFF;
        private const uint PAGE_READONLY = 0x02;
        private const uint PAGE_READWRITE = 0x04;

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Section> _namedSections = new Dictionary<string, Section>();
        private static readonly Dictionary<long, Section> _views = new Dictionary<long, Section>();
        private static readonly Dictionary<long, int> _viewCounts = new Dictionary<long, int>();

        /// <summary>A section of process memory, counted by its open handles and mapped views.</summary>
        private sealed class Section
        {
            public string Name;
            public IntPtr Memory;
            public long Size;
            public uint Protection;
            public int References;

            public void Release()
            {
                lock (_lock)
                {
                    if (--References > 0)
                    {
                        return;
                    }
                    if (Name != null)
                    {
                        _namedSections.Remove(Name);
                    }
                }
                Marshal.FreeHGlobal(Memory);
                Memory = IntPtr.Zero;
            }
        }

        /// <summary>The handle-table entry; closing the handle releases one reference of the section.</summary>
        private sealed class SectionHandle : IDisposable
        {
            public Section Section;
            public void Dispose()
            {
                Section.Release();
            }
        }

        public static IntPtr CreateFileMapping(uint hFile, ref SECURITY_ATTRIBUTES securityAttributes, uint protection,
                                               uint maximumSizeHigh, uint maximumSizeLow, string name)
        {
            if (hFile != INVALID_HANDLE_VALUE)
            {
                // File-backed sections: no Windows file handles exist here.
                LastError.Set(LastError.ERROR_INVALID_HANDLE);
                return IntPtr.Zero;
            }

            long size = ((long)maximumSizeHigh << 32) | maximumSizeLow;
            Section section;
            bool existed = false;

            lock (_lock)
            {
                if (name != null && _namedSections.TryGetValue(name, out section))
                {
                    existed = true;
                }
                else
                {
                    if (size == 0 || (protection != PAGE_READWRITE && protection != PAGE_READONLY))
                    {
                        LastError.Set(LastError.ERROR_INVALID_PARAMETER);
                        return IntPtr.Zero;
                    }

                    IntPtr memory;
                    try
                    {
                        memory = Marshal.AllocHGlobal(new IntPtr(size));
                    }
                    catch (OutOfMemoryException)
                    {
                        LastError.Set(LastError.ERROR_NOT_ENOUGH_MEMORY);
                        return IntPtr.Zero;
                    }
                    for (long i = 0; i < size; i++)
                    {
                        Marshal.WriteByte(memory, (int)i, 0);
                    }

                    section = new Section { Name = name, Memory = memory, Size = size, Protection = protection };
                    if (name != null)
                    {
                        _namedSections[name] = section;
                    }
                }
                section.References++;
            }

            IntPtr handle = Kernel32.RegisterHandle(new SectionHandle { Section = section });
            LastError.Set(existed ? LastError.ERROR_ALREADY_EXISTS : LastError.ERROR_SUCCESS);
            return handle;
        }

        public static IntPtr MapViewOfFile(IntPtr fileMappingObject, uint desiredAccess, uint fileOffsetHigh,
                                           uint fileOffsetLow, uint numberOfBytesToMap)
        {
            SectionHandle sectionHandle = Kernel32.LookupHandle<SectionHandle>(fileMappingObject);
            if (sectionHandle == null)
            {
                LastError.Set(LastError.ERROR_INVALID_HANDLE);
                return IntPtr.Zero;
            }

            Section section = sectionHandle.Section;
            long offset = ((long)fileOffsetHigh << 32) | fileOffsetLow;
            if (offset + numberOfBytesToMap > section.Size || (numberOfBytesToMap == 0 && offset >= section.Size))
            {
                LastError.Set(LastError.ERROR_ACCESS_DENIED);
                return IntPtr.Zero;
            }

            IntPtr view = new IntPtr(section.Memory.ToInt64() + offset);
            lock (_lock)
            {
                // A second view of the same bytes gets the same address here (one process memory block);
                // each view is counted and unmapped on its own.
                int count;
                _viewCounts.TryGetValue(view.ToInt64(), out count);
                _viewCounts[view.ToInt64()] = count + 1;
                section.References++;
                _views[view.ToInt64()] = section;
            }
            return view;
        }

        public static bool UnmapViewOfFile(IntPtr baseAddress)
        {
            Section section;
            lock (_lock)
            {
                if (!_views.TryGetValue(baseAddress.ToInt64(), out section))
                {
                    LastError.Set(LastError.ERROR_INVALID_PARAMETER);
                    return false;
                }
                if (--_viewCounts[baseAddress.ToInt64()] == 0)
                {
                    _viewCounts.Remove(baseAddress.ToInt64());
                    _views.Remove(baseAddress.ToInt64());
                }
            }
            section.Release();
            return true;
        }
    }
}
