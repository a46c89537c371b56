// Stand-in for Outlook as a drag source: the data of a drop of messages. "FileGroupDescriptor" holds
// a FILEGROUPDESCRIPTORA; "FileContents" of file i comes only through COM, as a TYMED_ISTREAM.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

public class OutlookDrop : DataObject, ComDataObject
{
    private readonly byte[][] m_files;
    private static Exception Unsupported => new NotSupportedException();

    public OutlookDrop(params (string Name, byte[] Bytes)[] files)
    {
        m_files = new byte[files.Length][];
        byte[] descriptor = new byte[4 + files.Length * 332];
        BitConverter.GetBytes(files.Length).CopyTo(descriptor, 0);
        for (int i = 0; i < files.Length; i++)
        {
            Encoding.Default.GetBytes(files[i].Name).CopyTo(descriptor, 4 + i * 332 + 72);
            m_files[i] = files[i].Bytes;
        }
        SetData("FileGroupDescriptor", new MemoryStream(descriptor));
    }

    void ComDataObject.GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        if (format.cfFormat != (short)DataFormats.GetFormat("FileContents").Id) { throw Unsupported; }
        // This stub answers every file as a stream over its bytes, whatever tymed is asked for,
        // while Outlook itself hands a dragged mail message over as a TYMED_ISTORAGE. For these
        // drops GetFileContents therefore takes its stream branch.
        medium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = Marshal.GetComInterfaceForObject(new ByteStream(m_files[format.lindex]), typeof(IStream)) };
    }

    void ComDataObject.GetDataHere(ref FORMATETC f, ref STGMEDIUM m) => throw Unsupported;
    int ComDataObject.QueryGetData(ref FORMATETC f) => throw Unsupported;
    int ComDataObject.GetCanonicalFormatEtc(ref FORMATETC f, out FORMATETC o) => throw Unsupported;
    void ComDataObject.SetData(ref FORMATETC f, ref STGMEDIUM m, bool r) => throw Unsupported;
    IEnumFORMATETC ComDataObject.EnumFormatEtc(DATADIR d) => throw Unsupported;
    int ComDataObject.DAdvise(ref FORMATETC f, ADVF a, IAdviseSink s, out int c) => throw Unsupported;
    void ComDataObject.DUnadvise(int c) => throw Unsupported;
    int ComDataObject.EnumDAdvise(out IEnumSTATDATA e) => throw Unsupported;

    private class ByteStream : MemoryStream, IStream
    {
        public ByteStream(byte[] bytes) : base(bytes) { }

        public void Read(byte[] pv, int cb, IntPtr pcbRead) => Marshal.WriteInt32(pcbRead, Read(pv, 0, cb));
        public void Write(byte[] pv, int cb, IntPtr w) => throw Unsupported;
        public void Seek(long o, int d, IntPtr p) => throw Unsupported;
        public void SetSize(long s) => throw Unsupported;
        public void CopyTo(IStream s, long cb, IntPtr r, IntPtr w) => throw Unsupported;
        public void Commit(int f) => throw Unsupported;
        public void Revert() => throw Unsupported;
        public void LockRegion(long o, long cb, int t) => throw Unsupported;
        public void UnlockRegion(long o, long cb, int t) => throw Unsupported;
        public void Stat(out STATSTG s, int f) => throw Unsupported;
        public void Clone(out IStream s) => throw Unsupported;
    }
}
