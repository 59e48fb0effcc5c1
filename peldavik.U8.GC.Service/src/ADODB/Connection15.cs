/*
 * Declares the base COM connection interface, whose only member is the default ConnectionString,
 * passed as a BSTR in both directions and reached at dispatch ID 0.
 */
namespace ADODB
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("00000515-0000-0010-8000-00AA006D2EA4"), DefaultMember("ConnectionString"), ComImport]
    public interface Connection15 : _ADO
    {
        [DispId(0)]
        string ConnectionString { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0), MethodImpl(MethodImplOptions.InternalCall)][param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
