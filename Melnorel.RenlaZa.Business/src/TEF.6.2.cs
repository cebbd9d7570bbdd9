/*
 * Builds a fixed table of card entries and declares a few static fields of the TEF class. The
 * private factory creates a new list on every call and fills it in a fixed order with
 * ItemMigracaoConfiguracaoCartao entries. Each entry holds a description, a list of names, a list
 * of multi-bandeira codes that may be null, and a list of DTEF codes. The nested item type has two
 * constructors, so a single name can be passed as a plain string.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        /// <summary>
        /// Returns a new list on each call, 37 entries from Aura first to BNBClub last, so a caller
        /// that changes it never affects later calls.
        /// </summary>
        private static System.Collections.Generic.List<TEF.ItemMigracaoConfiguracaoCartao> criarListaMigracaoConfiguracoesRelacaoCartoesTXT()
        {
            System.Collections.Generic.List<TEF.ItemMigracaoConfiguracaoCartao> itens = new System.Collections.Generic.List<TEF.ItemMigracaoConfiguracaoCartao>();

            // A string second argument selects the single-name constructor, so the names become
            // ["AURA"], the multi-bandeira codes [13] and the trailing params the DTEF codes [8,
            // 85].
            itens.Add(new ItemMigracaoConfiguracaoCartao("Aura/GetNetAura", "AURA", new List<int> { 13 }, 8, 85));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Cabal/GetNetCabal", new List<string> { "CABAL CREDITO", "CABAL DEBITO", "CABAL" }, new List<int> { 30, 20003, 10012 }, 51, 87));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Diners", "DINERS", new List<int> { 3 }, 71));
            // Passing null as the third argument stores null, not an empty list, as the
            // multi-bandeira codes. Goodcard, Sicredi, Usecred, Credz, CredMais/ValeMais and
            // GetNetUnik do the same, so any reader of that property must allow for null.
            itens.Add(new ItemMigracaoConfiguracaoCartao("ExpansivaAvista", "AVISTA", null, 74));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Goodcard/GetNetGoodcard", new List<string> { "GOODCAR", "GOOD CAR", "GOODCARD", "GOOD CARD" }, null, 99, 89));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Hipercard", "HIPERCARD", new List<int> { 12 }, 101, 102));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Maestro/MaestroC", new List<string> { "MASTER MAESTRO", "MAESTRO", "MASTERCARD D", "MASTERCARD DEBIT", "MAESTROCP" }, new List<int> { 20001 }, 111, 112));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Mastercard", new List<string> { "MASTERCARD", "MASTERCARD C" }, new List<int> { 2 }, 113));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Planvale", "PLANVALE", new List<int> { 10006 }, 128));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Sorocred/GetNetSorocred", "SOROCRED", new List<int> { 15 }, 195, 94));
            itens.Add(new ItemMigracaoConfiguracaoCartao("ValeCard", new List<string> { "VALE CARD", "VALECARD" }, new List<int> { 10011 }, 228));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Verocheque", "VEROCHEQUE", new List<int> { 10008 }, 231));
            itens.Add(new ItemMigracaoConfiguracaoCartao("VisaCredito", new List<string> { "VISA CREDITO", "VISA" }, new List<int> { 1 }, 233));
            itens.Add(new ItemMigracaoConfiguracaoCartao("VisaElectron", new List<string> { "VISA ELECTRON", "VISA ELECTRO", "VISA DEBITO" }, new List<int> { 20002 }, 234));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Amex", "AMEX", new List<int> { 4 }, 238));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Sicredi", "SICREDI", null, 247));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Usecred", "USECRED", null, 285));
            itens.Add(new ItemMigracaoConfiguracaoCartao("EloCredito", "ELO CREDITO", new List<int> { 31 }, 294));
            itens.Add(new ItemMigracaoConfiguracaoCartao("EloDebito", "ELO DEBITO", new List<int> { 20013, 20032 }, 325));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Credz", new List<string> { "CREDZCREDITO", "CREDZ" }, null, 326));
            itens.Add(new ItemMigracaoConfiguracaoCartao("JCB", new List<string> { "J.C.B.", "JCB" }, new List<int> { 11 }, 332));
            itens.Add(new ItemMigracaoConfiguracaoCartao("TicketCar", new List<string> { "TICKETCAR", "TICKET CAR" }, new List<int> { 10001, 10026 }, 216, 217));
            // Four trailing values go through params, so Sodexo's DTEF codes are [151, 152, 153,
            // 154] alongside three multi-bandeira codes.
            itens.Add(new ItemMigracaoConfiguracaoCartao("Sodexo", "SODEXO", new List<int> { 10003, 10028, 10029 }, 151, 152, 153, 154));
            itens.Add(new ItemMigracaoConfiguracaoCartao("CredMais/ValeMais", "MAIS", null, 67, 335));
            itens.Add(new ItemMigracaoConfiguracaoCartao("FlexCarAlelo/AleloCultura/AleloAuto", new List<string> { "FLEX CAR", "ALELO DEBITO", "ALELO CREDITO", "ALELO" }, new List<int> { 10019, 10021, 10022, 10023 }, 323, 365, 367));
            itens.Add(new ItemMigracaoConfiguracaoCartao("GetNetUnik", "UNIK", null, 96));
            // From here on an empty names list is passed. It selects the list constructor and
            // leaves the names empty rather than null, so these entries carry only codes.
            itens.Add(new ItemMigracaoConfiguracaoCartao("RedeShop", new List<string>(), new List<int> { 8 }, 141));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Fininvest/FininvestAndreazza/FininvestBigBom/FininvestCasaAvenida/FininvestSonda/FininvestVisionPlus", new List<string>(), new List<int> { 10 }, 78, 79, 80, 81, 82, 83));
            itens.Add(new ItemMigracaoConfiguracaoCartao("CartaoLosango/Losango/LosangoOutrasEmpresas", new List<string>(), new List<int> { 14 }, 57, 109, 110));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Discover", new List<string>(), new List<int> { 15 }, 318));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Policard", new List<string>(), new List<int> { 33, 20034 }, 129));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Banescard", new List<string>(), new List<int> { 35, 20036 }, 252));
            itens.Add(new ItemMigracaoConfiguracaoCartao("NutriCash/TelenetNutricash", new List<string>(), new List<int> { 10004 }, 124, 209));
            itens.Add(new ItemMigracaoConfiguracaoCartao("GreenCard", new List<string>(), new List<int> { 10005 }, 100));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Banquet/GetNetBanquet", new List<string>(), new List<int> { 10007 }, 33, 86));
            itens.Add(new ItemMigracaoConfiguracaoCartao("Sapore", new List<string>(), new List<int> { 10009 }, 147));
            itens.Add(new ItemMigracaoConfiguracaoCartao("BNBClub/TelenetBnbClube", new List<string>(), new List<int> { 10010 }, 331, 355));

            return itens;
        }

        /// <summary>
        /// Both flags are static and start false, so one value is shared by all code that uses TEF.
        /// </summary>
        private static bool utilizaTicketCarSiTef = false;
        private static bool utilizaValeCardSiTef = false;

        /// <summary>
        /// This field is public and not readonly, so any code can replace the file name at run
        /// time; the value shown is only its starting value.
        /// </summary>
        public static string NomeArquivoControlePendenciaTEFDiscado = "OperacaoFinalizadaTransacaoPendente.sys";
        /// <summary>
        /// Starts as null rather than an empty list, so any use must allow for null until a list is
        /// assigned.
        /// </summary>
        private static List<GerenciadorTEFDiscado> gerenciadoresTEFDiscadoInicializados = null;

        /// <summary>
        /// Holds one table row: a description, the names tied to it, and two separate code lists.
        /// </summary>
        private class ItemMigracaoConfiguracaoCartao
        {
            public string DescricaoCartao { get; set; }
            public List<string> NomesCartaoConfiguradoParaOutroTEF { get; set; }
            public List<int> CodigosCartaoParaSiTefMultiBandeira { get; set; }
            /// <summary>
            /// Both constructors fill this from the params array with ToList, so after construction
            /// it is always a list, possibly empty.
            /// </summary>
            public List<int> CodigosCartaoParaDTEF { get; set; }

            /// <summary>
            /// Keeps the caller's names list and multi-bandeira list by reference, so later changes
            /// to those lists show through the item, and a null stays null. Calling it with no
            /// trailing codes gives an empty DTEF list.
            /// </summary>
            public ItemMigracaoConfiguracaoCartao(string descricaoCartao, List<string> nomesCartaoConfiguradoParaOutroTEF, List<int> codigosCartaoParaSiTefMultiBandeira, params int[] codigosCartaoParaDTEF)
            {
                this.DescricaoCartao = descricaoCartao;
                this.NomesCartaoConfiguradoParaOutroTEF = nomesCartaoConfiguradoParaOutroTEF;
                this.CodigosCartaoParaSiTefMultiBandeira = codigosCartaoParaSiTefMultiBandeira;
                this.CodigosCartaoParaDTEF = codigosCartaoParaDTEF.ToList();
            }

            /// <summary>
            /// Wraps the single name in a new one-element list, so a null string variable would
            /// give a list holding null rather than a null list.
            /// </summary>
            public ItemMigracaoConfiguracaoCartao(string descricaoCartao, string nomeCartaoConfiguradoParaOutroTEF, List<int> codigosCartaoParaSiTefMultiBandeira, params int[] codigosCartaoParaDTEF)
            {
                this.DescricaoCartao = descricaoCartao;
                this.NomesCartaoConfiguradoParaOutroTEF = new List<string> { nomeCartaoConfiguradoParaOutroTEF };
                this.CodigosCartaoParaSiTefMultiBandeira = codigosCartaoParaSiTefMultiBandeira;
                this.CodigosCartaoParaDTEF = codigosCartaoParaDTEF.ToList();
            }
        }


    }
}
