/*
 * Pairs a Combustivel with a summed double Quantidade and a HashCodeValido flag, and
 * ItemEstoqueParcial reads it as its current fuel stock.
 */
namespace Melnorel.RenlaZa.Data
{
   public class EstoqueSumarizadoCombustivel
    {
        #region Properties
        public Combustivel Combustivel { get; set; }
        public double Quantidade { get; set; }
        public bool HashCodeValido { get; set; }
        #endregion
    }
}
