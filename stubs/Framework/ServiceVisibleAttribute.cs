// 替身：应用服务器框架的服务标记特性 UFSoft.U8.Framework.ServiceMarkable.ServiceVisibleAttribute
// （真实框架在此机器上不可得；仅含调用方用到的成员）。
using System;

namespace UFSoft.U8.Framework.ServiceMarkable
{
    /// <summary>
    /// 标记一个类是否对应用服务器的客户端可见。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ServiceVisibleAttribute : Attribute
    {
        public ServiceVisibleAttribute(bool visible)
        {
            Visible = visible;
        }

        public bool Visible { get; }
    }
}
