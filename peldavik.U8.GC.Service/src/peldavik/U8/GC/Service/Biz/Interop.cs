using System;

namespace peldavik.U8.GC.Service.Biz
{
    class Interop
    {
        public static object CreateComObject(string className)
        {
            // 按 ProgID 创建 COM 对象；未注册的 ProgID 抛出异常而不是返回 null
            return Microsoft.VisualBasic.Interaction.CreateObject(className);
        }
    }
}
