/*
 * Checks the detection path end to end: each test draws ZXing-made codes into a bitmap, runs a
 * fresh node through Codes.Run, then inspects the decoded texts, the result object, the dialog
 * rows, the overlay figures and the summary text. The three cases are two readable codes inside a
 * window, a blank image, and a code that is located but cannot be decoded.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FVIL.DM;
using FVIL.GDI;
using Xunit;

namespace DMHelperPlugin.Tests
{
    public class DetectionTests
    {
        [Fact]
        public void TwoCodesInAWindowAreReadAndMarkedWithTheWindowOffset()
        {
            var bmp = Codes.Blank(400, 220, Color.White);
            Codes.Draw(bmp, "LOT-0001", 70, 60, 6);
            Codes.Draw(bmp, "SERIAL-42", 250, 70, 6);
            var node = new DataMatrixHelper();

            var texts = Codes.Run(node, bmp, new Rectangle(50, 40, 340, 170));

            Assert.Equal(new[] { "LOT-0001", "SERIAL-42" }, texts.OrderBy(t => t));
            Assert.Equal(2, ((CFviDMResult)node.DataOut[0].Data).Count);
            var row = node.dmResultListToDialog.Single(r => r.Code == "LOT-0001");
            // The drawing origin is (70, 60) in full-image coordinates while the window starts at
            // (50, 40). A centre near 118 rather than 68 shows that the window offset was added
            // back. The ±8 tolerance is a little over one 6-pixel cell.
            Assert.InRange(row.center_x, 70 + 48 - 8, 70 + 48 + 8);
            Assert.InRange(row.center_y, 60 + 48 - 8, 60 + 48 + 8);
            var points = node.OverlayOut.Figures.OfType<CFviGdiPoint>().ToList();
            Assert.Equal(2, points.Count);
            Assert.All(points, p => Assert.Equal(Color.LightGreen, p.Brush.Color));
            Assert.Contains(points, p => System.Math.Abs(p.Position.X - row.center_x) < 0.01);
            Assert.Equal("DMあり", node.summaryDM.Text);
        }
    
        [Fact]
        public void AnImageWithoutCodeSaysNone()
        {
            var node = new DataMatrixHelper();

            var texts = Codes.Run(node, Codes.Blank(200, 150, Color.White));

            Assert.Empty(texts);
            Assert.Equal("DMなし", node.summaryDM.Text);
            Assert.Empty(node.OverlayOut.Figures);
        }

        [Fact]
        public void AFoundButUnreadableCodeGetsRedMarks()
        {
            var bmp = Codes.Blank(200, 200, Color.White);
            Codes.Draw(bmp, "BROKEN-1", 40, 40, 6, damage: true);
            var node = new DataMatrixHelper();

            var texts = Codes.Run(node, bmp);

            Assert.Empty(texts);
            Assert.Equal("1", node.showDMCountUndec);
            Assert.Equal(Color.Red, node.OverlayOut.Figures.OfType<CFviGdiPolyline>().Single().Pen.Color);
        }
    }
}
