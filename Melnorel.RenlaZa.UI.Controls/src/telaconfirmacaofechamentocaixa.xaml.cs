/*
 * Hosts the closing-confirmation view, with only its markup initialized.
 */
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaConfirmacaoFechamentoCaixa : UserControl
    {
        public TelaConfirmacaoFechamentoCaixa()
        {
            this.InitializeComponent();
        }
    }    
}
