/*
 * Pairs an installment button and its text block with the installment count it offers.
 */
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public class ItensTelaPagamentoParcelado
    {
        public Button Button { get; set; }
        public TextBlock TextBlock { get; set; }
        public int Parcela { get; set; }
    }
}
