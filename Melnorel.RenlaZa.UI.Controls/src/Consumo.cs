/*
 * Holds one pre-account line for display in the cashier's consumption list and derives read-only
 * display values from the raw properties. Descricao, ValorTotalMonetario and Detalhes build text
 * from the stored fields each time they are read, using the current culture for number and
 * currency formats. SourceIconeCombustivel picks an image from the application's resource assembly
 * based on TipoCombustivelNumerico.
 */
using System.Windows.Media.Imaging;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Entidade que realiza o binding dos dados de uma Pré-conta na lista de consumo do caixa.
    /// </summary>
    public class Consumo
    {
        /// <summary>
        /// Holds the description without the code prefix; only the Descricao setter writes it.
        /// </summary>
        private string descricao;

        public int NumeroItem { get; set; }

        public string CodigoFiscal { get; set; }

        public string Descricao
        {
            // The getter returns the composed text, so reading Descricao and assigning it back
            // adds the prefix again. For example, CodigoFiscal "10" and description "X" read as
            // "10 - X".
            get { return this.CodigoFiscal + " - " + this.descricao; }
            set { this.descricao = value; }
        }

        public double Quantidade { get; set; }

        public double PrecoUnitario { get; set; }

        /// <summary>
        /// Set independently by the caller; it is not computed from Quantidade and PrecoUnitario.
        /// </summary>
        public double ValorTotal { get; set; }

        public string ValorTotalMonetario
        {
            get
            {
                return this.ValorTotal.ToString("C");
            }
        }

        public string Detalhes
        {
            get
            {
                // N3 always shows three decimal places, so a quantity of 2.5 appears with a
                // trailing zero, using the current culture's separators.
                return "Quantidade: " + this.Quantidade.ToString("N3") + "  |  Preço unitário " + this.PrecoUnitario.ToString("C");
            }
        }

        public int TipoCombustivelNumerico { get; set; }

        public BitmapImage SourceIconeCombustivel
        {
            get
            {
                BitmapImage imagemCombustivel = null;
                // Any value outside 1 to 4, including zero and negatives, gets the same
                // bicoAmarelo.png image. Each read creates a new BitmapImage.
                if (TipoCombustivelNumerico > 0)
                {
                    switch (TipoCombustivelNumerico)
                    {
                        case 1:
                            imagemCombustivel = new BitmapImage(new System.Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoVermelho.png", System.UriKind.Absolute));
                            break;
                        case 2:
                            imagemCombustivel = new BitmapImage(new System.Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoVerde.png", System.UriKind.Absolute));
                            break;
                        case 3:
                            imagemCombustivel = new BitmapImage(new System.Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoAzul.png", System.UriKind.Absolute));
                            break;
                        case 4:
                            imagemCombustivel = new BitmapImage(new System.Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoCinza.png", System.UriKind.Absolute));
                            break;
                        default:
                            imagemCombustivel = new BitmapImage(new System.Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoAmarelo.png", System.UriKind.Absolute));
                            break;
                    }
                }
                else
                {
                    imagemCombustivel = new BitmapImage(new System.Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoAmarelo.png", System.UriKind.Absolute));
                }
                return imagemCombustivel;
            }
        }
    }
}
