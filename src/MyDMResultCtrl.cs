/*
 * Shows data-matrix results from a helper node in a details list and exports them as
 * comma-separated lines. Attach stores the node, subscribes to its ResultUpdated event and fills
 * the list at once. Each later update is marshalled to the UI thread before UpdateList rebuilds
 * every row from LastResult. Save writes the rows currently shown, so its output reflects the last
 * rebuild or Clear. Dispose unsubscribes from the node.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using FVIL.Data;
using FVIL.DM;
using FVIL.Parser;
using FVIL.Forms;

namespace DMHelperPlugin
{
    public class MyDMResultCtrl : UserControl, IStatisticsCtrl
    {
        /// <summary>
        /// Set only by Attach and null until then, which UpdateList and Dispose check for.
        /// </summary>
        private DataMatrixHelper m_Node;
        private CFviImageView m_View;
        private ListView m_List = new ListView();

        public MyDMResultCtrl()
        {
            m_List.Dock = DockStyle.Fill;
            m_List.View = View.Details;
            m_List.FullRowSelect = true;
            // The column order here must match the order in which UpdateList adds sub-items:
            // index, centre X and Y, cell counts, cell sizes, then text.
            m_List.Columns.Add("No", 50);
            m_List.Columns.Add("中心X", 80, HorizontalAlignment.Right);
            m_List.Columns.Add("中心Y", 80, HorizontalAlignment.Right);
            m_List.Columns.Add("セル個数[幅]", 60, HorizontalAlignment.Right);
            m_List.Columns.Add("セル個数[高さ]", 60, HorizontalAlignment.Right);
            m_List.Columns.Add("セル幅", 60, HorizontalAlignment.Right);
            m_List.Columns.Add("セル高さ", 60, HorizontalAlignment.Right);
            m_List.Columns.Add("DMコード", 300);

            Controls.Add(m_List);
        }

        /// <summary>
        /// コントロールをアタッチ
        /// </summary>
        /// <param name="node"></param>
        /// <param name="view"></param>
        public void Attach(DataMatrixHelper node, CFviImageView view)
        {
            m_Node = node;
            m_View = view;

            // Subscribing first means later results refresh the list, while the following call
            // shows any result that already exists.
            m_Node.ResultUpdated += Node_ResultUpdated;
            UpdateList();
        }

        /// <summary>
        /// コントロールの破棄
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // This guard is needed because the control can be disposed without Attach ever
                // having been called.
                if (m_Node != null)
                {
                    m_Node.ResultUpdated -= Node_ResultUpdated;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// バーコードの結果が変更された時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Node_ResultUpdated(object sender, EventArgs e)
        {
            // From a worker thread, once the handle exists, the handler re-posts itself
            // asynchronously to the UI thread and returns. Without a handle it updates directly.
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new EventHandler(Node_ResultUpdated), sender, e);
                return;
            }
            UpdateList();
        }

        /// <summary>
        /// リスト更新
        /// </summary>
        private void UpdateList()
        {
            // With no node or no result yet, the existing rows are left as they are rather than
            // cleared.
            if (m_Node == null || m_Node.LastResult == null)
            {
                return;
            }

            var result = m_Node.LastResult;

            // The finally block makes sure repainting resumes even if building a row throws.
            m_List.BeginUpdate();
            try
            {
                m_List.Items.Clear();
                // Adds the clipped area's position to each centre. For example, a centre X of 12.5
                // with an offset X of 100 is shown as "112.50".
                var offset = m_Node.clippedAreaForStatisticsCtrl;

                // One data object is reused, and CopyFrom overwrites its contents for each result.
                var data = new CFviDMData();

                for (int i = 0; i < result.Count; i++)
                {
                    data.CopyFrom(result[i]);
                    
                    // Rows are numbered by their zero-based index in the result.
                    var item = new ListViewItem(i.ToString());
                    item.SubItems.Add((data.Center.X + offset.X).ToString("0.00"));
                    item.SubItems.Add((data.Center.Y + offset.Y).ToString("0.00"));
                    item.SubItems.Add((data.Size.Width).ToString("0"));
                    item.SubItems.Add((data.Size.Height).ToString("0"));
                    item.SubItems.Add((data.CellWidth).ToString("0.00"));
                    item.SubItems.Add((data.CellHeight).ToString("0.00"));
                    item.SubItems.Add(data.Text);
                    m_List.Items.Add(item);
                }
            }
            finally
            {
                m_List.EndUpdate();
            }
        }

        /// <summary>
        /// ファイルへ保存
        /// </summary>
        /// <param name="filename"></param>
        public void Save(string filename)
        {
            // Passing false overwrites any existing file, and Encoding.Default is the system's
            // ANSI code page.
            using (var sw = new StreamWriter(filename, false, Encoding.Default))
            {
                foreach (ListViewItem item in m_List.Items)
                {
                    var txt = new string[item.SubItems.Count];
                    for (int i = 0; i < txt.Length; i++)
                    {
                        txt[i] = item.SubItems[i].Text;
                        if (txt[i].IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                        {
                            txt[i] = "\"" + txt[i].Replace("\"", "\"\"") + "\"";
                        }
                    }
                    // Each row becomes one line with its cells in column order; a cell holding a
                    // comma, quote or line break is quoted. No header line is written.
                    sw.WriteLine(String.Join(",", txt));
                }
            }
        }

        /// <summary>
        /// クリア
        /// </summary>
        public void Clear()
        {
            // Only the rows are removed; the node stays attached, so the next ResultUpdated fills
            // the list again.
            m_List.Items.Clear();
        }
    }
}
