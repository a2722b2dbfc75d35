/*
 * Replacement for the vision library's image view control (FVIL.Forms): a Windows Forms control
 * that shows the picture the host gives it, fitted to the control, and over it the figures of each
 * enabled overlay in order. Figures of a scaling overlay follow the picture's zoom; the others stay
 * in screen pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FVIL.Data;
using FVIL.GDI;

namespace FVIL.Forms
{
    public class CFviDisplay
    {
        public List<CFviOverlay> Overlays { get; private set; } = new List<CFviOverlay>();
    }

    public class CFviImageView : UserControl
    {
        private Bitmap picture;

        public CFviDisplay Display { get; private set; } = new CFviDisplay();

        public CFviImageView()
        {
            DoubleBuffered = true;
            BackColor = Color.DimGray;
        }

        /// <summary>The picture shown; a one-channel image is shown in gray.</summary>
        public CFviImage Image
        {
            set
            {
                picture = new Bitmap(value.Width, value.Height);
                int elementBytes = value.ElementBytes;
                for (int y = 0; y < value.Height; y++)
                    for (int x = 0; x < value.Width; x++)
                    {
                        int v = value.Pixels[(y * value.Width + x) * elementBytes];
                        if (value.ImageType == ImageType.BIN) v = v != 0 ? 255 : 0;
                        picture.SetPixel(x, y, Color.FromArgb(v, v, v));
                    }
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (picture == null) return;
            float zoom = Math.Min((float)ClientSize.Width / picture.Width, (float)ClientSize.Height / picture.Height);
            Graphics g = e.Graphics;
            g.DrawImage(picture, 0, 0, picture.Width * zoom, picture.Height * zoom);
            foreach (CFviOverlay overlay in Display.Overlays.Where(o => o.Enable))
            {
                float z = overlay.Scaling ? zoom : 1;
                foreach (CFviGdiFigure figure in overlay.Figures)
                {
                    using (var pen = new Pen(figure.Pen.Color, figure.Pen.Width * (overlay.Scaling ? Math.Max(1, zoom) : 1)))
                    using (var brush = new SolidBrush(figure.Brush.Color))
                    {
                        if (figure is CFviGdiPoint point)
                        {
                            var mark = new RectangleF((float)point.Position.X * z - 4, (float)point.Position.Y * z - 4, 8, 8);
                            g.FillRectangle(brush, mark);
                            g.DrawRectangle(pen, mark.X, mark.Y, mark.Width, mark.Height);
                        }
                        else if (figure is CFviGdiPolyline line && line.Polyline.Count > 1)
                        {
                            PointF[] points = line.Polyline.Select(p => new PointF((float)p.X * z, (float)p.Y * z)).ToArray();
                            if (line.Polyline.Close) g.DrawPolygon(pen, points);
                            else g.DrawLines(pen, points);
                        }
                        else if (figure is CFviGdiString text)
                        {
                            using (var font = new Font(Font.FontFamily, Math.Max(1, text.Font.Height * z), GraphicsUnit.Pixel))
                            using (var color = new SolidBrush(text.Color))
                            {
                                var at = new PointF((float)text.Position.X * z, (float)text.Position.Y * z);
                                if (text.BkMode == BkMode.Opaque)
                                    using (var back = new SolidBrush(text.BkColor))
                                        g.FillRectangle(back, new RectangleF(at, g.MeasureString(text.Text, font)));
                                g.DrawString(text.Text, font, color, at);
                            }
                        }
                    }
                }
            }
        }
    }
}
