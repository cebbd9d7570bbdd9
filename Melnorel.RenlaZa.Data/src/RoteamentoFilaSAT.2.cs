/*
 * Plain holder for one SAT queue's id, description, manufacturer, activation code and monitoring
 * flag; instances compare by reference.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class RoteamentoFilaSAT
    {

        public int IdFila { get; set; }

        public string DescricaoFila { get; set; }

        public FabricanteSAT FabricanteSAT { get; set; }

        public string CodigoAtivacao { get; set; }

        public bool MonitoramentoAtivo { get; set; }

    }
}
