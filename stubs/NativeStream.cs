// Stand-in for the stream that a Windows Portable Devices (WPD) device hands out for an object's
// data: a native COM object over a file opened for reading, so that the program's
// Marshal.ReleaseComObject accepts it under Mono as under Windows. It serves IUnknown and
// IStream's Read; the other IStream slots are never called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PortableDeviceApiLib
{
    [ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStream
    {
    }

    internal static class NativeStream
    {
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private static readonly Guid IID_IStream = typeof(IStream).GUID;

        private delegate int QueryInterfaceMethod(IntPtr self, ref Guid riid, out IntPtr ppvObject);
        private delegate uint AddRefMethod(IntPtr self);
        private delegate uint ReleaseMethod(IntPtr self);
        private delegate int ReadMethod(IntPtr self, IntPtr pv, int cb, IntPtr pcbRead);

        // Kept in static fields, so that the function pointers in the vtable stay valid.
        private static readonly QueryInterfaceMethod QueryInterfaceDelegate = QueryInterface;
        private static readonly AddRefMethod AddRefDelegate = AddRef;
        private static readonly ReleaseMethod ReleaseDelegate = Release;
        private static readonly ReadMethod ReadDelegate = Read;
        private static readonly IntPtr VTable = MakeVTable();

        private class Entry
        {
            public FileStream File;
            public uint Count;
        }

        /// <summary> The open file and reference count of each native object. </summary>
        private static readonly Dictionary<IntPtr, Entry> Streams = new Dictionary<IntPtr, Entry>();

        private static IntPtr MakeVTable()
        {
            // IUnknown (3 slots), ISequentialStream (2), IStream (9).
            IntPtr vtable = Marshal.AllocHGlobal(14 * IntPtr.Size);
            for (int slot = 0; slot < 14; slot++)
                Marshal.WriteIntPtr(vtable, slot * IntPtr.Size, IntPtr.Zero);
            Marshal.WriteIntPtr(vtable, 0 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(QueryInterfaceDelegate));
            Marshal.WriteIntPtr(vtable, 1 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(AddRefDelegate));
            Marshal.WriteIntPtr(vtable, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(ReleaseDelegate));
            Marshal.WriteIntPtr(vtable, 3 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(ReadDelegate));
            return vtable;
        }

        public static IStream Open(string path)
        {
            IntPtr self = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(self, VTable);
            Streams[self] = new Entry { File = File.OpenRead(path), Count = 1 };
            var stream = (IStream)Marshal.GetObjectForIUnknown(self);
            // The wrapper holds its own references from here on.
            Marshal.Release(self);
            return stream;
        }

        private static int QueryInterface(IntPtr self, ref Guid riid, out IntPtr ppvObject)
        {
            if (riid != IID_IUnknown && riid != IID_IStream)
            {
                ppvObject = IntPtr.Zero;
                return unchecked((int)0x80004002); // E_NOINTERFACE
            }
            ppvObject = self;
            AddRef(self);
            return 0;
        }

        private static uint AddRef(IntPtr self)
        {
            return ++Streams[self].Count;
        }

        private static uint Release(IntPtr self)
        {
            Entry entry = Streams[self];
            if (--entry.Count > 0) return entry.Count;
            entry.File.Close();
            Streams.Remove(self);
            Marshal.FreeHGlobal(self);
            return 0;
        }

        private static int Read(IntPtr self, IntPtr pv, int cb, IntPtr pcbRead)
        {
            var buffer = new byte[cb];
            int read = Streams[self].File.Read(buffer, 0, cb);
            Marshal.Copy(buffer, 0, pv, read);
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
            return 0;
        }
    }
}
