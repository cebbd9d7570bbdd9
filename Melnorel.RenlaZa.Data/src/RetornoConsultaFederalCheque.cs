/*
 * Holds a federal cheque consult reply: its protocol, numeric result, enum result and return text,
 * each a separate auto-property.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class RetornoConsultaFederalCheque
    {
        public string ProtocoloConsulta { get; set; }
        public int ResultadoNumericoConsulta { get; set; }
        public Data.Enum.TiposResultadoConsultaFederalCheque Resultado { get; set; }
        public string TextoRetorno { get; set; }

    }
}
