/*
 * Holds application settings about fiscal certification and the software houses named in it, as
 * plain properties with no logic of their own. Most software-house fields come in three variants,
 * suffixed _Beltaro, _Melnorel and _PAFECF, and nothing in the class picks one of them. Unlike the
 * entity classes beside it, its properties are not virtual and it keeps reference equality.
 */
namespace Melnorel.RenlaZa.Data {
    using System;
    using System.Collections.Generic;

    public class InformacoesAplicativo {
        /// <summary>
        /// Boolean switches such as this read false until assigned.
        /// </summary>
        public Boolean UsarDadosBeltaroParaPAFECF { get; set; }
        public Boolean UsarER0206_PAFECF { get; set; }
        public String CNPJ_SoftwareHouse_Beltaro { get; set; }
        public String CNPJ_SoftwareHouse_Melnorel { get; set; }
        public String CNPJ_SoftwareHouse_PAFECF { get; set; }
        public String RazaoSocialSoftwareHouse_Beltaro { get; set; }
        public String RazaoSocialSoftwareHouse_Melnorel { get; set; }
        public String RazaoSocialSoftwareHouse_PAFECF { get; set; }
        public String NomeFantasiaSoftwareHouse_Beltaro { get; set; }
        public String NomeFantasiaSoftwareHouse_Melnorel { get; set; }
        public String NomeFantasiaSoftwareHouse_PAFECF { get; set; }
        public String TelefoneSoftwareHouse_Beltaro { get; set; }
        public String TelefoneSoftwareHouse_Melnorel { get; set; }
        public String TelefoneSoftwareHouse_PAFECF { get; set; }
        public String IE_SoftwareHouse_Beltaro { get; set; }
        public String IE_SoftwareHouse_Melnorel { get; set; }
        public String IE_SoftwareHouse_PAFECF { get; set; }
        public String IM_SoftwareHouse_Beltaro { get; set; }
        public String IM_SoftwareHouse_Melnorel { get; set; }
        public String IM_SoftwareHouse_PAFECF { get; set; }
        public String EnderecoSoftwareHouse_Beltaro { get; set; }
        public String EnderecoSoftwareHouse_Melnorel { get; set; }
        public String EnderecoSoftwareHouse_PAFECF { get; set; }
        public String BairroSoftwareHouse_Beltaro { get; set; }
        public String BairroSoftwareHouse_Melnorel { get; set; }
        public String BairroSoftwareHouse_PAFECF { get; set; }
        public String CidadeSoftwareHouse_Beltaro { get; set; }
        public String CidadeSoftwareHouse_Melnorel { get; set; }
        public String CidadeSoftwareHouse_PAFECF { get; set; }
        public String UFSoftwareHouse_Beltaro { get; set; }
        public String UFSoftwareHouse_Melnorel { get; set; }
        public String UFSoftwareHouse_PAFECF { get; set; }
        public String NomeContatoSoftwareHouse_Beltaro { get; set; }
        public String NomeContatoSoftwareHouse_Melnorel { get; set; }
        public String NomeContatoSoftwareHouse_PAFECF { get; set; }
        public String NomeSistemaCertificacaoPAFECF { get; set; }
        public String NumeroLaudoCertificacaoPAFECF_Beltaro { get; set; }
        public String NumeroLaudoCertificacaoPAFECF_Melnorel { get; set; }
        public String NumeroLaudoCertificacaoPAFECF_PAFECF { get; set; }
        /// <summary>
        /// DateTime is a value type, so an issue date that was never set reads as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime DataEmissaoLaudoCertificacaoPAFECF_Beltaro { get; set; }
        public DateTime DataEmissaoLaudoCertificacaoPAFECF_Melnorel { get; set; }
        public DateTime DataEmissaoLaudoCertificacaoPAFECF_PAFECF { get; set; }
        /// <summary>
        /// Two requirement-specification versions are kept side by side, one suffixed _Padrao and
        /// one _MG; the class stores both and selects neither.
        /// </summary>
        public String VersaoEspecificacaoRequisitosPAFECF_Padrao { get; set; }
        public String VersaoEspecificacaoRequisitosPAFECF_MG { get; set; }
        public Boolean HabilitarMensagemCupomEspecificaUF { get; set; }
        /// <summary>
        /// A single String, with no format checked or parsed here.
        /// </summary>
        public String PermissoesEspeciais { get; set; }
        /// <summary>
        /// The lists have no initializer, so each stays null until assigned and readers cannot
        /// assume an empty list.
        /// </summary>
        public List<String> UFs_PAFECF { get; set; }
        public List<String> LinhasMensagemPromocionalCupom { get; set; }
        /// <summary>
        /// Plain text, set from outside; nothing here fills or validates it.
        /// </summary>
        public String VersaoSistema { get; set; }

        /// <summary>
        /// Control tables kept per feature or per UF are stored only as lists; like the string
        /// lists above, they start as null.
        /// </summary>
        public List<AtivacaoFuncionalidadeEspecial> ControleAtivacaoFuncionalidadeEspecial { get; set; }
        public List<DefinicaoDocumentosFiscaisPermitidosPorUF> ControleDocumentosFiscaisPermitidosPorUF { get; set; }
        public List<PerfilRequisitosPAFECFPorUF> ControlePerfisPAFECFPorUF { get; set; }
        public List<PerfilRequisitosPAFECF> PerfisRequisitosPAFECF { get; set; }
        public List<ConfiguracaoURLEnvioXMLsPAFECF> ConfiguracaoURLsEnvioXMLsPAFECF { get; set; }
        public List<ControleNumeroCredenciamentoPAFECF> NumerosCredenciamentoPAFECFPorUF { get; set; }
    }
}
