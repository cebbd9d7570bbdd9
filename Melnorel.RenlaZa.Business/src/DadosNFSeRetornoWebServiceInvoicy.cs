/*
 * Holds one note's returned values as plain settable properties with no logic or validation, so
 * numbers start at zero and strings at null until assigned.
 */
using System;

namespace Melnorel.RenlaZa.Business
{
    class DadosNFSeRetornoWebServiceInvoicy
    {
        public Int64 NumeroNFSe { get; set; }

        public Int64 NumeroRPS { get; set; }

        public String Serie { get; set; }

        public Int32 CodigoSituacaoNota { get; set; }

        public String DescricaoSituacaoNota { get; set; }

        public String ProtocoloSolicitacaoGeracao { get; set; }

        public String CodigoVerificacaoGeracao { get; set; }

        public String TextoXMLRetornadoPrefeitura { get; set; }
    }
}
