/*
 * Applies static rules to sales. It decides whether a sale's NFC-e or CF-e SAT may still be
 * cancelled, loads loyalty-program point records through NHibernate criteria, validates a sale
 * item, checks customer data, fills manual fuel-meter readings, and converts sales to pre-bills
 * and back. Every loyalty query starts from one private criteria builder. That builder fixes the
 * program and the valid-points situation, can limit results to closed registers, and creates the
 * Caixa alias that the public queries filter on. The ID-range query makes two round trips: first a
 * projection of IDs under the limit, then a load of the entities by those IDs. All queries run on
 * the shared Sistema.Sessao session, and operator messages go through
 * CacheDados.ComunicacaoUsuario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System.Xml.Linq;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Valida se CF venda pode ser cancelada (PDA)
        /// </summary>
        /// <returns true=PDV e cancelamento efetuado pelo PDA; false=PDV e cancelamento nao efetuado pelo PDA</returns>
        public static bool ValidarPossibilidadeCancelarDocumentoFiscal(Melnorel.RenlaZa.Data.Venda venda)
        {
            // When the process runs as the PDA app, every check below is skipped and cancellation
            // is allowed without any message to the operator.
            if (CacheDados.ExecutandoAplicativoPDA)
                return true;

            // For an NFC-e, the document must be authorized and still inside the configured time
            // limit. The limit is counted from the first timestamp that is set, in this order:
            // authorization, emission, register closing.
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
            {
                // Loads the NFC-e row by the id held on the sale's fiscal document, so the
                // situation and timestamps checked below come from the database.
                Data.NFCe nfce = Sistema.Sessao.QueryOver<Data.NFCe>().Where(n => n.Id == venda.DocumentoFiscal.Id).Take(1).SingleOrDefault();
                string tempoMensagem;

                // TempoLimite is read as minutes, and integer division by 60 builds only the text
                // shown in refusals. For example, 1440 gives 24 and "24 horas", 90 gives 1 and "1
                // hora", and 45 gives 0, so the raw "45 minutos" is used instead.
                int TempoLimite = NFCe.prazoLimiteCancelamentoNFCe.TempoLimite.ToInt32() / 60;
                if (TempoLimite > 1)
                    tempoMensagem = String.Format("{0} horas", TempoLimite);

                else if (TempoLimite == 1)
                    tempoMensagem = String.Format("{0} hora", TempoLimite);

                else
                    tempoMensagem = NFCe.prazoLimiteCancelamentoNFCe.TempoLimite + " minutos";

                //Não permite cancelar, pois a NFCe não está autorizada
                if (nfce.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.Autorizada)
                {
                    // Any situation other than Autorizada refuses the cancellation before any time
                    // limit is examined.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("Não foi possível efeturar o cancelamento da NFC-e {0} " + Environment.NewLine + Environment.NewLine + " Motivo: NFC-e não autorizada", nfce.Numero));
                    return false;
                }

                //Validar prazo mediante data de autorização ou certificação

                if (nfce.DataHoraAutorizacao > DateTime.MinValue)

                {
                    // An authorization time above DateTime.MinValue means it was set. The deadline
                    // is that moment plus TempoLimite minutes, and only a deadline already earlier
                    // than now refuses. For example, an NFC-e authorized at 10:00 with a 30-minute
                    // limit can be cancelled up to 10:30 inclusive.
                    if (nfce.DataHoraAutorizacao.AddMinutes(NFCe.prazoLimiteCancelamentoNFCe.TempoLimite.ToInt32()) < DateTime.Now)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("Não foi possível efetuar o cancelamento da NFC-e {0} " + Environment.NewLine + Environment.NewLine + " Motivo: A autorização da NFC-e foi realizada em {1} às {2} e o prazo limite para realizar o cancelamento de acordo com a legislação é de {3}.",
                                                                                                     nfce.Numero,
                                                                                                     nfce.DataHoraAutorizacao.ToString("dd/MM/yyyy"),
                                                                                                     nfce.DataHoraAutorizacao.ToString("HH:mm"),
                                                                                                     tempoMensagem), TiposMensagem.Critica, "NFC-e");

                        return false;
                    }
                }

                else if (nfce.DataHoraEmissao > DateTime.MinValue)
                {
                    // Without an authorization time, the emission time becomes the starting point,
                    // with the same strict deadline comparison and a message naming the emission.
                    if (nfce.DataHoraEmissao.AddMinutes(NFCe.prazoLimiteCancelamentoNFCe.TempoLimite.ToInt32()) < DateTime.Now)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("Não foi possível efetuar o cancelamento da NFC-e {0} " + Environment.NewLine + Environment.NewLine + " Motivo: A emissão da NFC-e foi realizada em {1} às {2} e o prazo limite para realizar o cancelamento de acordo com a legislação é de {3}.",
                                                                                                    nfce.Numero,
                                                                                                    nfce.DataHoraEmissao.ToString("dd/MM/yyyy"),
                                                                                                    nfce.DataHoraEmissao.ToString("HH:mm"),
                                                                                                    tempoMensagem), TiposMensagem.Critica, "NFC-e");

                        return false;
                    }
                }

                else if (nfce.DataHoraCPUEncerramento.AddMinutes(NFCe.prazoLimiteCancelamentoNFCe.TempoLimite.ToInt32()) < DateTime.Now)
                {
                    // When neither authorization nor emission time is set, DataHoraCPUEncerramento
                    // starts the count. Its refusal message also reports the time as the emission.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("Não foi possível efetuar o cancelamento da NFC-e {0} " + Environment.NewLine + Environment.NewLine + " Motivo: A emissão da NFC-e foi realizada em {1} às {2} e o prazo limite para realizar o cancelamento de acordo com a legislação é de {3}.",
                                                                                                nfce.Numero,
                                                                                                nfce.DataHoraCPUEncerramento.ToString("dd/MM/yyyy"),
                                                                                                nfce.DataHoraCPUEncerramento.ToString("HH:mm"),
                                                                                                tempoMensagem), TiposMensagem.Critica, "NFC-e");

                    return false;
                }
            }

            else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
            {
                // For a CF-e SAT, reads the ModificarVendaPosFinalizacao profile. Only the exact
                // value "n" turns on the last-sale-only rule; any other value skips it.
                String valor = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModificarVendaPosFinalizacao);

                if (valor == "n")
                {
                    //Só é possível cancelar a última venda finalizada neste PDV
                    int VendaId = RecuperarIdUltimaVendaEfetuadaNestePDV();
                    // RecuperarIdUltimaVendaEfetuadaNestePDV returns the latest sale id on this
                    // PDV. Any other sale is refused with a critical message, even if it is still
                    // within its time window.
                    if (VendaId != venda.Id)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("De acordo com a configuração do sistema, apenas a última venda pode ser cancelada.", TiposMensagem.Critica);
                        return false;
                    }
                }

                // The time window applies only when at least one payment has card details with a
                // TEF type other than Debito. Sales paid without card details, or only by debit,
                // have no time limit in this method.
                if (venda.Pagamentos.ToList().Where(p => p.DetalhePgtoCartao != null && p.DetalhePgtoCartao.TipoTEF != TiposTEF.Debito).Count() > 0)
                {
                    double minutos;
                    // Elapsed time since the SAT sale moment, as fractional minutes.
                    minutos = DateTime.Now.Subtract((venda.DocumentoFiscal as CFeSAT).DataHoraVenda).TotalMinutes;

                    // Between 20 and 27 minutes inclusive, the operator is warned but the
                    // cancellation proceeds. For example, 22.4 elapsed minutes shows Truncate(30 -
                    // 22.4) = 7. Below 20 nothing is shown. Anything above 27, such as 27.5, is
                    // refused.
                    if (minutos >= 20 && minutos <= 27)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Esta venda só poderá ser cancelada dentro dos próximos {0} minutos", Math.Truncate(30 - minutos)));
                    else if (minutos > 27)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não pode ser cancelada, pois foi feita há mais de 30 minutos.");
                        return false;
                    }
                }
            }
            // Reached by an authorized NFC-e inside its limit, by a SAT sale passing both checks,
            // and by any other fiscal document type, which has no rule here.
            return true;
        }

        /// <summary>
        /// Recupera os pontos válidos do item de pontuação por programa de fidelidade, com intervalo de ID
        /// </summary>
        /// <param name="programa">Programa de fidelidade para filtro</param>
        /// <param name="numeroPDV">Número do PDV para processamento</param>
        /// <param name="idMinimoDesejado">ID mínimo para filtro</param>
        /// <param name="recuperarProdutos">Indica se é necessário recuperar os produtos da venda.</param>
        /// /// <param name="recuperarCodigosBarrasProdutos">Indica se é necessário recuperar os códigos de barras dos produtos da venda.</param>
        /// <param name="recuperarPagamentosVendas">Indica se é necessário recuperar os pagamentos das vendas.</param>
        /// <param name="recuperarPontuacoesCaixaAberto">Indica se é necessário recuperar as pontuações caixa que ainda não está fechado</param>
        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeValidasPorIntervaloIDs(ProgramasFidelidade programa, int numeroPDV, int idMinimoDesejado, int qtdMaximaPontuacoesRetornadas,
                                                                                                              bool recuperarProdutos, bool recuperarCodigosBarrasProdutos,
                                                                                                              bool recuperarPagamentosVendas, bool recuperarPontuacoesCaixaAberto)
        {
            // The final argument true puts the builder in ID-only mode: a projection of pontuação
            // ids in ascending order, with inner joins to Venda and Caixa only. In this path the
            // product, barcode and payment flags add no joins. Ge makes idMinimoDesejado
            // inclusive.
            ICriteria criteria = obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVendas, recuperarPontuacoesCaixaAberto, true)
                                                        .Add(Restrictions.Ge("this.Id", idMinimoDesejado));
            // A numeroPDV of zero or less keeps every PDV in the result.
            if (numeroPDV > 0)
                criteria.Add(Restrictions.Eq("Caixa.PDV.Id", numeroPDV));
            // The limit applies to the ascending id query, so it keeps the lowest ids; zero or
            // less means no limit. For example, idMinimo 500 with limit 100 returns at most the
            // 100 lowest matching ids from 500 upward.
            if (qtdMaximaPontuacoesRetornadas > 0)
                criteria.SetMaxResults(qtdMaximaPontuacoesRetornadas);

            // List<int> matches the Id projection the builder set in ID-only mode.
            List<int> listaPontuacoesIDs = criteria.List<int>().ToList();

            // When no id matches, returns a new empty list and skips the second query.
            if (listaPontuacoesIDs.IsNullOrEmpty())
                return new List<PontuacaoProgramaFidelidade>();

            // The second round trip loads full entities by id. No order is set on this query. The
            // program, situation, register and PDV filters were already applied when the ids were
            // chosen.
            return Sistema.Sessao.QueryOver<PontuacaoProgramaFidelidade>().WhereRestrictionOn(x => x.Id).IsIn(listaPontuacoesIDs).List().ToList();

        }

        /// <summary>
        /// Recupera os itens de pontuação válidos por programa de fidelidade, com intervalo de datas
        /// </summary>
        /// <param name="programa">Programa de fidelidade para filtro</param>
        /// <param name="dataInicial">Data de início para processamento</param>
        /// <param name="turnoInicial">Turno de início para processamento</param>
        /// <param name="dataFinal">Data de término para processamento</param>
        /// <param name="turnoFinal">Turno de término para processamento</param>
        /// <param name="numeroPDV">Número do PDV para processamento</param>
        /// <param name="recuperarProdutos">Indica se é necessário recuperar os produtos da venda.</param>
        /// /// <param name="recuperarCodigosBarrasProdutos">Indica se é necessário recuperar os códigos de barras dos produtos da venda.</param>
        /// <param name="recuperarPagamentosVendas">Indica se é necessário recuperar os pagamentos das vendas.</param>
        /// <param name="recuperarPontuacoesCaixaAberto">Indica se é necessário recuperar as pontuações caixa que ainda não está fechado</param>
        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeValidasPorPeriodo(ProgramasFidelidade programa, DateTime dataInicial, int turnoInicial, DateTime dataFinal,
                                                                                                          int turnoFinal, int numeroPDV,
                                                                                                          bool recuperarProdutos, bool recuperarCodigosBarrasProdutos,
                                                                                                          bool recuperarPagamentosVendas, bool recuperarPontuacoesCaixaAberto)
        {
            // Keeps rows whose (DataMovimento, Turno) pair lies between the two bounds, both
            // inclusive. A date strictly inside the range passes whatever its turno; a boundary
            // date also needs the turno test. For example, day 10 turno 2 to day 12 turno 1 takes
            // turnos 2 and up on day 10, all of day 11, and turnos up to 1 on day 12. Turnos are
            // cast to short to compare with the Turno property.
            ICriteria criteria = obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVendas, recuperarPontuacoesCaixaAberto)
                .Add(Restrictions.Or(
                             Restrictions.Gt("Caixa.DataMovimento", dataInicial),
                             Restrictions.And(
                                     Restrictions.Eq("Caixa.DataMovimento", dataInicial),
                                     Restrictions.Ge("Caixa.Turno", (short)(turnoInicial))))
                )
                .Add(Restrictions.Or(
                             Restrictions.Lt("Caixa.DataMovimento", dataFinal),
                             Restrictions.And(
                                     Restrictions.Eq("Caixa.DataMovimento", dataFinal),
                                     Restrictions.Le("Caixa.Turno", (short)(turnoFinal))))
                );
            // Zero or less keeps every PDV.
            if (numeroPDV > 0)
                criteria.Add(Restrictions.Eq("Caixa.PDV.Id", numeroPDV));

            // The builder set DistinctRootEntityResultTransformer, so pontuações repeated by the
            // collection joins come back once each.
            return criteria.List<PontuacaoProgramaFidelidade>().ToList();
        }

        /// <summary>
        /// Recupera os itens de pontuação válidos por programa de fidelidade de um caixa informado
        /// </summary>
        /// <param name="programa">Programa de fidelidade para filtro</param>
        /// <param name="caixa">Caixa dos itens</param>
        /// <param name="recuperarProdutos">Indica se é necessário recuperar os produtos da venda.</param>
        /// <param name="recuperarPagamentosVendas">Indica se é necessário recuperar os pagamentos das vendas.</param>
        /// <param name="recuperarPontuacoesCaixaAberto">Indica se é necessário recuperar as pontuações caixa que ainda não está fechado</param>
        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeValidasPorPeriodo(ProgramasFidelidade programa, Data.Caixa caixa,
                                                                                                         bool recuperarProdutos, bool recuperarCodigosBarrasProdutos,
                                                                                                         bool recuperarPagamentosVendas, bool recuperarPontuacoesCaixaAberto)
        {
            // Applies the same base filters, limited to the given register. caixa must not be
            // null, since its Id is read here.
            ICriteria criteria = obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVendas, recuperarPontuacoesCaixaAberto)
                .Add(Restrictions.Eq("Caixa.Id", caixa.Id));

            return criteria.List<PontuacaoProgramaFidelidade>().ToList();
        }

        /// <summary>
        /// Recupera os itens de pontuação válidos por programa de fidelidade, com intervalo de datas e envio pendente
        /// </summary>
        /// <param name="programa">Programa de fidelidade para filtro</param>
        /// <param name="dataInicial">Data de início para processamento</param>
        /// <param name="turnoInicial">Turno de início para processamento</param>
        /// <param name="dataFinal">Data de término para processamento</param>
        /// <param name="turnoFinal">Turno de término para processamento</param>
        /// <param name="recuperarProdutos">Indica se é necessário recuperar os produtos da venda.</param>
        /// <param name="recuperarPagamentosVendas">Indica se é necessário recuperar os pagamentos das vendas.</param>
        /// <param name="recuperarPontuacoesCaixaAberto">Indica se é necessário recuperar as pontuações caixa que ainda não está fechado</param>
        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeValidasPorPeriodoComEnvioPendente(ProgramasFidelidade programa, DateTime dataInicial, int turnoInicial,
                                                                                                                         DateTime dataFinal, int turnoFinal, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos,
                                                                                                                         bool recuperarPagamentosVendas, bool recuperarPontuacoesCaixaAberto)
        {
            // Adds the Pendente send situation to the same inclusive date-and-turno range as
            // above, and orders the result by ascending id.
            ICriteria criteria = obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVendas, recuperarPontuacoesCaixaAberto)
                .Add(Restrictions.Eq("this.SituacaoEnvioNumerico", (short)(SituacoesEnvioPontuacaoProgramaFidelidade.Pendente)))
                 .Add(Restrictions.Or(
                         Restrictions.Gt("Caixa.DataMovimento", dataInicial),
                         Restrictions.And(
                             Restrictions.Eq("Caixa.DataMovimento", dataInicial),
                             Restrictions.Ge("Caixa.Turno", (short)(turnoInicial))))
                 )
                 .Add(Restrictions.Or(
                         Restrictions.Lt("Caixa.DataMovimento", dataFinal),
                         Restrictions.And(
                             Restrictions.Eq("Caixa.DataMovimento", dataFinal),
                             Restrictions.Le("Caixa.Turno", (short)(turnoFinal))))
                 )
                 .AddOrder(new Order("this.Id", true)); ; // Ordenação por ID para ficar persistido no arquivo .SER por ordem de ID (visualização dos dados).

            return criteria.List<PontuacaoProgramaFidelidade>().ToList();
        }

        /// <summary>
        ///  Obtem a criteria para recuperar as informações das pontuações de programa de fidelidade da venda informada
        /// </summary>
        /// <param name="programa">Programa de fidelidade para filtro</param>
        /// <param name="recuperarProdutos">Indica se é necessário recuperar os produtos da venda.</param>
        /// /// <param name="recuperarCodigosBarrasProdutos">Indica se é necessário recuperar os códigos de barras dos produtos da venda.</param>
        /// <param name="recuperarPagamentosVenda">Indica se é necessário recuperar os pagamentos da venda</param>
        /// <param name="recuperarPontuacoesCaixaAberto">Indica se é necessário recuperar as pontuações caixa que ainda não está fechado</param>
        private static ICriteria obterCriteriaPontuacoesFidelidade(ProgramasFidelidade programa, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos,
                                                                   bool recuperarPagamentosVenda, bool recuperarPontuacoesCaixaAberto)
        {
            // The default path loads full entities with joins rather than only ids.
            return obterCriteriaPontuacoesFidelidade(programa, recuperarProdutos, recuperarCodigosBarrasProdutos,
                                              recuperarPagamentosVenda, recuperarPontuacoesCaixaAberto, false);
        }

        /// <summary>
        ///  Obtem a criteria para recuperar as informações das pontuações de programa de fidelidade da venda informada
        /// </summary>
        /// <param name="programa">Programa de fidelidade para filtro</param>
        /// <param name="recuperarProdutos">Indica se é necessário recuperar os produtos da venda.</param>
        /// /// <param name="recuperarCodigosBarrasProdutos">Indica se é necessário recuperar os códigos de barras dos produtos da venda.</param>
        /// <param name="recuperarPagamentosVenda">Indica se é necessário recuperar os pagamentos da venda</param>
        /// <param name="recuperarPontuacoesCaixaAberto">Indica se é necessário recuperar as pontuações caixa que ainda não está fechado</param>
        /// <param name="recuperarApenasIDsPontuacoes">Indica se é necessário recuperar apenas os IDs das pontuações</param>
        private static ICriteria obterCriteriaPontuacoesFidelidade(ProgramasFidelidade programa, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos,
                                                                   bool recuperarPagamentosVenda, bool recuperarPontuacoesCaixaAberto, bool recuperarApenasIDsPontuacoes)
        {
            // NHibernate names the root alias "this", and every property path below relies on it.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PontuacaoProgramaFidelidade>();

            if (recuperarApenasIDsPontuacoes)
            {
                // Both branches must create the Caixa alias, because the open-register filter
                // below and the callers' PDV, date and register restrictions all refer to "Caixa".
                criteria.CreateCriteria("this.Venda", "Venda", JoinType.InnerJoin);
                criteria.CreateCriteria("this.Venda.Caixa", "Caixa", JoinType.InnerJoin);

                // Projecting the id makes List return ints. The ascending order lets a max-results
                // limit keep the lowest ids.
                criteria.SetProjection(Data.Extensions.SetAlias("this.Id"));
                criteria.AddOrder(new Order("this.Id", true)); // Ordenação por ID para ficar persistido no arquivo .SER por ordem de ID (visualização dos dados).
            }
            else
            {
                // Inner joins on the collections repeat a pontuação once per joined row. This
                // transformer folds the repeats back to one instance each, in memory after the
                // query.
                criteria.SetResultTransformer(new DistinctRootEntityResultTransformer());
                criteria = adicionarJoinsQueryPontuacoes(criteria, recuperarProdutos, recuperarCodigosBarrasProdutos, recuperarPagamentosVenda);
            }

            // Enum values are cast to short to compare with the numeric mapped columns, so only
            // Valida pontuações of the given program pass.
            criteria.Add(Restrictions.Eq("this.ProgramaFidelidadeNumerico", (short)(programa)))
                    .Add(Restrictions.Eq("this.SituacaoNumerico", (short)(ProgramasFidelidadeSituacoesPontuacoes.Valida)));

            // By default only registers with status Fechado count; passing true also includes open
            // registers.
            if (!recuperarPontuacoesCaixaAberto)
                criteria.Add(Restrictions.Eq("Caixa.StatusNumerico", (short)TiposStatusCaixa.Fechado));

            return criteria;
        }

        /// <summary>
        /// Adiciona os Joins necessários para a recuperação o resultado de acordo com as opções
        /// </summary>
        /// <param name="crit">criteria</param>
        private static ICriteria adicionarJoinsQueryPontuacoes(ICriteria crit, bool recuperarProdutos, bool recuperarCodigosBarrasProdutos, bool recuperarPagamentosVenda)
        {
            // All joins are inner. A pontuação without items, or a sale without items, drops out
            // of the result. When the flags request them, items without a product and sales
            // without payments drop out too.
            crit.CreateCriteria("this.ItensPontuacao", "ItensPontuacao", JoinType.InnerJoin);
            crit.CreateCriteria("this.Venda", "Venda", JoinType.InnerJoin);
            crit.CreateCriteria("this.Venda.Itens", "ItensVenda", JoinType.InnerJoin);
            if (recuperarProdutos)
                crit.CreateCriteria("this.Venda.Itens.Produto", "Produto", JoinType.InnerJoin);
            if (recuperarPagamentosVenda)
                crit.CreateCriteria("this.Venda.Pagamentos", "Pagamentos", JoinType.InnerJoin);
            // Creates the Caixa alias that the builder's status filter and the callers'
            // restrictions refer to.
            crit.CreateCriteria("this.Venda.Caixa", "Caixa", JoinType.InnerJoin);

            return crit;
        }

        /// <summary>
        /// Valida se o cliente informado é uma pessoa jurídica
        /// </summary>
        public static bool VerificarExistenciaPessoaJuridica(Data.Venda venda)
        {
            // Se não é nula a parte daqui pra baixo fazer validação, que o cliente é CPF ou CNPJ
            if (venda == null)
                return false;

            // A sale with neither a registered nor a walk-in customer is never a legal entity.
            if ((venda.Cliente == null) && (venda.ClienteAvulso == null))
                return false;

            // The registered customer is checked first. It counts if saved (Id > 0) with a valid
            // CNPJ, or with a valid CPF and the rural producer flag. For example, a saved customer
            // with a valid CPF who is not a rural producer does not count.
            if (venda.Cliente != null && venda.Cliente.Id > 0 && (venda.Cliente.NumeroCPFCNPJ.CNPJValido() || ((venda.Cliente.NumeroCPFCNPJ.CPFValido() && (venda.Cliente.IsProdutorRural)))))
                return true;

            // Applies the same test to the walk-in customer, reached only when the registered
            // customer did not qualify.
            if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0 && (venda.ClienteAvulso.NumeroCPFCNPJ.CNPJValido() || ((venda.ClienteAvulso.NumeroCPFCNPJ.CPFValido() && (venda.ClienteAvulso.IsProdutorRural)))))
                return true;

            return false;
        }

        /// <summary>
        /// Recupera as pontuações de potrama de fidelidade vinculados a venda
        /// </summary>
        /// <param name="venda">Venda das pontuações</param>
        internal static List<PontuacaoProgramaFidelidade> RecuperarPontuacoesFidelidadeVinculadasVenda(Data.Venda venda)
        {
            // Filters by entity equality on Venda. The inner join to ItensPontuacao drops
            // pontuações without items, and the transformer folds join duplicates back to one per
            // pontuação.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PontuacaoProgramaFidelidade>()
                .SetResultTransformer(new DistinctRootEntityResultTransformer())
                .CreateCriteria("this.ItensPontuacao", "ItensPontuacao", JoinType.InnerJoin)
                .Add(Restrictions.Eq("this.Venda", venda));


            List<PontuacaoProgramaFidelidade> listaPontuacoes = criteria.List<PontuacaoProgramaFidelidade>().ToList();

            if (listaPontuacoes != null)
            {
                // Points each loaded pontuação at the caller's venda instance, so later changes
                // through either reference reach the same object.
                foreach (PontuacaoProgramaFidelidade pontuacao in listaPontuacoes)
                    pontuacao.Venda = venda;

            }

            return listaPontuacoes;
        }


        /// <summary>
        /// Obtém a lista de itens válidos da venda, ou seja, itens que não estão em situação de cancelamento.
        /// </summary>
        public static List<ItemVenda> ObterItensValidos(Data.Venda venda)
        {
            // Keeps only items with situation Ativo; venda.Itens must not be null. The returned
            // list is new, but it holds the same item objects as the sale.
            return (from i in venda.Itens
                    where i.Situacao == SituacoesItemVenda.Ativo
                    select i).ToList();
        }

        /// <summary>
        /// Método responsável por validar um item de venda para ser inserido nela.
        /// </summary>
        /// <param name="itemVenda">Entidade que representa o item de venda.</param>
        /// <returns>Retorna um resultado com a informação se a validação do item de venda.</returns>
        public static ResultadoMetodo ValidarItemVenda(ItemVenda itemVenda)
        {
            // Starts as success. Each check below returns a failed result with its message at the
            // first failure, so later checks run only on items that passed the earlier ones.
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            // Without a fueling, nozzle or service, the item is validated as its Produto under
            // type Indefinido.
            TiposEntidadeItemVenda tipoEntidade = TiposEntidadeItemVenda.Indefinido;
            object entidade = itemVenda.Produto;
            // Stays 0 in this method and is passed to the price check as the pending fueling
            // price.
            double precoAbastecimentoPendente = 0;

            // Priority order is automation fueling, then nozzle, then service; the first with a
            // saved id (Id > 0) decides the type. The fueling is wrapped in an
            // AbastecimentoPendente before it reaches the validators.
            if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0)
            {
                tipoEntidade = TiposEntidadeItemVenda.AbastecimentoAutomacao;
                entidade = new AbastecimentoPendente(itemVenda.AbastecimentoAutomacao);
            }

            else if (itemVenda.Bico != null && itemVenda.Bico.Id > 0)
            {
                tipoEntidade = TiposEntidadeItemVenda.Bico;
                entidade = itemVenda.Bico;
            }

            else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
            {
                tipoEntidade = TiposEntidadeItemVenda.Servico;
                entidade = itemVenda.Servico;
            }

            string mensagemErro;
            bool autoCorrigido;

            // First checks the entity itself, identified by code or barcode, and fails with the
            // validator's message.
            if (!PDV.ValidarEntidadeItemVenda(tipoEntidade, entidade,
                                                 ModosIdentificacaoEntidadeItemVenda.CodigoOuBarras,
                                                 out mensagemErro, out autoCorrigido))
                return new ResultadoMetodo(false, mensagemErro);

            // Progress entries go to the fiscal log only when additional logs are switched on.
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Fiscal, "Fazendo validações do item - 1");

            // This initial value is replaced by the out argument of the price check.
            TipoInconsistencia tipoInconsistencia = TipoInconsistencia.TodasAsVerificacoes;

            // A special price above zero is checked instead of the unit price. For example,
            // PrecoUnitario 6.10 with PrecoEspecial 5.90 validates 5.90.
            if (!PDV.ValidarPrecoUnitarioItemVenda(tipoEntidade, entidade, (itemVenda.PrecoEspecial > 0) ? itemVenda.PrecoEspecial : itemVenda.PrecoUnitario,
                                                    precoAbastecimentoPendente, out mensagemErro, out tipoInconsistencia))
                return new ResultadoMetodo(false, mensagemErro);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Fiscal, "Fazendo validações do item - 2");

            // Then checks quantity, and after it the total value, each against the same entity and
            // type chosen above.
            if (!PDV.ValidarQuantidadeItemVenda(tipoEntidade, entidade, itemVenda.Quantidade, true, out mensagemErro))
                return new ResultadoMetodo(false, mensagemErro);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Fiscal, "Fazendo validações do item - 3");

            if (!PDV.ValidarValorTotalItemVenda(tipoEntidade, entidade, itemVenda.ValorTotal, out mensagemErro))
                return new ResultadoMetodo(false, mensagemErro);

            // All four checks passed, so the initial success result is returned.
            return resultado;
        }

        /// <summary>
        /// Verificar se alguma informação foi preenchida de cliente convendiado
        /// veículo
        /// </summary>
        /// <param name="venda"></param>
        /// <returns></returns>
        public static bool VerificarSeVendaPossuiAlgumDadoDeClienteConveniadoVeiculo(Data.Venda venda)
        {
            // Returns true as soon as any one field is filled. That means a saved price-special
            // customer, customer, conveniado or walk-in customer (Id > 0), a plate with something
            // left after removing dashes and trimming, or a non-blank consumer CPF/CNPJ. For
            // example, a plate of "-" alone counts as empty.
            if ((venda.ClientePrecoEspecial == null || venda.ClientePrecoEspecial.Id <= 0) &&
                (venda.Cliente == null || venda.Cliente.Id <= 0) &&
                (venda.Conveniado == null || venda.Conveniado.Id <= 0) &&
                (venda.PlacaVeiculo == null || venda.PlacaVeiculo.Replace("-", "").Trim().Length <= 0) &&
                (venda.ClienteAvulso == null || venda.ClienteAvulso.Id <= 0) &&
                (venda.CPF_CNPJ_Consumidor == null || venda.CPF_CNPJ_Consumidor.Trim().Length <= 0))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Verificar se alguma informação foi preenchida de cliente convendiado
        /// veículo na préconta
        /// </summary>
        /// <param name="preConta"></param>
        /// <returns></returns>
        public static bool VerificarSePreContaPossuiAlgumDadoDeClienteConveniadoVeiculo(Data.PreConta preConta)
        {
            // Applies the same field-by-field test as the sale version, on the pré-conta.
            if ((preConta.ClientePrecoEspecial == null || preConta.ClientePrecoEspecial.Id <= 0) &&
                (preConta.Cliente == null || preConta.Cliente.Id <= 0) &&
                (preConta.Conveniado == null || preConta.Conveniado.Id <= 0) &&
                (preConta.PlacaVeiculo == null || preConta.PlacaVeiculo.Replace("-", "").Trim().Length <= 0) &&
                (preConta.ClienteAvulso == null || preConta.ClienteAvulso.Id <= 0) &&
                (preConta.CPF_CNPJ_Consumidor == null || preConta.CPF_CNPJ_Consumidor.Trim().Length <= 0))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Método responsável por verificar se a venda precisa de cálculo de
        /// encerrante, e se precisa realizar o mesmo baseando-se nos
        /// parâmetros.
        /// </summary>
        /// <param name="venda"></param>
        /// <returns></returns>
        internal static Data.Venda CalcularEncerrantesAbastecimentosSemAutomacao(Data.Venda venda)
        {
            // Readings are filled only in the PDV app with the manual-meter calculation enabled;
            // otherwise the sale comes back untouched.
            if (!CacheDados.ExecutandoAplicativoPDV ||
                !Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                return venda;
            foreach (ItemVenda item in venda.Itens)
            {
                // Items that are not Ativo, such as cancelled ones, are skipped.
                if (item.Situacao == SituacoesItemVenda.Ativo)
                {
                    // Only nozzle items with no automation fueling receive a manual reading.
                    if (item.Bico != null &&
                        item.Bico.Id > 0 &&
                        (item.AbastecimentoAutomacao == null ||
                        item.AbastecimentoAutomacao.Id <= 0))
                    {
                        // An existing saved reading is kept, so calling this method again does not
                        // recompute it.
                        if (item.EncerranteAbastecimentoSemAutomacao == null ||
                            item.EncerranteAbastecimentoSemAutomacao.Id <= 0)
                            item.EncerranteAbastecimentoSemAutomacao = Abastecimento.PreencherEncerrantesAbastecimentoManual(item);
                    }
                }
            }
            // Returns the same instance it received, changed in place.
            return venda;

        }

        /// <summary>
        /// Recebe uma instância da venda e converte ela para uma pré-conta.
        /// Ambas possuem os mesmos atributos, sendo necessário apenas que as listas sejam convertidas.
        /// </summary>
        /// <param name="venda">A venda a ser convertida.</param>
        /// <returns></returns>
        public static Data.PreConta ConverterParaPreConta(Data.Venda venda)
        {
            // Builds the pré-conta from the sale with ConverterTipoObjeto; the items are then
            // converted one by one below.
            Data.PreConta preConta = Util.ConverterTipoObjeto<Data.PreConta>(venda);

            // Após converter, copiar os itens da venda atual.
            foreach (ItemVenda itemVenda in venda.Itens)
            {
                // Each item's PreConta back-reference is set to the new pré-conta before it is
                // added, so both sides of the relation point at the same new object.
                // preConta.Itens must already exist after the conversion.
                ItemPreConta itemPreConta = Util.ConverterTipoObjeto<ItemPreConta>(itemVenda);
                itemPreConta.PreConta = preConta;
                preConta.Itens.Add(itemPreConta);

            }

            return preConta;
        }

        /// <summary>
        /// Métodos responsáveis por ratear desconto Subtotal entre os itens
        /// </summary>
        /// <param name="preConta"> pré-conta</param>
        public static void RatearDescontoSubtotalEntreItensCFWin(ref Data.PreConta preConta)
        {
            //Converte Para venda Para poder executar ratear
            Data.Venda venda = PreConta.ConverterParaVenda(preConta);
            // Runs the sale version of the discount split on the converted copy.
            RatearDescontoSubtotalEntreItensCFWin(ref venda); // chama ratear venda
            // A new pré-conta replaces the caller's reference through ref. Any other reference
            // still held to the old pré-conta does not see the split.
            preConta = Venda.ConverterParaPreConta(venda); //converte venda de volta para pré-conta
        }

        /// <summary>
        /// Métodos responsáveis por ratear desconto Subtotal entre os itens
        /// </summary>
        /// <param name="venda"> venda</param>
        public static void RatearDescontoSubtotalEntreItensCFWin(ref Data.Venda venda)
        {
            // Passes true for the extra flag of the two-argument overload; the ref lets that
            // overload's changes reach the caller's variable.
            RatearDescontoSubtotalEntreItensCFWin(ref venda, true);
        }
    }
}
