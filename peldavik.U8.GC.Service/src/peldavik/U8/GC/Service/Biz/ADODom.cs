/*
 * Edits an XML recordset whose s:Schema lists the columns and whose rs:data holds z:row rows. The
 * constructor parses the text and resolves the s, dt, rs and z prefixes. SetData and SetDataIfNull
 * find or add a column, then write its value on one row or on every row. ToString returns the
 * edited tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace peldavik.U8.GC.Service.Biz
{
    internal class ADODom
    {
        private XNamespace ns_def;
        private XNamespace ns_s;
        private XNamespace ns_dt;
        private XNamespace ns_rs;
        private XNamespace ns_z;
        /// <summary>
        /// Elements() is a deferred query, so each enumeration re-reads the schema and also sees
        /// columns added later by SetData.
        /// </summary>
        private IEnumerable<XElement> cols;
        /// <summary>
        /// Starts as the parsed column count and is pre-incremented for each added column to give
        /// its rs:number, e.g. 5 columns makes the new one number 6.
        /// </summary>
        private int colsCount;
        private XElement xml = null;

        public ADODom(string domXml)
        {
            xml = XElement.Parse( domXml );
            ns_def = xml.GetDefaultNamespace();
            ns_s = xml.GetNamespaceOfPrefix("s");
            ns_dt = xml.GetNamespaceOfPrefix("dt");
            ns_rs = xml.GetNamespaceOfPrefix("rs");
            ns_z = xml.GetNamespaceOfPrefix("z");
            cols = xml.Element(ns_s + "Schema").Element(ns_s + "ElementType").Elements(ns_s + "AttributeType");
            colsCount = cols.Count();
        }

        public int GetRowCount()
        {
            var  rows = xml.Element(ns_rs + "data").Elements(ns_z + "row");
            return rows.Count();
        }

        public void SetData<T>(string field, T value, int rowindx = 0 ,bool Override=true)
        {
            // The name match ignores case, and SingleOrDefault throws if two columns differ only
            // by case.
            var fld = cols.SingleOrDefault(col => string.Equals(col.Attribute(ns_def + "name").Value, field, System.StringComparison.OrdinalIgnoreCase));
            if (fld == null)
            {
                // With Override false an unknown column is neither created nor written.
                if (!Override)
                    return;

                //注入列头
                fld = new XElement(ns_s + "AttributeType",
                    new XAttribute(ns_def + "name", field),
                    new XAttribute(ns_rs + "number", ++colsCount),
                    new XAttribute(ns_rs + "nullable", true),
                    new XElement(ns_s + "datatype", new XAttribute(ns_dt + "type", GetTypeString(typeof(T))), new XAttribute(ns_dt + "maxLength", GetTypeLength(typeof(T))))
                    );
                // The ElementType must contain an s:extends child, because the new column is
                // placed just before it.
                xml.Element(ns_s + "Schema").Element(ns_s + "ElementType").Element(ns_s + "extends").AddBeforeSelf(fld);
            }

            // An index of -1 writes every z:row; any other index picks a single row, and an
            // out-of-range index writes nothing.
            if (rowindx == -1)
            {
                //注入全部行
                var rows = xml.Element(ns_rs + "data").Elements(ns_z + "row");
                foreach (var row in rows)
                {
                    // Without Override, only rows whose attribute is missing or empty receive the
                    // value.
                    if (Override || string.IsNullOrEmpty(this.GetRowValue(fld, row)))
                        SetRowValue(value, fld, row);                
                }  
            }
            else
            {
                //注入特定行
                var row = xml.Element(ns_rs + "data").Elements(ns_z + "row").ElementAtOrDefault(rowindx);
                if (row == null)
                    return;

                if (Override || string.IsNullOrEmpty(this.GetRowValue(fld, row)))
                    this.SetRowValue(value, fld, row);
            }
        }

        public void SetDataIfNull<T>(string field, T value, int rowindex = 0)
        {
            SetData<T>(field, value, rowindex, false);
        }

        private void SetRowValue<T>(T value, XElement fld, XElement row)
        {
            // A row stores each column value as an attribute named after the column, in the
            // default namespace.
            var attr = row.Attribute(ns_def + fld.Attribute(ns_def + "name").Value);
            if (attr == null)
            {
                // A new attribute takes the value through XAttribute's own conversion, while an
                // existing one is overwritten with string.Format text.
                attr = new XAttribute(ns_def + fld.Attribute(ns_def + "name").Value, value);
                row.Add(attr);
            }
            else
                attr.Value = string.Format("{0}", value);
        }

        private string GetRowValue(XElement fld, XElement row)
        {
            var attr = row.Attribute(ns_def + fld.Attribute(ns_def + "name").Value);
            if (attr == null)
                return null;
            return attr.Value;
        }

        /// <summary>
        /// Removing rs:hidden changes the document itself, so the flags stay gone for later calls
        /// too.
        /// </summary>
        public override string ToString()
        {
            var cols = xml.Element(ns_s + "Schema").Element(ns_s + "ElementType").Elements(ns_s + "AttributeType");
            foreach (var col in cols)
            {
                var hiddenAttr = col.Attribute(ns_rs + "hidden");
                if (hiddenAttr is System.Xml.Linq.XAttribute)
                    hiddenAttr.Remove();
            }

            return xml.ToString();
        }


        /// <summary>
        /// Only int maps to "int"; every other type, long included, is declared "string".
        /// </summary>
        public static string GetTypeString(System.Type t)
        {
            if (t == typeof(string))
                return "string";
            else if (t == typeof(int))
                return "int";
            return "string";
        }

        /// <summary>
        /// Gives a maxLength of 400 for string, 4 for int, 8 for long and 400 for anything else.
        /// </summary>
        public static int GetTypeLength(System.Type t)
        {
            if (t == typeof(string))
                return 400;
            else if (t == typeof(int))
                return 4;
            else if (t == typeof(long))
                return 8;
            return 400;
        }

    }
}
