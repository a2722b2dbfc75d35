/*
 * Replacement for the vision library's low-level matrix-code API (fvalgcli): handles, native
 * result pointers and the fnFIE_dm_* calls. fnFIE_dm_execute really searches the image, handing
 * the finding, sampling and decoding of each code on to the ZXing.Net package.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FVIL.Data;
using ZXing;
using ZXing.Common;
using ZXing.Datamatrix.Internal;

namespace fvalgcli
{
    public enum f_err { F_ERR_NONE = 0, F_ERR_INVALID_PARAM = 1, F_ERR_INVALID_OBJECT = 2, F_ERR_INVALID_IMAGE = 3 }
    public enum f_dm_color_type { F_DM_DARK_ON_LIGHT = 0, F_DM_LIGHT_ON_DARK = 1 }
    public enum f_dm_symbol_type { F_DM_SYMBOL_SQUARE = 0, F_DM_SYMBOL_RECTANGLE = 1, F_DM_SYMBOL_ALL = 2 }

    public class FvException : Exception
    {
        public f_err ErrorCode { get; private set; }
        public FvException(f_err code, string message) : base(message) { ErrorCode = code; }
    }

    /// <summary>
    /// A handle to a library object. Each handle owns a native block whose address is its value;
    /// the native fnDM_set_process_info writes the save flag and folder there.
    /// </summary>
    public struct FHANDLE : IDisposable
    {
        internal const int ProcessInfoSize = 4 + 1024;
        private static readonly Dictionary<IntPtr, object> targets = new Dictionary<IntPtr, object>();
        public static readonly FHANDLE Zero = new FHANDLE();
        private readonly IntPtr ptr;

        internal FHANDLE(object target)
        {
            ptr = Marshal.AllocHGlobal(ProcessInfoSize);
            Marshal.Copy(new byte[ProcessInfoSize], 0, ptr, ProcessInfoSize);
            lock (targets) targets[ptr] = target;
        }

        internal object Target
        {
            get { lock (targets) return targets.TryGetValue(ptr, out object target) ? target : null; }
        }

        public void Dispose()
        {
            object target = Target;
            if (target == null) return;
            lock (targets) targets.Remove(ptr);
            (target as IDisposable)?.Dispose();
            Marshal.FreeHGlobal(ptr);
        }

        public static explicit operator IntPtr(FHANDLE handle) { return handle.ptr; }
        public static bool operator ==(FHANDLE a, FHANDLE b) { return a.ptr == b.ptr; }
        public static bool operator !=(FHANDLE a, FHANDLE b) { return a.ptr != b.ptr; }
        public override bool Equals(object obj) { return obj is FHANDLE other && other.ptr == ptr; }
        public override int GetHashCode() { return ptr.GetHashCode(); }
    }

    /// <summary>Pointer to native 32-bit integers.</summary>
    public struct INT_PTR
    {
        public static readonly INT_PTR Zero = new INT_PTR();
        private readonly IntPtr ptr;
        internal INT_PTR(IntPtr ptr) { this.ptr = ptr; }
        public int this[int index] { get { return Marshal.ReadInt32(ptr, index * 4); } }
    }

    /// <summary>Pointer to a native row-major matrix of doubles.</summary>
    public struct FMATRIX_PTR
    {
        public static readonly FMATRIX_PTR Zero = new FMATRIX_PTR();
        private readonly IntPtr ptr;
        private readonly int columns;
        internal FMATRIX_PTR(IntPtr ptr, int columns) { this.ptr = ptr; this.columns = columns; }
        public double this[int row, int column]
        {
            get { return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(ptr, (row * columns + column) * 8)); }
        }
    }

    /// <summary>Pointer to native bytes.</summary>
    public struct UCHAR_PTR
    {
        public static readonly UCHAR_PTR Zero = new UCHAR_PTR();
        private readonly IntPtr ptr;
        internal UCHAR_PTR(IntPtr ptr) { this.ptr = ptr; }
        public static explicit operator IntPtr(UCHAR_PTR p) { return p.ptr; }
    }

    /// <summary>One code that detection found; Text is null when it could not be read.</summary>
    internal class DMCode
    {
        public double CenterX, CenterY, CellWidth, CellHeight;
        public int Columns, Rows;
        public double[] CornerX, CornerY;
        public string Text;
    }

    /// <summary>The detector object behind a handle: its settings, last results and the native
    /// memory it has handed out, which is freed with it.</summary>
    internal class DMObject : IDisposable
    {
        public int SizeMin = 10, SizeMax = 144, MinVar = 1000, SlantAllowance = 10;
        public double CellWidthMin = 3, CellWidthMax = 48, Timeout;
        public f_dm_color_type Color;
        public f_dm_symbol_type SymbolType;
        public List<DMCode> Codes = new List<DMCode>();
        public List<IntPtr> Memory = new List<IntPtr>();

        public static DMObject Of(FHANDLE handle) { return handle.Target as DMObject; }

        public IntPtr Allocate(int bytes)
        {
            IntPtr p = Marshal.AllocHGlobal(Math.Max(1, bytes));
            Memory.Add(p);
            return p;
        }

        public void Dispose()
        {
            foreach (IntPtr p in Memory) Marshal.FreeHGlobal(p);
            Memory.Clear();
        }
    }

    public static class api
    {
        private const int Ok = (int)f_err.F_ERR_NONE;
        private const int BadHandle = (int)f_err.F_ERR_INVALID_OBJECT;
        private const int BadParam = (int)f_err.F_ERR_INVALID_PARAM;

        public static int fnFIE_dm_alloc_obj(ref FHANDLE hdm)
        {
            hdm = new FHANDLE(new DMObject());
            return Ok;
        }

        public static int fnFIE_dm_set_size_minmax(FHANDLE hdm, int min, int max)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            dm.SizeMin = min;
            dm.SizeMax = max;
            return Ok;
        }

        public static int fnFIE_dm_get_size_minmax(FHANDLE hdm, ref int min, ref int max)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            min = dm.SizeMin;
            max = dm.SizeMax;
            return Ok;
        }

        public static int fnFIE_dm_set_cellwidth_minmax(FHANDLE hdm, double min, double max)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            dm.CellWidthMin = min;
            dm.CellWidthMax = max;
            return Ok;
        }

        public static int fnFIE_dm_get_cellwidth_minmax(FHANDLE hdm, ref double min, ref double max)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            min = dm.CellWidthMin;
            max = dm.CellWidthMax;
            return Ok;
        }

        public static int fnFIE_dm_set_minvar(FHANDLE hdm, int minvar)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            dm.MinVar = minvar;
            return Ok;
        }

        public static int fnFIE_dm_get_minvar(FHANDLE hdm, ref int minvar)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            minvar = dm.MinVar;
            return Ok;
        }

        public static int fnFIE_dm_set_slant_allowance(FHANDLE hdm, int degrees)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            dm.SlantAllowance = degrees;
            return Ok;
        }

        public static int fnFIE_dm_get_slant_allowance(FHANDLE hdm, ref int degrees)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            degrees = dm.SlantAllowance;
            return Ok;
        }

        public static int fnFIE_dm_set_timeout(FHANDLE hdm, double milliseconds)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            dm.Timeout = milliseconds;
            return Ok;
        }

        public static int fnFIE_dm_get_timeout(FHANDLE hdm, ref double milliseconds)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            milliseconds = dm.Timeout;
            return Ok;
        }

        public static int fnFIE_dm_set_color(FHANDLE hdm, f_dm_color_type color)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            dm.Color = color;
            return Ok;
        }

        public static int fnFIE_dm_get_color(FHANDLE hdm, ref f_dm_color_type color)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            color = dm.Color;
            return Ok;
        }

        public static int fnFIE_dm_set_symbol_type(FHANDLE hdm, f_dm_symbol_type type)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            dm.SymbolType = type;
            return Ok;
        }

        public static int fnFIE_dm_get_symbol_type(FHANDLE hdm, ref f_dm_symbol_type type)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            type = dm.SymbolType;
            return Ok;
        }

        /// <summary>
        /// Finds every code in the image that the handle's settings admit. Each found code is
        /// blanked out of the search copy so that the next pass finds another.
        /// </summary>
        public static int fnFIE_dm_execute(FHANDLE hdm, FHANDLE image)
        {
            var dm = DMObject.Of(hdm);
            var img = image.Target as CFviImage;
            if (dm == null || img == null) return BadHandle;
            dm.Codes.Clear();
            int w = img.Width, h = img.Height;
            var gray = new byte[w * h];
            for (int i = 0; i < gray.Length; i++)
            {
                int v = img.ImageType == FVIL.ImageType.BIN ? (img.Pixels[i] != 0 ? 255 : 0) : img.Pixels[i];
                gray[i] = (byte)(dm.Color == f_dm_color_type.F_DM_LIGHT_ON_DARK ? 255 - v : v);
            }
            int save = Marshal.ReadInt32((IntPtr)hdm);
            BitMatrix dark = new HybridBinarizer(new RGBLuminanceSource(gray, w, h, RGBLuminanceSource.BitmapFormat.Gray8)).BlackMatrix;
            if (save == 1)
            {
                string folder = Marshal.PtrToStringAnsi((IntPtr)hdm + 4);
                SaveImage(folder + "n1.bmp", w, h, (x, y) => gray[y * w + x]);
                SaveImage(folder + "n2.bmp", w, h, (x, y) => dark[x, y] ? (byte)0 : (byte)255);
            }
            foreach (Rectangle part in Candidates(dark, Math.Max(2, (int)dm.CellWidthMin)))
                Search(dm, img, gray, part);
            return Ok;
        }

        /// <summary>
        /// The parts of the image where dark pixels gather: blocks of the given size that hold a
        /// dark pixel are joined across gaps of up to two blocks, and each group's bounds, widened
        /// by four blocks, is a part; parts that overlap are merged.
        /// </summary>
        private static List<Rectangle> Candidates(BitMatrix dark, int block)
        {
            int gw = (dark.Width + block - 1) / block, gh = (dark.Height + block - 1) / block;
            var filled = new bool[gw, gh];
            for (int y = 0; y < dark.Height; y++)
                for (int x = 0; x < dark.Width; x++)
                    if (dark[x, y]) filled[x / block, y / block] = true;
            var parts = new List<Rectangle>();
            var seen = new bool[gw, gh];
            for (int by = 0; by < gh; by++)
                for (int bx = 0; bx < gw; bx++)
                {
                    if (!filled[bx, by] || seen[bx, by]) continue;
                    var group = Rectangle.FromLTRB(bx, by, bx + 1, by + 1);
                    var queue = new Queue<Point>();
                    queue.Enqueue(new Point(bx, by));
                    seen[bx, by] = true;
                    while (queue.Count > 0)
                    {
                        Point q = queue.Dequeue();
                        group = Rectangle.Union(group, new Rectangle(q.X, q.Y, 1, 1));
                        for (int ny = Math.Max(0, q.Y - 3); ny <= Math.Min(gh - 1, q.Y + 3); ny++)
                            for (int nx = Math.Max(0, q.X - 3); nx <= Math.Min(gw - 1, q.X + 3); nx++)
                                if (filled[nx, ny] && !seen[nx, ny])
                                {
                                    seen[nx, ny] = true;
                                    queue.Enqueue(new Point(nx, ny));
                                }
                    }
                    group.Inflate(4, 4);
                    parts.Add(Rectangle.Intersect(new Rectangle(group.X * block, group.Y * block, group.Width * block, group.Height * block),
                        new Rectangle(0, 0, dark.Width, dark.Height)));
                }
            for (int i = 0; i < parts.Count; i++)
                for (int j = i + 1; j < parts.Count; j++)
                    if (parts[i].IntersectsWith(parts[j]))
                    {
                        parts[i] = Rectangle.Union(parts[i], parts[j]);
                        parts.RemoveAt(j);
                        j = i;
                    }
            return parts;
        }

        /// <summary>
        /// Finds the codes in one part: each code found is blanked out of the search copy, so that
        /// the next pass finds another. A code that reaches the edge of the part is left.
        /// </summary>
        private static void Search(DMObject dm, CFviImage img, byte[] gray, Rectangle part)
        {
            for (int pass = 0; pass < 64 && part.Width >= 16 && part.Height >= 16; pass++)
            {
                var crop = new byte[part.Width * part.Height];
                for (int y = 0; y < part.Height; y++)
                    Array.Copy(gray, (part.Y + y) * img.Width + part.X, crop, y * part.Width, part.Width);
                BitMatrix bits = new HybridBinarizer(new RGBLuminanceSource(crop, part.Width, part.Height, RGBLuminanceSource.BitmapFormat.Gray8)).BlackMatrix;
                DetectorResult found;
                try { found = new Detector(bits).detect(); }
                catch (Exception) { found = null; }
                if (found == null || !HasFinderPattern(found.Bits)) break;

                DMCode code = Measure(found, part.X, part.Y);
                Rectangle box = Bounds(code, part);
                if (box.Left <= part.Left || box.Top <= part.Top || box.Right >= part.Right || box.Bottom >= part.Bottom) break;
                for (int y = box.Top; y < box.Bottom; y++)
                    for (int x = box.Left; x < box.Right; x++)
                        gray[y * img.Width + x] = 255;
                if (Admits(dm, code, img, box))
                {
                    try { code.Text = new ZXing.Datamatrix.Internal.Decoder().decode(found.Bits)?.Text; }
                    catch (Exception) { code.Text = null; }
                    dm.Codes.Add(code);
                }
            }
        }

        /// <summary>
        /// True when the sampled cells show the solid left and bottom edges and the alternating top
        /// and right edges of a code, with at most a tenth of them wrong.
        /// </summary>
        private static bool HasFinderPattern(BitMatrix bits)
        {
            int w = bits.Width, h = bits.Height, wrong = 0;
            for (int x = 0; x < w; x++)
            {
                if (!bits[x, h - 1]) wrong++;
                if (bits[x, 0] != (x % 2 == 0)) wrong++;
            }
            for (int y = 0; y < h; y++)
            {
                if (!bits[0, y]) wrong++;
                if (bits[w - 1, y] != (y % 2 == 1)) wrong++;
            }
            return wrong * 10 <= 2 * (w + h);
        }

        private static DMCode Measure(DetectorResult found, int offsetX, int offsetY)
        {
            ResultPoint[] p = found.Points;
            var code = new DMCode { Columns = found.Bits.Width, Rows = found.Bits.Height };
            code.CornerX = new double[4];
            code.CornerY = new double[4];
            for (int i = 0; i < 4; i++)
            {
                code.CornerX[i] = p[i].X + offsetX;
                code.CornerY[i] = p[i].Y + offsetY;
                code.CenterX += code.CornerX[i] / 4;
                code.CenterY += code.CornerY[i] / 4;
            }
            // The points lie inside the corner cells: topLeft, bottomLeft, bottomRight, topRight.
            code.CellWidth = (Distance(p[0], p[3]) + Distance(p[1], p[2])) / 2 / Math.Max(1, code.Columns - 1);
            code.CellHeight = (Distance(p[0], p[1]) + Distance(p[3], p[2])) / 2 / Math.Max(1, code.Rows - 1);
            return code;
        }

        private static double Distance(ResultPoint a, ResultPoint b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>The code's bounding box, widened by a cell, within the part.</summary>
        private static Rectangle Bounds(DMCode code, Rectangle part)
        {
            double margin = Math.Max(code.CellWidth, code.CellHeight) + 1;
            var box = Rectangle.FromLTRB((int)(Min(code.CornerX) - margin), (int)(Min(code.CornerY) - margin),
                (int)(Max(code.CornerX) + margin + 1), (int)(Max(code.CornerY) + margin + 1));
            return Rectangle.Intersect(box, part);
        }

        private static double Min(double[] v) { return Math.Min(Math.Min(v[0], v[1]), Math.Min(v[2], v[3])); }
        private static double Max(double[] v) { return Math.Max(Math.Max(v[0], v[1]), Math.Max(v[2], v[3])); }

        /// <summary>Applies the symbol type, size range, cell width range and density variance.</summary>
        private static bool Admits(DMObject dm, DMCode code, CFviImage img, Rectangle box)
        {
            bool square = code.Columns == code.Rows;
            if (dm.SymbolType == f_dm_symbol_type.F_DM_SYMBOL_SQUARE && !square) return false;
            if (dm.SymbolType == f_dm_symbol_type.F_DM_SYMBOL_RECTANGLE && square) return false;
            if (Math.Min(code.Columns, code.Rows) < dm.SizeMin || Math.Max(code.Columns, code.Rows) > dm.SizeMax) return false;
            if (code.CellWidth < dm.CellWidthMin || code.CellWidth > dm.CellWidthMax) return false;
            if (code.CellHeight < dm.CellWidthMin || code.CellHeight > dm.CellWidthMax) return false;
            double sum = 0, sumSquares = 0;
            for (int y = box.Top; y < box.Bottom; y++)
                for (int x = box.Left; x < box.Right; x++)
                {
                    double v = img.Pixels[y * img.Width + x];
                    sum += v;
                    sumSquares += v * v;
                }
            double n = box.Width * box.Height, mean = sum / n;
            return sumSquares / n - mean * mean >= dm.MinVar;
        }

        private static void SaveImage(string path, int w, int h, Func<int, int, byte> value)
        {
            using (var bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            using (var stream = new FileStream(path, FileMode.Create))
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        byte v = value(x, y);
                        bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(v, v, v));
                    }
                bitmap.Save(stream, ImageFormat.Bmp);
            }
        }

        private static int FindCode(FHANDLE hdm, int index, out DMObject dm, out DMCode code)
        {
            dm = DMObject.Of(hdm);
            code = null;
            if (dm == null) return BadHandle;
            if (index < 0 || index >= dm.Codes.Count) return BadParam;
            code = dm.Codes[index];
            return Ok;
        }

        private static INT_PTR Indexes(DMObject dm, bool decoded)
        {
            var list = new List<int>();
            for (int i = 0; i < dm.Codes.Count; i++)
                if ((dm.Codes[i].Text != null) == decoded) list.Add(i);
            IntPtr p = dm.Allocate(list.Count * 4);
            Marshal.Copy(list.ToArray(), 0, p, list.Count);
            return new INT_PTR(p);
        }

        public static int fnFIE_dm_query_decoded(FHANDLE hdm, ref INT_PTR indexes, ref int count)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            indexes = Indexes(dm, true);
            count = dm.Codes.FindAll(c => c.Text != null).Count;
            return Ok;
        }

        public static int fnFIE_dm_query_undecoded(FHANDLE hdm, ref INT_PTR indexes, ref int count)
        {
            var dm = DMObject.Of(hdm);
            if (dm == null) return BadHandle;
            indexes = Indexes(dm, false);
            count = dm.Codes.FindAll(c => c.Text == null).Count;
            return Ok;
        }

        public static int fnFIE_dm_query_center(FHANDLE hdm, int index, ref double x, ref double y)
        {
            int ret = FindCode(hdm, index, out DMObject dm, out DMCode code);
            if (ret != Ok) return ret;
            x = code.CenterX;
            y = code.CenterY;
            return Ok;
        }

        public static int fnFIE_dm_query_size(FHANDLE hdm, int index, ref int columns, ref int rows)
        {
            int ret = FindCode(hdm, index, out DMObject dm, out DMCode code);
            if (ret != Ok) return ret;
            columns = code.Columns;
            rows = code.Rows;
            return Ok;
        }

        public static int fnFIE_dm_query_cellwidth(FHANDLE hdm, int index, ref double width, ref double height)
        {
            int ret = FindCode(hdm, index, out DMObject dm, out DMCode code);
            if (ret != Ok) return ret;
            width = code.CellWidth;
            height = code.CellHeight;
            return Ok;
        }

        /// <summary>The four corners as a 2 x 4 matrix: X in row 0, Y in row 1.</summary>
        public static int fnFIE_dm_query_corner(FHANDLE hdm, int index, ref FMATRIX_PTR corners)
        {
            int ret = FindCode(hdm, index, out DMObject dm, out DMCode code);
            if (ret != Ok) return ret;
            var values = new double[8];
            Array.Copy(code.CornerX, 0, values, 0, 4);
            Array.Copy(code.CornerY, 0, values, 4, 4);
            IntPtr p = dm.Allocate(values.Length * 8);
            Marshal.Copy(values, 0, p, values.Length);
            corners = new FMATRIX_PTR(p, 4);
            return Ok;
        }

        /// <summary>The decoded text as a zero-terminated ANSI string; an undecoded code has none.</summary>
        public static int fnFIE_dm_query_message(FHANDLE hdm, int index, ref UCHAR_PTR message, ref int length)
        {
            int ret = FindCode(hdm, index, out DMObject dm, out DMCode code);
            if (ret != Ok) return ret;
            if (code.Text == null) return BadParam;
            byte[] bytes = Encoding.Default.GetBytes(code.Text);
            IntPtr p = dm.Allocate(bytes.Length + 1);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            Marshal.WriteByte(p, bytes.Length, 0);
            message = new UCHAR_PTR(p);
            length = bytes.Length;
            return Ok;
        }
    }
}
