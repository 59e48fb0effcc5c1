// 替身：表单运行时（UAP Runtime）的插件基类、特性与事件参数。
// 只含 011 GcRegister 调用到的成员；由 VoucherProxy（RuntimeModel.cs）按运行时的顺序调用。
using System;
using System.Data;
using UFIDA.U8.UAP.UI.Runtime.Model;

namespace UFIDA.U8.UAP.UI.Runtime.Common
{
    /// <summary>标记插件实现了哪个事件（运行时替身对每个事件都调用虚方法，基类的默认实现什么也不做）</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class IsImplementAttribute : Attribute
    {
        public IsImplementAttribute(bool isImplement) { }
    }

    /// <summary>单据插件基类：运行时在按钮、编辑、参照、增行、加载时回调</summary>
    public abstract class ReceiptPluginBase
    {
        public virtual IButtonEventHandler GetButtonEventHandler(VoucherButtonArgs ButtonArgs, VoucherProxy voucherObject) { return null; }
        /// <summary>返回 false 表示插件已处理参照，运行时不再打开本列参照</summary>
        public virtual bool ReferOpening(ReferOpenEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject) { return true; }
        /// <summary>返回 false 或抛出异常即拒绝新值</summary>
        public virtual bool CellChanging(CellChangeEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject) { return true; }
        public virtual void CellChanged(CellChangeEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject) { }
        public virtual void ReceiptLoaded(VoucherProxy ReceiptObject) { }
        public virtual void StateChanged(VoucherStateChangeEventArgs para, VoucherProxy voucherObject) { }
        /// <summary>返回 false 表示该单元格不可编辑</summary>
        public virtual bool CellEditing(CellSelectEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject) { return true; }
        public virtual void RowAdded(RowChangeEventArgs para, BusinessProxy businessObject, VoucherProxy voucherObject) { }
    }

    public class VoucherButtonArgs
    {
        public string ButtonKey { get; set; }
    }

    public class ReferOpenEventArgs
    {
        public string RowKey { get; set; }
        public DataColumn Column { get; set; }
    }

    public class CellChangeEventArgs
    {
        public string RowKey { get; set; }
        public string ColumnName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }

    public class CellSelectEventArgs
    {
        public string RowKey { get; set; }
        public string ColumnName { get; set; }
    }

    public class RowChangeEventArgs
    {
        public string RowKey { get; set; }
    }

    public class VoucherStateChangeEventArgs
    {
        public VoucherStateEnum OldState { get; set; }
        public VoucherStateEnum NewState { get; set; }
    }
}
