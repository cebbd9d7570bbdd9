/*
 * Describes one sale line of the campaign lookup (ConsultaCampanha).
 */
namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ConsultaCampanhaItem
    {
        public string Item { get; set; }
        public double Qtde { get; set; }
        public double PrecoUnitario { get; set; }
        public double Desconto { get; set; }
        public double ValorLiquido { get; set; }
    }
}
