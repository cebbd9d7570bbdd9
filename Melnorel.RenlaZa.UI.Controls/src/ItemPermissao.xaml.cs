using Melnorel.RenlaZa.Data;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for ItemPermissao.xaml
    /// </summary>
    public partial class ItemPermissao : UserControl
    {
        public ItemPermissao()
        {
            InitializeComponent();

            // The items are added in this order. Index 0 is Bloquear, which the constructor
            // selects by default.
            comboNivelAcesso.Items.Add(new ComboBoxItem() { Content = "Bloquear", Tag = Data.Enum.NiveisAcesso.Bloquear});
            comboNivelAcesso.Items.Add(new ComboBoxItem() { Content = "Liberar", Tag = Data.Enum.NiveisAcesso.Liberar});
            comboNivelAcesso.Items.Add(new ComboBoxItem() { Content = "Solicitar Senha", Tag = Data.Enum.NiveisAcesso.SolicitarSenha});

            comboNivelAcesso.SelectedIndex = 0;
        }

        /// <summary>
        /// The level is taken from the Tag of the selected item. Setting it selects the item
        /// with the matching level.
        /// </summary>
        public Data.Enum.NiveisAcesso NivelAcesso
        {
            get { return (Data.Enum.NiveisAcesso)((ComboBoxItem)comboNivelAcesso.SelectedItem).Tag; }
            set
            {
                foreach (ComboBoxItem item in comboNivelAcesso.Items)
                    if ((Data.Enum.NiveisAcesso)item.Tag == value) comboNivelAcesso.SelectedItem = item;
            }
        }

        public string Descricao
        {
            set { textDescricao.Text = value; }
            get { return textDescricao.Text; }
        }
    }
}
