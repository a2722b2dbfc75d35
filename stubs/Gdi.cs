/*
 * Replacement for the vision library's drawing classes (FVIL.GDI): overlays that hold figures,
 * and the point, polyline and string figures with their pens, brushes and fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace FVIL.GDI
{
    public enum BkMode { Transparent, Opaque }

    [Serializable]
    public class CFviGdiPen
    {
        public Color Color { get; set; } = Color.White;
        public int Width { get; set; } = 1;
    }

    [Serializable]
    public class CFviGdiBrush
    {
        public Color Color { get; set; } = Color.White;
    }

    [Serializable]
    public class CFviGdiFont
    {
        public int Height { get; set; } = 12;
    }

    [Serializable]
    public abstract class CFviGdiFigure
    {
        public CFviGdiPen Pen { get; set; } = new CFviGdiPen();
        public CFviGdiBrush Brush { get; set; } = new CFviGdiBrush();
    }

    [Serializable]
    public class CFviGdiPoint : CFviGdiFigure
    {
        public CFviPoint Position { get; set; }
        public CFviGdiPoint(double x, double y) { Position = new CFviPoint(x, y); }
    }

    [Serializable]
    public class CFviGdiPolyline : CFviGdiFigure
    {
        public CFviPolyline Polyline { get; set; }
        public CFviGdiPolyline(CFviPolyline polyline) { Polyline = polyline; }
    }

    [Serializable]
    public class CFviGdiString : CFviGdiFigure
    {
        public string Text { get; set; }
        public CFviPoint Position { get; set; } = new CFviPoint();
        public CFviGdiFont Font { get; set; } = new CFviGdiFont();
        public Color Color { get; set; } = Color.White;
        public Color BkColor { get; set; } = Color.Black;
        public BkMode BkMode { get; set; }
        public bool Scaling { get; set; } = true;
        public CFviGdiString() : this("") { }
        public CFviGdiString(string text) { Text = text; }
    }

    /// <summary>A layer of figures over an image view.</summary>
    [Serializable]
    public class CFviOverlay
    {
        public List<CFviGdiFigure> Figures { get; private set; } = new List<CFviGdiFigure>();
        public bool Enable { get; set; }
        public bool Scaling { get; set; }
    }

    [Serializable]
    public class CFviDrawFigure : CFviOverlay
    {
        public bool Clip { get; set; }
        public ScalingMode ScalingMode { get; set; }

        public CFviDrawFigure(bool scaling, bool enable, bool clip, ScalingMode mode)
        {
            Scaling = scaling;
            Enable = enable;
            Clip = clip;
            ScalingMode = mode;
        }
    }
}
