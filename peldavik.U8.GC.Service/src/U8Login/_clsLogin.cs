/*
 * Declares the COM interface of the login component, whose properties give the signed-in user,
 * account, year, server, date and connection strings. A caller builds the session with
 * ConstructLoginEx from a user token, reads the properties, and ends it with ShutDown. clsLogin
 * extends this interface, and clsLoginClass implements it. In clsLoginClass, the session-backed
 * properties give null outside that window.
 */
namespace U8Login
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Shared declaration for every part; the GUID must equal the registered login library's interface GUID.
    /// </summary>
    [Guid("3DEF0145-E1BE-4D82-BD72-AB5939CDDAA8"), ComImport]
    public interface _clsLogin
    {
        [DispId(0x68030006)]
        string cUserId { [DispId(0x68030006), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x68030004)]
        string UfDbName { [DispId(0x68030004), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// In clsLoginClass, ShutDown drops the loaded session. Session-backed properties read
        /// afterwards give null until ConstructLoginEx succeeds again.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6003001F)]
        void ShutDown();

        /// <summary>
        /// Write-only TaskId; the setter takes the string by reference, in and out, as the COM signature requires.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x68030000)]
        void set_TaskId([In, Out, MarshalAs(UnmanagedType.BStr)] ref string pVal);

        /// <summary>
        /// The result is marshalled as a VARIANT_BOOL, and LoginUserData may be omitted.
        /// clsLoginClass returns false when the token matches no session. Otherwise it takes its
        /// data from LoginUserData when that is a UserData, and from the token's session when it is
        /// not.
        /// </summary>
        [DispId(0x6003011E), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.VariantBool)]
        bool ConstructLoginEx([In, MarshalAs(UnmanagedType.BStr)] string userToken, [Optional, MarshalAs(UnmanagedType.IDispatch), In] object LoginUserData);

        /// <summary>
        /// clsLoginClass fills this from the session's .NET data connection string, separate from
        /// the OLE DB string in UfDbName.
        /// </summary>
        [DispId(0x6803017E)]
        string UFDataConnstringForNet { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6803017E)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x68030010)]
        string cAccName { [DispId(0x68030010), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x68030011)]
        string cIYear { [DispId(0x68030011), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x68030012)]
        string cServer { [DispId(0x68030012), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// clsLoginClass gives today's date when no session is loaded or the session has no
        /// operation date.
        /// </summary>
        [DispId(0x68030013)]
        DateTime CurDate { [DispId(0x68030013), MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// Data source and account as "dataSource@account".
        /// </summary>
        [DispId(0x68030014)]
        string DataSource { [DispId(0x68030014), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x68030015)]
        string cAcc_Id { [DispId(0x68030015), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// clsLoginClass returns the same connection string here as for UfDbName.
        /// </summary>
        [DispId(0x68030016)]
        string UfDbPath { [DispId(0x68030016), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x68030017)]
        string LanguageRegion { [DispId(0x68030017), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// clsLoginClass returns the folder of its own assembly.
        /// </summary>
        [DispId(0x60030020), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)]
        string GetIstallPath();
    }
}
