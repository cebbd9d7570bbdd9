/*
 * Decides which registered card row an approved electronic payment belongs to, and supplies the
 * card data the checkout needs around that choice. Each IdentificarCartaoUtilizado* method first
 * tries the RelacaoCartoes text mapping through identificarCartaoAtravesNome. It then tries a
 * database query by brand, network or operation type, narrows several hits by the card's leading
 * digits, and finally falls back to the operator's choice in SelecionarCartaoLista or the default
 * card from definirCartaoPadrao. Static state is shared across calls: the cached default card, the
 * brand and network caches filled by CarregarRedesBandeirasCartoes, and the deposit-date flag set
 * by LerParametroDataBaseCalculoDepositoCartao. Those loaders must run before the lookups that
 * read them. The remaining methods compute deposit dates and fee amounts, fetch stored payment
 * details, and collect and save per-shift POS totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AMS.Profile;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Gaveta;
using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using log4net;
using log4net.Config;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Newtonsoft.Json;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Reports;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    ///     Classe de cartões. Métodos que repesentam regras de negócio ou que acessam diretamente o banco de dados devem estar aqui.
    ///	1. Nomes de métodos que retornam ou recuperam objetos devem sempre iniciar com "Recuperar".
    ///	2. Nomes de métodos que validam informações e retornam um booleano devem sempre iniciar com "Validar".
    ///	3. Todo método que não retorna nada deve ser "procedure"	
    ///	</summary>
    public class Cartao
    {
        /// <summary>
        ///     Recupera o cartão pelo Id
        /// </summary>
        /// <param name="id">Id do cartão a ser recuperado</param>
        /// <returns></returns>
        public static Data.Cartao RecuperarPorId(int id)
        {
            // Restricting by primary key and asking for a unique result gives either the single
            // matching card or null when no row has that id. The shortcuts below that ask for id 1
            // therefore get null if that row is absent.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>();
            criteria.Add(Restrictions.IdEq(id));

            Data.Cartao cartao = criteria.UniqueResult<Data.Cartao>();

            return cartao;
        }

        /// <summary>
        /// Para o Vale Confiança, somente os cartões vinculados em GERENCIADORTEF e que são do ID 4 são retornados.
        /// </summary>
        /// <param name="apenasGerenciadorSiTef">Se TRUE, recupera apenas cartões do SiTef</param>
        /// <param name="recuperarInativos">Se TRUE, recupera também cartões inativos</param>
        /// <returns>Lista de cartões</returns>
        public static List<Data.Cartao> RecuperarListaCartoes(bool apenasGerenciadorSiTef, bool recuperarInativos)
        {
            // With the flag set, the fixed manager id 4 is passed on. Without it, null is passed,
            // which the three-argument overload treats as every card not tied to a WiFi manager,
            // rather than only cards with no manager.
            int? idGerenciador = null;
            if (apenasGerenciadorSiTef)
                idGerenciador = 4;

            return RecuperarListaCartoes(idGerenciador, recuperarInativos);
        }

        /// <summary>
        /// The third flag only matters when an id is given. Passing false here means a given id
        /// matches only cards of that manager.
        /// </summary>
        public static List<Data.Cartao> RecuperarListaCartoes(int? idGerenciadorTEF, bool recuperarInativos = false)
        {
            return RecuperarListaCartoes(idGerenciadorTEF, recuperarInativos, false);
        }

        /// <summary>
        /// Em "idGerenciadorTEF" informar o ID do gerenciador ao qual os cartões estão associados, ou NULL para recuperar cartões sem associação a gerenciador.
        /// NOTA: Se "recuperarCartoesSemGerenciadorAssociado" for TRUE, também serão recuperados cartões que nao possuem gerenciador associado, porém estes sempre virão na ultima posição na lista.
        /// Em "recuperarInativos" informar se os cartões inativos devem ser recuperados também
        /// </summary>
        /// <returns></returns>
        public static List<Data.Cartao> RecuperarListaCartoes(int? idGerenciadorTEF, bool recuperarInativos, bool recuperarCartoesSemGerenciadorAssociado)
        {
            // The search criteria projects a fixed set of columns, and the alias transformer
            // builds Cartao objects from them. Properties outside that projection therefore keep
            // their default values in the returned list. Results are ordered by ascending Id.
            ICriteria criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Cartao))).AddOrder(new Order("Id", true));

            if (idGerenciadorTEF != null)
            {
                // Here the manager id is compared on the card's own association, without the WiFi
                // exclusion used in the null branch. With the extra flag, cards with no manager
                // are also accepted, and they sort among the others by Id.
                if (recuperarCartoesSemGerenciadorAssociado)
                    // Recupera apenas cartões associados ao gerenciador informado OU cartões que nao tenham sido associados a nenhum gerenciador
                    criteria.Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Eq("GerenciadorTEF.Id", idGerenciadorTEF.Value)));
                else
                    criteria.Add(Restrictions.Eq("GerenciadorTEF.Id", idGerenciadorTEF.Value));
            }
            else
            {
                // A left outer join keeps cards that have no manager, and the Or then drops only
                // cards whose manager communicates over WiFi. So null here means every card except
                // WiFi-managed ones, not only unlinked cards.
                criteria.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)(int)TiposComunicacaoTEF.WiFi))));
            }

            // Inactive cards are filtered only when the caller asks. Ativo must equal true, so
            // rows whose Ativo is null are excluded as well.
            if (!recuperarInativos)
                criteria.Add(Restrictions.Eq("Ativo", true));

            return criteria.List<Data.Cartao>().ToList();
        }

        /// <summary>
        /// Recupera a quantidade de cartões cadastrados.
        /// </summary>
        /// <param name="apenasCartoesComGerenciadorAssociado">Se TRUE, recupera apenas cartões que possuem gerenciador de TEF associado</param>
        /// <param name="recuperarInativos">Recupera cartões inativos?</param>
        /// <returns></returns>
        public static int RecuperarQuantidadeCartoes(bool apenasCartoesComGerenciadorAssociado, bool recuperarInativos)
        {
            // The count projection always yields one integer, so UniqueResult<int> returns zero
            // for an empty table or when every card is filtered out.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>().SetProjection(
                Projections.Count("Id"));

            if (apenasCartoesComGerenciadorAssociado)
                criteria.Add(Restrictions.IsNotNull("GerenciadorTEF.Id"));

            // The same WiFi exclusion as the list query is always applied here. The count never
            // includes cards tied to a WiFi manager, whatever the flags say.
            criteria.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)(int)TiposComunicacaoTEF.WiFi))));

            if (!recuperarInativos)
            {
                criteria.Add(Restrictions.Eq("Ativo", true));
            }

            return criteria.UniqueResult<int>();
        }

		/// <summary>
		/// Builds the candidate list for a TransacaoCliSiTef: all active cards not tied to a WiFi
		/// manager, ordered by Id. The list is narrowed by brand or network only when the profile
		/// setting, lower-cased, reads "s". With any other setting, or a payment that is neither
		/// credit nor debit, every such active card is returned, and the caller has to narrow it by
		/// leading digits or by the operator.
		/// </summary>
		public static List<Data.Cartao> RecuperarCartao(TransacaoCliSiTef transacaoRealizada)
        {  
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>();
            criteria.Add(Restrictions.Eq("Ativo", true)).AddOrder(new Order("Id", true));
            criteria.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposComunicacaoTEF.WiFi))));

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Identificador_de_cartao_deve_obedecer_bandeira_e_rede).ToLower() == "s")
            {
                if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                {
                    // Credit payments are matched on the brand code the transaction reports, and
                    // debit payments on its network code, each together with the card's operation
                    // type. For example, a credit sale with brand code 2 keeps only credit cards
                    // whose BandeiraCartaoId is 2.
                    criteria.Add(Restrictions.Eq("BandeiraCartaoId", transacaoRealizada.CodigoBandeira));
                    criteria.Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TiposCartao.Credito));
                }
                else if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                {
                    criteria.Add(Restrictions.Eq("RedeAdministradoraId", transacaoRealizada.CodigoRede));
                    criteria.Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TiposCartao.Debito));
                }
            }
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Cartao>(Sistema.Sessao, criteria, 2);
        }

		/// <summary>
		/// For dialled-TEF transactions, the reported names rather than codes are resolved through
		/// the in-memory brand and network caches, so CarregarRedesBandeirasCartoes must have
		/// filled them first. Both branches look up the transaction's NomeRede, once against brands
		/// and once against networks. A null return means that name matched no cached entry;
		/// callers treat it like an empty list through Util.IsNullOrEmpty.
		/// </summary>
		public static List<Data.Cartao> RecuperarCartao(TransacaoTEFDiscado transacaoRealizada)
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>();
			criteria.Add(Restrictions.Eq("Ativo", true)).AddOrder(new Order("Id", true));
            criteria.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposComunicacaoTEF.WiFi))));

            if(transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
			{
				BandeiraCartao band = encontrarBandeiraCartaoPorNome(transacaoRealizada.NomeRede);
				if (band == null)
					return null;
				criteria.Add(Restrictions.Eq("BandeiraCartaoId", band.Id));
				criteria.Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TiposCartao.Credito));
			}
			else if(transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
			{
				RedeAdministradoraCartao r = encontrarRedeAdministradoraCartaoPorNome(transacaoRealizada.NomeRede);
				if (r == null)
					return null;
				criteria.Add(Restrictions.Eq("RedeAdministradoraId", r.Id));
				criteria.Add(Restrictions.Eq("TipoOperacaoNumerico", (short)TiposCartao.Debito));
			}
			return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Cartao>(Sistema.Sessao, criteria, 2);
		}

        /// <summary>
        /// Wallet and QR payments carry no brand or network to filter on. Every active card outside
        /// WiFi managers is a candidate, ordered by Id.
        /// </summary>
        public static List<Data.Cartao> RecuperarCartao(TransacaoQRBeltaro transacaoRealizada)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>();
            criteria.Add(Restrictions.Eq("Ativo", true)).AddOrder(new Order("Id", true));
            criteria.CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.LeftOuterJoin).Add(Restrictions.Or(Restrictions.IsNull("GerenciadorTEF.Id"), Restrictions.Not(Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposComunicacaoTEF.WiFi))));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Cartao>(Sistema.Sessao, criteria, 2);
        }

        /// <summary>
		/// Este método retorna um criteria para ser utilizado sempre que alguma pequisa por cartões for ser efetuada.
		/// </summary>
		/// <returns></returns>
		private static ICriteria obterCriteriaPesquisa()
		{
			// Only these columns are selected, with GerenciadorTEF projected as a whole
			// association. Lists built on this criteria show default values for any other card
			// field, such as Bins or BandeiraCartaoId.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>().
				SetProjection(
					Data.Extensions.SetAlias("this.Id"),
					Data.Extensions.SetAlias("this.Descricao"),
					Data.Extensions.SetAlias("this.Ativo"),
					Data.Extensions.SetAlias("this.NumeroDiasReceber"),
					Data.Extensions.SetAlias("this.TipoOperacaoNumerico"),
					Data.Extensions.SetAlias("this.GerenciadorTEF"),
					Data.Extensions.SetAlias("this.IdPrazo"),
					Data.Extensions.SetAlias("this.NumeroDiasCarenciaVencimentoLote"),
					Data.Extensions.SetAlias("this.TipoCalculoDataDepositoNumerico")
				);
			return criteria;
		}

		#region ValidarCartao
		/// <summary>
		/// Esta método identifica o cartão que está sendo utilizado na transação e retorna o mesmo.
		/// Caso nenhum cartão seja identificado no arquivo de relação de cartões, retorna NULL.
		/// </summary>
		/// <param name="nomeCartao">Nome do cartão </param>
		/// <param name="nomeRede">Nome da rede administradora.</param>
		/// <param name="tipoPagamento">Tipo do pagamento: Débito/Crédito</param>
		/// <returns></returns>
		private static Data.Cartao identificarCartaoAtravesNome(string nomeCartao, string nomeRede, TiposPagamentoTEF tipoPagamento)
		{
			// Passes -1 as the brand code. Formatted with "00000" it becomes "-00001", so the
			// bracketed brand-code lines of a multi-brand group can only match a key containing
			// "[-00001]".
			return identificarCartaoAtravesNome(nomeCartao, nomeRede, -1, tipoPagamento);
		}

		/// <summary>
		/// "nomeRede" é NULL em transações do QRBeltaro
		/// </summary>
		/// <param name="nomeCartao"></param>
		/// <param name="nomeRede"></param>
		/// <param name="codigoBandeira"></param>
		/// <param name="tipoPagamento"></param>
		/// <returns></returns>
    private static Data.Cartao identificarCartaoAtravesNome(string nomeCartao, string nomeRede, int codigoBandeira, TiposPagamentoTEF tipoPagamento)
    {
			// Returns null at once when both names are blank. Otherwise a null name becomes an
			// empty string, so the upper-casing and concatenation in the matches below cannot
			// throw.
			if (Util.IsNullOrTrimEmpty( nomeCartao ) && Util.IsNullOrTrimEmpty( nomeRede ))
				return null;
			if (nomeCartao == null)
				nomeCartao = string.Empty;
			if (nomeRede == null)
				nomeRede = string.Empty;

      string nomeArquivoRelacao = "RelacaoCartoes.txt";
      string nomeArquivoRelacaoPOSWiFi = "RelacaoCartoesPOSWiFi.txt";
      // On the POS WiFi application, a separate mapping file takes over when it exists in the
      // executable folder; otherwise the standard file is read. If the chosen file is missing, no
      // card can be identified from it.
      if (CacheDados.ExecutandoAplicativoPOSWiFi && File.Exists(Path.Combine(Util.PastaExecutavel, nomeArquivoRelacaoPOSWiFi)))
      {
        // Troca arquivo que será buscado as relacoes se estiver sendo utizado o DTEF
        nomeArquivoRelacao = nomeArquivoRelacaoPOSWiFi;
        Util.GerarLog(TiposLog.Debug, string.Format("Mudou arquivo para {0}", nomeArquivoRelacaoPOSWiFi));
      }

      if (!File.Exists(Path.Combine(Util.PastaExecutavel, nomeArquivoRelacao)))
        return null;

      //Lê todo o conteúdo do arquivo  
      string conteudoArquivoRelacao = Util.RemoverAcentos(File.ReadAllText(Path.Combine(Util.PastaExecutavel, nomeArquivoRelacao), Encoding.UTF8));

      //Separa todas as linhas do arquivo em um array de string.  
      string[] linhas = conteudoArquivoRelacao.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

      // The four group flags record which bracketed section the current line belongs to.
      // identificouCartao stays true once a multi-brand authorizer line has matched, which
      // switches later lines to matching by bracketed brand code instead of by name. Before the
      // first header all flags are false, so lines there pass without any payment-type filter.
      int idCartaoRetorno = 0;
      bool grupoCartoesMultiBandeira = false;
      bool grupoCartoesCredito = false;
      bool grupoCartoesDebito = false;
      bool grupoCartaoAindaDesconhecido = false;
      bool identificouCartao = false;

      // Validação para sempre iniciar com o grupo "[Desconhecido]". Caso não esteja desta maneira, será colocada a tag de "[Desconhecido]" no início deste arquivo.
      if (!Util.RemoverAcentos( conteudoArquivoRelacao.ToLower().Trim() ).StartsWith( "[desconhecido]" ))
      {
        // The file on disk is rewritten with a [Desconhecido] header on top, so later reads start
        // in that group. The lines parsed in this call were split from the content before the
        // header was added.
        conteudoArquivoRelacao = "[Desconhecido]\n" + conteudoArquivoRelacao;
        File.WriteAllText( Path.Combine( Util.PastaExecutavel, nomeArquivoRelacao ), conteudoArquivoRelacao, Encoding.UTF8 );
      }

      //Realiza o parser linha a linha e procura correspondência pelos dados de nome da bandeira e rede administradora.
      foreach (string linha in linhas)
      {
        //Varre todo o conteúdo do arquivo por linha e identifica qual o grupo de cartões no arquivo 'RelacaoCartoes.txt'.
        if (Util.IsNullOrTrimEmpty(linha) || linha.TrimStart().StartsWith(";"))
        {
          // Blank lines and lines starting with a semicolon are comments. They never change the
          // current group.
          continue;
        }

        // Header names are compared lower-cased, without accents and trimmed, so [Débito],
        // [DEBITO] and [debito] all select the debit group. Any bracketed name not listed,
        // including [Desconhecido] and [Wallets], falls into the unknown group.
        if (linha.StartsWith("["))
        {
          if (Util.RemoverAcentos(linha.ToLower().Trim()) == "[multi-bandeira]")
          {
            grupoCartoesMultiBandeira = true;
            grupoCartoesCredito = false;
            grupoCartoesDebito = false;
            grupoCartaoAindaDesconhecido = false;
          }
          else if (Util.RemoverAcentos(linha.ToLower().Trim()) == "[credito]" || Util.RemoverAcentos(linha.ToLower().Trim()) == "[multi-bandeira credito]")
          {
            grupoCartoesMultiBandeira = false;
            grupoCartoesCredito = true;
            grupoCartoesDebito = false;
            grupoCartaoAindaDesconhecido = false;
          }
          else if (Util.RemoverAcentos(linha.ToLower().Trim()) == "[debito]" || Util.RemoverAcentos(linha.ToLower().Trim()) == "[multi-bandeira debito]")
          {
            grupoCartoesMultiBandeira = false;
            grupoCartoesCredito = false;
            grupoCartoesDebito = true;
            grupoCartaoAindaDesconhecido = false;
          }
          else
          {
            grupoCartoesMultiBandeira = false;
            grupoCartoesCredito = false;
            grupoCartoesDebito = false;
            grupoCartaoAindaDesconhecido = true;
          }
          continue;
        }

        // Retira comentários do final das linhas
        string linhaProcessada = linha;
        // Text after the first semicolon is dropped. This is how entries such as "NAME=12
        // ;Description", written by PrepararRelacaoCartoes, keep their trailing description out of
        // the id.
        int primeiraOcorreaciaComentario = linha.IndexOf(';');
        if (primeiraOcorreaciaComentario > -1) linhaProcessada = linha.Substring(0, primeiraOcorreaciaComentario);

        //Realiza o split da linha...
        var split = linhaProcessada.Split(new[] { '=', ':' });
        // Exactly one '=' or ':' must remain. A line like "A=1:2" splits into three parts and is
        // skipped, and so is a line with neither separator.
        if (split.Count() != 2)
        {
          continue;
        }

        // Grupo multibandeira preenche o campo autorizadores
        if (grupoCartoesMultiBandeira && split[0].ToLower().Trim() == "autorizadores" && !Util.IsNullOrTrimEmpty(nomeCartao) && split[1].ToLower().Trim().Contains(nomeCartao.ToLower().Trim()))
        {
          // In the multi-brand group, an "autorizadores" line whose value contains the card name
          // (case-insensitive) marks the card as recognised. From then on, lines are matched by
          // the bracketed brand code rather than by name. This check runs before the type filter,
          // and a matching autorizadores line is not itself tried as a name entry.
          identificouCartao = true;
        }
        else
        {
          // Outside the POS WiFi application, entries in the credit, debit or unknown groups count
          // only when the payment type agrees. Multi-brand entries and lines before any header
          // pass whatever the type. For example, a debit payment skips every line under [Credito].
          if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
          {
            if ((grupoCartoesCredito && tipoPagamento != TiposPagamentoTEF.Credito) ||
                (grupoCartoesDebito && tipoPagamento != TiposPagamentoTEF.Debito) ||
                (grupoCartaoAindaDesconhecido && tipoPagamento != TiposPagamentoTEF.Desconhecido)) continue;
          }

          // Atualmente o PFWin está utilizando o cartão Master Brasil quando é informado "MASTERCARD" no campo da linha do arquivo "RelacaoCartoes.txt", 
          // porem no campo que está informado as bandeiras e após alteração do DTEF a Mastercard que vem a bandeira "Mastercard" e nao "Master Brasil"
          // Para atender ao DTEF altere o campo do arquivo "RelacaoCartoes.txt" referente a equivalencia de bandeira para "MASTERCARD(Master Brasil)"
          if (identificouCartao)
          {
            // The brand code is zero-padded to five digits and looked for in brackets anywhere in
            // the key. Code 31 matches a key such as "Brand [00031]", and the first matching line
            // in file order wins.
            if (split[0].Contains("[" + codigoBandeira.ToString("00000") + "]"))
            {
              idCartaoRetorno = Util.ToInt32(split[1]);
              break;
            }
          }
          else
          {
            // Names are compared trimmed and case-insensitively, either as network and card name
            // joined by '|' or as the card name alone. For example, network "5" and card "XYZ"
            // match the keys "5|XYZ" or "XYZ". The first matching line wins.
            if (split[0].ToUpper().Trim() == nomeRede.ToUpper().Trim() + "|" + nomeCartao.ToUpper().Trim() || split[0].ToUpper().Trim() == nomeCartao.ToUpper().Trim())
            {
              idCartaoRetorno = Util.ToInt32(split[1]);
              break;
            }
          }

          // Peculiaridade do DTEF (MasterCard só é identificada pela rede, nesse caso Master Brasil 7659);
          if (idCartaoRetorno <= 0 && Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
          {
            // On the POS WiFi application, a further exact, case-sensitive comparison of the
            // untrimmed key with the card name is tried. It applies in the credit, debit and
            // multi-brand groups, and only while nothing has matched yet.
            if (grupoCartoesCredito && split[0] == nomeCartao)
            {
              idCartaoRetorno = Util.ToInt32(split[1]);
              break;
            }
            if (grupoCartoesDebito && split[0] == nomeCartao)
            {
              idCartaoRetorno = Util.ToInt32(split[1]);
              break;
            }
            if (grupoCartoesMultiBandeira && split[0] == nomeCartao)
            {
              idCartaoRetorno = Util.ToInt32(split[1]);
              break;
            }
          }

          // caso não tenha encontrado pelo nome compara o bin do cartão, (utilizado quando o cliente está utilizando sitef dtef multibandeira, juntamente com cartões Alelo). 
          // Na transação alelo o sitef retorna um código diferente, ex: ("5" no sitef corporativo vem "8" no sitef DTEF) por essa razão deve comparar o bin do cartão com o nome do cartão Alelo.
          if (Sistema.DTEFInicializado && Util.ObterApenasNumeros(nomeCartao) == nomeCartao)
          {
            // When Sistema.DTEFInicializado is set and the card name equals its digits-only form,
            // the key is read as a comma-separated list of numeric prefixes compared as integers.
            // For example, name "0412" becomes 412 and matches a key "411,412". Non-numeric items
            // are ignored. The inner break only leaves the prefix list, so the check after it
            // stops the line scan.
            string [] listaBin = split[0].Trim().Split(',');
            foreach (string bin in listaBin)
            {
              if (Util.ObterApenasNumeros(bin) == bin && Util.ToInt32(bin) == Util.ToInt32(nomeCartao))
              {
                idCartaoRetorno = Util.ToInt32(split[1].Trim());
                break;
              }
            }
            if (idCartaoRetorno > 0)
              break;
          }
        }
      }

	    // A zero, negative or unparsable id means no match; otherwise the card row with that id is
	    // loaded.
	    if (idCartaoRetorno <= 0)
	      return null;

	    return DAO.RecuperarUnico<Data.Cartao>(idCartaoRetorno);
	}

		/// <summary>
		/// EN:Identify the card used for transaction HomeBank SITEF works with FiscalCoupon .NET
		/// PT:Identifica o cartão utilizado na transação CLISITEF unicamente.
		/// </summary>
		/// <param name="transacaoRealizada"></param>
		/// <param name="apresentarTelaSelecaoCartao">Indica se, caso nenhum cartao for identificado, a tela de seleção de cartões deve ser apresentada</param>
		/// <returns></returns>
		public static Data.Cartao IdentificarCartaoUtilizadoTEF(TransacaoCliSiTef transacaoRealizada, bool apresentarTelaSelecaoCartao, out bool cartaoDefinitivoIdentificado, out bool usuarioSelecionouCartao)
		{
			// cartaoDefinitivoIdentificado ends true only when the file, a single database match,
			// a single leading-digit match or an operator pick settled the card. The default card
			// and a first-of-many guess leave it false. usuarioSelecionouCartao becomes true only
			// after a pick in a selection screen.
			cartaoDefinitivoIdentificado = false;
			usuarioSelecionouCartao = false;
			Util.GerarLog(TiposLog.Debug, string.Format("Dados para identificação do cartão (CliSiTef): {0}, Bandeira: {1}, Rede: {2}, Nome Inst: {3}, Cod Estab: {4}, Bin: {5}",
                (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito ? "Crédito" : transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida"), 
                transacaoRealizada.CodigoBandeira, 
                transacaoRealizada.CodigoRede, 
                (transacaoRealizada.NomeInstituicao != null ? transacaoRealizada.NomeInstituicao : "NULL"), 
                (transacaoRealizada.CodigoEstabelecimento != null ? transacaoRealizada.CodigoEstabelecimento : "NULL"), 
                transacaoRealizada.BinCartao));

            // When Sistema.ModoHomologacaoTEF or CacheDados.PafEcfGeral is set, the card with id 1
            // is returned as definitive and no other step runs.
            if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral)
			{
				cartaoDefinitivoIdentificado = true;
				return  RecuperarPorId(1);
			}

			Data.Cartao cartao = new Data.Cartao();
            string tipoPagamento = "outros";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito) tipoPagamento = "crédito";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito) tipoPagamento = "débito";

			//Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
            Util.GerarLog(TiposLog.Debug, string.Format("Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome ({0}), rede ({1}), bandeira ({2}) e tipo de pgto ({3})", (transacaoRealizada.NomeInstituicao != null ? transacaoRealizada.NomeInstituicao : "'NULL'"), transacaoRealizada.CodigoRede.ToString(), transacaoRealizada.CodigoBandeira, tipoPagamento));
			// The network code is passed as text and the brand code as a number for the bracketed
			// lookups. A hit in the mapping file is taken as definitive, without any database
			// query.
			cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeInstituicao, transacaoRealizada.CodigoRede.ToString(), transacaoRealizada.CodigoBandeira, transacaoRealizada.TipoPagamentoTEF);
			if (cartao != null)
			{
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do nome): " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
				return cartao;
			}

			// Second step: the database candidates for this brand, network and type. What follows
			// depends on whether zero, several or exactly one card came back.
			List<Data.Cartao> cartoesEncontrados = RecuperarCartao(transacaoRealizada);
			if (Util.IsNullOrEmpty(cartoesEncontrados))
			{
				//Se nao encontrou nenhum cartao pela combinacao (bandeira)+(rede)+(tipo), entao ir lah na tela de identificacao!
				if (apresentarTelaSelecaoCartao)
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, usuário vai selecionar");

					// The default card is fetched before the screen opens because its description
					// goes into the cancel-confirmation text. It also becomes the result if the
					// operator leaves the selection.
					Data.Cartao cartaoPadrao = definirCartaoPadrao();

					// The candidate list is empty here, so SelecionarCartaoLista opens the free
					// identification dialog instead of a grid. Cancelling is allowed, and the
					// leading digits and amount are shown to the operator.
					cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
						cartoesEncontrados,
						true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

					if (cartao == null)
					{
						cartao = cartaoPadrao;
						Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
					} else {
						Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = true;
						usuarioSelecionouCartao = true;
						// After a manual pick, the operator may be offered to save the mapping for
						// this institution name, so that name is matched from the file next time.
						PrepararRelacaoCartoes(cartao, transacaoRealizada.TipoPagamentoTEF, transacaoRealizada.NomeInstituicao);
					}
				}
				else
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

					// Without the screen, the default card is returned as a provisional result. It
					// is null only if the mapping file names no valid default and the card table
					// is empty.
					cartao = definirCartaoPadrao();
					if (cartao != null)
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
					else
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

					cartaoDefinitivoIdentificado = false;
					return cartao;
			}
			}
			else if (cartoesEncontrados.Count > 1)
			{
				// With several candidates, each card's Bins field is checked against the first
				// digits of the card number. A card enters the narrowed list at most once, because
				// the loop leaves its bin entries on the first hit.
				Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesEncontrados.Count.ToString() + " cartões, tentando identificar pelo bin");

				// Ver se consegue identificar o cartão pelo bin (primeiros 6 dígitos)
				List<Data.Cartao> cartoesAchadosNoBin = new List<Data.Cartao>();
				foreach (Data.Cartao cartaoAchado in cartoesEncontrados)
				{
					if (Util.IsNullOrTrimEmpty(cartaoAchado.Bins))
						continue;

					// Bins holds entries separated by ';' or ','. An entry containing '-' is an
					// inclusive range; otherwise it is a single value. For example,
					// "401200-401299;550000" accepts BinCartao 401250 through the range and 550000
					// exactly. Entries that do not parse as integers are ignored.
					string[] binsVirgulaPontoVirgula = cartaoAchado.Bins.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string binVirgulaPontoVirgula in binsVirgulaPontoVirgula)
					{
						string[] binHifen = binVirgulaPontoVirgula.Split('-');
						if (binHifen.Length > 1)
						{
							int bin1 = 0, bin2 = 0;
							if (int.TryParse(binHifen[0], out bin1) && int.TryParse(binHifen[1], out bin2))
							{
								if (transacaoRealizada.BinCartao >= bin1 && transacaoRealizada.BinCartao <= bin2)
								{
									cartoesAchadosNoBin.Add(cartaoAchado);
									break;
								}
							}
						}
						else
						{
							int bin = 0;
							if (int.TryParse(binVirgulaPontoVirgula, out bin))
							{
								if (bin == transacaoRealizada.BinCartao)
								{
									cartoesAchadosNoBin.Add(cartaoAchado);
									break;
								}
							}
						}
					}
				}

				// When two or more cards match the leading digits and the screen is allowed, the
				// operator chooses among just those cards. Without the screen, the first one in Id
				// order is returned as a provisional result.
				if (cartoesAchadosNoBin.Count > 1) //Achou mais que 1 cartao com o bin. Neste caso, apresentar tela de seleção (ou assumir o primeiro)
				{
					if (apresentarTelaSelecaoCartao)
					{
						Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesAchadosNoBin.Count.ToString() + " cartões através do bin, usuário vai selecionar um deles");
						cartoesEncontrados = cartoesAchadosNoBin;
					}
					else
					{
						cartao = cartoesAchadosNoBin[0];
						Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesAchadosNoBin.Count.ToString() + " cartões através do bin, assumindo provisoriamente o primeiro deles: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = false;
						return cartao;
					}
				}
				else if (cartoesAchadosNoBin.Count == 1)
				{
					// A single leading-digit match settles the card definitively.
					cartao = cartoesAchadosNoBin[0];
					Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do bin): " + cartao.Descricao);
					cartaoDefinitivoIdentificado = true;
					return cartao;
				}

				// Reached when no leading digits matched, or several matched and the screen is
				// allowed. The operator then picks from the current candidate list, and cancelling
				// falls back to the default card. Without the screen, the default card is returned
				// provisionally.
				if (apresentarTelaSelecaoCartao)
				{
					Data.Cartao cartaoPadrao = definirCartaoPadrao();

					cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
						cartoesEncontrados,
						true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

					if (cartao == null)
					{
						cartao = cartaoPadrao;
						Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
					} else {
						Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = true;
						usuarioSelecionouCartao = true;
						PrepararRelacaoCartoes(cartao, transacaoRealizada.TipoPagamentoTEF, transacaoRealizada.NomeInstituicao);
					}
				}
				else
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

					cartao = definirCartaoPadrao();
					if (cartao != null)
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
					else
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

					cartaoDefinitivoIdentificado = false;
					return cartao;
				}
			}
			else //apenas 1 cartao encontrado
			{
				// Exactly one card matched brand, network and type, so it is taken as definitive
				// without consulting the leading digits.
				cartao = cartoesEncontrados[0];
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado pela rede/bandeira: " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
			}

			return cartao;
		}

        /// <summary>
        /// Identificar os cartões utilizados na transação POSWiFi
        /// </summary>
        /// <param name="transacaoTEFDiscado"></param>
        /// <param name="transacaoCliSiTef"></param>
        /// <param name="transacaoDTEF"></param>
        /// <param name="transacaoAuttar"></param>
        /// <returns></returns>
        public static List<Data.Cartao> IdentificarCartaoUtilizadoTEFPOSWiFi(TransacaoTEFDiscado transacaoTEFDiscado, TransacaoCliSiTef transacaoCliSiTef, TransacaoDTEF transacaoDTEF, TransacaoAuttar transacaoAuttar)
        {
            // Only the first non-null transaction is used, checked in the order dialled TEF,
            // TransacaoCliSiTef, TransacaoDTEF, TransacaoAuttar. A single-card list is returned
            // when that step yields a card. Otherwise the database candidates are returned; these
            // exist only for the dialled and CliSiTef types, and the others get an empty list.
            List<Data.Cartao> cartoesEncontrados;
            Data.Cartao cartao = null;

            //Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
            if (transacaoTEFDiscado != null)
            {
                // The dialled-TEF path uses only the mapping file here, without the database or
                // selection steps of its own identification method.
                Util.GerarLog(TiposLog.Debug, "Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome: " + transacaoTEFDiscado.NomeCartao);
                cartao = identificarCartaoAtravesNome(transacaoTEFDiscado.NomeCartao, transacaoTEFDiscado.NomeRede, transacaoTEFDiscado.TipoPagamentoTEF);
            }
            else if (transacaoCliSiTef != null)
            {
                bool cartaoDefinitivoIdentificado;
                bool usuarioSelecionouCartao;
                //Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
                cartao = IdentificarCartaoUtilizadoTEF(transacaoCliSiTef, false, out cartaoDefinitivoIdentificado, out usuarioSelecionouCartao);
                // A provisional CliSiTef result, such as the default card or a first-of-many
                // guess, is discarded so the caller receives the full candidate list instead. The
                // DTEF and Auttar results below are kept whether or not they were definitive.
                if (cartao != null && !cartaoDefinitivoIdentificado)
                    cartao = null;
            }
            else if (transacaoDTEF != null)
            {
                bool cartaoDefinitivoIdentificado;
                bool usuarioSelecionouCartao;

                //Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
                cartao = IdentificarCartaoUtilizadoTEF(transacaoDTEF, false, out cartaoDefinitivoIdentificado, out usuarioSelecionouCartao);
            }
            else if (transacaoAuttar != null)
            {
                bool cartaoDefinitivoIdentificado;
                bool usuarioSelecionouCartao;

                //Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
                cartao = IdentificarCartaoUtilizadoTEF(transacaoAuttar, false, out cartaoDefinitivoIdentificado, out usuarioSelecionouCartao);
            }

            if (cartao != null)
            {
                Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do nome): " + cartao.Descricao);
                return new List<Data.Cartao>() { cartao };
            }

            // Candidates come from the same queries the identification methods use, so for
            // CliSiTef the profile-dependent brand and network filter applies here too.
            if (transacaoTEFDiscado != null)
                cartoesEncontrados = RecuperarCartao(transacaoTEFDiscado);
            else if (transacaoCliSiTef != null)
                cartoesEncontrados = RecuperarCartao(transacaoCliSiTef);
            else
                cartoesEncontrados = new List<Data.Cartao>();

            return cartoesEncontrados;
        }

		/// <summary>
		/// EN:Identify the card used for transaction HomeBank DTEF works with FiscalCoupon .NET
		/// PT:Identifica o cartão utilizado na transação Disque e Pague unicamente.
		/// </summary>
		/// <param name="transacaoRealizada"></param>
		/// <returns></returns>
		internal static Data.Cartao IdentificarCartaoUtilizadoTEF(TransacaoTEFDiscado transacaoRealizada, out bool usuarioSelecionouCartao)
		{
			// Dialled-TEF identification has no homologation shortcut and no definitive flag. When
			// neither the file nor a single database match settles the card, selection is
			// mandatory, because cancelling is passed as false and no leading digits are shown.
			usuarioSelecionouCartao = false;
			Util.GerarLog(TiposLog.Debug, string.Format("Dados para identificação do cartão (TEF Discado): {0}, Nome Rede: {1}, Nome Cartão: {2}",
                (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito ? "Crédito" : transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida"), 
				transacaoRealizada.NomeRede, transacaoRealizada.NomeCartao));

			Data.Cartao cartao = new Data.Cartao();

			//Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
			Util.GerarLog(TiposLog.Debug, "Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome: " + transacaoRealizada.NomeCartao);
			// This overload runs the file lookup with brand code -1, so only name-based entries in
			// the file can match.
			cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeCartao, transacaoRealizada.NomeRede, transacaoRealizada.TipoPagamentoTEF);
			if (cartao != null)
			{
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do nome): " + cartao.Descricao);
				return cartao;
			}
			
			// A null list means the reported name matched no cached brand or network. It is
			// handled like an empty result.
			List<Data.Cartao> cartoesEncontrados = RecuperarCartao(transacaoRealizada);
			if (Util.IsNullOrEmpty(cartoesEncontrados))
			{
				//Se nao encontrou nenhum cartao pela combinacao (nome do cartao no sitef)+(tipo), entao ir lah na tela de identificacao!
				Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, usuário vai identificar manualmente");

				// With no candidates, the free identification dialog opens. Since cancelling is
				// not allowed, the dialog repeats until a card with a positive id is chosen.
				cartao = SelecionarCartaoLista(
                    "Deseja realmente cancelar o pagamento com cartão?",
					null,
					false, 0, transacaoRealizada.Valor);

				if (cartao == null)
					Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão");
				else
				{
					Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
					usuarioSelecionouCartao = true;
				}
			}
			else if (cartoesEncontrados.Count > 1)
			{
				Util.GerarLog(TiposLog.Debug, "Encontrado mais de um cartão, usuário vai identificar manualmente");
				// Several candidates open the grid restricted to them. Again the operator cannot
				// leave the grid without choosing.
				cartao = SelecionarCartaoLista(
                    "Deseja realmente cancelar o pagamento com cartão?",
					cartoesEncontrados,
					false, 0, transacaoRealizada.Valor);

				if (cartao == null)
					Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão");
				else
				{
					Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
					usuarioSelecionouCartao = true;
				}
			}
			else //apenas 1 cartao encontrado
			{
				// A single candidate is accepted without asking the operator.
				cartao = cartoesEncontrados[0];
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado: " + cartao.Descricao);
			}

			return cartao;
		}

		/// <summary>
		/// EN:Identify the card used for transaction HomeBank Auttar works with FiscalCoupon .NET
		/// PT:Identifica o cartão utilizado na transação Auttar unicamente.
		/// </summary>
		/// <param name="transacaoRealizada"></param>
		/// <param name="apresentarTelaSelecaoCartao">Indica se, caso nenhum cartao for identificado, a tela de seleção de cartões deve ser apresentada</param>
		/// <returns></returns>
		public static Data.Cartao IdentificarCartaoUtilizadoTEF(TransacaoAuttar transacaoRealizada, bool apresentarTelaSelecaoCartao, out bool cartaoDefinitivoIdentificado, out bool usuarioSelecionouCartao)
		{
			// This identification uses NomeAutorizadora as the card name and NomeAdquirente as the
			// network for the file lookup, with no brand code. After that it goes straight to
			// operator selection or the default card, because the candidate list below is never
			// filled from the database.
			cartaoDefinitivoIdentificado = false;
			usuarioSelecionouCartao = false;
			Util.GerarLog(TiposLog.Debug, string.Format("Dados para identificação do cartão (Auttar): {0}, Rede: {1}, Nome Autorizadora: {2}, Bandeira: {3}, Bin: {4}",
                (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito ? "Crédito" : transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida"), 
				transacaoRealizada.NomeAdquirente, transacaoRealizada.NomeAutorizadora ?? "NULL", transacaoRealizada.NomeBandeira, transacaoRealizada.BinCartao));

			if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral)
			{
				cartaoDefinitivoIdentificado = true;
				return RecuperarPorId(1);
			}

			string tipoPagamento = "outros";
			if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
				tipoPagamento = "crédito";
			else if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
				tipoPagamento = "débito";

			Data.Cartao cartao = new Data.Cartao();

			//Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
			Util.GerarLog(TiposLog.Debug, string.Format("Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome ({0}), rede ({1}), e tipo de pgto ({2})", transacaoRealizada.NomeAutorizadora ?? "'NULL'", transacaoRealizada.NomeAdquirente, tipoPagamento));
			cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeAutorizadora, transacaoRealizada.NomeAdquirente, transacaoRealizada.TipoPagamentoTEF);
			if (cartao != null)
			{
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do nome): " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
				return cartao;
			}

			// With the list left null, the empty-list branch below always runs. The operator picks
			// in the free identification dialog when the screen is allowed; otherwise the default
			// card is returned provisionally.
			List<Data.Cartao> cartoesEncontrados = null;

			if (Util.IsNullOrEmpty(cartoesEncontrados))
			{
				//Se nao encontrou nenhum cartao pela combinacao (bandeira)+(rede)+(tipo), entao ir lah na tela de identificacao!
				if (apresentarTelaSelecaoCartao)
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, usuário vai selecionar");

					Data.Cartao cartaoPadrao = definirCartaoPadrao();

					cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
						cartoesEncontrados,
						true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

					if (cartao == null)
					{
						cartao = cartaoPadrao;
						Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
					}
					else
					{
						Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = true;
						usuarioSelecionouCartao = true;
					}
				}
				else
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

					cartao = definirCartaoPadrao();
					if (cartao != null)
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
					else
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

					cartaoDefinitivoIdentificado = false;
					return cartao;
				}
			}
			else if (cartoesEncontrados.Count > 1)
			{
				Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesEncontrados.Count.ToString() + " cartões, tentando identificar pelo bin");

				// Ver se consegue identificar o cartão pelo bin (primeiros 6 dígitos)
				List<Data.Cartao> cartoesAchadosNoBin = new List<Data.Cartao>();
				foreach (Data.Cartao cartaoAchado in cartoesEncontrados)
				{
					if (Util.IsNullOrTrimEmpty(cartaoAchado.Bins))
						continue;

					string[] binsVirgulaPontoVirgula = cartaoAchado.Bins.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string binVirgulaPontoVirgula in binsVirgulaPontoVirgula)
					{
						string[] binHifen = binVirgulaPontoVirgula.Split('-');
						if (binHifen.Length > 1)
						{
							int bin1 = 0, bin2 = 0;
							if (int.TryParse(binHifen[0], out bin1) && int.TryParse(binHifen[1], out bin2))
							{
								if (transacaoRealizada.BinCartao >= bin1 && transacaoRealizada.BinCartao <= bin2)
								{
									cartoesAchadosNoBin.Add(cartaoAchado);
									break;
								}
							}
						}
						else
						{
							int bin = 0;
							if (int.TryParse(binVirgulaPontoVirgula, out bin))
							{
								if (bin == transacaoRealizada.BinCartao)
								{
									cartoesAchadosNoBin.Add(cartaoAchado);
									break;
								}
							}
						}
					}
				}

				if (cartoesAchadosNoBin.Count > 1) //Achou mais que 1 cartao com o bin. Neste caso, apresentar tela de seleção (ou assumir o primeiro)
				{
					if (apresentarTelaSelecaoCartao)
					{
						Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesAchadosNoBin.Count.ToString() + " cartões através do bin, usuário vai selecionar um deles");
						cartoesEncontrados = cartoesAchadosNoBin;
					}
					else
					{
						cartao = cartoesAchadosNoBin[0];
						Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesAchadosNoBin.Count.ToString() + " cartões através do bin, assumindo provisoriamente o primeiro deles: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = false;
						return cartao;
					}
				}
				else if (cartoesAchadosNoBin.Count == 1)
				{
					cartao = cartoesAchadosNoBin[0];
					Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do bin): " + cartao.Descricao);
					cartaoDefinitivoIdentificado = true;
					return cartao;
				}

				if (apresentarTelaSelecaoCartao)
				{
					Data.Cartao cartaoPadrao = definirCartaoPadrao();

					cartao = SelecionarCartaoLista(
						string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
						cartoesEncontrados,
						true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

					if (cartao == null)
					{
						cartao = cartaoPadrao;
						Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
					}
					else
					{
						Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = true;
						usuarioSelecionouCartao = true;
					}
				}
				else
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

					cartao = definirCartaoPadrao();
					if (cartao != null)
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
					else
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

					cartaoDefinitivoIdentificado = false;
					return cartao;
				}
			}
			else //apenas 1 cartao encontrado
			{
				cartao = cartoesEncontrados[0];
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado pela rede/bandeira: " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
			}

			return cartao;
		}

		/// <summary>
		/// EN:Identify the card used for transaction HomeBank QR Beltaro works with FiscalCoupon .NET
		/// PT:Identifica o cartão utilizado na transação QR Beltaro unicamente.
		/// </summary>
		/// <param name="transacaoRealizada"></param>
		/// <param name="apresentarTelaSelecaoCartao">Indica se, caso nenhum cartao for identificado, a tela de seleção de cartões deve ser apresentada</param>
		/// <returns></returns>
		public static Data.Cartao IdentificarCartaoUtilizadoQRBeltaro(TransacaoQRBeltaro transacaoRealizada, bool apresentarTelaSelecaoCartao, out bool cartaoDefinitivoIdentificado, out bool usuarioSelecionouCartao)
		{
			// Wallet and QR payments are identified by institution name only, with an empty
			// network, so only file entries keyed by that name alone can match. The database step
			// returns every active card outside WiFi managers. Without a file hit, the operator
			// chooses or the default card is used, unless only one such card exists.
			cartaoDefinitivoIdentificado = false;
			usuarioSelecionouCartao = false;
			Util.GerarLog(TiposLog.Debug, string.Format("Dados para identificação do cartão (QR Beltaro): {0}, CNPJ Rede: {1}, Nome Inst: {2}",
				(transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Desconhecido ? "Wallets" : ""), transacaoRealizada.CNPJRedeAdquirente, (transacaoRealizada.NomeInstituicao ?? "NULL")));

			if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral)
			{
				cartaoDefinitivoIdentificado = true;
				return RecuperarPorId(1);
			}

			Data.Cartao cartao = new Data.Cartao();

            // This label also decides the section PrepararRelacaoCartoes writes to: "Wallets" for
            // payments that are neither credit nor debit.
            string tipoPagamento = "Wallets";
			if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
				tipoPagamento = "Crédito";
			else if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
				tipoPagamento = "Débito";

			//Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
			Util.GerarLog(TiposLog.Debug, string.Format("Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome ({0}) e tipo de pgto ({1})", transacaoRealizada.NomeInstituicao ?? "'NULL'", tipoPagamento));          
			cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeInstituicao, "", transacaoRealizada.TipoPagamentoTEF);
			if (cartao != null)
			{
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do nome): " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
				return cartao;
			}

			List<Data.Cartao> cartoesEncontrados = RecuperarCartao(transacaoRealizada);
			if (Util.IsNullOrEmpty(cartoesEncontrados))
			{
				//Se nao encontrou nenhum cartao pela combinacao (bandeira)+(rede)+(tipo), entao ir lah na tela de identificacao!
				if (apresentarTelaSelecaoCartao)
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, usuário vai selecionar");

					Data.Cartao cartaoPadrao = definirCartaoPadrao();

					// -1 is passed as the leading digits, which keeps them out of the grid prompt,
					// since only positive values are shown.
					cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
						cartoesEncontrados,
						true, -1, transacaoRealizada.Valor);

					if (cartao == null)
					{
						cartao = cartaoPadrao;
						Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
					}
					else
					{
						Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = true;
						usuarioSelecionouCartao = true;
						PrepararRelacaoCartoes(cartao, transacaoRealizada.TipoPagamentoTEF, transacaoRealizada.NomeInstituicao, tipoPagamento);
					}
				}
				else
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

					cartao = definirCartaoPadrao();
					if (cartao != null)
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
					else
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

					cartaoDefinitivoIdentificado = false;
					return cartao;
				}
			}
			else if (cartoesEncontrados.Count > 1)
			{
                if (apresentarTelaSelecaoCartao)
                {
                    Data.Cartao cartaoPadrao = definirCartaoPadrao();

                    cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
                        cartoesEncontrados,
                        true, -1, transacaoRealizada.Valor);

                    if (cartao == null)
                    {
                        cartao = cartaoPadrao;
                        Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
                        cartaoDefinitivoIdentificado = true;
                        usuarioSelecionouCartao = true;
                        PrepararRelacaoCartoes(cartao, transacaoRealizada.TipoPagamentoTEF, transacaoRealizada.NomeInstituicao, tipoPagamento);
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

                    cartao = definirCartaoPadrao();
                    if (cartao != null)
                        Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
                    else
                        Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

                    cartaoDefinitivoIdentificado = false;
                    return cartao;
                }
			}
			else //apenas 1 cartao encontrado
			{
				cartao = cartoesEncontrados[0];
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado pela rede/bandeira: " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
			}

			return cartao;
		}

		/// <summary>
		/// Se a vinculação automática estiver ativa, apenas exibe a tabela de cartões, e caso o usuário selecione sim, insere a relação de "NomeInstituicao x WAT/JHSIN" e "CARTAO.CODIGO x BANDEIRA/REDE"
		/// no arquivo RelacaoCartoes.txt
		/// </summary>
		/// <param name="cartao"></param>
		/// <param name="tipoPagamento"></param>
		/// <param name="nomeInstituicao"></param>
		public static void PrepararRelacaoCartoes(Data.Cartao cartao, TiposPagamentoTEF tipoPagamento, string nomeInstituicao)
		{
			// Without a wallet label, a payment that is neither credit nor debit is written as an
			// unsectioned line at the top of the file rather than into a section.
			PrepararRelacaoCartoes(cartao, tipoPagamento, nomeInstituicao, string.Empty);
		}

        /// <summary>
        /// Acts only when the automatic-link profile setting, lower-cased, reads "s". It asks the
        /// operator whether to reuse the choice. If yes, and the card's brand exists in the brand
        /// table, it records the institution name against the card id in RelacaoCartoes.txt, the
        /// file identificarCartaoAtravesNome reads.
        /// </summary>
        public static void PrepararRelacaoCartoes(Data.Cartao cartao, TiposPagamentoTEF tipoPagamento, string nomeInstituicao, string walletQRBeltaro)
        {
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VincularAutomaticamenteTransacoesTEFComCartoes).ToLower() == "s")
            {
                string nomeArquivoRelacao = System.IO.Path.Combine(Util.PastaExecutavel, "RelacaoCartoes.txt");
                // The brand description is written after the id as a ';' comment. Without a brand
                // row nothing is written, although the operator is still asked the question.
                BandeiraCartao bandeiraCartao = Sistema.Sessao.QueryOver<BandeiraCartao>().Where(b => b.Id == cartao.BandeiraCartaoId).SingleOrDefault();

                if (bandeiraCartao == null)
                    Util.GerarLog(TiposLog.Debug, "Não foi possível salvar o cartão escolhido devido não ter informações na tabela BANDEIRA_CARTAO");

                string buffer;

                bool usuarioQuerVincularProximos =  CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja vincular o cartão selecionado nas próximas vendas que forem pagas com um cartão do mesmo tipo?", TiposMensagem.Pergunta);

                // The section name comes from the payment type. walletQRBeltaro matters only when the
                // type is neither credit nor debit, and an empty section name selects the
                // top-of-file insert below.
                if (tipoPagamento == TiposPagamentoTEF.Credito) buffer = "Credito";
                else if (tipoPagamento == TiposPagamentoTEF.Debito) buffer = "Debito";
                else if (walletQRBeltaro == "Wallets") buffer = "Wallets";
                else buffer = string.Empty;

                if (usuarioQuerVincularProximos && bandeiraCartao != null)
                {
                    if (!Util.IsNullOrTrimEmpty(buffer)) // Grava cartoes com tipo de pagamento  0 - Desconhecidos (Wallets) 1 - Débito 2 - Crédito
                    {
                        Ini arquivoRelacao = new Ini(nomeArquivoRelacao);
                        // The value written is "id ;description", for example "12 ;Name". The
                        // parser drops everything after the semicolon, so only 12 is read back.
                        // The parser treats [Wallets] as an unknown group, so entries there match
                        // only payments of type Desconhecido outside the POS WiFi application.
                        arquivoRelacao.SetValue(buffer, nomeInstituicao, cartao.Id.ToString() + " ;" + bandeiraCartao.Descricao.ToString());
                    }
                    else // Grava o cartoes com as duas propriedades de pagamento (Para ser usado no DTEF, pois ele retorna diferente da Sitef)
                    {
                        // The file is created empty when missing. The new "name=id ;description"
                        // line then goes ahead of every existing line, including any group header,
                        // and the file is rewritten with the current default encoding of
                        // File.WriteAllLines.
                        if (!File.Exists(nomeArquivoRelacao))
                        {
                            File.Create(nomeArquivoRelacao).Dispose();
                        }
                        List<string> conteudo = File.ReadAllLines(nomeArquivoRelacao).ToList();
                        conteudo.Insert(0, nomeInstituicao + "=" + cartao.Id.ToString() + " ;" + bandeiraCartao.Descricao.ToString());

                        File.WriteAllLines(nomeArquivoRelacao, conteudo);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for a CNPJ that passes Util.CNPJValido. Otherwise, when the profile to
        /// ignore that check reads "S" in any case, the caller's string is overwritten through ref
        /// with fourteen zeros and true is still returned. In every other case it returns false and
        /// leaves the string unchanged.
        /// </summary>
        public static bool ValidarCNPJCredenciadora(ref string cnpj)
        {
            bool cnpjValido = false;
            if (Util.CNPJValido(cnpj)) //Com o cadastro do cartão VISA sem sinalização, o valor do CNPJ pode estar incorreto.
            {
                cnpjValido = true;
            }
            else if (LeituraPerfis.LerValorPerfilGenerico<string>(PerfisLogicos.IgnorarValidacaoCNPJCredenciadaSermenorQueQuatroCaracteres).Equals("S", StringComparison.OrdinalIgnoreCase))
            {
                cnpj = "00000000000000";
                cnpjValido = true;
            }

            return cnpjValido;
        }

		/// <summary>
		/// EN:Identify the card used for transaction HomeBank DTEF works with FiscalCoupon .NET
		/// PT:Identifica o cartão utilizado na transação Disque e Pague unicamente.
		/// </summary>
		/// <param name="transacaoRealizada"></param>
		/// <param name="apresentarTelaSelecaoCartao">Indica se, caso nenhum cartao for identificado, a tela de seleção de cartões deve ser apresentada</param>
		/// <returns></returns>
		public static Data.Cartao IdentificarCartaoUtilizadoTEF(TransacaoDTEF transacaoRealizada, bool apresentarTelaSelecaoCartao, out bool cartaoDefinitivoIdentificado, out bool usuarioSelecionouCartao)
		{
			// This identification logs and consults the file exactly as the CliSiTef path does,
			// passing the network code as text and the brand code for bracketed lookups. It has no
			// database step.
			cartaoDefinitivoIdentificado = false;
			usuarioSelecionouCartao = false;
			Util.GerarLog(TiposLog.Debug, string.Format("Dados para identificação do cartão (D-TEF): {0}, Bandeira: {1}, Rede: {2}, Nome Inst: {3}, Cod Estab: {4}, Bin: {5}",
                (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito ? "Crédito" : transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito ? "Débito" : "Natureza desconhecida"), 
                transacaoRealizada.CodigoBandeira, 
                transacaoRealizada.CodigoRede, 
                (transacaoRealizada.NomeInstituicao != null ? transacaoRealizada.NomeInstituicao : "NULL"), 
                (transacaoRealizada.CodigoEstabelecimento != null ? transacaoRealizada.CodigoEstabelecimento : "NULL"), 
                transacaoRealizada.BinCartao));

			// Same shortcut as the other identification methods: with homologation or
			// CacheDados.PafEcfGeral, card 1 is returned as definitive.
			if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral)
			{
				cartaoDefinitivoIdentificado = true;
				return RecuperarPorId(1);
			}

			Data.Cartao cartao = new Data.Cartao();
            string tipoPagamento = "outros";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Credito) tipoPagamento = "crédito";
            if (transacaoRealizada.TipoPagamentoTEF == TiposPagamentoTEF.Debito) tipoPagamento = "débito";

			//Primeiro, tentar identificar cartao atraves do arquivo RelacaoCartoes.txt
            Util.GerarLog(TiposLog.Debug, string.Format("Tentando identificar o cartão através do arquivo RelacaoCartoes.txt, pelo nome ({0}), rede ({1}), bandeira ({2}) e tipo de pgto ({3})", (transacaoRealizada.NomeInstituicao != null ? transacaoRealizada.NomeInstituicao : "'NULL'"), transacaoRealizada.CodigoRede.ToString(), transacaoRealizada.CodigoBandeira, tipoPagamento));
			cartao = identificarCartaoAtravesNome(transacaoRealizada.NomeInstituicao, transacaoRealizada.CodigoRede.ToString(), transacaoRealizada.CodigoBandeira, transacaoRealizada.TipoPagamentoTEF);
			if (cartao != null)
			{
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do nome): " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
				return cartao;
			}

			// The list is left null, so control always enters the empty-list branch. The operator
			// selects in the free dialog when allowed; otherwise the default card is returned
			// provisionally.
			List<Data.Cartao> cartoesEncontrados = null;
			
			if (Util.IsNullOrEmpty(cartoesEncontrados))
			{
				//Se nao encontrou nenhum cartao pela combinacao (bandeira)+(rede)+(tipo), entao ir lah na tela de identificacao!
				if (apresentarTelaSelecaoCartao)
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, usuário vai selecionar");

					Data.Cartao cartaoPadrao = definirCartaoPadrao();

					cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
						cartoesEncontrados,
						true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

					if (cartao == null)
					{
						cartao = cartaoPadrao;
						Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
					} else {
						Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = true;
						usuarioSelecionouCartao = true;
						PrepararRelacaoCartoes(cartao, transacaoRealizada.TipoPagamentoTEF, transacaoRealizada.NomeInstituicao);
					}
				}
				else
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

					cartao = definirCartaoPadrao();
					if (cartao != null)
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
					else
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

					cartaoDefinitivoIdentificado = false;
					return cartao;
			}
			}
			else if (cartoesEncontrados.Count > 1)
			{
				Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesEncontrados.Count.ToString() + " cartões, tentando identificar pelo bin");

				// Ver se consegue identificar o cartão pelo bin (primeiros 6 dígitos)
				List<Data.Cartao> cartoesAchadosNoBin = new List<Data.Cartao>();
				foreach (Data.Cartao cartaoAchado in cartoesEncontrados)
				{
					if (Util.IsNullOrTrimEmpty(cartaoAchado.Bins))
						continue;

					string[] binsVirgulaPontoVirgula = cartaoAchado.Bins.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string binVirgulaPontoVirgula in binsVirgulaPontoVirgula)
					{
						string[] binHifen = binVirgulaPontoVirgula.Split('-');
						if (binHifen.Length > 1)
						{
							int bin1 = 0, bin2 = 0;
							if (int.TryParse(binHifen[0], out bin1) && int.TryParse(binHifen[1], out bin2))
							{
								if (transacaoRealizada.BinCartao >= bin1 && transacaoRealizada.BinCartao <= bin2)
								{
									cartoesAchadosNoBin.Add(cartaoAchado);
									break;
								}
							}
						}
						else
						{
							int bin = 0;
							if (int.TryParse(binVirgulaPontoVirgula, out bin))
							{
								if (bin == transacaoRealizada.BinCartao)
								{
									cartoesAchadosNoBin.Add(cartaoAchado);
									break;
								}
							}
						}
					}
				}

				if (cartoesAchadosNoBin.Count > 1) //Achou mais que 1 cartao com o bin. Neste caso, apresentar tela de seleção (ou assumir o primeiro)
				{
					if (apresentarTelaSelecaoCartao)
					{
						Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesAchadosNoBin.Count.ToString() + " cartões através do bin, usuário vai selecionar um deles");
						cartoesEncontrados = cartoesAchadosNoBin;
					}
					else
					{
						cartao = cartoesAchadosNoBin[0];
						Util.GerarLog(TiposLog.Debug, "Foram encontrados " + cartoesAchadosNoBin.Count.ToString() + " cartões através do bin, assumindo provisoriamente o primeiro deles: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = false;
						return cartao;
					}
				}
				else if (cartoesAchadosNoBin.Count == 1)
				{
					cartao = cartoesAchadosNoBin[0];
					Util.GerarLog(TiposLog.Debug, "Cartão encontrado (através do bin): " + cartao.Descricao);
					cartaoDefinitivoIdentificado = true;
					return cartao;
				}

				if (apresentarTelaSelecaoCartao)
				{
					Data.Cartao cartaoPadrao = definirCartaoPadrao();

					cartao = SelecionarCartaoLista(
                        string.Format("Se o cartão utilizado não for indicado, será assumido o cartão padrão do sistema ({0}).\r\n\r\nDeseja realmente cancelar a seleção do cartão?", cartaoPadrao.Descricao),
						cartoesEncontrados, 
						true, transacaoRealizada.BinCartao, transacaoRealizada.Valor);

					if (cartao == null)
					{
						cartao = cartaoPadrao;
						Util.GerarLog(TiposLog.Debug, "Usuário cancelou seleção do cartão, assumindo 'Cartão Padrão': " + cartao.Descricao);
					} else {
						Util.GerarLog(TiposLog.Debug, "Usuário selecionou cartão: " + cartao.Descricao);
						cartaoDefinitivoIdentificado = true;
						usuarioSelecionouCartao = true;
					}
				}
				else
				{
					Util.GerarLog(TiposLog.Debug, "Cartão não encontrado, procurando 'Cartão Padrão' configurado");

					cartao = definirCartaoPadrao();
					if (cartao != null)
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' encontrado: " + cartao.Descricao);
					else
						Util.GerarLog(TiposLog.Debug, "'Cartão Padrão' NÃO encontrado!");

					cartaoDefinitivoIdentificado = false;
					return cartao;
				}
			}
			else //apenas 1 cartao encontrado
			{
				cartao = cartoesEncontrados[0];
				Util.GerarLog(TiposLog.Debug, "Cartão encontrado pela rede/bandeira: " + cartao.Descricao);
				cartaoDefinitivoIdentificado = true;
			}

			return cartao;
		}
        #endregion // ValidarCartao

        #region Tela de seleção de Cartão
        /// <summary>
        /// Convenience form for TEF flows. POS mode is off, and the authorisation code and NSU the
        /// dialog may return are discarded.
        /// </summary>
        internal static Data.Cartao SelecionarCartaoLista(string mensagemCancelamento, List<Data.Cartao> listaCartoes, bool permitirCancelarIdentificacaoCartao, int binCartao, double valorPago)
		{
			string codigoAutorizacaoTransacaoPOS;
			string nsuTransacaoPOS;
			return SelecionarCartaoLista(mensagemCancelamento, listaCartoes, permitirCancelarIdentificacaoCartao, binCartao, valorPago, out codigoAutorizacaoTransacaoPOS, false, out nsuTransacaoPOS);
		}

        /// <summary>
        /// Lets the operator choose the card for an approved payment. An empty or null list opens
        /// the free identification dialog, whose result carries the card, authorisation code and
        /// NSU. A non-empty list opens a grid of those cards, each with its deposit date. When
        /// cancelling is not allowed, both screens repeat until a card with a positive id is
        /// chosen. When it is allowed, cancelling returns null, in the grid only after the operator
        /// confirms mensagemCancelamento.
        /// </summary>
        internal static Data.Cartao SelecionarCartaoLista(string mensagemCancelamento, List<Data.Cartao> listaCartoes, bool permitirCancelarIdentificacaoCartao, int binCartao, double valorPago, out string codigoAutorizacaoTransacaoPOS, bool pagamentoCartaoPOS, out string nsuTransacaoPOS)
        {
			List<Data.Cartao> listaCartoesDefinitiva = new List<Data.Cartao>();
			string msg = "ATENÇÃO! Como o pagamento com cartão já foi aprovado, é obrigatório selecionar um cartão, mesmo que não seja o correto." + "\r\n" +
					"Se necessário, essa seleção poderá ser corrigida mais tarde no sistema de Retaguarda (PFWin).";
			bool refazerMenssagemONeeded = false;

			// The out values start empty so that a grid selection, which has no authorisation
			// fields, still leaves them defined.
			codigoAutorizacaoTransacaoPOS = string.Empty;
			nsuTransacaoPOS = string.Empty;
			// This loop never falls through: it either repeats or returns. The grid code below
			// therefore runs only for a non-empty list.
			if (Util.IsNullOrEmpty(listaCartoes))
			{
				//refazer mensagem com apenas "ok"
				do
				{
					refazerMenssagemONeeded = false;
                    RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCartaoUtilizado(mensagemCancelamento,
                                                                                                                           permitirCancelarIdentificacaoCartao,
                                                                                                                           binCartao,
                                                                                                                           valorPago,
                                                                                                                           pagamentoCartaoPOS);

					//Se o usuário não selecionou um cartao válido, repete a mensagem
					if (!permitirCancelarIdentificacaoCartao && (!(retorno.Resultado == TiposRetornoComunicacaoUsuario.OK &&
                        retorno.Conteudo is List<object> && (retorno.Conteudo as List<object>).Count >= 3 && (retorno.Conteudo as List<object>)[0] is Data.Cartao) ||
                        ((retorno.Conteudo as List<object>)[0] as Data.Cartao).Id <= 0))
					{
						// An accepted result must be Ok and carry a List<object> of at least three
						// items whose first is a card with a positive id. Anything else shows the
						// mandatory-selection notice and reopens the dialog.
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Informacao);
						refazerMenssagemONeeded = true;
					}
					else
					{
						// Reached either when cancelling is allowed, where any non-Ok result gives
						// null, or with a valid Ok result. Items 1 and 2 are read as the
						// authorisation code and NSU, and become null if they are not strings.
						if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
							return null;
						else
						{
							codigoAutorizacaoTransacaoPOS = ((List<object>)retorno.Conteudo)[1] as string;
							nsuTransacaoPOS = ((List<object>)retorno.Conteudo)[2] as string;
							return ((List<object>)retorno.Conteudo)[0] as Data.Cartao;
						}
					}
				} while (refazerMenssagemONeeded);
			}

			listaCartoesDefinitiva.AddRange(listaCartoes);

			// Each grid row pairs a card with its deposit date, computed from the last cashier
			// session's movement date and the current sale. Sistema.UltimoCaixa must therefore be
			// set before this screen opens.
			List<DadosCartaoDataDeposito> listaTelaSelecaoCartoes = new List<DadosCartaoDataDeposito>();

			//Se nao encontrou, ou nem tentou encontrar identificar um cartao pela rede/bandeira
			foreach (Data.Cartao cartaoBase in listaCartoesDefinitiva)
				listaTelaSelecaoCartoes.Add(new DadosCartaoDataDeposito() { Cartao = cartaoBase, DataDepositoCalculada = CalcularDataDepositoCartao(cartaoBase, Sistema.UltimoCaixa.DataMovimento) });

			RetornoComunicacaoUsuario retornoTela;
			do
			{
				refazerMenssagemONeeded = false;

				//Prepara a tela de seleção de cartões

				List<ColunaGridSelecao> colunasTela = new List<ColunaGridSelecao>();
				// Each Propriedade is a property path into DadosCartaoDataDeposito. Renaming
				// Cartao, Descricao, DataDepositoCalculada or GerenciadorTEF.Id breaks these
				// column bindings.
				colunasTela.Add(new ColunaGridSelecao() { Descricao = "Código", Propriedade = "Cartao.Id", TipoCampo = TiposCampoPesquisa.Inteiro, LarguraMinima = 15d });
				colunasTela.Add(new ColunaGridSelecao() { Descricao = "Nome", Propriedade = "Cartao.Descricao", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 170d });
				colunasTela.Add(new ColunaGridSelecao() { Descricao = "Depósito", Propriedade = "DataDepositoCalculada", TipoCampo = TiposCampoPesquisa.Data, LarguraMinima = 65d });
				colunasTela.Add(new ColunaGridSelecao() { Descricao = "Gerenciador TEF", Propriedade = "Cartao.GerenciadorTEF.Id", TipoCampo = TiposCampoPesquisa.Inteiro, LarguraMinima = 20d });
 
				//Apresenta a tela de seleção de cartões
				Util.GerarLog(TiposLog.Debug, "Usuário vai selecionar um cartão dentre uma lista de " + listaTelaSelecaoCartoes.Count.ToString());
				// The prompt names the leading digits only when binCartao is positive. For
				// example, 401250 inserts "iniciado por 401250 e " before "utilizado". The amount
				// uses the current culture's currency format.
				retornoTela = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(
                    "Cartões", 
					colunasTela, 
					listaTelaSelecaoCartoes,
                    string.Format("Por favor, indique o tipo do cartão {0}utilizado no pagamento de {1:c}", (binCartao > 0 ? "iniciado por " + binCartao.ToString() + " e " : string.Empty), valorPago));

				//Se nao identificou o cartao, e nao pode cancelar a identificacao sem selecionar um cartao, refaz a janela de selecao
				if (!permitirCancelarIdentificacaoCartao && (retornoTela.Resultado != TiposRetornoComunicacaoUsuario.OK || !(retornoTela.Conteudo is DadosCartaoDataDeposito) ||
					(retornoTela.Conteudo as DadosCartaoDataDeposito).Cartao == null || (retornoTela.Conteudo as DadosCartaoDataDeposito).Cartao.Id <= 0))
				//"obriga" o usuario a selecionar um cartao (nao pode cancelar a selecao de cartoes)
				//Se cancelou seleção, repete a tela do jeito que está: afinal, a transação já foi feita e o pagamento com cartão já foi aprovado! Não pode cancelar!
				{
					// With cancelling not allowed, any non-Ok result, or a row without a card of
					// positive id, reopens the grid after the notice.
					Util.GerarLog(TiposLog.Debug, "Usuário cancelou a seleção de cartão, vai apresentar a msg de seleção obrigatória!");
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Informacao);
					refazerMenssagemONeeded = true;
				}
				else
				{
					// When cancelling is allowed, a Cancelar result asks mensagemCancelamento.
					// Answering no reopens the grid; answering yes leaves with null below. Other
					// non-Ok results also end in null, without that question.
					if (retornoTela.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
					{
						if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemCancelamento, TiposMensagem.Pergunta))
							refazerMenssagemONeeded = true;
					}
				}
			} while (refazerMenssagemONeeded);

			if (retornoTela.Resultado != TiposRetornoComunicacaoUsuario.OK)
				return null;

			Util.GerarLog(TiposLog.Debug, "Fim do método de seleção manual de cartão");
			// Only an Ok result reaches here. Its content is the chosen grid row, from which the
			// card is taken.
			return (retornoTela.Conteudo as DadosCartaoDataDeposito).Cartao;
		}
        #endregion // Tela de seleção de Cartão

        #region CalcularDataDepositoCartao
		/// <summary>
		/// Calcular data de depósito de um cartão.
		/// </summary>
		/// <param name="cartao">Cartão para o qual será calculada data de depósito</param>
		/// <param name="dataMovimento">Data a partir da qual será feito o cálculo</param>
		/// <returns>Data de depósito</returns>
		public static DateTime CalcularDataDepositoCartao(Data.Cartao cartao, DateTime dataMovimento)
		{
			// Passes PDV.VendaAtual as the sale, so the coupon start time of the current sale can
			// become the base date when the company setting asks for it.
			return CalcularDataDepositoCartao(cartao, dataMovimento, PDV.VendaAtual);
		}

        /// <summary>
        /// Set only by LerParametroDataBaseCalculoDepositoCartao. Until that runs it stays false,
        /// and the movement date is always the base.
        /// </summary>
        private static bool usarDataEmissaoCupomComoBaseCalculoDataDepositoCartao = false;

        /// <summary>
        /// Calcular data de depósito de um cartão.
        /// </summary>
        /// <param name="cartao">Cartão para o qual será calculada data de depósito</param>
        /// <param name="dataMovimento">Data a partir da qual será feito o cálculo</param>
        /// <param name="vendaBase">Venda em questão. Ela é usada apenas para verificar a hora da emissão do cupom fiscal final, caso configurado para isso</param>
        /// <returns>Data de depósito</returns>
        public static DateTime CalcularDataDepositoCartao(Data.Cartao cartao, DateTime dataMovimento, Data.Venda vendaBase)
		{
			DateTime dataBaseCalculo;
			// The ECF start time is used only when the flag is on, a sale is given, and that time
			// is after the cutoff in the code. An unset DateTime.MinValue therefore falls back to
			// the movement date. The time of day is dropped either way.
			if (usarDataEmissaoCupomComoBaseCalculoDataDepositoCartao && vendaBase != null && vendaBase.DataHoraInicioOperacaoECF > new DateTime(2000, 1, 1))
				dataBaseCalculo = vendaBase.DataHoraInicioOperacaoECF.Date;
			else
				dataBaseCalculo = dataMovimento.Date;

			DateTime dataCalculada = DateTime.MinValue;
			// Term-based cards ask the database procedure for the date, using term id 0 when
			// IdPrazo is null, then add the grace days (null counts as 0). Any other calculation
			// type adds NumeroDiasReceber, null counting as 0, to the base date. For example, base
			// day D with NumeroDiasReceber 30 gives D + 30, and a procedure result R with 2 grace
			// days gives R + 2.
			if (cartao.TipoCalculoDataDeposito == TiposCalculoDataDepositoCartao.PorPrazo)
			{
				//Realiza a procedure de cálculo de data de depósito de cartão considerando calendário da empresa (tabela EMPRESA_DIA).
				int idPrazo = cartao.IdPrazo ?? 0;
				// Errors are ignored here. A failed or out-of-range procedure result comes back as
				// the base date itself, and the grace days are added to that.
				dataCalculada = CalcularDataDepositoCartao_PorPrazo(idPrazo, dataBaseCalculo, true);
				dataCalculada = dataCalculada.Date.AddDays(cartao.NumeroDiasCarenciaVencimentoLote ?? 0);
			}
			else
			{
				//Mantém forma de cálculo atual baseado em data de faturamento 
                dataCalculada = dataBaseCalculo.AddDays(cartao.NumeroDiasReceber ?? 0);
            }

			return dataCalculada.Date;
		}

        /// <summary>Método pode realizar a chamada da procedure que calcula a data de deposito de um cartão de credito.</summary>
        /// <param name="idPrazo">Identificador do prazo do cartão em foco.</param>
        /// <param name="dataBaseCalculo">Data que deve ser a base para o cálculo de deposito.</param>
        /// <returns>Data de depósito.</returns>
        public static DateTime CalcularDataDepositoCartao_PorPrazo(int idPrazo, DateTime dataBaseCalculo, bool ignorarErros)
        {
            // Starting at DateTime.MinValue means a null or non-date result reaches the year check
            // below and is handled as an error.
            DateTime retorno = DateTime.MinValue;
            // The SQL text is built with string.Format from the integer term id and the date in
            // yyyy-MM-dd form. For example, term 3 gives "SELECT dat_fechamento FROM
            // SP_CALCULA_DAT_FECHAMENTO (3,'<date>')". The same text is added to every error
            // message.
            string comandoSQL = string.Format("SELECT dat_fechamento FROM SP_CALCULA_DAT_FECHAMENTO ({0},'{1:yyyy-MM-dd}')",
                                              idPrazo, dataBaseCalculo);

            try
            {
                //Realiza a procedure de cálculo de data de depósito de cartão considerando calendário da empresa (tabela EMPRESA_DIA).
                ISQLQuery sQLQuery = Sistema.Sessao.CreateSQLQuery( comandoSQL );
                // One value is read back. A boxed DateTime passes the DateTime? check and is
                // unwrapped; null or any other type leaves retorno at MinValue.
                object arrayCampos = sQLQuery.UniqueResult();
                if (arrayCampos != null && arrayCampos is DateTime?)
                    retorno = ((DateTime?)arrayCampos) ?? default(DateTime);
            }
                catch (Exception ex)
                {
                    // Failures are logged together with the SQL call. With ignorarErros the base
                    // date is returned; otherwise a new exception carrying the message is thrown
                    // in place of the original one.
                    string erroProcedure = "Erro na chamada da procedure de cálculo de data de depósito de cartão: " + Util.GetExceptionDetails(ex) + " - Chamada: " + comandoSQL;
                    Util.GerarLog(TiposLog.Debug, erroProcedure);
                    if (ignorarErros)
                        return dataBaseCalculo.Date;
                    else
                        throw new Exception(erroProcedure);
                }

            //Se alguma coisa aconteceu errado na tabela de dias uteis e a data retornada é muito maluca, naum deixar rolar, grava o erro e retorna que o dia do deposito é o proprio dia do pagamento com cartao
            if (retorno.Year < 2015 || retorno.Year > 2099)
            {
                // Any year outside 2015 through 2099, MinValue included, is logged and handled
                // like a failed call: the base date or an exception, depending on ignorarErros.
                string erroProcedure = "Erro no cálculo de data de depósito de cartão. Data calculada: " + retorno.ToString("dd/MM/yyyy") + " - Chamada: " + comandoSQL;
                Util.GerarLog(TiposLog.Debug, erroProcedure);
                if (ignorarErros)
                    return dataBaseCalculo.Date;
                else
                    throw new Exception(erroProcedure);
            }

            return retorno;
        }
        #endregion // CalcularDataDepositoCartao

        #region LerRedesBandeiras
        public static void CarregarRedesBandeirasCartoes()
		{
			// Loads every network and every brand into CacheDados. The two name lookups below
			// search only these lists, so this must run before dialled-TEF candidates are fetched.
			// Later table changes are not seen until it runs again.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.RedeAdministradoraCartao>();
            CacheDados.RedesAdministradorasCartao = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.RedeAdministradoraCartao>(Sistema.Sessao, criteria, 1);
	
			criteria = Sistema.Sessao.CreateCriteria<Data.BandeiraCartao>();
            CacheDados.BandeirasCartao = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.BandeiraCartao>(Sistema.Sessao, criteria, 1);
		}

		private static Data.RedeAdministradoraCartao encontrarRedeAdministradoraCartaoPorNome(string nomeRede)
		{
			//Atualmente, o DTEF retorna o nome da adquirente da transação como nome de rede (campo 67 do TransResp exemplificado no doc Comunicação TEF.doc)
			Data.RedeAdministradoraCartao ret = null;
			// Matching is by upper-cased description. An exact match stops the scan. A match
			// through one of the alias pairs below is remembered but the scan goes on, so a later
			// exact match replaces it, and among alias matches the last one wins.
			nomeRede = nomeRede.ToUpper();
			foreach (Data.RedeAdministradoraCartao red in CacheDados.RedesAdministradorasCartao)
			{
				if (red.Descricao.ToUpper() == nomeRede)
				{
					ret = red;
					break;
				}
				else if (
					(nomeRede == "AMEX" && red.Descricao.ToUpper() == "AMERICAN EXPRESS") ||
					(nomeRede == "AMERICAN EXPRESS" && red.Descricao.ToUpper() == "AMEX") ||
					(nomeRede == "REDESHOP" && red.Descricao.ToUpper() == "MAESTRO") ||
					(nomeRede == "MAESTRO" && red.Descricao.ToUpper() == "REDESHOP")
					)
				{
					ret = red;
				}
			}
			return ret;
		}

		private static Data.BandeiraCartao encontrarBandeiraCartaoPorNome(string nomeBandeira)
		{
			//Atualmente o DTEF retorna com campo 33 de TransResp o nome da bandeira "ACOMP.VISANET"
			Data.BandeiraCartao ret = null;

			// Same rule as the network lookup: an exact upper-cased match stops the scan, while
			// alias matches keep scanning and the last one wins. Only the first pair below maps in
			// both directions; the other two map the reported name to the cached name only.
			nomeBandeira = nomeBandeira.ToUpper();
			foreach (Data.BandeiraCartao red in CacheDados.BandeirasCartao)
			{
				if (red.Descricao.ToUpper() == nomeBandeira)
				{
					ret = red;
					break;
				}
				else if (
					(nomeBandeira == "AMEX" && red.Descricao.ToUpper() == "AMERICAN EXPRESS") ||
					(nomeBandeira == "AMERICAN EXPRESS" && red.Descricao.ToUpper() == "AMEX") ||
                    (nomeBandeira == "REDECARD" && red.Descricao.ToUpper() == "MASTERCARD") ||
                    (nomeBandeira == "VISANET" && red.Descricao.ToUpper() == "VISA")
					)
				{
					ret = red;
				}
			}
			return ret;
		}
		#endregion // LerRedesBandeiras

		#region RecuperarPagamento
        /// <summary>
        /// EN:Retrieves the payment object according to the passed parameters.
        /// PT:Retorna o objeto da transação de pagamento d cartão de acordo com os parâmetros passados.
        /// </summary>
        /// <param name="binCartao">Bin para procurar a transação no número do cartão</param>
        /// <param name="codigoTransacao">Identificador da Transação</param>
        /// <param name="tipoTEF">Tipo da transação de TEF (Client-Server, DTEF, etc)</param>
        /// <returns></returns>
        public static DetalhePagamentoCartao RecuperarPagamentoCartao(int binCartao, string codigoTransacao, TiposTEF tipoTEF)
        {
            // Looks up stored payment details by the card's leading digits and, for
            // TiposTEF.Sitef, by the TEF system's NSU. Any other TiposTEF throws. Zero matches and
            // multiple matches both return null, so only an unambiguous payment is returned.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<DetalhePagamentoCartao>().Add(Restrictions.Eq("this.BinCartao", binCartao));
            if (tipoTEF == TiposTEF.SiTef)
                criteria.Add(Restrictions.Eq("this.NSUSistemaTEF", codigoTransacao));
            else
                throw new Exception("not implemented");
            List<DetalhePagamentoCartao> detalhePagamentoCartaos = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<DetalhePagamentoCartao>(Sistema.Sessao, criteria, 5);
            if (Util.IsNullOrEmpty(detalhePagamentoCartaos) || detalhePagamentoCartaos.Count > 1)
                return null;
            else
                return detalhePagamentoCartaos[0];
        }
		#endregion // RecuperarPagamento

		#region PDV
		/// <summary>
		/// Encontra alguma forma de identificar qual o Padrão: 
		/// RelacaoCartoes.txt: Item [Desconhecido] 
		/// Se achar o cartão relacionando ao cartão padrão retornar o Cartao atraves do ID.
		/// //se não encontrar o cartao padrao retorna o 1o. da tabela CARTAO
		/// </summary>
		/// <returns></returns>
		private static Data.Cartao definirCartaoPadrao()
		{
			// The default card is cached in CartaoPadrao for the rest of the process, so later
			// edits to the file or the card table do not change it. A null result is not cached,
			// so the search repeats on the next call.
			if (CartaoPadrao != null)
				return CartaoPadrao;

			int idCartaoPadrao = 0;

            string nomeArquivoRelacao = System.IO.Path.Combine(Util.PastaExecutavel, "RelacaoCartoes.txt");

            string nomeArquivoRelacaoPOSWiFi = "RelacaoCartoesPOSWiFi.txt";
            // Uses the same file choice as the name lookup: the POS WiFi file when that
            // application is running and the file exists.
            if (CacheDados.ExecutandoAplicativoPOSWiFi && File.Exists(Path.Combine(Util.PastaExecutavel, nomeArquivoRelacaoPOSWiFi)))
            {
              // Troca arquivo que será buscado as relacoes se estiver sendo utizado o DTEF
              nomeArquivoRelacao = Path.Combine(Util.PastaExecutavel, nomeArquivoRelacaoPOSWiFi);
              Util.GerarLog(TiposLog.Debug, string.Format("Mudou arquivo para {0}", nomeArquivoRelacaoPOSWiFi));
            }

            if (File.Exists(nomeArquivoRelacao))
			{
				// The file is read as UTF-8; one that is not valid UTF-8 is read again with UTF-7, which
				// keeps the accented letters of a file saved in the ANSI code page (as TEF writes it).
				string[] linhasArquivo;
				try
				{
					linhasArquivo = File.ReadAllLines(nomeArquivoRelacao, new UTF8Encoding(false, true));
				}
				catch (DecoderFallbackException)
				{
					linhasArquivo = File.ReadAllLines(nomeArquivoRelacao, Encoding.UTF7);
				}
				// Takes the first line that starts with "cartao padrao" after lower-casing,
				// removing accents and trimming, in any group. For example, "Cartão Padrão=7"
				// yields id 7. A line with more than one ':' or '=' is ignored, as is an id that
				// is not positive or not in the table.
				string linhaInfoCartaoPadrao = linhasArquivo.FirstOrDefault(l => Util.RemoverAcentos(l).ToLower().Trim().StartsWith("cartao padrao"));
				if (!Util.IsNullOrTrimEmpty(linhaInfoCartaoPadrao))
				{
					string[] split = linhaInfoCartaoPadrao.Split(new char[] { ':', '=' });
					if (split != null && split.Length == 2)
					{
						idCartaoPadrao = Util.ToInt32(split[1]);
						if (idCartaoPadrao > 0)
						{
							ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>();
							criteria.Add(Restrictions.IdEq(idCartaoPadrao));

							Data.Cartao cartaoAchado = criteria.UniqueResult<Data.Cartao>();
							if (cartaoAchado != null)
							{
								CartaoPadrao = cartaoAchado;
								return CartaoPadrao;
							}
						}
					}
				}
			}

			// Fallback: the card with the lowest Id, found through a Min subquery, or null when
			// the card table is empty. Neither path checks whether the card is active.
			DetachedCriteria subquery = DetachedCriteria.For<Data.Cartao>().
				SetProjection(Projections.Min("Id"));

			ICriteria cartaoPadraoCriteria = Sistema.Sessao.CreateCriteria<Data.Cartao>().
				Add(Subqueries.PropertyEq("Id", subquery));

			Data.Cartao cartao = cartaoPadraoCriteria.UniqueResult<Data.Cartao>();

			// The lowest-id card is cached too, so it stays the default even if a valid default
			// line is added to the file later.
			CartaoPadrao = cartao;
			return CartaoPadrao;
		}

		internal static void ObterQuantidadesTiposCartoes(out int qtdCartoesFrete, out int qtdOutrosCartoes)
		{
			qtdCartoesFrete = 0;
			qtdOutrosCartoes = 0;

			// Only Id and PermitirTrocoCartaoFrete are projected, and only for active cards. A
			// null PermitirTrocoCartaoFrete counts as false. For example, five active cards with
			// two flagged give 2 and 3. With no active cards both outputs stay 0.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>().
				SetProjection(Data.Extensions.SetAlias("this.Id"), Data.Extensions.SetAlias("this.PermitirTrocoCartaoFrete")).
				SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(Data.Cartao)));
			criteria.Add(Restrictions.Eq("Ativo", true));

			List<Data.Cartao> cartoesTodos = criteria.List<Data.Cartao>().ToList();
			if (Util.IsNullOrEmpty(cartoesTodos))
				return;

			qtdCartoesFrete = cartoesTodos.Count(c => c.PermitirTrocoCartaoFrete.GetValueOrDefault()); //un-nullable para conversão de tipos...
			qtdOutrosCartoes = cartoesTodos.Count - qtdCartoesFrete;
		}

		/// <summary>
		/// Converte o TiposCartao para TiposPagamentoTEF
		/// </summary>
		/// <param name="tipoCartao"></param>
		/// <returns></returns>
		internal static TiposPagamentoTEF ConverterTipoCartaoEmTipoPagamentoTEF(TiposCartao tipoCartao)
		{
			// Any card type other than credit or debit maps to Desconhecido. The inverse below
			// maps the same way, so credit and debit survive a round trip.
			switch (tipoCartao)
			{
				case TiposCartao.Credito: return TiposPagamentoTEF.Credito;
				case TiposCartao.Debito: return TiposPagamentoTEF.Debito;
				default: return TiposPagamentoTEF.Desconhecido;
			}
		}

		/// <summary>
		/// Converte o TiposPagamentoTEF para TiposCartao
		/// </summary>
		/// <param name="tipoPgtoTEF"></param>
		/// <returns></returns>
		internal static TiposCartao ConverterTipoPagamentoTEFEmTipoCartao(TiposPagamentoTEF tipoPgtoTEF)
		{
			switch (tipoPgtoTEF)
			{
				case TiposPagamentoTEF.Debito: return TiposCartao.Debito;
				case TiposPagamentoTEF.Credito: return TiposCartao.Credito;
				default: return TiposCartao.Desconhecido;
			}
		}

		public static Data.Cartao RecuperarCartaoVinculadoSistemaPagamentoIntegrado(int codigoSistemaIntegrado)
		{
			Data.Cartao cartaoVinculadoSistemaPagamentoIntegrado = null;
			// Among active cards whose manager id equals the given code, the one with the lowest
			// Id is returned. A code of zero or less returns null without querying.
			if (codigoSistemaIntegrado > 0)
				cartaoVinculadoSistemaPagamentoIntegrado = DAO.Query<Data.Cartao>(Sistema.Sessao).OrderBy(c => c.Id).FirstOrDefault(c => c.Ativo.HasValue && c.Ativo.Value && c.GerenciadorTEF != null && c.GerenciadorTEF.Id == codigoSistemaIntegrado);

			return cartaoVinculadoSistemaPagamentoIntegrado;
		}	
		#endregion // PDV

		public static void LerParametroDataBaseCalculoDepositoCartao()
		{
			// Reads the company profile row with PerfilId 126 and turns the deposit-date flag on
			// only when its value converts to 1. A missing row or null value turns it off. Call it
			// before deposit dates are calculated, and again after the setting changes.
			ICriteria criteriaDataBaseCalculoCartao = Sistema.Sessao.CreateCriteria<Data.PerfilEmpresa>().
				Add(Restrictions.Eq("PerfilId", 126)).
				SetMaxResults(1);
			Data.PerfilEmpresa perfilEmpresa = criteriaDataBaseCalculoCartao.UniqueResult<Data.PerfilEmpresa>();
			string regraCalculoDataBaseCalculoCartao = null;
			if (perfilEmpresa != null)
				regraCalculoDataBaseCalculoCartao = perfilEmpresa.Valor;

			usarDataEmissaoCupomComoBaseCalculoDataDepositoCartao = regraCalculoDataBaseCalculoCartao != null && Util.ToInt32(regraCalculoDataBaseCalculoCartao) == 1;
		}

		/// <summary>
		/// Default-card cache filled by definirCartaoPadrao; nothing in this class clears it.
		/// </summary>
		private static Data.Cartao CartaoPadrao = null;

		internal static string ObterCNPJEmpresaCredenciadoraCartao(Data.Cartao cartao)
		{
			// Cards without a positive id or without a positive supplier id get an empty string.
			// Otherwise the supplier's NumeroCPFCNPJ is returned as stored, which is null when no
			// supplier has that id.
			if (cartao == null || cartao.Id <= 0 || cartao.IdFornecedorRedeAdministradora <= 0)
				return string.Empty;

			return Sistema.Sessao.CreateCriteria<Fornecedor>().Add(Restrictions.IdEq(cartao.IdFornecedorRedeAdministradora)).
				SetProjection(Data.Extensions.SetAlias("this.NumeroCPFCNPJ")).UniqueResult<string>();
		}

        /// <summary>
        /// Manager id used to pick the POS cards in
        /// SolicitarDigitacaoTotaisValoresRecebidosCartoesPOS when identification at payment time
        /// is not enabled. It starts at 0, and this class never changes it.
        /// </summary>
        public static int IdFixoGerenciadorPOS = 0;

		/// <summary>
		/// Solicita a digitação dos TotalPagamentosCartaoTurno.
		/// Caso o usuário cancele, retorna NULL. Caso contrário, salva e retorna os TotalPagamentosCartaoTurno informados.
		/// </summary>
		/// <param name="usuarioCancelou"></param>
		/// <param name="msgConfirmacaoCancelamento"></param>
		/// <param name="msgConfirmacaoValoresZerados"></param>
		/// <returns></returns>
		public static List<TotalPagamentosCartaoTurno> SolicitarDigitacaoTotaisValoresRecebidosCartoesPOS(out bool usuarioCancelou, string msgConfirmacaoCancelamento, string msgConfirmacaoValoresZerados)
		{
			// Set first so every return path leaves it defined. It becomes true only when the
			// operator confirms msgConfirmacaoCancelamento.
			usuarioCancelou = false;

			// Both profile settings must read a lower-case "s", compared exactly, for the wider
			// card list: every active card not tied to a WiFi manager. Otherwise only the active
			// cards of IdFixoGerenciadorPOS are listed.
			bool permitirIndicarIdentificacaoCartaoNoPagamento = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Habilitar_identificacao_cartao_na_informacao_do_pagamento_POS) == "s") && 
				(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Habilitar_substituir_vendas_POS_por_vendas_TEF_no_fechamento_de_caixa) == "s");

			List<Data.Cartao> cartoesFiltradosPOS;
			if (permitirIndicarIdentificacaoCartaoNoPagamento)
                cartoesFiltradosPOS = RecuperarListaCartoes(null, false, true);
            else
                cartoesFiltradosPOS = RecuperarListaCartoes(IdFixoGerenciadorPOS, false);

            // With no card to list, the operator is told and null is returned, while
            // usuarioCancelou stays false.
            if (Util.IsNullOrEmpty(cartoesFiltradosPOS))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não existem cartões associados ao gerenciador 'POS', portanto não será possível informar os valores recebidos em POS neste turno." + "\r\n\r\n" +
                    "Por favor, revise o cadastro de cartões no PFWin.", TiposMensagem.Informacao);

                return null;
            }

			// Cards are shown with the higher TipoOperacaoNumerico first, then by Id, whatever
			// order the database returned.
			cartoesFiltradosPOS = cartoesFiltradosPOS.OrderByDescending(c => c.TipoOperacaoNumerico).ThenBy(c => c.Id).ToList(); // Alterado devido a ordem que os cartões são retornados pelo Firebird e que estava incorreta

            // Totals already saved for the current cashier session are reused, so reopening the
            // screen edits them instead of duplicating rows. Cards with no saved total get a new,
            // unsaved entry bound to the session.
            IList<TotalPagamentosCartaoTurno> totaisPagamentosDigitados = Sistema.Sessao.QueryOver<TotalPagamentosCartaoTurno>().Where(x => x.Caixa.Id == Sistema.UltimoCaixa.Id).List();
			List<TotalPagamentosCartaoTurno> pagamentosCartaoCaixa = new List<TotalPagamentosCartaoTurno>();
			foreach (Data.Cartao cartaoBase in cartoesFiltradosPOS)
			{
				TotalPagamentosCartaoTurno pagamentoCartao = totaisPagamentosDigitados.FirstOrDefault(x => x.Cartao.Id == cartaoBase.Id);
				if (pagamentoCartao == null)
					pagamentoCartao = new TotalPagamentosCartaoTurno() { Cartao = cartaoBase, Caixa = Sistema.UltimoCaixa };

				pagamentoCartao.Cartao = pagamentoCartao.Cartao.Unproxy();
				pagamentosCartaoCaixa.Add(pagamentoCartao);
			}
			
			//Prepara a tela de seleção de cartões
			List<ColunaGridDigitacaoDados> colunasTela = new List<ColunaGridDigitacaoDados>();
			colunasTela.Add(new ColunaGridDigitacaoDados("Cartao.Descricao", "Cartão", 200, TiposCampoPesquisa.Texto, 0, false));
			colunasTela.Add(new ColunaGridDigitacaoDados("QuantidadePagamentos", "Qtd", 50, TiposCampoPesquisa.Inteiro, 0, true));
			colunasTela.Add(new ColunaGridDigitacaoDados("ValorTotalPagamentos", "Total (R$)", 85, TiposCampoPesquisa.Decimal, 2, true));
			
			bool refazerMenssagemONeeded;
			do
			{
				refazerMenssagemONeeded = false;
	
				//Apresenta a tela de seleção de cartões
				RetornoComunicacaoUsuario retornoTela = CacheDados.ComunicacaoUsuario.ApresentarTelaGridDigitacaoDados("Vendas POS Consolidadas",
					string.Format("{0:dd/MM/yyyy} - Turno {1}" + "\r\n" + "Informe a quantidade de transações e o valor total recebidos em POS neste turno, para cada cartão",
					Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno),
					colunasTela, pagamentosCartaoCaixa);

				//Se o usuário não confirmou a tela, pergunta se deseja realmente cancelar
				if (retornoTela.Resultado != TiposRetornoComunicacaoUsuario.OK)
				{
					// Leaving the grid asks msgConfirmacaoCancelamento. No reopens it; yes ends
					// the loop with nothing saved.
					if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoCancelamento, TiposMensagem.Pergunta))
						refazerMenssagemONeeded = true;
					else
					{
						usuarioCancelou = true;
						break;
					}
				}
				else
				{
					// The grid returns the edited rows, which replace the working list. That list
					// is what gets validated and saved.
					pagamentosCartaoCaixa = (retornoTela.Conteudo as IList).Cast<TotalPagamentosCartaoTurno>().ToList();

					//Antes de salvar, verificar se o usuario nao digitou qtd zerado e valor > 0 ou vice-versa
					List<string> msgsErroUsuario = new List<string>();
					int quantidadePagamentosTotal = 0;
					foreach (TotalPagamentosCartaoTurno pagamentoCartao in pagamentosCartaoCaixa)
					{
						quantidadePagamentosTotal += pagamentoCartao.QuantidadePagamentos;
						// Each row needs quantity and total both zero or both positive. For
						// example, quantity 0 with total 50.00, or quantity 3 with total 0, is
						// listed for correction, and the grid reopens.
						if (pagamentoCartao.QuantidadePagamentos == 0 && pagamentoCartao.ValorTotalPagamentos > 0)
							msgsErroUsuario.Add(string.Format("{0}: Foi informado o valor total e não foi informada a quantidade de pagamentos", pagamentoCartao.Cartao.Descricao));
						else if (pagamentoCartao.QuantidadePagamentos > 0 && pagamentoCartao.ValorTotalPagamentos == 0)
							msgsErroUsuario.Add(string.Format("{0}: Foi informada a quantidade de pagamentos e não foi informado o valor total", pagamentoCartao.Cartao.Descricao));
                    }

                    if (msgsErroUsuario.Count > 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, corrija a(s) seguinte(s) incoerência(s):" + "\r\n\r\n" + string.Join("\r\n", msgsErroUsuario), TiposMensagem.Advertencia);
                        refazerMenssagemONeeded = true;
                    }
                    else
                    {
                        // An all-zero turn is accepted only after the operator confirms
                        // msgConfirmacaoValoresZerados; declining reopens the grid.
                        if (quantidadePagamentosTotal == 0)
                        {
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoValoresZerados, TiposMensagem.Pergunta))
                                refazerMenssagemONeeded = true;
                        }
                    }
                }
            } while (refazerMenssagemONeeded);

            #region Salvar dados
            if (usuarioCancelou)
                return null;

            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach(TotalPagamentosCartaoTurno total in pagamentosCartaoCaixa)
            {
                // Rows with a positive Id are updated and new rows are inserted, all in one
                // transactional batch, and the saved list is returned. Rows left at zero are saved
                // too.
                comandos.Add(new ComandoBD(total, total.Id > 0 ? TipoComandoBD.Salvar : TipoComandoBD.Inserir));
            }
            DAO.ExecutarComandosTransacionados(comandos);
			return pagamentosCartaoCaixa;
            #endregion
        }

		public static bool VerificarFormaIdentificacaoCartoesPOS()
		{
			// The POS flags are recomputed on every call. Consolidated end-of-shift entry is
			// switched on only when the profile reads "1" and the reconciliation service is used
			// with substitution of POS sales. A false return means the operator declined to open
			// the cashier with per-payment identification.
			Sistema.InformarValoresConsolidadosPagamentosPOS = false;
			Sistema.UtilizaConciliacaoCartoesAccesstage = Sistema.VerificarUtilizacaoConciliacaoCartoesAccesstage();
			Sistema.SubstituirVendasPOSConciliacaoCartoes = Sistema.UtilizaConciliacaoCartoesAccesstage && Sistema.VerificarConfiguracaoSubstituicaoVendasPOSConciliacaoCartoes();

			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Identificao_de_cartoes_utilizados_POS) == "1") //Usuario deseja, no fechamento do caixa, identificar os cartoes e totais recebidos em POS
			{
				if (Sistema.UtilizaConciliacaoCartoesAccesstage && Sistema.SubstituirVendasPOSConciliacaoCartoes) //CONCILIAÇÃO ACCESSTAGE B&N, COM SUBSTITUIÇÃO DAS VENDAS POS POR VENDAS TEF
				{
					//FUNCIONAMENTO SUPORTADO PELO PFWIN EM ANDAMENTO - Continua normalmente!
					Sistema.InformarValoresConsolidadosPagamentosPOS = true;
				}
				else //CONCILIAÇÃO ACCESSTAGE SEM SUBSTITUIÇÃO DE VENDAS POS, OU QUALQUER OUTRA CONCILIAÇÃO, OU SEM CONCILIAÇÃO ALGUMA
				{
					// The confirmation is asked only when no cashier session is open. With a
					// session already open, the operator is not asked.
					if (Sistema.UltimoCaixa == null || Sistema.UltimoCaixa.Status != TiposStatusCaixa.Aberto)
					{
						//Pergunta se realmente quer habilitar a identificação dos cartões
						if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! O sistema foi configurado para que os valores recebidos no POS sejam informados de forma consolidada no momento do fechamento do turno.\r\n" +
							"Porém, essa opção só está disponível em conjunto com o serviço de conciliação Accesstage, e apenas quando o PFWin está configurado para 'Substituir as vendas POS na conciliação de cartões'.\r\n\r\n" +
							"Por isso, a identificação do cartão usado deverá ser feita no momento de cada pagamento com POS.\r\n\r\n" +
							"Se o caixa for aberto dessa forma, qualquer alteração nessas configurações só terá efeito a partir do próximo turno.\r\n" +
							"Deseja realmente abrir o caixa com essas configurações?", TiposMensagem.Informacao))
							return false;
                    }
                }
            }

			//Se caixa está aberto, verificar se configuração alterada foi modificada durante o turno (para avisar o usuário que não terá efeito)
			if (Sistema.UltimoCaixa != null && Sistema.UltimoCaixa.Status == TiposStatusCaixa.Aberto)
			{
				// With a session open, the setting stored for that turn wins. The operator is told
				// when the current configuration differs, and
				// InformarValoresConsolidadosPagamentosPOS is overwritten with the stored value,
				// so a change takes effect only in the next turn.
				bool oldInformarValoresConsolidadosPagamentosPOSCaixaAberto = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.IdentificacaoCartoesPOSSerahFeitaNoFechamentoTurno) == "1";
				if (Sistema.InformarValoresConsolidadosPagamentosPOS && !oldInformarValoresConsolidadosPagamentosPOSCaixaAberto)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A configuração atual do sistema define que os valores recebidos no POS devem ser informados de forma consolidada no momento do fechamento do turno.\r\n" +
						"Porém, como essa configuração foi alterada durante um turno aberto, ela só fará efeito a partir do próximo turno.", TiposMensagem.Informacao);
				else if (!Sistema.InformarValoresConsolidadosPagamentosPOS & oldInformarValoresConsolidadosPagamentosPOSCaixaAberto)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A configuração atual do sistema define que o cartão de crédito/débito deve ser identificado no momento do registro de cada pagamento feito no POS.\r\n" +
						"Porém, como essa configuração foi alterada durante um turno aberto, ela só fará efeito a partir do próximo turno.", TiposMensagem.Informacao);

				Sistema.InformarValoresConsolidadosPagamentosPOS = oldInformarValoresConsolidadosPagamentosPOSCaixaAberto;
			}

			return true;
		}

		public static double CalcularValorTaxaAdministrativaCartao(double percentualTaxaAdministrativaCartao, double baseCalculo)
		{
			double taxaAdministrativaCartao = 0;

			// Takes the percentage of the base and rounds to cents with banker's rounding. For
			// example, 2.5% of 200.00 is 5.00, and 3.2% of 99.90 is 3.1968, which gives 3.20.
			// Values exactly halfway between cents go to the even cent, within double precision.
			taxaAdministrativaCartao = baseCalculo * (percentualTaxaAdministrativaCartao / 100);
			taxaAdministrativaCartao = Math.Round(taxaAdministrativaCartao, 2, MidpointRounding.ToEven);

			return taxaAdministrativaCartao;
		}
    }
}
