/*
 * Assembles the application's official fiscal settings in one pass. A large object initializer
 * fills both software houses' identity and certification data, the covered states, the requirement
 * profiles and the per-state feature activation list. The method then copies one house's data into
 * the _PAFECF fields and sets the requirements version strings. The profile list and the
 * UF-to-profile map come from two private helpers and are linked only through matching
 * IdentificacaoPerfil strings. obterPerfilPAFECFAtivo later reads the stored settings through
 * Sistema.InformacoesAplicativo to resolve the store's profile, falling back to ND.
 * NivelIdentificacao maps a per-state text setting onto the consumer-identification enum.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Builds a new InformacoesAplicativo on every call and caches nothing here. Each caller
        /// gets its own lists, so the development-mode RS addition below happens once per returned
        /// object and does not accumulate across calls.
        /// </summary>
        public static Data.InformacoesAplicativo ObterInformacoesAplicativoOficial()
        {
            // The initializer sets only the raw data. The _PAFECF identity fields and the
            // requirement version strings are filled by the statements after it, so returning
            // before them or moving them ahead of the initializer would leave those fields unset.
            var informacoesAplicativo = new Data.InformacoesAplicativo()
            {
                // usa ER0206 do PAFECF
                UsarER0206_PAFECF = true,
                #region Adequações PAFECF
                //Usa as informações da software house Beltaro como as oficiais do PAF-ECF
                UsarDadosBeltaroParaPAFECF = true,

                #region Informações da Software House Beltaro
                CNPJ_SoftwareHouse_Beltaro = "00000000000100",
                RazaoSocialSoftwareHouse_Beltaro = "Empresa Alfa Desenvolvimento ME",
                NomeFantasiaSoftwareHouse_Beltaro = "Alfa",
                TelefoneSoftwareHouse_Beltaro = "(00) 0000-0000",
                NomeContatoSoftwareHouse_Beltaro = "Fulano Exemplo",
                IE_SoftwareHouse_Beltaro = "000000000000",
                IM_SoftwareHouse_Beltaro = "00000000",
                EnderecoSoftwareHouse_Beltaro = "Rua Exemplo, 100",
                BairroSoftwareHouse_Beltaro = "Centro",
                CidadeSoftwareHouse_Beltaro = "São Paulo",
                UFSoftwareHouse_Beltaro = "SP",
                #endregion

                #region Informações da Software House Melnorel
                CNPJ_SoftwareHouse_Melnorel = "00000000000200",
                RazaoSocialSoftwareHouse_Melnorel = "Empresa Beta Tecnologia ME",
                NomeFantasiaSoftwareHouse_Melnorel = "BETA",
                TelefoneSoftwareHouse_Melnorel = "0000-0001",
                NomeContatoSoftwareHouse_Melnorel = "Ciclano Exemplo",
                IE_SoftwareHouse_Melnorel = "000000000001",
                IM_SoftwareHouse_Melnorel = "0000",
                EnderecoSoftwareHouse_Melnorel = "Rua Modelo, 200",
                BairroSoftwareHouse_Melnorel = "Vila Exemplo",
                CidadeSoftwareHouse_Melnorel = "Campinas",
                UFSoftwareHouse_Melnorel = "SP",
                #endregion

                #region Laudos e Credenciamentos 
                NumeroLaudoCertificacaoPAFECF_Beltaro = "FSO0032019",
                DataEmissaoLaudoCertificacaoPAFECF_Beltaro = new DateTime(2019, 06, 24),
                NumeroLaudoCertificacaoPAFECF_Melnorel = "PSP0272016",
                DataEmissaoLaudoCertificacaoPAFECF_Melnorel = new DateTime(2016, 11, 25),
                #endregion

                HabilitarMensagemCupomEspecificaUF = true,

                PermissoesEspeciais = criarRegrasPermissoesEspeciais(),

                NomeSistemaCertificacaoPAFECF = "Posto Fácil",

                UFs_PAFECF = new List<string>
                {
                    "AL",
                    "AP",
                    "BA",
                    "CE",
                    "DF",
                    "ES",
                    "MA",
                    "MG",
                    "MS",
                    "PB",
                    "PE",
                    "PI",
                    "RJ",
                    "RN",
                    "RO",
                    "RR",
                    "SC",
                    "SE",
                    "TO",
                },

                #region PAFECF
                PerfisRequisitosPAFECF = criarListaPerfisRequisitosPAFECF(),

                //a UF do PerfilRequisitosPAFECFPorUF deve ser distinta entre elas
                ControlePerfisPAFECFPorUF = criarControlePerfisPAFECFPorUF(),

                ConfiguracaoURLsEnvioXMLsPAFECF = criarConfiguracaoURLsEnvioXMLsPAFECF(),
                NumerosCredenciamentoPAFECFPorUF = criarControleNumerosCredenciamentoPAFECFPorUF(),
                #endregion

                #region Ativacao Funcionalidade Especial
                ControleAtivacaoFuncionalidadeEspecial = new List<AtivacaoFuncionalidadeEspecial>()
                {
                    #region ER0206
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.SAT,                            null, TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ECF_CONVENIO115,                null, TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.BLOQUEIO_OPERACIONAL,           null, TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.GERAR_RECARGA_SEG_VIA_ARQ_ESPECIFICO, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RESTRINGIR_ALTERACAO_QTDADE,    null, TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.COMBUSTIVELEX2019,              null, TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.REMESSA_NFCE,                   new List<string>() { "MS"}, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.USA_SETOR_NO_CONCILIAR,         null, TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),

                    new AtivacaoFuncionalidadeEspecial(
                        FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_ORCAMENTO,                                  new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),

                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.IMP_2_VIA_HOMOLOGACAO_PAF,      new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),

                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.COLETAR_DADOS_CHEQUE,           new List<string>() { "DF" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.IMPRIMIR_CHEQUES_IMPRESSORA,    new List<string>() { "DF" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RECURSOS_FUT,                   new List<string>() { "AL", "TO" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RECURSOS_AUTOMACAO,             new List<string>() { "PR" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RECURSOS_FILA2,                 new List<string>() { "PR", "RN", "GO", "MA" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CONTROLE_ENTRADA_ESTOQUE,       new List<string>() { "MT" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),

                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CONTINGENCIA_SCAN,              new List<string>() { "MG" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.MOBILE,                         new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.OPECF,                          new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),

                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.COMBUSTIVEL_GEROU_TESTE,        new List<string>() { "RO", "PR", "RS", "SC", "RN", "BA", "PE" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RECEBER_REAJUSTE_PRECO_AUTOMATICO, new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.ATIVADO),

                    //ED2292 PISCOFINS e CODIGO E CFOP
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EXIBIR_PISCOFINS_ALIQ_NULOS_PROD_CODCFOP, new List<string>() { "MG", "RR" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.OFERTANDO_PERSONALIZACOES_EM_EVOLUCAO, new List<string>() { "MS" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.DESATIVADO),
                    #endregion
                },
                #endregion

                ControleDocumentosFiscaisPermitidosPorUF = criarControleDocumentosFiscaisPermitidosPorUF(),

                LinhasMensagemPromocionalCupom = new List<string>()
                {
                    "www.sistema-exemplo.example",
                    "O software do posto inteligente",
                },

                VersaoSistema = ObterVersaoSistema().ToString(),
                #endregion
            };

            //em modo de desenvolvimento, acrescenta a UF onde realizamos testes da funcionalidade
            if (CacheDados.ModoDesenvolvimento && informacoesAplicativo.ControleAtivacaoFuncionalidadeEspecial.Any(x => x.Funcionalidade == FuncionalidadesEspeciais.RECURSOS_FILA2))
            { 
                // First cannot throw here because the Any check guarantees a RECURSOS_FILA2 entry.
                // That entry was constructed with a four-state list, so in development mode it
                // ends up naming PR, RN, GO, MA and RS.
                informacoesAplicativo.ControleAtivacaoFuncionalidadeEspecial.First(x => x.Funcionalidade == FuncionalidadesEspeciais.RECURSOS_FILA2).UFs.Add("RS");
            }

            // Picks which house fills the _PAFECF fields. UsarDadosBeltaroParaPAFECF is set to
            // true in the initializer above, so with the values shown the Beltaro data is copied.
            if (informacoesAplicativo.UsarDadosBeltaroParaPAFECF)
            {
                // This runs after the initializer on purpose: the source fields must already hold
                // their values, or the _PAFECF copies would receive null.
                informacoesAplicativo.CNPJ_SoftwareHouse_PAFECF = informacoesAplicativo.CNPJ_SoftwareHouse_Beltaro;
                informacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF = informacoesAplicativo.RazaoSocialSoftwareHouse_Beltaro;
                informacoesAplicativo.NomeFantasiaSoftwareHouse_PAFECF = informacoesAplicativo.NomeFantasiaSoftwareHouse_Beltaro;
                informacoesAplicativo.TelefoneSoftwareHouse_PAFECF = informacoesAplicativo.TelefoneSoftwareHouse_Beltaro;
                informacoesAplicativo.NomeContatoSoftwareHouse_PAFECF = informacoesAplicativo.NomeContatoSoftwareHouse_Beltaro;
                informacoesAplicativo.IE_SoftwareHouse_PAFECF = informacoesAplicativo.IE_SoftwareHouse_Beltaro;
                informacoesAplicativo.IM_SoftwareHouse_PAFECF = informacoesAplicativo.IM_SoftwareHouse_Beltaro;
                informacoesAplicativo.EnderecoSoftwareHouse_PAFECF = informacoesAplicativo.EnderecoSoftwareHouse_Beltaro;
                informacoesAplicativo.BairroSoftwareHouse_PAFECF = informacoesAplicativo.BairroSoftwareHouse_Beltaro;
                informacoesAplicativo.CidadeSoftwareHouse_PAFECF = informacoesAplicativo.CidadeSoftwareHouse_Beltaro;
                informacoesAplicativo.UFSoftwareHouse_PAFECF = informacoesAplicativo.UFSoftwareHouse_Beltaro;
                // The certification report number and its issue date are copied along with the
                // identity fields, so the _PAFECF report always belongs to the same house as the
                // CNPJ copied above.
                informacoesAplicativo.NumeroLaudoCertificacaoPAFECF_PAFECF = informacoesAplicativo.NumeroLaudoCertificacaoPAFECF_Beltaro;
                informacoesAplicativo.DataEmissaoLaudoCertificacaoPAFECF_PAFECF = informacoesAplicativo.DataEmissaoLaudoCertificacaoPAFECF_Beltaro;
            }
            else
            {
                // Copies the same thirteen fields as the branch above, field for field. A new
                // _PAFECF field has to be added to both branches, or one of the two choices leaves
                // it unset.
                informacoesAplicativo.CNPJ_SoftwareHouse_PAFECF = informacoesAplicativo.CNPJ_SoftwareHouse_Melnorel;
                informacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF = informacoesAplicativo.RazaoSocialSoftwareHouse_Melnorel;
                informacoesAplicativo.NomeFantasiaSoftwareHouse_PAFECF = informacoesAplicativo.NomeFantasiaSoftwareHouse_Melnorel;
                informacoesAplicativo.TelefoneSoftwareHouse_PAFECF = informacoesAplicativo.TelefoneSoftwareHouse_Melnorel;
                informacoesAplicativo.NomeContatoSoftwareHouse_PAFECF = informacoesAplicativo.NomeContatoSoftwareHouse_Melnorel;
                informacoesAplicativo.IE_SoftwareHouse_PAFECF = informacoesAplicativo.IE_SoftwareHouse_Melnorel;
                informacoesAplicativo.IM_SoftwareHouse_PAFECF = informacoesAplicativo.IM_SoftwareHouse_Melnorel;
                informacoesAplicativo.EnderecoSoftwareHouse_PAFECF = informacoesAplicativo.EnderecoSoftwareHouse_Melnorel;
                informacoesAplicativo.BairroSoftwareHouse_PAFECF = informacoesAplicativo.BairroSoftwareHouse_Melnorel;
                informacoesAplicativo.CidadeSoftwareHouse_PAFECF = informacoesAplicativo.CidadeSoftwareHouse_Melnorel;
                informacoesAplicativo.UFSoftwareHouse_PAFECF = informacoesAplicativo.UFSoftwareHouse_Melnorel;
                informacoesAplicativo.NumeroLaudoCertificacaoPAFECF_PAFECF = informacoesAplicativo.NumeroLaudoCertificacaoPAFECF_Melnorel;
                informacoesAplicativo.DataEmissaoLaudoCertificacaoPAFECF_PAFECF = informacoesAplicativo.DataEmissaoLaudoCertificacaoPAFECF_Melnorel;
            }

            // ER0206PAFECF is a different member from the UsarER0206_PAFECF property set in the
            // initializer, and only this flag chooses the standard version: 02.06 when set, 02.04
            // otherwise. The MG version is M002 in both cases.
            if (ER0206PAFECF)
            {
                informacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_Padrao = "02.06";
                informacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_MG = "M002";
            }
            else
            {
                informacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_Padrao = "02.04";
                informacoesAplicativo.VersaoEspecificacaoRequisitosPAFECF_MG = "M002";
            }
            

            //String utilizada por testes automatizados internos
            string versaoTeste = null;
            
            // Replaces VersaoSistema only when development mode is on and versaoTeste holds
            // non-blank text. A null or whitespace value keeps the version taken from
            // ObterVersaoSistema in the initializer.
            if (CacheDados.ModoDesenvolvimento && Util.IsNullOrTrimEmpty(versaoTeste) == false)
                informacoesAplicativo.VersaoSistema = versaoTeste;

            return informacoesAplicativo;
        }

        /// <summary>
        /// Builds the requirement profiles, each keyed by an IdentificacaoPerfil string and
        /// carrying the features that profile switches off. The keys must match the profile names
        /// used in criarControlePerfisPAFECFPorUF, because the two lists are tied together only by
        /// that text.
        /// </summary>
        private static List<PerfilRequisitosPAFECF> criarListaPerfisRequisitosPAFECF()
        {
            List<PerfilRequisitosPAFECF> lista = new List<PerfilRequisitosPAFECF>();

            PerfilRequisitosPAFECF perfilRequisitosPAFECF;

            //Sistemas que não ofertam PED_PRE_VENDA_COMO_ORCAMENTO, pré-venda, DAV e reajuste automático de preço
            perfilRequisitosPAFECF = new PerfilRequisitosPAFECF() { IdentificacaoPerfil = "MG" };
            // FuncionalidadesInativas is used straight after construction, so
            // PerfilRequisitosPAFECF must create that collection itself. The MG profile switches
            // off all four pre-sale modes plus automatic price adjustment.
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_ORCAMENTO);
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_PRE_VENDA);
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_DAV);
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_DAV_OS);
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.RECEBER_REAJUSTE_PRECO_AUTOMATICO);
            lista.Add(perfilRequisitosPAFECF);

            //Sistemas que não ofertam PED_PRE_VENDA_COMO_ORCAMENTO 
            //, mas o indicador fiscal não é OperadorECF, porquê não é usado a funcionalidade CONTROLE_ACESSO_USUARIOS_COMO_OPECFS.
            perfilRequisitosPAFECF = new PerfilRequisitosPAFECF() { IdentificacaoPerfil = "T" };
            // The variable was just reassigned to a new object, so these additions affect only the
            // T profile and not the MG profile already in the list.
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_ORCAMENTO);
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.OPECF);
            lista.Add(perfilRequisitosPAFECF);

            //Sistemas que não ofertam PED_PRE_VENDA_COMO_ORCAMENTO e PED_PRE_VENDA_COMO_COMANDA
            perfilRequisitosPAFECF = new PerfilRequisitosPAFECF() { IdentificacaoPerfil = "V" };
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_COMANDA);
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_ORCAMENTO);
            lista.Add(perfilRequisitosPAFECF);

            //Sistemas que não ofertam PED_PRE_VENDA_COMO_ORCAMENTO
            perfilRequisitosPAFECF = new PerfilRequisitosPAFECF() { IdentificacaoPerfil = "W" };
            // W switches off only the budget-style pre-sale mode, making it the smallest profile.
            // Both MS and PI map to it.
            perfilRequisitosPAFECF.FuncionalidadesInativas.Add(FuncionalidadesEspeciais.PED_PRE_VENDA_COMO_ORCAMENTO);

            lista.Add(perfilRequisitosPAFECF);

            // Returns four profiles in this order: MG, T, V and W. The list holds no ND entry.
            return lista;
        }

        /// <summary>
        /// Maps each listed state to a profile key. States absent here fall back to ND in
        /// obterPerfilPAFECFAtivo; this includes most of UFs_PAFECF, such as BA, RJ and RO.
        /// </summary>
        private static List<PerfilRequisitosPAFECFPorUF> criarControlePerfisPAFECFPorUF()
        {
            List<PerfilRequisitosPAFECFPorUF> lista = new List<PerfilRequisitosPAFECFPorUF>();
            // Each UF must appear only once. obterPerfilPAFECFAtivo takes the first match, so a
            // second entry for the same UF would never be read.
            lista.Add(new PerfilRequisitosPAFECFPorUF("MG", "MG"));
            lista.Add(new PerfilRequisitosPAFECFPorUF("MS", "W"));
            lista.Add(new PerfilRequisitosPAFECFPorUF("PI", "W"));
            // SC maps to V and TO maps to T. Only these five states get a profile other than ND.
            lista.Add(new PerfilRequisitosPAFECFPorUF("SC", "V"));
            lista.Add(new PerfilRequisitosPAFECFPorUF("TO", "T"));

            return lista;
        }

        /// <summary>
        /// Resolves the store's profile key. It looks up the registration UF, or the cached
        /// customer UF as a fallback, in ControlePerfisPAFECFPorUF. Examples: UF SC gives V, UF BA
        /// gives ND, and UF MG gives MG, or ND when geracaoRelatorio is true.
        /// </summary>
        private static string obterPerfilPAFECFAtivo(bool geracaoRelatorio)
        {
            string UF;

            // A missing registration object and a blank registration UF both fall through to
            // CacheDados.UFRegistroCliente, which may itself be blank. In that case the check
            // below yields ND.
            if (Sistema.Registro == null || Util.IsNullOrTrimEmpty(Sistema.Registro.UF))
                UF = CacheDados.UFRegistroCliente;
            else
                UF = Sistema.Registro.UF;

            // Returns ND when the settings are absent, the map is empty, the UF is blank or no
            // entry matches. The Any clause protects the First call below, which would throw on an
            // unmatched UF. The comparison is exact and case-sensitive, so lowercase sc would not
            // match SC.
            if (Sistema.InformacoesAplicativo != null
                && Util.IsNullOrEmpty(Sistema.InformacoesAplicativo.ControlePerfisPAFECFPorUF) == false
                && Util.IsNullOrTrimEmpty(UF) == false
                && Sistema.InformacoesAplicativo.ControlePerfisPAFECFPorUF.Any(c => c.UF == UF))
            {
                // Only the first entry for the UF is used, which is why
                // criarControlePerfisPAFECFPorUF must keep UFs distinct.
                string perfilResultado = Sistema.InformacoesAplicativo.ControlePerfisPAFECFPorUF.First(c => c.UF == UF).IdentificacaoPerfil;

                //Para a geração do relatório de vendas usar a "ND" pois não existe perfil específico MG-PAFECF definido
                if (perfilResultado == "MG" && geracaoRelatorio)
                    perfilResultado = "ND";

                return perfilResultado;
            }

            // ND is the shared fallback for every case where no profile could be resolved.
            return "ND";
        }

        /// <summary>
        /// Maps the IdentificacaoObrigatoria text of the first entry for the given UF onto the
        /// enum. If no entry matches, or the text is not one of the three exact spellings, the
        /// caller's nivelIdentificacao is returned unchanged. Example: an RJ entry reading
        /// CPF_CNPJ_Nome gives CPF_CNPJ_Nome, while an entry reading cpf_cnpj, or no RJ entry,
        /// gives the passed default. A null list makes FirstOrDefault throw ArgumentNullException.
        /// </summary>
        private static NivelIdentificacaoConsumidor NivelIdentificacao(string UF, List<ValorIdentificacaoObrigatoriaNFCE> valorIdentificacaoObrigatoriaNFCEs, NivelIdentificacaoConsumidor nivelIdentificacao)
        { 
            if(valorIdentificacaoObrigatoriaNFCEs.FirstOrDefault(d => d.UF == UF) != null)
            {
                // The lookup is repeated rather than stored. With several entries for one UF, both
                // calls still return the first one, so they agree.
                switch (valorIdentificacaoObrigatoriaNFCEs.FirstOrDefault(d => d.UF == UF).IdentificacaoObrigatoria)
                {
                    case "CPF_CNPJ_Nome_Endereco": return NivelIdentificacaoConsumidor.CPF_CNPJ_Nome_Endereco;
                    case "CPF_CNPJ_Nome":
                        return NivelIdentificacaoConsumidor.CPF_CNPJ_Nome;
                    case "CPF_CNPJ":
                        return NivelIdentificacaoConsumidor.CPF_CNPJ;
                    default:
                        break;
                }
            }
            // Also reached when the matched text falls into the default case, so unknown spellings
            // fall back silently instead of raising an error.
            return nivelIdentificacao;
        }
    }
}
