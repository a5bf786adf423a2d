using System;
using System.Windows.Forms;

namespace ValnoRel.RightPairs
{
    static class Program
    {
        /// <summary>
        /// RightPairs.exe [project file]; without one, the project file is chosen in a dialog.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            string projectFile = args.Length > 0 ? args[0] : null;
            if (projectFile == null)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "Open RightPairs project";
                if (dlg.ShowDialog() != DialogResult.OK)
                    return;
                projectFile = dlg.FileName;
            }
            Application.Run(new FrmMain(projectFile));
        }
    }
}
