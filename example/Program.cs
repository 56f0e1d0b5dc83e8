/*
 * Runs a small manual harness for the compression helper. With more than two arguments, it first
 * packs the listed files into the archive named by the first argument. It then opens a window
 * whose text box and label show progress while that archive unpacks into the second argument's
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
namespace Update
{
    // Plays the updater's caller: Example.exe <archive.zip> <target folder/> [files...]
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 2)
            {
                List<FileInfo> files = new List<FileInfo>();
                for (int i = 2; i < args.Length; i++) files.Add(new FileInfo(args[i]));
                FileCompression.Compress(files, args[0], 6, 100);
            }
            Form form = new Form();
            TextBox txtBox = new TextBox();
            txtBox.Multiline = true;
            txtBox.ScrollBars = ScrollBars.Vertical;
            txtBox.Dock = DockStyle.Fill;
            Label label = new Label();
            label.Dock = DockStyle.Top;
            form.Controls.Add(txtBox);
            // The label is added last, so WinForms docks it first along the top and the text box
            // fills the rest.
            form.Controls.Add(label);
            // Unpacking waits until the form is shown, so the controls are on screen while they
            // update.
            form.Shown += (sender, e) => FileCompression.Decompress(args[0], args[1], txtBox, label);
            Application.Run(form);
        }
    }
}
