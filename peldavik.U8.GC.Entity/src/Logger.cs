namespace peldavik.U8.GC.Entity
{
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using Dapper;
    using Data;

    class Logger
    {
        public static void Write(string message, object data = null, Exception error = null)
        {
#if DEBUG
            Debug.WriteLine($"[U8GC] {message}");
            if(data != null) {
                Debug.WriteLine($"[U8GC] {data.ToText()}");
            }
            if(error != null) {
                Debug.WriteLine($"[U8GC] {error}");
            }
#endif
        }
    }
}
