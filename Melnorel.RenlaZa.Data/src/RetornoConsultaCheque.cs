/*
 * Carries the result of a cheque consult for one CPF_CNPJ: the internal result, the open and
 * returned cheques, and the outcome, protocol, text and error flag of an external service query.
 * Cheque.RetornoConsulta holds one of these.
 */
using System.Collections.Generic;
using Data = Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data
{
    public class RetornoConsultaCheque
    {
        public string CPF_CNPJ { get; set; }
        public Data.Enum.TiposResultadoConsultaCheque ResultadoConsultaInterna { get; set; }
        public string Mensagem { get; set; }
        /// <summary>
        /// Neither list has an initializer, so both start null until they are assigned.
        /// </summary>
        public List<Cheque> ChequesEmAberto { get; set; }
        public List<ChequeDevolvido> ChequesDevolvidos { get; set; }
        public int IdConsulta { get; set; }
        public bool ClienteCadastrado { get; set; }
        public string CodigoProtocoloConsultaServicoExterno { get; set; }
        public int TipoResultadoConsultaServicoExterno { get; set; }
        public string TextoRetornoConsultaServicoExterno { get; set; }
        public bool ConsultaServicoExternoRetornouOcorrencia { get; set; }
        public string NomeServicoExterno { get; set; }
        public bool ErroConsultaServicoExterno { get; set; }
    }
}
