/*
 * Replacement for the vision library's managed classes (FVIL, FVIL.Data, FVIL.DM, FVIL.GDI):
 * images, geometry, overlays and figures, timing and the result of a matrix-code detection.
 * Only the members that the node and its start program use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using fvalgcli;

namespace FVIL
{
    public enum ImageType { BIN, UC8, US16, F64 }
    public enum ScalingMode { Both, Horizontal, Vertical }

    public class CFviException : Exception
    {
        public CFviException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class CFviDescription : Attribute
    {
        public string Key { get; private set; }
        public CFviDescription(string key) { Key = key; }
    }

    /// <summary>Measures real elapsed time; Stop returns the milliseconds since Start.</summary>
    public class CFviTimeCounter
    {
        private readonly Stopwatch watch = new Stopwatch();
        public void Start() { watch.Restart(); }
        public double Stop()
        {
            watch.Stop();
            return watch.Elapsed.TotalMilliseconds;
        }
    }

    [Serializable]
    public class CFviPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public CFviPoint() { }
        public CFviPoint(double x, double y) { X = x; Y = y; }
    }

    [Serializable]
    public class CFviPolyline : List<CFviPoint>
    {
        public bool Close { get; set; }
    }
}

namespace FVIL.Data
{
    /// <summary>
    /// An image of Width x Height pixels with Channel planes of ImageType elements. Window is the
    /// part that processing uses; it starts as the whole image.
    /// </summary>
    [Serializable]
    public class CFviImage
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public ImageType ImageType { get; private set; }
        public int Channel { get; private set; }
        public byte[] Pixels { get; private set; }
        public Rectangle Window { get; set; }

        /// <summary>Bytes that one pixel takes in Pixels.</summary>
        internal int ElementBytes { get { return Pixels.Length / Math.Max(1, Width * Height); } }

        public CFviImage() : this(0, 0, ImageType.UC8, 1) { }

        public CFviImage(int width, int height, ImageType type, int channel)
        {
            Width = width;
            Height = height;
            ImageType = type;
            Channel = channel;
            int elementSize = type == ImageType.US16 ? 2 : type == ImageType.F64 ? 8 : 1;
            Pixels = new byte[width * height * channel * elementSize];
            Window = new Rectangle(0, 0, width, height);
        }

        /// <summary>Makes a one-channel UC8 image of the bitmap's brightness.</summary>
        public CFviImage(Bitmap bitmap) : this(bitmap.Width, bitmap.Height, ImageType.UC8, 1)
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    Pixels[y * Width + x] = (byte)((c.R * 299 + c.G * 587 + c.B * 114) / 1000);
                }
        }

        /// <summary>A handle to a copy of the windowed part, clipped to the image.</summary>
        public FHANDLE GetFIEChild()
        {
            Rectangle part = Rectangle.Intersect(Window, new Rectangle(0, 0, Width, Height));
            var child = new CFviImage(part.Width, part.Height, ImageType, Channel);
            int elementBytes = ElementBytes;
            int rowBytes = part.Width * elementBytes;
            for (int y = 0; y < part.Height; y++)
                Array.Copy(Pixels, ((part.Y + y) * Width + part.X) * elementBytes, child.Pixels, y * rowBytes, rowBytes);
            return new FHANDLE(child);
        }
    }
}

namespace FVIL.DM
{
    public static class CFviDM
    {
        /// <summary>0 when the image has pixels to search, otherwise an error code.</summary>
        public static int CheckValidity(FVIL.Data.CFviImage image)
        {
            return image.Pixels.Length == 0 ? (int)f_err.F_ERR_INVALID_IMAGE : 0;
        }
    }

    public class CFviDMData
    {
        public CFviPoint Center { get; set; } = new CFviPoint();
        public Size Size { get; set; }
        public double CellWidth { get; set; }
        public double CellHeight { get; set; }
        public string Text { get; set; }

        public void CopyFrom(CFviDMData src)
        {
            Center = new CFviPoint(src.Center.X, src.Center.Y);
            Size = src.Size;
            CellWidth = src.CellWidth;
            CellHeight = src.CellHeight;
            Text = src.Text;
        }
    }

    /// <summary>
    /// The codes that a detector handle found, decoded or not, in the order of its indexes.
    /// Disposing the result disposes the handle.
    /// </summary>
    public class CFviDMResult : IDisposable
    {
        private FHANDLE handle;

        public CFviDMResult(FHANDLE hdm, bool copy)
        {
            handle = hdm;
        }

        public int Count { get { return DMObject.Of(handle).Codes.Count; } }

        public CFviDMData this[int index]
        {
            get
            {
                DMCode code = DMObject.Of(handle).Codes[index];
                return new CFviDMData
                {
                    Center = new CFviPoint(code.CenterX, code.CenterY),
                    Size = new Size(code.Columns, code.Rows),
                    CellWidth = code.CellWidth,
                    CellHeight = code.CellHeight,
                    Text = code.Text,
                };
            }
        }

        public void Dispose() { handle.Dispose(); }
    }
}
