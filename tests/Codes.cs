using System.Collections.Generic;
using System.Drawing;
using DMHelperPlugin;
using FVIL.Data;
using Xunit;
using ZXing;
using ZXing.Datamatrix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DMHelperPlugin.Tests
{
    /// <summary>Draws Data Matrix codes made by ZXing's writer into test images.</summary>
    static class Codes
    {
        public static Bitmap Blank(int width, int height, Color background)
        {
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp)) g.Clear(background);
            return bmp;
        }

        /// <summary>Paints text's code with cell pixels a cell at (x, y); damage spoils some of its data cells.</summary>
        public static void Draw(Bitmap bmp, string text, int x, int y, int cell, bool lightOnDark = false, bool damage = false)
        {
            var matrix = new DataMatrixWriter().encode(text, BarcodeFormat.DATA_MATRIX, 0, 0);
            using (var g = Graphics.FromImage(bmp))
            {
                for (int my = 0; my < matrix.Height; my++)
                    for (int mx = 0; mx < matrix.Width; mx++)
                    {
                        bool dark = matrix[mx, my];
                        bool inside = mx > 0 && my > 0 && mx < matrix.Width - 1 && my < matrix.Height - 1;
                        if (damage && inside && my > 2 && my < 9) dark = !dark;
                        g.FillRectangle(dark != lightOnDark ? Brushes.Black : Brushes.White, x + mx * cell, y + my * cell, cell, cell);
                    }
            }
        }

        /// <summary>Runs the node as the host does: the image into DataIn[0], then Execute.</summary>
        public static List<string> Run(DataMatrixHelper node, Bitmap bmp, Rectangle? window = null)
        {
            var image = new CFviImage(bmp);
            if (window.HasValue) image.Window = window.Value;
            node.DataIn[0].Data = image;
            node.Execute(null, System.EventArgs.Empty);
            return (List<string>)node.DataOut[1].Data;
        }
    }
}
