/*
 * Declares the COM error interface, which exposes only a read-only Description string as its
 * default member.
 */
namespace ADODB
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("00000500-0000-0010-8000-00AA006D2EA4"), ComImport, DefaultMember("Description")]
    public interface Error
    {
        [DispId(0)]
        string Description { [DispId(0), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
