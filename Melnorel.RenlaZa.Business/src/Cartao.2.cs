/*
 * Maps a card payment reported by a TEF transaction to a card record, fetches card lists and
 * counts with NHibernate criteria on the shared Sistema.Sessao, computes deposit dates, and
 * collects per-shift consolidated POS totals. Identification goes through stages. The
 * RelacaoCartoes.txt file in the executable folder is matched by name or brand code first. Next
 * comes a database query by brand or network and operation type, then BIN filtering when several
 * cards match. The last stage is operator selection or a default card. The static default-card
 * cache is filled lazily by definirCartaoPadrao. The deposit-date flag starts false until
 * LerParametroDataBaseCalculoDepositoCartao runs. CarregarRedesBandeirasCartoes must fill the
 * CacheDados network and brand lists before dial-up TEF transactions are matched by network name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
	public class Cartao
	{
		/// <summary>
		/// Código do gerenciador POS que deve ser considerado quando não é permitido informar os totais de cartões recebidos no POS de forma consolidada
		/// </summary>
		public static int IdFixoGerenciadorPOS;


		/// <summary>
		/// Read by CalcularDataDepositoCartao and set only by
		/// LerParametroDataBaseCalculoDepositoCartao. Until that method runs it stays false, so
		/// deposit dates are counted from the movement date passed in.
		/// </summary>
		private static bool usarDataEmissaoCupomComoBaseCalculoDataDepositoCartao;

		/// <summary>
		/// Lazily filled by definirCartaoPadrao. Nothing in this class clears it, so once a card is
		/// cached, later edits to the config file or the card table are not seen by this process. A
		/// null lookup result is not treated as cached, so the lookup runs again on the next call.
		/// </summary>
		private static Data.Cartao CartaoPadrao;

		/// <summary>
		/// Loads one card by primary key. NHibernate's UniqueResult yields null when no row has
		/// that id.
		/// </summary>
		public static Data.Cartao RecuperarPorId(int id)
		{
			ICriteria cr = Sistema.Sessao.CreateCriteria<Data.Cartao>();
			cr.Add(Restrictions.IdEq(id));
			return cr.UniqueResult<Data.Cartao>();
		}

        /// <summary>
        /// Recupera lista dos cartões e formas de pagamento
        /// </summary>
        /// <param name="apenasGerenciadorSiTef">indica se a lista deverá ter apenas os cartões do gerenciador SiTef(true) ou os de todos os gerenciadores (false)</param>
        /// <param name="recuperarInativos">se for informado false, retornará apenas os que forem marcados como ativos. Caso contrário, retornará todos.</param>
        public static List<Data.Cartao> RecuperarListaCartoes(bool apenasGerenciadorSiTef, bool recuperarInativos)
		{
            // A true flag restricts the query to manager id 4. A false flag passes null, which
            // selects cards of every manager except those excluded by the capture-type filter in
            // the three-argument overload.
            int? idGerenciadorTEF = null;
            if (apenasGerenciadorSiTef)
                idGerenciadorTEF = 4;
			return RecuperarListaCartoes(idGerenciadorTEF, recuperarInativos);
		}

        /// <summary>
        /// Recupera lista dos cartões e formas de pagamento do gerenciador de tef especificado
        /// </summary>
        /// <param name="idGerenciadorTEF">Código do gerenciador de tef cujos cartões devem ser recuperados. Passe 'null' para recuperar todos os cartões</param>
        /// <param name="recuperarInativos">se for informado false, retornará apenas os que forem marcados como ativos. Caso contrário, retornará todos.</param>
        public static List<Data.Cartao> RecuperarListaCartoes(int? idGerenciadorTEF, bool recuperarInativos)
        {
            // Delegates with recuperarCartoesSemGerenciadorAssociado false, so only cards of the
            // given manager come back when an id is supplied.
            return RecuperarListaCartoes(idGerenciadorTEF, recuperarInativos, false);
        }

        /// <summary>
        /// Recupera lista dos cartões e formas de pagamento do gerenciador de tef especificado
        /// </summary>
        /// <param name="idGerenciadorTEF">Código do gerenciador de tef cujos cartões devem ser recuperados. Passe 'null' para recuperar todos os cartões</param>
        /// <param name="recuperarInativos">se for informado false, retornará apenas os que forem marcados como ativos. Caso contrário, retornará todos.</param>
        /// <param name="recuperarCartoesSemGerenciadorAssociado">se for true, considera também os cartões sem gerenciador TEF associado</param>
        public static List<Data.Cartao> RecuperarListaCartoes(int? idGerenciadorTEF, bool recuperarInativos, bool recuperarCartoesSemGerenciadorAssociado)
		{
			// Only the columns projected in obterCriteriaPesquisa are fetched, and the transformer
			// builds Cartao objects from those aliases. Properties outside that list are not
			// loaded by this query. Results are ordered by Id ascending.
			ICriteria cr = obterCriteriaPesquisa()
				.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Cartao)))
				.AddOrder(new Order("Id", true));
            // With a manager id, the filter is on the association's id column and the capture-type
            // exclusion in the else branch is not applied. With null, the third parameter has no
            // effect.
            if (idGerenciadorTEF != null)
            {
                if (recuperarCartoesSemGerenciadorAssociado)
                {
                    // Example: idGerenciadorTEF 7 with the flag set returns cards tied to manager
                    // 7 plus cards with no manager at all.
                    cr.Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Eq("GerenciadorTEF.Id", idGerenciadorTEF.Value)));
                }
                else
                {
                    cr.Add(Restrictions.Eq("GerenciadorTEF.Id", idGerenciadorTEF.Value));
                }
            }
            else
            {
                // Left outer join so cards without a manager survive. Among cards with a manager,
                // those whose capture type is AppNaoExistente are dropped.
                cr.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposCaptura.AppNaoExistente))));
            }
            // Inactive cards are included only when the caller asks for them.
            if (!recuperarInativos)
				cr.Add(Restrictions.Eq("Ativo", true));
			return cr.List<Data.Cartao>().ToList();
		}

        /// <summary>
        /// Returns a row count through a Count projection. It uses the same manager and active
        /// filters as the list queries but loads no card objects.
        /// </summary>
        public static int RecuperarQuantidadeCartoes(bool apenasCartoesComGerenciadorAssociado, bool recuperarInativos)
        {
            ICriteria cr = Sistema.Sessao.CreateCriteria<Data.Cartao>()
                .SetProjection(Projections.Count("Id"));

            if (apenasCartoesComGerenciadorAssociado)
            {
                // This restriction is added before the join below creates the GerenciadorTEF
                // alias. Combined with the Or on that join, it keeps only cards that have a
                // manager whose capture type is not AppNaoExistente.
                cr.Add(Restrictions.IsNotNull("GerenciadorTEF.Id"));
            }

            cr.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposCaptura.AppNaoExistente))));
            if (!recuperarInativos)
                cr.Add(Restrictions.Eq("Ativo", true));

            return cr.UniqueResult<int>();
        }

        /// <summary>
        /// Candidate cards for a CliSiTef transaction: active cards, excluding AppNaoExistente
        /// managers, ordered by Id. Credit matches BandeiraCartaoId to the transaction's brand
        /// code, and debit matches RedeAdministradoraId to its network code. Any other payment type
        /// adds no brand or network filter, so every eligible active card is returned.
        /// </summary>
        public static List<Data.Cartao> RecuperarCartao(Data.TransacaoCliSiTef transacaoRealizada)
        {
			ICriteria cr = Sistema.Sessao.CreateCriteria<Data.Cartao>()
				.Add(Restrictions.Eq("Ativo", true))
				.AddOrder(new Order("Id", true));
            cr.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposCaptura.AppNaoExistente))));

            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                cr.Add(Restrictions.Eq("BandeiraCartaoId", transacaoRealizada.CodigoBandeira))
                    .Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TipoOperacaoTerminalPOS.Credito));
            else if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                cr.Add(Restrictions.Eq("RedeAdministradoraId", transacaoRealizada.CodigoRede))
                    .Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TipoOperacaoTerminalPOS.Debito));

			// Loads the matches through the DAO helper with depth 2 so the returned objects are
			// detached from proxies up to that level.
			return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Cartao>(Sistema.Sessao, cr, 2);
        }

        /// <summary>
        /// Dial-up variant. The transaction carries names instead of codes, so NomeRede is resolved
        /// against the cached brand list for credit or the cached network list for debit. When the
        /// name is unknown the method returns null rather than an empty list, and callers test the
        /// result with Util.IsNullOrEmpty.
        /// </summary>
        public static List<Data.Cartao> RecuperarCartao(Data.TransacaoTEFDiscado transacaoRealizada)
        {
			ICriteria cr = Sistema.Sessao.CreateCriteria<Data.Cartao>()
				.Add(Restrictions.Eq("Ativo", true))
				.AddOrder(new Order("Id", true));
			cr.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposCaptura.AppNaoExistente))));

			if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
			{
                BandeiraCartao bandeiraEncontrada = encontrarBandeiraCartaoPorNome(transacaoRealizada.NomeRede);
                if (bandeiraEncontrada == null)
                    return null;

				cr.Add(Restrictions.Eq("BandeiraCartaoId", bandeiraEncontrada.Id))
					.Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TipoOperacaoTerminalPOS.Credito));
			}
			else if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
			{
				RedeAdministradoraCartao rede = encontrarRedeAdministradoraCartaoPorNome(transacaoRealizada.NomeRede);
				if (rede == null)
					return null;

				cr.Add(Restrictions.Eq("RedeAdministradoraId", rede.Id))
					.Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TipoOperacaoTerminalPOS.Debito));
			}

			return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Cartao>(Sistema.Sessao, cr, 2);
		}

		/// <summary>
		/// Builds the base criteria for RecuperarListaCartoes. The projected columns here decide
		/// which Cartao properties those list results carry. A property used by a caller of the
		/// list must be added to this projection.
		/// </summary>
		private static ICriteria obterCriteriaPesquisa()
		{
			return Sistema.Sessao.CreateCriteria<Data.Cartao>()
			.SetProjection(Projections.ProjectionList()
				.Add(Data.Extensions.SetAlias("this.Id"))
				.Add(Data.Extensions.SetAlias("this.Descricao"))
				.Add(Data.Extensions.SetAlias("this.Ativo"))
				.Add(Data.Extensions.SetAlias("this.NumeroDiasReceber"))
				.Add(Data.Extensions.SetAlias("this.TipoOperacaoNumerico"))
				.Add(Data.Extensions.SetAlias("this.GerenciadorTEF"))
				.Add(Data.Extensions.SetAlias("this.IdPrazo"))
				.Add(Data.Extensions.SetAlias("this.NumeroDiasCarenciaVencimentoLote"))
				.Add(Data.Extensions.SetAlias("this.TipoCalculoDataDepositoNumerico"))
			);
		}

        /// <summary>
        /// Identifica o cartão através do nome do mesmo.
        /// </summary>
        private static Data.Cartao identificarCartaoAtravesNome(string nomeCartao, string nomeRede, TiposPagamentoTEF tipoPagamento)
        {
            // Passes -1 as brand code. It formats as "[-00001]", which a five-digit bracketed
            // brand tag such as "[00007]" does not contain, so the multi-brand brand-code match
            // cannot succeed for dial-up callers.
            return identificarCartaoAtravesNome(nomeCartao, nomeRede, -1, tipoPagamento);
        }

        /// <summary>
        /// Identifica o cartão através do nome do mesmo.
        /// </summary>
        private static Data.Cartao identificarCartaoAtravesNome(string nomeCartao, string nomeRede, int codigoBandeira, TiposPagamentoTEF tipoPagamento)
        {
            // Returns null only when both names are blank. A single missing name is turned into an
            // empty string so the later ToUpper and Trim calls work on it.
            if (Util.IsNullOrTrimEmpty(nomeCartao) && Util.IsNullOrTrimEmpty(nomeRede))
                return null;
            if (nomeCartao == null)
                nomeCartao = string.Empty;
            if (nomeRede == null)
                nomeRede = string.Empty;

            // The mapping file must sit in the executable folder. When it is absent the method
            // returns null and callers go on to the database lookup.
            string nomeArquivoConfiguracao = "RelacaoCartoes.txt";

            if (!File.Exists(Path.Combine(Util.PastaExecutavel, nomeArquivoConfiguracao)))
                return null;

            //alguns técnicos salvaram o arquivo no bloco de notas, numa codificação de texto incompatível com a que o c# utiliza, assim retirando os acentos das letras
            //por isso tive a necessidade de informar a codificação
            //a verificação robolage dos enters se dá por que o arquivo pode contar pares de 'r' e 'n', ou apenas '\n' como quebra de linha,
            //e o método split não enxerga '\n', assim utilizado para os dois casos
            string[] anterior = File.ReadAllText(Path.Combine(Util.PastaExecutavel, nomeArquivoConfiguracao), Encoding.UTF7).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // codigo holds the card id found, and 0 means none. The three section flags track the
            // current bracketed header. identificouDadosMultiBandeiraCredDeb becomes true once an
            // "autorizadores" key in the multi-brand section names the card, and nothing in the
            // loop sets it back to false, even after later headers.
            int codigo = 0;
            bool secaoMultiBandeiraCredDeb = false;
            bool secaoCredito = false;
            bool secaoDebito = false;
            bool identificouDadosMultiBandeiraCredDeb = false;
            foreach (string linha in anterior)
            {
                // Skips blank lines and lines whose first non-blank character is ';'.
                if (!Util.IsNullOrTrimEmpty(linha) && !linha.TrimStart().StartsWith(";"))
                {
                    // Header detection uses the untrimmed line, while the comparison lowercases,
                    // trims and removes accents, so "[Crédito]" and "[MULTI-BANDEIRA CREDITO]" are
                    // both recognised. Unknown headers leave the flags unchanged. Any line
                    // starting with '[' is consumed as a header, so a key line must not begin with
                    // '['.
                    if (linha.StartsWith("["))
                    {
                        if (Util.RemoverAcentos(linha.ToLower().Trim()) == "[multi-bandeira]")
                        {
                            secaoMultiBandeiraCredDeb = true;
                            secaoCredito = false;
                            secaoDebito = false;
                        }
                        else if (Util.RemoverAcentos(linha.ToLower().Trim()) == "[credito]" 
                            || Util.RemoverAcentos(linha.ToLower().Trim()) == "[multi-bandeira credito]")
                        {
                            secaoMultiBandeiraCredDeb = false;
                            secaoCredito = true; 
                            secaoDebito = false;
                        }
                        else if (Util.RemoverAcentos(linha.ToLower().Trim()) == "[debito]" 
                            || Util.RemoverAcentos(linha.ToLower().Trim()) == "[multi-bandeira debito]")
                        {
                            secaoMultiBandeiraCredDeb = false;
                            secaoCredito = false; 
                            secaoDebito = true;
                        }

                        continue;
                    }

                    // Drops an inline comment. Example: "VISA=12 ; old code" becomes "VISA=12 ",
                    // which splits into "VISA" and "12 ".
                    string tmp = linha;
                    int indPos = linha.IndexOf(';');
                    if (indPos > -1)
                        tmp = linha.Substring(0, indPos);

                    // Either '=' or ':' separates key and value. Exactly two parts are required,
                    // so "A:B=C" yields three parts and the line is ignored.
                    string[] dados = tmp.Split(new char[] { '=', ':' });
                    if (dados.Length == 2) //achou cartão, 2 partes eq chave e valor 
                    {
                        // Case-insensitive substring test. Example: value "Visa, Elo" and card
                        // name "elo" turn the multi-brand flag on. Because a substring test is
                        // used, a short name can also match inside a longer authorizer name.
                        if (secaoMultiBandeiraCredDeb && dados[0].ToLower().Trim() == "autorizadores" && !Util.IsNullOrTrimEmpty(nomeCartao) && dados[1].ToLower().Trim().Contains(nomeCartao.ToLower().Trim()))
                        {
                            //achou a chave para a seção de multi-bandeira com cred/deb no mesmo cartão, o próximo parâmetro encontrado em que for chave com código da bandeira será o código do cartão a ser utilizado
                            identificouDadosMultiBandeiraCredDeb = true;
                        }
                        else if ((!secaoCredito || tipoPagamento == TiposPagamentoTEF.Credito) //na área de crédito, considera apenas transações de crédito
                            && (!secaoDebito || tipoPagamento == TiposPagamentoTEF.Debito))    //na área de débito, considera apenas transações de débito
                        {
                            // In multi-brand mode only the brand-code tag is tried. Brand 7 looks
                            // for "[00007]" anywhere in the key, and name matching is skipped.
                            // Otherwise the trimmed, upper-cased key must equal "network|card" or
                            // just "card". CliSiTef and D-TEF callers pass the numeric network
                            // code as the network, so network 5 and name VISA match the key
                            // "5|VISA". The section guard above lets credit-section keys match
                            // only credit payments and debit-section keys match only debit
                            // payments.
                            if (identificouDadosMultiBandeiraCredDeb)
                            {
                                //para multi-bandeira credito/debito, tenta primeiro identificar pelo código da bandeira
                                if (dados[0].Contains("[" + codigoBandeira.ToString("00000") + "]"))
                                {
                                    //se estamos aqui é que achou a bandeira informada no código da bandeira
                                    codigo = Util.ToInt32(dados[1]);
                                    break;
                                }
                            }
                            else if (dados[0].ToUpper().Trim() == nomeRede.ToUpper().Trim() + "|" + nomeCartao.ToUpper().Trim()
                                || dados[0].ToUpper().Trim() == nomeCartao.ToUpper().Trim())
                            {
                                //identificou pelo nome
                                codigo = Util.ToInt32(dados[1]);
                                // The first matching key ends the file scan, so an earlier line
                                // wins over a later duplicate.
                                break;
                            }

                            // The numeric fallback applies only when the D-TEF system is
                            // initialised and the card name is all digits. The key may list
                            // several numeric codes separated by commas. They are compared as
                            // integers, so "007" matches a card name of "7". A value that converts
                            // to 0 does not stop the scan.
                            if (Sistema.DTEFInicializado && Util.ObterApenasNumeros(nomeCartao) == nomeCartao)
                            {
                                //se é DTEF e não encontrou pelo nome, agora tenta pelo código, se o TEF enviou na identificação do cartao apenas números
                                
                                foreach (string cod in dados[0].Trim().Split(','))
                                {
                                    if (Util.ObterApenasNumeros(cod) == cod && (Util.ToInt32(cod) == Util.ToInt32(nomeCartao)))
                                    {
                                        codigo = Util.ToInt32(dados[1].Trim());
                                        break;
                                    }
                                }

                                // The inner break only leaves the code list. This check ends the
                                // outer file scan once a positive id has been found.
                                if (codigo > 0)
                                    break;
                            }
                        }
                    }
                }
            }

            // Nothing matched, or the value did not convert to a positive id.
            if (codigo <= 0)
                return null;

			return DAO.RecuperarUnico<Data.Cartao>(codigo);
		}

        /// <summary>
        /// Identifica o tipo do cartão utilizado na reposta do TEF e o código do cartão tratado internamente pelo Caixa Fácil.
        /// </summary>
        /// <param name="transacaoRealizada">Transação realizada via TEF.</param>
        /// <param name="cartaoDefinitivoIdentificado">Flag para informar se o cartão foi definitivamente identificado ou não.</param>
        public static Data.Cartao IdentificarCartaoUtilizadoTEF(TransacaoCliSiTef transacaoRealizada, bool apresentarTelaSelecaoCartao, out bool cartaoDefinitivoIdentificado, out bool usuarioSelecionouCartao)
        {
            // Both outputs are set to false before any return, so every exit path leaves them
            // assigned.
            cartaoDefinitivoIdentificado = false;
            usuarioSelecionouCartao = false;
            Util.GerarLog(TiposLog.Operacao, string.Format("Dados para identificação do cartão (CliSiTef): {0}, Bandeira: {1}, Rede: {2}, Nome Inst: {3}, Cod Estab: {4}, Bin: {5}", (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito ? "Crédito" : (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida")), transacaoRealizada.CodigoBandeira, transacaoRealizada.CodigoRede, transacaoRealizada.NomeInstituicao ?? "NULL", transacaoRealizada.CodigoEstabelecimento ?? "NULL", transacaoRealizada.BinCartao));
            // In homologation mode or general PAF-ECF mode the file and database are not
            // consulted. Card id 1 is returned and marked as definitive.
            if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral)
            {
                cartaoDefinitivoIdentificado = true;
                return RecuperarPorId(1);
            }

            Data.Cartao cartao = new Data.Cartao();
            // This label is used only in the log line below.
            string tipotrasacao = "outros";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                tipotrasacao = "crédito";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                tipotrasacao = "débito";

            Util.GerarLog(TiposLog.Operacao, string.Format("Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome ({0}), rede ({1}), bandeira ({2}) e tipo de pgto ({3})", transacaoRealizada.NomeInstituicao ?? "'NULL'", transacaoRealizada.CodigoRede, transacaoRealizada.CodigoBandeira, tipotrasacao));
            // The institution name is matched as the card name, the network code as text as the
            // network, and the brand code feeds the multi-brand tag match.
            cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeInstituicao, transacaoRealizada.CodigoRede.ToString(), transacaoRealizada.CodigoBandeira, transacaoRealizada.TipoPagamentoTEF);
            if (cartao != null)
            {
                Util.GerarLog(TiposLog.Operacao, "Cartão encontrado (através do nome): " + cartao.Descricao);
                cartaoDefinitivoIdentificado = true;
                return cartao;
            }

            // This runs only when the file gave no card. The query filters on brand for credit,
            // network for debit, and nothing extra for other types.
            List<Data.Cartao> listaCartoes = RecuperarCartao(transacaoRealizada);

            // No database match. With the screen allowed, the empty list makes
            // SelecionarCartaoLista open the identification screen over all cards. Cancelling
            // there falls back to the default card, which is not flagged as definitive. Without
            // the screen, the default card is returned directly, and it may be null.
            if (Util.IsNullOrEmpty(listaCartoes))
            {
                if (apresentarTelaSelecaoCartao)
                {
                    Util.GerarLog(TiposLog.Operacao, "Cartão não encontrado, usuário vai selecionar");

                    Data.Cartao cartaoPadrao = definirCartaoPadrao();

                    cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
                        listaCartoes, true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

                    // Null means the operator cancelled or closed the selection.
                    if (cartao == null)
                    {
                        cartao = cartaoPadrao;
                        Util.GerarLog(TiposLog.Operacao, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Operacao, "Usuário selecionou cartão: " + cartao.Descricao);
                        cartaoDefinitivoIdentificado = true;
                        usuarioSelecionouCartao = true;
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.Operacao, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");
                    
                    cartao = definirCartaoPadrao();
                    
                    if (cartao != null)
                        Util.GerarLog(TiposLog.Operacao, "'Cartão Padrão' encontrado: " + cartao.Descricao);
                    else
                        Util.GerarLog(TiposLog.Operacao, "'Cartão Padrão' NÃO encontrado!");

                    cartaoDefinitivoIdentificado = false;
                    return cartao; //se não for selecionado manualmente assumo o 'padrão'
                }
            }
            else if (listaCartoes.Count > 1)
            {
                // Several cards share the brand or network, so their Bins fields are checked
                // against the transaction's BIN.
                Util.GerarLog(TiposLog.Operacao, "Foram encontrados " + listaCartoes.Count + " cartões, tentando identificar pelo bin");

                List<Data.Cartao> listaComBin = new List<Data.Cartao>();

                foreach (Data.Cartao item in listaCartoes)
                {
                    // Bins holds entries separated by ';' or ','. Each entry is either an
                    // inclusive "start-end" range or a single number, and entries that do not
                    // parse are skipped. Example: Bins "401100-401199;512345" with BIN 401150
                    // matches the first entry. The break keeps each card from being added twice.
                    if (!Util.IsNullOrTrimEmpty(item.Bins))
                    {
                        //identificar o bin
                        string[] bins = item.Bins.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string bin in bins)
                        {
                            string[] range = bin.Split(new char[] { '-' });
                            if (range.Length > 1)
                            {
                                int binInicial = 0, binFinal = 0;
                                if (!int.TryParse(range[0], out binInicial) || !int.TryParse(range[1], out binFinal))
                                    continue;

                                if (transacaoRealizada.BinCartao >= binInicial && transacaoRealizada.BinCartao <= binFinal)
                                {
                                    listaComBin.Add(item);
                                    break;
                                }
                            }
                            else
                            {
                                int tmp = 0;
                                if (int.TryParse(bin, out tmp))
                                {
                                    if(tmp == transacaoRealizada.BinCartao){
                                        listaComBin.Add(item);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Several BIN matches. With the screen allowed, the selection list is narrowed to
                // them. Without it, the first one is taken provisionally, which is the lowest Id
                // because the query orders by Id.
                if (listaComBin.Count > 1)
                {
                    if (apresentarTelaSelecaoCartao)
                    {
                        Util.GerarLog(TiposLog.Operacao, "Foram encontrados " + listaComBin.Count + " cartões através do bin, usuário vai selecionar um deles");
                        listaCartoes = listaComBin;
                    }
                    else
                    {
                        cartao = listaComBin[0];
                        //apanha o primeiro e retorna
                        Util.GerarLog(TiposLog.Operacao, "Foram encontrados " + listaComBin.Count + " cartões através do bin, assumindo provisoriamente o primeiro deles: " + cartao.Descricao);
                        cartaoDefinitivoIdentificado = false;
                        return cartao;
                    }
                }
                else if (listaComBin.Count == 1)
                {
                    // Exactly one card covers the BIN, so it is taken as definitive without asking
                    // the operator.
                    cartao = listaComBin[0];
                    Util.GerarLog(TiposLog.Operacao, "Cartão encontrado (através do bin): " + cartao.Descricao);
                    cartaoDefinitivoIdentificado = true;
                    return cartao;
                }

                // Reached with no BIN match, which keeps the full brand or network list, or with
                // several BIN matches and the screen allowed, which uses the narrowed list. It
                // follows the same selection and default-card rules as the empty-result branch.
                if (apresentarTelaSelecaoCartao)
                {
                    Data.Cartao cartaoPadrao = definirCartaoPadrao();

                    cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
                        listaCartoes, true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

                    if (cartao == null)
                    {
                        cartao = cartaoPadrao;
                        Util.GerarLog(TiposLog.Operacao, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Operacao, "Usuário selecionou cartão: " + cartao.Descricao);
                        cartaoDefinitivoIdentificado = true;
                        usuarioSelecionouCartao = true;
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.Operacao, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");
                    cartao = definirCartaoPadrao();
                    if (cartao != null)
                        Util.GerarLog(TiposLog.Operacao, "'Cartão Padrão' encontrado: " + cartao.Descricao);
                    else
                        Util.GerarLog(TiposLog.Operacao, "'Cartão Padrão' NÃO encontrado!");

                    cartaoDefinitivoIdentificado = false;
                    return cartao; //se não for selecionado manualmente assumo o 'padrão'
                }
            }
            else
            {
                // A single brand or network match is accepted as definitive.
                cartao = listaCartoes[0];
                Util.GerarLog(TiposLog.Operacao, "Cartão encontrado pela rede/bandeira: " + cartao.Descricao);
                cartaoDefinitivoIdentificado = true;
            }

            return cartao;
        }

        /// <summary>
        /// Used for POS WiFi payments and returns a list of candidates instead of one card. A
        /// non-null dial-up transaction takes precedence, and otherwise the CliSiTef transaction is
        /// used. The config-file or definitive match becomes a one-item list, and otherwise the
        /// database candidates are returned. For dial-up with an unknown network name that result
        /// is null.
        /// </summary>
        public static List<Data.Cartao> IdentificarCartaoUtilizadoTEFPOSWiFi(TransacaoTEFDiscado transacaoTEFDiscado, TransacaoCliSiTef transacaoCliSiTef)
        {
            List<Data.Cartao> listaCartoes;

            Data.Cartao cartao = null;
            if (transacaoTEFDiscado != null)
            {
                Util.GerarLog(TiposLog.Operacao, "Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome: " + transacaoTEFDiscado.NomeCartao);
                // Dial-up transactions carry no brand code, so the overload that passes -1 is
                // used.
                cartao = identificarCartaoAtravesNome(transacaoTEFDiscado.NomeCartao, transacaoTEFDiscado.NomeRede, transacaoTEFDiscado.TipoPagamentoTEF);
            }
            else
            {
                bool cartaoDefinitivoIdentificado, usuarioSelecionouCartao;
                // The screen is disabled so the full identification never prompts. A default-card
                // or first-BIN result comes back flagged as not definitive and is discarded below.
                cartao = IdentificarCartaoUtilizadoTEF(transacaoCliSiTef, false, out cartaoDefinitivoIdentificado, out usuarioSelecionouCartao);
                if (cartao != null) //o cartão só é considerado se foi identificado de forma definitiva
                {
                    if (!cartaoDefinitivoIdentificado)
                        cartao = null;
                }
            }

            if (cartao != null)
            {
                Util.GerarLog(TiposLog.Operacao, "Cartão encontrado (através do nome): " + cartao.Descricao);
                listaCartoes = new List<Data.Cartao> { cartao };
            }
            else
            {
                // Fallback candidate list from brand or network matching, left for the caller to
                // resolve.
                if (transacaoTEFDiscado != null)
                    listaCartoes = RecuperarCartao(transacaoTEFDiscado);
                else
                    listaCartoes = RecuperarCartao(transacaoCliSiTef);
            }

            return listaCartoes;
        }

        /// <summary>
        /// Dial-up identification runs the config file, then the database. Unlike the CliSiTef path
        /// it has no homologation shortcut, no BIN filtering and no default card. When zero or
        /// several cards match, the operator must choose, because cancellation is not allowed in
        /// SelecionarCartaoLista.
        /// </summary>
        internal static Data.Cartao IdentificarCartaoUtilizadoTEF(TransacaoTEFDiscado transacaoRealizada, out bool usuarioSelecionouCartao)
		{
            usuarioSelecionouCartao = false;
			Util.GerarLog(TiposLog.Operacao, string.Format("Dados para identificação do cartão (TEF Discado): {0}, Nome Rede: {1}, Nome Cartão: {2}", (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito ? "Crédito" : (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida")), transacaoRealizada.NomeRede, transacaoRealizada.NomeCartao));
			Data.Cartao cartao = new Data.Cartao();

			Util.GerarLog(TiposLog.Operacao, "Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome: " + transacaoRealizada.NomeCartao);
			cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeCartao, transacaoRealizada.NomeRede, transacaoRealizada.TipoPagamentoTEF);
			if (cartao != null)
			{
				Util.GerarLog(TiposLog.Operacao, "Cartão encontrado (através do nome): " + cartao.Descricao);
				return cartao;
			}

			List<Data.Cartao> listaCartoes = RecuperarCartao(transacaoRealizada);

			if (Util.IsNullOrEmpty(listaCartoes))
			{
				Util.GerarLog(TiposLog.Operacao, "Cartão não encontrado, usuário vai identificar manualmente");
				
				// A null list opens the free identification screen. BIN 0 keeps the BIN text out
				// of the prompt.
				cartao = SelecionarCartaoLista(
					"Deseja realmente cancelar o pagamento com cartão?",
					null, false, 0, transacaoRealizada.Valor);
				if (cartao == null)
				{
					Util.GerarLog(TiposLog.Operacao, "Usuário cancelou seleção do cartão");
				}
				else
				{
					Util.GerarLog(TiposLog.Operacao, "Usuário selecionou cartão: " + cartao.Descricao);
                    usuarioSelecionouCartao = true;
				}
			}
			else if (listaCartoes.Count > 1)
			{
				Util.GerarLog(TiposLog.Operacao, "Encontrado mais de um cartão, usuário vai identificar manualmente");
			
				cartao = SelecionarCartaoLista(
					"Deseja realmente cancelar o pagamento com cartão?",
					listaCartoes, false, 0, transacaoRealizada.Valor);

				if (cartao == null)
				{
					Util.GerarLog(TiposLog.Operacao, "Usuário cancelou seleção do cartão");
				}
				else
				{
					Util.GerarLog(TiposLog.Operacao, "Usuário selecionou cartão: " + cartao.Descricao);
                    usuarioSelecionouCartao = true;
				}
			}
			else
			{
				// A single database match is returned without operator input. This method reports
				// no definitive flag.
				cartao = listaCartoes[0];
				Util.GerarLog(TiposLog.Operacao, "Cartão encontrado: " + cartao.Descricao);
			}

			return cartao;
		}

        /// <summary>
        /// Identifica o tipo do cartão utilizado na reposta do TEF e o código do cartão tratado internamente pelo Caixa Fácil.
        /// </summary>
        /// <param name="transacaoRealizada">Transação realizada via TEF.</param>
        /// <param name="cartaoDefinitivoIdentificado">Flag para informar se o cartão foi definitivamente identificado ou não.</param>
        public static Data.Cartao IdentificarCartaoUtilizadoTEF(TransacaoDTEF transacaoRealizada, bool apresentarTelaSelecaoCartao, out bool cartaoDefinitivoIdentificado, out bool usuarioSelecionouCartao)
        {
            // Both outputs are set to false up front, as in the CliSiTef overload.
            cartaoDefinitivoIdentificado = false;
            usuarioSelecionouCartao = false;
            Util.GerarLog(TiposLog.Operacao, string.Format("Dados para identificação do cartão (D-TEF): {0}, Bandeira: {1}, Rede: {2}, Nome Inst: {3}, Cod Estab: {4}, Bin: {5}", (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito ? "Crédito" : (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida")), transacaoRealizada.CodigoBandeira, transacaoRealizada.CodigoRede, transacaoRealizada.NomeInstituicao ?? "NULL", transacaoRealizada.CodigoEstabelecimento ?? "NULL", transacaoRealizada.BinCartao));
            // Same homologation and PAF-ECF shortcut as the CliSiTef overload, returning card id 1
            // as definitive.
            if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral)
            {
                cartaoDefinitivoIdentificado = true;
                return RecuperarPorId(1);
            }

            Data.Cartao cartao = new Data.Cartao();
            string tipotrasacao = "outros";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                tipotrasacao = "crédito";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                tipotrasacao = "débito";

            Util.GerarLog(TiposLog.Operacao, string.Format("Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome ({0}), rede ({1}), bandeira ({2}) e tipo de pgto ({3})", transacaoRealizada.NomeInstituicao ?? "'NULL'", transacaoRealizada.CodigoRede, transacaoRealizada.CodigoBandeira, tipotrasacao));
            // The file lookup uses the same arguments as the CliSiTef path: institution name,
            // network code as text, brand code and payment type.
            cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeInstituicao, transacaoRealizada.CodigoRede.ToString(), transacaoRealizada.CodigoBandeira, transacaoRealizada.TipoPagamentoTEF);
            if (cartao != null)
            {
                Util.GerarLog(TiposLog.Operacao, "Cartão encontrado (através do nome): " + cartao.Descricao);
                cartaoDefinitivoIdentificado = true;
                return cartao;
            }

            // No database query is made for D-TEF. With the list null, the check below always
            // succeeds, so a config-file miss goes to operator selection or the default card.
            List<Data.Cartao> listaCartoes = null;

            if (Util.IsNullOrEmpty(listaCartoes))
            {
                if (apresentarTelaSelecaoCartao)
                {
                    Util.GerarLog(TiposLog.Operacao, "Cartão não encontrado, usuário vai selecionar");

                    Data.Cartao cartaoPadrao = definirCartaoPadrao();

                    cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
                        listaCartoes, true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

                    if (cartao == null)
                    {
                        cartao = cartaoPadrao;
                        Util.GerarLog(TiposLog.Operacao, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Operacao, "Usuário selecionou cartão: " + cartao.Descricao);
                        cartaoDefinitivoIdentificado = true;
                        usuarioSelecionouCartao = true;
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.Operacao, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");
                    
                    cartao = definirCartaoPadrao();

                    if (cartao != null)
                        Util.GerarLog(TiposLog.Operacao, "'Cartão Padrão' encontrado: " + cartao.Descricao);
                    else
                        Util.GerarLog(TiposLog.Operacao, "'Cartão Padrão' NÃO encontrado!");

                    // The default card is never flagged as definitive, so callers such as the POS
                    // WiFi lookup discard it.
                    cartaoDefinitivoIdentificado = false;
                    return cartao; //se não for selecionado manualmente assumo o 'padrão'
                }
            }

            return cartao;
        }

        /// <summary>
        /// Convenience overload for TEF callers. It passes pagamentoCartaoPOS as false and discards
        /// the authorisation code and NSU outputs.
        /// </summary>
        internal static Data.Cartao SelecionarCartaoLista(string mensagemCancelamento, List<Data.Cartao> listaCartoes, bool permitirCancelarIdentificacaoCartao, int binCartao, double valorPago)
        {
            string codigoAutorizacaoTransacaoPOS, nsuTransacaoPOS;
            return SelecionarCartaoLista(mensagemCancelamento, listaCartoes, permitirCancelarIdentificacaoCartao, binCartao, valorPago, out codigoAutorizacaoTransacaoPOS, false, out nsuTransacaoPOS);
        }

            /// <summary>
            /// Exibe uma tela para seleção do cartão de uma lista de cartões.
            /// O usuário pode pesquisar ou filtar o cartão desejado.
            /// </summary>
            /// <param name="mensagemCancelamento"> Mensagem que deve ser mostrada se o usuário tentar cancelar a seleção do cartão.</param>
            /// <param name="listaCartoes">Lista de cartões na qual será pesquisado o cartão (Informando nulo, todos os cartões cadastrados serão exibidos.</param>
            /// <param name="permitirCancelarIdentificacaoCartao">Indica se o usuário pode ou não finalizar esta tela sem informar o cartão. Caso não for possível, as opções de fechar e cancelar não serão exibidas.</param>
            /// <param name="binCartao">Código do BIN do cartão.</param>
            /// <param name="valorPago">Valor pago na transação.</param>
            internal static Data.Cartao SelecionarCartaoLista(string mensagemCancelamento, List<Data.Cartao> listaCartoes, bool permitirCancelarIdentificacaoCartao, int binCartao, double valorPago, out string codigoAutorizacaoTransacaoPOS, bool pagamentoCartaoPOS, out string nsuTransacaoPOS)
		{
			List<Data.Cartao> listaClone = new List<Data.Cartao>();
			
			RetornoComunicacaoUsuario comunicacao;
			// Shown whenever cancellation is not allowed and the operator leaves either screen
			// without a valid card. The loop then asks again.
			string mensagemForcarSelecionarAlgumCartao = "ATENÇÃO! Como o pagamento com cartão já foi aprovado, é obrigatório selecionar um cartão, mesmo que não seja o correto.\r\nSe necessário, essa seleção poderá ser corrigida mais tarde no sistema de Retaguarda (PFWin).";
			bool usuarioCancelouSelecaoCartao = false;
            codigoAutorizacaoTransacaoPOS = string.Empty;
            nsuTransacaoPOS = string.Empty;

			// An empty or null list opens the identification screen over all cards. Its content is
			// expected as a List<object> holding the Cartao at index 0, the authorisation code at
			// 1 and the NSU at 2. When cancellation is not allowed, the screen repeats until it
			// succeeds with at least three items and a card whose Id is greater than 0.
			if (Util.IsNullOrEmpty(listaCartoes))
			{
				do
				{
					usuarioCancelouSelecaoCartao = false;
					comunicacao = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCartaoUtilizado(mensagemCancelamento, permitirCancelarIdentificacaoCartao, binCartao, valorPago, pagamentoCartaoPOS);
					//o usuario não pode cancelar a identificação do cartão, verifico se o cartão foi assumido por ele mesmo, caso não tenha informado ares propostos, mando ele informar um válido
					if (!permitirCancelarIdentificacaoCartao)
					{
						if (comunicacao.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.Sucesso ||
							!(comunicacao.Conteudo is List<object>) || (comunicacao.Conteudo as List<object>).Count < 3 ||
							!((comunicacao.Conteudo as List<object>)[0] is Data.Cartao) ||
							((comunicacao.Conteudo as List<object>)[0] as Data.Cartao).Id <= 0)
						{
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemForcarSelecionarAlgumCartao, TiposMensagem.Erro);
							usuarioCancelouSelecaoCartao = true;
						}
					}
				}
				while (usuarioCancelouSelecaoCartao);

				// With cancellation allowed, any non-success result returns null and leaves both
				// output strings empty.
				if (comunicacao.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.Sucesso)
					return null;

                // The as casts give null for a non-string item instead of throwing.
                codigoAutorizacaoTransacaoPOS = (comunicacao.Conteudo as List<object>)[1] as string;
                nsuTransacaoPOS = (comunicacao.Conteudo as List<object>)[2] as string;

                return (comunicacao.Conteudo as List<object>)[0] as Data.Cartao;
            }

            listaClone.AddRange(listaCartoes);

			// Each card is wrapped with its deposit date, counted from the last cash register's
			// movement date, for the Depósito column. For PorPrazo cards this calls the database
			// procedure once per card.
			List<DadosCartaoDataDeposito> dados = new List<DadosCartaoDataDeposito>();
            foreach (Data.Cartao card in listaClone)
                dados.Add(new DadosCartaoDataDeposito { Cartao = card, DataDepositoCalculada = CalcularDataDepositoCartao(card, Sistema.UltimoCaixa.DataMovimento) });

			do
			{
				usuarioCancelouSelecaoCartao = false;
				List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
				// Property paths such as "Cartao.Id" are resolved against DadosCartaoDataDeposito
				// rows, not against Cartao directly.
				colunas.Add(new ColunaGridSelecao() { Descricao = "Código", Propriedade = "Cartao.Id", TipoCampo = TiposCampoPesquisa.Inteiro, LarguraMinima = 15 });
				colunas.Add(new ColunaGridSelecao() { Descricao = "Nome", Propriedade = "Cartao.Descricao", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 170 });
				colunas.Add(new ColunaGridSelecao() { Descricao = "Depósito", Propriedade = "DataDepositoCalculada", TipoCampo = TiposCampoPesquisa.Data, LarguraMinima = 65 });
				colunas.Add(new ColunaGridSelecao() { Descricao = "Gerenciador TEF", Propriedade = "Cartao.GerenciadorTEF.Id", TipoCampo = TiposCampoPesquisa.Inteiro, LarguraMinima = 20 });

				Util.GerarLog(TiposLog.Operacao, "Usuário vai selecionar um cartão dentre uma lista de " + dados.Count);
                // The BIN phrase appears only for a positive BIN. The amount uses the current
                // culture's currency format.
                string msgInformacoesCartao = string.Format("Por favor, indique o tipo do cartão {0}utilizado no pagamento de {1:c}", (binCartao <= 0 ? string.Empty : "iniciado por " + binCartao + " e "), valorPago);
				comunicacao = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Cartões", colunas, dados, msgInformacoesCartao);
				//o usuario não pode cancelar a identificação do cartão, verifico se o cartão foi assumido por ele mesmo, caso não tenha informado ares propostos, mando ele informar um válido
				if (!permitirCancelarIdentificacaoCartao)
				{
					// Invalid or cancelled result while selection is mandatory. The continue jumps
					// to the loop condition, which is now true, so the grid reappears.
					if (comunicacao.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.Sucesso ||
						!(comunicacao.Conteudo is DadosCartaoDataDeposito) ||
						(comunicacao.Conteudo as DadosCartaoDataDeposito).Cartao == null ||
						(comunicacao.Conteudo as DadosCartaoDataDeposito).Cartao.Id <= 0)
					{
						Util.GerarLog(TiposLog.Operacao, "Usuário cancelou a seleção de cartão, vai apresentar a msg de seleção obrigatória!");
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemForcarSelecionarAlgumCartao, TiposMensagem.Erro);
						usuarioCancelouSelecaoCartao = true;
						continue;
					}
				}

				// Closing asks for confirmation with the caller's message. Answering no shows the
				// grid again. Answering yes leaves the loop with a non-success result, so null is
				// returned.
				if (comunicacao.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.Fechar)
				{
					//se foi fechar, confirmo se o usuario quer mesmo cancelar a seleção do cartão
					if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemCancelamento, TiposMensagem.Pergunta))
					{
						usuarioCancelouSelecaoCartao = true;
					}
				}
			} while (usuarioCancelouSelecaoCartao);

			if (comunicacao.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.Sucesso)
				return null;

			Util.GerarLog(TiposLog.Operacao, "Fim do método de seleção manual de cartão");
			// By this point the result is Sucesso. When cancellation is not allowed the content
			// was also checked to be a DadosCartaoDataDeposito with a valid card.
			return (comunicacao.Conteudo as DadosCartaoDataDeposito).Cartao;
		}

        /// <summary>
        /// Calcula QUANDO será o depósito do dinheiro referente a essa venda
        /// </summary>
        /// <param name="cartao"> Cartão que será recebido.</param>
        /// <returns>Retorna data de depósito.</returns>
        public static DateTime CalcularDataDepositoCartao(Data.Cartao cartao, DateTime dataMovimento)
        {
            // Uses PDV.VendaAtual as the sale that may provide the base date.
            return CalcularDataDepositoCartao(cartao, dataMovimento, PDV.VendaAtual);
        }

		public static DateTime CalcularDataDepositoCartao(Data.Cartao cartao, DateTime dataMovimento, Data.Venda vendaBase)
        {
			DateTime dataBaseCalculo; 
			DateTime dataDeposito = DateTime.MinValue;

			// The sale's ECF start date is used only when the parameter flag is on and the sale
			// has a start timestamp after the fixed cutoff. Otherwise the movement date is used.
			// The time of day is dropped in both cases.
			if (usarDataEmissaoCupomComoBaseCalculoDataDepositoCartao && vendaBase != null && vendaBase.DataHoraInicioOperacaoECF > new DateTime(2000, 01, 01))
				dataBaseCalculo = vendaBase.DataHoraInicioOperacaoECF.Date;
			else
				dataBaseCalculo = dataMovimento.Date;

			// Example for the other branch: NumeroDiasReceber 30 gives the base date plus 30 days,
			// and a null value adds 0. For PorPrazo, a null IdPrazo is passed to the procedure as
			// 0, and procedure errors fall back to the base date because ignorarErros is true.
			if (cartao.TipoCalculoDataDeposito == TiposCalculoDataDepositoCartao.PorPrazo)
            {
                //o tipo do prazo diz se a contagem de dias é horário comercial ou corrido, a procedure verifica isso primeiro
                dataDeposito = CalcularDataDepositoCartao_PorPrazo(cartao.IdPrazo.GetValueOrDefault(), dataBaseCalculo, true);

                //carência vencimento lote é a data que o fechamento ocorreu. Se houve fechamento no feriado, a data de depósito calculada pela procedure
                //continua no feriado pular esse dia, por isso a carência nesse caso é de um dia
                dataDeposito = dataDeposito.Date.AddDays(cartao.NumeroDiasCarenciaVencimentoLote.GetValueOrDefault());
            }
            else
            {
				dataDeposito = dataBaseCalculo.AddDays(cartao.NumeroDiasReceber.GetValueOrDefault());
			}

			return dataDeposito.Date;
		}

        /// <summary>
        /// Runs the deposit-date stored procedure as raw SQL, with the term id and the
        /// ISO-formatted date written into the command text. On an exception or an implausible date
        /// it logs the call. It then returns the base date when ignorarErros is true, and otherwise
        /// throws with the same message.
        /// </summary>
        public static DateTime CalcularDataDepositoCartao_PorPrazo(int idPrazo, DateTime dataBaseCalculo, bool ignorarErros)
        {
            DateTime data = DateTime.MinValue;
            string exec = string.Format("SELECT dat_fechamento FROM SP_CALCULA_DAT_FECHAMENTO ({0},'{1:yyyy-MM-dd}')", idPrazo, dataBaseCalculo);
            try
            {
                object tmp = Sistema.Sessao.CreateSQLQuery(exec).UniqueResult();
                // A null or non-DateTime result leaves data at DateTime.MinValue, whose year fails
                // the range check below.
                if (tmp != null && tmp is DateTime?)
                    data = (tmp as DateTime?).GetValueOrDefault();
            }
            catch (Exception ex)
            {
                string msgErro = string.Format("Erro na chamada da procedure de cálculo de data de depósito de cartão: {0} - Chamada: {1}", Util.GetExceptionDetails(ex), exec);
                Util.GerarLog(TiposLog.Operacao, msgErro);
                if (ignorarErros)
                    return dataBaseCalculo.Date;
                else
                    throw new Exception(msgErro);
            }

            // Dates outside the accepted year window are handled like a failed call, including the
            // MinValue left by an empty result.
            if (data.Year < 2015 || data.Year > 2099) //por algum motivo, a data retornada pode estar meio fora da realidade
            {
                string msgErro = string.Format("Erro no cálculo de data de depósito de cartão. Data calculada: {0} - Chamada: {1}", data.ToString("dd/MM/yyyy"), exec);
                Util.GerarLog(TiposLog.Operacao, msgErro);
                if (ignorarErros)
                    return dataBaseCalculo.Date;
                else
                    throw new Exception(msgErro);
            }
            
            return data;
        }
        
        /// <summary>
        /// Carrega a lista de redes administradoras e a lista de bandeiras.
        /// </summary>
        public static void CarregarRedesBandeirasCartoes()
        {
            // Loads every network and brand into CacheDados with unproxy depth 1. The dial-up name
            // lookups search only these cached lists, so this must run before them.
            ICriteria cr = Sistema.Sessao.CreateCriteria<RedeAdministradoraCartao>();
            CacheDados.RedesAdministradorasCartao = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<RedeAdministradoraCartao>(Sistema.Sessao, cr, 1);
           
            cr = Sistema.Sessao.CreateCriteria<BandeiraCartao>();
            CacheDados.BandeirasCartao = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<BandeiraCartao>(Sistema.Sessao, cr, 1);
        }

        /// <summary>
        /// Realiza a lógica para identificar o nome de uma rede administradora de cartão
        /// </summary>
        private static RedeAdministradoraCartao encontrarRedeAdministradoraCartaoPorNome(string nomeRede)
        {
            // Case-insensitive exact match wins at once and stops the loop. Alias pairs also
            // match, but the loop continues, so a later exact match replaces an alias match, and
            // among several alias matches the last one in the list is kept. Example: "amex"
            // returns an "American Express" entry unless an "AMEX" entry exists.
            RedeAdministradoraCartao resultado = null;
            nomeRede = nomeRede.ToUpper();
            foreach (RedeAdministradoraCartao rede in CacheDados.RedesAdministradorasCartao)
            {
                if (rede.Descricao.ToUpper() == nomeRede)
                {
                    resultado = rede;
                    break;
                }
                else if ((nomeRede == "AMEX" && rede.Descricao.ToUpper() == "AMERICAN EXPRESS") 
                    || (nomeRede == "AMERICAN EXPRESS" && rede.Descricao.ToUpper() == "AMEX")
                    || (nomeRede == "REDESHOP" && rede.Descricao.ToUpper() == "MAESTRO")
                    || (nomeRede == "MAESTRO" && rede.Descricao.ToUpper() == "REDESHOP"))
                {
                    resultado = rede;
                }
            }

            return resultado;
        }
        
        /// <summary>
        /// Realiza a lógica para identificar o nome de uma bandeira de cartão
        /// </summary>
        private static BandeiraCartao encontrarBandeiraCartaoPorNome(string nomeBandeira)
        {
            // Same rules as the network search. AMEX and AMERICAN EXPRESS alias each other in both
            // directions. REDECARD resolves to MASTERCARD and VISANET to VISA, but not the other
            // way round.
            BandeiraCartao resultado = null;
            nomeBandeira = nomeBandeira.ToUpper();
            foreach (BandeiraCartao bandeira in CacheDados.BandeirasCartao)
            {
                if (bandeira.Descricao.ToUpper() == nomeBandeira)
                {
                    resultado = bandeira;
                    break;
                }
                else if ((nomeBandeira == "AMEX" && bandeira.Descricao.ToUpper() == "AMERICAN EXPRESS")
                    || (nomeBandeira == "AMERICAN EXPRESS" && bandeira.Descricao.ToUpper() == "AMEX")
                    || (nomeBandeira == "REDECARD" && bandeira.Descricao.ToUpper() == "MASTERCARD")
                    || (nomeBandeira == "VISANET" && bandeira.Descricao.ToUpper() == "VISA"))
                {
                    resultado = bandeira;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Recupera o pagamento com cartão de crédito feito no PDV com as informações passadas.
        /// </summary>
        public static DetalhePagamentoCartao RecuperarPagamentoCartao(int binCartao, string codigoTransacao, TiposTEF tipoTEF)
        {
            // Finds a stored card payment by BIN, and for ClisitefWifi also by NSU. It returns
            // null both when nothing matches and when the match is ambiguous.
            ICriteria cr = Sistema.Sessao.CreateCriteria<DetalhePagamentoCartao>()
                .Add(Restrictions.Eq("this.BinCartao", binCartao));
            if (tipoTEF == TiposTEF.ClisitefWifi)
            {
                cr.Add(Restrictions.Eq("this.NSUSistemaTEF", codigoTransacao));
            }
			else
			{
				throw new Exception("not implemented");
			}
            // Depth 5 detaches the payment together with its associated objects down to that
            // level.
            List<DetalhePagamentoCartao> retorno = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<DetalhePagamentoCartao>(Sistema.Sessao, cr, 5);

            if (Util.IsNullOrEmpty(retorno) || retorno.Count > 1)
                return null;

            return retorno[0];
        }

		private static Data.Cartao definirCartaoPadrao()
		{
			// A cached card is returned without reading the file or the database again.
			if (CartaoPadrao != null)
				return CartaoPadrao;

			int codigoCartaoPadrao = 0;
			string arquivoConfiguracao = Path.Combine(Util.PastaExecutavel, "RelacaoCartoes.txt");
			if (File.Exists(arquivoConfiguracao))
			{
				// Takes the first line anywhere in the file that starts with "cartao padrao" after
				// accent removal, lowercasing and trimming, regardless of section. Example:
				// "Cartão Padrão = 3" matches and yields id 3.
				string linhaCartaoPadrao = File.ReadAllLines(arquivoConfiguracao, Encoding.UTF7)
					.FirstOrDefault(l => Util.RemoverAcentos(l).ToLower().Trim().StartsWith("cartao padrao"));
				if (!Util.IsNullOrTrimEmpty(linhaCartaoPadrao))
				{
					string[] split = linhaCartaoPadrao.Split(new char[] { ':', '=' });
					// Exactly one ':' or '=' separator is required. Any other shape falls through
					// to the lowest-Id fallback.
					if (split != null && split.Length == 2)
					{
						codigoCartaoPadrao = Util.ToInt32(split[1]);
						if (codigoCartaoPadrao > 0)
						{
							//apanha o cartão padrão cadastrado na configuraçao
							ICriteria selecionarCartaoPadraoConfig = Sistema.Sessao.CreateCriteria<Data.Cartao>();
							selecionarCartaoPadraoConfig.Add(NHibernate.Criterion.Restrictions.IdEq(codigoCartaoPadrao));
							Data.Cartao cartaoPadraoConfig = selecionarCartaoPadraoConfig.UniqueResult<Data.Cartao>();
							// An id that does not exist in the card table is not cached, and the
							// lowest-Id card is used instead.
							if (cartaoPadraoConfig != null)
							{
								CartaoPadrao = cartaoPadraoConfig;
								return CartaoPadrao;
							}
						}
					}
				}
			}

			//não tem configuração, ou o código informado é inválido, pego o primeiro cartao da lista
			DetachedCriteria subCriteria = DetachedCriteria.For<Data.Cartao>().SetProjection(Projections.Min("Id"));
			// Picks the card with the smallest Id through a Min subquery, without checking Ativo.
			// An empty table yields null, which leaves the cache empty for the next call.
			CartaoPadrao = Sistema.Sessao.CreateCriteria<Data.Cartao>().Add(Subqueries.PropertyEq("Id", subCriteria)).UniqueResult<Data.Cartao>();
			return CartaoPadrao;
		}

		/// <summary>
		/// Counts active cards split by PermitirTrocoCartaoFrete, with null counted as false. Only
		/// Id and that flag are projected. Both outputs stay 0 when there are no active cards.
		/// </summary>
		internal static void ObterQuantidadesTiposCartoes(out int qtdCartoesFrete, out int qtdOutrosCartoes)
		{
			qtdCartoesFrete = 0;
			qtdOutrosCartoes = 0;

			ICriteria selecionarCartoes = Sistema.Sessao.CreateCriteria<Data.Cartao>().SetProjection(
				Projections.ProjectionList()
					.Add(Data.Extensions.SetAlias("this.Id"))
					.Add(Data.Extensions.SetAlias("this.PermitirTrocoCartaoFrete")))
				.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Cartao)));
			selecionarCartoes.Add(Restrictions.Eq("Ativo", true));
			
			List<Data.Cartao> cartoes = selecionarCartoes.List<Data.Cartao>().ToList();
			if (Util.IsNullOrEmpty(cartoes))
				return;

			qtdCartoesFrete = cartoes.Count(c => c.PermitirTrocoCartaoFrete.GetValueOrDefault());
			qtdOutrosCartoes = cartoes.Count - qtdCartoesFrete;
		}

		/// <summary>
		/// Only Debito and Credito have counterparts, and every other card type maps to Outro.
		/// </summary>
		internal static TiposPagamentoTEF ConverterTipoCartaoEmTipoPagamentoTEF(TiposCartao tipoCartao)
		{	
			switch (tipoCartao)
			{
				case TiposCartao.Debito:
					return TiposPagamentoTEF.Debito;
				case TiposCartao.Credito:
					return TiposPagamentoTEF.Credito;
			}

			return TiposPagamentoTEF.Outro;
		}
		
		/// <summary>
		/// Inverse mapping, where every other payment type maps to Nulo. Outro therefore maps to
		/// Nulo, and Nulo maps back to Outro.
		/// </summary>
		internal static TiposCartao ConverterTipoPagamentoTEFEmTipoCartao(TiposPagamentoTEF tipoPgtoTEF)
		{
			switch (tipoPgtoTEF)
			{
				case TiposPagamentoTEF.Debito:
					return TiposCartao.Debito;
                case TiposPagamentoTEF.Credito:
					return TiposCartao.Credito;
			}
            return TiposCartao.Nulo;
		}

		/// <summary>
		/// Returns the lowest-Id active card whose manager id equals the given code. A zero or
		/// negative code returns null without querying, as does a code with no active card.
		/// </summary>
		public static Data.Cartao RecuperarCartaoVinculadoSistemaPagamentoIntegrado(int codigoSistemaIntegrado)
		{
			Data.Cartao retorno = null;

			if (codigoSistemaIntegrado > 0)
			{
				retorno = DAO.Query<Data.Cartao>(Sistema.Sessao)
					.OrderBy(c => c.Id)
					.FirstOrDefault(c =>
						c.Ativo.HasValue && c.Ativo.Value 
						&& c.GerenciadorTEF != null 
						&& c.GerenciadorTEF.Id == codigoSistemaIntegrado);
			}

			return retorno;
		}

		public static void LerParametroDataBaseCalculoDepositoCartao()
		{
			// Reads one company profile row by its profile id. A missing row or missing value
			// leaves the flag false, and only a value that converts to 1 turns it on.
			PerfilEmpresa pe = Sistema.Sessao.CreateCriteria<PerfilEmpresa>()
				.Add(Restrictions.Eq("PerfilId", 126))
				.SetMaxResults(1).UniqueResult<PerfilEmpresa>();

			string valor = null;
			if (pe != null)
				valor = pe.Valor;

			usarDataEmissaoCupomComoBaseCalculoDataDepositoCartao = valor != null && Util.ToInt32(valor) == 1;
		}

        /// <summary>
        /// Returns the CPF/CNPJ number of the card's network-administrator supplier. It gives an
        /// empty string when there is no card or no positive supplier id, and null when the
        /// supplier row does not exist.
        /// </summary>
        internal static string ObterCNPJEmpresaCredenciadoraCartao(Data.Cartao cartao)
        {
            if (cartao == null || cartao.IdFornecedorRedeAdministradora <= 0)
                return string.Empty;

            return Sistema.Sessao.CreateCriteria<Fornecedor>()
                .Add(Restrictions.IdEq(cartao.IdFornecedorRedeAdministradora))
                .SetProjection(Data.Extensions.SetAlias("this.NumeroCPFCNPJ"))
                .UniqueResult<string>();
        }

        /// <summary>
        /// Método utilizado para solicitar e gravar os dados consolidados dos pagamentos POS recebidos no turno.
        /// </summary>
        public static List<TotalPagamentosCartaoTurno> SolicitarDigitacaoTotaisValoresRecebidosCartoesPOS(out bool usuarioCancelou, string msgConfirmacaoCancelamento, string msgConfirmacaoValoresZerados)
        {
            // usuarioCancelou is true only when the operator confirms cancelling the grid. In that
            // case null is returned and nothing is saved.
            usuarioCancelou = false;
            List<Data.Cartao> listaCartoes;

            //se foi configurado no caixa fácil para armazenar os dados de cartões recebidos no POS de forma consolidada, solicita os dados para o operador.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConciliarCartoesPOSPorGerenciador) == "s"
				&& LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AssumirCartoesPOSComoNaoConciliaveis) == "s")
            {
                // With both profiles set to "s", every active card without a manager or with a
                // non-AppNaoExistente manager is offered. Because the manager id is null, the
                // third argument has no effect here. Otherwise only active cards of
                // IdFixoGerenciadorPOS are offered.
                listaCartoes = RecuperarListaCartoes(null, false, true);
            }
            else
            {
                listaCartoes = RecuperarListaCartoes(IdFixoGerenciadorPOS, false);
            }

            if (Util.IsNullOrEmpty(listaCartoes))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não existem cartões associados ao gerenciador 'POS', portanto não será possível informar os valores recebidos em POS neste turno.\r\n\r\nPor favor, revise o cadastro de cartões no PFWin.", TiposMensagem.Erro);
                return null;
            }

            // Groups cards by operation type in descending numeric order, then by Id, for the
            // grid.
            listaCartoes = listaCartoes.OrderByDescending(c => c.TipoOperacaoNumerico).ThenBy(c => c.Id).ToList();

            // Totals already saved for the current cash register are reused, so reopening the grid
            // edits the existing rows. Cards without a saved total get a new row bound to that
            // register.
            IList<Data.TotalPagamentosCartaoTurno> listaTotalCartoesPOS = Sistema.Sessao.QueryOver<Data.TotalPagamentosCartaoTurno>().Where(x => x.Caixa.Id == Sistema.UltimoCaixa.Id).List();
            List<TotalPagamentosCartaoTurno> listaOperador = new List<TotalPagamentosCartaoTurno>();
            foreach (Data.Cartao cartao in listaCartoes)
            {
                TotalPagamentosCartaoTurno totalCartaoConsolidado = listaTotalCartoesPOS.FirstOrDefault(x => x.Cartao.Id == cartao.Id);
                if (totalCartaoConsolidado == null)
                    totalCartaoConsolidado = new TotalPagamentosCartaoTurno { Cartao = cartao, Caixa = Sistema.UltimoCaixa };
                // The card is unproxied so the grid receives a plain object.
                totalCartaoConsolidado.Cartao = totalCartaoConsolidado.Cartao.Unproxy();
                listaOperador.Add(totalCartaoConsolidado);
            }

            List<Data.Interfaces.ColunaGridDigitacaoDados> colunas = new List<Data.Interfaces.ColunaGridDigitacaoDados>();
            colunas.Add(new ColunaGridDigitacaoDados("Cartao.Descricao", "Cartão", 200, Data.Enum.TiposCampoPesquisa.Texto, 0, false));
            colunas.Add(new ColunaGridDigitacaoDados("QuantidadePagamentos", "Qtd", 50, Data.Enum.TiposCampoPesquisa.Inteiro, 0, true));
            colunas.Add(new ColunaGridDigitacaoDados("ValorTotalPagamentos", "Total (R$)", 85, Data.Enum.TiposCampoPesquisa.ValorMonetario, 2, true));

            bool solicitarInformacoes;
            do
            {
                solicitarInformacoes = false;
                RetornoComunicacaoUsuario retornoMensagem = CacheDados.ComunicacaoUsuario.ApresentarTelaGridDigitacaoDados("Vendas POS Consolidadas", string.Format("{0:dd/MM/yyyy} - Turno {1}\r\nInforme a quantidade de transações e o valor total recebidos em POS neste turno, para cada cartão", Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno), colunas, listaOperador);
                // Any non-success result asks the caller's cancel confirmation. Answering no
                // redisplays the grid. Answering yes marks the call as cancelled.
                if (retornoMensagem.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoCancelamento, TiposMensagem.Pergunta))
                    {
                        solicitarInformacoes = true;
                        continue;
                    }
                    usuarioCancelou = true;
                    break;
                }
                // The grid's returned rows replace the working list, so the next pass and the save
                // use the edited values.
                listaOperador = (retornoMensagem.Conteudo as System.Collections.IList).Cast<TotalPagamentosCartaoTurno>().ToList();

                int totalPagamentos = 0;
                List<string> erros = new List<string>();
                // A row is inconsistent when only one of quantity and value is filled. Example:
                // quantity 0 with value 150.00 is reported, and so is quantity 3 with value 0.
                // Negative numbers are not checked here.
                foreach (TotalPagamentosCartaoTurno totalCartaoConsolidado in listaOperador)
                {
                    totalPagamentos += totalCartaoConsolidado.QuantidadePagamentos;

                    if (totalCartaoConsolidado.QuantidadePagamentos == 0 && totalCartaoConsolidado.ValorTotalPagamentos > 0)
                        erros.Add(string.Format("{0}: Foi informado o valor total e não foi informada a quantidade de pagamentos", totalCartaoConsolidado.Cartao.Descricao));
                    else if (totalCartaoConsolidado.QuantidadePagamentos > 0 && totalCartaoConsolidado.ValorTotalPagamentos == 0)
                        erros.Add(string.Format("{0}: Foi informada a quantidade de pagamentos e não foi informado o valor total", totalCartaoConsolidado.Cartao.Descricao));
                }

                if (erros.Count > 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, corrija a(s) seguinte(s) incoerência(s):\r\n\r\n" + string.Join("\r\n", erros), TiposMensagem.Informacao);
                    solicitarInformacoes = true;
                }
                else if (totalPagamentos == 0 && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoValoresZerados, TiposMensagem.Pergunta))
                {
                    // When every quantity is zero, the caller's zero-values message must be
                    // confirmed. Answering no redisplays the grid.
                    solicitarInformacoes = true;
                }
            } while (solicitarInformacoes);

            if (usuarioCancelou)
                return null;

            // Rows with a positive Id are saved or updated, and new rows are inserted. All of them
            // go through DAO.ExecutarComandosTransacionados in one batch.
            List<ComandoBD> comandosBD = new List<ComandoBD>();
            foreach (TotalPagamentosCartaoTurno totalPagamentosCartaoTurno in listaOperador)
                comandosBD.Add(new ComandoBD(totalPagamentosCartaoTurno, totalPagamentosCartaoTurno.Id > 0 ? TipoComandoBD.SalvarOuAtualizar : TipoComandoBD.Inserir));

			DAO.ExecutarComandosTransacionados(comandosBD);

            return listaOperador;
        }

        /// <summary>
        /// Decides whether POS payments are entered as consolidated totals at shift close or
        /// identified one by one. It returns false only when the operator declines to open the
        /// register after the warning. The flag is first reset and the reconciliation flags are
        /// recomputed. Consolidated entry is enabled only when the profile is "1" and both
        /// reconciliation flags are true.
        /// </summary>
        public static bool VerificarFormaIdentificacaoCartoesPOS()
        {
            Sistema.InformarValoresConsolidadosPagamentosPOS = false;
            Sistema.UtilizaConciliacaoCartoesAccesstage = Sistema.VerificarUtilizacaoConciliacaoCartoesAccesstage();
            Sistema.SubstituirVendasPOSConciliacaoCartoes = Sistema.UtilizaConciliacaoCartoesAccesstage && Sistema.VerificarConfiguracaoSubstituicaoVendasPOSConciliacaoCartoes();
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.InformarValoresConsolidadosCartoesPOS) == "1")
            {
                if (Sistema.UtilizaConciliacaoCartoesAccesstage && Sistema.SubstituirVendasPOSConciliacaoCartoes)
                {
                    Sistema.InformarValoresConsolidadosPagamentosPOS = true;
                }
                else if (Sistema.UltimoCaixa == null || Sistema.UltimoCaixa.Status != TiposStatusCaixa.Aberto)
                {
                    // Asked only when the profile requests consolidated entry without the required
                    // reconciliation settings, and no register is currently open.
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! O sistema foi configurado para que os valores recebidos no POS sejam informados de forma consolidada no momento do fechamento do turno.\r\nPorém, essa opção só está disponível em conjunto com o serviço de conciliação Accesstage, e apenas quando o PFWin está configurado para 'Substituir as vendas POS na conciliação de cartões'.\r\n\r\nPor isso, a identificação do cartão usado deverá ser feita no momento de cada pagamento com POS.\r\n\r\nSe o caixa for aberto dessa forma, qualquer alteração nessas configurações só terá efeito a partir do próximo turno.\r\nDeseja realmente abrir o caixa com essas configurações?", TiposMensagem.Erro))
                        return false;
                }
            }
            //se o caixa existe e está aberto, faço esse alerta de alteração do flag, caso confiugração seja alterada durante o turno
            if (Sistema.UltimoCaixa != null && Sistema.UltimoCaixa.Status == TiposStatusCaixa.Aberto)
            {
                bool informarValoresConsolidados = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.InformarValoresConsolidadosCartoesNoFechamentoTurno) == "1";
                if (Sistema.InformarValoresConsolidadosPagamentosPOS && !informarValoresConsolidados)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A configuração atual do sistema define que os valores recebidos no POS devem ser informados de forma consolidada no momento do fechamento do turno.\r\nPorém, como essa configuração foi alterada durante um turno aberto, ela só fará efeito a partir do próximo turno.", TiposMensagem.Erro);
                }
                else if (!Sistema.InformarValoresConsolidadosPagamentosPOS && informarValoresConsolidados)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A configuração atual do sistema define que o cartão de crédito/débito deve ser identificado no momento do registro de cada pagamento feito no POS.\r\nPorém, como essa configuração foi alterada durante um turno aberto, ela só fará efeito a partir do próximo turno.", TiposMensagem.Erro);
                }
                Sistema.InformarValoresConsolidadosPagamentosPOS = informarValoresConsolidados;
            }
            return true;
        }
    }
}
