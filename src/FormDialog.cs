/*
 * Settings dialog of a helper node. It edits the two settings that the property grid does not
 * show, saving of intermediate images and their folder, and shows the rows, call log and counts
 * of the latest run. OK writes the two settings to the node; Cancel leaves them.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace DMHelperPlugin
{
    /// <summary>
    /// Modal editor over one node. It reads the node's save mode, save folder, result rows, call
    /// log and counts once, in the constructor. It writes back only the save mode and the folder,
    /// and only when OK is clicked.
    /// </summary>
    public class FormDialog : Form
    {
        private DataMatrixHelper m_Node;
        private ComboBox m_Save = new ComboBox();
        private TextBox m_Path = new TextBox();
        private Button m_Browse = new Button();
        private ListView m_Results = new ListView();
        private ListView m_Log = new ListView();
        private Label m_Count = new Label();
        private Button m_OK = new Button();
        private Button m_Cancel = new Button();

        public FormDialog(DataMatrixHelper node)
        {
            m_Node = node;
            Text = node.Name;
            Width = 640;
            Height = 480;
            // The two setting labels take their display names from the node's property
            // descriptors, so the node's type must expose public properties named Saveintermediate
            // and intermediateImageSavePath; for a missing name the indexer gives null and
            // building that label throws.
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(node);

            // 保存設定
            var settings = new TableLayoutPanel { Dock = DockStyle.Top, Height = 64, ColumnCount = 3 };
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40));
            m_Save.Name = "Saveintermediate";
            m_Save.DropDownStyle = ComboBoxStyle.DropDownList;
            // The items are the enum values themselves, so the node's current value is selected by
            // equality and OK_Click can cast SelectedItem straight back to the enum.
            m_Save.Items.AddRange(new object[] { DataMatrixHelper.SaveintermediateStatus.OFF, DataMatrixHelper.SaveintermediateStatus.ON });
            m_Save.SelectedItem = node.Saveintermediate;
            m_Path.Name = "intermediateImageSavePath";
            m_Path.Dock = DockStyle.Fill;
            m_Path.Text = node.intermediateImageSavePath;
            m_Browse.Text = "...";
            m_Browse.Click += Browse_Click;
            // Cells are given as column, then row: labels go in column 0 and editors in column 1,
            // and only the path row uses the narrow column 2, for its browse button.
            settings.Controls.Add(new Label { Text = props["Saveintermediate"].DisplayName, AutoSize = true }, 0, 0);
            settings.Controls.Add(m_Save, 1, 0);
            settings.Controls.Add(new Label { Text = props["intermediateImageSavePath"].DisplayName, AutoSize = true }, 0, 1);
            settings.Controls.Add(m_Path, 1, 1);
            settings.Controls.Add(m_Browse, 2, 1);

            // 認識結果
            m_Count.Dock = DockStyle.Top;
            // The counts, rows and log are copied when the dialog is built, so running the node
            // again while the dialog is open does not refresh them.
            m_Count.Text = string.Format("デコード成功: {0}  デコード失敗: {1}", node.showDMCountDec, node.showDMCountUndec);
            m_Results.Dock = DockStyle.Fill;
            m_Results.View = View.Details;
            m_Results.Columns.Add("中心X", 80, HorizontalAlignment.Right);
            m_Results.Columns.Add("中心Y", 80, HorizontalAlignment.Right);
            m_Results.Columns.Add("セル幅", 60, HorizontalAlignment.Right);
            m_Results.Columns.Add("セル高さ", 60, HorizontalAlignment.Right);
            m_Results.Columns.Add("DMコード", 300);
            foreach (var row in node.dmResultListToDialog)
            {
                m_Results.Items.Add(new ListViewItem(new[] { row.center_x.ToString("0.00"), row.center_y.ToString("0.00"),
                    row.CellWidth.ToString("0.00"), row.CellHeight.ToString("0.00"), row.Code }));
            }

            // 関数ログ
            m_Log.Dock = DockStyle.Bottom;
            m_Log.Height = 140;
            m_Log.View = View.Details;
            m_Log.Columns.Add("関数", 240);
            m_Log.Columns.Add("戻り値", 60, HorizontalAlignment.Right);
            m_Log.Columns.Add("処理時間[ms]", 100, HorizontalAlignment.Right);
            foreach (var log in node.functionLogList)
            {
                m_Log.Items.Add(new ListViewItem(new[] { log.functionName, log.errorCode.ToString(), log.processTime.ToString("0.000") }));
            }

            // Right-to-left flow puts the first control added, Cancel, at the right edge and OK to
            // its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            m_Cancel.Name = "Cancel";
            m_Cancel.Text = "キャンセル";
            m_Cancel.DialogResult = DialogResult.Cancel;
            m_OK.Name = "OK";
            m_OK.Text = "OK";
            m_OK.DialogResult = DialogResult.OK;
            // Clicking OK sets the dialog result, which closes the modal dialog only after the
            // click handlers return, so OK_Click still copies the values into the node first;
            // Cancel has no handler and leaves the node unchanged.
            m_OK.Click += OK_Click;
            buttons.Controls.Add(m_Cancel);
            buttons.Controls.Add(m_OK);
            // Enter clicks OK and so also writes the settings; Escape acts as Cancel.
            AcceptButton = m_OK;
            CancelButton = m_Cancel;

            // Docking lays out the last added control first, so the filling list comes first.
            Controls.Add(m_Results);
            Controls.Add(m_Log);
            Controls.Add(buttons);
            Controls.Add(m_Count);
            Controls.Add(settings);
        }

        private void Browse_Click(object sender, EventArgs e)
        {
            // The node's folder editor is called with no context or service provider and with the
            // current text as the value; its return value, cast to string, replaces the text box
            // contents.
            m_Path.Text = (string)new DataMatrixHelper.MyFolderNameEditor().EditValue(null, null, m_Path.Text);
        }

        private void OK_Click(object sender, EventArgs e)
        {
            // The path is stored as typed, with no check here that the folder exists.
            m_Node.Saveintermediate = (DataMatrixHelper.SaveintermediateStatus)m_Save.SelectedItem;
            m_Node.intermediateImageSavePath = m_Path.Text;
        }
    }
}
