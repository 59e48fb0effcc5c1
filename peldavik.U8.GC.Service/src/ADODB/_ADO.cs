namespace ADODB
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Base interface of Connection15; no member of it is called, so none is declared.
    /// </summary>
    [Guid("00000534-0000-0010-8000-00AA006D2EA4"), ComImport]
    public interface _ADO
    {
    }
}
