// Stand-in for Excel's interop assembly, which is not served here: only the members that
// src/Refresher.cs calls, as COM interfaces. Their member order is the order of the function
// tables in excel.c beside this file (after QueryInterface, AddRef and Release); the two must agree.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport, Guid("a1d00fe1-090d-4aa3-8957-74d494dbfd3a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Application
    {
        bool DisplayAlerts { set; }
        bool DisplayInfoWindow { set; }
        bool Interactive { set; }
        bool Visible { set; }
        Workbooks Workbooks { get; }
        void Quit();
    }

    [ComImport, Guid("4d606b1a-48a1-43b8-a167-6883f2dc8a7e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Workbooks
    {
        Workbook Open([MarshalAs(UnmanagedType.LPStr)] string Filename, int UpdateLinks, bool ReadOnly, bool IgnoreReadOnlyRecommended);
        void Close();
    }

    [ComImport, Guid("6b61ed7b-4caf-4eb5-be1a-b1d4de24f59d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface Workbook
    {
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(LinkSourcesMarshaler))]
        object LinkSources();
        bool ReadOnly { get; }
        void Save();
        void SaveCopyAs([MarshalAs(UnmanagedType.LPStr)] string Filename);
        void Close();
    }

    /// <summary>
    /// Mono on Linux cannot marshal a SAFEARRAY, so the native side hands the link sources over as
    /// newline-separated UTF-8 text, which becomes a string[]; a null pointer means no links.
    /// </summary>
    public class LinkSourcesMarshaler : ICustomMarshaler
    {
        public static ICustomMarshaler GetInstance(string cookie) => new LinkSourcesMarshaler();

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero) return null;
            var length = 0;
            while (Marshal.ReadByte(pNativeData, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(pNativeData, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void CleanUpNativeData(IntPtr pNativeData) => Marshal.FreeCoTaskMem(pNativeData);

        public IntPtr MarshalManagedToNative(object managedObj) => throw new NotSupportedException();

        public void CleanUpManagedData(object managedObj) { }

        public int GetNativeDataSize() => IntPtr.Size;
    }
}
