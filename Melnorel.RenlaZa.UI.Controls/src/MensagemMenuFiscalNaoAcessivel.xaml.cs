/*
 * Code-behind for a user control that only loads its XAML layout and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;
using Diag = System.Diagnostics;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for MensagemMenuFiscalNaoAcessivel.xaml
    /// </summary>
    public partial class MensagemMenuFiscalNaoAcessivel : UserControl
    {
        public MensagemMenuFiscalNaoAcessivel()
        {
            InitializeComponent();
        }
    }
}
