namespace peldavik.U8.GC.Entity
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;

    /// <summary>
    /// 单据字段
    /// </summary>
    public class Field
    {
        /// <summary>
        /// Field name in the voucher table.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Display caption of the field.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Field data type as text.
        /// </summary>
        public string Type { get; set; }
    }

    /// <summary>
    /// 单据字段映射
    /// </summary>
    public class FieldMapping
    {
        /// <summary>
        /// 源单字段
        /// </summary>
        public Field Source { get; set; }

        /// <summary>
        /// 目标单据字段
        /// </summary>
        public Field Target { get; set; }

        /// <summary>
        /// 表达式或者规则
        /// </summary>
        public MappingRule Rule { get; set; }
    }

    /// <summary>
    /// 单据字段映射方案
    /// </summary>
    public class Mapping
    {
        /// <summary>
        /// 单据表头字段映射集合
        /// </summary>
        public ICollection<FieldMapping> HeadItems { get; set; }

        /// <summary>
        /// 单据表体字段映射集合
        /// </summary>
        public ICollection<FieldMapping> BodyItems { get; set; }
    }
}
