// 替身：System.Windows.Forms.DataVisualization.Charting 中 002 用到的图表元素
// （ChartArea、Series、DataPoint、Legend 及其集合、枚举）；Mono 自带的程序集只是空壳。
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Only Doughnut exists here, while the library's SeriesChartType also has Pie, Column, Line,
    /// Bar and many other chart types.
    /// </summary>
    public enum SeriesChartType { Doughnut }

    /// <summary>
    /// Only None and BrightPastel exist here, while the library's ChartColorPalette has further
    /// palettes such as Pastel and Excel.
    /// </summary>
    public enum ChartColorPalette { None, BrightPastel }

    /// <summary>按名称取元素的集合。</summary>
    public class NamedCollection<T> : Collection<T> where T : NamedElement
    {
        public T this[string name]
        {
            get
            {
                foreach (T item in this)
                    if (item.Name == name) return item;
                throw new ArgumentException("找不到名为 " + name + " 的元素");
            }
        }
    }

    public abstract class NamedElement
    {
        public string Name { get; set; }
    }

    public class Axis
    {
        public bool IsMarginVisible { get; set; } = true;
    }

    public class ChartArea3DStyle
    {
        public bool Enable3D { get; set; }
    }

    public class ChartArea : NamedElement
    {
        public ChartArea(string name) { Name = name; }
        public Axis AxisX { get; } = new Axis();
        public ChartArea3DStyle Area3DStyle { get; } = new ChartArea3DStyle();
    }

    public class Legend : NamedElement
    {
        public Legend(string name) { Name = name; }
    }

    public class DataPoint
    {
        public double[] YValues { get; set; }
        public string Label { get; set; } = string.Empty;
        public string LegendText { get; set; } = string.Empty;
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        /// <summary>加一个点，Y 值可以是数字或数字的文本；返回点的下标。</summary>
        public int AddY(params object[] yValue)
        {
            double[] values = new double[yValue.Length];
            for (int i = 0; i < yValue.Length; i++)
                values[i] = Convert.ToDouble(yValue[i], CultureInfo.CurrentCulture);
            Add(new DataPoint { YValues = values });
            return Count - 1;
        }
    }

    public class Series : NamedElement
    {
        private readonly Dictionary<string, string> customProperties = new Dictionary<string, string>();

        public Series(string name) { Name = name; }
        public SeriesChartType ChartType { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();

        /// <summary>自定义属性（PieLabelStyle、PieLineColor 等）。</summary>
        public string this[string name]
        {
            get { string v; return customProperties.TryGetValue(name, out v) ? v : null; }
            set { customProperties[name] = value; }
        }
    }

    public class SeriesCollection : NamedCollection<Series>
    {
        public Series Add(string name)
        {
            Series s = new Series(name);
            Add(s);
            return s;
        }
    }
}
