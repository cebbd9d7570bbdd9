/*
 * Carries the inputs of one OperacaoSAT job: the sale or cancellation XML, the key to cancel, the
 * sale total, the CNPJ values and signature, and the VendaId.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class TarefaSAT
    {
        public OperacaoSAT OperacaoSAT { get; set; }
        public string XmlVenda { get; set; }
        public string XmlCancelamento { get; set; }
        public string ChaveAcessoCFeParaCancelar { get; set; }
        public double ValorTotalVenda { get; set; }
        public string CNPJValue { get; set; }
        public string AssinaturaCNPJs { get; set; }
        public int VendaId { get; set; }
    }
}
