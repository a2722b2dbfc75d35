/*
 * Checks when the node writes intermediate images. With saving ON, each run writes n*.bmp files at
 * the input's size into its folder. CleanupIntermediateImages removes that folder only when it is
 * the default one. Folder strips the trailing backslash that the node keeps on its stored path.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace DMHelperPlugin.Tests
{
    public class IntermediateImageTests
    {
        private static string Folder(DataMatrixHelper node)
        {
            return node.intermediateImageSavePath.TrimEnd('\\');
        }

        private static Bitmap CodeImage()
        {
            var bmp = Codes.Blank(160, 160, Color.White);
            Codes.Draw(bmp, "LOT-0001", 30, 30, 6);
            return bmp;
        }

        [Fact]
        public void OnSavesImagesReplacesThemAndCleanupRemovesTheDefaultFolder()
        {
            var node = new DataMatrixHelper { Saveintermediate = DataMatrixHelper.SaveintermediateStatus.ON };
            Codes.Run(node, CodeImage());
            string folder = Folder(node);
            var saved = Directory.GetFiles(folder, "n*.bmp");
            Assert.NotEmpty(saved);
            foreach (var file in saved)
                using (var image = Image.FromFile(file)) Assert.Equal(160, image.Width);

            // A stale n9.bmp and an unrelated keep.txt are planted. After the next run the n*.bmp
            // set equals the first run's set, so earlier images are replaced, while keep.txt
            // survives because it does not match n*.bmp.
            File.WriteAllText(Path.Combine(folder, "n9.bmp"), "stale");
            File.WriteAllText(Path.Combine(folder, "keep.txt"), "mine");
            Codes.Run(node, CodeImage());
            Assert.Equal(saved.OrderBy(f => f), Directory.GetFiles(folder, "n*.bmp").OrderBy(f => f));
            Assert.True(File.Exists(Path.Combine(folder, "keep.txt")));

            File.Delete(Path.Combine(folder, "keep.txt"));
            node.CleanupIntermediateImages();
            Assert.False(Directory.Exists(folder));
            // Cleanup also removes the parent directory of the default folder.
            Assert.False(Directory.Exists(Path.GetDirectoryName(folder)));
        }

        [Fact]
        public void OffWritesNothing()
        {
            var node = new DataMatrixHelper();
            Codes.Run(node, CodeImage());
            Assert.False(Directory.Exists(Folder(node)));
        }

        [Fact]
        public void CleanupLeavesAFolderTheUserChose()
        {
            // A GUID makes the chosen folder unique. The test deletes the folder itself, since
            // cleanup leaves it in place.
            string chosen = Path.Combine(Path.GetTempPath(), "dm-chosen-" + System.Guid.NewGuid().ToString("N"));
            var node = new DataMatrixHelper { Saveintermediate = DataMatrixHelper.SaveintermediateStatus.ON, intermediateImageSavePath = chosen };
            Codes.Run(node, CodeImage());

            node.CleanupIntermediateImages();

            Assert.NotEmpty(Directory.GetFiles(chosen, "n*.bmp"));
            Directory.Delete(chosen, true);
        }
    }
}
