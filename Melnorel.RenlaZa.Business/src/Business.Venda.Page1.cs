/*
 * Builds the extra text printed on fuel-station sale receipts, and loads sales and manual sale
 * entries for a date range for the fiscal record and daily-closing flows. The query methods each
 * stretch the final date to the end of that day and then read through the shared Sistema.Sessao,
 * either with QueryOver, with Criteria plus a distinct-root transformer, or with LINQ. The public
 * DefinirTextoComplementarCupom overloads chain down to one method that picks one of two paths.
 * The non-fiscal path is taken for reprints and for on-credit, freight, RPS or crediário receipts;
 * the fiscal path is taken otherwise. Each path calls the private block builders in a fixed order,
 * and every builder writes into its own local string before appending that string to the shared
 * ref text. The fiscal path also writes to the sale: MensagemLeiDeOlhoNoImposto,
 * JaIncluiuMensagemLeiDeOlhoNoImposto and TextoCartaoFidelidade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using NHibernate.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Gaveta;
using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.MID;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.TEF;
using Melnorel.RenlaZa.BalancaIdentificacao;
using Melnorel.RenlaZa.Data.GrupoProdutosLivresImposto;
using Melnorel.RenlaZa.InterfaceConext;
using IsolationLevel = System.Data.IsolationLevel;


namespace Melnorel.RenlaZa.Business
{
	public partial class Venda
	{
		#region Métodos para uso principal dos registros PAFECF em PDF ou em Texto

		/// <summary>
		/// Retorna as Vendas (cupons) de um período específico que pertencem a um ECF, porém para utilização no registros PAF-ECF.
		/// Faz o carregamento da Venda e do DocumentoFiscal em uma consulta otimizada.
		/// </summary>
		/// <param name="dataInicial">Data inicial da busca.</param>
		/// <param name="dataFinal">Data final da busca.</param>
		/// <param name="idECF">Id do ECF.</param>
		/// <returns>Retorna a lista de Vendas.</returns>
		public static List<Data.Venda > RecuperarVendasPorPeriodoECF_ParaRegistrosPAFECF(DateTime dataInicial, DateTime dataFinal, int idECF)
		{
			// Makes the end of the range inclusive. A final date at midnight becomes one
			// millisecond before the next midnight, so the whole final day is included. If the
			// value already has a time part, the range instead runs up to the same time on the
			// next day, less one millisecond.
			dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);
			// The left join loads DocumentoFiscal in the same query. Sales that have no fiscal
			// document are still returned, with that reference empty.
			var vendas = Sistema.Sessao.QueryOver<Data.Venda >()
				.Where(v => v.ECF.Id == idECF)
				.And(v => v.DataMovimentoECF >= dataInicial)
				.And(v => v.DataMovimentoECF <= dataFinal)
				.Left.JoinQueryOver<Data.DocumentoFiscal>(v => v.DocumentoFiscal).List().ToList();

			return vendas;
		}

		/// <summary>
		/// Retorna as Vendas (cupons) de um período específico que pertencem a um ECF, porém para utilização no XML da Redução Z.
		/// Faz o carregamento da Venda e do DocumentoFiscal em uma consulta otimizada.
		/// </summary>
		/// <param name="dataInicial">Data inicial da busca.</param>
		/// <param name="dataFinal">Data final da busca.</param>
		/// <param name="idECF">Id do ECF.</param>
		/// <returns>Retorna a lista de Vendas.</returns>
		public static List<Data.Venda > RecuperarVendasPorPeriodoECF_ParaXMLReducaoZ(DateTime dataInicial, DateTime dataFinal, int idECF)
		{
			// Same end-of-day widening as above. Unlike the PAF-ECF variant, the query below uses
			// an inner join on DocumentoFiscal, so sales without one are dropped. It also filters
			// on the numeric column, leaving out RecebimentoNF and Abastecimento sale types.
			dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

			//Obs: Forçar a utilização da coluna TipoVendaNumerico e não a propridade Lambda TipoVenda, porque gera um erro no banco de dados
			var vendas = Sistema.Sessao.QueryOver<Data.Venda >()
				.Where(v => v.ECF.Id == idECF)
				.And(v => v.DataMovimentoECF >= dataInicial)
				.And(v => v.DataMovimentoECF <= dataFinal)
				.And(v => v.TipoVendaNumerico != (int)TiposVenda.RecebimentoNF && v.TipoVendaNumerico != (int)TiposVenda.Abastecimento)
                .JoinQueryOver<Data.DocumentoFiscal>(v => v.DocumentoFiscal).List().ToList();

			return vendas;
		}

        /// <summary>
        /// Retorna as Vendas (Cupom Fiscal Eletr?nico ou NFC-e) de um per?odo espec?fico que n?o pertencem a um ECF.
        /// Faz o carregamento da Venda e do DocumentoFiscal em uma consulta otimizada.
        /// </summary>
        /// <param name="dataInicial">Data inicial da busca.</param>
        /// <param name="dataFinal">Data final da busca.</param>
        /// <returns>Retorna a lista de Vendas.</returns>
        public static List<Data.Venda> RecuperarVendasNFeNFCePorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // The range here applies to DataHoraInicioOperacaoCPU, the start time of the
            // operation, rather than the ECF movement date.
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            // Selects only sales with no ECF. The inner join drops any sale that has no
            // DocumentoFiscal.
            var vendas = Sistema.Sessao.QueryOver<Data.Venda>()
                                .Where(v => v.ECF == null)
                                .And(v => v.DataHoraInicioOperacaoCPU >= dataInicial)
                                .And(v => v.DataHoraInicioOperacaoCPU <= dataFinal)
                                .JoinQueryOver<Data.DocumentoFiscal>(v => v.DocumentoFiscal).List().ToList();

            // The document-type filter runs in memory after the list is loaded, so every ECF-less
            // sale in the period is fetched first. Only electronic CF and NFC-e sales are kept.
            vendas = vendas.Where(v => v.TipoDocumentoFiscal == TiposDocumentoFiscal.CFEletronico || v.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe).ToList();

            return vendas;
        }

        /// <summary>
        /// Retorna os VendaLancamentoManual que possuem ECF relacionado dentro de um período.
        /// </summary>
        /// <param name="dataInicial">Data inicial da busca.</param>
        /// <param name="dataFinal">Data final da busca.</param>
        /// <returns>Retorna a lista das VendaLancamentoManual.</returns>
        public static List<VendaLancamentoManual> RecuperarVendasLancamentoManualPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            // The end-of-day widening applies to DataEmissao.
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            // The only filter is on DataEmissao, and results are sorted by Numero in ascending
            // order. The query is deferred until ToList below.
            var vendas = (from venda in DAO.Query<VendaLancamentoManual>(Sistema.Sessao)
                          where venda.DataEmissao >= dataInicial
                          where venda.DataEmissao <= dataFinal
                          orderby venda.Numero
                          select venda);

            var lista = vendas.ToList();

            return lista;
        }

        /// <summary>
		/// Retorna as Vendas (cupons) de um período específico que pertencem a um ECF.
		/// </summary>
		/// <param name="dataInicial">Data inicial da busca.</param>
		/// <param name="dataFinal">Data final da busca.</param>
		/// <returns>Retorna a lista de Vendas.</returns>
		public static List<Data.Venda > RecuperarVendasPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
		{
			// The range applies to DataMovimentoECF, as in the PAF-ECF variant.
			dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

			// Called on the shared session before the criteria query is built, so every later use
			// of Sistema.Sessao is affected by this call as well.
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
			// The sub-criteria on Itens and ECF are inner joins. Sales with no items are left out.
			// Joining the items also repeats each sale once per item, which the distinct-root
			// transformer collapses back into one instance per sale.
			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Venda));

			// Fetch
			criteria.CreateCriteria("this.Itens", "Itens")
					.CreateCriteria("this.ECF", "ECF");

			// Where
			criteria.Add(NHibernate.Criterion.Restrictions.Ge("this.DataMovimentoECF", dataInicial))
					.Add(NHibernate.Criterion.Restrictions.Le("this.DataMovimentoECF", dataFinal))
					.Add(NHibernate.Criterion.Restrictions.IsNotNull("this.ECF"))
			// Distintc
					.SetResultTransformer(new NHibernate.Transform.DistinctRootEntityResultTransformer());

			// The transformer removes duplicates in memory after the rows are read. A sale with
			// three items comes back once, not three times.
			var vendas = criteria.List<Data.Venda>().ToList();

			return vendas;
		}

		/// <summary>
		/// Retorna as Vendas (cupons) de um período específico que não pertencem a um ECF.
		/// </summary>
		/// <param name="dataInicial">Data inicial da busca.</param>
		/// <param name="dataFinal">Data final da busca.</param>
		/// <returns>Retorna a lista de Vendas.</returns>
		public static List<Data.Venda > RecuperarVendasSemECFPorPeriodo(DateTime dataInicial, DateTime dataFinal)
		{
			// The range applies to DataHoraInicioOperacaoCPU, because sales without an ECF have no
			// ECF movement date to filter on.
			dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
			// This is the mirror of the ECF query, joining Itens and DocumentoFiscal and keeping
			// rows where ECF is null. Sales without items or without a fiscal document are
			// excluded, and duplicates created by the item join are collapsed.
			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Venda));

			// Fetch
			criteria.CreateCriteria("this.Itens", "Itens")
					.CreateCriteria("this.DocumentoFiscal", "DocumentoFiscal");

			// Where
			criteria.Add(NHibernate.Criterion.Restrictions.Ge("this.DataHoraInicioOperacaoCPU", dataInicial))
					.Add(NHibernate.Criterion.Restrictions.Le("this.DataHoraInicioOperacaoCPU", dataFinal))
					.Add(NHibernate.Criterion.Restrictions.IsNull("this.ECF"))
			// Distintc
					.SetResultTransformer(new NHibernate.Transform.DistinctRootEntityResultTransformer());

			var vendas = criteria.List<Data.Venda>().ToList();

			return vendas;
		}

		/// <summary>
		/// Returns the items of one manual sale entry by its id. An unknown id gives an empty list,
		/// not null.
		/// </summary>
		public static List<Data.ItemVendaLancamentoManual> RecuperarItensVendaLancamentoManualPorVenda(int idVendaManual)
		{
			var itens = (from i in DAO.Query<ItemVendaLancamentoManual>(Sistema.Sessao)
						 where i.VendaLancamentoManual.Id == idVendaManual
						 select i).ToList();

			return itens;
		}

		#endregion

		#region Texto utilizado na Impressão dos Cupons Fiscais (Exibições Regulatórias)

		/// <summary>
		/// Passes the flag through as obterApenasLinhasObrigatorias, with every receipt-type flag
		/// false. A call through here therefore always takes the fiscal path of the full method.
		/// </summary>
		public static string DefinirTextoComplementarCupom(Data.Venda venda, bool obterApenasLinhasObrigatoriasPorLei)
		{
			// The second argument is true only when the caller wants just the mandatory lines.
			return DefinirTextoComplementarCupom(venda, false, false, false, false, obterApenasLinhasObrigatoriasPorLei);
		}

		/// <summary>
		/// Obtém o texto adicional que será exibido no cupom fiscal da venda. Este texto é obtido com base em
		/// diversos registros obrigatórios e até mesmo de alguns não obrigatórios.
		/// </summary>
		/// <param name="venda">Venda.</param>
		/// <param name="reimpressao">Cupom é originado de uma reimpressão.</param>
		/// <param name="comprovanteNotaPrazo">Cupom é referente a comprovante de Nota a Prazo.</param>
		/// <param name="impressaoRPS">Esse texto é para ser incluído no cupom de RPS.</param>
		/// <param name="comprovanteCartaFrete">Comprovante de Carta Frete</param>
		/// <returns>Retorna o texto que será exibido no cupom.</returns>
		public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete)
		{
			// Each overload in this chain adds one parameter and defaults it to false. Here that
			// parameter is obterApenasLinhasObrigatorias.
			return DefinirTextoComplementarCupom(venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, false);
		}

		/// <summary>
		/// Obtém o texto adicional que será exibido no cupom fiscal da venda. Este texto é obtido com base em
		/// diversos registros obrigatórios e até mesmo de alguns não obrigatórios.
		/// </summary>
		/// <param name="venda">Venda.</param>
		/// <param name="reimpressao">Cupom é originado de uma reimpressão.</param>
		/// <param name="comprovanteNotaPrazo">Cupom é referente a comprovante de Nota a Prazo.</param>
		/// <param name="impressaoRPS">Esse texto é para ser incluído no cupom de RPS.</param>
		/// <param name="comprovanteCartaFrete">Comprovante de Carta Frete</param>
		/// <param name="obterApenasLinhasObrigatorias"></param>
		/// <returns>Retorna o texto que será exibido no cupom.</returns>
		public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete, bool obterApenasLinhasObrigatorias)
		{
			// This step defaults comprovanteCrediario to false.
			return DefinirTextoComplementarCupom(venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, obterApenasLinhasObrigatorias, false);
		}

		/// <summary>
		/// Obtém o texto adicional que será exibido no cupom fiscal da venda. Este texto é obtido com base em
		/// diversos registros obrigatórios e até mesmo de alguns não obrigatórios.
		/// </summary>
		/// <param name="venda">Venda.</param>
		/// <param name="reimpressao">Cupom é originado de uma reimpressão.</param>
		/// <param name="comprovanteNotaPrazo">Cupom é referente a comprovante de Nota a Prazo.</param>
		/// <param name="impressaoRPS">Esse texto é para ser incluído no cupom de RPS.</param>
		/// <param name="comprovanteCartaFrete">Comprovante de Carta Frete</param>
		/// <param name="comprovanteCrediario"></param>
		/// <param name="obterApenasLinhasObrigatorias"></param>
		/// <returns>Retorna o texto que será exibido no cupom.</returns>
		public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete, bool obterApenasLinhasObrigatorias, bool comprovanteCrediario)
		{
			// This step defaults gerandoTextoParaEnvioEmail to false and reaches the full method.
			return DefinirTextoComplementarCupom(venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, obterApenasLinhasObrigatorias, comprovanteCrediario, false);
		}

        /// <summary>
        /// Obtém o texto adicional que será exibido no cupom fiscal da venda. Este texto é obtido com base em
        /// diversos registros obrigatórios e até mesmo de alguns não obrigatórios.
        /// </summary>
        /// <param name="venda">Venda.</param>
        /// <param name="reimpressao">Cupom é originado de uma reimpressão.</param>
        /// <param name="comprovanteNotaPrazo">Cupom é referente a comprovante de Nota a Prazo.</param>
        /// <param name="impressaoRPS">Esse texto é para ser incluído no cupom de RPS.</param>
        /// <param name="comprovanteCartaFrete">Comprovante de Carta Frete</param>
        /// <param name="comprovanteCrediario"></param>
        /// <param name="obterApenasLinhasObrigatorias"></param>
        /// <param name="gerandoTextoParaEnvioEmail">Menu "Venda/Emitir Comprovante Via E-mail" chama o procedimento "ExibirComprovanteVenda" com 'reimpressao' como "True"
        /// porém a Venda não está gravada no banco de dados para o sistema não habilitar as opções desse menu.
        /// Esse parâmetro foi feito para a solução para não ser apresentada a frase "REIMPRESSÃO" na mensagem do E-mail.</param>
        /// <returns>Retorna o texto que será exibido no cupom.</returns>
        public static string DefinirTextoComplementarCupom(Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS, bool comprovanteCartaFrete,
            bool obterApenasLinhasObrigatorias, bool comprovanteCrediario, bool gerandoTextoParaEnvioEmail)
        {
            // Every block builder below appends to this string through ref, so the order of the
            // calls is the order of the lines on the receipt.
            var textoRetorno = string.Empty;
            // The sale is treated as NFC-e whenever the ECF communication is not in Console mode.
            // Several profile checks below apply only in that case.
            var isNFCe = !ComunicacaoECF.Console;

            // Any one of these flags selects the non-fiscal receipt, so reimpressao is enough to
            // reach this path.
            if (reimpressao || comprovanteNotaPrazo || comprovanteCartaFrete || impressaoRPS || comprovanteCrediario)
            {
                // Cupom não fiscal
                adicionarTextoCupomBlocoCabecalho2Via(ref textoRetorno, venda, reimpressao, comprovanteNotaPrazo, impressaoRPS, comprovanteCartaFrete, comprovanteCrediario, gerandoTextoParaEnvioEmail);
                // The last argument is true only for on-credit, freight or crediário receipts.
                adicionarTextoCupomBlocoDadosClienteVenda(ref textoRetorno, venda, reimpressao, true, (comprovanteNotaPrazo || comprovanteCartaFrete || comprovanteCrediario));

                //Cartão fidelidade sempre no final
                adicionarTextoCupomBlocoCartaoFidelidade(ref textoRetorno, venda, reimpressao);

                // This disclaimer comes after the customer and loyalty blocks and before the
                // items.
                textoRetorno += "\r\n\r\n ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL";
                // Crediário receipts leave out the item list, except when the text is being built
                // for e-mail.
                if (!comprovanteCrediario || gerandoTextoParaEnvioEmail) AdicionarTextoCupomBlocoItensVenda(ref textoRetorno, venda, reimpressao, impressaoRPS, gerandoTextoParaEnvioEmail);
                // RPS receipts leave out the sale messages.
                if (!impressaoRPS) adicionarTextoCupomBlocoMensagensVenda(ref textoRetorno, venda, true, comprovanteCrediario, gerandoTextoParaEnvioEmail);
            }
            else
            {
                // Mensagens de exibição obrigatória pela legislação
                textoRetorno = Fiscal.IncluirMensagensObrigatorias(textoRetorno, venda);
                // Adds the pump-fill reference lines. This does nothing unless
                // Sistema.VersaoClientePadraoNacional is set.
                adicionarReferenciasAbastecimentosPAFECF(ref textoRetorno, venda);
                Fiscal.IncluirReferenciaNotaFiscalManualVendaCombustivelSemAutomacao(ref textoRetorno, venda);

                // Verifica se tem espaço disponível no cupom fiscal para a exibição das mensagens
                var colunasDisponiveis = ComunicacaoECF.ObterNumeroColunasImpressao();
                // Counts the printed lines already used, based on the printer's column width. The
                // count decides below whether the tax-rate message still fits.
                var linhasUsadas = Util.ObterNumeroLinhasImpressaoUsadasPorTexto(textoRetorno, colunasDisponiveis, true);
                var textoRetornoTemp = string.Empty;
                // The vehicle block is built into a separate string so that its lines can be
                // counted before it is appended.
                adicionarTextoCupomBlocoDadosVeiculo(ref textoRetornoTemp, venda);
                // Vehicle lines count toward the limit only for NFC-e with the profile value "s".
                var incluirMsgPlacaKmHorimetro = isNFCe && (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiversosIncluirPlacaKmHorimetroNaMensagemDoVendedorNFCe) == "s");
                if (incluirMsgPlacaKmHorimetro) linhasUsadas += Util.ObterNumeroLinhasImpressaoUsadasPorTexto(textoRetornoTemp, colunasDisponiveis, true);
                // Builds the tax-rate message and counts its lines.
                var msgAliquotasImposto = AliquotasImpostoTotal.ObterAliquotasImpostoTotalVenda(venda);
                linhasUsadas += Util.ObterNumeroLinhasImpressaoUsadasPorTexto(msgAliquotasImposto, colunasDisponiveis, true);
                // The message is stored on the sale whether or not it gets printed. The next
                // condition prints it when any of these holds: the sale is not NFC-e; the
                // DiversosExibirAlimentosMsgImposto profile is "n"; the counted lines are within
                // NumeroMaximoLinhasMsgsPromocionaisCupom; or only mandatory lines were requested.
                // For example, an NFC-e with any other profile value whose lines exceed the limit
                // gets no tax-rate message in full mode.
                venda.MensagemLeiDeOlhoNoImposto = msgAliquotasImposto;

                // Leis e Portarias de Alíquota.
                if ((!(isNFCe && !(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiversosExibirAlimentosMsgImposto) == "n"))
                    || (linhasUsadas <= ECF.ControleECF.NumeroMaximoLinhasMsgsPromocionaisCupom))
                    || obterApenasLinhasObrigatorias)
                {
                    // Na venda NFCe a Lei de olho no imposto é obrigatória
                    adicionarBlocoLinhasTextoComplementarCupom(ref textoRetorno, msgAliquotasImposto);

                    // The flag is set only in full mode, so a mandatory-only pass does not mark
                    // the message as already included.
                    if (!obterApenasLinhasObrigatorias) venda.JaIncluiuMensagemLeiDeOlhoNoImposto = true;
                }

                // Mensagem de escala não relevante somente deve ser chamada uma única vez
                string textoEscalaNaoRelevante = Fiscal.ObterTextoProdutosEscalaNaoRelevante(venda);
                // The scale message is appended on both modes of this path.
                adicionarBlocoLinhasTextoComplementarCupom(ref textoRetorno, textoEscalaNaoRelevante);

                // Mensagem da placa, KM e horímetro na NFCe
                if (!obterApenasLinhasObrigatorias || incluirMsgPlacaKmHorimetro)
                {
                    // The vehicle text goes in whenever full mode is active. In mandatory-only
                    // mode, it goes in only when the NFC-e profile above is on.
                    adicionarBlocoLinhasTextoComplementarCupom(ref textoRetorno, textoRetornoTemp);
                }

                // Mensagem de cartão de fidelidade e informação de cliente somente deve ser chamada uma única vez
                if (!obterApenasLinhasObrigatorias)
                {
                    // The loyalty block writes TextoCartaoFidelidade on the sale here because
                    // reimpressao is false on this path.
                    adicionarTextoCupomBlocoCartaoFidelidade(ref textoRetorno, venda, reimpressao);
                    adicionarTextoCupomBlocoDadosClienteVenda(ref textoRetorno, venda, reimpressao, false, false);
                    adicionarTextoCupomBlocoMensagensVenda(ref textoRetorno, venda, false);
                }
            }

            // Drops a single trailing CRLF. Only one is removed, even if the text ends with
            // several.
            if (textoRetorno.EndsWith("\r\n")) textoRetorno = textoRetorno.Remove(textoRetorno.Length - 2);

            // Non-printable characters are removed last, so they are stripped from every block.
            textoRetorno =  Util.RemoverCaracteresNaoImprimiveis(textoRetorno);

            return textoRetorno;
        }

        /// <summary>
        /// Método que compara o valor do enum TotalizadorParcialReducaoZ utilizado no Totalizador das vendas com o enum TiposTributacaoItemVenda utilizado no ItemVenda.
        /// </summary>
        /// <param name="tipoTributacaoItemVenda">TiposTributacaoItemVenda referente ao item de venda.</param>
        /// <param name="tipoTributacaoTotalizadorParcial">TotalizadorParcialReducaoZ onde está salvo o valor da tributação.</param>
        /// <returns>Retorna se elas tem a mesma tributação de acordo com a regra abaixo.</returns>
        public static bool CompararTributacaoItemVendaTotalizarParcial(TiposTributacaoItemVenda tipoTributacaoItemVenda, TiposTotalizadorParcialReducaoZ tipoTributacaoTotalizadorParcial)
        {
            // Only four pairs match: FF, NN, II, and Isento against IsentoIcms. Any other
            // combination returns false, including taxed-rate totalizers.
            if (tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.TributadoIcmsFF && tipoTributacaoItemVenda == TiposTributacaoItemVenda.FF)
                return true;
            else if (tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.TributadoIcmsNN && tipoTributacaoItemVenda == TiposTributacaoItemVenda.NN)
                return true;
            else if (tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.TributadoIcmsII && tipoTributacaoItemVenda == TiposTributacaoItemVenda.II)
                return true;
            else if (tipoTributacaoTotalizadorParcial == TiposTotalizadorParcialReducaoZ.IsentoIcms && tipoTributacaoItemVenda == TiposTributacaoItemVenda.Isento)
                return true;
            else
                return false;
        }

		#endregion

		#region Métodos privados auxiliares

		/// <summary>
		/// Builds the header of a non-fiscal receipt in a local string and appends it to texto in
		/// one block at the end.
		/// </summary>
		private static void adicionarTextoCupomBlocoCabecalho2Via(ref string texto, Data.Venda venda, bool reimpressao, bool comprovanteNotaPrazo, bool impressaoRPS,
																  bool comprovanteCartaFrete, bool comprovanteCrediario, bool gerandoTextoParaEnvioEmail)
		{
			var textoMsgCabecalho = string.Empty;
			var textoRetorno = string.Empty;

			// The column count is used only to centre the crediário title.
			var colunasDisponiveis = ComunicacaoECF.ObterNumeroColunasImpressao();

			// RPS takes priority over the reprint and receipt-type flags.
			if (impressaoRPS)
			{
				textoMsgCabecalho = "RECIBO PROVISORIO DE SERVICO - RPS";
			}
			else
			{
				if (reimpressao)
				{
					var strTipoCupom = "VENDA";
					var strNumeroCOOECFUFDocFiscal = string.Empty;

					// Fiscal coupons show the COO padded to six digits, so 42 becomes " 000042".
					// Other documents show the type name and number in parentheses. Sales of type
					// UsoInterno_SemDocumentoFiscal show no number at all.
					if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
					{
						strTipoCupom = "CUPOM FISCAL";
						strNumeroCOOECFUFDocFiscal = " " + venda.NumeroCOO.ToString("000000");
					}
					else if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.UsoInterno_SemDocumentoFiscal)
					{
						strNumeroCOOECFUFDocFiscal = string.Format(" ({0} {1})", venda.NomeTipoDocumentoFiscal, venda.DocumentoFiscal.NumeroIdentificacaoDocumento);
					}

                    // When the text is for e-mail, "CÓPIA" is used in place of "REIMPRESSÃO".
                    var strTipoOperacao = gerandoTextoParaEnvioEmail ? "CÓPIA" : "REIMPRESSÃO";

					// Payments are checked in this order: on-credit note or crediário first, then
					// freight letter. A fiscal coupon paid on credit gives "REIMPRESSÃO CUPOM
					// FISCAL A PRAZO 000042".
					if (PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()) || PDV.ContemPagamentoCrediario(venda.Pagamentos.ToList()))
						textoMsgCabecalho = strTipoOperacao + " " + strTipoCupom + " A PRAZO";
					else if (PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()))
						textoMsgCabecalho = strTipoOperacao + " " + strTipoCupom + " (FRETE)";
					else
						textoMsgCabecalho = strTipoOperacao + " " + strTipoCupom;

					textoMsgCabecalho += strNumeroCOOECFUFDocFiscal;
				}
				else
				{
					// Crediário receipts get an extra title line first, centred in half the column
					// count and formatted as bold expanded. After that, the normal "REFERENTE"
					// line follows.
					if (comprovanteCrediario)
					{
						// Criar Bloco separado para o crediário
						textoMsgCabecalho = Util.FormatarTextoImpressao(Util.CentralizarTexto("CREDIARIO", colunasDisponiveis / 2), FormatacoesTextoImpressao.NegritoExpandido);
						adicionarLinhaTextoComplementarCupom(ref textoRetorno, textoMsgCabecalho, true);
					}

					var strTipoCupom = "A VENDA";
					var strNumeroCOOECFUFDocFiscal = string.Empty;

					// Follows the same number rules as the reprint header, but uses the wording
					// "AO CUPOM FISCAL" or "A VENDA" to suit "REFERENTE".
					if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
					{
						strTipoCupom = "AO CUPOM FISCAL";
						strNumeroCOOECFUFDocFiscal = " " + venda.NumeroCOO.ToString("000000");
					}
					else if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.UsoInterno_SemDocumentoFiscal)
					{
						strNumeroCOOECFUFDocFiscal = string.Format(" ({0} {1})", venda.NomeTipoDocumentoFiscal, venda.DocumentoFiscal.NumeroIdentificacaoDocumento);
					}

					// Crediário and on-credit notes share the "A PRAZO" wording. The freight check
					// applies only when neither of those is set.
					if (comprovanteNotaPrazo || comprovanteCrediario)
						textoMsgCabecalho = "REFERENTE " + strTipoCupom + " A PRAZO";
					else if (comprovanteCartaFrete)
						textoMsgCabecalho = "REFERENTE " + strTipoCupom + "  (FRETE)";
					else
						textoMsgCabecalho = "REFERENTE " + strTipoCupom;

					textoMsgCabecalho += strNumeroCOOECFUFDocFiscal;

				}
			}

			// Adds the header chosen above. In the crediário case, it comes after the title line
			// already in textoRetorno.
			adicionarLinhaTextoComplementarCupom(ref textoRetorno, textoMsgCabecalho, true, false, false);

			// Adds a blank line that separates the header from the blocks that follow.
			textoMsgCabecalho = "\r\n";
			adicionarLinhaTextoComplementarCupom(ref textoRetorno, textoMsgCabecalho);

			adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoRetorno);
		}

		/// <summary>
		/// Faz a adição das referências de códigos de abastecimento (funcionalidade somente do PAF-ECF versão 02).
		/// </summary>
		/// <param name="venda">Venda.</param>
		/// <param name="texto">Texto.</param>
		private static void adicionarReferenciasAbastecimentosPAFECF(ref string texto, Data.Venda venda)
		{
			// Adds nothing unless VersaoClientePadraoNacional is set.
			if (!Sistema.VersaoClientePadraoNacional) return;

			var textoRetorno = string.Empty;

			// The check for version 02 is evaluated for each item. It decides whether cancelled
			// items are referenced.
			foreach (var i in venda.Itens)
			{
				// Máquinas PAFECF (versão 02)
				if (Fiscal.ER0204PAFECF && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.AbastecimentosComplementaresPAFECF))
				{
					var txtReferenciaAbastecimento = string.Empty;

					// A linked automation fill is preferred over the nozzle. Items with neither
					// are skipped.
					if (i.AbastecimentoAutomacao != null && i.AbastecimentoAutomacao.Id > 0)
						txtReferenciaAbastecimento = "#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(i.AbastecimentoAutomacao, i.Quantidade, venda.TipoVenda, i.AbastecimentoAutomacao.Finalidade);
					else if (i.Bico != null && i.Bico.Id > 0)
						txtReferenciaAbastecimento = "#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(i.Bico, i.Quantidade, 0, 0, venda.TipoVenda);
					else
						continue;

					adicionarLinhaTextoComplementarCupom(ref textoRetorno, txtReferenciaAbastecimento);

					// A cancelled item keeps its "#CF:" line and gets a second copy with the
					// prefix changed to "#CC". The reference therefore appears twice.
					if (i.Situacao == SituacoesItemVenda.Cancelado)
					{
						txtReferenciaAbastecimento = txtReferenciaAbastecimento.Replace("#CF", "#CC");
						adicionarLinhaTextoComplementarCupom(ref textoRetorno, txtReferenciaAbastecimento);
					}
				}
				else if (i.Situacao == SituacoesItemVenda.Registrado)
				// Máquinas PAFECF (versão 01)
				{
					var txtReferenciaAbastecimento = string.Empty;

					if (i.AbastecimentoAutomacao != null && i.AbastecimentoAutomacao.Id > 0)
					{
						txtReferenciaAbastecimento = "#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(i.AbastecimentoAutomacao, i.Quantidade, venda.TipoVenda, i.AbastecimentoAutomacao.Finalidade);
					}
					else if (i.Bico != null && i.Bico.Id > 0)
						txtReferenciaAbastecimento = "#CF:" + Fiscal.ObterTextoReferenciaAbastecimento(i.Bico, i.Quantidade, 0, 0, venda.TipoVenda);
					else
						continue;

					adicionarLinhaTextoComplementarCupom(ref textoRetorno, txtReferenciaAbastecimento);
				}
			}

			// The references form one block, which is appended even when no item produced a line.
			adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoRetorno);
		}

        /// <summary>
        /// Exibe <code>Cartão fidelidade no cupom fiscal Seção IV Item 4.2.1/4.2.2 do decreto 10.043 de 20/07/2012.</code>
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="texto"></param>
        /// <param name="reimpressao"></param>
		private static void adicionarTextoCupomBlocoCartaoFidelidade(ref string texto, Data.Venda venda, bool reimpressao)
		{
			var textoRetorno = string.Empty;

			//Quando for reimpressão de cupom, já irá pegar do registro salvo na venda, que foi salvo lá na primeira impressão.
			if (reimpressao)
			{
				textoRetorno = venda.TextoCartaoFidelidade;
			}
			else
			{
				// Informações do cartão fidelidade
				var textosMensagemCupomFidelidade = GerenciadorProgramasFidelidade.ObterTextoImpressaoCupom(venda);
				// Lines come from two sources in a fixed order: the coupon messages first, then
				// the card information.
				if (!Util.IsNullOrEmpty(textosMensagemCupomFidelidade))
				{
					foreach (var texrosImpressaoCfc in textosMensagemCupomFidelidade)
						adicionarLinhaTextoComplementarCupom(ref textoRetorno, texrosImpressaoCfc);
				}

				var txtInfCartaoFidelidade = GerenciadorProgramasFidelidade.ObterInformacoesImpressaoCupomFiscal(venda);
				if (!Util.IsNullOrEmpty(txtInfCartaoFidelidade))
				{
					foreach (var txt in txtInfCartaoFidelidade)
						adicionarLinhaTextoComplementarCupom(ref textoRetorno, txt);
				}

				//gravar na venda as msgs do cartão fidelidade para posterior reimpressão
				venda.TextoCartaoFidelidade = Util.SubstringEx(textoRetorno, 150);
			}

			adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoRetorno);
		}

        /// <summary>
        /// Gera o texto da Venda....
        /// </summary>
        /// <param name="venda"></param>
        /// <returns></returns>
		public static string ObterTextoCupomBlocoDadosClienteVenda(Data.Venda venda)
		{
			// Passes false for both printing flags.
			return ObterTextoCupomBlocoDadosClienteVenda(venda, false, false);
		}

        /// <summary>
        /// Gera o texto da Venda....
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="imprimindoComprovanteTrocaClienteVenda"></param>
        /// <param name="imprimindoValePromocao"></param>
        /// <returns></returns>
		public static string ObterTextoCupomBlocoDadosClienteVenda(Data.Venda venda, bool imprimindoComprovanteTrocaClienteVenda, bool imprimindoValePromocao)
		{
			var textoCupom = string.Empty;
			// Calls the builder with reimpressao false, the two flags as given, and true as the
			// last argument. The text starts empty, so the result contains only this block.
			adicionarTextoCupomBlocoDadosClienteVenda(ref textoCupom, venda, false, imprimindoComprovanteTrocaClienteVenda, imprimindoValePromocao, true);
			return textoCupom;
		}

		/// <summary>
		/// Foi criada para se chegar ao mesmo texto gerado na dll compilada.
		/// </summary>
		/// <param name="cliente"></param>
		/// <param name="motorista"></param>
		/// <param name="placa"></param>
		/// <param name="km"></param>
		/// <param name="marca"></param>
		/// <param name="imprimirCaracterIndicativoFatura"></param>
		/// <param name="horimetro"></param>
		public static string ObterTextoComprovante(Data.Cliente cliente, string motorista, string placa, int km, string marca, bool imprimirCaracterIndicativoFatura, int horimetro)
		{
			// Builds the customer, driver, vehicle and operator lines one line at a time. Each
			// piece is reset to empty before its line is composed.
			var texto = string.Empty;
			var strTemp = string.Empty;

			strTemp = string.Empty;
			// The "ILMO SR: " prefix applies only when TipoPessoa is "F".
			if (cliente.TipoPessoa == "F") strTemp += "ILMO SR: ";
			
			var textoCaracterIndicativoFatura = string.Empty;
			// Puts the invoice indicator, if there is one, before the customer code, separated by
			// "-". An indicator "A" with code 57 gives "(A-57) NAME", and without one the result
			// is "(57) NAME".
			if (imprimirCaracterIndicativoFatura) textoCaracterIndicativoFatura += definirCaracterIndicativoFatura(cliente);
			if (!Util.IsNullOrTrimEmpty(textoCaracterIndicativoFatura)) textoCaracterIndicativoFatura += "-";
			textoCaracterIndicativoFatura += cliente.Codigo.ToString();

			textoCaracterIndicativoFatura = "(" + textoCaracterIndicativoFatura + ") ";
			textoCaracterIndicativoFatura += cliente.Nome;

			strTemp += textoCaracterIndicativoFatura;
			adicionarLinhaTextoComplementarCupom(ref texto, strTemp);

			strTemp = string.Empty;
			// The address line is written only when a main address exists.
			if (cliente.EnderecoPrincipal != null)
			{
				var txtDescricaoEndereco = Pessoa.DefinirDescricaoEndereco(cliente.EnderecoPrincipal, false);
				strTemp += "ENDEREC: " + txtDescricaoEndereco;
				adicionarLinhaTextoComplementarCupom(ref texto, strTemp);
			}

			strTemp = string.Empty;
			// The label depends on TipoPessoa: "F" gives CPF, anything else gives CNPJ.
			if (!Util.IsNullOrTrimEmpty(cliente.NumeroCPFCNPJ))
			{
				strTemp += (cliente.TipoPessoa == "F" ? "CPF: " : "CNPJ: ");
				strTemp += cliente.NumeroCPFCNPJ;
			}

			// The state registration is added only for "J" customers. It is separated by two
			// spaces when a document number is already on the line.
			if (cliente.TipoPessoa == "J" && !Util.IsNullOrTrimEmpty(cliente.NumeroRGIE))
			{
				if (!Util.IsNullOrTrimEmpty(strTemp)) strTemp += "  ";
				strTemp += "IE: " + cliente.NumeroRGIE;
			}
			adicionarLinhaTextoComplementarCupom(ref texto, strTemp);

			// City, UF and payment term print only when this profile value is "s".
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiversosExibirPrazoETelefoneNoCupom) == "s")
			{
				// Cidade, UF e Prazo - todos no mesmo row
				strTemp = string.Empty;
				if (cliente.EnderecoPrincipal != null && cliente.EnderecoPrincipal.Cidade != null && !Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Cidade.Nome))
				{
					strTemp += ("CID: " + Util.SubstringEx(cliente.EnderecoPrincipal.Cidade.Nome, 21));
					// The UF is appended unless it is empty or "EX".
					if (!Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Cidade.UF) && cliente.EnderecoPrincipal.Cidade.UF != "EX")
						strTemp += "-" + cliente.EnderecoPrincipal.Cidade.UF;
				}

				if (cliente.Prazo != null && !Util.IsNullOrTrimEmpty(cliente.Prazo.Descricao))
				{
					if (!Util.IsNullOrTrimEmpty(strTemp)) strTemp += "  ";
					strTemp += cliente.Prazo.Descricao;
				}
				adicionarLinhaTextoComplementarCupom(ref texto, strTemp);
			}

			strTemp = string.Empty;
			if (!Util.IsNullOrTrimEmpty(motorista))
			{
				var strDescritorUsuario = "USUARIO";

				// The label changes from "USUARIO" to "PILOTO" when the airport particularities
				// are enabled.
				if (Util.HabilitarParticularidadesAeroporto) strDescritorUsuario = "PILOTO";

				strTemp += (strDescritorUsuario + ": " + Util.SubstringEx(motorista,20));

				adicionarLinhaTextoComplementarCupom(ref texto, strTemp);
			}

			strTemp = string.Empty;
			if (!Util.IsNullOrTrimEmpty(placa)) strTemp += ("PLACA: " + Util.SubstringEx(placa, 8));

			// Km and hour-meter values print only when they are greater than zero. Each part after
			// the first is separated by a single space.
			if (km > 0)
			{
				if (strTemp.Length > 0) strTemp += " ";
				strTemp += ("KM: " + km.ToString());
			}

			if (horimetro > 0)
			{
				if (strTemp.Length > 0) strTemp += " ";
				strTemp += ("HORIMETRO: " + horimetro.ToString());
			}

			if (!Util.IsNullOrTrimEmpty(marca))
			{
				if (strTemp.Length > 0) strTemp += " ";
				strTemp += ("MARCA: " + Util.SubstringEx(marca, 14));
			}
			adicionarLinhaTextoComplementarCupom(ref texto, strTemp);

			strTemp = string.Empty;

			// The last line shows the operator, shift and terminal from Sistema.UltimoCaixa. This
			// requires an open cash register with a current responsible.
			var strTN = "TN:" + Sistema.UltimoCaixa.Turno.ToString();
			strTN = strTN + " PDV:" + Sistema.NumeroTerminal.ToString();

			var strEsqCupom = "FUNC: ";
			var strEspacoEntreFuncTurnoPDV = " ";
			var numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
			// The name fills whatever width is left, so the shift and terminal end at the right
			// edge. With 48 columns and "TN:2 PDV:3" (10 characters), the name gets 48 − 6 − 10 −
			// 1 = 31 characters, padded with spaces.
			var tamanhoMaximoNome = numeroColunas - strEsqCupom.Length - strTN.Length - strEspacoEntreFuncTurnoPDV.Length;
			strEsqCupom += Util.SubstringEx(Sistema.UltimoCaixa.ResponsavelAtual.Nome, tamanhoMaximoNome).PadRight(tamanhoMaximoNome);

			strTemp = strEsqCupom + strEspacoEntreFuncTurnoPDV + strTN;
			adicionarLinhaTextoComplementarCupom(ref texto, strTemp);

			return texto;
		}

		/// <summary>
		/// This overload forwards with all five flags false.
		/// </summary>
		public static void adicionarTextoCupomBlocoDadosClienteVenda(ref string texto, Data.Venda venda)
		{
			adicionarTextoCupomBlocoDadosClienteVenda(ref texto, venda, false, false, false, false, false);
		}

		#endregion
	}
}
