/*
 * Carries one payment reported by an integrated system. It has no Equals override, so instances
 * compare by reference.
 */
namespace Melnorel.RenlaZa.Data
{
    public class PagamentoEfetuadoSistemaIntegrado
    {
        #region Propriedades

        public int CodigoSistemaIntegrado { get; set; }

        public AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }

        public double Valor { get; set; }

        public string CPFCNPJ { get; set; }

        public string NSU { get; set; }

        #endregion
    }
}
