/*
 * Round-trips a configured node through BinaryFormatter and checks that every setting survives. It
 * also checks that the restored node still decodes a light-on-dark code and saves intermediate
 * images into the chosen folder, which the test then deletes.
 */
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using fvalgcli;
using Xunit;

namespace DMHelperPlugin.Tests
{
    public class SerializationTests
    {
        [Fact]
        public void RestoredNodeKeepsItsSettingsAndRunsAgain()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dmhelper-chosen");
            var node = new DataMatrixHelper
            {
                SlantAllowance = 20, SizeCellsMin = 10, SizeCellsMax = 32, MinVar = 500, DMTimeOut = 100,
                DMColorType = f_dm_color_type.F_DM_LIGHT_ON_DARK,
                Saveintermediate = DataMatrixHelper.SaveintermediateStatus.ON,
                intermediateImageSavePath = folder,
            };
            node.SetWidthCellRange(5, 20);

            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, node);
            stream.Position = 0;
            var restored = (DataMatrixHelper)new BinaryFormatter().Deserialize(stream);

            Assert.Equal(new[] { 20, 10, 32, 5, 20, 500, 100 }, new[] { restored.SlantAllowance, restored.SizeCellsMin,
                restored.SizeCellsMax, restored.WidthCellMin, restored.WidthCellMax, restored.MinVar, restored.DMTimeOut });
            Assert.Equal(f_dm_color_type.F_DM_LIGHT_ON_DARK, restored.DMColorType);
            Assert.Equal(DataMatrixHelper.SaveintermediateStatus.ON, restored.Saveintermediate);
            // The stored path carries the trailing backslash the node appends, so the restored
            // value is the folder plus one backslash.
            Assert.Equal(folder + "\\", restored.intermediateImageSavePath);

            var bmp = Codes.Blank(200, 200, Color.Black);
            Codes.Draw(bmp, "RESTORED", 40, 40, 6, lightOnDark: true);
            Assert.Equal(new[] { "RESTORED" }, Codes.Run(restored, bmp));
            // Saving ON survives the round trip and takes effect, because the run writes n*.bmp
            // files into the folder.
            Assert.NotEmpty(Directory.GetFiles(folder, "n*.bmp"));
            Directory.Delete(folder, true);
        }
    }
}
