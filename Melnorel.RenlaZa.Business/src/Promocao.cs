/*
 * Works out which vouchers a sale earns, builds their printed text, prints them and saves voucher
 * records, and also syncs with a remote promotion service over SOAP. TratarImpressaoValesPromocoes
 * first merges the sale's active fuel items into per-fuel litre and value totals. It builds up to
 * four slip texts from the active promotions and only then prints them in a fixed order, stopping
 * at the first printer failure. Printed kinds become bit flags on the sale, so a later reprint
 * skips them. The remote methods share one static SOAP client and a minimum sale value kept in a
 * profile setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business.WebServiceMDAPromocoes;
using System.ServiceModel;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static business class over the Data.Promocao entity; inside it the bare name Promocao means
    /// this class, so the entity is always written as Data.Promocao and the class itself as
    /// Business.Promocao.
    /// </summary>
    public class Promocao
    {
        #region Métodos Públicos

        public static void Salvar(Data.Promocao promocao)
        {
            // With no deletion list only the current items and the promotion are written; nothing
            // is removed from the database.
            Salvar(promocao, null);
        }

        public static void Salvar(Data.Promocao promocao, List<ItemPromocao> itensExcluidos)
        {
            // All commands go into one list and run inside a single transaction in list order:
            // every deletion first, then every current item, and the promotion row last.
            List<ComandoBD> comandos = new List<ComandoBD>();
            // Items removed from promocao.ItensPromocao are deleted only if the caller also passes
            // them here; dropping them from the collection alone leaves them in the database.
            if (itensExcluidos != null)
            {
                // Percorre a lista de itens excluídos e monta, para cada, um comando de exclusão
                foreach (ItemPromocao itemExcluido in itensExcluidos)
                {
                    // Each removed item becomes an ExclusaoDefinitiva command queued ahead of all
                    // the writes.
                    comandos.Add(new ComandoBD()
                    {
                        Objeto = itemExcluido,
                        TipoComando = TipoComandoBD.ExclusaoDefinitiva
                    });
                }
            }
            // Percorre a lista de itens da promoção e monta, para cada, um comando de gravação
            // (escolhido inserção ou alteração a partir do Id)
            foreach (ItemPromocao itemPromocao in promocao.ItensPromocao)
            {
                // Every current item is queued whether or not it changed, so unchanged items are
                // written again as well.
                comandos.Add(new ComandoBD()
                {
                    Objeto = itemPromocao,
                    TipoComando = TipoComandoBD.Gravacao
                });
            }
            // Monta o comando de gravação da promoção, o qual também é escolhido, a partir do Id,
            // entre inserção e alteração propriamente ditas
            comandos.Add(new ComandoBD()
            {
                Objeto = promocao,
                TipoComando = TipoComandoBD.Gravacao
            });
            //Executa os comandos gerados, sendo que caso algum dê algum problema,
            // todas as operações serão desconsideradas
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// With apenasAtivas false every promotion is returned whatever its Ativo flag; the query
        /// runs on the shared Sistema.Sessao.
        /// </summary>
        public static List<Data.Promocao> RecuperarPromocoes(bool apenasAtivas)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Promocao));
            if (apenasAtivas)
                criteria.Add(Restrictions.Eq("Ativo", true));
            // Loaded through the same DAO helper and last argument as RecuperarPromocao, so both
            // methods hand back promotions in the same loaded form.
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Promocao>(Sistema.Sessao, criteria, 4);
        }

        public static Data.Promocao RecuperarPromocao(TiposValePromocao tipoPromocao, bool apenasAtiva)
        {
            // The enum is cast to int because the criteria compare against the mapped numeric
            // property TipoPromocaoNumerico.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Promocao)).Add(Restrictions.Eq("TipoPromocaoNumerico", (int)tipoPromocao));
            if (apenasAtiva)
                criteria.Add(Restrictions.Eq("Ativo", true));
            // Only one row is fetched and no ordering is set, so if several promotions share the
            // type, these criteria do not decide which one comes back.
            criteria.SetMaxResults(1);
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Promocao>(Sistema.Sessao, criteria, 4);
        }

        /// <summary>
        /// Método que verifica se existe alguma promoção ativa.
        /// </summary>
        /// <returns>Retorna TRUE se existe alguma promoção ativa, caso contrário retorna FALSE.</returns>
        public static bool VerificarExistenciaPromocaoAtiva()
        {
            // Any count above zero means at least one promotion has Ativo set.
            int count = DAO.Query<Data.Promocao>(Sistema.Sessao).Where(p => p.Ativo).Count();
            return count > 0;
        }

        /// <summary>
        /// Método responsável por tratar a impressão de vale promoções.
        /// </summary>
        /// <param name="venda">Venda que se deve apurar as promoções.</param>
        /// <param name="impressaoTelaUltimosLancamentos">Indica se a impressão partiu da tela de últimos lancamentos.</param>
        /// <returns>Void.</returns>
        public static void TratarImpressaoValesPromocoes(Data.Venda venda, bool impressaoTelaUltimosLancamentos)
        {
            #region Inicialização das Variáveis

            //Verifica se existe a impressora conectada. Se não existir, retorna sem fazer nada.
            //Se executando aplicativo de POS WiFi não tem impressora, então não precisa fazer essa verificação
            if (!Sistema.ExisteImpressoraConectada && !CacheDados.ExecutandoAplicativoPOSWiFi)
                return;

            #endregion

            //Verifica se tem cliente com preço diferenciado sem um cliente real
            if (venda.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id > 0
                && (venda.Cliente == null || venda.Cliente.Id <= 0))
            {
                // A sale with only a special-price client and no registered client never earns
                // vouchers. The reason is reported only on a reprint from the recent-transactions
                // screen: as a dialog on the desktop, or as a log line in POS WiFi mode.
                if (impressaoTelaUltimosLancamentos)
                    //Se executando aplicativo de POS WiFi não pode chamar WinForms e nem 'janela modal',
                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não gerou nenhum vale, pois é uma venda para cliente preferencial", TiposMensagem.Informacao);
                    else
                        CacheDados.gravaLogSmartPos("Essa venda não gerou nenhum vale, pois é uma venda para cliente preferencial.");
            }
            else
            {
                //Pega as promoções da venda e se for uma venda cancelada ou gerada automaticamente retorna
                if (venda.TipoVenda != TiposVenda.ECF
                    && venda.TipoVenda != TiposVenda.Manual         
                    && !CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    // On the desktop only ECF and Manual sales reach the voucher calculation, and
                    // other sale types are explained only on a screen reprint. In POS WiFi mode
                    // this filter is skipped, so every sale type is calculated.
                    if (impressaoTelaUltimosLancamentos)
                    {
                        //Colocar mensagem informativa de retorno de impressão
                        string mensagemAdicional = "gerado automaticamente";
                        // The wording depends on the sale type; any other automatic type keeps the
                        // generic text.
                        if (venda.TipoVenda == TiposVenda.BaixaAutomaticaPendenciaAbastecimento
                            || venda.TipoVenda == TiposVenda.BaixaManualPendenciaAbastecimento)
                            mensagemAdicional = "gerado pela baixa automática de abastecimentos pendentes";
                        else if (venda.TipoVenda == TiposVenda.RemanescenteEncerranteComputado
                            || venda.TipoVenda == TiposVenda.RemanescenteEncerranteSemImpacto)
                            mensagemAdicional = "referente a saldo remanescente do encerrante";
                        //Se executando aplicativo de POS WiFi não pode chamar WinForms e nem 'janela modal',
                        if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não gerou nenhum vale, pois é um cupom " + mensagemAdicional, TiposMensagem.Informacao);
                        else
                            CacheDados.gravaLogSmartPos("Essa venda não gerou nenhum vale, pois é um cupom.");
                    }
                }
                else
                {
                    #region Inicializações Constantes

                    //Monta dicionário com a quantidade vendida de cada combustível e valor de cada combustível
                    Dictionary<int, double> dictQuantVendidaPorCombustivel = obterQuantidadeVendidaPorCombustivel(venda);
                    //Se não houver vendido nem um combustível, retorna sem fazer nada.
                    if (dictQuantVendidaPorCombustivel.IsNullOrEmpty())
                        return;
                    // Built only after the quantity map is known to be non-empty. Both maps use
                    // the same item filter and therefore the same keys, so the value lookup in the
                    // discount block always finds the fuel id.
                    Dictionary<int, double> dictValorVendidoPorCombustivel = obterValorVendidoPorCombustivel(venda);

                    //Pega a lista de promoções ativas
                    List<Data.Promocao> promocoes = Business.Promocao.RecuperarPromocoes(true);
                    //Monta a lista com as promoções ativas
                    //Se não tiver nenhuma promoção ativa, retorna sem fazer nada.
                    if (promocoes.IsNullOrEmpty())
                        return;

                    //Pega o número de colunas a ser considerada (documento não fiscal ou iinterno (PDF/Tela))
                    int numColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao(Sistema.ImprimirValeEmImpressoraNaoFiscal);

                    #endregion



                    #region Inicialização de Variáveis Locais

                    //Controla se todas as impressões foram executadas
                    bool valePontosImpresso = false;
                    // These flags mean a slip text was built, not yet printed; the print stage
                    // reads them to decide which slips to send.
                    bool valeBrindeImpresso = false;
                    bool valeFidelidadeImpresso = false;
                    bool valeCreditoClienteImpresso = false;
                    // Copied from the discount promotion. While false, a points text is merged
                    // into the discount slip and printed only through it.
                    bool brindeEmitirViasDistintas = false;

                    //Cria a string a ser impressa a cada um dos vales
                    string textoImpressaoValePontos = string.Empty;
                    // Stay empty for any kind that earns nothing, and the print stage never sends
                    // an empty kind because its flag stays false.
                    string textoImpressaoValeBrinde = string.Empty;
                    string textoImpressaoValeFidelidade = string.Empty;
                    string textoImpressaoValeCreditoCliente = string.Empty;

                    //Cria as variáveis auxiliares
                    string valePontos = string.Empty;
                    // Formatted amounts; valePontos is reused when the points line is merged into
                    // the discount slip.
                    string valeBrinde = string.Empty;
                    string valeFidelidade = string.Empty;
                    string valeCreditoCliente = string.Empty;

                    //Monta os títulos iniciais dos vales
                    string tituloValePontos = "Festival de Prêmios";
                    // Default titles used in the not-allowed messages when no matching promotion
                    // supplies its own title.
                    string tituloValeBrinde = "Vale Brinde";
                    string tituloValeLavagem = "Vale Lavagem";

                    //Variável que guradará a promoção de pontos da venda em curso
                    Data.Promocao promocaoPontosVendaAtual = null;

                    #endregion

                    #region Bloco Comum de Processamentos

                    //Mostra messando de status de processamento
                    //Bloco comum
                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando promoções");
                    else
                        CacheDados.gravaLogSmartPos("Verificando promoções");


                    //Apura se o cliente permite imprimir vale promoção e vale brinde
                    bool podeImprimirValesPromocoesBrinde = true;
                    //Apura se o cliente permite imprimir vale ID consumidor e vale fidelidade
                    bool podeImprimirValesIdConsumidorFidelidade = true;

                    //O padrão de obtenção de cliente mostrado abaixo que usa o campo codigo é realmente o
                    //certo a ser usado. Deve ser usado para todos os clientes para se preservar os parâmetros de pessoa,
                    //pois se simplesmente provermos o ID os parâmetros de pessoa não serão carregadados.
                    if (venda.Cliente != null && venda.Cliente.Id > 0)
                    {
                        // Only the exact value n turns printing off, so any other value, including
                        // an empty one, keeps points and discount vouchers enabled.
                        string imprimirValesPromocoesBrinde = venda.Cliente.LerParametro((int)ParametrosPessoa.ImprimirValesPromocoesEBrindes).ToString();
                        if (imprimirValesPromocoesBrinde == "n")
                            podeImprimirValesPromocoesBrinde = false;
                        //Verifica se nas informações do cliente temos os parâmetros associados, como a leitura do codigo não
                        //traz os parâmetros temos que recuperar manualmente.
                        if (Util.IsNullOrEmpty(venda.Cliente.Parametros) && CacheDados.ExecutandoAplicativoPOSWiFi)
                        {
                            // In POS WiFi mode the client can arrive without parameters, so it is
                            // reloaded by Id and replaces venda.Cliente before the wash parameter
                            // is read.
                            var clienteCompleto = Sistema.Sessao.QueryOver<Data.Cliente>().Where(c => c.Id == venda.Cliente.Id).Take(1).SingleOrDefault();
                            venda.Cliente = clienteCompleto;
                        }                        
                        // This second parameter governs both wash vouchers, independently of the
                        // one read above.
                        string imprimirValesIdConsumidorFidelidade = venda.Cliente.LerParametro((int)ParametrosPessoa.ImprimirValesIdConsumidorFidelidade).ToString();
                        if (imprimirValesIdConsumidorFidelidade == "n")
                            podeImprimirValesIdConsumidorFidelidade = false;
                    }

                    //Lista que guardará os vales impressos, como a venda pode ser cancelada antes de terminar de emitir todos os vales,
                    //a atualização da venda com o número do vale impresso é realizada mais para o final do processo.
                    List<ValeGerado> listaValesGerados = new List<ValeGerado>();

                    #endregion

                    #region Geração da String do Vale Pontos

                    //Aciona método para tratar impressão do vale pontos (verifica se pode imprimir, mas não imprime, apenas guarda a string a ser impressa)
                    //Bloco 1 - Vale Pontos.
                    //Primeiro verifica se é apenas para imprimir na tela os valores,
                    //ou se vai imprimir de verdade o cupom(se for de verdade, tem que verificar se o cliente dá direito de impressão).
                    bool aptoProcessamento1 = true;
                    // Calculation is blocked only for a real print. A screen reprint still
                    // calculates, so a refused voucher can be reported by name later.
                    if (!impressaoTelaUltimosLancamentos && !podeImprimirValesPromocoesBrinde)
                        aptoProcessamento1 = false;
                    if (aptoProcessamento1)
                    {
                        // Takes the first promotion of type Vale from the list. The list came from
                        // RecuperarPromocoes(true), so its Ativo flag is already set.
                        promocaoPontosVendaAtual = promocoes.FirstOrDefault(p => p.TipoPromocao == TiposValePromocao.Vale);
                        // Both totals stay zero when no promotion, client rule or tier applies,
                        // which turns the text-building step below into a no-op.
                        double valorTotalPontosGerados = 0;
                        double qtdTotalCombustivelVendidoComPontos = 0;
                        //Se encontrou a promoção de vale pontos que é a que atende a venda em aplicação
                        if (promocaoPontosVendaAtual != null && promocaoPontosVendaAtual.Id > 0
                            && promocaoPontosVendaAtual.Ativo && promocaoPontosVendaAtual.ItensPromocao != null
                            && promocaoPontosVendaAtual.ItensPromocao.Count > 0 && venda != null && venda.Itens != null && venda.Itens.Count > 0
                            && (!(venda.Cliente == null || venda.Cliente.Id <= 0) || !promocaoPontosVendaAtual.ApenasClientesCadastrados))
                        {
                            //Atribui o título informado na promoção.
                            tituloValePontos = promocaoPontosVendaAtual.TituloValeImpresso;

                            //Percorre os pares (ID Combustível vs Quantidade Vendida) que compõem a venda
                            foreach (KeyValuePair<int, double> par in dictQuantVendidaPorCombustivel)
                            {
                                // Each pair is one fuel id with its merged active quantity, so
                                // tiers are chosen on the fuel's total for the sale, not per pump
                                // item.
                                int idCombust = par.Key;
                                // A tier matches when QtdReferencia ≤ quantity ≤ QtdMaxima, both
                                // ends inclusive, and among matches the largest FatorCalculo wins.
                                // Example: tiers 0–50 at factor 1 and 20–100 at factor 2 with 30
                                // litres sold both match; factor 2 is taken, giving 30 × 2 = 60
                                // points. A tier whose QtdMaxima is zero can never match a
                                // positive quantity.
                                double qtdVendidaCombust = par.Value;

                                //Pega o item promocao ao qual o combustível se aplica(isso depende da quantidade total vendida).
                                //Pega o último se tiver mais de um item que englobe a quantidade vendida, assim cada cliente pode ter um
                                //item com o máximo maior que os outros, mas partindo do mínimo de outro item comum a todos os clientes,
                                //tendo-se 2 precços para essa promoção.

                                ItemPromocao itemPromocao = promocaoPontosVendaAtual.ItensPromocao
                                        .Where(i => i.Combustivel != null
                                            && i.Combustivel.Id == idCombust
                                            && qtdVendidaCombust >= i.QtdReferencia
                                            && qtdVendidaCombust <= i.QtdMaxima)
                                            .OrderBy(i => i.FatorCalculo).LastOrDefault();
                                //Se não encontrou um item associado ao combustível vendido, pula pra o próximo
                                if (itemPromocao == null)
                                    continue;

                                //Soma no total vendido que se contabilizará para impressão
                                qtdTotalCombustivelVendidoComPontos = Math.Round(qtdTotalCombustivelVendidoComPontos + qtdVendidaCombust, 3);

                                //Calcula os pontos gerados pelo combistível e soma ao total
                                double pontos = qtdVendidaCombust * itemPromocao.FatorCalculo;
                                // Points are summed unrounded across fuels and rounded once, after
                                // the format's decimal places are known. Only fuels that matched a
                                // tier add to the printed litre total above.
                                valorTotalPontosGerados += pontos;
                            }
                        }
                        //Caso tenha pelo menos um ponto gerado, monta o texto da string para impressão do Vale Pontos
                        if (valorTotalPontosGerados > 0)
                        {
                            //Monta o formato do vale
                            string formatoValePontos = promocaoPontosVendaAtual.FormatoImpressaoPontos.Replace("9", "#").Replace(",", "<,>").Replace(".", ",").Replace("<,>", ".");
                            //Calcula a quantidade de casas decimais que se tem no formato e arredonda os pontos conforme quantidade de casas decimais
                            int qtdCasasDecimais = 0;
                            // The converted format has its separators swapped, so a configured
                            // 999.999,99 has become ###,###.##. Splitting on '.' gives ###,### and
                            // ##, which means two decimal places; a format without '.' gives zero
                            // places and whole points.
                            string[] strs = formatoValePontos.Split('.');
                            if (strs.Length > 1)
                                qtdCasasDecimais = strs[1].Length;
                            // Example: 60.347 with two places becomes 60.35. The number stored on
                            // the voucher record is parsed back from the formatted text, not taken
                            // from this variable.
                            valorTotalPontosGerados = Math.Round(valorTotalPontosGerados, qtdCasasDecimais);
                            //Monta a string a ser impressa de acordo com o formato
                            try
                            {
                                // Custom format with grouping; in a culture with comma decimals,
                                // 1234.5 formats as 1.234,5.
                                valePontos = valorTotalPontosGerados.ToString(formatoValePontos);
                            }
                            catch
                            {
                                // If formatting throws, the culture's default text for the number
                                // is used instead.
                                valePontos = valorTotalPontosGerados.ToString();
                            }
                            // Leading # digits drop a zero integer part, so 0.5 formats as ,5 in a
                            // comma culture; the prefix turns it into 0,5.
                            if (valePontos.StartsWith(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator))
                                valePontos = "0" + valePontos;
                            //Somente se efetivamente resultou em um valor visível (pode ser 0), é que prossegue
                            if (Util.ToDouble(valePontos) > 0)
                            {
                                //Monta o texto completo do cupom de pontuação e posiciona a string a ser impressa
                                //na propriedade interna para efetiva impressão
                                string textoNovo = Venda.ObterTextoCupomBlocoDadosClienteVenda(venda, false, true);
                                // Validity counts DiasValidade days from the cash register's
                                // movement date, not from the sale's clock time; 30 days gives a
                                // slip valid until 30 days after that movement date.
                                DateTime dataValidade = venda.Caixa.DataMovimento.AddDays(promocaoPontosVendaAtual.DiasValidade);

                                // Slip layout: fiscal disclaimer, bold centred title, client and
                                // sale block, document line with validity, points line, promotion
                                // message, and optionally the litre total.
                                StringBuilder sbImpressaoValePontos = new StringBuilder();
                                sbImpressaoValePontos.AppendLine("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.");
                                sbImpressaoValePontos.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(promocaoPontosVendaAtual.TituloValeImpresso, numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                sbImpressaoValePontos.AppendLine();
                                sbImpressaoValePontos.AppendLine(textoNovo);
                                // ECF sales show printer number and COO zero-padded to 3 and 6
                                // digits, so ECF 2 and COO 451 print as ECF: 002 COO: 000451;
                                // other documents show their type name and number.
                                if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF)
                                    sbImpressaoValePontos.AppendLine(string.Format("ECF: {0:000} COO: {1:000000} VALIDADE: {2:dd/MM/yyyy}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, dataValidade));
                                else
                                    sbImpressaoValePontos.AppendLine(string.Format("{0}: {1} VALIDADE: {2:dd/MM/yyyy}", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal, dataValidade));
                                sbImpressaoValePontos.AppendLine();
                                //Sobstituem o < n > por < N > para agir somente aqui na descrição da pontuação.
                                promocaoPontosVendaAtual.DescricaoPontuacao = promocaoPontosVendaAtual.DescricaoPontuacao.Replace("<n>", "<N>");
                                // The placeholder in either case is replaced by the formatted
                                // points. The uppercase rewrite just above is written into
                                // DescricaoPontuacao on the loaded promotion object itself.
                                sbImpressaoValePontos.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(promocaoPontosVendaAtual.DescricaoPontuacao.Replace("<N>", valePontos), numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                sbImpressaoValePontos.AppendLine();
                                // Promotion tags are converted to the target printer's tags,
                                // passing whether vouchers go to the non-fiscal printer.
                                sbImpressaoValePontos.AppendLine(ComunicacaoECF.ConverterTextoDeTagsCFWinParaTagsECF(promocaoPontosVendaAtual.MensagemImpressao1, Sistema.ImprimirValeEmImpressoraNaoFiscal));
                                if (promocaoPontosVendaAtual.ImprimirQtdTotalCombustivelCupomFiscal)
                                {
                                    sbImpressaoValePontos.AppendLine();
                                    // Litres use three decimals over the full width, so 35.5
                                    // prints as ABASTECIMENTO DE 35,500 LT/M3 in a comma culture.
                                    sbImpressaoValePontos.AppendLine(Util.CentralizarTexto(String.Format("ABASTECIMENTO DE {0:0.000} LT/M3", qtdTotalCombustivelVendidoComPontos), numColunasImpressao));
                                }
                                // Only the text is kept here; printing waits until every kind is
                                // built, so the user is asked once for all of them.
                                valePontosImpresso = true;
                                textoImpressaoValePontos = sbImpressaoValePontos.ToString();
                                //Registra o vale pontos gerado
                                listaValesGerados.Add(criarValeGerado(venda, TiposValePromocaoImpressos.ValePontos, qtdTotalCombustivelVendidoComPontos, Util.ToDouble(valePontos)));
                            }
                        }
                    }
                    #endregion

                    #region Geração da String do Vale Brinde

                    //Aciona método para tratar impressão do vale brinde
                    //Bloco 2 - Vale Brinde.
                    //Primeiro verifica se é apenas para imprimir na tela os valores,
                    //ou se vai imprimir de verdade o cupom(se for de verdade, tem que verificar se o cliente dá direito de impressão).
                    bool aptoProcessamento2 = true;
                    // Same gate as the points block, driven by the same client parameter.
                    if (!impressaoTelaUltimosLancamentos && !podeImprimirValesPromocoesBrinde)
                        aptoProcessamento2 = false;
                    if (aptoProcessamento2)
                    {
                        // The discount promotion is the first one of type
                        // DescontoPorLitrosVendidos.
                        Data.Promocao promocaoBrindeVendaAtual = promocoes.FirstOrDefault(p => p.TipoPromocao == TiposValePromocao.DescontoPorLitrosVendidos);
                        double qtdTotalCombustivelVendidoComDesconto = 0;
                        double valorTotalDescontoGerado = 0;
                        //Se encontrou a promoção de vale brinde que é a que atende a venda em aplicação
                        if (promocaoBrindeVendaAtual != null && promocaoBrindeVendaAtual.Id > 0
                            && promocaoBrindeVendaAtual.Ativo && promocaoBrindeVendaAtual.ItensPromocao != null
                            && promocaoBrindeVendaAtual.ItensPromocao.Count > 0 && venda != null && venda.Itens != null && venda.Itens.Count > 0
                            && (!(venda.Cliente == null || venda.Cliente.Id <= 0) || !promocaoBrindeVendaAtual.ApenasClientesCadastrados))
                        {
                            //Atribui o título informado na promoção.
                            tituloValeBrinde = promocaoBrindeVendaAtual.TituloValeImpresso;
                            // Captured as soon as the promotion applies, even if no discount
                            // results, because the print stage reads it to decide whether points
                            // print alone.
                            brindeEmitirViasDistintas = promocaoBrindeVendaAtual.EmitirViasDistintas;

                            //Percorre os pares (ID Combustível vs Quantidade Vendida) que compõem a venda
                            foreach (KeyValuePair<int, double> par in dictQuantVendidaPorCombustivel)
                            {
                                int idCombust = par.Key;
                                // Unlike points, a tier here needs at least one non-zero field,
                                // and a QtdMaxima of zero or less means no upper bound; the
                                // largest FatorCalculo still wins. Example: a tier from 0 to 50 at
                                // factor 3 and one from 50 with no maximum at factor 5. Sixty
                                // litres match only the second tier; exactly 50 litres match both,
                                // and factor 5 is used.
                                double qtdVendidaCombust = par.Value;

                                //Pega o item promocao ao qual o combustível se aplica
                                ItemPromocao itemPromocao = promocaoBrindeVendaAtual.ItensPromocao
                                    .Where(i => i.Combustivel != null && i.Combustivel.Id == idCombust &&
                                        (i.QtdReferencia > 0 || i.QtdMaxima > 0 || i.FatorCalculo > 0) &&
                                        (qtdVendidaCombust >= i.QtdReferencia &&
                                            (qtdVendidaCombust <= i.QtdMaxima || i.QtdMaxima <= 0))).OrderBy(i => i.FatorCalculo).LastOrDefault();
                                //Se não encontrou um item associado ao combustível vendido, pula pra o próximo
                                if (itemPromocao == null)
                                    continue;
                                // Percentage priority: the client's own parameter first, then the
                                // tier factor, then the promotion-wide PercentualCalculo. A fuel
                                // with all three at zero or less is skipped and adds nothing to
                                // the litre total.
                                double fatorUtilizado = 0;
                                //Verifica se o cliente participa da promoção baseada no parâmetro do cliente.
                                if (venda.Cliente != null && venda.Cliente.Id > 0)
                                    fatorUtilizado = Util.ToDouble(venda.Cliente.LerParametro((int)ParametrosPessoa.DescBrindePercItemPromocaoLitro));
                                //Se não entrou no IF anterior pelo fato de não existir cliente, ou o cliente ser null, ou o cliente ter id inválido, entra aqui sem o IF.
                                //Se entrou no IF anterior procura saber se tem um desconto configurado.
                                if (fatorUtilizado <= 0)
                                {
                                    // Example: client parameter 0, tier factor 0 and promotion
                                    // percentage 2 give 2 percent; a client parameter of 4 would
                                    // override both.
                                    fatorUtilizado = itemPromocao.FatorCalculo;
                                    //Se não tem nenhum desconto configurado no cliente e/ou no item da tabela ou se resultou em zero(então era para o item da tabela desconsiderar) esse não tem desconto.
                                    if (fatorUtilizado <= 0)
                                        //Da a primeira preferência ao percentual da promoção, antes dos percentuais dos itens que podem ser definidos por combustível, e prioridade máxima para configuração superior que pode ser informada do cliente, por isso resumidamente retorna 0(desconto não configurado), -1(promoção) ou o percentual do cliente.
                                        fatorUtilizado = promocaoBrindeVendaAtual.PercentualCalculo;
                                    //Se o percentual da promoção é zero então desconsidera o combustível vendido para a promoção.
                                    if (fatorUtilizado <= 0)
                                        continue;
                                }
                                //Fim do bloco que da prioridade para descontos.
                                //Soma no total vendido que se contabilizará para impressão
                                qtdTotalCombustivelVendidoComDesconto = Math.Round(qtdTotalCombustivelVendidoComDesconto + qtdVendidaCombust, 3);

                                // The base is litres, or the fuel's sold value when
                                // TipoBaseCalculo is ValorCombustivelVendido. Example: 40 litres
                                // worth 240.00 at 5 percent give 2.00 on a litre base and 12.00 on
                                // a value base.
                                double qtdeVendidaAtual = qtdVendidaCombust;
                                //Se está configurado para o vale brinde não pontuar este combustível e sim seu valor entra no if abaixo.
                                if (promocaoBrindeVendaAtual.TipoBaseCalculo == TiposBaseCalculoValePromocao.ValorCombustivelVendido)
                                    qtdeVendidaAtual = dictValorVendidoPorCombustivel[idCombust];
                                //Calcula os percentuais gerados que pode ser refente ao cliente (parâmetro), ou perfeito por combustível ou da promoção.
                                double fatorDesconto = qtdeVendidaAtual * (fatorUtilizado / 100);
                                //Havendo mais um combustível somará descontos para que no final tenha o total.
                                valorTotalDescontoGerado += fatorDesconto;

                            }
                        }
                        // The total goes through the same formatting steps as points, using the
                        // discount promotion's own FormatoImpressaoPontos.
                        if (valorTotalDescontoGerado > 0)
                        {
                            // In the configured format, 9 marks a digit, and the separators are
                            // swapped: '.' becomes the grouping ',' and ',' becomes the decimal
                            // '.'. The <,> marker keeps the two swaps from overwriting each other.
                            string formatoValeBrinde = promocaoBrindeVendaAtual.FormatoImpressaoPontos.Replace("9", "#").Replace(",", "<,>").Replace(".", ",").Replace("<,>", ".");
                            int qtdCasasDecimais = 0;
                            string[] strs = formatoValeBrinde.Split('.');
                            if (strs.Length > 1)
                                qtdCasasDecimais = strs[1].Length;
                            valorTotalDescontoGerado = Math.Round(valorTotalDescontoGerado, qtdCasasDecimais);
                            try
                            {
                                valeBrinde = valorTotalDescontoGerado.ToString(formatoValeBrinde);
                            }
                            catch
                            {
                                valeBrinde = valorTotalDescontoGerado.ToString();
                            }
                            // Restores a dropped leading zero, as in the points block.
                            if (valeBrinde.StartsWith(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator))
                                valeBrinde = "0" + valeBrinde;
                            if (Util.ToDouble(valeBrinde) > 0)
                            {
                                string textoNovo = Venda.ObterTextoCupomBlocoDadosClienteVenda(venda, false, true);
                                // Validity counts from the cash register's movement date, using
                                // this promotion's own DiasValidade.
                                DateTime dataValidade = venda.Caixa.DataMovimento.AddDays(promocaoBrindeVendaAtual.DiasValidade);

                                StringBuilder sbImpressaoValeBrinde = new StringBuilder();
                                sbImpressaoValeBrinde.AppendLine("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.");
                                sbImpressaoValeBrinde.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(promocaoBrindeVendaAtual.TituloValeImpresso, numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                sbImpressaoValeBrinde.AppendLine();
                                sbImpressaoValeBrinde.AppendLine(textoNovo);
                                if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF)
                                    sbImpressaoValeBrinde.AppendLine(string.Format("ECF: {0:000} COO: {1:000000} VALIDADE: {2:dd/MM/yyyy}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, dataValidade));
                                else
                                    sbImpressaoValeBrinde.AppendLine(string.Format("{0}: {1} VALIDADE: {2:dd/MM/yyyy}", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal, dataValidade));
                                sbImpressaoValeBrinde.AppendLine();
                                // The placeholder is normalized on the loaded discount promotion
                                // before the formatted discount is substituted.
                                promocaoBrindeVendaAtual.DescricaoPontuacao = promocaoBrindeVendaAtual.DescricaoPontuacao.Replace("<n>", "<N>");
                                sbImpressaoValeBrinde.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(promocaoBrindeVendaAtual.DescricaoPontuacao.Replace("<N>", valeBrinde), numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                // When a points text exists and the discount does not use separate
                                // slips, the points line is appended here. The print stage then
                                // sends points only through this slip and flags both kinds
                                // together.
                                if (valePontosImpresso && promocaoPontosVendaAtual != null && !promocaoBrindeVendaAtual.EmitirViasDistintas)
                                {
                                    sbImpressaoValeBrinde.AppendLine();
                                    promocaoPontosVendaAtual.DescricaoPontuacao = promocaoPontosVendaAtual.DescricaoPontuacao.Replace("<n>", "<N>");
                                    sbImpressaoValeBrinde.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(promocaoPontosVendaAtual.DescricaoPontuacao.Replace("<N>", valePontos), numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                }
                                sbImpressaoValeBrinde.AppendLine();
                                // Here the tag conversion is called without the non-fiscal printer
                                // flag.
                                sbImpressaoValeBrinde.AppendLine(ComunicacaoECF.ConverterTextoDeTagsCFWinParaTagsECF(promocaoBrindeVendaAtual.MensagemImpressao1));
                                if (promocaoBrindeVendaAtual.ImprimirQtdTotalCombustivelCupomFiscal)
                                {
                                    sbImpressaoValeBrinde.AppendLine();
                                    sbImpressaoValeBrinde.AppendLine(Util.CentralizarTexto(String.Format("ABASTECIMENTO DE {0:0.000} LT/M3", qtdTotalCombustivelVendidoComDesconto), numColunasImpressao));
                                }
                                // Recorded with the rounded discount amount, which criarValeGerado
                                // stores as the voucher value.
                                valeBrindeImpresso = true;
                                textoImpressaoValeBrinde = sbImpressaoValeBrinde.ToString();

                                //Registra o vale brinde gerado
                                listaValesGerados.Add(criarValeGerado(venda, TiposValePromocaoImpressos.ValeBrinde, qtdTotalCombustivelVendidoComDesconto, Util.ToDouble(valeBrinde)));
                            }
                        }
                    }

                    #endregion

                    #region Geração da String do Vale Lavagem

                    //Aciona método para tratar impressão do vale lavagem
                    //Bloco 3 - Vale Lavagem.
                    bool aptoProcessamento3 = true;
                    // The wash block is gated by the second client parameter, not by the one used
                    // for points and discount.
                    if (!impressaoTelaUltimosLancamentos && !podeImprimirValesIdConsumidorFidelidade)
                        aptoProcessamento3 = false;
                    if (aptoProcessamento3)
                    {
                        // First promotion of type ValeLavagem; one promotion yields both the
                        // light-vehicle and the heavy-vehicle slip.
                        Data.Promocao promocaoLavagemVendaAtual = promocoes.FirstOrDefault(p => p.TipoPromocao == TiposValePromocao.ValeLavagem);
                        // Unlike the other blocks, items are not required here; without items
                        // every fuel counts with no per-fuel minimum.
                        if (promocaoLavagemVendaAtual != null && promocaoLavagemVendaAtual.Id > 0
                            && promocaoLavagemVendaAtual.Ativo && venda != null && venda.Itens != null && venda.Itens.Count > 0
                            && (!(venda.Cliente == null || venda.Cliente.Id <= 0) || !promocaoLavagemVendaAtual.ApenasClientesCadastrados))
                        {
                            //Atribui o título informado na promoção.
                            tituloValeLavagem = promocaoLavagemVendaAtual.TituloValeImpresso;

                            // Gasoline, GNV and ethanol litres add to the light total and every
                            // other fuel to the heavy total, each rounded to three decimals at
                            // every step.
                            double qtdGasolina = 0;
                            double qtdDiesel = 0;
                            foreach (KeyValuePair<int, double> par in dictQuantVendidaPorCombustivel)
                            {
                                int idCombust = par.Key;
                                double qtdVendidaCombust = par.Value;

                                double qtdMinimaItemPromocao = 0;
                                // Only the first item for the fuel is used, and only its
                                // QtdReferencia as a minimum; its maximum and factor play no part
                                // in the wash voucher.
                                if (!promocaoLavagemVendaAtual.ItensPromocao.IsNullOrEmpty())
                                {
                                    ItemPromocao itemPromocao = promocaoLavagemVendaAtual.ItensPromocao
                                        .FirstOrDefault(i => i.Combustivel != null && i.Combustivel.Id == idCombust);

                                    //Se encontrou um item associado ao combustível vendido, usa sua quantidade de referência como mínima
                                    if (itemPromocao != null)
                                        qtdMinimaItemPromocao = itemPromocao.QtdReferencia;
                                }
                                //Caso tenha uma quantidade mínima computada apenas quando há uma quantidade mínima em determinado combustível
                                //e a quantidade vendida deste combustível seja abaixo do estabelecido, ignora este combustível
                                if (qtdMinimaItemPromocao > 0)
                                {
                                    // Example: a minimum of 20 with 15 litres sold means that fuel
                                    // adds nothing to either total.
                                    if (qtdVendidaCombust < qtdMinimaItemPromocao)
                                        continue;
                                }

                                // The fuel type is resolved from the sale's items for this fuel
                                // id; any value outside the three light types counts as heavy.
                                int idTipoCombustivel = Combustivel.ObterIdTipoCombustivelAPartirItensVendidos(venda.Itens, idCombust);
                                if (idTipoCombustivel == (int)CodigosTipoDerivadoCombustivel.Gasolina
                                    || idTipoCombustivel == (int)CodigosTipoDerivadoCombustivel.GNV
                                    || idTipoCombustivel == (int)CodigosTipoDerivadoCombustivel.Etanol)
                                    qtdGasolina = Math.Round(qtdGasolina + qtdVendidaCombust, 3);
                                else
                                    qtdDiesel = Math.Round(qtdDiesel + qtdVendidaCombust, 3);
                            }
                            //Se somou mais que zero litros de gasolina e se a quantidade acumulada somada é maior ou igual a mínima prevista na promoção
                            if (qtdGasolina > 0 && qtdGasolina >= promocaoLavagemVendaAtual.QtdMinimaAbastecimentoVeiculosLeves)
                            {
                                //Monta o formato do QtdCombustivel
                                string formatoQtdCombustivel = promocaoLavagemVendaAtual.FormatoImpressaoPontos.Replace("9", "#").Replace(",", "<,>").Replace(".", ",").Replace("<,>", ".");
                                //Calcula a quantidade de casas decimais que se tem no formato e arredonda os pontos conforme quantidade de casas decimais
                                int qtdCasasDecimais = 0;
                                // The light slip needs a positive total of at least
                                // QtdMinimaAbastecimentoVeiculosLeves litres, so a minimum of zero
                                // lets any positive amount qualify. The printed amount is the
                                // litre total, formatted with the promotion's format.
                                string[] strs = formatoQtdCombustivel.Split('.');
                                if (strs.Length > 1)
                                    qtdCasasDecimais = strs[1].Length;
                                // Rounding rewrites qtdGasolina itself, so the litres recorded on
                                // the voucher are the rounded figure.
                                qtdGasolina = Math.Round(qtdGasolina, qtdCasasDecimais);
                                //Monta a string a ser impressa de acordo com o formato
                                try
                                {
                                    valeFidelidade = qtdGasolina.ToString(formatoQtdCombustivel);
                                }
                                catch
                                {
                                    valeFidelidade = qtdGasolina.ToString();
                                }
                                if (valeFidelidade.StartsWith(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator))
                                    valeFidelidade = "0" + valeFidelidade;
                                // A total that rounds to zero under the format, such as 0.4 litres
                                // with no decimals, produces no slip.
                                if (Util.ToDouble(valeFidelidade) > 0)
                                {
                                    //Monta o texto completo do cupom de pontuação e posiciona a string a ser impressa
                                    //na propriedade interna para efetiva impressão
                                    string textoNovo = Venda.ObterTextoCupomBlocoDadosClienteVenda(venda, false, true);
                                    DateTime dataValidade = venda.Caixa.DataMovimento.AddDays(promocaoLavagemVendaAtual.DiasValidade);

                                    StringBuilder sbImpressaoValeFidelidade = new StringBuilder();
                                    sbImpressaoValeFidelidade.AppendLine("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.");
                                    sbImpressaoValeFidelidade.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(promocaoLavagemVendaAtual.TituloValeImpresso, numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                    sbImpressaoValeFidelidade.AppendLine();
                                    sbImpressaoValeFidelidade.AppendLine(textoNovo);
                                    if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF)
                                        sbImpressaoValeFidelidade.AppendLine(string.Format("ECF: {0:000} COO: {1:000000} VALIDADE: {2:dd/MM/yyyy}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, dataValidade));
                                    else
                                        sbImpressaoValeFidelidade.AppendLine(string.Format("{0}: {1} VALIDADE: {2:dd/MM/yyyy}", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal, dataValidade));
                                    sbImpressaoValeFidelidade.AppendLine();
                                    // A local copy is edited here, so the promotion object keeps
                                    // its original description text.
                                    string descricaoPontuacao = promocaoLavagemVendaAtual.DescricaoPontuacao;
                                    descricaoPontuacao = descricaoPontuacao.Replace("<n>", "<N>");
                                    descricaoPontuacao = descricaoPontuacao.Replace("<N>", valeFidelidade);
                                    // Line breaks are normalized to \n first, so a multi-line
                                    // description is split and each line is centred and bolded on
                                    // its own.
                                    descricaoPontuacao = descricaoPontuacao.Replace("\r\n", "\n");
                                    descricaoPontuacao = descricaoPontuacao.Replace("\r", "\n");
                                    string[] linhas = descricaoPontuacao.Split('\n');
                                    foreach (string linha in linhas)
                                        sbImpressaoValeFidelidade.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(linha, numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                    sbImpressaoValeFidelidade.AppendLine();
                                    // The light slip uses MensagemImpressao1; the heavy slip uses
                                    // MensagemImpressao2.
                                    sbImpressaoValeFidelidade.AppendLine(ComunicacaoECF.ConverterTextoDeTagsCFWinParaTagsECF(promocaoLavagemVendaAtual.MensagemImpressao1));
                                    sbImpressaoValeFidelidade.AppendLine();

                                    valeFidelidadeImpresso = true;
                                    // Recorded as ValeFidelidade with the rounded light litres and
                                    // zero points.
                                    textoImpressaoValeFidelidade = sbImpressaoValeFidelidade.ToString();

                                    //Registra o vale lavagem (veículos leves) gerado
                                    listaValesGerados.Add(criarValeGerado(venda, TiposValePromocaoImpressos.ValeFidelidade, qtdGasolina, 0));
                                }
                            }
                            //Se somou mais que zero litros de diesel e se a quantidade acumulada somada é maior ou igual a mínima prevista na promoção
                            if (qtdDiesel > 0 && qtdDiesel >= promocaoLavagemVendaAtual.QtdMinimaAbastecimentoVeiculosPesados)
                            {
                                //Monta o formato do QtdCombustivel
                                string formatoQtdCombustivel = promocaoLavagemVendaAtual.FormatoImpressaoPontos.Replace("9", "#").Replace(",", "<,>").Replace(".", ",").Replace("<,>", ".");
                                //Calcula a quantidade de casas decimais que se tem no formato e arredonda os pontos conforme quantidade de casas decimais
                                int qtdCasasDecimais = 0;
                                // The heavy slip repeats the light steps against
                                // QtdMinimaAbastecimentoVeiculosPesados and is recorded as
                                // ValeCreditoCliente.
                                string[] strs = formatoQtdCombustivel.Split('.');
                                if (strs.Length > 1)
                                    qtdCasasDecimais = strs[1].Length;
                                qtdDiesel = Math.Round(qtdDiesel, qtdCasasDecimais);
                                //Monta a string a ser impressa de acordo com o formato
                                try
                                {
                                    valeCreditoCliente = qtdDiesel.ToString(formatoQtdCombustivel);
                                }
                                catch
                                {
                                    valeCreditoCliente = qtdDiesel.ToString();
                                }
                                if (valeCreditoCliente.StartsWith(CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator))
                                    valeCreditoCliente = "0" + valeCreditoCliente;
                                if (Util.ToDouble(valeCreditoCliente) > 0)
                                {
                                    //Monta o texto completo do cupom de pontuação e posiciona a string a ser impressa
                                    //na propriedade interna para efetiva impressão
                                    string textoNovo = Venda.ObterTextoCupomBlocoDadosClienteVenda(venda, false, true);
                                    DateTime dataValidade = venda.Caixa.DataMovimento.AddDays(promocaoLavagemVendaAtual.DiasValidade);

                                    StringBuilder sbImpressaoValeCreditoCliente = new StringBuilder();
                                    sbImpressaoValeCreditoCliente.AppendLine("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.");
                                    sbImpressaoValeCreditoCliente.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(promocaoLavagemVendaAtual.TituloValeImpresso, numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                    sbImpressaoValeCreditoCliente.AppendLine();
                                    sbImpressaoValeCreditoCliente.AppendLine(textoNovo);
                                    if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF)
                                        sbImpressaoValeCreditoCliente.AppendLine(string.Format("ECF: {0:000} COO: {1:000000} VALIDADE: {2:dd/MM/yyyy}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, dataValidade));
                                    else
                                        sbImpressaoValeCreditoCliente.AppendLine(string.Format("{0}: {1} VALIDADE: {2:dd/MM/yyyy}", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal, dataValidade));
                                    sbImpressaoValeCreditoCliente.AppendLine();
                                    string descricaoPontuacao = promocaoLavagemVendaAtual.DescricaoPontuacao;
                                    descricaoPontuacao = descricaoPontuacao.Replace("<n>", "<N>");
                                    descricaoPontuacao = descricaoPontuacao.Replace("<N>", valeCreditoCliente);
                                    descricaoPontuacao = descricaoPontuacao.Replace("\r\n", "\n");
                                    descricaoPontuacao = descricaoPontuacao.Replace("\r", "\n");
                                    string[] linhas = descricaoPontuacao.Split('\n');
                                    foreach (string linha in linhas)
                                        sbImpressaoValeCreditoCliente.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(linha, numColunasImpressao / 2), FormatacoesTextoImpressao.Negrito));
                                    sbImpressaoValeCreditoCliente.AppendLine();
                                    // The second message distinguishes the heavy-vehicle slip from
                                    // the light one.
                                    sbImpressaoValeCreditoCliente.AppendLine(ComunicacaoECF.ConverterTextoDeTagsCFWinParaTagsECF(promocaoLavagemVendaAtual.MensagemImpressao2));
                                    sbImpressaoValeCreditoCliente.AppendLine();

                                    valeCreditoClienteImpresso = true;
                                    textoImpressaoValeCreditoCliente = sbImpressaoValeCreditoCliente.ToString();

                                    //Registra o vale lavagem (veículos pesados) gerado
                                    listaValesGerados.Add(criarValeGerado(venda, TiposValePromocaoImpressos.ValeCreditoCliente, qtdDiesel, 0));
                                }
                            }
                        }
                    }
                    #endregion



                    #region Verificação da Disponibilidade

                    //Verifica se o na venda em questão foi impresso algum tipo de vale
                    int qtdeValesImpressos = 0;
                    // Each built text counts once, including a points text that will go out inside
                    // the discount slip.
                    if (valePontosImpresso) qtdeValesImpressos++;
                    if (valeBrindeImpresso) qtdeValesImpressos++;
                    if (valeFidelidadeImpresso) qtdeValesImpressos++;
                    if (valeCreditoClienteImpresso) qtdeValesImpressos++;

                    //Se não gerou nenhum vale na venda
                    if (qtdeValesImpressos == 0)
                    {
                        //Oculta mensagem de status de processamento
                        if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        //Verifica se chamou a função em cima de uma tela
                        if (impressaoTelaUltimosLancamentos)
                            //Mensagem informando que a venda não gerou vale
                            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não gerou nenhum vale", TiposMensagem.Informacao);
                            else
                                CacheDados.gravaLogSmartPos("Essa venda não gerou nenhum vale");
                    }
                    else
                    {
                        // Only a direct print after the sale asks before printing, and a screen
                        // reprint prints straight away. In POS WiFi mode the question is skipped
                        // and printing continues.
                        if (!impressaoTelaUltimosLancamentos)
                        {
                            //Oculta mensagem de status de processamento
                            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                            //Mostra mensagem de quantidade de vales sendo impressos
                            string mensagem = string.Format("Essa venda gerou {0} vale{1}.\r\n\r\nDeseja imprimi-lo{1} agora?",
                                qtdeValesImpressos > 1 ? qtdeValesImpressos.ToString() : "um",
                                qtdeValesImpressos > 1 ? "s" : string.Empty);
                            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Pergunta, true))
                                    return;
                        }
                        //Mostra messando de status de processamento
                        if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("Imprimindo vale{0}",
                                qtdeValesImpressos > 1 ? "s" : string.Empty));

                        #endregion


                        #region Impressão dos Vales

                        // abortar stops every later kind after the first failed print;
                        // atualizarVenda records that at least one print succeeded, so the sale
                        // must be saved.
                        bool abortar = false;
                        bool atualizarVenda = false;
                        // Set when a built voucher is refused by the client's parameter, which
                        // only happens on a screen reprint.
                        bool pontosNaoPermitido = false;
                        bool brindeNaoPermitido = false;
                        bool lavagemNaoPermitido = false;

                        //Verifica se imprime o vale pontos
                        if (!abortar && valePontosImpresso)
                        {
                            // Points print on their own slip only when there is no discount slip
                            // or the discount uses separate slips; otherwise they go out inside
                            // the discount slip further down.
                            if (!valeBrindeImpresso || brindeEmitirViasDistintas)
                            {
                                // Kinds already flagged on the sale are skipped, which lets a
                                // reprint send only the vouchers still missing.
                                if (!venda.IndicadorValesPromocaoImpressos.HasFlag(TiposValePromocaoImpressos.ValePontos))
                                {
                                    if (podeImprimirValesPromocoesBrinde)
                                    {

                                        // In POS WiFi mode printing counts as successful without
                                        // touching any printer.
                                        bool retorno = false;
                                        // The non-fiscal printer path fills this error text, but
                                        // it is not read afterwards; the ECF path reports only
                                        // success or failure.
                                        string mensagemErro = "";

                                        //Se executando aplicativo de POS WiFi não pode chamar WinForms e nem 'janela modal',
                                        //e nem imprimir cupom, apenas dar o OK que vai ser impresso no aplicativo principal.
                                        if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                            retorno = true;
                                        else
                                            //Aciona método para impressão do Vale Pontos na impressora conectada
                                            if (Sistema.ImprimirValeEmImpressoraNaoFiscal)
                                            retorno = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(string.Empty, textoImpressaoValePontos, out mensagemErro);
                                        else
                                            retorno = ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialFidelidade, textoImpressaoValePontos);
                                        //Se a função acima for OK, atualiza o número do cupom impresso
                                        if (retorno)
                                        {
                                            // After a successful print the record takes its number
                                            // from the ECF operation counter, read right after
                                            // that print.
                                            if (listaValesGerados.Count(v => v.TipoVale == TiposValePromocaoImpressos.ValePontos) > 0)
                                            {
                                                int numeroEmissao = 0;
                                                ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroEmissao);
                                                listaValesGerados.First(v => v.TipoVale == TiposValePromocaoImpressos.ValePontos).NumeroVale = numeroEmissao;
                                            }
                                            // Flags are OR-ed in, so kinds printed earlier stay
                                            // set.
                                            venda.IndicadorValesPromocaoImpressos |= TiposValePromocaoImpressos.ValePontos;
                                            atualizarVenda = true;
                                        }
                                        else
                                            abortar = true;
                                    }
                                    else
                                        pontosNaoPermitido = true;
                                }
                            }
                        }
                        //Verifica se imprime o vale brinde
                        if (!abortar && valeBrindeImpresso)
                        {
                            // Printed even when the points slip already went out on its own,
                            // because each kind is flagged separately.
                            if (!venda.IndicadorValesPromocaoImpressos.HasFlag(TiposValePromocaoImpressos.ValeBrinde))
                            {
                                if (podeImprimirValesPromocoesBrinde)
                                {
                                    bool retorno = false;
                                    string mensagemErro = "";

                                    //Se executando aplicativo de POS WiFi não pode chamar WinForms e nem 'janela modal',
                                    //e nem imprimir cupom, apenas dar o OK que vai ser impresso no aplicativo principal.
                                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                        retorno = true;
                                    else
                                        //Aciona método para impressão do Vale Brinde na impressora conectada
                                        if (Sistema.ImprimirValeEmImpressoraNaoFiscal)
                                        retorno = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(string.Empty, textoImpressaoValeBrinde, out mensagemErro);
                                    else
                                        retorno = ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialFidelidade, textoImpressaoValeBrinde);
                                    //Se a função acima for OK, atualiza o número do cupom impresso
                                    if (retorno)
                                    {
                                        // Declared outside the check so the merged points record
                                        // below can take the same number.
                                        int numeroEmissao = 0;
                                        if (listaValesGerados.Count(v => v.TipoVale == TiposValePromocaoImpressos.ValeBrinde) > 0)
                                        {
                                            ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroEmissao);
                                            listaValesGerados.First(v => v.TipoVale == TiposValePromocaoImpressos.ValeBrinde).NumeroVale = numeroEmissao;
                                        }
                                        venda.IndicadorValesPromocaoImpressos |= TiposValePromocaoImpressos.ValeBrinde;
                                        // A merged points line shares this slip, so points are
                                        // flagged and numbered with the discount's number.
                                        if (valePontosImpresso
                                            && !brindeEmitirViasDistintas)
                                        {
                                            venda.IndicadorValesPromocaoImpressos |= TiposValePromocaoImpressos.ValePontos;
                                            listaValesGerados.First(v => v.TipoVale == TiposValePromocaoImpressos.ValePontos).NumeroVale = numeroEmissao;
                                        }
                                        atualizarVenda = true;
                                    }
                                    else
                                        abortar = true;
                                }
                                else
                                    brindeNaoPermitido = true;
                            }
                        }

                        //Verifica se imprime o vale lavagem para veículos leves
                        if (!abortar && valeFidelidadeImpresso)
                        {
                            // The light wash slip follows the same print, flag and number steps,
                            // gated by the wash client parameter.
                            if (!venda.IndicadorValesPromocaoImpressos.HasFlag(TiposValePromocaoImpressos.ValeFidelidade))
                            {
                                if (podeImprimirValesIdConsumidorFidelidade)
                                {
                                    bool retorno = false;
                                    string mensagemErro = "";

                                    //Se executando aplicativo de POS WiFi não pode chamar WinForms e nem 'janela modal',
                                    //e nem imprimir cupom, apenas dar o OK que vai ser impresso no aplicativo principal.
                                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                        retorno = true;
                                    else
                                        //Aciona método para impressão do Vale Lavagem na impressora conectada
                                        if (Sistema.ImprimirValeEmImpressoraNaoFiscal)
                                        retorno = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(string.Empty, textoImpressaoValeFidelidade, out mensagemErro);
                                    else
                                        retorno = ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialFidelidade, textoImpressaoValeFidelidade);
                                    //Se a função acima for OK, atualiza o número do cupom impresso
                                    if (retorno)
                                    {
                                        // Numbered from the ECF counter after a successful print,
                                        // like the other kinds.
                                        if (listaValesGerados.Count(v => v.TipoVale == TiposValePromocaoImpressos.ValeFidelidade) > 0)
                                        {
                                            int numeroEmissao = 0;
                                            ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroEmissao);
                                            listaValesGerados.First(v => v.TipoVale == TiposValePromocaoImpressos.ValeFidelidade).NumeroVale = numeroEmissao;
                                        }
                                        venda.IndicadorValesPromocaoImpressos |= TiposValePromocaoImpressos.ValeFidelidade;
                                        atualizarVenda = true;
                                    }
                                    else
                                        abortar = true;
                                }
                                else
                                    lavagemNaoPermitido = true;
                            }
                        }
                        //Verifica se imprime o vale lavagem para veículos pesados
                        if (!abortar && valeCreditoClienteImpresso)
                        {
                            // The heavy wash slip is the last kind tried and is skipped if any
                            // earlier print failed.
                            if (!venda.IndicadorValesPromocaoImpressos.HasFlag(TiposValePromocaoImpressos.ValeCreditoCliente))
                            {
                                if (podeImprimirValesIdConsumidorFidelidade)
                                {
                                    bool retorno = false;
                                    string mensagemErro = "";

                                    //Se executando aplicativo de POS WiFi não pode chamar WinForms e nem 'janela modal',
                                    //e nem imprimir cupom, apenas dar o OK que vai ser impresso no aplicativo principal.
                                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                        retorno = true;
                                    else
                                        //Aciona método para impressão do Vale Lavagem na impressora conectada
                                        if (Sistema.ImprimirValeEmImpressoraNaoFiscal)
                                        retorno = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(string.Empty, textoImpressaoValeCreditoCliente, out mensagemErro);
                                    else
                                        retorno = ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialFidelidade, textoImpressaoValeCreditoCliente);
                                    //Se a função acima for OK, atualiza o número do cupom impresso
                                    if (retorno)
                                    {
                                        if (listaValesGerados.Count(v => v.TipoVale == TiposValePromocaoImpressos.ValeCreditoCliente) > 0)
                                        {
                                            int numeroEmissao = 0;
                                            ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroEmissao);
                                            listaValesGerados.First(v => v.TipoVale == TiposValePromocaoImpressos.ValeCreditoCliente).NumeroVale = numeroEmissao;
                                        }
                                        // With all four flags set, any further reprint of this
                                        // sale prints nothing and only reports that the vouchers
                                        // were already printed.
                                        venda.IndicadorValesPromocaoImpressos |= TiposValePromocaoImpressos.ValeCreditoCliente;
                                        atualizarVenda = true;
                                    }
                                    else
                                        abortar = true;
                                }
                                else
                                    lavagemNaoPermitido = true;
                            }
                        }
                        //Atualiza a venda no banco com a geração dos novos vales
                        if (atualizarVenda)
                        {
                            //Se executando aplicativo de POS WiFi não pode alterar as informações da venda,
                            //pois ele é automaticamente reprocessado depois e faz baixa de estoque novamente,
                            //a informação será passada para o aplicativo POSWin que gravará essas informações
                            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                            {
                                // In POS WiFi mode the sale is saved as an ECF sale with no
                                // printed-voucher flags, so nothing is marked as printed on this
                                // side.
                                venda.TipoVenda = TiposVenda.ECF;
                                venda.IndicadorValesPromocaoImpressosNumerico = 0;
                            }
                            //Grava a venda atualizada com a nova informação de emissão do vale
                            DAO.Salvar(venda);
                            //Grava os registros de vale gerado
                            if (!listaValesGerados.IsNullOrEmpty())
                            {
                                //Monta lista de comando a serem executados em transação
                                List<ComandoBD> comandos = new List<ComandoBD>();
                                // Records are inserted only after all printing has ended, so a run
                                // cut short leaves the earlier prints recorded and nothing else.
                                foreach (ValeGerado vg in listaValesGerados)
                                {
                                    //Se executando aplicativo de POS WiFi atualiza com o número sequêncial a ser impresso no POSWin, pois o aplicativo do POSWin não imprime vale.
                                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                    {
                                        // In POS WiFi mode no counter was read, so every record
                                        // takes the next controlled sequential number for this
                                        // PDV.
                                        vg.NumeroVale = Sistema.ObterNumeroSequencialControlado(TiposNumeroSequencial.ValePromocao, (short)Sistema.PDV.Id);
                                    }
                                    // Records that never received a positive number, meaning kinds
                                    // whose print failed or was skipped, are not inserted.
                                    if (vg.NumeroVale > 0)
                                        comandos.Add(new ComandoBD(vg, TipoComandoBD.Insercao));
                                }
                                // All inserts commit together or not at all.
                                if (comandos.Count > 0)
                                    DAO.ExecutarComandosTransacionados(comandos);
                            }
                        }

                        //Oculta mensagem de status de processamento
                        if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                        // Refusal messages arise only on a screen reprint for a registered client,
                        // so venda.Cliente is set whenever they are shown; with none, an
                        // already-printed notice appears only if nothing printed and nothing
                        // failed.
                        List<string> msgCliNaoAtendido = new List<string>();
                        if (pontosNaoPermitido)
                            msgCliNaoAtendido.Add("A impressão de " + tituloValePontos + " não está ativada para esse cliente (parâmetro no cadastro do cliente no PFWin)");
                        if (brindeNaoPermitido)
                            msgCliNaoAtendido.Add("A impressão de " + tituloValeBrinde + " não está ativada para esse cliente (parâmetro no cadastro do cliente no PFWin)");
                        if (lavagemNaoPermitido)
                            msgCliNaoAtendido.Add("A impressão de " + tituloValeLavagem + " não está ativada para esse cliente (parâmetro no cadastro do cliente no PFWin)");

                        //Verifica se há vales não atendidos para o cliente
                        if (msgCliNaoAtendido.IsNullOrEmpty())
                        {
                            //Verifica se atualiza a string com a quantidade de vales emitidos a fim de mostrar dentro do Ok
                            if (!atualizarVenda && !abortar)
                                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O{0} vale{0} dessa venda já fo{1} impresso{0}.", qtdeValesImpressos > 1 ? "s" : string.Empty, qtdeValesImpressos > 1 ? "ram" : "i"), TiposMensagem.Informacao);
                        }
                        else if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}", venda.Cliente.Codigo, venda.Cliente.Nome) + "\r\n\r\n" + string.Join("\r\n", msgCliNaoAtendido), TiposMensagem.Informacao);
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Método responsável gerar o ValeGerado para a emissão do vale da promoção
        /// </summary>
        /// <param name="venda">Venda que está sendo realizada a promoção.</param>
        /// <param name="tipoValePromocaoImpresso">Tipo do Vale da promoção da venda.</param>
        /// <param name="qtdTotalAbastecimentoVeiculosPesados">Quantidade total de combustível abastecida considerada no vale.</param>
        /// <param name="pontosGerados">Valor do Vale da Promoção.</param>
        private static ValeGerado criarValeGerado(Data.Venda venda, TiposValePromocaoImpressos tipoValePromocaoImpresso, double qtdTotalAbastecimentoVeiculosPesados, double pontosGerados)
        {
            // NumeroVale is left unset here and filled only after a successful print.
            var vg = new ValeGerado();
            vg.PDV = Sistema.PDV.Id;
            // Stamped with the sale's start time, not the print time.
            vg.DataHora = venda.DataHoraInicioOperacaoCPU;
            vg.TipoDocumentoFiscal = venda.TipoDocumentoFiscal;
            //Atribui as informações de série do documento fiscal
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                vg.SerieDocumentoFiscal = (venda.DocumentoFiscal as Data.NFCe).Serie;
            else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                vg.SerieDocumentoFiscal = (venda.DocumentoFiscal as NFe).Serie;
            else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                vg.SerieDocumentoFiscal = (venda.DocumentoFiscal as Data.NFSe).Serie;
            // Only NFC-e, NF-e and NFS-e documents carry a series; ECF and other documents leave
            // it unset.
            vg.NumeroDocumentoFiscal = venda.NumeroDocumentoFiscal;
            vg.ValorVenda = venda.ValorTotalLiquido;
            // A registered client takes precedence over a walk-in client, so at most one of the
            // two ids is filled.
            if (venda.Cliente != null && venda.Cliente.Id > 0)
                vg.IdCliente = venda.Cliente.Id;
            else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
                vg.IdClienteAvulso = venda.ClienteAvulso.Id;
            vg.CPF_CNPJ_Consumidor = venda.CPF_CNPJ_Consumidor;
            // Stores the litre total for every voucher kind, not only for heavy vehicles.
            vg.QuantidadeTotalAbastecida = qtdTotalAbastecimentoVeiculosPesados;
            // Only the discount voucher stores its amount as ValorVale; points and both wash kinds
            // use PontosGerados, which is zero for wash.
            if (tipoValePromocaoImpresso == TiposValePromocaoImpressos.ValeBrinde)
                vg.ValorVale = pontosGerados;
            else
                vg.PontosGerados = pontosGerados;
            vg.TipoVale = tipoValePromocaoImpresso;
            return vg;
        }

        /// <summary>
        /// Método que monta um dicionário com a quantidade total vendida de cada combustível, contida na venda. 
        /// </summary>
        /// <param name="venda">Venda que se deseja montar o dicionário de combustíveis e suas quantidades vendidas.</param>
        /// <returns>Retorna um dicionário contendo as informações do combustível(Chave) e sua quantidade vendida(Valor).</returns>
        private static Dictionary<int, double> obterQuantidadeVendidaPorCombustivel(Data.Venda venda)
        {
            //Monta o dicionário auxiliar a ser retornado
            Dictionary<int, double> dictQuantVendida = new Dictionary<int, double>();

            //Percorre as vendas dos combustíveis
            foreach (ItemVenda item in venda.Itens)
            {
                //Se for um combustível e ainda estiver a venda ativa
                if (item.Combustivel != null && item.Combustivel.Id > 0
                    && item.Situacao == SituacoesItemVenda.Ativo)
                {
                    //Se o combustível já existe em um item anterior da venda
                    if (dictQuantVendida.ContainsKey(item.Combustivel.Id))
                        //Faz a soma aritmética entre as quantidades vendidas de mesmo combustível e atualiza o dicionário
                        dictQuantVendida[item.Combustivel.Id] = Math.Round(dictQuantVendida[item.Combustivel.Id] + item.Quantidade, 3);
                    //Se o combustível ainda nãao estiver no dicionário
                    else
                        //Insere o combustível na mapa
                        dictQuantVendida.Add(item.Combustivel.Id, item.Quantidade);
                }
            }
            //Retorna o dicionário
            return dictQuantVendida;
        }

        /// <summary>
        /// Método que monta um dicionário com o valor total vendido de cada combustível, contida na venda. 
        /// </summary>
        /// <param name="venda">Venda que se deseja montar o dicionário de combustíveis e seus valores vendidos.</param>
        /// <returns>Retorna um dicionário contendo as informações do combustível(Chave) e seu valor vendido(Valor).</returns>
        private static Dictionary<int, double> obterValorVendidoPorCombustivel(Data.Venda venda)
        {
            //Monta o dicionário auxiliar a ser retornado
            Dictionary<int, double> dictValorVendido = new Dictionary<int, double>();

            //Percorre as vendas dos combustíveis
            foreach (ItemVenda item in venda.Itens)
            {
                //Se for um combustível e ainda estiver a venda ativa
                if (item.Combustivel != null && item.Combustivel.Id > 0
                    && item.Situacao == SituacoesItemVenda.Ativo)
                {
                    //Se o combustível já existe em um item anterior da venda
                    if (dictValorVendido.ContainsKey(item.Combustivel.Id))
                        //Faz a soma aritmética entre os valores vendidos de mesmo combustível e atualiza o dicionário
                        dictValorVendido[item.Combustivel.Id] = Math.Round(dictValorVendido[item.Combustivel.Id] + item.ValorTotal, 3);
                    //Se o combustível ainda nãao estiver no dicionário
                    else
                        //Insere o combustível na mapa
                        dictValorVendido.Add(item.Combustivel.Id, item.ValorTotal);
                }
            }
            //Retorna o dicionário
            return dictValorVendido;
        }

        /// <summary>
        /// Verifica se existem configurações de promoção de vales (pontos) criadas antes da inclusão do controle de quantidade máxima,
        /// alertando o usuário para revisá-las; caso não existam, registra que a verificação já foi realizada.
        /// </summary>
        public static void ExcluirConfiguracoesAntigasValePontos()
        {
            // A stored 1 means the check already passed once, so it stops running for good after
            // its first clean pass.
            if (Util.ToInt32(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ValesPromocoesAntigo)) == 1)
                return;

            // The points calculation can never match a tier whose QtdMaxima is zero or less. An
            // active points promotion with such a tier therefore triggers the warning on every
            // call, and the flag is written only once none remain.
            Data.Promocao pontosPromocao = RecuperarPromocao(TiposValePromocao.Vale, true);

            //Verifica se nos itens da promoção existe algum com a quantidade máxima zerada
            if (pontosPromocao != null && !pontosPromocao.ItensPromocao.IsNullOrEmpty()
                && pontosPromocao.ItensPromocao.Any(ip => ip.QtdMaxima <= 0))
            {
                string tituloVale = pontosPromocao.TituloValeImpresso;
                // Falls back to a generic name when the promotion has no title.
                if (tituloVale.IsNullOrTrimEmpty())
                    tituloVale = "Vale Pontos";
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A forma de cálculo dos pontos da promoção '" + tituloVale + "' foi atualizada!\r\n\r\nPor favor, revise as configurações da promoção!", TiposMensagem.Atencao);
            }
            else
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ValesPromocoesAntigo, "1");
        }

        /// <summary>
        /// Método responsável por obter a configuração da promoção de Pontos do serviço remoto (obtem '999999,99' em caso de procedimento
        /// já realizado anteriormente, obtem -1 em caso de erro, e a configuração válida em caso de sucesso).
        /// </summary>
        public static void ObterConfiguracaoPromocaoServicoRemoto()
        {
            // The service address comes from a profile setting.
            string urlWebServicePromocao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UrlWebServicePromocoes);

            // A blank address, or one shorter than 10 characters, turns the feature off silently.
            if (urlWebServicePromocao.IsNullOrTrimEmpty() || urlWebServicePromocao.Trim().Length < 10)
                return;

            // Every exit path from here on hides this status again.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando configuração da promoção");

            // A negative value means the call or the parsing failed; 9999999.99 comes back when
            // the service answers with a status other than OK.
            double novoValorValidoVenda = acionarMetodoWebObterConfiguracaoPromocaoServicoRemoto(urlWebServicePromocao);

            // On failure the stored minimum is left as it was.
            if (novoValorValidoVenda < 0)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return;
            }

            // Values above 9999999.99 are capped at that figure.
            if (novoValorValidoVenda > 9999999.99)
                novoValorValidoVenda = 9999999.99;

            double valorValidoVendaPerfil = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorValidoVenda).ToDouble();

            // Exact comparison; an unchanged value skips both the profile write and the reload.
            if (valorValidoVendaPerfil == novoValorValidoVenda)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return;
            }

            // Written with two decimals and a comma, so 150.5 becomes 150,50 whatever the
            // culture's separator; the reload makes later reads see the new value.
            Perfil.AtualizarValorPerfil(PerfisLogicos.ValorValidoVenda, 0, novoValorValidoVenda.ToString("0.00").Replace('.', ','));
            Perfil.RecarregarConteudoPerfisMemoria();

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Inicia o cliente do Web Service de promoções caso não esteja iniciado.
        /// </summary>
        /// <param name="urlWebServicePromocao">URL de acesso ao Web Service de promoções.</param>
        private static void iniciarClientWebServicePromocoesServicoRemoto(string urlWebServicePromocao)
        {
            // The cached client is reused; callers clear the field to force a new one.
            if (clientWSMDA != null)
                return;

            if (!urlWebServicePromocao.StartsWith("http"))
                urlWebServicePromocao = "http://" + urlWebServicePromocao;

            // Built from the endpoint configuration named wsEnviarDadosSoap, with the given
            // address overriding it.
            clientWSMDA = new wsEnviarDadosSoapClient("wsEnviarDadosSoap", urlWebServicePromocao);
        }

        /// <summary>
        /// Aciona a chamada ao método do WebService ObterConfiguracaoPromocao e trata o XML de retorno.
        /// <param name="urlWebServicePromocao">URL de acesso ao Web Service de promoções.</param>
        /// </summary>
        /// <returns>Retorna -1 em caso de erro, 9999999,99 quando o WebService não retornar OK, ou o valor mínimo de venda retornado.</returns>
        private static double acionarMetodoWebObterConfiguracaoPromocaoServicoRemoto(string urlWebServicePromocao)
        {
            //Fecha a conexão com o WS pois ele pode estar deprecated (inválido, exemplo da troca do domínio por IP, o IIS fica guardando o IP antigo)
            try
            {
                // Any client not yet closed is closed first, so this call always starts on a new
                // channel; a failed close is only logged.
                if (clientWSMDA != null && clientWSMDA.State != CommunicationState.Closed)
                    clientWSMDA.Close();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO ao tentar fechar a conexão com o WS de promoções: " + Util.GetExceptionDetails(ex));
            }

            try
            {

                // Clearing the field makes the first attempt build a new client.
                clientWSMDA = null;

                // The request carries only the company id.
                string xmlPost = string.Format("<xml><cod_posto>{0}</cod_posto></xml>", Sistema.IdEmpresa);

                string resp = string.Empty;
                int qtdeTentativas = 0;
                // Up to three attempts, 200 ms apart. A blank reply counts as a failure just like
                // an exception.
                do
                {
                    if (qtdeTentativas > 0)
                        System.Threading.Thread.Sleep(200);
                    qtdeTentativas++;
                    try
                    {
                        iniciarClientWebServicePromocoesServicoRemoto(urlWebServicePromocao);
                        resp = clientWSMDA.ObterConfiguracoes(xmlPost);
                    }
                    catch (Exception ex)
                    {
                        resp = string.Empty;
                        // Dropping the client after an exception makes the next attempt build a
                        // new one.
                        clientWSMDA = null;
                        Util.GerarLog(TiposLog.Erro, string.Format("ERRO na chamada do método ObterConfiguracao do WS de promoções (tentativa {0}): {1}", qtdeTentativas, Util.GetExceptionDetails(ex)));
                    }
                }
                while (resp.IsNullOrTrimEmpty() && qtdeTentativas < 3);

                // After three failed attempts the caller gets -1 and keeps its stored minimum.
                if (resp.IsNullOrTrimEmpty())
                    return -1;

                // The raw reply is logged on every successful call.
                Util.GerarLog(TiposLog.Erro, "Retorno do WebService de promoções (ObterConfiguracao): " + resp);

                XmlDocument xmlRetorno = new XmlDocument();
                // A malformed reply throws here. A missing sit, men or valor_min_venda element
                // yields a null node whose InnerText throws. Either way the outer catch turns it
                // into -1.
                xmlRetorno.LoadXml(resp);

                XmlNodeList sit = xmlRetorno.GetElementsByTagName("sit");
                // The status is compared case-insensitively.
                if (sit[0].InnerText.ToUpper() != "OK")
                {
                    XmlNodeList men = xmlRetorno.GetElementsByTagName("men");
                    Util.GerarLog(TiposLog.Erro, "ERRO no retorno do método ObterConfiguracao do WS de promoções: " + men[0].InnerText);
                    // A non-OK answer returns 9999999.99 rather than -1, so the caller stores it
                    // as the minimum sale value.
                    return 9999999.99;
                }

                XmlNodeList xmlNode = xmlRetorno.GetElementsByTagName("valor_min_venda");
                double valorMinimoVenda = Util.ToDouble(xmlNode[0].InnerText);
                return valorMinimoVenda;
            }
            catch (Exception ex)
            {
                // Any exception while closing the client, calling the service or parsing ends here
                // and the method returns -1.
                Util.GerarLog(TiposLog.Erro, "ERRO na tentativa de obter as configurações da promoção (chamada do WS): " + Util.GetExceptionDetails(ex));
            }
            return -1;
        }

        /// <summary>
        /// Aciona a chamada ao método do WebService EnviarVenda e trata o XML de retorno.
        /// <param name="urlWebServicePromocao">URL de acesso ao Web Service de promoções.</param>
        /// </summary>
        /// <returns>Retorna nulo em caso de erro, ou o retorno tratado do método do WebService quando não houver erros.</returns>
        private static RetornoParticipacaoVendaPromocao acionarMetodoWebEnviarVendaPromocaoServicoRemoto(string urlWebServicePromocao, int cooCupom, string nomeFuncionario, double valorVenda)
        {
            try
            {
                // Sends company id, COO, the value with two decimals in the current culture's
                // format, and the attendant name inserted as text into the XML.
                string xmlPost = string.Format("<xml><cod_posto>{0}</cod_posto><coo>{1}</coo><valor_cupom>{2:0.00}</valor_cupom><frentista>{3}</frentista></xml>", Sistema.IdEmpresa, cooCupom, valorVenda, nomeFuncionario);

                string resp = string.Empty;
                int qtdeTentativas = 0;
                // Same three-attempt loop as the configuration call, but an existing client is
                // reused for the first attempt.
                do
                {
                    if (qtdeTentativas > 0)
                        System.Threading.Thread.Sleep(200);
                    qtdeTentativas++;
                    try
                    {
                        iniciarClientWebServicePromocoesServicoRemoto(urlWebServicePromocao);
                        resp = clientWSMDA.EnviarVenda(xmlPost);
                    }
                    catch (Exception ex)
                    {
                        resp = string.Empty;
                        clientWSMDA = null;
                        Util.GerarLog(TiposLog.Erro, string.Format("ERRO na chamada do método EnviarVenda do WS de promoções (tentativa {0}): {1}", qtdeTentativas, Util.GetExceptionDetails(ex)));
                    }
                }
                while (resp.IsNullOrTrimEmpty() && qtdeTentativas < 3);

                // After three failed attempts the caller gets null, which it reports as a
                // connection problem.
                if (resp.IsNullOrTrimEmpty())
                    return null;

                Util.GerarLog(TiposLog.Erro, "Retorno do WebService de promoções (EnviarVenda): " + resp);

                XmlDocument xmlRetorno = new XmlDocument();
                xmlRetorno.LoadXml(resp);

                // Filled either with an error classification or with the text to print.
                RetornoParticipacaoVendaPromocao ret = new RetornoParticipacaoVendaPromocao();

                XmlNodeList sit = xmlRetorno.GetElementsByTagName("sit");
                if (sit[0].InnerText.ToUpper() != "OK")
                {
                    XmlNodeList men = xmlRetorno.GetElementsByTagName("men");
                    // A non-OK answer is classified by substrings of the upper-cased message: an
                    // ended promotion, a value below the service's minimum, or anything else,
                    // whose original message is kept.
                    if (men[0].InnerText.ToUpper().Contains("DATA/HORA FIM FOI EM"))
                        ret.TipoRetorno = TiposRetornoPromocaoServicoRemoto.ErroPromocaoEncerrada;
                    else if (men[0].InnerText.ToUpper().Contains("PODE SER MENOR QUE"))
                        ret.TipoRetorno = TiposRetornoPromocaoServicoRemoto.ErroValorCupomMenor;
                    else
                    {
                        ret.TipoRetorno = TiposRetornoPromocaoServicoRemoto.ErroGenerico;
                        ret.MensagemErro = men[0].InnerText;
                    }
                }
                else
                {
                    // The column count for wrapping comes from the ECF query with no argument.
                    int qtdeColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
                    ret.TipoRetorno = TiposRetornoPromocaoServicoRemoto.ProcessadoOK;
                    ret.TextoParticipacaoPromocao = string.Empty;

                    // Reads the children of the first xml element in document order; only elements
                    // whose names start with LINHA are used.
                    XmlNodeList xmlNode = xmlRetorno.GetElementsByTagName("xml")[0].ChildNodes;
                    foreach (XmlNode node in xmlNode)
                    {
                        if (!node.Name.ToUpper().StartsWith("LINHA"))
                            continue;

                        string linha = node.InnerText;
                        if (!linha.IsNullOrTrimEmpty())
                        {
                            // Each line starts with a style word. NORMAL text is wrapped to the
                            // column count, NEGRITO text is wrapped and enclosed in bold tags,
                            // EMBRANCO adds an empty line, and other lines are dropped. Example:
                            // NEGRITOPARABENS becomes the bold-on tag, PARABENS, the bold-off tag
                            // and a newline.
                            if (linha.ToUpper().StartsWith("NORMAL"))
                            {
                                // The prefix is cut by length, so the rest of the text stays
                                // exactly as sent, including a leading space.
                                List<string> linhasQuebradas = Util.DividirTextoEmLinhas(linha.Substring("NORMAL".Length), qtdeColunas);
                                ret.TextoParticipacaoPromocao += string.Join("\n", linhasQuebradas) + "\n";
                            }
                            else if (linha.ToUpper().StartsWith("NEGRITO"))
                            {
                                List<string> linhasQuebradas = Util.DividirTextoEmLinhas(linha.Substring("NEGRITO".Length), qtdeColunas);
                                string tagNegritoAtivo = Util.TagAtivarFormatacaoNegrito;
                                string tagNegritoInativo = Util.TagDesativarFormatacaoNegrito;
                                ret.TextoParticipacaoPromocao += new StringBuilder().Append(tagNegritoAtivo).Append(string.Join("\n", linhasQuebradas)).Append(tagNegritoInativo).Append("\n");
                            }
                            else if (linha.ToUpper().StartsWith("EMBRANCO"))
                                ret.TextoParticipacaoPromocao += "\n";
                        }
                    }
                    // Removes the newline added after the last line.
                    if (!ret.TextoParticipacaoPromocao.IsNullOrTrimEmpty() && ret.TextoParticipacaoPromocao.Length > 1)
                        ret.TextoParticipacaoPromocao = ret.TextoParticipacaoPromocao.Substring(0, ret.TextoParticipacaoPromocao.Length - 1);
                }
                return ret;
            }
            catch (Exception ex)
            {
                // Any exception while calling the service or parsing its reply makes the method
                // return null.
                Util.GerarLog(TiposLog.Erro, "ERRO no envio de venda para participação na promoção (chamada do WS): " + Util.GetExceptionDetails(ex));
            }
            return null;
        }

        /// <summary>
        /// Verifica no serviço remoto qual a participação da venda atual na promoção.
        /// </summary>
        /// <param name="venda">Venda que se deseja verificar a participação na promoção do serviço remoto.</param>
        public static void VerificarParticipacaoVendaPromocaoServicoRemoto(Data.Venda venda)
        {
            // Only ECF and Manual sales are sent to the service.
            if (venda.TipoVenda != TiposVenda.ECF && venda.TipoVenda != TiposVenda.Manual)
                return;

            string urlWebServicePromocao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UrlWebServicePromocoes);

            // A blank address, or one shorter than 10 characters, skips the check silently.
            if (urlWebServicePromocao.IsNullOrTrimEmpty() || urlWebServicePromocao.Trim().Length < 10)
                return;

            // This minimum is kept by ObterConfiguracaoPromocaoServicoRemoto and by an
            // ended-promotion answer below.
            double valorMinimoVenda = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorValidoVenda).ToDouble();

            double valorPromocao = venda.ValorTotalLiquido;

            // With the profile set to s, only the fuel share of the sale is compared and sent.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConsiderarValorVendaApenasCombustiveisPromocao) == "s")
                valorPromocao = Venda.ObterValorVendaCombustiveis(venda);

            // Example: a minimum of 50,00 and a considered value of 49,90 stops here with only a
            // log line and no call to the service.
            if (valorPromocao < valorMinimoVenda)
            {
                Util.GerarLog(TiposLog.Erro, string.Format("Venda com COO {0} NÃO participa da promoção. Valor considerado: {1:c}", venda.NumeroCOO, valorPromocao));
                return;
            }

            Util.GerarLog(TiposLog.Erro, string.Format("Venda com COO {0} participa da promoção. Valor considerado: {1:c}", venda.NumeroCOO, valorPromocao));

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando participação na promoção");

            // The name is passed through SubstringEx(50) before it goes into the request.
            string nomeFuncionario = obterNomePrimeiroAtendenteVenda(venda).SubstringEx(50);

            RetornoParticipacaoVendaPromocao retornoXmlPromocao = acionarMetodoWebEnviarVendaPromocaoServicoRemoto(urlWebServicePromocao, venda.NumeroCOO, nomeFuncionario, valorPromocao);

            // A null result, meaning no reply or an exception, is the only case that shows an
            // error dialog.
            if (retornoXmlPromocao == null)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na consulta de participação da venda na promoção (retorno NULO)");

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível obter os códigos para participação na promoção.\r\n\r\nVerifique a conexão com a Internet!", TiposMensagem.Erro);
            }

            else if (retornoXmlPromocao.TipoRetorno == TiposRetornoPromocaoServicoRemoto.ErroGenerico)
            {
                // A generic service error is only logged; the user sees nothing besides the status
                // being hidden.
                Util.GerarLog(TiposLog.Erro, "ERRO retornado pelo WebService de promoções: " + (retornoXmlPromocao.MensagemErro ?? "erro desconhecido"));
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            else
            {
                // The returned text goes to the ECF as a management report, and the print result
                // is not checked.
                if (retornoXmlPromocao.TipoRetorno == TiposRetornoPromocaoServicoRemoto.ProcessadoOK && !retornoXmlPromocao.TextoParticipacaoPromocao.IsNullOrTrimEmpty())
                {
                    //Pega o texto da tag
                    string textoTag = retornoXmlPromocao.TextoParticipacaoPromocao;
                    //Converte o texto da tag CF .NET em texto de tag ECF
                    textoTag = ComunicacaoECF.ConverterTextoDeTagsCFWinParaTagsECF(textoTag);
                    //Mostra messando de status de processamento
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo cupom de participação na promoção");
                    ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialFidelidade, textoTag);
                }
                // An ended promotion sets the minimum to 9999999,99. Later sales below that stop
                // before contacting the service, until a configuration refresh brings a different
                // value.
                if (retornoXmlPromocao.TipoRetorno == TiposRetornoPromocaoServicoRemoto.ErroPromocaoEncerrada)
                {
                    Util.GerarLog(TiposLog.Erro, "WebService de promoções retornou instrução para encerramento da promoção!");
                    Perfil.AtualizarValorPerfil(PerfisLogicos.ValorValidoVenda, 0, "9999999,99");
                    Perfil.RecarregarConteudoPerfisMemoria();
                }
                // A value-below-minimum answer reaches only this line, which hides the status.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Obtém o nome do primeiro atendente registrado na venda.
        /// </summary>
        /// <param name="venda">Venda que se deseja obter o nome do primeiro atendente associado a um dos itens.</param>
        /// <returns>Retorna o nome do primeiro atendente registrado na venda.</returns>
        private static string obterNomePrimeiroAtendenteVenda(Data.Venda venda)
        {
            // Takes the first item, in item order, whose attendant has a non-blank name.
            var atendente = venda.Itens.FirstOrDefault(i => i.Atendente != null && !i.Atendente.Nome.IsNullOrTrimEmpty());
            // Without such an item, the current responsible person of the last cash register is
            // used.
            if (atendente == null)
                //Caso não tenha informado nenhum atendente associado exclusivamente a algum (ns) item (ns), retorna o reponsável atual
                return Sistema.UltimoCaixa.ResponsavelAtual.Nome;
            return atendente.Atendente.Nome;
        }

        #endregion

        #region WebService de Promoções do Servidor Remoto

        //Classe do client a ser instanciada para consumo do WebService
        private static wsEnviarDadosSoapClient clientWSMDA = null;

        #endregion

    }
}
