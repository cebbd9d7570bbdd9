/*
 * Plain holder for one SAT task: the operation, the sale or cancellation XML, the access key to
 * cancel, the sale total and two CNPJ strings.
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

    }
}
