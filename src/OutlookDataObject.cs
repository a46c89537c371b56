/*
 * Reads the files of a Windows Forms drop from Outlook. "FileGroupDescriptor" is parsed from the
 * raw descriptor bytes into an array of names. "FileContents" uses that array's length to fetch
 * each file by index through GetFileContents, which asks the COM IDataObject side of the same drop
 * object and copies whichever medium comes back (stream, storage or global memory) into a
 * MemoryStream. Any other format passes straight to the wrapped data, which must also implement
 * the COM IDataObject or the cast in GetFileContents throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using IDataObject = System.Windows.Forms.IDataObject;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace MelraRo
{
    /// <summary>
    /// A drop from Outlook: "FileGroupDescriptor" gives the file names, "FileContents" their contents.
    /// </summary>
    public class OutlookDataObject
    {
        private readonly IDataObject m_data;

        public OutlookDataObject(IDataObject data)
        {
            m_data = data;
        }

        public object GetData(string format)
        {
            if (format == "FileGroupDescriptor")
            {
                // FILEGROUPDESCRIPTORA: a 4-byte count, then a 332-byte FILEDESCRIPTORA for each file,
                // whose zero-ended ANSI cFileName starts at offset 72.
                MemoryStream descriptor = (MemoryStream)m_data.GetData("FileGroupDescriptor");
                if (descriptor == null) { return null; }
                byte[] bytes = descriptor.ToArray();
                // The first four bytes hold the file count, so a descriptor for two files spans 4
                // + 2 * 332 = 668 bytes.
                string[] names = new string[BitConverter.ToInt32(bytes, 0)];
                for (int i = 0; i < names.Length; i++)
                {
                    // For the second file (i = 1) the name begins at 4 + 332 + 72 = 408.
                    int start = 4 + i * 332 + 72;
                    // The name runs to the first zero byte found within the 260-byte field, and
                    // that index minus start is its length.
                    names[i] = Encoding.Default.GetString(bytes, start, Array.IndexOf(bytes, (byte)0, start, 260) - start);
                }
                return names;
            }
            if (format == "FileContents")
            {
                MemoryStream[] contents = new MemoryStream[((string[])GetData("FileGroupDescriptor")).Length];
                for (int i = 0; i < contents.Length; i++)
                {
                    contents[i] = GetFileContents(i);
                }
                return contents;
            }
            return m_data.GetData(format);
        }

        // Outlook hands each file's contents over by index, only through the COM side of the drop.
        private MemoryStream GetFileContents(int index)
        {
            // lindex picks the file, and offering three tymed flags leaves the choice of medium to
            // the drag source.
            FORMATETC format = new FORMATETC
            {
                cfFormat = (short)DataFormats.GetFormat("FileContents").Id,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = index,
                tymed = TYMED.TYMED_ISTORAGE | TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL
            };
            ((ComDataObject)m_data).GetData(ref format, out STGMEDIUM medium);
            if (medium.tymed == TYMED.TYMED_ISTREAM)
            {
                IStream stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                // With no pUnkForRelease the receiver owns the reference in the medium; the RCW
                // holds its own, so this one is released at once.
                if (medium.pUnkForRelease == null) { Marshal.Release(medium.unionmember); }
                MemoryStream result = new MemoryStream();
                byte[] buffer = new byte[4096];
                // IStream.Read reports the count it read through a pointer, so four bytes of
                // unmanaged memory receive it on each pass.
                IntPtr read = Marshal.AllocHGlobal(4);
                // Reading stops after the first pass that returns zero bytes: a 5000-byte stream
                // gives 4096, then 904, then 0.
                do
                {
                    stream.Read(buffer, buffer.Length, read);
                    result.Write(buffer, 0, Marshal.ReadInt32(read));
                } while (Marshal.ReadInt32(read) > 0);
                Marshal.FreeHGlobal(read);
                return result;
            }
            try
            {
                if (medium.tymed == TYMED.TYMED_ISTORAGE)
                {
                    // A mail message: copy the storage into a compound file in memory and take its bytes.
                    CreateILockBytesOnHGlobal(IntPtr.Zero, true, out ILockBytes lockBytes);
                    StgCreateDocfileOnILockBytes(lockBytes, 0x1012, 0, out IStorage copy); // STGM_CREATE | STGM_READWRITE | STGM_SHARE_EXCLUSIVE
                    ((IStorage)Marshal.GetObjectForIUnknown(medium.unionmember)).CopyTo(0, IntPtr.Zero, IntPtr.Zero, copy);
                    // Commit writes the copied storage through to lockBytes, so Stat then gives
                    // the full compound-file size and ReadAt copies every byte of it.
                    copy.Commit(0);
                    lockBytes.Stat(out STATSTG stat, 1); // STATFLAG_NONAME
                    byte[] bytes = new byte[stat.cbSize];
                    lockBytes.ReadAt(0, bytes, bytes.Length, out int _);
                    // lockBytes was created with fDeleteOnRelease true, so releasing it frees its
                    // global memory.
                    Marshal.ReleaseComObject(copy);
                    Marshal.ReleaseComObject(lockBytes);
                    return new MemoryStream(bytes);
                }
                // TYMED_HGLOBAL
                byte[] global = new byte[GlobalSize(medium.unionmember).ToInt32()];
                // GlobalLock gives the block's address for the copy, and the block is unlocked
                // again before ReleaseStgMedium frees it in the finally block.
                Marshal.Copy(GlobalLock(medium.unionmember), global, 0, global.Length);
                GlobalUnlock(medium.unionmember);
                return new MemoryStream(global);
            }
            finally { ReleaseStgMedium(ref medium); }
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT from these two calls into an exception
        /// instead of a return value.
        /// </summary>
        [DllImport("ole32.dll", PreserveSig = false)] private static extern void CreateILockBytesOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out ILockBytes ppLkbyt);
        [DllImport("ole32.dll", PreserveSig = false)] private static extern void StgCreateDocfileOnILockBytes(ILockBytes plkbyt, int grfMode, int reserved, out IStorage ppstgOpen);
        [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalSize(IntPtr hMem);

        // The members before the ones called only keep the COM vtable order.
        [ComImport, Guid("0000000A-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ILockBytes
        {
            void ReadAt(long offset, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, int cb, out int read);
            /// <summary>
            /// Stat has to stay the seventh method after IUnknown's three, so these five slot
            /// holders keep their order even though they are never called.
            /// </summary>
            void WriteAt(); void Flush(); void SetSize(); void LockRegion(); void UnlockRegion();
            void Stat(out STATSTG stat, int flag);
        }

        [ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IStorage
        {
            void CreateStream(); void OpenStream(); void CreateStorage(); void OpenStorage();
            void CopyTo(int ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IStorage dest);
            void MoveElementTo();
            void Commit(int flags);
        }
    }
}
