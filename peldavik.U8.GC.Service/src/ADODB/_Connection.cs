/*
 * Declares the COM connection interface used to open and close a database connection. A caller
 * sets or passes a connection string, calls Open, checks State, then calls Close. It redeclares
 * ConnectionString with the same dispatch ID as Connection15, which hides the base member in C#.
 */
namespace ADODB
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [DefaultMember("ConnectionString"), Guid("00000550-0000-0010-8000-00AA006D2EA4")]
    [ComImport]
    public interface _Connection : Connection15
    {
        [DispId(0)]
        string ConnectionString { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.BStr)] set; }

        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        void Close();
        /// <summary>
        /// Omitted arguments go out as empty strings, and Options as -1.
        /// </summary>
        [DispId(10), MethodImpl(MethodImplOptions.InternalCall)]
        void Open([MarshalAs(UnmanagedType.BStr), In] string ConnectionString = "", [MarshalAs(UnmanagedType.BStr), In] string UserID = "", [MarshalAs(UnmanagedType.BStr), In] string Password = "", [In] int Options = -1);

        /// <summary>
        /// State comes back as an int; the Connection class in this document gives 1 when open and
        /// 0 when closed.
        /// </summary>
        [DispId(0x12)]
        int State { [DispId(0x12), MethodImpl(MethodImplOptions.InternalCall)] get; }
    }
}
