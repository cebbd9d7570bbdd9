/*
 * Works like the folder picker, but for files: an open-file dialog showing all extensions fills
 * the text box, and each text change from typing, the dialog or SelectedFileName is re-raised as
 * FileChanged.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public partial class BrowseFile : System.Windows.Controls.UserControl
    {
        public event TextChangedEventHandler FileChanged;

        public BrowseFile()
        {
            InitializeComponent();
        }

        private void buttonArquivoCaminho_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Ookii.Dialogs.Wpf.VistaOpenFileDialog();
            // The dialog refuses names of files that do not exist, but text typed straight into
            // the box is not checked.
            openFileDialog.CheckFileExists = true;
            openFileDialog.Filter = "Todos os arquivos (*.*)|*.*";

            if (openFileDialog.ShowDialog().Value == true) // == true porque esta retornando bool?
                textArquivoCaminho.Text = openFileDialog.FileName;
        }

        public String SelectedFileName
        {
            get
            {
                return textArquivoCaminho.Text;
            }
            set
            {
                textArquivoCaminho.Text = value;
            }
        }

        private void textArquivoCaminho_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (FileChanged != null) FileChanged(sender, e);
        }
    }
}
