/*
 * Data-only routing record for one SAT queue, holding an id, description, manufacturer, activation
 * code and a monitoring flag; the empty constructor leaves all of them at their defaults.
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

        public RoteamentoFilaSAT()
        {
        }
    }
}
