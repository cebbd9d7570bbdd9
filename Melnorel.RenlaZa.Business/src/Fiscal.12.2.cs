/*
 * Decides, for a state code (UF), which fiscal document types may be issued normally and in
 * contingency, which type is the default, whether the NFC-e DANFE must be printed and whether
 * PAF-ECF applies. The public checks resolve a UF, usually Sistema.Registro.UF, through
 * obterDocumentosFiscaisPermitidosPorUF. That method searches the definition list held in
 * Sistema.InformacoesAplicativo and keeps the last match in one static field that every check
 * shares. The private builders produce in-memory lists of per-UF document rules, PAF-ECF XML
 * submission services and PAF-ECF credential numbers.
 */
using AMS.TextUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Every member is static, so the cached definition is one value for the whole process. A check
    /// made for one UF replaces the definition that later checks for another UF would otherwise
    /// reuse.
    /// </summary>
    public class Fiscal
    {
        /// <summary>
        /// Deveria ser uma tabela do banco de dados, que poderia ser manipulada pelo TEMP2000
        /// </summary>
        private static DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF;

        /// <summary>
        /// Método temporário, pois deverá ir para a base de dados
        /// </summary>
        private static List<DefinicaoDocumentosFiscaisPermitidosPorUF> criarControleDocumentosFiscaisPermitidosPorUF()
        {
            // Each entry pairs a UF with its principal document types, its contingency types
            // (FS_DA or an empty list), its default type and, for most entries, the DANFE print
            // flag. Entry order matters only to the SP adjustment and to the fallback entry added
            // at the end.
            var controleDocumentosFiscaisPermitidosPorUF = new List<DefinicaoDocumentosFiscaisPermitidosPorUF>();
            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "AC",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "AL",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "AM",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "AP",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "BA",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = false,
            });

            // CE is one of the two entries whose default is SAT_CF_e. Its contingency list is
            // empty, so VerificarPermissaoGeracaoDocumentoFiscalContingencia returns false for any
            // type when CE is the current UF.
            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "CE",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.SAT_CF_e, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>(),
                DocumentoFiscalPadrao = TiposDocumentoFiscal.SAT_CF_e,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "GO",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "MA",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "MT",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = false,
            });

            // MS differs from the other FS_DA states because its default is NFCe rather than NFe.
            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "MS",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "PA",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "PB",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "PE",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "PR",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = false,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "RJ",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "RN",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "RO",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "RR",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "RS",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>() { TiposDocumentoFiscalContingencia.FS_DA },
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe,
                ImpressaoDanfeNFCeObrigatoria = true,
            });

            // SP allows only NFCe and SAT_CF_e here and has no contingency types. NFe is appended
            // to this list below, but only in development or general PAF-ECF mode.
            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "SP",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal> { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.SAT_CF_e },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>(),
                DocumentoFiscalPadrao = TiposDocumentoFiscal.SAT_CF_e
            });

            // TO allows NFCe and NFe but, like CE and SP, has an empty contingency list.
            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "TO",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe, TiposDocumentoFiscal.NFe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>(),
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFe
            });

            // This must run after the SP entry is added, because First throws when no element
            // matches. It changes only SP's principal list, so
            // VerificarPermissaoGeracaoDocumentoFiscal(NFe) for SP returns true in these modes and
            // false otherwise.
            if ((CacheDados.ModoDesenvolvimento || CacheDados.PafEcfGeral))
                controleDocumentosFiscaisPermitidosPorUF.First(x => x.UF == "SP").DocumentosFiscaisPermitidos_Principal.Add(TiposDocumentoFiscal.NFe);

            // The catch-all entry is added last. obterDocumentosFiscaisPermitidosPorUF looks it up
            // by the exact text "Padrao" when no real UF matches, and it then allows NFCe alone.
            controleDocumentosFiscaisPermitidosPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF()
            {
                UF = "Padrao",
                DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>() { TiposDocumentoFiscal.NFCe },
                DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>(),
                DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
            });

            return controleDocumentosFiscaisPermitidosPorUF;
        }

        /// <summary>
        /// UF matching trims and upper-cases both sides, so " sp" finds the "SP" entry. If the UF
        /// is unknown, the "Padrao" entry is cached instead. Because that cached entry's UF is
        /// "Padrao", the next call with the same unknown UF, say "XX", still differs from it and
        /// repeats the full lookup each time.
        /// </summary>
        private static DefinicaoDocumentosFiscaisPermitidosPorUF obterDocumentosFiscaisPermitidosPorUF(string uf)
        {
            // The result is cached in a static field after a successful lookup and reused while
            // later calls pass the same UF; another UF triggers a new lookup. A null result is not
            // cached, so the lookup is retried until the configuration is available.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null ||
                (!uf.IsNullOrTrimEmpty() && definicaoDocumentosFiscaisPermitidosPorUF.UF.ToUpper().Trim() != uf.ToUpper().Trim()))
            {
                // A blank uf with an empty cache arrives here and yields null. A blank uf with a
                // filled cache never enters this branch and receives the previous UF's definition.
                // A missing configuration also returns null and leaves the cache untouched.
                if (Sistema.InformacoesAplicativo == null || Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF == null || uf.IsNullOrTrimEmpty())
                    return null;

                // FirstOrDefault keeps the first match, so if a UF appears twice in the
                // configuration, the later entry is never used.
                definicaoDocumentosFiscaisPermitidosPorUF = Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF.FirstOrDefault(c => c.UF.ToUpper().Trim() == uf.ToUpper().Trim());
                // The fallback result may itself be null when the configuration has no "Padrao"
                // entry. In that case the field stays null and the next call looks up again.
                if (definicaoDocumentosFiscaisPermitidosPorUF == null)
                    definicaoDocumentosFiscaisPermitidosPorUF = Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF.FirstOrDefault(c => c.UF == "Padrao");
            }

            return definicaoDocumentosFiscaisPermitidosPorUF;
        }

        /// <summary>
        /// Returns true only when the current UF's principal list contains the requested type. For
        /// example, with the current UF "AC", NFCe and NFe return true and SAT_CF_e returns false.
        /// </summary>
        public static bool VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            // With no definition or no principal list, nothing may be generated, so the answer is
            // false.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null || definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal == null)
                return false;

            return definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal.Contains(tipoDocumentoFiscal);
        }

        /// <summary>
        /// RN 376 - Impressão do DANFE para NFC-e 
        /// Obsevação: A obrigatoriedade da impressão do DANFE em papel nas UF abaixo tem validade limitada, devendo ser revista em ato específico da
        /// UF até o prazo indicado em parênteses: AM (31/12/2016), CE (31/12/2017), PR (29/02/2017), RJ (31/12/2017) e TO (31/12/2016)
        /// </summary>
        public static bool VerificarObrigatoriedadeImpressaoDanfeNFCe()
        {
            // This check reads the same definition as the other checks, so it depends on
            // Sistema.Registro.UF being set before the call.
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            // When no definition can be resolved, printing is treated as required. This is the
            // opposite of the permission checks, which answer false.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null)
                return true;

            // The flag comes straight from the definition, for example false for BA, MT and PR and
            // true for AC.
            return definicaoDocumentosFiscaisPermitidosPorUF.ImpressaoDanfeNFCeObrigatoria;
        }

        /// <summary>
        /// Returns true only when the current UF's contingency list contains the type. FS_DA passes
        /// for most states but fails for CE, SP, TO and the "Padrao" fallback, whose lists are
        /// empty.
        /// </summary>
        public static bool VerificarPermissaoGeracaoDocumentoFiscalContingencia(TiposDocumentoFiscalContingencia tipoDocumentoFiscalContingencia)
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            // A null contingency list is treated the same as no permission.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null || definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Contingencia == null)
                return false;

            return definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Contingencia.Contains(tipoDocumentoFiscalContingencia);
        }

        /// <summary>
        /// The default is accepted only if it is NFCe, SAT_CF_e or NFe. A missing definition or any
        /// other value falls back to NFCe. For example, CE yields SAT_CF_e and an unknown UF
        /// resolved to "Padrao" yields NFCe.
        /// </summary>
        public static TiposDocumentoFiscal ObterTipoDocumentoFiscalPadraoUF()
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            if (definicaoDocumentosFiscaisPermitidosPorUF == null ||
                definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.NFCe && definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.SAT_CF_e && definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.NFe)
                return TiposDocumentoFiscal.NFCe;

            // Here the default is known to be one of the three accepted types.
            return definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao;
        }

        /// <summary>
        /// The answer depends on two sources: the UFs_PAFECF setting of the application, and the
        /// principal document types of the given UF rather than the registered UF.
        /// </summary>
        public static bool VerificarPAFECFObrigatorioUF(string uf)
        {
            // A UF absent from UFs_PAFECF, or no configuration at all, means PAF-ECF is not
            // required, whatever the document rules say.
            if (Sistema.InformacoesAplicativo == null || Sistema.InformacoesAplicativo.UFs_PAFECF.IsNullOrEmpty() || !Sistema.InformacoesAplicativo.UFs_PAFECF.Contains(uf))
                return false;

            // This passes the given uf, and obterDocumentosFiscaisPermitidosPorUF resolves the
            // definition for that UF.
            DefinicaoDocumentosFiscaisPermitidosPorUF DefinicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(uf);

            // A UF listed for PAF-ECF counts as requiring it when it has no definition or no
            // principal types. The lookup above also stores this UF's definition in the shared
            // cache. If it differs from Sistema.Registro.UF, the next ordinary check repeats its
            // lookup.
            if (DefinicaoDocumentosFiscaisPermitidosPorUF == null || DefinicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal.IsNullOrEmpty())
                return true;

            // The result is true only when every principal type is NFCe. The "Padrao" fallback,
            // which holds only NFCe, gives true. AC, which holds NFCe and NFe, gives false,
            // because NFe is not NFCe.
            return !DefinicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal.Any(d => d != TiposDocumentoFiscal.NFCe);
        }

        /// <summary>
        /// WebService para envio do XML de eventos, da cessação e renovação do PAF-ECF
        /// </summary>
        /// <returns></returns>
        private static List<ConfiguracaoURLEnvioXMLsPAFECF> criarConfiguracaoURLsEnvioXMLsPAFECF()
        {
            // Each entry pairs a UF with separate production and homologation web service
            // addresses, plus the date from which files go to each environment. The code builds
            // the list and returns it without filtering.
            var servicos = new List<ConfiguracaoURLEnvioXMLsPAFECF>();
            #region SC
            // SC is the only UF with a submission service in this list, so any lookup in it for
            // another UF would find nothing.
            servicos.Add(new ConfiguracaoURLEnvioXMLsPAFECF()
            {
                UF = "SC",
                URLWebServiceEnvioXMLs_Producao = "http://webservices.sef.sc.gov.br/wsDfeSiv/Recepcao.asmx",
                DataInicioEnvioArquivosParaWebServiceProducao = new DateTime(2018, 1, 8),

                URLWebServiceEnvioXMLs_Homologacao = "http://webservices.sathomologa.sef.sc.gov.br/wsDfeSiv/Recepcao.asmx",
                DataInicioEnvioArquivosParaWebServiceHomologacao = new DateTime(2017, 9, 20),
            });
            #endregion

            return servicos;
        }

        /// <summary>
        /// Número de credenciamento do PAF-ECF obtido junto à SEFAZ
        /// </summary>
        /// <returns></returns>
        private static List<ControleNumeroCredenciamentoPAFECF> criarControleNumerosCredenciamentoPAFECFPorUF()
        {
            // Credential numbers are kept as strings, so leading zeros such as those in the MG
            // value survive and values of different lengths need no numeric range.
            var numerosCredenciamento = new List<ControleNumeroCredenciamentoPAFECF>();

            #region CE
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "CE",
                NumeroCredenciamentoPAFECFNaSefaz = "5398"
            });
            #endregion
            #region ES
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "ES",
                NumeroCredenciamentoPAFECFNaSefaz = "0132010"
            });
            #endregion
            #region MS
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "MS",
                NumeroCredenciamentoPAFECFNaSefaz = "28371"
            });
            #endregion
            #region MG
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "MG",
                NumeroCredenciamentoPAFECFNaSefaz = "004545"
            });
            #endregion
            #region PR
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "PR",
                NumeroCredenciamentoPAFECFNaSefaz = "73052"
            });
            #endregion
            #region PE
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "PE",
                NumeroCredenciamentoPAFECFNaSefaz = "3003"
            });
            #endregion
            #region RJ
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "RJ",
                NumeroCredenciamentoPAFECFNaSefaz = "65144"
            });
            #endregion
            #region SC
            numerosCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "SC",
                NumeroCredenciamentoPAFECFNaSefaz = "1706900008334"
            });
            #endregion

            // The list holds one entry per UF: CE, ES, MS, MG, PR, PE, RJ and SC, in that order.
            return numerosCredenciamento;
        }
    }
}
