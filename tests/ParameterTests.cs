/*
 * Checks the node's tuning parameters. Setters clamp values into fixed ranges, and set values
 * reach the detector and are echoed on the console as a comma-separated parameter line. The color
 * type decides which polarity is found, and GetInputImageError screens input images.
 */
using System;
using System.Drawing;
using System.IO;
using fvalgcli;
using FVIL;
using FVIL.Data;
using Xunit;

namespace DMHelperPlugin.Tests
{
    public class ParameterTests
    {
        [Fact]
        public void SettersClampIntoTheirRanges()
        {
            var node = new DataMatrixHelper();
            node.SlantAllowance = 60;
            Assert.Equal(45, node.SlantAllowance);
            node.SlantAllowance = 0;
            Assert.Equal(1, node.SlantAllowance);
            node.SizeCellsMin = 72;
            Assert.Equal(64, node.SizeCellsMin);
            node.SizeCellsMin = 32;
            // SizeCellsMax cannot drop below the current SizeCellsMin: with the minimum at 32,
            // asking for 16 gives 32.
            node.SizeCellsMax = 16;
            Assert.Equal(32, node.SizeCellsMax);
            node.WidthCellMin = 20;
            Assert.Equal(15, node.WidthCellMin);
            node.WidthCellMin = 2;
            Assert.Equal(3, node.WidthCellMin);
            node.WidthCellMax = 60;
            Assert.Equal(48, node.WidthCellMax);
            node.WidthCellMax = 2;
            Assert.Equal(3, node.WidthCellMax);
            node.MinVar = -5;
            Assert.Equal(0, node.MinVar);
            node.DMTimeOut = -1;
            Assert.Equal(0, node.DMTimeOut);
            node.SetWidthCellRange(2, 100);
            Assert.Equal(new[] { 3, 48 }, new[] { node.WidthCellMin, node.WidthCellMax });
            // SetWidthCellRange clamps differently from the single setters. (2, 100) becomes (3,
            // 48), but (30, 10) keeps the minimum at 30, above the setter limit of 15, and raises
            // the maximum to match it.
            node.SetWidthCellRange(30, 10);
            Assert.Equal(new[] { 30, 30 }, new[] { node.WidthCellMin, node.WidthCellMax });
        }

        [Fact]
        public void SetValuesReachTheDetectorAndComeBackInTheParameterLine()
        {
            var bmp = Codes.Blank(200, 200, Color.Black);
            Codes.Draw(bmp, "INVERSE", 50, 50, 6, lightOnDark: true);
            var node = new DataMatrixHelper
            {
                SlantAllowance = 20, SizeCellsMax = 32, SizeCellsMin = 10, MinVar = 500, DMTimeOut = 100,
                DMColorType = f_dm_color_type.F_DM_LIGHT_ON_DARK, DMSymbolType = f_dm_symbol_type.F_DM_SYMBOL_ALL,
            };
            node.SetWidthCellRange(5, 20);
            // Console.Out is global, so it is captured only for this run and restored in finally.
            // The assembly-wide disabled parallelization keeps other tests from writing into the
            // capture.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { Assert.Equal(new[] { "INVERSE" }, Codes.Run(node, bmp)); }
            finally { Console.SetOut(console); }

            Assert.Contains("SlantAllowance,20,SizeCellsMin,10,SizeCellsMax,32,WidthCellMin,5,WidthCellMax,20,MinVar,500," +
                "DMColorType,F_DM_LIGHT_ON_DARK,DMSymbolType,F_DM_SYMBOL_ALL,DMTimeOut,100", output.ToString());
            Assert.All(node.functionLogList, log => Assert.Equal(0, log.errorCode));

            // Dark-on-light finds nothing on this same light-on-dark image, which shows that the
            // color type reaches the detector.
            node.DMColorType = f_dm_color_type.F_DM_DARK_ON_LIGHT;
            Assert.Empty(Codes.Run(node, bmp));
        }

        [Fact]
        public void ASizeRangeThatExcludesTheCodeFindsNothing()
        {
            var bmp = Codes.Blank(200, 200, Color.White);
            Codes.Draw(bmp, "LOT-0001", 50, 50, 6);
            var node = new DataMatrixHelper { SizeCellsMax = 12 };

            Assert.Empty(Codes.Run(node, bmp));
            // A count of 0 undecoded codes means the excluded code was not even located.
            Assert.Equal("0", node.showDMCountUndec);
        }

        [Fact]
        public void InputImageErrorRefusesMissingEmptyAndWrongImages()
        {
            Assert.Equal("入力画像がありません。", DataMatrixHelper.GetInputImageError(null));
            Assert.StartsWith("入力画像がDM認識に対応していません。", DataMatrixHelper.GetInputImageError(new CFviImage()));
            Assert.StartsWith("入力画像はUC8またはBINの1チャネル画像", DataMatrixHelper.GetInputImageError(new CFviImage(8, 8, ImageType.US16, 1)));
            Assert.StartsWith("入力画像はUC8またはBINの1チャネル画像", DataMatrixHelper.GetInputImageError(new CFviImage(8, 8, ImageType.UC8, 3)));
            // A one-channel BIN image passes with no message. Null, an empty image, a US16 image
            // and a three-channel UC8 image are each refused with a message.
            Assert.Null(DataMatrixHelper.GetInputImageError(new CFviImage(8, 8, ImageType.BIN, 1)));
        }
    }
}
