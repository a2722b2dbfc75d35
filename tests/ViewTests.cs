/*
 * Checks how the node works with an image view and a statistics control. Clearing a view removes
 * only the overlays the node added. The statistics control mirrors the latest result until it is
 * cleared or disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FVIL.Forms;
using FVIL.GDI;
using FVIL.Parser;
using Xunit;

namespace DMHelperPlugin.Tests
{
    public class ViewTests
    {
        [Fact]
        public void DrawSizesTheSummaryFromTheViewAndClearTakesOffOnlyTheNodesOverlays()
        {
            var node = new DataMatrixHelper();
            var view = new CFviImageView { Size = new Size(300, 200) };
            node.Draw(view);
            Codes.Run(node, Codes.Blank(100, 100, Color.White));
            // The summary font height of 20 follows from the 300 × 200 view passed to Draw.
            Assert.Equal(20, node.summaryDM.Font.Height);
            var other = new CFviOverlay();
            view.Display.Overlays.Add(other);

            node.Clear(view);

            Assert.Equal(new[] { other }, view.Display.Overlays);
        }

        /// <summary>
        /// Saved writes the control's contents to a temporary file and returns its lines, deleting
        /// the file afterwards.
        /// </summary>
        private static string[] Saved(IStatisticsCtrl ctrl)
        {
            string file = Path.GetTempFileName();
            ctrl.Save(file);
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            return lines;
        }

        [Fact]
        public void StatisticsControlListsTheLastResultUntilClearedOrDisposed()
        {
            var bmp = Codes.Blank(400, 220, Color.White);
            Codes.Draw(bmp, "LOT-0001", 70, 60, 6);
            Codes.Draw(bmp, "SERIAL-42", 250, 70, 6);
            var node = new DataMatrixHelper();
            UserControl ctrl = ((IParserNodeStatisticsCtrl)node).Create(new CFviImageView());

            Codes.Run(node, bmp, new Rectangle(50, 40, 340, 170));
            string[] lines = Saved((IStatisticsCtrl)ctrl);

            Assert.Equal(2, lines.Length);
            string[] first = Array.Find(lines, l => l.EndsWith("LOT-0001")).Split(',');
            // Each line ends with the code text and holds centre x and y in fields 1 and 2. The
            // ranges are the same ±8 around (118, 108) that the detection test expects.
            Assert.InRange(double.Parse(first[1]), 110, 126);
            Assert.InRange(double.Parse(first[2]), 100, 116);

            ((IStatisticsCtrl)ctrl).Clear();
            Assert.Empty(Saved((IStatisticsCtrl)ctrl));

            // After Dispose, a new run no longer fills the control.
            ctrl.Dispose();
            Codes.Run(node, bmp);
            Assert.Empty(Saved((IStatisticsCtrl)ctrl));
        }
    }
}
