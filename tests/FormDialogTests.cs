/*
 * Drives the node's property dialog through real WinForms controls to check that OK copies the
 * edited save setting and path into the node, while Cancel leaves the node untouched.
 */
using System.Windows.Forms;
using FVIL.Parser;
using Xunit;

namespace DMHelperPlugin.Tests
{
    public class FormDialogTests
    {
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        [Theory]
        [InlineData("OK", true)]
        [InlineData("Cancel", false)]
        public void OkStoresTheSettingsAndCancelLeavesThem(string button, bool stored)
        {
            var node = new DataMatrixHelper();
            string before = node.intermediateImageSavePath;
            using (Form dialog = ((IParserNodePropertyDialog)node).Create(null))
            {
                // PerformClick only acts on a button that can be selected, which needs the form to
                // be shown.
                dialog.Show();
                Find<ComboBox>(dialog, "Saveintermediate").SelectedItem = DataMatrixHelper.SaveintermediateStatus.ON;
                Find<TextBox>(dialog, "intermediateImageSavePath").Text = "/tmp/chosen";
                Find<Button>(dialog, button).PerformClick();
            }

            Assert.Equal(stored ? DataMatrixHelper.SaveintermediateStatus.ON : DataMatrixHelper.SaveintermediateStatus.OFF, node.Saveintermediate);
            // OK stores the path with a trailing backslash appended.
            Assert.Equal(stored ? "/tmp/chosen\\" : before, node.intermediateImageSavePath);
        }
    }
}
