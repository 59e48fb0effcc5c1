namespace U8Login
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Embedded type identifier; the GUID must equal the registered login library's interface GUID.
    /// </summary>
    [TypeIdentifier, Guid("3DEF0145-E1BE-4D82-BD72-AB5939CDDAA8"), ComImport]
    public interface _clsLogin
    {
        [DispId(0x68030006)]
        string cUserId { [DispId(0x68030006), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x68030004)]
        string UfDbName { [DispId(0x68030004), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6003001F)]
        void ShutDown();

        /// <summary>
        /// Write-only; the setter marshals the string in and out as the COM signature requires.
        /// </summary>
        string TaskId { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x68030000)][param: In, Out, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// VariantBool maps the COM boolean, where true is -1, onto a .NET bool.
        /// </summary>
        [DispId(0x6003011E), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.VariantBool)]
        bool ConstructLoginEx([In, MarshalAs(UnmanagedType.BStr)] string userToken, [Optional, MarshalAs(UnmanagedType.IDispatch), In] object LoginUserData);

        [DispId(0x6803017E)]
        string UFDataConnstringForNet { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6803017E)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
