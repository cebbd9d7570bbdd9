/*
 * Stand-in for the Ookii.Dialogs.Wpf library (Vista-style file and folder dialogs), not served by a registry:
 * the two dialogs the code opens, handing on to the framework's own dialogs (WPF OpenFileDialog, Windows Forms
 * FolderBrowserDialog).
 */
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        /// <summary>
        /// UseDescriptionForTitle is never read, so the description always shows in the dialog
        /// body, unlike Ookii, which puts it in the title bar when this is true.
        /// </summary>
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; }
        public bool ShowNewFolderButton { get; set; } = true;

        public bool? ShowDialog()
        {
            using (FolderBrowserDialog dialogo = new FolderBrowserDialog())
            {
                dialogo.Description = Description;
                dialogo.SelectedPath = SelectedPath ?? string.Empty;
                dialogo.ShowNewFolderButton = ShowNewFolderButton;
                if (dialogo.ShowDialog() != DialogResult.OK) return false;
                SelectedPath = dialogo.SelectedPath;
                return true;
            }
        }
    }

    public class VistaOpenFileDialog
    {
        public bool CheckFileExists { get; set; } = true;
        public string Filter { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }
        public string InitialDirectory { get; set; }

        public bool? ShowDialog()
        {
            Microsoft.Win32.OpenFileDialog dialogo = new Microsoft.Win32.OpenFileDialog
            {
                CheckFileExists = CheckFileExists,
                Filter = Filter,
                FileName = FileName ?? string.Empty,
                Title = Title,
                InitialDirectory = InitialDirectory
            };
            bool? resultado = dialogo.ShowDialog();
            if (resultado == true) FileName = dialogo.FileName;
            return resultado;
        }
    }
}
