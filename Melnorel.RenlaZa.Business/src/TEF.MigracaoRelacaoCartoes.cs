/*
 * Converts the card-code mapping file RelacaoCartoes.txt once, when Sistema.DTEFInicializado is
 * true, so that each recognised card line carries the DTEF codes, and records a checkpoint so the
 * conversion never runs twice. verificarMigracaoRelacaoCartoesTXT reads the file and keeps a
 * backup copy. It matches each key line against the table built by
 * criarListaMigracaoConfiguracoesRelacaoCartoesTXT and gathers lines per section, which
 * incluirLinhasConvertidasRelacaoCartoesTXT flushes into the new file at each section boundary.
 * Separately, VerificarFormaPagamentoArquivoCFG maps a transaction's institution name to a receipt
 * payment code read from cfwin.cfg. preencherNumCupom writes the fiscal document number into the
 * card slip text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.TEFDiscado;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        #region Atributos
        /// <summary>
        /// Indica se o gerenciador padrão está suportando a opção da operação TicketCar (SiTef dll) 
        /// </summary>
        private static bool utilizaTicketCarSiTef = false;
        /// <summary>
        /// Indica se o gerenciador padrão está suportando a opção da operação ValeCard (SiTef dll) 
        /// </summary>
        private static bool utilizaValeCardSiTef = false;

        public static string NomeArquivoControlePendenciaTEFDiscado = "OperacaoFinalizadaTransacaoPendente.sys";
        #endregion

        #region Auxiliares

        private static List<GerenciadorTEFDiscado> gerenciadoresTEFDiscadoInicializados = null;


        /// <summary>
        /// One row of the conversion table. Old names are matched by exact equality after ToUpper,
        /// not by prefix, and an empty name list means the row can only be reached through a
        /// bracketed numeric code. A null CodigosCartaoParaSiTefMultiBandeira means the row can
        /// only be reached by name. CodigosCartaoParaDTEF is what replaces the key on the left side
        /// of a converted line.
        /// </summary>
        class ItemMigracaoConfiguracaoCartao
        {
            /// <summary>
            /// The params array is copied into a new list, so a row with no DTEF codes gets an
            /// empty list rather than null.
            /// </summary>
            public ItemMigracaoConfiguracaoCartao(String descricaoCartao, List<String> nomesCartaoConfiguradoParaOutroTEF, List<int> codigosCartaoParaSiTefMultiBandeira, params int[] codigosCartaoParaDTEF)
            {
                this.DescricaoCartao = descricaoCartao;
                this.NomesCartaoConfiguradoParaOutroTEF = nomesCartaoConfiguradoParaOutroTEF;
                this.CodigosCartaoParaSiTefMultiBandeira = codigosCartaoParaSiTefMultiBandeira;
                this.CodigosCartaoParaDTEF = codigosCartaoParaDTEF.ToList();
            }

            /// <summary>
            /// Wraps the single old name in a one-element list so that lookups treat both
            /// constructors the same way.
            /// </summary>
            public ItemMigracaoConfiguracaoCartao(String descricaoCartao, string nomeCartaoConfiguradoParaOutroTEF, List<int> codigosCartaoParaSiTefMultiBandeira, params int[] codigosCartaoParaDTEF)
            {
                this.DescricaoCartao = descricaoCartao;
                this.NomesCartaoConfiguradoParaOutroTEF = new List<String>() { nomeCartaoConfiguradoParaOutroTEF };
                this.CodigosCartaoParaSiTefMultiBandeira = codigosCartaoParaSiTefMultiBandeira;
                this.CodigosCartaoParaDTEF = codigosCartaoParaDTEF.ToList();
            }

            public String DescricaoCartao { get; set; }

            public List<String> NomesCartaoConfiguradoParaOutroTEF { get; set; }

            public List<int> CodigosCartaoParaSiTefMultiBandeira { get; set; }

            public List<int> CodigosCartaoParaDTEF { get; set; }
        }

        /// <summary>
        /// Verifica se o arquivo RelacaoCartoes.txt existe e se está na configuração anterior (direcionado para a TEF antiga) 
        /// </summary>
        private static void verificarMigracaoRelacaoCartoesTXT()
        {
            // Returning here, before the checkpoint at the end is written, means that a later call
            // made while DTEF is initialised will still convert the file.
            if (!Sistema.DTEFInicializado) //Se o D-TEF estiver sendo usado, é necessário converter...
                return;

            // The checkpoint value "1" is what makes the conversion one-time; it is written at the
            // end even when there was nothing to convert.
            if (Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.FoiMigradoCheckPointRelacaoCartoes) == "1")
                return;

            String nomeArqRelacaoCartoes = Path.Combine(Util.PastaExecutavel, "RelacaoCartoes.txt");

            // This marker is written as the first line of the converted file and is compared
            // against that first line below. A file that already starts with it is never converted
            // a second time, even if the checkpoint was lost.
            const string TEXTO_CONTROLE_MIGRACAO = ";Arquivo adaptado automaticamente na migração para o D-TEF";

            if (File.Exists(nomeArqRelacaoCartoes))
            {
                // The file is read as UTF-7 here and written as code page 1252 at the end. Accents
                // are stripped from every line that is kept, so the output carries no accented
                // text either way.
                String[] conteudoArqRelacaoCartoes = File.ReadAllLines(nomeArqRelacaoCartoes, Encoding.UTF7);

                // An empty file, or one whose first line equals the marker after accents are
                // stripped and the text is trimmed, skips conversion but still reaches the
                // checkpoint below.
                if (!Util.IsNullOrEmpty(conteudoArqRelacaoCartoes) &&
                    Util.RemoverAcentos(conteudoArqRelacaoCartoes[0]).Trim() != Util.RemoverAcentos(TEXTO_CONTROLE_MIGRACAO).Trim())
                {
                    #region Cria cópia de backup
                    // The backup overwrites any earlier RelacaoCartoes_Anterior.txt. It is taken
                    // before anything else changes, so the original content survives even if the
                    // rewrite fails later.
                    File.Copy(nomeArqRelacaoCartoes, Path.Combine(Util.PastaExecutavel, "RelacaoCartoes_Anterior.txt"), true);
                    #endregion

                    // The table is rebuilt on every call; the order of its rows matters because
                    // every lookup takes the first match.
                    List<ItemMigracaoConfiguracaoCartao> getConfiguracaoCartoes = criarListaMigracaoConfiguracoesRelacaoCartoesTXT();

                    #region Vai lendo o arquivo e montando as novas linhas!
                    // linhasConteudoArqSecaoAtual holds the original lines of the current section
                    // and linhasNovasSecaoAtual holds its converted lines. Both are emptied each
                    // time a section is flushed. novasLinhasConteudoArq is the whole output,
                    // starting with the marker.
                    List<String> linhasConteudoArqSecaoAtual = new List<String>();
                    List<String> linhasNovasSecaoAtual = new List<String>();
                    List<String> novasLinhasConteudoArq = new List<String>();

                    //Cria a seguinte linha como cabeçalho da Tabela de TEF
                    novasLinhasConteudoArq.Add(Util.RemoverAcentos(TEXTO_CONTROLE_MIGRACAO).Trim());

                    foreach (String linha in conteudoArqRelacaoCartoes)
                    {
                        // Blank lines are dropped, so the blank spacing in the output comes only
                        // from the lines this method adds itself.
                        if (Util.IsNullOrTrimEmpty(linha))
                            continue;
                        // The untrimmed line must both start with '[' and end with ']'. A key line
                        // such as "[33] = 4" ends with '4', so it is handled as a card line and
                        // not as a section header.
                        bool ehValorSecao = (linha.StartsWith("[") && linha.EndsWith("]"));

                        // The lines collected so far belong to the previous section, or to the
                        // area before the first header. They must be flushed before the new header
                        // is written, or they would appear under the wrong section.
                        if (ehValorSecao)
                        {
                            //Preenche as informações da linhas de sessão anteriores e atuais
                            incluirLinhasConvertidasRelacaoCartoesTXT(ref linhasConteudoArqSecaoAtual, ref linhasNovasSecaoAtual, ref novasLinhasConteudoArq);

                            novasLinhasConteudoArq.Add(String.Empty);
                            novasLinhasConteudoArq.Add(String.Empty);
                            novasLinhasConteudoArq.Add(Util.RemoverAcentos(linha).Trim());

                        }
                        else
                        {
                            // Every non-header line is kept in the pre-existing block, including
                            // comments and lines that match no row, so nothing from the original
                            // is lost.
                            linhasConteudoArqSecaoAtual.Add(Util.RemoverAcentos(linha).Trim());

                            if (!linha.TrimStart().StartsWith(";")) //Não é comentário
                            {
                                //Verifica se tem comentário
                                String comentario = null;
                                String valorLinhaSecaoAtual = linha;
                                // Text from the first ';' onward is treated as an inline comment
                                // and keeps its ';'. It is appended after the row description in
                                // the converted line.
                                int indCaracComentario = linha.IndexOf(';');
                                if (indCaracComentario > -1)
                                {
                                    comentario = linha.Substring(indCaracComentario);
                                    valorLinhaSecaoAtual = linha.Substring(0, indCaracComentario).Trim();
                                }

                                //Procura identificar os códigos dos cartões
                                String[] arrValoresLinha = valorLinhaSecaoAtual.Split(new char[] { '=', ':' });
                                if (arrValoresLinha.Length == 2)
                                {
                                    // The key is upper-cased for the name match, while the value
                                    // on the right is carried over unchanged into the converted
                                    // line.
                                    String nomeCartao = arrValoresLinha[0].Trim().ToUpper();
                                    String codigoCartao = arrValoresLinha[1].Trim();

                                    if (!Util.IsNullOrTrimEmpty(nomeCartao))
                                    {
                                        ItemMigracaoConfiguracaoCartao configCartao =
                                            getConfiguracaoCartoes.FirstOrDefault(
                                                i => i.NomesCartaoConfiguradoParaOutroTEF.Any(
                                                    n => n.ToUpper() == nomeCartao));

                                        // Fallback when no row name matches. A key that contains
                                        // '|' is matched by the name found after the first '|'. A
                                        // key that contains brackets is matched by the integer
                                        // between the first '[' and the first ']', checked against
                                        // the rows' multi-brand code lists.
                                        if (configCartao == null)  //Tenta identificar usando o código BIN do cartão => [Codigo BIN Cartao] ou [SiTefBandeira|CodigoBinCartao]
                                        {
                                            if (nomeCartao.Contains('|'))
                                            {
                                                // For a key "X|NAME", only "NAME" is compared with
                                                // the rows' names. Any text after a second '|' is
                                                // ignored.
                                                nomeCartao = nomeCartao.Split('|')[1];
                                                if (!Util.IsNullOrTrimEmpty(nomeCartao))
                                                    configCartao =
                                                        getConfiguracaoCartoes.FirstOrDefault(
                                                            i => i.NomesCartaoConfiguradoParaOutroTEF.Any(
                                                                n => n.ToUpper() == nomeCartao));
                                            }
                                            else if (nomeCartao.Contains('[') && nomeCartao.Contains(']'))
                                            {
                                                int indColInicio = nomeCartao.IndexOf('[');
                                                int indColFim = nomeCartao.IndexOf(']');
                                                if (indColFim > indColInicio)
                                                {
                                                    // For the key "[33]", indColInicio is 0 and
                                                    // indColFim is 3, so Substring(1, 2) gives "33".
                                                    // That value is compared as the integer 33; zero or
                                                    // a negative result skips the lookup.
                                                    nomeCartao = nomeCartao.Substring(indColInicio + 1, indColFim - indColInicio - 1);
                                                    if (Util.ToInt32(nomeCartao) > 0)
                                                        configCartao = getConfiguracaoCartoes.FirstOrDefault(
                                                            i => i.CodigosCartaoParaSiTefMultiBandeira != null &&
                                                                i.CodigosCartaoParaSiTefMultiBandeira.Any(n => n == Util.ToInt32(nomeCartao)));
                                                }
                                            }
                                        }

                                        if (configCartao != null)
                                        {
                                            // Worked example: the line "NAME = 5 ;old" matched to
                                            // a row whose DTEF codes are 101 and 102 and whose
                                            // description is D becomes "101,102 = 5 ;D ;old".
                                            // Without an inline comment, the trailing space is
                                            // trimmed away.
                                            String novaLinha = Util.RemoverAcentos(
                                                    String.Format("{0} = {1} ;{2} {3}", String.Join(",", configCartao.CodigosCartaoParaDTEF),
                                                        codigoCartao, configCartao.DescricaoCartao, comentario)).Trim();

                                            // Identical converted lines within one section are
                                            // written only once. This happens, for example, when
                                            // two old names of the same row map to the same value.
                                            if (!linhasNovasSecaoAtual.Contains(novaLinha))
                                                linhasNovasSecaoAtual.Add(novaLinha);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    //Gera as informações do último item da lista
                    incluirLinhasConvertidasRelacaoCartoesTXT(ref linhasConteudoArqSecaoAtual, ref linhasNovasSecaoAtual, ref novasLinhasConteudoArq);
                    #endregion

                    #region Grava o novo arquivo RelacaoCartoes.txt
                    // The original file is overwritten in place; the only copy of the old content
                    // is the backup taken above.
                    File.WriteAllLines(nomeArqRelacaoCartoes, novasLinhasConteudoArq, Encoding.GetEncoding(1252));
                    #endregion
                }
            }

            #region Grava Chech Point de que já foi migrado
            // Reached also when the file is missing or was already marked, so a missing file is
            // never looked for again.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.FoiMigradoCheckPointRelacaoCartoes, "1", true);
            #endregion
        }

        /// <summary>
        /// Appends the pre-existing block, then the converted block, each preceded by a blank line
        /// and a comment heading, and clears both section lists. The cleared lists are what stop a
        /// section's lines from being written again at the next flush. An empty list adds nothing,
        /// so a section with no matches gets only its original lines.
        /// </summary>
        private static void incluirLinhasConvertidasRelacaoCartoesTXT(ref List<String> linhasPreExistentesSecaoAtual, ref List<String> linhasNovasSecaoAtual, ref List<String> linhasNovoArq)
        {
            if (!Util.IsNullOrEmpty(linhasPreExistentesSecaoAtual))
            {
                linhasNovoArq.Add(String.Empty);
                linhasNovoArq.Add(Util.RemoverAcentos(";Conteúdo pré-existente:").Trim());
                foreach (var linha in linhasPreExistentesSecaoAtual)
                    linhasNovoArq.Add(linha);

                linhasPreExistentesSecaoAtual.Clear();
            }

            if (!Util.IsNullOrEmpty(linhasNovasSecaoAtual))
            {
                linhasNovoArq.Add(String.Empty);
                linhasNovoArq.Add(Util.RemoverAcentos(";Conteúdo adaptado para D-TEF:").Trim());
                foreach (var linha in linhasNovasSecaoAtual)
                    linhasNovoArq.Add(linha);

                linhasNovasSecaoAtual.Clear();
            }
        }

        /// <summary>
        /// Builds the conversion table in a fixed order. Because every lookup uses FirstOrDefault,
        /// a name or multi-brand code that appears in more than one row resolves to the earliest
        /// row. SiTefBandeira.SoroCred, for example, appears both in the row at the Sorocred entry
        /// and in a later row, and the earlier row is the one used.
        /// </summary>
        private static List<ItemMigracaoConfiguracaoCartao> criarListaMigracaoConfiguracoesRelacaoCartoesTXT()
        {
            List<ItemMigracaoConfiguracaoCartao> getConfiguracaoCartoes = new List<ItemMigracaoConfiguracaoCartao>();

            #region TEFs SiTef

            #region Códigos de cartão com SiTef e D-TEF (esse último também de forma multibandeira ou não)
            // A row with several DTEF codes writes them all, comma-joined, as the new key; the
            // trailing comment tells what each code is for.
            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Aura/GetNetAura", //AURA
                    "AURA", new List<int> { (int)SiTefBandeira.Aura },
                    8, 85)); //normal e parcelado sem juros

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Cabal/GetNetCabal", // CABAL
                    new List<String> { "CABAL CREDITO", "CABAL DEBITO", "CABAL" },
                    new List<int> { (int)SiTefBandeira.Cabal, (int)SiTefBandeira.CabalDebito, (int)SiTefBandeira.TicketCabal },
                    51, 87)); //normal e PreAutorizado

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Diners", //DINERS
                    "DINERS", new List<int>() { (int)SiTefBandeira.Diners },
                    71));

            // A null multi-brand list means this row is matched only by the name given.
            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("ExpansivaAvista",// Expansiva
                    "AVISTA", null,
                    74));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Goodcard/GetNetGoodcard", // GOODCARD
                    new List<String> { "GOODCAR", "GOOD CAR", "GOODCARD", "GOOD CARD" },
                    null,
                    99, 89)); //normal e PreAutorizado

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Hipercard",// HIPERCARD
                    "HIPERCARD", new List<int>() { (int)SiTefBandeira.Hipercard },
                    101, 102)); //normal e parcelado sem juros

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Maestro/MaestroC", // MAESTRO
                    new List<String> { "MASTER MAESTRO", "MAESTRO", "MASTERCARD D", "MASTERCARD DEBIT", "MAESTROCP" },
                    new List<int> { (int)SiTefBandeira.MasterDebito },
                    111, 112));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Mastercard", // MASTERCARD
                    new List<String> { "MASTERCARD", "MASTERCARD C" },
                    new List<int> { (int)SiTefBandeira.Mastercard },
                    113));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Planvale",// Planvale
                    "PLANVALE", new List<int> { (int)SiTefBandeira.Planvale },
                    128));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Sorocred/GetNetSorocred", // Sorocred
                    "SOROCRED", new List<int> { (int)SiTefBandeira.SoroCred },
                    195, 94)); //normal e parcelado sem jutos

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("ValeCard", // VALECARD
                    new List<String> { "VALE CARD", "VALECARD" },
                    new List<int> { (int)SiTefBandeira.ValeCard },
                    228));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Verocheque",// Verocheque
                    "VEROCHEQUE", new List<int> { (int)SiTefBandeira.Verocheque },
                    231));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("VisaCredito",// VISA CREDITO
                    new List<String> { "VISA CREDITO", "VISA" },
                    new List<int> { (int)SiTefBandeira.Visa },
                    233));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("VisaElectron",// VISA ELECTRON/ELETRO
                    new List<String> { "VISA ELECTRON", "VISA ELECTRO", "VISA DEBITO" },
                    new List<int> { (int)SiTefBandeira.VisaDebito },
                    234));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Amex", //AMEX
                    "AMEX", new List<int>() { (int)SiTefBandeira.Amex },
                    238)); //normal e parcelado sem juros

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Sicredi", //Sicredi
                    "SICREDI", null,
                    247)); //normal e parcelado sem juros

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Usecred", //USECRED
                    "USECRED", null,
                    285));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("EloCredito", // Elo Credito
                    "ELO CREDITO", new List<int> { (int)SiTefBandeira.Elo },
                    294)); //normal e parcelado sem jutos

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("EloDebito", // Elo Débito
                   "ELO DEBITO", new List<int> { (int)SiTefBandeira.EloDebito, (int)SiTefBandeira.TicketEloDebito },
                   325));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Credz", // CREDZ
                    new List<String> { "CREDZCREDITO", "CREDZ", },
                    null,
                    326));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("JCB", // JCB
                    new List<String> { "J.C.B.", "JCB" },
                    new List<int> { (int)SiTefBandeira.JCB },
                    332));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("TicketCar", // TICKETCAR
                    new List<String> { "TICKETCAR", "TICKET CAR" },
                    new List<int> { (int)SiTefBandeira.TicketCar, (int)SiTefBandeira.StdTicketCar },
                    216, 217)); //normal e PreAutorizado

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Sodexo",// SODEXO
                    "SODEXO", new List<int> { (int)SiTefBandeira.Sodexo, (int)SiTefBandeira.SodexoExtal, (int)SiTefBandeira.SodexoMs },
                    151, 152, 153, 154)); //normal e preautorizacao e pre voucher

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("CredMais/ValeMais", // MAIS - CredMais/ValeMais
                    "MAIS", null,
                    67, 335));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("FlexCarAlelo/AleloCultura/AleloAuto", // "FLEXCAR" (alelo), "ALELO DEBITO/CREDITO", "ALELO"
                    new List<String> { "FLEX CAR", "ALELO DEBITO", "ALELO CREDITO", "ALELO" },
                    new List<int> { (int)SiTefBandeira.AmexAlelo, (int)SiTefBandeira.VrAlelo, (int)SiTefBandeira.ValeAlimentacao, (int)SiTefBandeira.ValeRefeicao },
                    323, 365, 367));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("GetNetUnik",
                    "UNIK", null,
                    96));
            #endregion

            #region Códigos de cartão com OUTRA TEF e D-TEF
            // The rows in this region have empty name lists, so they are found only through the
            // bracketed-number fallback. Rows that list plain integers, as here, compare that
            // integer directly.
            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("RedeShop", // 8 -> SiTef: OUTRO; D-TEF:DeshoppingCar
                    new List<String> { }, new List<int> { 8 },
                    141));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Fininvest/FininvestAndreazza/FininvestBigBom/FininvestCasaAvenida/FininvestSonda/FininvestVisionPlus", //[Codigo BIN Cartao] ou [SiTefBandeira|CodigoBinCartao] >> 10: SiTef: SantanderBespon; D-TEF:Fininvest
                    new List<String> { }, new List<int> { (int)SiTefBandeira.Fininvest },
                    78, 79, 80, 81, 82, 83));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("CartaoLosango/Losango/LosangoOutrasEmpresas", // 14  [Codigo BIN Cartao] ou [SiTefBandeira|CodigoBinCartao] >> 14: SiTef: Lasango; D-TEF:Losango
                    new List<String> { }, new List<int> { (int)SiTefBandeira.Lasango },
                    57, 109, 110));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Discover", // 15 [Codigo BIN Cartao] ou [SiTefBandeira|CodigoBinCartao] >> 15: SiTef: SoroCred; D-TEF:Discover
                    new List<String> { }, new List<int> { (int)SiTefBandeira.SoroCred },
                    318));

            // Two multi-brand codes lead to the same single DTEF code, so either bracketed number
            // yields the same converted key.
            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Policard", // 33 -> SiTef: Verocheque; D-TEF:Policard
                    new List<String> { }, new List<int> { (int)SiTefBandeira.PoliCard, (int)SiTefBandeira.StdPoliCard },
                    129)); //ficou como 129 -> "Verocheque" por conta do SiTef e já havia migração da dtef antes, não tem no ENUM

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Banescard", //Banescard
                    new List<String> { }, new List<int> { (int)SiTefBandeira.Banescard, (int)SiTefBandeira.StdBanescard },
                    252));  //normal e PréAutorizado

            // The second DTEF code is written alongside the first in every converted line for this
            // row.
            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("NutriCash/TelenetNutricash", // 8 -> SiTef:BancoBoaVistaXP; D-TEF:NutriCash
                    new List<String> { }, new List<int> { (int)SiTefBandeira.NutriCash },
                    124,                                                                                                                                         209));  //normal e normal (TelenetNutricash)

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("GreenCard", // 8 -> SiTef:OUTRO; D-TEF:GreenCard
                    new List<String> { }, new List<int> { (int)SiTefBandeira.GreenCard },
                    100));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Banquet/GetNetBanquet", // 10 -> SiTef:SantanderBespon; D-TEF:Banquet
                    new List<String> { }, new List<int> { (int)SiTefBandeira.StdBanquet },
                    33, 86));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("Sapore", // 10 -> SiTef:SantanderBespon; D-TEF:Sapore
                    new List<String> { }, new List<int> { (int)SiTefBandeira.Sapore },
                    147));

            getConfiguracaoCartoes.Add(new ItemMigracaoConfiguracaoCartao("BNBClub/TelenetBnbClube", // 10 -> SiTef:SantanderBespon; D-TEF:BNBClub
                    new List<String> { }, new List<int> { (int)SiTefBandeira.BnbClub },
                    331,                                                                                                                    355));   //normal e normal (TelenetBnbClube)

            #endregion

            #endregion

            // A new list is built on every call; callers may keep or change it without affecting
            // later conversions.
            return getConfiguracaoCartoes;
        }

        /// <summary>
        /// Define se o código do cartão que deve ser utilizado para imprimir no cupom
        /// </summary>
        /// <param name="detalhePgtoCartao">Associado a transação que será impressa em cupom</param>
        /// <returns></returns>
        public static int? VerificarFormaPagamentoArquivoCFG(DetalhePagamentoCartao detalhePgtoCartao)
        {
            // This text is both the log tag and the key looked up in cfwin.cfg by
            // validaFormaPagamentoArquivoCFG, so changing it also changes which configuration
            // entry is read.
            var logTagDaFuncao = "Cod Pgto Cartao TEF Impressao Cupom";
            // With no card detail or no transaction data there is no institution name to look up,
            // so no code is chosen.
            if (detalhePgtoCartao == null || detalhePgtoCartao.DadosTransacaoTEF == null) return null;
            try
            {
                // Only the two transaction types below carry the institution name used as the
                // lookup key; any other type is logged and yields null.
                if (detalhePgtoCartao.DadosTransacaoTEF is TransacaoCliSiTef)
                {
                    var transacaoCliSiTef = detalhePgtoCartao.DadosTransacaoTEF as TransacaoCliSiTef;
                    // O Nome Instituição de um TEF Discado é aquele que esta no ArchieveTEF, o mesmo nome será utilizado no ArchieveRenlaZa.
                    return validaFormaPagamentoArquivoCFG(logTagDaFuncao, transacaoCliSiTef.NomeInstituicao);
                }
                if (detalhePgtoCartao.DadosTransacaoTEF is TransacaoDTEF)
                {
                    var transacaoDTEF = detalhePgtoCartao.DadosTransacaoTEF as TransacaoDTEF;
                    return validaFormaPagamentoArquivoCFG(logTagDaFuncao, transacaoDTEF.NomeInstituicao);
                }

                Util.GerarLog(TiposLog.Aplicacao, "[" + logTagDaFuncao + "] Não foi possível identificar o tipo de TEF para alterar descrição do cartão no cupom");
                return null;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Aplicacao, "[" + logTagDaFuncao + "] Erro na validação. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the value stored under the key chave in cfwin.cfg, removes every bracket and
        /// splits it on ';'. Each piece should have the form "Name|Code". Worked example: the value
        /// "[ABC|12;DEF|7]" becomes "ABC|12" and "DEF|7", and for the identifier "DEF" the method
        /// returns 7.
        /// </summary>
        private static int? validaFormaPagamentoArquivoCFG(string chave, string valorIdentificador)
        {
            string[] cfwinValue = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), chave).Replace("[", string.Empty).Replace("]", string.Empty).Split(';');
            // An empty value splits into a single empty element, which this check turns into null
            // before any piece is parsed.
            if (Util.IsNullOrEmpty(cfwinValue) || Util.IsNullOrEmpty(cfwinValue[0])) return null;
            foreach (var linha in cfwinValue)
            {
                // Only the whole piece is trimmed. In "ABC |12", the name part "ABC " does not
                // equal "ABC", but int.TryParse would still accept a code with surrounding spaces.
                var nomeECodCartao = linha.Trim().Split('|');
                // A malformed piece is logged and skipped, and the loop continues with the
                // remaining pieces.
                if (nomeECodCartao == null || nomeECodCartao.Length < 2)
                {
                    Util.GerarLog(TiposLog.Aplicacao, "[" + chave + "] Não foi possível identificar o código do cartão para impressão no cupom. Esperado: NomeOuCodCartao|FormaPgtoCupom Encontrado: " + linha);
                }
                else
                {
                    int codigoFormaPagamento;
                    // The name comparison is ordinal and case-sensitive. The first piece whose
                    // name matches and whose code parses wins; a matching name with a non-numeric
                    // code is skipped.
                    if (nomeECodCartao[0].Equals(valorIdentificador) && int.TryParse(nomeECodCartao[1], out codigoFormaPagamento))
                        return codigoFormaPagamento;
                }
            }

            // Reached when no piece matched, so the receipt keeps whatever default the caller uses
            // for a null result.
            return null;
        }

        /// <summary>
        /// Writes the fiscal document number into the card slip by replacing every occurrence of
        /// "999999". The text is returned unchanged when there is no sale or no fiscal document, or
        /// when either the sale id or the number is not positive. Worked example: with document
        /// number 1234 and sale id 10, "CUPOM 999999" becomes "CUPOM 1234".
        /// </summary>
        private static string preencherNumCupom(Data.Venda venda, string textoComprovante)
        {
            int numDFNFV = 0;
            int vendaID = 0;
            if (venda != null && venda.DocumentoFiscal != null)
            {
                numDFNFV = Convert.ToInt32(venda.DocumentoFiscal.NumeroIdentificacaoDocumento);
                vendaID = venda.Id;
            }
            if (vendaID > 0 && numDFNFV > 0)
                return textoComprovante.Replace("999999", numDFNFV.ToString());
            else
                return textoComprovante;
        }
        #endregion
    }
}
