/*
 * Carries cheque check results as plain classes. RetornoConsultaCheque gathers the internal
 * outcome, a message, lists of open and returned cheques and the fields reported by an external
 * service. RetornoConsultaFederalCheque holds a protocol, a numeric result, its enum form and a
 * text. Neither class overrides Equals, so both compare by reference.
 */
namespace Melnorel.RenlaZa.Data
{
    public class RetornoConsultaCheque
    {
        public string CPF_CNPJ { get; set; }
        public Melnorel.RenlaZa.Data.Enum.TiposResultadoConsultaCheque ResultadoConsultaInterna { get; set; }
        public string Mensagem { get; set; }
        /// <summary>
        /// Neither list is created here, so both stay null until assigned.
        /// </summary>
        public System.Collections.Generic.List<Data.Cheque> ChequesEmAberto { get; set; }
        public System.Collections.Generic.List<Data.ChequeDevolvido> ChequesDevolvidos { get; set; }
        public int IdConsulta { get; set; }
        public bool ClienteCadastrado { get; set; }
        public string CodigoProtocoloConsultaServicoExterno { get; set; }
        public int TipoResultadoConsultaServicoExterno { get; set; }
        public string TextoRetornoConsultaServicoExterno { get; set; }
        public bool ConsultaServicoExternoRetornouOcorrencia { get; set; }
        public string NomeServicoExterno { get; set; }
        public bool ErroConsultaServicoExterno { get; set; }
    }

    public class RetornoConsultaFederalCheque
    {
        public string ProtocoloConsulta { get; set; }
        public int ResultadoNumericoConsulta { get; set; }
        /// <summary>
        /// Set independently of ResultadoNumericoConsulta; assigning one never updates the other.
        /// </summary>
        public Melnorel.RenlaZa.Data.Enum.TiposResultadoConsultaFederalCheque Resultado { get; set; }
        public string TextoRetorno { get; set; }
    }
}
