/*
 * Holds the outcome of a call to the Invoicy electronic service-invoice web service: which
 * operation ran, success and error flags with their messages, the service's return code and
 * description, and one entry per returned invoice with its NFS-e and RPS numbers, series, status,
 * protocol, verification code and municipal XML.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    internal class RetornoWebServiceInvoicy
    {
        public OperacoesWebServiceInvoicy Operacao { get; set; }
        public bool Sucesso { get; set; }
        public int CodigoRetornoInvoicy { get; set; }
        public string DescricaoRetornoInvoicy { get; set; }
        public bool Erro { get; set; }
        public string MensagemErro { get; set; }
        public List<DadosNFSeRetornoWebServiceInvoicy> DadosNotas { get; set; }
    }

    internal class DadosNFSeRetornoWebServiceInvoicy
    {
        public long NumeroNFSe { get; set; }
        public long NumeroRPS { get; set; }
        public string Serie { get; set; }
        public int CodigoSituacaoNota { get; set; }
        public string DescricaoSituacaoNota { get; set; }
        public string ProtocoloSolicitacaoGeracao { get; set; }
        public string CodigoVerificacaoGeracao { get; set; }
        public string TextoXMLRetornadoPrefeitura { get; set; }
    }
}
