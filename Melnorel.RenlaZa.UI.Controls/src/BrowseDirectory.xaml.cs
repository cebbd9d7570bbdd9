/*
 * Lets the user pick a folder by typing into a text box or through a Vista-style folder browser
 * dialog, with the text box as the single store of the path. The dialog writes its result into the
 * text box. Each change to that text, whether typed, picked or assigned through SelectedDirectory,
 * is relayed as DirectoryChanged with the inner text box as sender.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Melnorel.RenlaZa.UI
{
    public partial class BrowseDirectory : System.Windows.Controls.UserControl
    {
        public event TextChangedEventHandler DirectoryChanged;

        public BrowseDirectory()
        {
            InitializeComponent();
        }

        private void buttonDiretorioCaminho_Click(object sender, RoutedEventArgs e)
        {
            var browserFolderBrowserDialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            browserFolderBrowserDialog.Description = "Selecione um diretório."; browserFolderBrowserDialog.UseDescriptionForTitle = true;
            
            // Cancelling the dialog leaves the current text, and so the path, unchanged.
            if (browserFolderBrowserDialog.ShowDialog().Value == true) // == true porque esta retornando bool?
                textDiretorioCaminho.Text = browserFolderBrowserDialog.SelectedPath;
        }

        public String SelectedDirectory
        {
            get
            {
                return textDiretorioCaminho.Text;
            }
            set
            {
                textDiretorioCaminho.Text = value;
            }
        }

        private void textDiretorioCaminho_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DirectoryChanged != null) DirectoryChanged(sender, e);
        }
    }
}
