/*
 * Keeps the till's fixed set of payment methods in step with the database and caches them in
 * CacheDados, then uses that cache and the current sale to decide how much change each kind of
 * payment may return. VerificarPermissaoTrocoVenda runs when a payment is entered: it totals the
 * payments by class, checks each class against its configured limit, asks for a manager password
 * where the settings allow an exception, and stores the approved amounts in
 * PDV.ControleValoresAutorizadosParaTroco. AtribuirTrocoPorFormasPagamento later reads those
 * stored amounts to split the change across the payments in a fixed priority order. So the check
 * must run for a sale before the change is spread. Smaller helpers group payments for display,
 * print the exchange report on the fiscal printer and run NHibernate lookups.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System.Text;
using NHibernate.Linq;
using NHibernate.Criterion;
using NHibernate;
namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static and stateless apart from the values it writes to CacheDados and PDV, so every method
    /// acts on the one till session those classes hold.
    /// </summary>
    public static class FormaPagamento
    {
        /// <summary>
        /// Carrega a lista de formas de pagamento padrão do sistema, inserindo-as no banco de dados, se
        /// necessário
        /// </summary>
        public static void DefinirFormasPagamentoPadrao()
        {
            // The rows are read ordered by the "Ordem" column, which is the order the cached
            // defaults keep.
            List<Data.FormaPagamento> formasPgto = DAO.RecuperarLista<Data.FormaPagamento>("Ordem", null);

            // Rows that were just inserted are not in the first list, so the list is read again
            // only when at least one insert or update ran.
            if (atualizarFormasPagamento(formasPgto))
                formasPgto = DAO.RecuperarLista<Data.FormaPagamento>("Ordem", null);

            // The cache is rebuilt from scratch on each call. A row enters it only when its Id
            // equals the integer value of some ClassesFormaPagamento member, which holds for the
            // defaults because each one is created with Id = (int)Classe. Rows with any other Id
            // are left out.
            CacheDados.FormasPagamentoPadrao = new List<FormaPagamentoPadrao>();
            // Each enum value is read back as int (which works only while the enum's underlying
            // type is int), and each number is taken once: the aliases share their numbers.
            Array classesFormaPgto = Enum.GetValues(typeof(ClassesFormaPagamento)).Cast<int>().Distinct().ToArray();
            foreach (Data.FormaPagamento fp in formasPgto)
            {
                foreach (int classe in classesFormaPgto)
                {
                    if (fp.Id == classe)
                    {
                        CacheDados.FormasPagamentoPadrao.Add(new FormaPagamentoPadrao
                        {
                            Classe = (ClassesFormaPagamento)classe,
                            FormaPagamento = fp
                        });

                        // The check uses the row's stored Classe, not the loop value. The ECF card
                        // description is taken from the database row, because existing rows never
                        // have DescricaoECF overwritten by the defaults.
                        if (fp.Classe == ClassesFormaPagamento.CartaoTEF)
                        {
                            // A null, empty or whitespace-only description falls back to the fixed
                            // text so the card description is never blank.
                            if (!Util.IsNullOrTrimEmpty(fp.DescricaoECF))
                                CacheDados.DescricaoFormaPgtoCartaoECF = fp.DescricaoECF;
                            else
                                CacheDados.DescricaoFormaPgtoCartaoECF = "CARTAO"; // compatibilidade com usuários que utilizavam esta descrição por padrão do sistema!
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Atualiza os dados das formas de pagamento conforme os dados definidos nesta rotina
        /// </summary>
        private static bool atualizarFormasPagamento(List<Data.FormaPagamento> formasPgto)
        {
            // With no rows at all, every default below is compared against an empty list and so
            // turns into an INSERT.
            if (formasPgto == null)
                formasPgto = new List<Data.FormaPagamento>();

            // Collects every INSERT and UPDATE first so they can all be sent together in one
            // transaction at the end.
            List<ComandoBD> comandosBD = new List<ComandoBD>();

            // Each default gets Id equal to its enum value, so Id and Classe agree, and the lookup
            // by Id in prepararComandoAtualizacaoFormaPgto finds the same row on every start-up.
            Data.FormaPagamento fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.Dinheiro;
            fp.Classe = ClassesFormaPagamento.Dinheiro;
            fp.Descricao = "Dinheiro";
            fp.DescricaoECF = "Dinheiro";
            fp.DescricaoFiscal = "Dinheiro";
            fp.Ordem = 1;
            // Existing rows are matched by Id. A matching row gets an UPDATE only if its
            // description, class, fiscal description or order differs from the values set here.
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.Cheque;
            fp.Classe = ClassesFormaPagamento.Cheque;
            fp.Descricao = "Cheque";
            fp.DescricaoECF = "CHEQUE";
            fp.DescricaoFiscal = "Cheque";
            fp.Ordem = 2;
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.CartaoTEF;
            fp.Classe = ClassesFormaPagamento.CartaoTEF;
            fp.Descricao = "Cartão TEF";
            fp.DescricaoECF = "CARTAO";
            fp.DescricaoFiscal = "Cartão de Crédito";
            fp.Ordem = 3;
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.CartaoPOS;
            fp.Classe = ClassesFormaPagamento.CartaoPOS;
            fp.Descricao = "Cartão POS";
            fp.DescricaoECF = "CARTAO";
            fp.DescricaoFiscal = "Cartão de Crédito";
            fp.Ordem = 4;
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.NotaPrazo;
            fp.Classe = ClassesFormaPagamento.NotaPrazo;
            fp.Descricao = "Nota Prazo";
            fp.DescricaoECF = "PRAZO";
            fp.DescricaoFiscal = "Crédito Loja";
            fp.Ordem = 5;
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.CartaFrete;
            fp.Classe = ClassesFormaPagamento.CartaFrete;
            fp.Descricao = "Carta Frete";
            fp.DescricaoECF = "FRETE";
            fp.DescricaoFiscal = "Crédito Loja";
            fp.Ordem = 6;
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);

            fp = new Data.FormaPagamento();
            fp.Id = (int)ClassesFormaPagamento.Crediario;
            fp.Classe = ClassesFormaPagamento.Crediario;
            fp.Descricao = "Crediário";
            fp.DescricaoECF = "PRAZO";
            fp.DescricaoFiscal = "Crédito Loja";
            fp.Ordem = 7;
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);
            fp = new Data.FormaPagamento();

            fp.Id = (int)ClassesFormaPagamento.QR_COB_AGORA;
            fp.Classe = ClassesFormaPagamento.QR_COB_AGORA;
            fp.Descricao = "Qr Abastece Aí";
            fp.DescricaoECF = "Qr Abastece Aí";
            fp.DescricaoFiscal = "Qr Abastece Aí";
            fp.Ordem = 8;
            prepararComandoAtualizacaoFormaPgto(formasPgto, fp, ref comandosBD);


            // False tells DefinirFormasPagamentoPadrao that the list it already read is current,
            // so it skips the second database read.
            if (comandosBD.Count <= 0)
                return false;

            // All changes go through in one call so the defaults are stored together and not
            // half-applied.
            DAO.ExecutarComandosTransacionados(comandosBD);

            return true;
        }

        /// <summary>
        /// A new row gets all the default fields, including DescricaoECF. An existing row keeps
        /// whatever DescricaoECF it already has, because that field is neither compared nor copied.
        /// </summary>
        private static void prepararComandoAtualizacaoFormaPgto(List<Data.FormaPagamento> formasPgto, Data.FormaPagamento fp, ref List<ComandoBD> comandosBD)
        {
            // Matching is by Id only; a duplicate Id in the list resolves to its first occurrence.
            Data.FormaPagamento fpAtual = formasPgto.FirstOrDefault(f => f.Id == fp.Id);
            if (fpAtual != null)
            {
                if (fpAtual.Descricao != fp.Descricao || fpAtual.Classe != fp.Classe || fpAtual.DescricaoFiscal != fp.DescricaoFiscal || 
                        fpAtual.Ordem != fp.Ordem)
                {
                    // The loaded entity is changed in place and that same object is queued for
                    // UPDATE, so the caller's list already shows the new values before the
                    // commands run.
                    fpAtual.Descricao = fp.Descricao;
                    fpAtual.Classe = fp.Classe;
                    fpAtual.DescricaoFiscal = fp.DescricaoFiscal;
                    fpAtual.Ordem = fp.Ordem;
                    comandosBD.Add(new ComandoBD(fpAtual, TipoComandoBD.Update));
                }
            }
            else
            {
                // The default object itself is queued for INSERT, with the Id set above.
                comandosBD.Add(new ComandoBD(fp, TipoComandoBD.Insert));
            }
        }

        /// <summary>
        /// Obtém uma forma de pagamento decorrente da associação entre uma classe do sistema e uma forma de pagamento
        /// para assegurar compatibilidade com o subsistema Core
        /// </summary>
        public static Data.FormaPagamento ObterFormaPagamentoPadrao(ClassesFormaPagamento classe)
        {
            // Stays null when no cached entry has the requested class, which leads to the
            // exception below.
            Data.FormaPagamento fp = null;

            // Fills the cache lazily on first use. After that the cache is only rebuilt when
            // DefinirFormasPagamentoPadrao is called again.
            if (CacheDados.FormasPagamentoPadrao == null)
                DefinirFormasPagamentoPadrao();

            // Returns the first cached entry for the class; the cache holds at most one entry per
            // class because each row Id matches exactly one enum value.
            foreach (FormaPagamentoPadrao fpp in CacheDados.FormasPagamentoPadrao)
            {
                if (fpp.Classe == classe)
                {
                    fp = fpp.FormaPagamento;
                    break;
                }
            }

            // A class with no stored row is treated as a setup error and raised instead of
            // returning null.
            if (fp == null)
                throw new Exception("Não foi encontrada uma forma de pagamento padrão do sistema");

            return fp;
        }

        /// <summary>
        /// Faz a sumarização do pagamentos por tipo de forma de pagamento, considerando o nome do sistema integrado que realizou
        /// a operação, independentemente de qual seja a forma de pagamento padrão do sistema associada a cada sistema integrado
        /// </summary>
        public static List<Data.Pagamento> SumarizarPagamentosPorForma(List<Data.Pagamento> pagamentos)
        {
            // Groups by the text shown on screen, not by payment method, so two methods with the
            // same description merge into one line. One method used through two integrated systems
            // with different names gives two lines.
            Dictionary<string, Data.Pagamento> dctPgto = new Dictionary<string, Data.Pagamento>();

            foreach (Data.Pagamento pgto in pagamentos)
            {
                // Payments made in an integrated system are grouped under that system's name
                // instead of the method's description.
                string descricaoApresentacaoTela = pgto.FormaPagamento.Descricao;

                // For these payments DetalhePgtoCartao is read directly, so it must be set. The
                // manager id comes from the card's GerenciadorTEF when a card is linked, otherwise
                // from GerenciadorId.
                if (Pagamento.VerificarSePagamentoEfetuadoEmSistemaIntegrado(pgto))
                    descricaoApresentacaoTela = Pagamento.ObterNomeSistemaIntegrado(pgto.DetalhePgtoCartao.Cartao != null
                            ? pgto.DetalhePgtoCartao.Cartao.GerenciadorTEF.Id : pgto.DetalhePgtoCartao.GerenciadorId);

                // Adds to the group's running total, rounded to cents each time. For example,
                // 10.00 and 5.50 in cash become one entry of 15.50.
                if (dctPgto.ContainsKey(descricaoApresentacaoTela))
                    dctPgto[descricaoApresentacaoTela].Valor = Math.Round(dctPgto[descricaoApresentacaoTela].Valor + pgto.Valor, 2);
                else
                {
                    // The first payment of a group supplies the links to sale, receipt, settlement
                    // and exchange and the starting amount. Later payments in the group add only
                    // their Valor.
                    Data.Pagamento pNew = new Data.Pagamento()
                    {
                        Venda = pgto.Venda,
                        Receita = pgto.Receita,
                        Quitacao = pgto.Quitacao,
                        TrocaFormasPagamento = pgto.TrocaFormasPagamento,
                        Valor = pgto.Valor
                    };

                    // A new FormaPagamento is built so that setting the display text never changes
                    // the entity shared with the real payments.
                    pNew.FormaPagamento = new Data.FormaPagamento();
                    pNew.FormaPagamento.DescricaoApresentacaoTela = descricaoApresentacaoTela; // atribuição específica para o relatório de formas de pagamento da venda
                    pNew.FormaPagamento.Classe = pgto.FormaPagamento.Classe;
                    pNew.FormaPagamento.Descricao = pgto.FormaPagamento.Descricao;

                    dctPgto.Add(descricaoApresentacaoTela, pNew);
                }
            }

            return dctPgto.Values.ToList();
        }

        /// <summary>
        /// Verifica se a forma de pagamento de acordo com a sua associação com uma classe recebida permite
        /// troco
        /// </summary>
        public static bool VerificarPermissaoTrocoVenda(ClassesFormaPagamento classeUltimaFormaPagamento, double valorUltimoPgto, List<Data.Pagamento> pagamentos,
                double valorTotalLiquidoOperacao, int idOperacao, out bool trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha,
                out bool trocoParaChequeAcimaLimiteAutorizadoAtravesSenha)
        {
            // These per-class totals include the payment being checked and are the most change
            // each class could cover before limits are applied.
            double valorTrocoDinheiro = 0;
            double valorTrocoCartao = 0;
            double valorTrocoCheque = 0;
            double valorTrocoCarteiraFidelidade = 0;
            double totalPagamentos = 0;
            double valorTroco = 0;
            string mensagem = string.Empty;

            // Both out flags are set to false here and nothing later in the method sets them to
            // true.
            trocoParaCartaoAcimaLimiteAutorizadoAtravesSenha = false;
            trocoParaChequeAcimaLimiteAutorizadoAtravesSenha = false;

            // For term-sale and store-credit classes only the last payment is compared with the
            // net total. For example, total 100.00 and a last payment of 120.00 give 20.00 of
            // change, so the payment is refused.
            if (classeUltimaFormaPagamento == ClassesFormaPagamento.NotaPrazo ||
                    classeUltimaFormaPagamento == ClassesFormaPagamento.Crediario)
            {
                valorTroco = Math.Round(valorUltimoPgto - valorTotalLiquidoOperacao, 2);
                if (valorTroco > 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        "Não é permitido devolver troco para " + Util.GetDescription(classeUltimaFormaPagamento));
                    return false;
                }

                return true;
            }
            else
            {
                // Earlier payments are added per class. Classes outside the switch, such as term
                // sale, still count toward totalPagamentos but can return no change through it.
                if (pagamentos != null)
                {
                    foreach (Data.Pagamento pgto in pagamentos)
                    {
                        switch (pgto.FormaPagamento.Classe)
                        {
                            case ClassesFormaPagamento.Dinheiro:
                                valorTrocoDinheiro = Math.Round(valorTrocoDinheiro + pgto.Valor, 2);
                                break;
                            case ClassesFormaPagamento.Cheque:
                                valorTrocoCheque = Math.Round(valorTrocoCheque + pgto.Valor, 2);
                                break;
                            case ClassesFormaPagamento.CartaoTEF:
                            case ClassesFormaPagamento.CartaoPOS:
                                valorTrocoCartao = Math.Round(valorTrocoCartao + pgto.Valor, 2);
                                break;
                            case ClassesFormaPagamento.CartaFrete:
                                valorTrocoCarteiraFidelidade = Math.Round(valorTrocoCarteiraFidelidade + pgto.Valor, 2);
                                break;
                        }

                        totalPagamentos = Math.Round(totalPagamentos + pgto.Valor, 2);
                    }
                }

                // The new payment is not yet in the pagamentos list, so its amount is added to its
                // class total separately.
                switch (classeUltimaFormaPagamento)
                {
                    case ClassesFormaPagamento.Dinheiro:
                        valorTrocoDinheiro = Math.Round(valorTrocoDinheiro + valorUltimoPgto, 2);
                        break;
                    case ClassesFormaPagamento.Cheque:
                        valorTrocoCheque = Math.Round(valorTrocoCheque + valorUltimoPgto, 2);
                        break;
                    case ClassesFormaPagamento.CartaoTEF:
                    case ClassesFormaPagamento.CartaoPOS:
                        valorTrocoCartao = Math.Round(valorTrocoCartao + valorUltimoPgto, 2);
                        break;
                    case ClassesFormaPagamento.CartaFrete:
                        valorTrocoCarteiraFidelidade = Math.Round(valorTrocoCarteiraFidelidade + valorUltimoPgto, 2);
                        break;
                }

                totalPagamentos = Math.Round(totalPagamentos + valorUltimoPgto, 2);
                // Example: an earlier card payment of 50.00 plus a new cash payment of 100.00
                // against a net total of 120.00 gives totalPagamentos 150.00 and valorTroco 30.00.
                valorTroco = Math.Round(totalPagamentos - valorTotalLiquidoOperacao, 2);

                // No overpayment means no change, so the payment is accepted with no limit checks
                // and the stored authorized amounts are not touched.
                if (valorTroco <= 0)
                    return true;

                bool trocoDinheiroAcimaLimite = false;
                bool trocoDinheiroNaoPermitido = false;
                double limiteMaximoTrocoDinheiro = 0;
                // Each call returns the class's full total when it is within its limit, the limit
                // itself when it is over, or 0 when change is barred. The two flags and the limit
                // come back through the ref parameters.
                double valorTrocoDinheiroNecessario = VerificarLimiteTrocoPagamento(ClassesFormaPagamento.Dinheiro, valorTrocoDinheiro,
                        ref trocoDinheiroAcimaLimite, ref trocoDinheiroNaoPermitido, ref limiteMaximoTrocoDinheiro);

                bool trocoCartaoAcimaLimite = false;
                bool trocoCartaoNaoPermitido = false;
                double limiteMaximoTrocoCartao = 0;
                // CARTAO_POS stands for both card classes, whose limit and bar read the same
                // settings, so POS and TEF totals are checked together.
                double valorTrocoCartaoNecessario = VerificarLimiteTrocoPagamento(ClassesFormaPagamento.CartaoPOS, valorTrocoCartao,
                        ref trocoCartaoAcimaLimite, ref trocoCartaoNaoPermitido, ref limiteMaximoTrocoCartao);

                bool trocoChequeAcimaLimite = false;
                bool trocoChequeNaoPermitido = false;
                double limiteMaximoTrocoCheque = 0;
                double valorTrocoChequeNecessario = VerificarLimiteTrocoPagamento(ClassesFormaPagamento.Cheque, valorTrocoCheque,
                        ref trocoChequeAcimaLimite, ref trocoChequeNaoPermitido, ref limiteMaximoTrocoCheque);

                // Freight-letter payments have no limit and need no password, so their whole total
                // counts as change that is always available.
                double valorTrocoPermitidoNaoSenha = valorTrocoCarteiraFidelidade;

                // This shared object carries the approved amounts per class to
                // AtribuirTrocoPorFormasPagamento. It is created on first use and then overwritten
                // on every check that reaches this point.
                if (PDV.ControleValoresAutorizadosParaTroco == null)
                    PDV.ControleValoresAutorizadosParaTroco = new ControleValoresAutorizadosParaTroco();

                // The values start at the no-password amounts. Only a granted manager password
                // below raises the card or cheque amount.
                PDV.ControleValoresAutorizadosParaTroco.ValorTrocoDinheiroAutorizado = valorTrocoDinheiroNecessario;
                PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = valorTrocoCartaoNecessario;
                PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = valorTrocoChequeNecessario;

                double valorTrocoDisponivelSemSituacaoExcepcionalAutorizada = Math.Round(valorTrocoDinheiroNecessario + valorTrocoChequeNecessario +
                        valorTrocoCartaoNecessario + valorTrocoPermitidoNaoSenha, 2); // Somatório de todas as devoluções de troco possíveis máximas que independem de senha excepcional

                // Accepted at once only when the no-password amounts cover the change and no class
                // total is over its limit.
                if (valorTroco <= valorTrocoDisponivelSemSituacaoExcepcionalAutorizada &&
                        !trocoCartaoAcimaLimite && !trocoChequeAcimaLimite && !trocoDinheiroAcimaLimite)
                {
                    return true;
                }

                if (trocoDinheiroAcimaLimite || trocoDinheiroNaoPermitido)
                {
                    // A margem de valor destinada a somar todos os pagamento em dinheiro. Estando em CARTAO, CHEQUE o troco pode ser todo
                    // em dinheiro, mas na venda pode haver pagamentos que não sejam em dinheiro. Será então ajustado o limite de troco de dinheiro,
                    // caso o troco de dinheiro não tenha sido autorizado (nesta ou em situações anteriores)
                    if (trocoDinheiroNaoPermitido)
                        limiteMaximoTrocoDinheiro = 0;

                    // The cash above the cash limit cannot come back as change, so it is removed
                    // from what the sale can return. Example: cash 300.00, cash limit 100.00,
                    // payments 300.00 and change 150.00 give 200.00 that cannot return and only
                    // 100.00 available, so the payment is refused.
                    double valorPagtoDinheiroNaoPodeSerTroco = Math.Round(valorTrocoDinheiro - limiteMaximoTrocoDinheiro, 2);
                    // Everything paid other than the cash above the limit. When this still covers
                    // the change, the cash problem is ignored and the card and cheque checks below
                    // decide.
                    double valorTotalTrocoDisponivelNaVendaSalvoDinheiro = Math.Round(totalPagamentos - valorPagtoDinheiroNaoPodeSerTroco, 2);
                    if (valorTotalTrocoDisponivelNaVendaSalvoDinheiro < valorTroco)
                    {
                        if (trocoDinheiroNaoPermitido)
                            mensagem = "Não é permitido devolver troco para dinheiro";
                        else
                            mensagem = "O valor do troco em dinheiro não pode ultrapassar " + limiteMaximoTrocoDinheiro.ToString("c");

                        // The POS Wi-Fi app has no dialog to show, so the refusal is logged
                        // instead.
                        if (CacheDados.ExecutandoAplicativoPOSWiFi)
                            Util.GerarLog(TiposLog.Erro, mensagem);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        return false;
                    }
                }

                // Card is checked before cheque, so when both fail only the card message is shown.
                // A card total over its limit is refused outright only when the over-limit setting
                // reads "n"; any other value lets the password step below run.
                if (trocoCartaoNaoPermitido ||
                        (trocoCartaoAcimaLimite && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OPER_EXECUTAR_TROCO_VALOR_ACIMA_LIMITE_CARTAO) == "n"))
                {
                    if (trocoCartaoNaoPermitido)
                        mensagem = "Não é permitido devolver troco para cartão";
                    else
                        mensagem = "O valor do troco ultrapassa o valor máximo permitido de troco para cartão (" +
                                limiteMaximoTrocoCartao.ToString("c") + ")";

                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        Util.GerarLog(TiposLog.Erro, mensagem);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                    return false;
                }
                else if (trocoChequeNaoPermitido ||
                        (trocoChequeAcimaLimite && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OPER_EXECUTAR_TROCO_VALOR_ACIMA_LIMITE_CHEQUE) == "n"))
                {
                    if (trocoChequeNaoPermitido)
                        mensagem = "Não é permitido devolver troco para cheque";
                    else
                        mensagem = "O valor do troco ultrapassa o valor máximo permitido de troco para cheque (" +
                                limiteMaximoTrocoCheque.ToString("c") + ")";

                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        Util.GerarLog(TiposLog.Erro, mensagem);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                    return false;
                }
                else
                {
                    // se o troco a ser devolvido for maior que o limite de troco tanto para dinheiro, quanto para cartão ou cheque ou para carteira fidelidade tentar obter
                    // a liberação de troco, de acordo com a preferência do operador no pagamento e o limite máximo permitido
                    bool trocoCartaoDisponivelComSituacaoExcepcional = !trocoCartaoNaoPermitido && trocoCartaoAcimaLimite;
                    bool trocoChequeDisponivelComSituacaoExcepcional = !trocoChequeNaoPermitido && trocoChequeAcimaLimite;
                    // When both card and cheque need a password, the class with the larger total
                    // is asked first, and the card is asked first on a tie. The second class is
                    // asked only if the first approval still leaves change uncovered.
                    if (trocoCartaoDisponivelComSituacaoExcepcional && trocoChequeDisponivelComSituacaoExcepcional) // cartão e cheque
                    {
                        if (valorTrocoCartao >= valorTrocoCheque)
                        {
                            // On approval the out value becomes the whole card total, replacing
                            // the card limit as the amount the card can return.
                            if (!VerificarAutorizacaoTrocoCartaoAcimaLimite(out valorTrocoCartaoNecessario, valorTroco, valorTrocoCartao,
                                    limiteMaximoTrocoCartao, idOperacao))
                            {
                                return false;
                            }

                            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = valorTrocoCartaoNecessario;
                            valorTrocoDisponivelSemSituacaoExcepcionalAutorizada = Math.Round(valorTrocoDinheiroNecessario +
                                    valorTrocoChequeNecessario + valorTrocoCartaoNecessario + valorTrocoPermitidoNaoSenha, 2);

                            if (valorTroco <= valorTrocoDisponivelSemSituacaoExcepcionalAutorizada)
                                return true;

                            // Verifica se é possível devolver o troco através do cartão e cheque
                            double valorMaxTrocoChequeAbaixoLimite = Math.Round(valorTrocoCheque - limiteMaximoTrocoCheque, 2);
                            double valorReallyTrocoComCartaoSemAutorizacao = Math.Round(valorTroco - valorTrocoDisponivelSemSituacaoExcepcionalAutorizada, 2);
                            // Refused with no message when even a cheque approval could not cover
                            // the rest. Example: cash 0, card approved 200.00, cheque total 150.00
                            // with limit 50.00 and change 300.00 leave 50.00 missing, which is
                            // within the 100.00 above the limit, so the cheque password is asked.
                            if (valorReallyTrocoComCartaoSemAutorizacao > valorMaxTrocoChequeAbaixoLimite) // o valor de troco a ser devolvido é maior que o máximo de troco em cheque permitido
                                return false;

                            if (!VerificarAutorizacaoTrocoChequeAcimaLimite(out valorTrocoChequeNecessario, valorTroco, valorTrocoCheque,
                                        limiteMaximoTrocoCheque, idOperacao))
                            {
                                return false;
                            }

                            // The approved cheque amount is stored only when both approvals
                            // succeed, since each refusal above returns first.
                            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = valorTrocoChequeNecessario;
                        }
                        else
                        {
                            // Here the cheque total is strictly larger, so cheque is approved
                            // first and card second, mirroring the branch above.
                            if (!VerificarAutorizacaoTrocoChequeAcimaLimite(out valorTrocoChequeNecessario, valorTroco, valorTrocoCheque,
                                        limiteMaximoTrocoCheque, idOperacao))
                            {
                                return false;
                            }

                            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = valorTrocoChequeNecessario;
                            valorTrocoDisponivelSemSituacaoExcepcionalAutorizada = Math.Round(valorTrocoDinheiroNecessario +
                                    valorTrocoChequeNecessario + valorTrocoCartaoNecessario + valorTrocoPermitidoNaoSenha, 2);

                            if (valorTroco <= valorTrocoDisponivelSemSituacaoExcepcionalAutorizada)
                                return true;

                            // Verifica se é possível devolver o troco através do cartão e cheque
                            double valorMaxTrocoCartaoAbaixoLimite = Math.Round(valorTrocoCartao - limiteMaximoTrocoCartao, 2);
                            double valorReallyTrocoComChequeSemAutorizacao = Math.Round(valorTroco - valorTrocoDisponivelSemSituacaoExcepcionalAutorizada, 2);
                            // Refused silently when the card part above its limit could not cover
                            // what the cheque approval left uncovered.
                            if (valorReallyTrocoComChequeSemAutorizacao > valorMaxTrocoCartaoAbaixoLimite) // o valor de troco a ser devolvido é maior que o máximo de troco em cartão permitido
                                return false;

                            if (!VerificarAutorizacaoTrocoCartaoAcimaLimite(out valorTrocoCartaoNecessario, valorTroco, valorTrocoCartao,
                                    limiteMaximoTrocoCartao, idOperacao))
                            {
                                return false;
                            }

                            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = valorTrocoCartaoNecessario;
                        }
                    }
                    else // exclusivo cartão ou cheque
                    {
                        // Also reached when neither card nor cheque needs a password, for example
                        // when only cash was over its limit but other payments cover the change;
                        // then neither block runs and the sum below decides.
                        if (trocoCartaoDisponivelComSituacaoExcepcional)
                        {
                            if (!VerificarAutorizacaoTrocoCartaoAcimaLimite(out valorTrocoCartaoNecessario, valorTroco, valorTrocoCartao,
                                    limiteMaximoTrocoCartao, idOperacao))
                            {
                                return false;
                            }

                            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado = valorTrocoCartaoNecessario;
                        }

                        if (trocoChequeDisponivelComSituacaoExcepcional)
                        {
                            if (!VerificarAutorizacaoTrocoChequeAcimaLimite(out valorTrocoChequeNecessario, valorTroco, valorTrocoCheque,
                                    limiteMaximoTrocoCheque, idOperacao))
                            {
                                return false;
                            }

                            PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado = valorTrocoChequeNecessario;
                        }
                    }

                    // Recomputed with the approved amounts and the freight-letter total, so it
                    // covers every branch above.
                    valorTrocoDisponivelSemSituacaoExcepcionalAutorizada = Math.Round(valorTrocoDinheiroNecessario + valorTrocoChequeNecessario +
                            valorTrocoCartaoNecessario + valorTrocoPermitidoNaoSenha, 2);

                    if (valorTroco <= valorTrocoDisponivelSemSituacaoExcepcionalAutorizada)
                        return true;

                    // When the change is still not covered, the card message is shown only if the
                    // new payment is a card. Otherwise the cheque message is shown if cheques are
                    // barred, and in any other case the method returns false without a message.
                    if (trocoCartaoNaoPermitido &&
                            (classeUltimaFormaPagamento == ClassesFormaPagamento.CartaoPOS ||
                            classeUltimaFormaPagamento == ClassesFormaPagamento.CartaoTEF))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "Não é permitido devolver troco para cartão");
                    }
                    else if (trocoChequeNaoPermitido)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "Não é permitido devolver troco para cheque");
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Verifica se a situação excepcional de devolução de troco para cartões acima do máximo permitido será autorizada
        /// </summary>
        private static bool VerificarAutorizacaoTrocoCartaoAcimaLimite(out double valorTrocoDisponivelPgtoCartao, double valorTrocoNecessario,
                double totalPgtosCartao, double limiteMaximoTrocoCartao, int idOperacao)
        {
            // Zero on every refusal path, so the caller never sees a raised card amount unless a
            // manager approved it.
            valorTrocoDisponivelPgtoCartao = 0;
            // The amount shown is the change capped at the card total. For example, change 80.00
            // with card payments of 50.00 shows 50.00.
            double valorShowCartao = valorTrocoNecessario > totalPgtosCartao ? totalPgtosCartao : valorTrocoNecessario;

            // When the setting reads "n", no password is offered. A positive limit gives the
            // over-limit message, and a zero limit gives the "not allowed" message.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OPER_EXECUTAR_TROCO_VALOR_ACIMA_LIMITE_CARTAO) == "n")
            {
                if (limiteMaximoTrocoCartao > 0)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor do troco (" + valorShowCartao.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cartão (" +
                            limiteMaximoTrocoCartao.ToString("c") + ")");
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido devolver troco para cartão");

                return false;
            }

            // The operator must agree before the password prompt opens; declining refuses the
            // change.
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("O valor do troco (" + valorShowCartao.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cartão (" +
                    limiteMaximoTrocoCartao.ToString("c") + ")\r\n\r\nDeseja obter a liberação desse troco através da senha de um usuário autorizado?", TiposMensagem.Pergunta))
            {
                return false;
            }

            // A null user means no password with the Gerente role was given.
            Data.Usuario usuLibTroco = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Autorização de devolução de troco para cartão acima do valor máximo permitido",
                    PapeisUsuario.Gerente);

            if (usuLibTroco == null)
                return false;

            // The approval is audited under the approving user and the operation id before the
            // amount is released.
            Auditoria.Registrar("Autorizada a devolução de troco para cartão acima do valor máximo permitido", usuLibTroco.Id,
                    OperacoesTrilhaAuditoria.LiberacaoDevolucaoTrocoAcimaLimite, idOperacao);

            // Approval releases the whole card total, not just the part above the limit.
            valorTrocoDisponivelPgtoCartao = totalPgtosCartao;
            return true;
        }

        /// <summary>
        /// Verifica se a situação excepcional de devolução de troco para cheques acima do máximo permitido será autorizada
        /// </summary>
        private static bool VerificarAutorizacaoTrocoChequeAcimaLimite(out double valorTrocoDisponivelPgtoCheque, double valorTrocoNecessario,
                double totalPgtosCheque, double limiteMaximoTrocoCheque, int idOperacao)
        {
            // Same flow as the card version, but it reads the cheque setting and cheque limit and
            // releases the whole cheque total when approved.
            valorTrocoDisponivelPgtoCheque = 0;
            // Shows the change capped at the cheque total, as the card version does.
            double valorShowCheque = valorTrocoNecessario > totalPgtosCheque ? totalPgtosCheque : valorTrocoNecessario;

            // The setting value "n" blocks the password path for cheques.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OPER_EXECUTAR_TROCO_VALOR_ACIMA_LIMITE_CHEQUE) == "n")
            {
                if (limiteMaximoTrocoCheque > 0)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor do troco (" + valorShowCheque.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cheques (" +
                            limiteMaximoTrocoCheque.ToString("c") + ")");
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido devolver troco para cheques");

                return false;
            }

            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("O valor do troco (" + valorShowCheque.ToString("c") + ") ultrapassa o valor máximo permitido de troco para cheques (" +
                    limiteMaximoTrocoCheque.ToString("c") + ")" + "\r\n\r\nDeseja obter a liberação desse troco através da senha de um usuário autorizado?", TiposMensagem.Pergunta))
            {
                return false;
            }

            // A null return means no manager approved, so nothing is audited and the cheque amount
            // stays 0.
            Data.Usuario usuLibTroco = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Autorização de devolução de troco para cheque acima do valor máximo permitido",
                    PapeisUsuario.Gerente);

            if (usuLibTroco == null)
                return false;

            Auditoria.Registrar("Autorizada a devolução de troco para cheque acima do valor máximo permitido", usuLibTroco.Id,
                    OperacoesTrilhaAuditoria.LiberacaoDevolucaoTrocoAcimaLimite, idOperacao);

            valorTrocoDisponivelPgtoCheque = totalPgtosCheque;
            return true;
        }

        /// <summary>
        /// Atribui o valor de troco para os pagamentos que geraram o crédito de troco na venda
        /// </summary>
        public static void AtribuirTrocoPorFormasPagamento(List<Data.Pagamento> pagamentos, double valorTotalLiquidoOperacao)
        {
            // Ordinary sales pass false, so only the part of the payments above the net total is
            // spread as change.
            AtribuirTrocoPorFormasPagamento(pagamentos, valorTotalLiquidoOperacao, false);
        }

        /// <summary>
        /// Atribui o valor de troco para os pagamentos que geraram o crédito de troco na venda
        /// </summary>
        public static void AtribuirTrocoPorFormasPagamento(List<Data.Pagamento> pagamentos, double valorTotalLiquidoOperacao, bool operacaoTrocaFormasPgto)
        {
            // Every payment counts toward the total, whatever its class.
            double totalPagamentos = 0;

            foreach (Data.Pagamento p in pagamentos)
                totalPagamentos = Math.Round(totalPagamentos + p.Valor, 2);

            double totalTroco;
            // Example: a sale of 100.00 paid with 120.00 gives 20.00 of change; in a payment
            // exchange all 120.00 is spread.
            if (operacaoTrocaFormasPgto) // Na troca de formas de pagamento o troco pode ser o total do pagamento, então se deve ignorar a devolução e valorTotalLiquido
                totalTroco = totalPagamentos;
            else
                totalTroco = Math.Round(totalPagamentos - valorTotalLiquidoOperacao, 2);

            // With no change due, nothing runs and every ValorTroco keeps whatever value it
            // already had.
            if (totalTroco <= 0)
                return;

            // The sort works on a copy of the list, so the caller's order stays the same. The
            // Pagamento objects are shared, so the ValorTroco set below shows up in the caller's
            // list.
            List<Data.Pagamento> pgtosOrdenados = ordenarPgtosPrioridadeTroco(pagamentos.ToList());

            // These are the amounts stored by VerificarPermissaoTrocoVenda, so that check must
            // have run for the same payments; otherwise the amounts from an earlier check are
            // used.
            double valorTrocoDinheiroAutorizado = PDV.ControleValoresAutorizadosParaTroco.ValorTrocoDinheiroAutorizado;
            double valorTrocoCartaoAutorizado = PDV.ControleValoresAutorizadosParaTroco.ValorTrocoCartaoAutorizado;
            double valorTrocoChequeAutorizado = PDV.ControleValoresAutorizadosParaTroco.ValorTrocoChequeAutorizado;

            double valorRestanteTroco = totalTroco;
            foreach (Data.Pagamento p in pgtosOrdenados)
            {
                // A payment never returns more change than its own value.
                double valorTrocoNecessario = valorRestanteTroco;
                if (valorTrocoNecessario > p.Valor)
                    valorTrocoNecessario = p.Valor;

                // Classes outside this switch, such as freight letter or term sale, have an
                // authorized amount of 0.
                double valorPermitidoTroco = 0;
                switch (p.FormaPagamento.Classe)
                {
                    case ClassesFormaPagamento.Dinheiro:
                        valorPermitidoTroco = valorTrocoDinheiroAutorizado;
                        break;
                    case ClassesFormaPagamento.Cheque:
                        valorPermitidoTroco = valorTrocoChequeAutorizado;
                        break;
                    case ClassesFormaPagamento.CartaoPOS:
                    case ClassesFormaPagamento.CartaoTEF:
                        valorPermitidoTroco = valorTrocoCartaoAutorizado;
                        break;
                }

                // A card payment with a withdrawal amount has already given cash back through TEF.
                bool trocoCartaoViaTEFRealizado = p.DetalhePgtoCartao != null && p.DetalhePgtoCartao.ValorSaque > 0;

                // Atribui troco máximo de acordo com o limite liberado para o pagamento
                // Caso o valor do pagamento seja excedido, não haverá devolução de troco via cartão pois este já realizou devolução via TEF
                if (p.FormaPagamento.Classe != ClassesFormaPagamento.CartaFrete &&
                        !Pagamento.VerificarSePagamentoEfetuadoEmSistemaIntegrado(p) && !trocoCartaoViaTEFRealizado)
                {
                    if (valorTrocoNecessario > valorPermitidoTroco)
                        valorTrocoNecessario = valorPermitidoTroco;
                }

                // Set on every payment the loop reaches, even to 0. Payments after the loop stops
                // are not changed.
                p.ValorTroco = valorTrocoNecessario;

                // Example: change 30.00, a 20.00 cash payment with 20.00 authorized gets 20.00,
                // leaving 10.00 for the next payment in order.
                valorRestanteTroco = Math.Round(valorRestanteTroco - p.ValorTroco, 2);
                if (valorRestanteTroco <= 0)
                    break;

                // Atribuição/deduzir do valor liberado de troco e verificar próximo pgto
                switch (p.FormaPagamento.Classe)
                {
                    case ClassesFormaPagamento.Dinheiro:
                        valorTrocoDinheiroAutorizado = Math.Round(valorTrocoDinheiroAutorizado - p.ValorTroco, 2);
                        break;
                    case ClassesFormaPagamento.Cheque:
                        valorTrocoChequeAutorizado = Math.Round(valorTrocoChequeAutorizado - p.ValorTroco, 2);
                        break;
                    case ClassesFormaPagamento.CartaoPOS:
                    case ClassesFormaPagamento.CartaoTEF:
                        valorTrocoCartaoAutorizado = Math.Round(valorTrocoCartaoAutorizado - p.ValorTroco, 2);
                        break;
                }
            }
        }

        /// <summary>
        /// Verifica se operação de acordo com o valor e classe da forma de pagamento permite troco e de acordo com o valor e as definições do sistema e
        /// retorna o valor de troco permitido.
        ///
        /// Se o valor do pagamento não supere o valor máximo de troco, será retornado o valor pago mesmo.
        /// </summary>
        private static double verificarLimiteTrocoPagamento(ClassesFormaPagamento classeFormaPgto, double valorPgto)
        {
            // The same local is passed to both flag parameters, so the caller gets only the
            // returned amount and the limit is discarded.
            bool ultrapassouLimite = false;
            double limiteMaximoTrocoClassePgto = 0;

            return VerificarLimiteTrocoPagamento(classeFormaPgto, valorPgto, ref ultrapassouLimite, ref ultrapassouLimite,
                    ref limiteMaximoTrocoClassePgto);
        }

        /// <summary>
        /// Verifica se operação de acordo com o valor e classe da forma de pagamento permite troco e de acordo com o valor e as definições do sistema e
        /// retorna o valor de troco permitido.
        ///
        /// Se o valor do pagamento não supere o valor máximo de troco, será retornado o valor pago mesmo.
        /// </summary>
        private static double VerificarLimiteTrocoPagamento(ClassesFormaPagamento classeFormaPgto, double valorPgto, ref bool ultrapassouLimite,
                ref bool trocoNaoPermitido, ref double limiteMaximoTrocoClassePgto)
        {
            // Both flags are reset, so a value left over from an earlier call is never reported.
            ultrapassouLimite = false;
            trocoNaoPermitido = false;

            // The amount still owed comes from the sale in PDV.VendaAtual, not from the payment
            // list the caller totalled.
            double valorTotalVenda = PDV.VendaAtual.ValorTotalLiquido;
            Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentos = PDV.VendaAtual.Pagamentos;
            double valorPago = pagamentos == null ? 0 : pagamentos.Sum(p => p.Valor);
            double valorPendente = valorTotalVenda - valorPago;

            // The part of this class total that goes beyond what the sale still owes, never
            // negative. Example: sale 100.00 with 30.00 already paid leaves 70.00 owed; a cash
            // total of 100.00 gives 30.00 of pending change.
            double valorTrocoPendente = Math.Max(0, valorPgto - valorPendente);

            // The limit is read before the bar check so the caller gets it through the ref
            // parameter in every case.
            limiteMaximoTrocoClassePgto = ObterLimiteMaximoTroco(classeFormaPgto);

            // A barred class reports 0 available whatever its amount or limit.
            if (TrocoNaoPermitido(classeFormaPgto))
            {
                trocoNaoPermitido = true;
                return 0;
            }

            // Continuing the example: with a limit of 20.00 the result is 20.00 and the over-limit
            // flag is set; with a limit of 50.00 the whole 100.00 class total is returned, not
            // just the 30.00 of change.
            if (valorTrocoPendente > limiteMaximoTrocoClassePgto)
            {
                ultrapassouLimite = true;
                return limiteMaximoTrocoClassePgto;
            }
            else
                return valorPgto;
        }

        /// <summary>
        /// Verifica se a classe de forma de pagamento recebida não permite troco
        /// </summary>
        private static bool TrocoNaoPermitido(ClassesFormaPagamento classeFormaPgto)
        {
            // Cash and every other class are never barred here. Cheque and both card classes are
            // barred only when CacheDados.PafEcfGeral is true.
            return CacheDados.PafEcfGeral &&
                    (classeFormaPgto == ClassesFormaPagamento.Cheque ||
                    classeFormaPgto == ClassesFormaPagamento.CartaoPOS ||
                    classeFormaPgto == ClassesFormaPagamento.CartaoTEF);
        }

        /// <summary>
        /// Obtém o limite máximo de troco para a classe de forma de pagamento recebida
        /// </summary>
        private static double ObterLimiteMaximoTroco(ClassesFormaPagamento classeFormaPgto)
        {
            // Classes outside the switch get a limit of 0, so any pending change for them counts
            // as over the limit.
            double limiteMaximoTroco = 0;
            switch (classeFormaPgto)
            {
                case ClassesFormaPagamento.Dinheiro:
                    limiteMaximoTroco = Sistema.ValorLimiteTrocoDinheiro;
                    break;
                case ClassesFormaPagamento.Cheque:
                    limiteMaximoTroco = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OPER_TROCO_VALOR_MAX_CHEQUE));
                    break;
                case ClassesFormaPagamento.CartaoPOS:
                case ClassesFormaPagamento.CartaoTEF:
                    limiteMaximoTroco = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OPER_TROCO_VALOR_MAX_CARTAO));
                    break;
                default:
                    limiteMaximoTroco = 0;
                    break;
            }

            return limiteMaximoTroco;
        }

        /// <summary>
        /// Faz a ordeanação dos pagamentos recebidos de acordo com a ordem de troco correta, ou seja, dinheiro, carta frete,
        /// cartão e cheque
        /// </summary>
        private static List<Data.Pagamento> ordenarPgtosPrioridadeTroco(List<Data.Pagamento> pgtos)
        {
            List<Data.Pagamento> pgtosTrocoOrdenado = new List<Data.Pagamento>();

            // Cash is used first and freight letters second, each with the largest payment first.
            pgtosTrocoOrdenado.AddRange(pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro).OrderByDescending(
                    p => p.Valor));
            pgtosTrocoOrdenado.AddRange(pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.CartaFrete).OrderByDescending(
                    p => p.Valor));

            // Payment classes not listed here, such as term sale or store credit, are left out of
            // the result and so never get change assigned.
            List<Data.Pagamento> pgtosCartao = pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.CartaoPOS ||
                    p.FormaPagamento.Classe == ClassesFormaPagamento.CartaoTEF).OrderByDescending(p => p.Valor).ToList();

            List<Data.Pagamento> pgtosCheque = pgtos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Cheque).OrderByDescending(p =>
                    p.Valor).ToList();

            double totalCartao = pgtosCartao.Sum(p => p.Valor);
            double totalCheque = pgtosCheque.Sum(p => p.Valor);
            // Of card and cheque, the group with the larger total comes first. On a tie cheques
            // come first. Example: cards 80.00 and cheques 50.00 put the cards first.
            if (totalCartao > totalCheque)
            {
                pgtosTrocoOrdenado.AddRange(pgtosCartao);
                // An empty group sums to 0 and is skipped, though adding it would add nothing
                // anyway.
                if (totalCheque > 0)
                    pgtosTrocoOrdenado.AddRange(pgtosCheque);
            }
            else
            {
                if (totalCheque > 0)
                    pgtosTrocoOrdenado.AddRange(pgtosCheque);
                if (totalCartao > 0)
                    pgtosTrocoOrdenado.AddRange(pgtosCartao);
            }

            return pgtosTrocoOrdenado;
        }

        /// <summary>
        /// Imprime o relatório de troca de formas de pagamento
        /// </summary>
        public static void ImprimirRelatorioTrocaFormasPagamento(Data.TrocaFormasPagamento troca)
        {
            // Every centred or padded line below is fitted to the printer's column count.
            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            System.Text.StringBuilder relatorio = new System.Text.StringBuilder();
            relatorio.AppendLine(Util.CentralizarTexto("==============================", numeroColunasImpressao));
            relatorio.AppendLine(Util.CentralizarTexto(" TROCA DE FORMAS DE PAGAMENTO ", numeroColunasImpressao));
            relatorio.AppendLine(Util.CentralizarTexto("==============================", numeroColunasImpressao));
            relatorio.AppendLine();
            // The header line is cut to the printer width and padded to fill it.
            relatorio.AppendLine(Util.SubstringEx(string.Format("DATA MOV: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}",
                    troca.Caixa.DataMovimento, troca.Caixa.Turno, troca.Caixa.NumeroPDV), numeroColunasImpressao).PadRight(numeroColunasImpressao));
            relatorio.AppendLine();

            List<Data.CartaFrete> cartasFrete = new List<Data.CartaFrete>();
            List<Data.DetalhePagamentoCartao> detalhesPgtoCartao = new List<Data.DetalhePagamentoCartao>();
            List<Data.Cheque> cheques = new List<Data.Cheque>();
            // A payment with cheque details is not also checked for card details, so at most one
            // of those two lists gets an entry for it. Freight letters are checked separately.
            foreach (Data.Pagamento p in troca.Pagamentos)
            {
                if (p.DetalhePgtoCartasFrete != null && p.DetalhePgtoCartasFrete.CartasFrete != null)
                    cartasFrete.AddRange(p.DetalhePgtoCartasFrete.CartasFrete);

                if (p.DetalhePgtoCheques != null && p.DetalhePgtoCheques.Cheques != null)
                    cheques.AddRange(p.DetalhePgtoCheques.Cheques);
                else if (p.DetalhePgtoCartao != null)
                    detalhesPgtoCartao.Add(p.DetalhePgtoCartao);
            }

            double totalCartaFrete = 0;
            if (cartasFrete.Count > 0)
            {
                relatorio.AppendLine();
                relatorio.AppendLine(Util.CentralizarTexto("RELACAO DE CARTAS FRETE TROCADAS", numeroColunasImpressao));
                relatorio.AppendLine(Util.CentralizarTexto("================================", numeroColunasImpressao));
                // Fixed header whose column widths match the 7, 8, 2, 8 and 10 character fields of
                // the rows below.
                relatorio.AppendLine("Cliente Pes.Cheg S/A N.Frete Valor (R$)");
                foreach (Data.CartaFrete cf in cartasFrete)
                {
                    // The client code and weight come from ToString, so this needs Cliente to be
                    // set on each freight letter.
                    relatorio.AppendLine(string.Format("{0} {1} {2} {3} {4}", cf.Cliente.Codigo.ToString().PadLeft(7),
                            cf.PesoChegada.ToString().PadLeft(8), cf.TipoTexto.PadLeft(2), cf.NumeroDocumento.Trim().PadLeft(8),
                            cf.Valor.ToString("0.00").PadLeft(10)));
                    totalCartaFrete = Math.Round(totalCartaFrete + cf.Valor, 2);
                }
            }

            double totalCheque = 0;
            if (cheques.Count > 0)
            {
                relatorio.AppendLine();
                relatorio.AppendLine(Util.CentralizarTexto("RELACAO DE CHEQUES TROCADOS", numeroColunasImpressao));
                relatorio.AppendLine(Util.CentralizarTexto("===========================", numeroColunasImpressao));
                relatorio.AppendLine("Cliente CNPJ/CPF    N.Cheque Valor (R$)");
                foreach (Data.Cheque ch in cheques)
                {
                    // The holder code is blank when there is no linked person or the code is not
                    // positive. The CPF or CNPJ is left-aligned in 14 characters.
                    relatorio.AppendLine(string.Format("{0} {1} {2} {3}", ((ch.PessoaTitular != null && ch.PessoaTitular.Codigo > 0) ? ch.PessoaTitular.Codigo.ToString() : string.Empty).PadLeft(7),
                            ch.CPF_CNPJ_Titular.PadRight(14), ch.NumeroCheque.PadLeft(6), ch.Valor.ToString("0.00").PadLeft(10)));
                    totalCheque = Math.Round(totalCheque + ch.Valor, 2);
                }
            }

            double totalCartao = 0;
            if (detalhesPgtoCartao.Count > 0)
            {
                relatorio.AppendLine();
                relatorio.AppendLine(Util.CentralizarTexto("RELACAO DE CARTOES TROCADOS", numeroColunasImpressao));
                relatorio.AppendLine(Util.CentralizarTexto("===========================", numeroColunasImpressao));
                relatorio.AppendLine("Cartao        Data Deposito  Valor (R$)");
                foreach (Data.DetalhePagamentoCartao ch in detalhesPgtoCartao)
                {
                    // Card rows carry only the card description, cut and padded to 13 characters;
                    // the other columns are printed empty.
                    relatorio.AppendLine(string.Format("{0} {1} {2}", Util.SubstringEx(ch.DescricaoCartao, 13).PadRight(13), "", ""));
                    totalCartao = Math.Round(totalCartao + 0, 2);
                }
            }

            relatorio.AppendLine();
            // Each total line is printed only for a group with a positive total.
            if (totalCartaFrete > 0)
                relatorio.AppendLine("           Frete Recebido R$ " + totalCartaFrete.ToString("0.00").PadLeft(10) + "(+)");
            if (totalCheque > 0)
                relatorio.AppendLine("          Cheque Recebido R$ " + totalCheque.ToString("0.00").PadLeft(10) + "(+)");
            if (totalCartao > 0)
                relatorio.AppendLine("          Cartao Recebido R$ " + totalCartao.ToString("0.00").PadLeft(10) + "(+)");

            // The status text is shown before printing and hidden once ImprimirRelatorioGerencial
            // returns.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de troca de formas de pagamento");

            // The whole text is sent in a single call as a management report.
            ComunicacaoECF.ImprimirRelatorioGerencial(relatorio.ToString());

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        #region Subtipos Prazo

        /// <summary>
        /// Retorna a lista de subtipos de prazo disponíveis no sistema
        /// </summary>
        internal static List<Data.SubtipoPrazo> RecuperarListaSubtiposPrazos()
        {
            // The query runs on the shared Sistema.Sessao and returns every other subtype in
            // whatever order the database gives.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.SubtipoPrazo>().
                    Add(Restrictions.Not(Restrictions.Eq("Id", 1))); // Não deve ser apresentado o subtipo PRZ_A_VISTA

            return criteria.List<Data.SubtipoPrazo>().ToList();
        }

        #endregion

        /// <summary>
        /// Retorna os dados de uma forma de pagamento pelo seu id
        /// </summary>
        public static Data.FormaPagamento RecuperarFormaPagamentoPorId(int id)
        {
            // SetMaxResults(1) limits the query to one row. NHibernate's UniqueResult gives null
            // when no row has the id, and the result is passed through DAO.UnproxyTree before it
            // is returned.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.FormaPagamento>().
                    Add(Restrictions.Eq("Id", id)).SetMaxResults(1);

            return DAO.UnproxyTree<Data.FormaPagamento>(criteria.UniqueResult<Data.FormaPagamento>());
        }
    }
}
