/*
 * Builds the fixed application configuration used for PAF-ECF and works out which requirements
 * profile applies to the current state (UF). ObterInformacoesAplicativoOficial fills a new
 * InformacoesAplicativo with two sets of software-house identification, per-state feature
 * activation rules and the lists made by the private builders. It then copies one of the two
 * identification sets into the _PAFECF fields. criarListaPerfisRequisitosPAFECF defines profiles
 * by identifier, each with the features it switches off, and criarControlePerfisPAFECFPorUF maps
 * state codes to those identifiers. obterPerfilPAFECFAtivo reads that mapping from
 * Sistema.InformacoesAplicativo, not from a fresh build, so it sees whatever configuration was
 * stored there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Each call builds a new instance and runs every nested builder again, so ER0204PAFECF is
        /// read at the moment of the call and two calls can differ if that value changes in
        /// between.
        /// </summary>
        public static InformacoesAplicativo ObterInformacoesAplicativoOficial()
        {
            // Only the _Beltaro and _Melnorel sets are filled in this initializer. The _PAFECF
            // fields are set after it because an object initializer cannot read other properties
            // of the object it is building. In ControleAtivacaoFuncionalidadeEspecial some entries
            // pass null as the state list and others an empty list. Those are different values, so
            // keep each as it is when editing. The state lists there are not limited to
            // UFs_PAFECF; PR and GO, for example, appear in them.
            InformacoesAplicativo informacoes = new InformacoesAplicativo()
            {
                UsarDadosBeltaroParaPAFECF = true,

                CNPJ_SoftwareHouse_Beltaro = "11222333000181",
                RazaoSocialSoftwareHouse_Beltaro = "Fornecedora Exemplo ME",
                NomeFantasiaSoftwareHouse_Beltaro = "Beltaro",
                TelefoneSoftwareHouse_Beltaro = "(11) 0000-0001",
                NomeContatoSoftwareHouse_Beltaro = "Fulano de Tal",
                IE_SoftwareHouse_Beltaro = "111111111111",
                IM_SoftwareHouse_Beltaro = "12345678",
                EnderecoSoftwareHouse_Beltaro = "Rua Exemplo, 100",
                BairroSoftwareHouse_Beltaro = "Bairro Exemplo",
                CidadeSoftwareHouse_Beltaro = "São Paulo",
                UFSoftwareHouse_Beltaro = "SP",
                NumeroLaudoCertificacaoPAFECF_Beltaro = "PSP0042017",
                DataEmissaoLaudoCertificacaoPAFECF_Beltaro = new DateTime(2017, 03, 20),

                CNPJ_SoftwareHouse_Melnorel = "44555666000172",
                RazaoSocialSoftwareHouse_Melnorel = "Desenvolvedora Modelo SA",
                NomeFantasiaSoftwareHouse_Melnorel = "MELNOREL",
                TelefoneSoftwareHouse_Melnorel = "(19) 0000-0002",
                NomeContatoSoftwareHouse_Melnorel = "Beltrano Exemplo",
                IE_SoftwareHouse_Melnorel = "222222222222",
                IM_SoftwareHouse_Melnorel = "1234",
                EnderecoSoftwareHouse_Melnorel = "Avenida Modelo, 200",
                BairroSoftwareHouse_Melnorel = "Jardim Modelo",
                CidadeSoftwareHouse_Melnorel = "Campinas",
                UFSoftwareHouse_Melnorel = "SP",
                NumeroLaudoCertificacaoPAFECF_Melnorel = "PSP0272016",
                DataEmissaoLaudoCertificacaoPAFECF_Melnorel = new DateTime(2016, 11, 25),

                HabilitarMensagemCupomEspecificaUF = true,

                PermissoesEspeciais = criarRegrasPermissoesEspeciais(),

                NomeSistemaCertificacaoPAFECF = "Posto Fácil",
                VersaoEspecificacaoRequisitosPAFECF_Padrao = "02.04",
                VersaoEspecificacaoRequisitosPAFECF_MG = "M002",
                UFs_PAFECF = new List<string>()
                {
                    "AL", "AP", "BA", "CE", "DF", "ES", "MA", "MG", "MS", "PB", "PE", "PI", "RJ", "RN", "RO", "RR", "SC", "SE", "TO"
                },

                PerfisRequisitosPAFECF = criarListaPerfisRequisitosPAFECF(),
                ControlePerfisPAFECFPorUF = criarControlePerfisPAFECFPorUF(),
                ConfiguracaoURLsEnvioXMLsPAFECF = criarConfiguracaoURLsEnvioXMLsPAFECF(),
                NumerosCredenciamentoPAFECFPorUF = criarControleNumerosCredenciamentoPAFECFPorUF(),
                ControleAtivacaoFuncionalidadeEspecial = new List<AtivacaoFuncionalidadeEspecial>()
                {
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ModoDemo, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ConfiguracaoUFAtivacao, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.IdentificacaoUsuarioTela, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.TesteChavesPrivadasPub, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.PermissoesEspeciais, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.DocumentosNaoFiscaisReferenciadosCF, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ObservacoesNaEmissaoCF, new List<string>() { "MS" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CodigoEANNaEmissaoCF, null, TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF, new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RetornarSomenteProdutosMarcadosParaPesoMenu, new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ExtratoBancarioFlexivel, new List<string>() { "DF" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CPFEncerrantesFlexivel, new List<string>() { "DF" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.SepararProdutoMecanicoDeEletronico, new List<string>() { "AL", "TO" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ENCERRANTECOMPROD, new List<string>() { "PR" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.TProdutosGNatural, new List<string>() { "PR", "RN", "GO", "MA" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.TProdutosGLiquefeito, new List<string>() { "MT" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.TProdutosNumerico, new List<string>() { "MG" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NumeroSerieRegraEletronicoFixo, new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.PlacaRegraEletronicoFixo, new List<string>(), TiposPadraoAtivacaoFuncionalidadesEspeciais.SemPadraoDefinido),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ContadorAberturaGavetaPorDia, new List<string>() { "RO", "PR", "RS", "SC", "MS", "RN", "BA" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                    new AtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.TotalTurnoPorRegraPostoUAU, new List<string>() { "AL", "AM", "CE", "DF", "MT", "PA", "PB", "RJ", "RN", "SP" }, TiposPadraoAtivacaoFuncionalidadesEspeciais.SomenteSeEstaoErradas),
                },
                ControleDocumentosFiscaisPermitidosPorUF = criarControleDocumentosFiscaisPermitidosPorUF(),

                LinhasMensagemPromocionalCupom = new List<string>()
                {
                    "www.produto.example",
                    "O software do posto inteligente"
                },

                VersaoSistema = ObterVersaoSistema().ToString()
            };

            // All thirteen identification fields, including the certification report number and
            // date, are copied from a single source. This keeps the _PAFECF values from mixing the
            // two sets. A field added to one set must be copied in both branches.
            if (informacoes.UsarDadosBeltaroParaPAFECF)
            {
                informacoes.CNPJ_SoftwareHouse_PAFECF = informacoes.CNPJ_SoftwareHouse_Beltaro;
                informacoes.RazaoSocialSoftwareHouse_PAFECF = informacoes.RazaoSocialSoftwareHouse_Beltaro;
                informacoes.NomeFantasiaSoftwareHouse_PAFECF = informacoes.NomeFantasiaSoftwareHouse_Beltaro;
                informacoes.TelefoneSoftwareHouse_PAFECF = informacoes.TelefoneSoftwareHouse_Beltaro;
                informacoes.NomeContatoSoftwareHouse_PAFECF = informacoes.NomeContatoSoftwareHouse_Beltaro;
                informacoes.IE_SoftwareHouse_PAFECF = informacoes.IE_SoftwareHouse_Beltaro;
                informacoes.IM_SoftwareHouse_PAFECF = informacoes.IM_SoftwareHouse_Beltaro;
                informacoes.EnderecoSoftwareHouse_PAFECF = informacoes.EnderecoSoftwareHouse_Beltaro;
                informacoes.BairroSoftwareHouse_PAFECF = informacoes.BairroSoftwareHouse_Beltaro;
                informacoes.CidadeSoftwareHouse_PAFECF = informacoes.CidadeSoftwareHouse_Beltaro;
                informacoes.UFSoftwareHouse_PAFECF = informacoes.UFSoftwareHouse_Beltaro;
                informacoes.NumeroLaudoCertificacaoPAFECF_PAFECF = informacoes.NumeroLaudoCertificacaoPAFECF_Beltaro;
                informacoes.DataEmissaoLaudoCertificacaoPAFECF_PAFECF = informacoes.DataEmissaoLaudoCertificacaoPAFECF_Beltaro;
            }
            else
            {
                // Mirrors the branch above field for field, using the _Melnorel values instead.
                informacoes.CNPJ_SoftwareHouse_PAFECF = informacoes.CNPJ_SoftwareHouse_Melnorel;
                informacoes.RazaoSocialSoftwareHouse_PAFECF = informacoes.RazaoSocialSoftwareHouse_Melnorel;
                informacoes.NomeFantasiaSoftwareHouse_PAFECF = informacoes.NomeFantasiaSoftwareHouse_Melnorel;
                informacoes.TelefoneSoftwareHouse_PAFECF = informacoes.TelefoneSoftwareHouse_Melnorel;
                informacoes.NomeContatoSoftwareHouse_PAFECF = informacoes.NomeContatoSoftwareHouse_Melnorel;
                informacoes.IE_SoftwareHouse_PAFECF = informacoes.IE_SoftwareHouse_Melnorel;
                informacoes.IM_SoftwareHouse_PAFECF = informacoes.IM_SoftwareHouse_Melnorel;
                informacoes.EnderecoSoftwareHouse_PAFECF = informacoes.EnderecoSoftwareHouse_Melnorel;
                informacoes.BairroSoftwareHouse_PAFECF = informacoes.BairroSoftwareHouse_Melnorel;
                informacoes.CidadeSoftwareHouse_PAFECF = informacoes.CidadeSoftwareHouse_Melnorel;
                informacoes.UFSoftwareHouse_PAFECF = informacoes.UFSoftwareHouse_Melnorel;
                informacoes.NumeroLaudoCertificacaoPAFECF_PAFECF = informacoes.NumeroLaudoCertificacaoPAFECF_Melnorel;
                informacoes.DataEmissaoLaudoCertificacaoPAFECF_PAFECF = informacoes.DataEmissaoLaudoCertificacaoPAFECF_Melnorel;
            }

            string versao = null;

            if (CacheDados.ModoDesenvolvimento && !Util.IsNullOrTrimEmpty(versao))
            {
                informacoes.VersaoSistema = versao;
            }

            return informacoes;
        }

        /// <summary>
        /// Returns nine profiles, each an identifier plus the features it deactivates. These
        /// identifiers are the values that criarControlePerfisPAFECFPorUF maps states to and that
        /// obterPerfilPAFECFAtivo returns, so renaming one here means changing it there too.
        /// LinhasQuebrasDiscriminacaoNaEmissaoCF is inactive in every profile except Y and Z.
        /// </summary>
        private static List<PerfilRequisitosPAFECF> criarListaPerfisRequisitosPAFECF()
        {
            List<PerfilRequisitosPAFECF> lista = new List<PerfilRequisitosPAFECF>();

            // One variable is reused for all profiles. Each profile is fully built and added to
            // the list before the next assignment, so the list holds distinct objects.
            PerfilRequisitosPAFECF perfil;

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "MG",
            };
            // AddRange relies on FuncionalidadesInativas already being a list created by the
            // PerfilRequisitosPAFECF constructor. MG is the only profile with four inactive
            // features; all others have one or two.
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF,
                FuncionalidadesEspeciais.IdentificacaoConsumidorNaEmissaoCF,
                FuncionalidadesEspeciais.DescontoAcrescimoNaEmissaoCF,
                FuncionalidadesEspeciais.CancelamentoItemNaEmissaoCF
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "R",
            };
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF,
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "S",
            };
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF,
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "T",
            };
            // T and U deactivate the same two features. They stay separate identifiers because the
            // state mapping refers to each one by name (TO maps to T and DF to U).
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF,
                FuncionalidadesEspeciais.PlacaRegraEletronicoFixo,
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "U",
            };
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF,
                FuncionalidadesEspeciais.PlacaRegraEletronicoFixo,
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "V",
            };
            // V is the only profile that deactivates ArredondamentoNaEmissaoCF.
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.ArredondamentoNaEmissaoCF,
                FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF,
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "W",
            };
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.LinhasQuebrasDiscriminacaoNaEmissaoCF,
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "Y",
            };
            // Y and Z are the only profiles that deactivate
            // RetornarSomenteProdutosMarcadosParaPesoMenu, and Y also deactivates
            // UnidadeMedidaNaEmissaoCF.
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.RetornarSomenteProdutosMarcadosParaPesoMenu,
                FuncionalidadesEspeciais.UnidadeMedidaNaEmissaoCF,
            });
            lista.Add(perfil);

            perfil = new PerfilRequisitosPAFECF()
            {
                IdentificacaoPerfil = "Z",
            };
            perfil.FuncionalidadesInativas.AddRange(new FuncionalidadesEspeciais[]
            {
                FuncionalidadesEspeciais.RetornarSomenteProdutosMarcadosParaPesoMenu,
            });
            lista.Add(perfil);

            return lista;
        }

        /// <summary>
        /// Returns state-to-profile pairs, with the state code first and a profile identifier from
        /// criarListaPerfisRequisitosPAFECF second. Every identifier used in either branch exists
        /// in that profile list. A state with no pair here makes obterPerfilPAFECFAtivo return
        /// "ND".
        /// </summary>
        private static List<PerfilRequisitosPAFECFPorUF> criarControlePerfisPAFECFPorUF()
        {
            List<PerfilRequisitosPAFECFPorUF> lista = new List<PerfilRequisitosPAFECFPorUF>();

            // ER0204PAFECF chooses between two fixed mappings. With it, 11 states are listed and
            // MG maps to its own MG profile. Without it, 13 states are listed, MG is absent and 8
            // of them map to W. For example, DF gives U with the flag and W without it, while BA
            // gives Z either way.
            if (ER0204PAFECF)
            {
                lista.Add(new PerfilRequisitosPAFECFPorUF("MG", "MG"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("BA", "Z"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("DF", "U"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("ES", "Y"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("GO", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("MA", "S"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("MS", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("PB", "Y"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("RJ", "R"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("SC", "V"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("TO", "T"));
            }
            else
            {
                // This mapping never uses the MG, R, S, T or U profiles.
                lista.Add(new PerfilRequisitosPAFECFPorUF("AM", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("BA", "Z"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("DF", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("ES", "Y"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("GO", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("MA", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("MS", "V"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("PB", "Y"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("PE", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("RJ", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("RR", "W"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("SC", "V"));
                lista.Add(new PerfilRequisitosPAFECFPorUF("TO", "W"));
            }

            return lista;
        }

        /// <summary>
        /// Returns the profile identifier for the state in use, or "ND" when none can be found. Set
        /// geracaoRelatorio to true when the result is for report generation, which changes the
        /// answer for MG only.
        /// </summary>
        private static string obterPerfilPAFECFAtivo(bool geracaoRelatorio)
        {
            string uf;
            // The registry state takes priority. The cached client state is used only when
            // Registro is null or its UF is blank.
            if (Sistema.Registro != null && !Util.IsNullOrTrimEmpty(Sistema.Registro.UF))
            {
                uf = Sistema.Registro.UF;
            }
            else
            {
                // This fallback may also be blank, which leads to "ND" in the check below.
                uf = CacheDados.UFRegistroCliente;
            }

            // Any one of these conditions gives "ND": no stored configuration, an empty mapping,
            // no state, or a state with no entry. The null check comes first, so the later members
            // are never read on a null object. Checking with Any before First lets the First call
            // below run without throwing.
            if (Sistema.InformacoesAplicativo == null || Sistema.InformacoesAplicativo.ControlePerfisPAFECFPorUF.IsNullOrEmpty() || Util.IsNullOrTrimEmpty(uf)
                || !Sistema.InformacoesAplicativo.ControlePerfisPAFECFPorUF.Any(c => c.UF == uf))
            {
                return "ND";
            }

            // Takes the first matching entry, and each branch of the mapping lists a state only
            // once. The comparison is exact, so a lowercase or space-padded UF finds no match and
            // returns "ND" from the check above.
            string perfil = Sistema.InformacoesAplicativo.ControlePerfisPAFECFPorUF.First(c => c.UF == uf).IdentificacaoPerfil;

            // In report generation, MG is turned into "ND" and every other profile is returned
            // unchanged. For example, with ER0204PAFECF on and state MG, a normal call returns
            // "MG" but a call with geracaoRelatorio true returns "ND".
            if (perfil == "MG" && geracaoRelatorio)
            {
                perfil = "ND";
            }

            // The result is a profile identifier such as "W" or "Z", or "ND". Callers that look up
            // the profile list by this value must handle "ND", which matches no profile defined in
            // criarListaPerfisRequisitosPAFECF.
            return perfil;
        }    
    }
}
