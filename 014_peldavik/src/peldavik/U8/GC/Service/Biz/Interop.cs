using System;

namespace peldavik.U8.GC.Service.Biz
{
    class Interop
    {
        public static object CreateComObject(string className)
        {
            // A ProgID not registered on this machine yields a null type, so CreateInstance fails
            // instead of returning null.
            Type t = Type.GetTypeFromProgID(className);
            object obj = Activator.CreateInstance(t);
            return obj;
        }
    }
}
