/*
 * Does the host's part for one node: loads an image as a one-channel UC8 image with an optional
 * window, makes or restores the node, runs it, prints the texts and shows the view, the statistics
 * list and the settings dialog. Usage: DMHelperExample.exe IMAGE [x y w h] [--node FILE]
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using DMHelperPlugin;
using FVIL.Data;
using FVIL.Forms;
using FVIL.Parser;

namespace DMHelperExample
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var rest = new List<string>(args);
            string nodeFile = null;
            int at = rest.IndexOf("--node");
            if (at >= 0 && at + 1 < rest.Count)
            {
                nodeFile = rest[at + 1];
                rest.RemoveRange(at, 2);
            }
            if (rest.Count != 1 && rest.Count != 5)
            {
                Console.Error.WriteLine("usage: DMHelperExample.exe IMAGE [x y w h] [--node FILE]");
                return 2;
            }
            CFviImage image;
            using (var bitmap = new Bitmap(rest[0])) image = new CFviImage(bitmap);
            if (rest.Count == 5)
                image.Window = new Rectangle(int.Parse(rest[1]), int.Parse(rest[2]), int.Parse(rest[3]), int.Parse(rest[4]));

            DataMatrixHelper node;
            if (nodeFile != null && File.Exists(nodeFile))
                using (var stream = File.OpenRead(nodeFile)) node = (DataMatrixHelper)new BinaryFormatter().Deserialize(stream);
            else
                node = new DataMatrixHelper();

            var view = new CFviImageView { Dock = DockStyle.Fill, Image = image };
            var form = new Form { Text = node.Name, Width = 900, Height = 700 };
            Action run = () =>
            {
                node.DataIn[0].Data = image;
                node.Execute(null, EventArgs.Empty);
                foreach (string text in (List<string>)node.DataOut[1].Data ?? new List<string>())
                    Console.WriteLine(text);
                node.Draw(view);
            };

            var stats = ((IParserNodeStatisticsCtrl)node).Create(view);
            stats.Dock = DockStyle.Bottom;
            stats.Height = 160;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            var settings = new Button { Text = "設定", AutoSize = true };
            settings.Click += (s, e) => { using (var dialog = ((IParserNodePropertyDialog)node).Create(view)) dialog.ShowDialog(form); };
            var again = new Button { Text = "再実行", AutoSize = true };
            again.Click += (s, e) => run();
            buttons.Controls.Add(settings);
            buttons.Controls.Add(again);
            form.Controls.Add(view);
            form.Controls.Add(stats);
            form.Controls.Add(buttons);
            form.FormClosed += (s, e) =>
            {
                if (nodeFile != null)
                    using (var stream = File.Create(nodeFile)) new BinaryFormatter().Serialize(stream, node);
            };
            // The view gets its size before the first run, so that the summary is sized from it.
            form.Load += (s, e) => run();
            Application.Run(form);
            return 0;
        }
    }
}
