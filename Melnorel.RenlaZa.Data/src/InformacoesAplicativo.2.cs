/*
 * Plain container for fixed application data: software-house identification, PAF-ECF certification
 * report numbers and dates, requirement specification versions, per-UF lists and
 * feature-activation lists. It has no methods and no computed properties, so every value is
 * whatever was assigned. Nothing in the class reads UsarDadosBeltaroParaPAFECF or chooses between
 * the suffixed sets.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe com dados fixos que são utilizados pelo RenlaZa para realizar algumas verificações e informações a mais que não estão parametrizadas.
    /// </summary>
    public class InformacoesAplicativo
    {
        /// <summary>
        /// Fixed application data. Fields come in sets suffixed Beltaro, Melnorel and PAFECF; this
        /// flag picks the Beltaro data for PAF-ECF use.
        /// </summary>
        public bool UsarDadosBeltaroParaPAFECF { get; set; }

        /// <summary>
        /// From here to NomeContatoSoftwareHouse each item appears three times, with the suffixes
        /// _Beltaro, _Melnorel and _PAFECF; keeping that pattern means adding any new item in all
        /// three forms.
        /// </summary>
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

        /// <summary>
        /// Unlike its neighbours, this name has a single field with no per-suffix variants.
        /// </summary>
        public String NomeSistemaCertificacaoPAFECF { get; set; }

        /// <summary>
        /// The report number repeats the three suffixes, and the emission dates below follow the
        /// same triple.
        /// </summary>
        public String NumeroLaudoCertificacaoPAFECF_Beltaro { get; set; }

        public String NumeroLaudoCertificacaoPAFECF_Melnorel { get; set; }

        public String NumeroLaudoCertificacaoPAFECF_PAFECF { get; set; }

        /// <summary>
        /// DateTime is a value type, so a date that is never assigned reads as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime DataEmissaoLaudoCertificacaoPAFECF_Beltaro { get; set; }

        public DateTime DataEmissaoLaudoCertificacaoPAFECF_Melnorel { get; set; }

        public DateTime DataEmissaoLaudoCertificacaoPAFECF_PAFECF { get; set; }

        /// <summary>
        /// Two specification versions sit side by side, one suffixed _Padrao and one _MG; the class
        /// does not pick between them.
        /// </summary>
        public String VersaoEspecificacaoRequisitosPAFECF_Padrao { get; set; }

        public string VersaoEspecificacaoRequisitosPAFECF_MG { get; set; }

        public bool HabilitarMensagemCupomEspecificaUF { get; set; }

        public String PermissoesEspeciais { get; set; }

        /// <summary>
        /// No list property has an initializer, so each stays null until assigned and callers must
        /// check before iterating.
        /// </summary>
        public List<String> UFs_PAFECF { get; set; }

        public List<String> LinhasMensagemPromocionalCupom { get; set; }

        public String VersaoSistema { get; set; }

        /// <summary>
        /// Lista de funcionalidades especiais que a rede tem acesso ou não.
        /// </summary>
        public List<AtivacaoFuncionalidadeEspecial> ControleAtivacaoFuncionalidadeEspecial { get; set; }

        public List<DefinicaoDocumentosFiscaisPermitidosPorUF> ControleDocumentosFiscaisPermitidosPorUF { get; set; }

        public List<PerfilRequisitosPAFECFPorUF> ControlePerfisPAFECFPorUF { get; set; }

        public List<PerfilRequisitosPAFECF> PerfisRequisitosPAFECF { get; set; }

        public List<ConfiguracaoURLEnvioXMLsPAFECF> ConfiguracaoURLsEnvioXMLsPAFECF { get; set; }

        public List<ControleNumeroCredenciamentoPAFECF> NumerosCredenciamentoPAFECFPorUF { get; set; }
    }
}
