// 替身：System.Windows.Forms.DataVisualization.Charting.Chart（Mono 自带的只是空壳，ChartAreas.Add/Series.Add 会抛异常）。
// 只做 002 用到的：环形图（Doughnut）、点上的百分比标签、右侧图例，用 GDI+ 画出。
using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        private static readonly Color[] BrightPastel =
        {
            Color.FromArgb(65, 140, 240), Color.FromArgb(252, 180, 65), Color.FromArgb(224, 64, 10),
            Color.FromArgb(5, 100, 146), Color.FromArgb(191, 191, 191), Color.FromArgb(26, 59, 105),
            Color.FromArgb(255, 227, 130), Color.FromArgb(18, 156, 221), Color.FromArgb(202, 107, 75),
            Color.FromArgb(0, 92, 219), Color.FromArgb(243, 210, 136), Color.FromArgb(80, 99, 129)
        };

        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.White;
            Size = new Size(300, 300);
        }

        public NamedCollection<ChartArea> ChartAreas { get; } = new NamedCollection<ChartArea>();
        public SeriesCollection Series { get; } = new SeriesCollection();
        public NamedCollection<Legend> Legends { get; } = new NamedCollection<Legend>();
        public ChartColorPalette Palette { get; set; } = ChartColorPalette.BrightPastel;

        /// <summary>把 #PERCENT 与 #PERCENT{格式} 换成点在序列中所占的比例。</summary>
        public static string ReplaceKeywords(string text, double y, double total)
        {
            // Only #PERCENT and #PERCENT{format} are replaced here. The library's Chart also
            // expands keywords such as #VAL, #VALX, #AXISLABEL and #LEGENDTEXT, which this stub
            // leaves in the text as written.
            double percent = total == 0 ? 0 : y / total;
            return Regex.Replace(text ?? string.Empty, @"#PERCENT(\{([^}]*)\})?",
                m => percent.ToString(m.Groups[2].Success ? m.Groups[2].Value : "P", CultureInfo.CurrentCulture));
        }

        private Color PointColor(int i)
        {
            return Palette == ChartColorPalette.None ? Color.Gray : BrightPastel[i % BrightPastel.Length];
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle area = ClientRectangle;
            area.Inflate(-8, -8);
            foreach (Series s in Series)
            {
                double total = 0;
                foreach (DataPoint p in s.Points) total += Math.Abs(p.YValues[0]);
                if (Legends.Count > 0) area.Width -= DrawLegend(g, s, total, area);
                // Only Doughnut series are painted. ChartArea settings such as
                // Area3DStyle.Enable3D and AxisX.IsMarginVisible are stored but never read, so the
                // stub always draws flat, whereas the library draws the area in 3D when Enable3D
                // is true.
                if (s.ChartType == SeriesChartType.Doughnut) DrawDoughnut(g, s, total, area);
            }
        }

        /// <summary>图例画在右侧，返回它占去的宽度。</summary>
        private int DrawLegend(Graphics g, Series s, double total, Rectangle area)
        {
            int width = 0, lineHeight = Font.Height + 6;
            string[] texts = new string[s.Points.Count];
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i] = ReplaceKeywords(s.Points[i].LegendText, s.Points[i].YValues[0], total);
                width = Math.Max(width, (int)g.MeasureString(texts[i], Font).Width + lineHeight + 4);
            }
            width = Math.Min(width, area.Width / 2);
            int x = area.Right - width, y = area.Top + (area.Height - lineHeight * texts.Length) / 2;
            using (Brush text = new SolidBrush(ForeColor))
                for (int i = 0; i < texts.Length; i++, y += lineHeight)
                {
                    using (Brush b = new SolidBrush(PointColor(i)))
                        g.FillRectangle(b, x, y + 3, lineHeight - 6, lineHeight - 6);
                    g.DrawString(texts[i], Font, text, new RectangleF(x + lineHeight, y + 2, width - lineHeight, lineHeight));
                }
            return width + 8;
        }

        private void DrawDoughnut(Graphics g, Series s, double total, Rectangle area)
        {
            int size = Math.Min(area.Width, area.Height);
            if (size <= 20) return;
            if (s["PieLabelStyle"] == "Outside") size -= 2 * (Font.Height + 16);
            Rectangle pie = new Rectangle(area.Left + (area.Width - size) / 2, area.Top + (area.Height - size) / 2, size, size);
            float start = -90;
            var labels = new System.Collections.Generic.List<Tuple<string, float>>();
            for (int i = 0; i < s.Points.Count; i++)
            {
                double y = Math.Abs(s.Points[i].YValues[0]);
                float sweep = total == 0 ? 0 : (float)(360 * y / total);
                using (Brush b = new SolidBrush(PointColor(i)))
                    if (sweep > 0) g.FillPie(b, pie, start, sweep);
                labels.Add(Tuple.Create(ReplaceKeywords(s.Points[i].Label, y, total), start + sweep / 2));
                start += sweep;
            }
            int hole = size * 6 / 10;
            using (Brush b = new SolidBrush(BackColor))
                g.FillEllipse(b, pie.Left + (size - hole) / 2, pie.Top + (size - hole) / 2, hole, hole);
            if (s["PieLabelStyle"] == "Disabled") return;
            bool outside = s["PieLabelStyle"] == "Outside";
            float cx = pie.Left + size / 2f, cy = pie.Top + size / 2f;
            float r = outside ? size / 2f + 14 : (size + hole) / 4f;
            Color lineColor = Color.FromName(s["PieLineColor"] ?? "Black");
            using (Brush text = new SolidBrush(ForeColor))
            using (Pen line = new Pen(lineColor))
                foreach (var label in labels)
                {
                    if (label.Item1.Length == 0) continue;
                    double a = label.Item2 * Math.PI / 180;
                    float lx = cx + (float)(r * Math.Cos(a)), ly = cy + (float)(r * Math.Sin(a));
                    if (outside)
                        g.DrawLine(line, cx + (float)(size / 2f * Math.Cos(a)), cy + (float)(size / 2f * Math.Sin(a)), lx, ly);
                    SizeF m = g.MeasureString(label.Item1, Font);
                    g.DrawString(label.Item1, Font, text, lx - m.Width / 2, ly - m.Height / 2);
                }
        }
    }
}
