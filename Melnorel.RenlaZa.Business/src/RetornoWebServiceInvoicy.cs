/*
 * Carries a call's outcome as settable properties, plus a list of
 * DadosNFSeRetornoWebServiceInvoicy records, with no constructor or logic setting defaults.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    class RetornoWebServiceInvoicy
    {
        public OperacoesWebServiceInvoicy Operacao { get; set; }

        public bool Sucesso { get; set; }

        public Int32 CodigoRetornoInvoicy { get; set; }

        public String DescricaoRetornoInvoicy { get; set; }
        
        /// <summary>
        /// Set separately from Sucesso, and nothing here ties the two flags together.
        /// </summary>
        public bool Erro { get; set; }

        public String MensagemErro { get; set; }
        
        /// <summary>
        /// Stays null until assigned, since no code here creates the list.
        /// </summary>
        public List<DadosNFSeRetornoWebServiceInvoicy> DadosNotas { get; set; }
    }
}
