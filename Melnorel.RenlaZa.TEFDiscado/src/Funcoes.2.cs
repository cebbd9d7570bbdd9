/*
 * Drives an external card-payment manager program through files: each public request method writes
 * "NNN-NNN = value" lines, closed by "999-999 = 0", into a request file in the manager's request
 * folder, then polls its response folder for a status file and a final reply whose 001-000 (or
 * 501-000) ID matches the one sent. Replies are parsed into TransacaoTEFDiscado objects, and
 * authorized ones are copied to a backup folder, where TratarPendencia later confirms (CNF), parks
 * or undoes (NCN) them and moves their files between the backup, parked and confirmed folders.
 * Managers with the TicketCar code take a different path: their requests use 5xx fields, the
 * manager's executable is run and waited on instead of polling for status, and price tables go out
 * as a fixed-width file. File operations retry a few times with short sleeps before rethrowing the
 * last exception. The static builder and last-result fields are shared by every method, so
 * requests are meant to run one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Globalization;

namespace Melnorel.RenlaZa.TEFDiscado
{
    /// <summary>
    /// Holds no instance data; every method works from the manager's folder settings and the two
    /// static fields below.
    /// </summary>
    public static class Funcoes
    {
        /// <summary>
        /// Every request method replaces this with a new StringBuilder before writing its lines, so
        /// its content only reflects the latest request built.
        /// </summary>
        static StringBuilder builder;
        /// <summary>
        /// Holds the result of the latest wait or parse; aguardarRespostaGerenciador resets it and
        /// tratarArquivoResposta overwrites it, so callers should keep the returned object rather
        /// than read this field after another request starts.
        /// </summary>
        static TransacaoTEFDiscado dadosTransacaoTEFDiscado;

        /// <summary>
        /// Checks that the manager answers an ATV request and returns whether a status reply with
        /// the same ID arrived within the status wait of about 7 seconds. existeRequisicaoPendente
        /// is set only when a request file is still sitting in the request folder after a second
        /// look, meaning the manager has not consumed an earlier request; in that case no ATV is
        /// sent and the result is false.
        /// </summary>
        public static bool VerificarAtivacaoGerenciador(GerenciadorTEFDiscado gerenciador, out bool existeRequisicaoPendente)
        {
            existeRequisicaoPendente = false;

            // Managers with code 6 are not polled: being active only means their executable file
            // exists, and existeRequisicaoPendente stays false.
            if (gerenciador.CodigoInterno == 6) //Ticket
            {
                return File.Exists(gerenciador.Executavel);
            }

            try
            {
                // A request file still in the request folder may just be about to be picked up, so
                // the code waits 5 seconds and looks again before reporting it as pending.
                if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "intpos.001")))
                {
                    Thread.Sleep(5000);

                    if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "intpos.001")))
                    {
                        existeRequisicaoPendente = true;
                        return false;
                    }
                }

                // A fresh ID per request lets the wait reject any reply that belongs to an earlier
                // request.
                long idTransacao = gerarIdTransacao();
                builder = new StringBuilder();
                
                builder.AppendLine("000-000 = ATV");
                builder.AppendLine("001-000 = " + idTransacao);
                builder.AppendLine("999-999 = 0");

                // ativo.001 is removed before and after the exchange, so a leftover copy can't be
                // read as the reply to this request and none is left behind for the next check.
                if (File.Exists(Path.Combine(gerenciador.PastaResposta, "ativo.001")))
                {
                    excluirArquivo(Path.Combine(gerenciador.PastaResposta, "ativo.001"));
                }

                // Passing false keeps the last transaction's intpos.001 in the response folder and
                // only deletes the old status file, so an activation check does not wipe a reply
                // that TratarPendencia may still need.
                criarArquivoRequisicao(gerenciador, builder.ToString(), false);
                dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

                if (File.Exists(Path.Combine(gerenciador.PastaResposta, "ativo.001")))
                {
                    excluirArquivo(Path.Combine(gerenciador.PastaResposta, "ativo.001"));
                }

                Thread.Sleep(300);

                // True only when tratarArquivoResposta accepted an intpos.sts carrying this ID;
                // after a timeout the fresh object created by the wait is returned as it stands.
                return dadosTransacaoTEFDiscado.ArquivoValido;
            }
            catch (Exception ex)
            {
                // Any exception raised inside the try, including those rethrown by the file
                // helpers after their retries, is logged with the manager's name and turned into
                // false.
                string erro = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Financeiro, "ERRO na inicialização do gerenciador " + gerenciador.Nome + ": " + erro);
                return false;
            }
        }

        /// <summary>
        /// Sends an ADM request so the manager opens its administrative options, then waits first
        /// for the status file and then, with no practical time limit, for the final reply. For
        /// TicketCar the same request uses the 500/501 field codes, the status step returns valid
        /// at once, and the second wait runs the manager's executable, so the returned reply can be
        /// null when that file is missing.
        /// </summary>
        public static TransacaoTEFDiscado AbrirOpcoesAdministrativas(GerenciadorTEFDiscado gerenciador)
        {
            long idTransacao = gerarIdTransacao();
            builder = new StringBuilder();

            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
            {
                builder.AppendLine("500-000 = ADM");
                builder.AppendLine("501-000 = " + idTransacao);
                builder.AppendLine("999-999 = 0");
            }
            else
            {
                builder.AppendLine("000-000 = ADM");
                builder.AppendLine("001-000 = " + idTransacao);
                builder.AppendLine("999-999 = 0");
            }

            criarArquivoRequisicao(gerenciador, builder.ToString());

            Util.GerarLog(TiposLog.Financeiro, "Abrindo opções administrativas do Gerenciador " + gerenciador.Nome);
            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            // A missing or mismatched status reply ends the request here and returns the invalid
            // object without waiting for a final reply.
            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.Financeiro, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            TransacaoTEFDiscado transacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);

            // The log is skipped for TicketCar, whose second wait can return null; for other
            // managers the wait always returns an object.
            if (gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
                Util.GerarLog(TiposLog.Financeiro, string.Format("Transação {0}autorizada", transacaoTEFDiscado.Autorizada ? string.Empty : "NÃO "));

            return transacaoTEFDiscado;
        }

        /// <summary>
        /// Starts a card purchase and returns the parsed final reply, or null when a TicketCar
        /// request can't be built: no sale item in the Lancado state, a fuel without a positive
        /// CodigoTicketTefDiscado, an item that is neither product, fuel nor service, or neither a
        /// started sale nor a revenue with a positive value. Both waits use the same idTransacao,
        /// so only replies echoing it are accepted.
        /// </summary>
        public static TransacaoTEFDiscado RealizarTransacaoCompraCartao(GerenciadorTEFDiscado gerenciador, double valorTransacao, int identificacaoOperacao, Venda venda, Receita receita)
        {
            // Runs before the new ID and request exist, so an authorized reply from the previous
            // transaction is confirmed or parked first and the response folder is cleared before
            // this purchase is written.
            TratarPendencia(gerenciador, true, true);

            long idTransacao = gerarIdTransacao();
            builder = new StringBuilder();

            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
            {
                builder.AppendLine("500-000 = CRT");
                builder.AppendLine("501-000 = " + idTransacao);

                if (venda != null && venda.ECF != null && venda.ECF.NumeroECF > 0)
                    builder.AppendLine("502-000 = " + venda.ECF.NumeroECF);
                else
                    builder.AppendLine("502-000 = 1"); //Número da maquina fiscal

                builder.AppendLine("503-000 = 001"); //Máximo de parcelas
                builder.AppendLine("504-000 = " + identificacaoOperacao);
                builder.AppendLine("505-000 = 001"); //Cupom fiscal do agente

                double valorTotalOperacao = 0;
                double quantidadeTotalOperacao = 0;                
                double valorUnitarioOperacao = 0;
                string descricaoEquipamentoFiscal = string.Empty;
                string idEquipamentoFiscal = string.Empty;
                bool ignorarTratamentoCodigoTicket = false;

                if (venda != null && venda.Iniciada)
                {
                    // Only items in the Lancado state count, and only the first of them is sent,
                    // so a sale with several items still produces a single 506/507/509/510 group.
                    List<ItemVenda> itens = new List<ItemVenda>();

                    if (Util.IsNullOrEmpty(venda.Itens) == false)
                    {
                        foreach (ItemVenda item in venda.Itens)
                        {
                            if (item.Situacao == SituacoesItemVenda.Lancado)
                                itens.Add(item);
                        }
                    }

                    // Nothing has been written to disk at these early returns, so returning null
                    // leaves no request file behind; the builder just holds partial content until
                    // the next request replaces it.
                    if (Util.IsNullOrEmpty(itens))
                        return null;

                    ItemVenda itemVenda = itens.ElementAt(0);

                    TiposEntidadeItemVenda tipoEntidade = TiposEntidadeItemVenda.Combustivel;
                    object objetoEquipamentoFiscal = null;

                    // The first matching kind wins, in the order product, fuel, service; products
                    // and services always send 0000 as 506-000, while a fuel with no positive
                    // ticket code aborts with null.
                    if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
                    {
                        tipoEntidade = TiposEntidadeItemVenda.Produto;
                        objetoEquipamentoFiscal = itemVenda.Produto;
                        builder.AppendLine("506-000 = 0000"); //Identificação do ticket-car
                    }
                    else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                    {
                        tipoEntidade = TiposEntidadeItemVenda.Combustivel;
                        objetoEquipamentoFiscal = itemVenda.Combustivel;

                        if (itemVenda.Combustivel.CodigoTicketTefDiscado > 0)
                            builder.AppendLine("506-000 = " + itemVenda.Combustivel.CodigoTicketTefDiscado); //Identificação do ticket-car
                        else
                            return null;
                    }
                    else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
                    {
                        tipoEntidade = TiposEntidadeItemVenda.Servico;
                        objetoEquipamentoFiscal = itemVenda.Servico;
                        builder.AppendLine("506-000 = 0000"); //Identificação do ticket-car
                    }
                    else
                    {
                        return null;
                    }

                    // Amounts become whole hundredths. Example: ValorTotal 50.00 and Quantidade
                    // 10.5 give 5000 and 1050, and the unit price is (5000 / 1050) × 1000 ≈ 4761.9
                    // before TruncarValor; ValorTotal 4.99 with Quantidade 1 gives 499, 100 and
                    // 4990.
                    valorTotalOperacao = Util.TruncarValor(itemVenda.ValorTotal * 100, 0);
                    quantidadeTotalOperacao = Util.TruncarValor(itemVenda.Quantidade * 100, 0);
                    valorUnitarioOperacao = Util.TruncarValor((valorTotalOperacao / quantidadeTotalOperacao) * 1000, 0);
                    descricaoEquipamentoFiscal = itemVenda.DescricaoItem;
                    idEquipamentoFiscal = CacheDados.ObterCodigoFiscalItem(tipoEntidade, objetoEquipamentoFiscal);
                    ignorarTratamentoCodigoTicket = false;
                }
                else if (receita != null && receita.Valor > 0)
                {
                    // A revenue is sent as one unit: quantity 1 × 100 = 100 and a unit price of
                    // total × 10. Example: Valor 30.00 gives 3000, 100 and (3000 / 100) × 1000 =
                    // 30000. The description falls back to the revenue type's Descricao when
                    // Observacao is blank, and the item code is the revenue type's Id.
                    valorTotalOperacao = Util.TruncarValor(receita.Valor * 100, 0);
                    quantidadeTotalOperacao = Util.TruncarValor(1 * 100, 0);
                    valorUnitarioOperacao = Util.TruncarValor((valorTotalOperacao / quantidadeTotalOperacao) * 1000, 0);
                    descricaoEquipamentoFiscal = Util.IsNullOrTrimEmpty(receita.Observacao) ? receita.TipoReceita.Descricao : receita.Observacao;
                    idEquipamentoFiscal = receita.TipoReceita.Id.ToString();
                    ignorarTratamentoCodigoTicket = true;
                }
                else
                {
                    return null;
                }

                // The "000" format only sets a minimum of three digits, so 1050 prints as 1050 and
                // 100 as 100; "0000" on 519-000 likewise pads 499 to 0499 without cutting longer
                // values.
                builder.AppendLine("507-000 = " + quantidadeTotalOperacao.ToString("000")); //Quantidade de itens
                builder.AppendLine("509-000 = " + idEquipamentoFiscal); //Código do item
                // Accents are removed from the item description before it enters the request.
                builder.AppendLine("509-001 = " + Util.RemoverAcentos(descricaoEquipamentoFiscal)); //Descrição do item
                builder.AppendLine("510-000 = " + valorTotalOperacao.ToString("000")); //Valor total da transação efetuada
                // A revenue sends 1 here; a product, fuel or service sends 0.
                builder.AppendLine("518-000 = " + (ignorarTratamentoCodigoTicket ? "1" : "0")); //Indica se o código do ticket car é válido
                builder.AppendLine("519-000 = " + valorUnitarioOperacao.ToString("0000")); //Preço unitário
                builder.AppendLine("520-000 = 1"); //1 – Uma identificação, 2 – Mais de uma identificação
                builder.AppendLine("521-000 = 0000"); //Número cupom fiscal do ponto onde os itens já foram registrados na máquina fiscal
                builder.AppendLine("522-000 = 00"); //Indica que os itens da operação não estão registrados na máquina fiscal                
                builder.AppendLine("999-999 = 0");
            }
            else
            {
                // Other managers use the 000/001 field codes and take the amount from
                // valorTransacao, which the TicketCar layout above does not use.
                builder.AppendLine("000-000 = CRT");
                builder.AppendLine("001-000 = " + idTransacao);
                
                if (identificacaoOperacao > 0)
                {
                    // ToString("000000") pads to at least six digits but never cuts. Example: 42
                    // becomes 000042, while 1234567 stays 1234567 and is then cut to 234567.
                    string id = identificacaoOperacao.ToString("000000"); // o campo 002-000 pode ter no maximo 6 dígitos

                    if (id.Length > 6)
                        id = id.Substring(id.Length - 6); //pegar os seis ultimos dígitos

                    builder.AppendLine("002-000 = " + id);
                }

                // The amount is sent in cents without a separator: 12.5 formats as 12.50 (or 12,50
                // under a comma culture), both separators are stripped, and 1250 is sent.
                builder.AppendLine("003-000 = " + valorTransacao.ToString("0.00").Replace(",", "").Replace(".", ""));
                builder.AppendLine("004-000 = " + 0); //sempre na moeda Reais

                // For ConveniosSO31 the 099-000 flag is added while
                // PastaTransacoesPendentesAnteriores holds any *.tef file, that is, while
                // purchases parked by TratarPendencia are still awaiting confirmation.
                if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.ConveniosSO31 && verificarExistenciaTransacoesPendentesAnteriores(gerenciador))
                {
                    // DESATIVADO PARA CNLabs porque estavam percebendo o campo 099-000 nas transações normais
                    builder.AppendLine("099-000 = 1"); //existem transações confirmadas mas não transmitidas, na requisição informar esta condição.
                }

                // Every manager except SEMPARAR gets the 706-000 field.
                if (gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.SEMPARAR)
                {
                    //Enviar número de parcelas
                    builder.AppendLine("706-000 = 7"); //param7: número máximo de parcelas = 1 parcela (inclui campo 99 na resposta)    
                }

                builder.AppendLine("999-999 = 0");
            }

            criarArquivoRequisicao(gerenciador, builder.ToString());
            // The first wait watches intpos.sts for about 7 seconds; for TicketCar it returns
            // valid at once and the real exchange happens in the second wait.
            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.Financeiro, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            // This wait polls intpos.001 until a reply with the same ID is accepted, with no
            // practical time limit; for TicketCar it runs the manager's executable and returns
            // null when that file is missing.
            TransacaoTEFDiscado transacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);

            // Only the TicketCar path can yield null here; it becomes an invalid, unauthorized
            // result so callers get an object from this point on.
            if (transacaoTEFDiscado == null)
            {
                Util.GerarLog(TiposLog.Financeiro, "Não recebeu resposta válida do Gerenciador TEF");
                return new TransacaoTEFDiscado() { ArquivoValido = false, Autorizada = false };
            }

            // An authorized amount above the requested one, with no 708-000 cash value in the
            // reply, is read as cash taken on the card, and the difference becomes ValorSaque.
            // Example: requested 100.00 and a reply with 003-000 = 12000 (120.00) give ValorSaque
            // 20.00.
            if (transacaoTEFDiscado.Autorizada && transacaoTEFDiscado.Valor > valorTransacao && transacaoTEFDiscado.ValorSaque == 0)
            {
                // Verificar se houve pagamento com dinheiro no cartão (Saque versão TicketCar)
                transacaoTEFDiscado.ValorSaque = Math.Round(transacaoTEFDiscado.Valor - valorTransacao, 2);
            }

            Util.GerarLog(TiposLog.Financeiro, string.Format("Transação {0}autorizada.{1}", 
                transacaoTEFDiscado.Autorizada ? string.Empty : "NÃO ", 
                transacaoTEFDiscado.ValorSaque > 0 ? " Valor saque: " + transacaoTEFDiscado.ValorSaque.ToString("c") : string.Empty));

            return transacaoTEFDiscado;
        }

        /// <summary>
        /// Sends a CHQ request with the fiscal coupon number and amount, waits for the status file
        /// and then for the final reply, and returns that reply; any earlier authorized reply is
        /// resolved first by TratarPendencia.
        /// </summary>
        public static TransacaoTEFDiscado RealizarTransacaoConsultaCheque(GerenciadorTEFDiscado gerenciador, double valorTransacao, int numeroCupomFiscal)
        {
            TratarPendencia(gerenciador, true, true);

            long idTransacao = gerarIdTransacao();
            builder = new StringBuilder();

            builder.AppendLine("000-000 = CHQ");
            builder.AppendLine("001-000 = " + idTransacao);

            // Here the coupon number is only padded to six digits, without the last-six cut used
            // for 002-000 in the other requests, and it is left out when zero or negative.
            if (numeroCupomFiscal > 0)
                builder.AppendLine("002-000 = " + numeroCupomFiscal.ToString("000000"));

            // Cents without separator, as on the purchase: 12.5 is sent as 1250.
            builder.AppendLine("003-000 = " + valorTransacao.ToString("0.00").Replace(",", "").Replace(".", ""));
            builder.AppendLine("999-999 = 0");

            criarArquivoRequisicao(gerenciador, builder.ToString());

            Util.GerarLog(TiposLog.Financeiro, string.Format("Iniciando transação cheque TEF Discado: Gerenciador {0}, Cupom {1}, Valor {2:c}", gerenciador.Nome, numeroCupomFiscal, valorTransacao));

            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.Financeiro, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            TransacaoTEFDiscado transacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);

            Util.GerarLog(TiposLog.Financeiro, string.Format("Transação {0}autorizada", transacaoTEFDiscado.Autorizada ? string.Empty : "NÃO "));

            return transacaoTEFDiscado;
        }

        /// <summary>
        /// Sends a CNC request that identifies the earlier transaction by its operation number,
        /// amount, network name, NSU, date and time, each field only when set, then waits for
        /// status and final reply under a new transaction ID. The earlier transaction's own
        /// IDTransacao is not sent; replies are matched on the new ID.
        /// </summary>
        public static TransacaoTEFDiscado RealizarTransacaoCancelamento(GerenciadorTEFDiscado gerenciador, TransacaoTEFDiscado transacaoTEFDiscado)
        {
            long idTransacao = gerarIdTransacao();
            builder = new StringBuilder();

            builder.AppendLine("000-000 = CNC");
            builder.AppendLine("001-000 = " + idTransacao);

            if (transacaoTEFDiscado.IdentificacaoOperacao > 0)
            {
                string id = transacaoTEFDiscado.IdentificacaoOperacao.ToString("000000"); // o campo 002-000 pode ter no maximo 6 dígitos

                if (id.Length > 6)
                    id = id.Substring(id.Length - 6); //pegar os seis ultimos dígitos

                builder.AppendLine("002-000 = " + id);
            }

            builder.AppendLine("003-000 = " + transacaoTEFDiscado.Valor.ToString("0.00").Replace(",", "").Replace(".", ""));
            
            if (Util.IsNullOrTrimEmpty(transacaoTEFDiscado.NomeRede) == false)
                builder.AppendLine("010-000 = " + transacaoTEFDiscado.NomeRede);

            if (Util.IsNullOrTrimEmpty(transacaoTEFDiscado.NSUTransacao) == false)
                builder.AppendLine("012-000 = " + transacaoTEFDiscado.NSUTransacao);

            // DateTime.MinValue is treated as a date or time the earlier reply did not provide, so
            // the matching field is left out of the request.
            if (transacaoTEFDiscado.Data != DateTime.MinValue)
                builder.AppendLine("022-000 = " + transacaoTEFDiscado.Data.ToString("ddMMyyyy"));

            if (transacaoTEFDiscado.Hora != DateTime.MinValue)
                builder.AppendLine("023-000 = " + transacaoTEFDiscado.Hora.ToString("HHmmss"));

            builder.AppendLine("999-999 = 0");

            criarArquivoRequisicao(gerenciador, builder.ToString());

            Util.GerarLog(TiposLog.Financeiro, string.Format("Iniciando transação cancelamento TEF Discado: Gerenciador {0}, Cupom {1}, Valor {2:c}", gerenciador.Nome, transacaoTEFDiscado.IdentificacaoOperacao, transacaoTEFDiscado.Valor));

            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.Financeiro, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            TransacaoTEFDiscado transacaoTEFDiscadoRetorno = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);
            Util.GerarLog(TiposLog.Financeiro, string.Format("Transação {0}autorizada", transacaoTEFDiscadoRetorno.Autorizada ? string.Empty : "NÃO "));

            return transacaoTEFDiscadoRetorno;
        }

        /// <summary>
        /// Sends CNF when confirmar is true, otherwise NCN, for an earlier reply, reusing that
        /// reply's IDTransacao so the manager can match it, and waits only for the status file,
        /// about 7 seconds. TicketCar managers get no finalization: a valid empty result is
        /// returned without writing anything.
        /// </summary>
        public static TransacaoTEFDiscado FinalizarTransacao(GerenciadorTEFDiscado gerenciador, TransacaoTEFDiscado dadosTransacaoTEF, bool confirmar)
        {
            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
                return new TransacaoTEFDiscado() { ArquivoValido = true };

            builder = new StringBuilder();
            
            if (confirmar)
                builder.AppendLine("000-000 = CNF");
            else
                builder.AppendLine("000-000 = NCN");

            // No new ID is generated here, so the status reply is matched against
            // dadosTransacaoTEF.IDTransacao.
            builder.AppendLine("001-000 = " + dadosTransacaoTEF.IDTransacao);

            if (dadosTransacaoTEF.IdentificacaoOperacao > 0)
            {
                string id = dadosTransacaoTEF.IdentificacaoOperacao.ToString("000000"); // o campo 002-000 pode ter no maximo 6 dígitos

                if (id.Length > 6)
                    id = id.Substring(id.Length - 6); //pegar os seis ultimos dígitos

                builder.AppendLine("002-000 = " + id);
            }

            if (Util.IsNullOrTrimEmpty(dadosTransacaoTEF.NomeRede) == false)
                builder.AppendLine("010-000 = " + dadosTransacaoTEF.NomeRede);

            if (Util.IsNullOrTrimEmpty(dadosTransacaoTEF.NSUTransacao) == false)
                builder.AppendLine("012-000 = " + dadosTransacaoTEF.NSUTransacao);

            // 027-000 echoes the finalization options the manager returned in the earlier reply.
            if (Util.IsNullOrTrimEmpty(dadosTransacaoTEF.Finalizacao) == false)
                builder.AppendLine("027-000 = " + dadosTransacaoTEF.Finalizacao);

            // The flag is recomputed on every call; because TratarPendencia moves each parked file
            // only after finalizing it, the flag is still sent while confirming the last parked
            // transaction.
            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.ConveniosSO31)
            {
                if (verificarExistenciaTransacoesPendentesAnteriores(gerenciador))
                    builder.AppendLine("099-000 = 1"); //existem transações confirmadas mas não transmitidas, na requisição informar esta condição.                
            }

            builder.AppendLine("999-999 = 0");

            criarArquivoRequisicao(gerenciador, builder.ToString());

            Util.GerarLog(TiposLog.Financeiro, string.Format("Enviando {0} de transação TEF para o Gerenciador {1}: Cupom {2}, Valor {3:c}", confirmar ? "confirmação" : "desfazimento", gerenciador.Nome, dadosTransacaoTEF.IdentificacaoOperacao, dadosTransacaoTEF.Valor));
            
            // The status result is returned even when invalid, so a timeout reaches the caller as
            // ArquivoValido false rather than as an exception.
            TransacaoTEFDiscado transacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, dadosTransacaoTEF.IDTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            if (transacaoTEFDiscado != null && transacaoTEFDiscado.ArquivoValido)
                Util.GerarLog(TiposLog.Financeiro, "Recebeu resposta do Gerenciador TEF, confirmando a finalização da transação");
            else
                Util.GerarLog(TiposLog.Financeiro, "Não recebeu resposta válida do Gerenciador TEF");

            return transacaoTEFDiscado;
        }

        /// <summary>
        /// Short form that also deletes the last transaction's reply.
        /// </summary>
        private static void excluirArquivosAntigos(GerenciadorTEFDiscado gerenciador)
        {
            excluirArquivosAntigos(gerenciador, true);
        }

        /// <summary>
        /// Clears stale response files before a new exchange: with excluirRespostaUltimaTransacao
        /// true it removes the previous reply (inttcs.001, inttcs.ret and the intprc.001 request
        /// for TicketCar, otherwise intpos.001 in the response folder), and it always removes
        /// intpos.sts. The whole set is retried up to three times, 200 ms apart; files deleted
        /// during a failed pass stay deleted, and the last exception is rethrown after the third
        /// failure.
        /// </summary>
        private static void excluirArquivosAntigos(GerenciadorTEFDiscado gerenciador, bool excluirRespostaUltimaTransacao)
        {
            Exception excecaoExcluirArquivos = null;
            int contadorTentativasExcluirArquivos = 0;

            do
            {
                // Each pass resets the exception, so the loop ends after the first pass that
                // completes without one.
                excecaoExcluirArquivos = null;
                contadorTentativasExcluirArquivos++;

                try
                {
                    if (excluirRespostaUltimaTransacao)
                    {
                        if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
                        {
                            if (File.Exists(Path.Combine(gerenciador.PastaResposta, "inttcs.001")))
                            {
                                File.Delete(Path.Combine(gerenciador.PastaResposta, "inttcs.001"));
                            }

                            if (File.Exists(Path.Combine(gerenciador.PastaResposta, "inttcs.ret")))
                            {
                                File.Delete(Path.Combine(gerenciador.PastaResposta, "inttcs.ret"));
                            }

                            if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "intprc.001")))
                            {
                                File.Delete(Path.Combine(gerenciador.PastaRequisicao, "intprc.001"));
                            }
                        }
                        else
                        {
                            if (File.Exists(Path.Combine(gerenciador.PastaResposta, "intpos.001")))
                            {
                                File.Delete(Path.Combine(gerenciador.PastaResposta, "intpos.001"));
                            }
                        }
                    }

                    // The status file is always removed so a status from an earlier request can't
                    // be the first file the next wait sees.
                    if (File.Exists(Path.Combine(gerenciador.PastaResposta, "intpos.sts")))
                    {
                        File.Delete(Path.Combine(gerenciador.PastaResposta, "intpos.sts"));
                    }
                }
                catch (Exception e)
                {
                    excecaoExcluirArquivos = e;
                    Thread.Sleep(200);
                }

            } while (excecaoExcluirArquivos != null && contadorTentativasExcluirArquivos < 3);


            if (excecaoExcluirArquivos != null)
            {
                throw excecaoExcluirArquivos;
            }
        }

        /// <summary>
        /// Short form used by every request except the activation check; it also deletes the
        /// previous reply before writing.
        /// </summary>
        private static void criarArquivoRequisicao(GerenciadorTEFDiscado gerenciador, string conteudoArquivo)
        {
            criarArquivoRequisicao(gerenciador, conteudoArquivo, true);
        }

        /// <summary>
        /// Writes the content to a temporary file in the process's current directory and then moves
        /// it into PastaRequisicao under the request name (inttcs.* for code 6, otherwise
        /// intpos.*). Up to three attempts are made, 500 ms apart, each one first running
        /// excluirArquivosAntigos; the last exception is rethrown only after every attempt has
        /// failed.
        /// </summary>
        private static void criarArquivoRequisicao(GerenciadorTEFDiscado gerenciador, string conteudoArquivo, bool excluirRespostaUltimaTransacao)
        {
            string nomeArquivoTemporario = "intpos.tmp";
            string nomeArquivoRequisicao = "intpos.001";

            if (gerenciador.CodigoInterno == 6) //Ticket Car
            {
                nomeArquivoTemporario = "inttcs.tmp";
                nomeArquivoRequisicao = "inttcs.001";
            }

            Exception excecaoTentarCriarArquivo = null;
            int contadorTentativasCriarArquivo = 0;
            const int maximoTentativasCriarArquivo = 3;
            const int esperarEntreTentativasMs = 500;

            do
            {
                excecaoTentarCriarArquivo = null;
                contadorTentativasCriarArquivo++;

                try
                {
                    // The first attempt runs at once; only retries wait 500 ms.
                    if (contadorTentativasCriarArquivo > 1)
                        Thread.Sleep(esperarEntreTentativasMs);

                    excluirArquivosAntigos(gerenciador, excluirRespostaUltimaTransacao);

                    // The relative name resolves against the current working directory, not
                    // against PastaRequisicao.
                    File.WriteAllText(nomeArquivoTemporario, conteudoArquivo);

                    if (Directory.Exists(gerenciador.PastaRequisicao) == false)
                        Directory.CreateDirectory(gerenciador.PastaRequisicao);

                    // File.Move does not overwrite, so for TicketCar a leftover request is deleted
                    // first; for other managers a leftover intpos.001 makes this attempt throw and
                    // counts toward the three.
                    if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar && File.Exists(Path.Combine(gerenciador.PastaRequisicao, nomeArquivoRequisicao)))
                        excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, nomeArquivoRequisicao));

                    File.Move(nomeArquivoTemporario, Path.Combine(gerenciador.PastaRequisicao, nomeArquivoRequisicao));

                    // The full request text is logged only after the move succeeds.
                    Util.GerarLog(TiposLog.Financeiro, "Arquivo de requisição gerado: " + Path.Combine(gerenciador.PastaRequisicao, nomeArquivoRequisicao) + ", conteúdo: \r\n" + conteudoArquivo);
                }
                catch (Exception e)
                {
                    excecaoTentarCriarArquivo = e;
                }

            } while (excecaoTentarCriarArquivo != null && contadorTentativasCriarArquivo < maximoTentativasCriarArquivo);

            // Lançar execeção apenas após esgotar tentativas.
            if (excecaoTentarCriarArquivo != null)
            {
                throw excecaoTentarCriarArquivo;
            }
        }

        /// <summary>
        /// Polls the response folder until a reply carrying idTransacao is accepted or the time
        /// runs out, and returns it with Gerenciador set. A status wait watches intpos.sts for up
        /// to 7000 ms, checking every 250 ms, so at most 28 checks. A transaction wait watches
        /// intpos.001 with a limit of Int32.MaxValue ms, about 24.8 days, so in practice it waits
        /// until the manager answers. TicketCar skips status waits entirely, and its transaction
        /// wait runs the executable, reads inttcs.ret and then checks once for inttcs.001.
        /// </summary>
        private static TransacaoTEFDiscado aguardarRespostaGerenciador(GerenciadorTEFDiscado gerenciador, long idTransacao, TipoEsperaRespostaGerenciador tipoEspera)
        {
            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar && tipoEspera == TipoEsperaRespostaGerenciador.AguardandoRetornoStatus)
                return new TransacaoTEFDiscado() { ArquivoValido = true };

            bool autorizada = false;

            // Status waits keep tempoEsperaInicialMs as their total; transaction waits replace the
            // total in the region below.
            int tempoEsperaInicialMs = 7000;
            int tempoEsperaEntreTentativasMs = 250;
            int tempoAguardado = 0;
            int tempoTotalEspera = tempoEsperaInicialMs;
            string nomeArquivoResposta = "intpos.sts";

            dadosTransacaoTEFDiscado = new TransacaoTEFDiscado();

            #region Definir qual arquivo de resposta monitorar e definir o prazo de espera

            if (tipoEspera == TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao)
            {
                if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
                {
                    nomeArquivoResposta = "inttcs.ret";

                    // Without the executable the wait returns null; RealizarTransacaoCompraCartao
                    // turns that into an invalid result, while AbrirOpcoesAdministrativas returns
                    // it as is.
                    if (!File.Exists(gerenciador.Executavel))
                        return null;

                    // Blocks until the manager's program exits; its result is then expected as
                    // inttcs.ret in the response folder.
                    using (Process resposta = Process.Start(gerenciador.Executavel))
                        resposta.WaitForExit();

                    // No inttcs.ret after the program exits is reported as an invalid,
                    // unauthorized transaction.
                    if (!File.Exists(Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta)))
                    {
                        Util.GerarLog(TiposLog.Financeiro, "Arquivo de resposta NÃO recebido: " + Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta));
                        return new TransacaoTEFDiscado() { ArquivoValido = false, Autorizada = false };
                    }

                    string conteudoArquivo;
                    // The 517-000 or 009-000 status in inttcs.ret decides authorization; the file
                    // is logged and deleted at once so no later wait can read it again.
                    TransacaoTEFDiscado dadosTEF = extrairDadosRetornoGerenciador(gerenciador, Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta), out conteudoArquivo);
                    Util.GerarLog(TiposLog.Financeiro, "Arquivo de resposta recebido: " + Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta) + ", conteúdo: \r\n" + conteudoArquivo);

                    excluirArquivo(Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta));
                    
                    nomeArquivoResposta = "inttcs.001";
                    // A total of 1 makes the polling loop run exactly once: it sleeps 250 ms, sets
                    // tempoAguardado to 250, checks inttcs.001 once and then stops because 250 is
                    // not below 1.
                    tempoTotalEspera = 1;

                    // A declined transaction returns the inttcs.ret data directly; any inttcs.001
                    // that came with it is logged and deleted so it is never read as a pending
                    // reply.
                    if (!dadosTEF.Autorizada)
                    {
                        if (File.Exists(Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta)))
                        {
                            extrairDadosRetornoGerenciador(gerenciador, Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta), out conteudoArquivo);
                            Util.GerarLog(TiposLog.Financeiro, "Excluindo arquivo recebido " + Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta) + ", com o conteúdo abaixo, pois a transação não foi autorizada." + "\r\n" + conteudoArquivo);
                            excluirArquivo(Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta));
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.Financeiro, "NÃO recebeu arquivo " + Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta));
                        }
                        
                        return dadosTEF;
                    }

                    autorizada = dadosTEF.Autorizada;
                    nomeArquivoResposta = "inttcs.001";
                    tempoTotalEspera = 1;
                }
                else
                {
                    nomeArquivoResposta = "intpos.001";
                    // Int32.MaxValue makes the transaction wait effectively unbounded; it ends
                    // only when a reply with the same ID is accepted.
                    tempoTotalEspera = Int32.MaxValue;
                }                
            }

            #endregion

            // The file is parsed each time it is found; a reply with another ID is deleted by
            // tratarArquivoResposta, which keeps ArquivoValido false and the loop polling.
            while (!dadosTransacaoTEFDiscado.ArquivoValido && tempoAguardado < tempoTotalEspera)
            {
                Thread.Sleep(tempoEsperaEntreTentativasMs);

                tempoAguardado += tempoEsperaEntreTentativasMs;

                if (File.Exists(Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta)))
                {
                    dadosTransacaoTEFDiscado = tratarArquivoResposta(gerenciador, Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta), idTransacao);
                }
            }

            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
            {
                // For TicketCar the authorization read from inttcs.ret is applied only when a
                // matching inttcs.001 made the result valid; otherwise the transaction is reported
                // as not authorized.
                dadosTransacaoTEFDiscado.Autorizada = dadosTransacaoTEFDiscado.ArquivoValido ? autorizada : false;
            }

            dadosTransacaoTEFDiscado.Gerenciador = gerenciador;
            return dadosTransacaoTEFDiscado;
        }

        /// <summary>
        /// Parses one response file and accepts it only when its ID equals idTransacao. A mismatch
        /// deletes the file and returns the parsed data with ArquivoValido false. On a match, for
        /// managers other than TicketCar, an authorized reply is copied to the backup folder and
        /// left in place for TratarPendencia, while an unauthorized one is deleted, including any
        /// status file whose content does not set Autorizada.
        /// </summary>
        private static TransacaoTEFDiscado tratarArquivoResposta(GerenciadorTEFDiscado gerenciador, string arquivo, long idTransacao)
        {
            string conteudoArquivo;
            dadosTransacaoTEFDiscado = extrairDadosRetornoGerenciador(gerenciador, arquivo, out conteudoArquivo);
            Util.GerarLog(TiposLog.Financeiro, "Arquivo de resposta recebido: " + arquivo + ", conteúdo: \r\n" + conteudoArquivo);

            if (dadosTransacaoTEFDiscado.IDTransacao != idTransacao) // Verificar se o ID da transação é realmente o mesmo.
            {
                excluirArquivo(arquivo);
                dadosTransacaoTEFDiscado.ArquivoValido = false;
                Util.GerarLog(TiposLog.Financeiro, "Excluído arquivo de resposta: " + arquivo + ", pois houve inconsistência no ID da transação. O ID esperado era: " + idTransacao + " e o ID recebido foi " + dadosTransacaoTEFDiscado.IDTransacao);

                return dadosTransacaoTEFDiscado;
            }

            dadosTransacaoTEFDiscado.ArquivoValido = true;

            // TicketCar replies are neither backed up nor deleted here; the TicketCar branch of
            // aguardarRespostaGerenciador and the file cleanup in TratarPendencia deal with them.
            if (gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
            {
                if (dadosTransacaoTEFDiscado.Autorizada)
                    fazerBackupArquivoResposta(gerenciador, arquivo, dadosTransacaoTEFDiscado.IDTransacao);
                else
                    excluirArquivo(arquivo);
            }            

            return dadosTransacaoTEFDiscado;
        }

        /// <summary>
        /// Copies an authorized reply to PastaBackupTransacaoPendente as intpos-&lt;ID&gt;.tef, so
        /// ObterTransacaoPendente can still find it once intpos.001 is gone. An existing backup for
        /// the same ID is left untouched, so the calls from tratarArquivoResposta and
        /// TratarPendencia copy only once. Up to three attempts, 200 ms apart, then the last
        /// exception is rethrown.
        /// </summary>
        private static void fazerBackupArquivoResposta(GerenciadorTEFDiscado gerenciador, string arquivo, long idTransacao)
        {
            // Ticket Car não precisa de backup do arquivo
            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
                return;

            Exception excecaoExcluirArquivos = null;
            int contadorTentativasExcluirArquivos = 0;

            do
            {
                excecaoExcluirArquivos = null;
                contadorTentativasExcluirArquivos++;

                try
                {
                    string caminhoDestinoArquivoBackup = Path.Combine(gerenciador.PastaBackupTransacaoPendente, obterNomeArquivoBackup(gerenciador, idTransacao));

                    if (!File.Exists(caminhoDestinoArquivoBackup))
                    {
                        if (!Directory.Exists(gerenciador.PastaBackupTransacaoPendente))
                            Directory.CreateDirectory(gerenciador.PastaBackupTransacaoPendente);

                        File.Copy(arquivo, caminhoDestinoArquivoBackup, false);
                    }
                }
                catch (Exception e)
                {
                    excecaoExcluirArquivos = e;
                    Thread.Sleep(200);
                }

            } while (excecaoExcluirArquivos != null && contadorTentativasExcluirArquivos < 3);

            if (excecaoExcluirArquivos != null)
                throw excecaoExcluirArquivos;
        }

        /// <summary>
        /// The name is built from the transaction ID: ID 714050942 gives intpos-714050942.tef, or
        /// inttcs-714050942.tef for TicketCar; a null manager gets the intpos form.
        /// </summary>
        private static string obterNomeArquivoBackup(GerenciadorTEFDiscado gerenciador, long idTransacao)
        {
            if (gerenciador != null && gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
                return string.Format("inttcs-{0}.tef", idTransacao);
            else
                return string.Format("intpos-{0}.tef", idTransacao);
        }

        /// <summary>
        /// Deletes a file with up to three attempts, 200 ms apart, and rethrows the last exception;
        /// File.Delete does not treat a missing file in an existing folder as an error.
        /// </summary>
        private static void excluirArquivo(string arquivo)
        {
            Exception excecaoExcluirArquivo = null;
            int contadorTentativasExcluirArquivo = 0;

            do
            {
                excecaoExcluirArquivo = null;
                contadorTentativasExcluirArquivo++;

                try
                {
                    File.Delete(arquivo);
                }
                catch (Exception e)
                {
                    excecaoExcluirArquivo = e;
                    Thread.Sleep(200);
                }

            } while (excecaoExcluirArquivo != null && contadorTentativasExcluirArquivo < 3);

            if (excecaoExcluirArquivo != null)
                throw excecaoExcluirArquivo;
        }

        /// <summary>
        /// Moves a file, creating the destination folder when needed, with up to three attempts,
        /// 200 ms apart; File.Move does not overwrite, so a file already at the destination makes
        /// every attempt fail and the last exception is rethrown.
        /// </summary>
        private static void moverArquivo(string arquivoOrigem, string arquivoDestino)
        {
            string pastaDestino = Path.GetDirectoryName(arquivoDestino);

            Exception excecaoMoverArquivo = null;
            int contadorTentativasMoverArquivo = 0;

            do
            {
                excecaoMoverArquivo = null;
                contadorTentativasMoverArquivo++;

                try
                {
                    if (!Directory.Exists(pastaDestino))
                        Directory.CreateDirectory(pastaDestino);

                    File.Move(arquivoOrigem, arquivoDestino);
                }
                catch (Exception e)
                {
                    excecaoMoverArquivo = e;
                    Thread.Sleep(200);
                }

            } while (excecaoMoverArquivo != null && contadorTentativasMoverArquivo < 3);

            if (excecaoMoverArquivo != null)
                throw excecaoMoverArquivo;
        }

        /// <summary>
        /// Short form for callers that don't need the raw text for logging.
        /// </summary>
        private static TransacaoTEFDiscado extrairDadosRetornoGerenciador(GerenciadorTEFDiscado gerenciador, string arquivo)
        {
            string conteudoArquivo;
            return extrairDadosRetornoGerenciador(gerenciador, arquivo, out conteudoArquivo);
        }

        /// <summary>
        /// Reads a reply file and maps its fields onto a new TransacaoTEFDiscado that stays
        /// unauthorized unless a status field says otherwise. The read is retried up to five times,
        /// 500 ms apart, and the joined text is returned through conteudoArquivo for logging. Lines
        /// without '=' and unknown codes are ignored; a repeated scalar code keeps its last value,
        /// while receipt lines accumulate in file order.
        /// </summary>
        private static TransacaoTEFDiscado extrairDadosRetornoGerenciador(GerenciadorTEFDiscado gerenciador, string arquivo, out string conteudoArquivo)
        {
            conteudoArquivo = string.Empty;
            string[] resposta = null;

            Exception excecaoExtrairDados = null;
            int contadorTentativasExtrairDados = 0;

            do
            {
                excecaoExtrairDados = null;
                contadorTentativasExtrairDados++;

                try
                {
                    resposta = File.ReadAllLines(arquivo, Encoding.UTF7);
                    conteudoArquivo = string.Join("\r\n", resposta);
                }
                catch (Exception e)
                {
                    excecaoExtrairDados = e;
                    Thread.Sleep(500);
                }

            } while (excecaoExtrairDados != null && contadorTentativasExtrairDados < 5);

            if (excecaoExtrairDados != null)
                throw excecaoExtrairDados;

            TransacaoTEFDiscado transacaoTEFDiscado = new TransacaoTEFDiscado();
            // ArquivoOrigem records the path read, which TratarPendencia and
            // DesfazerTransacoesPendentesAnteriores later use to move or delete the file.
            transacaoTEFDiscado.ArquivoOrigem = arquivo;
            transacaoTEFDiscado.Autorizada = false;
            transacaoTEFDiscado.Gerenciador = gerenciador;

            foreach (string linha in resposta)
            {
                // The code ends one character before '=', dropping the space in "code = value".
                // Example: in "009-000 = 0" the '=' is at index 8, so the code is "009-000" and
                // the trimmed value is "0".
                int indiceIgual = linha.IndexOf("=");

                if (indiceIgual >= 0)
                {
                    string codigoCampo = linha.Substring(0, indiceIgual - 1).Trim();
                    string valorCampo = linha.Substring(indiceIgual + 1).Trim();

                    // Receipt codes are matched by prefix so every index of the receipt is kept,
                    // in file order, with surrounding double quotes removed.
                    if (codigoCampo.StartsWith("029-")) // Comprovante Via Única
                    {
                        if (transacaoTEFDiscado.LinhasComprovanteViaUnica == null)
                            transacaoTEFDiscado.LinhasComprovanteViaUnica = new List<string>();

                        transacaoTEFDiscado.LinhasComprovanteViaUnica.Add(valorCampo.Trim(new char[] { '"' }));
                    }
                    else if (codigoCampo.StartsWith("515-")) // Comprovante Via Única (Ticket Car)
                    {
                        // 515- lines count as single-copy receipt lines only for TicketCar; for
                        // any other manager, or with no manager, they are logged as unexpected and
                        // dropped, like the other 5xx codes below.
                        if (gerenciador == null || gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
                        {
                            Util.GerarLog(TiposLog.Financeiro, "ATENÇÃO: Recebido campo " + codigoCampo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                        }
                        else
                        {
                            if (transacaoTEFDiscado.LinhasComprovanteViaUnica == null)
                                transacaoTEFDiscado.LinhasComprovanteViaUnica = new List<string>();

                            transacaoTEFDiscado.LinhasComprovanteViaUnica.Add(valorCampo.Trim(new char[] { '"' }));
                        }
                    }
                    else if (codigoCampo.StartsWith("713-")) // Comprovante Via Cliente
                    {
                        if (transacaoTEFDiscado.LinhasComprovanteViaCliente == null)
                            transacaoTEFDiscado.LinhasComprovanteViaCliente = new List<string>();

                        transacaoTEFDiscado.LinhasComprovanteViaCliente.Add(valorCampo.Trim(new char[] { '"' }));
                    }
                    else if (codigoCampo.StartsWith("715-")) // Comprovante Via Estabelecimento
                    {
                        if (transacaoTEFDiscado.LinhasComprovanteViaEstabelecimento == null)
                            transacaoTEFDiscado.LinhasComprovanteViaEstabelecimento = new List<string>();

                        transacaoTEFDiscado.LinhasComprovanteViaEstabelecimento.Add(valorCampo.Trim(new char[] { '"' }));
                    }
                    else if (codigoCampo.StartsWith("711-")) // Comprovante cupom reduzido
                    {
                        if (transacaoTEFDiscado.LinhasComprovanteCupomReduzido == null)
                            transacaoTEFDiscado.LinhasComprovanteCupomReduzido = new List<string>();

                        transacaoTEFDiscado.LinhasComprovanteCupomReduzido.Add(valorCampo.Trim(new char[] { '"' }));
                    }
                    else
                    {
                        switch (codigoCampo)
                        {
                            // Both codes carry the function; an unknown value maps to
                            // NaoIdentificado, and the 500-000 form also sets NomeCartao to
                            // TICKETCAR unless a later 040-000 replaces it.
                            case "000-000": // Função
                            case "500-000":
                                switch (valorCampo.ToUpper())
                                {
                                    case "ATV":
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.Ativacao;
                                        break;
                                    case "ADM":
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.OperacaoAdministrativa;
                                        break;
                                    case "CHQ":
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.ConsultaCheque;
                                        break;
                                    case "CRT":
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.CompraCartao;
                                        break;
                                    case "CNC":
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.CancelamentoTransacaoAnterior;
                                        break;
                                    case "CNF":
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.ConfirmacaoTransacaoAnterior;
                                        break;
                                    case "NCN":
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.DesfazimentoTransacaoAnterior;
                                        break;
                                    default:
                                        transacaoTEFDiscado.TipoTransacao = TiposTransacaoTEFDiscado.NaoIdentificado;
                                        break;
                                }

                                if (codigoCampo == "500-000") //TicketCar
                                    transacaoTEFDiscado.NomeCartao = "TICKETCAR";

                                break;
                            // A non-numeric ID leaves IDTransacao as it was, and the reply is then
                            // judged on that value by tratarArquivoResposta.
                            case "001-000": // Identificação da Transação
                                long idTransacao = -1;
                                if (long.TryParse(valorCampo, out idTransacao))
                                    transacaoTEFDiscado.IDTransacao = idTransacao;
                                break;
                            case "501-000": // Identificação da Transação (Ticket Car)
                                if (gerenciador == null || gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
                                {
                                    Util.GerarLog(TiposLog.Financeiro, "ATENÇÃO: Recebido campo 501-000 em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                                }
                                else
                                {
                                    idTransacao = -1;
                                    if (long.TryParse(valorCampo, out idTransacao))
                                        transacaoTEFDiscado.IDTransacao = idTransacao;
                                }

                                break;
                            // The operation number read here is what FinalizarTransacao and
                            // RealizarTransacaoCancelamento send back as 002-000.
                            case "002-000": // Número Cupom Fiscal/Documento do Cupom do Ponto
                                int idIdentificacaoOperacao = -1;
                                if (int.TryParse(valorCampo, out idIdentificacaoOperacao))
                                    transacaoTEFDiscado.IdentificacaoOperacao = idIdentificacaoOperacao;
                                break;
                            // Amounts arrive in cents, so 1250 becomes 12.50; a value outside the
                            // int range fails TryParse and leaves Valor unset.
                            case "003-000": //Valor da Operação
                                int valorIdentificacaoOperacao = -1;
                                if (int.TryParse(valorCampo, out valorIdentificacaoOperacao))
                                    transacaoTEFDiscado.Valor = valorIdentificacaoOperacao / 100d;
                                break;
                            // Non-numeric text, or a number not defined in TiposMoedaTEFDiscado,
                            // leaves Moeda as Desconhecida.
                            case "004-000": //Moeda da Operação
                                transacaoTEFDiscado.Moeda = TiposMoedaTEFDiscado.Desconhecida;
                                int moedaTransacao = -1;
                                if (int.TryParse(valorCampo, out moedaTransacao) && Enum.IsDefined(typeof(TiposMoedaTEFDiscado), moedaTransacao))
                                    transacaoTEFDiscado.Moeda = (TiposMoedaTEFDiscado)moedaTransacao;
                                break;
                            case "504-000": //Identificação da operação (Ticket Car)
                                if (gerenciador == null || gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
                                {
                                    Util.GerarLog(TiposLog.Financeiro, "ATENÇÃO: Recebido campo " + codigoCampo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                                }
                                else
                                {
                                    int identificacaoOpTC = -1;
                                    if (int.TryParse(valorCampo, out identificacaoOpTC))
                                        transacaoTEFDiscado.IdentificacaoOperacao = identificacaoOpTC;
                                }

                                break;
                            case "007-000": //CPF/CNPJ emissor do cheque
                                transacaoTEFDiscado.CPF_CNPJ_Cheque = valorCampo;
                                break;
                            case "008-000": //Data bom para
                                DateTime dataCheque = DateTime.MinValue;
                                // An unparsable value leaves DataCheque unset.
                                if (DateTime.TryParseExact(valorCampo, "ddMMyyyy", null, DateTimeStyles.NoCurrentDateDefault, out dataCheque))
                                    transacaoTEFDiscado.DataCheque = dataCheque;
                                break;
                            case "009-000": //Status da Operação
                                // Only a status of 0 means authorized; any other number sets
                                // Autorizada false, and non-numeric text leaves it unchanged.
                                int statusOperacao = -1;
                                if (int.TryParse(valorCampo, out statusOperacao))
                                    transacaoTEFDiscado.Autorizada = statusOperacao == 0;                                
                                break;
                            case "517-000": //Status da Operação (Ticket Car)
                                if (gerenciador == null || gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
                                {
                                    Util.GerarLog(TiposLog.Financeiro, "ATENÇÃO: Recebido campo " + codigoCampo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                                }
                                else
                                {
                                    int statusOperacaoTC = -1;
                                    if (int.TryParse(valorCampo, out statusOperacaoTC))
                                        transacaoTEFDiscado.Autorizada = statusOperacaoTC == 0;
                                }
                                
                                break;
                            case "010-000": //Nome da rede
                                transacaoTEFDiscado.NomeRede = valorCampo;
                                break;
                            case "510-000": //Valor da operação retornado pela máquina fiscal (Ticket Car)
                                if (gerenciador == null || gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
                                {
                                    Util.GerarLog(TiposLog.Financeiro, "ATENÇÃO: Recebido campo " + codigoCampo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                                }
                                else
                                {
                                    // The TicketCar amount is also in cents and rounded to two
                                    // decimals, so 4990 gives 49.90.
                                    int valorOpTicketCar = -1;
                                    if (int.TryParse(valorCampo, out valorOpTicketCar))
                                        transacaoTEFDiscado.Valor = Math.Round(valorOpTicketCar / 100d, 2);
                                }

                                break;
                            case "011-000": //Sinaliza a forma de captura do cartão/condição de pagamento
                                // int.TryParse sets tipoCartao to 0 when it fails, so an empty or
                                // non-numeric value ends in the final else as OutrosTipos, the
                                // same as any unlisted code; CondicaoPagamentoTEF is not set in
                                // that branch.
                                int tipoCartao = -1; //se estiver vindo null, não pode converter para tipo interno, resultado deve ser -1
                                int.TryParse(valorCampo, out tipoCartao);

                                if (tipoCartao == 10) //Magnético Crédito à vista
                                {
                                    transacaoTEFDiscado.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                                    transacaoTEFDiscado.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                                }
                                else if (tipoCartao == 11) //Magnético Crédito parcelado loja, normalmente é sem juros
                                {
                                    transacaoTEFDiscado.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                                    transacaoTEFDiscado.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoLoja;
                                }
                                else if (tipoCartao == 12) //Magnético Crédito parcelado administradora, normalmente é com juros
                                {
                                    transacaoTEFDiscado.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                                    transacaoTEFDiscado.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoAdministradora;
                                }
                                else if ((tipoCartao == 20) || (tipoCartao == 23)) //Magnético Débito à vista
                                {
                                    transacaoTEFDiscado.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                                    transacaoTEFDiscado.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                                }
                                else if ((tipoCartao == 21) || (tipoCartao == 24) || (tipoCartao == 25)) //Débito parcelado?? //Crédito parcelado com saldo?? //Débito parcelado com saldo??
                                {
                                    transacaoTEFDiscado.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                                    transacaoTEFDiscado.CondicaoPagamentoTEF = CondicoesPagamentoTEF.OutrasParcelas;
                                }
                                else if (tipoCartao == 22) // Débito parcelado agente??
                                {
                                    transacaoTEFDiscado.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                                    transacaoTEFDiscado.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoAdministradora;
                                }
                                else
                                {
                                    // Outras formas de pagamento diferente de débito e crédito, como Cheque
                                    transacaoTEFDiscado.TipoPagamentoTEF = TiposPagamentoTEF.OutrosTipos;
                                }

                                break;
                            // NSU and network name are sent back in CNF, NCN and CNC requests to
                            // identify this transaction.
                            case "012-000": //NSU da transação
                                transacaoTEFDiscado.NSUTransacao = valorCampo;
                                break;
                            case "013-000": //Código de autorização da transação
                                transacaoTEFDiscado.CodigoAutorizacao = valorCampo;
                                break;
                            case "018-000": //Quantidade de parcelas de uma transação de pagamento com cartão aprovada
                                int numeroParcelas = -1;
                                if (int.TryParse(valorCampo, out numeroParcelas))
                                transacaoTEFDiscado.NumeroParcelas = numeroParcelas;
                                break;
                            case "022-000": //Data contábil
                                DateTime data = DateTime.MinValue;
                                if (DateTime.TryParseExact(valorCampo, "ddMMyyyy", null, DateTimeStyles.NoCurrentDateDefault, out data))
                                    transacaoTEFDiscado.Data = data;
                                break;
                            // With NoCurrentDateDefault a time-only value gets the earliest
                            // DateTime date, so only the time part of Hora is meaningful;
                            // cancellations send just its HHmmss.
                            case "023-000": //Hora contábil
                                DateTime hora = DateTime.MinValue;
                                if (DateTime.TryParseExact(valorCampo, "HHmmss", null, DateTimeStyles.NoCurrentDateDefault, out hora))
                                    transacaoTEFDiscado.Hora = hora;
                                break;
                            case "025-000": //NSU da transação cancelada
                                transacaoTEFDiscado.NSUTransacaoCancelada = valorCampo;
                                break;
                            // Stored as received and echoed as 027-000 by FinalizarTransacao.
                            case "027-000": //Opções de finalização
                                transacaoTEFDiscado.Finalizacao = valorCampo;
                                break;
                            case "030-000": //Mensagem para o operador
                                transacaoTEFDiscado.MensagemOperador = valorCampo;
                                break;
                            case "517-001": //Mensagem para o operador (Ticket Car)
                                if (gerenciador == null || gerenciador.CodigoInterno != (int)GerenciadoresTEFDiscado.TicketCar)
                                {
                                    Util.GerarLog(TiposLog.Financeiro, "ATENÇÃO: Recebido campo " + codigoCampo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                                }
                                else
                                {
                                    // The first and last characters, such as surrounding quotes,
                                    // are dropped when the text is longer than two; a
                                    // two-character or shorter message is kept as received.
                                    transacaoTEFDiscado.MensagemOperador = valorCampo;
                                    if (transacaoTEFDiscado.MensagemOperador != null && transacaoTEFDiscado.MensagemOperador.Length > 2)
                                        transacaoTEFDiscado.MensagemOperador = transacaoTEFDiscado.MensagemOperador.Substring(1, transacaoTEFDiscado.MensagemOperador.Length - 2);
                                }
                                
                                break;
                            case "031-000": //Mensagem para o cliente
                                transacaoTEFDiscado.MensagemCliente = valorCampo;
                                break;
                            case "032-000": //Autenticação da digitação do cheque
                                transacaoTEFDiscado.AutenticacaoCheque = valorCampo;
                                break;
                            case "033-000": //Número do banco do cheque
                                transacaoTEFDiscado.Banco = valorCampo;
                                break;
                            case "034-000": //Número da agência (Cód Banco 3) do cheque
                                transacaoTEFDiscado.Agencia = valorCampo;
                                break;
                            // Complements are appended only when the base field appeared earlier
                            // in the file; a complement without a preceding base is dropped.
                            case "035-000": //Complemento do número da agência (Cód Banco 3) do cheque
                                if (transacaoTEFDiscado.Agencia != null)
                                    transacaoTEFDiscado.Agencia = transacaoTEFDiscado.Agencia + valorCampo;
                                break;
                            case "036-000": //Número da CC (Cód Banco 3) do cheque
                                transacaoTEFDiscado.ContaCorrente = valorCampo;
                                break;
                            case "037-000": //Complemento do número da CC (Cód Banco 3) do cheque
                                if (transacaoTEFDiscado.ContaCorrente != null)
                                    transacaoTEFDiscado.ContaCorrente = transacaoTEFDiscado.ContaCorrente + valorCampo;
                                break;
                            case "038-000": //Número do cheque
                                transacaoTEFDiscado.NumeroCheque = valorCampo;
                                break;
                            case "039-000": //Complemento do Número do cheque
                                if (transacaoTEFDiscado.NumeroCheque != null)
                                    transacaoTEFDiscado.NumeroCheque = transacaoTEFDiscado.NumeroCheque + valorCampo;
                                break;
                            case "040-000": //Nome cartão
                                transacaoTEFDiscado.NomeCartao = valorCampo;
                                break;
                            // When 708-000 fills ValorSaque, RealizarTransacaoCompraCartao does
                            // not derive the cash amount from the difference in Valor.
                            case "708-000": //Valor de saque na transação com compra de cartão
                                int valorSaque = -1;
                                if (int.TryParse(valorCampo, out valorSaque))
                                    transacaoTEFDiscado.ValorSaque = valorSaque / 100d;
                                break;
                            case "709-000": //Valor de desconto na transação com compra de cartão
                                int valorDesconto = -1;
                                if (int.TryParse(valorCampo, out valorDesconto))
                                    transacaoTEFDiscado.ValorDesconto = valorDesconto / 100d;
                                break;                            
                            default:
                                break;
                        }
                    }
                }
            }

            
            return transacaoTEFDiscado;
        }

        /// <summary>
        /// Only managers with CodigoInterno 15 are treated as able to keep several authorized
        /// transactions pending at once; TratarPendencia uses this to park purchases in
        /// PastaTransacoesPendentesAnteriores instead of confirming them right away.
        /// </summary>
        private static bool verificarSeGerenciadorPermiteMultiplasPendenciasSimultaneas(GerenciadorTEFDiscado gerenciador)
        {
            // Enquanto for implementado apenas para convênios da So31, não pode retornar false para qualquer gerenciador
            return gerenciador.CodigoInterno == 15;
        }
        
        /// <summary>
        /// Undoes every transaction parked in PastaTransacoesPendentesAnteriores: each gets an NCN
        /// with its original ID and its file is then deleted.
        /// </summary>
        public static void DesfazerTransacoesPendentesAnteriores(GerenciadorTEFDiscado gerenciador)
        {
            List<TransacaoTEFDiscado> transacoesConfirmadas = ObterTransacoesPendentesAnteriores(gerenciador);

            foreach (TransacaoTEFDiscado transacaoTEFDiscado in transacoesConfirmadas)
            {
                FinalizarTransacao(gerenciador, transacaoTEFDiscado, false); //Desfazer transação de compra anterior
                // The file is deleted whatever the NCN's status reply was, so each parked file
                // gets one undo attempt.
                excluirArquivo(transacaoTEFDiscado.ArquivoOrigem);
            }
        }

        /// <summary>
        /// These overloads default to discarding the unconfirmed transaction and to allowing the
        /// confirmed folder to be emptied.
        /// </summary>
        public static void TratarPendencia(GerenciadorTEFDiscado gerenciador, bool confirmar, bool tratandoPendenciaParaIniciarNovaTransacao)
        {
            TransacaoTEFDiscado transacaoNaoConfirmada;
            TratarPendencia(gerenciador, confirmar, tratandoPendenciaParaIniciarNovaTransacao, out transacaoNaoConfirmada);
        }

        public static void TratarPendencia(GerenciadorTEFDiscado gerenciador, bool confirmar, bool tratandoPendenciaParaIniciarNovaTransacao, out TransacaoTEFDiscado transacaoNaoConfirmada)
        {
            TratarPendencia(gerenciador, confirmar, tratandoPendenciaParaIniciarNovaTransacao, out transacaoNaoConfirmada, false);
        }

        /// <summary>
        /// Resolves the reply left by the previous transaction, before a new one starts or when the
        /// caller closes the operation. TicketCar only has its old files cleared. For other
        /// managers an authorized pending reply, from intpos.001 or else the first backup file, is
        /// confirmed, parked or undone depending on confirmar,
        /// tratandoPendenciaParaIniciarNovaTransacao and whether the manager allows several
        /// pendencies; then backups and response files are cleared. When not starting a new
        /// transaction, parked purchases are confirmed as well and the confirmed folder is emptied
        /// unless manterArquivosTransacoesPreviamenteConfirmadas is set.
        /// </summary>
        public static void TratarPendencia(GerenciadorTEFDiscado gerenciador, bool confirmar, bool tratandoPendenciaParaIniciarNovaTransacao, out TransacaoTEFDiscado transacaoNaoConfirmada, bool manterArquivosTransacoesPreviamenteConfirmadas)
        {
            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
            {
                excluirArquivosAntigos(gerenciador);
                transacaoNaoConfirmada = null;
                return;
            }

            bool permitirMultiplasPendencias = verificarSeGerenciadorPermiteMultiplasPendenciasSimultaneas(gerenciador);

            transacaoNaoConfirmada = null;
            bool arquivoRecuperadoBackup;

            // Tratar de forma especial o arquivo de resposta intpos.001 e poder desfazer/confirmar as pendências anteriores (CNLabs)
            TransacaoTEFDiscado transacaoTEFDiscadoResposta = ObterTransacaoPendente(gerenciador, out arquivoRecuperadoBackup);

            // A missing or unauthorized pending reply is not finalized; its file is simply removed
            // later by excluirArquivosAntigos.
            if (transacaoTEFDiscadoResposta != null && transacaoTEFDiscadoResposta.Autorizada)
            {
                // The name matches the one fazerBackupArquivoResposta uses for this ID, so the
                // move below finds the backup.
                string nomeArquivoBackup = obterNomeArquivoBackup(gerenciador, transacaoTEFDiscadoResposta.IDTransacao);

                // A reply read directly from intpos.001 is backed up before the move below; the
                // copy is skipped when tratarArquivoResposta already made it during the wait.
                if (!arquivoRecuperadoBackup) // Pendência atual é uma transação nova (ainda não estava salva no backup)
                {
                    // Salvar dados de backup mesmo a transação sendo confirmada, pois pode ser necessário realizar uma nova transação antes que este processo esteja isolado
                    if (tratandoPendenciaParaIniciarNovaTransacao && confirmar && transacaoTEFDiscadoResposta.TipoTransacao == TiposTransacaoTEFDiscado.CompraCartao)
                        fazerBackupArquivoResposta(gerenciador, transacaoTEFDiscadoResposta.ArquivoOrigem, transacaoTEFDiscadoResposta.IDTransacao);
                }

                if (confirmar)
                {
                    string pastaArquivosTEF;

                    // New purchase on a code-15 manager: no CNF is sent now and the backup moves
                    // to PastaTransacoesPendentesAnteriores, where later requests flag it with
                    // 099-000 and a later call with tratandoPendenciaParaIniciarNovaTransacao
                    // false confirms it. On any other manager, or when closing the operation, the
                    // CNF goes out now and the file goes to PastaTransacoesConfirmadas.
                    if ((tratandoPendenciaParaIniciarNovaTransacao && permitirMultiplasPendencias))
                    {// (Transmissão To Do ou opção de venda está solicitando pendências) E o gerenciador permite múltiplas pendências

                        // argumentos dessa função são equivalentes com:
                        // 1) é uma operação de consulta de cheque ou  é uma operação de compra e não há mais itens dentro da opção a ser criada
                        // e
                        // 2) o gerenciador permite múltiplas pendências
                        pastaArquivosTEF = gerenciador.PastaTransacoesPendentesAnteriores;

                    }
                    else
                    {
                        FinalizarTransacao(gerenciador, transacaoTEFDiscadoResposta, true);
                        pastaArquivosTEF = gerenciador.PastaTransacoesConfirmadas;
                    }


                    // Caso seja uma operação as respostas completas referente a essa operação em pastaArquivosTEF
                    if ((tratandoPendenciaParaIniciarNovaTransacao || permitirMultiplasPendencias) && transacaoTEFDiscadoResposta.TipoTransacao == TiposTransacaoTEFDiscado.CompraCartao)
                    {
                        moverArquivo(Path.Combine(gerenciador.PastaBackupTransacaoPendente, nomeArquivoBackup), Path.Combine(pastaArquivosTEF, nomeArquivoBackup));
                    }
                }
                else
                {
                    // When not confirming, an NCN is sent and the reply is returned through
                    // transacaoNaoConfirmada; no file is kept for it.
                    FinalizarTransacao(gerenciador, transacaoTEFDiscadoResposta, false);
                    transacaoNaoConfirmada = transacaoTEFDiscadoResposta; // Para desmarcar o campo checkGerouReceitatef6
                }

                // Excluir TODOS os arquivos de backup (pois foram finalizados o desfeitos as transações)
                if (Directory.Exists(gerenciador.PastaBackupTransacaoPendente))
                {
                    foreach (string arquivoTefBackup in Directory.GetFiles(gerenciador.PastaBackupTransacaoPendente, "*.tef"))
                    {
                        excluirArquivo(arquivoTefBackup);
                    }
                }
            }

            // Closing the operation on a code-15 manager: every parked purchase gets its CNF and
            // its file moves to PastaTransacoesConfirmadas, where the step at the end may then
            // delete it.
            if (permitirMultiplasPendencias && !tratandoPendenciaParaIniciarNovaTransacao && confirmar)
            {
                // confirmar tranações anteriores realizadas pelo gerenciador CNLabs e manter PastaTransacoesPendentesAnteriores  limpa

                // Gerenciadores que permitem múltiplas pendências movem os comprovantes anteriores referentes a operações de compra para uma pasta temporária
                List<TransacaoTEFDiscado> transacoesPendentesAnteriores = ObterTransacoesPendentesAnteriores(gerenciador);

                foreach (TransacaoTEFDiscado transacaoPendenteAnterior in transacoesPendentesAnteriores)
                {
                    FinalizarTransacao(gerenciador, transacaoPendenteAnterior, true);
                    moverArquivo(transacaoPendenteAnterior.ArquivoOrigem, Path.Combine(gerenciador.PastaTransacoesConfirmadas, Path.GetFileName(transacaoPendenteAnterior.ArquivoOrigem)));
                }
                
            }

            // Removes the last reply and status file from the response folder, so the next wait
            // and the next ObterTransacaoPendente start from an empty folder.
            excluirArquivosAntigos(gerenciador);

            // Confirmed files are kept while a new transaction is being started and when the
            // caller asks to keep them; otherwise a confirming call empties
            // PastaTransacoesConfirmadas, which also turns ExistemTransacoesTEFDiscadoConfirmadas
            // false for this manager.
            if (!tratandoPendenciaParaIniciarNovaTransacao && !manterArquivosTransacoesPreviamenteConfirmadas)
            {
                if (confirmar && Directory.Exists(gerenciador.PastaTransacoesConfirmadas))
                {
                    foreach (string arquivoTefBackup in Directory.GetFiles(gerenciador.PastaTransacoesConfirmadas, "*.tef"))
                    {
                        excluirArquivo(arquivoTefBackup);
                    }
                }
            }
        }

        /// <summary>
        /// Parses every *.tef in PastaTransacoesConfirmadas, in the order Directory.GetFiles
        /// returns them; a missing folder gives an empty list.
        /// </summary>
        public static List<TransacaoTEFDiscado> ObterTransacoesConfirmadas(GerenciadorTEFDiscado gerenciador)
        {
            List<TransacaoTEFDiscado> transacoesConfirmadas = new List<TransacaoTEFDiscado>();

            if (!Directory.Exists(gerenciador.PastaTransacoesConfirmadas))
                return transacoesConfirmadas;

            foreach (string arquivoTransacao in Directory.GetFiles(gerenciador.PastaTransacoesConfirmadas, "*.tef"))
            {
                TransacaoTEFDiscado dadosTransacaoTef = extrairDadosRetornoGerenciador(gerenciador, arquivoTransacao);
                transacoesConfirmadas.Add(dadosTransacaoTef);
            }

            return transacoesConfirmadas;
        }

        /// <summary>
        /// Same as ObterTransacoesConfirmadas but for the parked folder; each entry keeps its path
        /// in ArquivoOrigem for the later move or delete.
        /// </summary>
        public static List<TransacaoTEFDiscado> ObterTransacoesPendentesAnteriores(GerenciadorTEFDiscado gerenciador)
        {
            List<TransacaoTEFDiscado> transacoesConfirmadas = new List<TransacaoTEFDiscado>();

            if (!Directory.Exists(gerenciador.PastaTransacoesPendentesAnteriores))
                return transacoesConfirmadas;

            foreach (string arquivoTransacao in Directory.GetFiles(gerenciador.PastaTransacoesPendentesAnteriores, "*.tef"))
            {
                TransacaoTEFDiscado dadosTransacaoTef = extrairDadosRetornoGerenciador(gerenciador, arquivoTransacao);
                transacoesConfirmadas.Add(dadosTransacaoTef);
            }

            return transacoesConfirmadas;
        }

        public static TransacaoTEFDiscado ObterTransacaoPendente(GerenciadorTEFDiscado gerenciador)
        {
            bool arquivoRecuperadoBackup;
            return ObterTransacaoPendente(gerenciador, out arquivoRecuperadoBackup);
        }

        /// <summary>
        /// Finds the last transaction's reply: intpos.001 (inttcs.001 for TicketCar) in the
        /// response folder first, and only when that is missing or unauthorized, the first *.tef in
        /// the backup folder, setting arquivoRecuperadoBackup. The result may be null or
        /// unauthorized, which callers check through Autorizada.
        /// </summary>
        public static TransacaoTEFDiscado ObterTransacaoPendente(GerenciadorTEFDiscado gerenciador, out bool arquivoRecuperadoBackup)
        {
            arquivoRecuperadoBackup = false;
            TransacaoTEFDiscado transacaoTEFDiscadoResposta = null;
            string nomeRespostaArquivo = Path.Combine(gerenciador.PastaResposta, "intpos.001");

            if (gerenciador.CodigoInterno == (int)GerenciadoresTEFDiscado.TicketCar)
                nomeRespostaArquivo = Path.Combine(gerenciador.PastaResposta, "inttcs.001");

            if (File.Exists(nomeRespostaArquivo))
            {
                transacaoTEFDiscadoResposta = extrairDadosRetornoGerenciador(gerenciador, nomeRespostaArquivo);
            }

            if (transacaoTEFDiscadoResposta == null || !transacaoTEFDiscadoResposta.Autorizada)
            {
                // Caso o arquivo não tenha sido gerado, verificar se existe algum arquivo de backup para ser utilizado
                if (Directory.Exists(gerenciador.PastaBackupTransacaoPendente))
                {
                    string[] arquivosTefBackupPendentes = Directory.GetFiles(gerenciador.PastaBackupTransacaoPendente, "*.tef");

                    if (arquivosTefBackupPendentes != null && arquivosTefBackupPendentes.Length > 0)
                    {
                        // Only the first backup file is read; TratarPendencia deletes all of them
                        // once it has handled it.
                        nomeRespostaArquivo = arquivosTefBackupPendentes[0];
                        transacaoTEFDiscadoResposta = extrairDadosRetornoGerenciador(gerenciador, nomeRespostaArquivo);
                        arquivoRecuperadoBackup = true;
                    }
                }
            }

            return transacaoTEFDiscadoResposta;
        }

        /// <summary>
        /// True while PastaTransacoesPendentesAnteriores holds at least one *.tef; this drives the
        /// 099-000 flag in purchases and finalizations.
        /// </summary>
        private static bool verificarExistenciaTransacoesPendentesAnteriores(GerenciadorTEFDiscado gerenciador)
        {
            if (!Directory.Exists(gerenciador.PastaTransacoesPendentesAnteriores))
                return false;

            return !Util.IsNullOrEmpty(Directory.GetFiles(gerenciador.PastaTransacoesPendentesAnteriores, "*.tef"));
        }

        /// <summary>
        /// Builds the ID from the local day of month, hour, minute and second plus two random
        /// digits from 0 to 98. Example: day 07 at 14:05:09 with random 42 gives "0714050942",
        /// parsed as 714050942.
        /// </summary>
        private static long gerarIdTransacao()
        {
            Random random = new Random();
            int aleatorio = random.Next(0, 99);
            string idString = string.Format("{0:ddHHmmss}{1:00}", DateTime.Now, aleatorio);

            long id = aleatorio;

            if (!long.TryParse(idString, out id))
            {
                return aleatorio;
            }

            return id;
        }

        /// <summary>
        /// Returns true as soon as one manager has a *.tef in its confirmed folder; an empty list
        /// gives false.
        /// </summary>
        public static bool ExistemTransacoesTEFDiscadoConfirmadas(List<GerenciadorTEFDiscado> gerenciadores)
        {
            bool existemTransacoesConfirmadas = false;

            foreach (GerenciadorTEFDiscado gerenciador in gerenciadores)
            {
                if (Directory.Exists(gerenciador.PastaTransacoesConfirmadas) && Directory.GetFiles(gerenciador.PastaTransacoesConfirmadas, "*.tef").Length > 0)
                {
                    existemTransacoesConfirmadas = true;
                    break;
                }
            }

            return existemTransacoesConfirmadas;
        }

        /// <summary>
        /// Both copies come from the single-copy receipt lines (029-, or 515- for TicketCar); the
        /// 713-, 715- and 711- lists are not used, and null means there is nothing to print.
        /// </summary>
        public static List<string> DefinirPrimeiraViaComprovante(TransacaoTEFDiscado transacao)
        {
            // Gerenciadores PayGo imprimem o comprovante da transação na 1a e 2a via automaticamente

            if (transacao.LinhasComprovanteViaUnica != null && transacao.LinhasComprovanteViaUnica.Count > 0)
                return transacao.LinhasComprovanteViaUnica;

            return null;
        }

        /// <summary>
        /// Returns the same single-copy list as the first copy.
        /// </summary>
        public static List<string> DefinirSegundaViaComprovante(TransacaoTEFDiscado transacao)
        {
            // Gerenciadores PayGo imprimem o comprovante da transação na 1a e 2a via automaticamente

            if (transacao.LinhasComprovanteViaUnica != null && transacao.LinhasComprovanteViaUnica.Count > 0)
                return transacao.LinhasComprovanteViaUnica;

            return null;
        }

        /// <summary>
        /// True only when the single-copy receipt has at least one line.
        /// </summary>
        public static bool VerificarExistenciaComprovanteAImprimir(TransacaoTEFDiscado transacao)
        {
            if (DefinirPrimeiraViaComprovante(transacao) != null || DefinirSegundaViaComprovante(transacao) != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sends the price table to the TicketCar module as a fixed-width file: a header, one D1
        /// line per fuel, product and service with a positive cash price, and a trailer. The file
        /// is placed as INTPRC.001 in the request folder, the executable is run with /a and waited
        /// on, and the reply in inttcs.ret decides the result. Returns true when that reply is
        /// authorized, with msgRetorno carrying the operator message or the reason for failure;
        /// write errors are rethrown after three attempts.
        /// </summary>
        public static bool EnviarAtualizacaoPrecosTicketCar(GerenciadorTEFDiscado gerenciador, List<Produto> produtos, List<Servico> servicos, List<Combustivel> combustiveisVigentes, List<PrecoCombustivel> precosCombustiveis, out string msgRetorno)
        {
            msgRetorno = string.Empty;
            int contadorLinhaArquivoPrecos = 0;

            builder = new StringBuilder();
            // Header: H0, today as yyyyMMdd, the time, 000001, the file name padded to 20, 102
            // spaces and the line counter. With HHmmss the line is 2 + 8 + 6 + 6 + 20 + 102 + 6 =
            // 150 characters; the HHmm option makes it 148.
            builder.Append("H0");
            builder.Append(DateTime.Today.ToString("yyyyMMdd"));

            // The presence of RemoveSegundosArquivoTicket.cfg in Util.PastaExecutavel switches the
            // header time from HHmmss to HHmm.
            if (File.Exists(Path.Combine(Util.PastaExecutavel, "RemoveSegundosArquivoTicket.cfg")))
                builder.Append(DateTime.Now.ToString("HHmm"));
            else
                builder.Append(DateTime.Now.ToString("HHmmss"));

            builder.Append("000001");
            builder.Append("INTPRC.001".PadRight(20));
            builder.Append(new string(' ', 102));
            contadorLinhaArquivoPrecos++;
            builder.Append(contadorLinhaArquivoPrecos.ToString("000000"));
            builder.AppendLine();

            // Gerar informações dos combustíveis
            foreach (Combustivel combustivel in combustiveisVigentes)
            {
                // A fuel is listed only with a positive CodigoTicketTefDiscado and a cash price
                // above zero in the first precosCombustiveis entry with the same Combustivel.Id;
                // any other fuel is left out without notice.
                if (combustivel.CodigoTicketTefDiscado > 0)
                {
                    PrecoCombustivel precoCombustivelLocalizado = null;

                    foreach (PrecoCombustivel precoCombustivelCache in precosCombustiveis) // Obter o preço do combustível
                    {
                        if (precoCombustivelCache.Combustivel.Id == combustivel.Id)
                        {
                            precoCombustivelLocalizado = precoCombustivelCache;
                            break;
                        }
                    }

                    if (precoCombustivelLocalizado != null && (precoCombustivelLocalizado.PrecoVendaVista ?? 0) > 0)
                    {
                        // Detail line: D1, the fiscal item code padded to 30, the 5-digit ticket
                        // code, the price as 8 digits, the description padded to 50, 49 spaces and
                        // the counter, 150 characters when code and description fit their widths;
                        // longer values are not cut. Example: 5.499 formats as 00005.499, goes
                        // through Util.ObterApenasNumeros and is padded on the left with zeros to
                        // 8.
                        builder.Append("D1");
                        builder.Append(CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, combustivel).PadRight(30));
                        builder.Append(combustivel.CodigoTicketTefDiscado.ToString("00000"));
                        builder.Append(Util.ObterApenasNumeros((precoCombustivelLocalizado.PrecoVendaVista ?? 0).ToString("00000.000")).PadLeft(8, '0'));
                        builder.Append(Util.RemoverAcentos(combustivel.Descricao.PadRight(50)));
                        builder.Append(new string(' ', 49));
                        contadorLinhaArquivoPrecos++;
                        builder.Append(contadorLinhaArquivoPrecos.ToString("000000"));
                        builder.AppendLine();
                    }
                }
            }

            // Gerar informações do produtos
            foreach (Produto produto in produtos)
            {
                // Products and services use the same layout with ticket code 00000 and need only a
                // positive cash price; a null product price counts as zero.
                if ((produto.PrecoVendaVista ?? 0) > 0)
                {
                    builder.Append("D1");
                    builder.Append(CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, produto).PadRight(30));
                    builder.Append("00000");
                    builder.Append(Util.ObterApenasNumeros((produto.PrecoVendaVista ?? 0).ToString("00000.000")).PadLeft(8, '0'));
                    builder.Append(Util.RemoverAcentos(produto.Descricao.PadRight(50)));
                    builder.Append(new string(' ', 49));
                    contadorLinhaArquivoPrecos++;
                    builder.Append(contadorLinhaArquivoPrecos.ToString("000000"));
                    builder.AppendLine();
                }
            }

            // Gerar informações do serviços
            foreach (Servico servico in servicos)
            {
                if (servico.PrecoVendaVista > 0)
                {
                    builder.Append("D1");
                    builder.Append(CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, servico).PadRight(30));
                    builder.Append("00000");
                    builder.Append(Util.ObterApenasNumeros(servico.PrecoVendaVista.ToString("00000.000")).PadLeft(8, '0'));
                    builder.Append(Util.RemoverAcentos(servico.Descricao.PadRight(50)));
                    builder.Append(new string(' ', 49));
                    contadorLinhaArquivoPrecos++;
                    builder.Append(contadorLinhaArquivoPrecos.ToString("000000"));
                    builder.AppendLine();
                }
            }

            // The counter is bumped first so the trailer counts itself, and the total is written
            // twice around 136 spaces. Example: two fuels and one product give header 1, details 2
            // to 4 and a trailer with 000005.
            contadorLinhaArquivoPrecos++;
            builder.Append("T0");
            builder.Append(contadorLinhaArquivoPrecos.ToString("000000"));
            builder.Append(new string(' ', 136));
            builder.Append(contadorLinhaArquivoPrecos.ToString("000000"));
            builder.AppendLine();

            string conteudoArquivoPrecos = builder.ToString();
            
            #region Criar arquivo

            const string NOME_ARQUIVO_REQUISICAO = "INTPRC.001";
            const string NOME_ARQUIVO_RESPOSTA = "inttcs.ret";
            const string NOME_ARQUIVO_TEMP = "INTPRC.tmp";

            Exception excecao = null;
            int contadorTentativas = 0;
            const int maximoTentativas = 3;
            const int esperarEntreTentativasMS = 500;

            do
            {
                excecao = null;
                contadorTentativas++;

                try
                {
                    if (contadorTentativas > 1)
                        Thread.Sleep(esperarEntreTentativasMS);

                    // Leftover request files are removed first, since File.Move below does not
                    // overwrite.
                    if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "INTTCS.001")))
                        excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, "INTTCS.001"));

                    if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001")))
                        excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001"));

                    // Also deletes the previous replies, including inttcs.ret, so the reply read
                    // after the module runs belongs to this update.
                    excluirArquivosAntigos(gerenciador);

                    // The temporary file goes to the current directory and is moved into the
                    // request folder; up to three attempts, 500 ms apart, as in
                    // criarArquivoRequisicao.
                    File.WriteAllText(NOME_ARQUIVO_TEMP, conteudoArquivoPrecos);

                    if (Directory.Exists(gerenciador.PastaRequisicao) == false)
                        Directory.CreateDirectory(gerenciador.PastaRequisicao);

                    File.Move(NOME_ARQUIVO_TEMP, Path.Combine(gerenciador.PastaRequisicao, NOME_ARQUIVO_REQUISICAO));

                    Util.GerarLog(TiposLog.Financeiro, "Arquivo de requisição gerado (Atualização de Preços Ticket Car): " + Path.Combine(gerenciador.PastaRequisicao, NOME_ARQUIVO_REQUISICAO) + ", conteúdo: \r\n" + conteudoArquivoPrecos);
                }
                catch (Exception ex)
                {
                    excecao = ex;
                }

            } while (excecao != null && contadorTentativas < maximoTentativas);
            
            // Lançar execeção apenas após esgotar tentativas.
            if (excecao != null)
            {
                throw excecao;
            }

            #endregion

            #region Aguardar processamento da atualização de preços no módulo Ticket Car e obter o retorno

            string nomeArquivoResposta = NOME_ARQUIVO_RESPOSTA;

            if (!File.Exists(gerenciador.Executavel))
            {
                msgRetorno = "O módulo Ticket Car não está instalado";
                return false;
            }

            // Processar arquivo resposta enviado pelo Ticket
            using (Process resposta = Process.Start(gerenciador.Executavel, "/a"))
                resposta.WaitForExit();

            // The request file is removed once the module has run, whatever it answered.
            if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001")))
                excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001"));

            if (!File.Exists(Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta)))
            {
                Util.GerarLog(TiposLog.Financeiro, "Arquivo de resposta NÃO recebido (Atualização de Preços Ticket Car): " + Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta));
                msgRetorno = "Não houve resposta do módulo Ticket Car";
                return false;
            }

            string conteudoArquivoResposta;
            // The reply is parsed, deleted and then logged; authorization comes from its 517-000
            // or 009-000 status and the message from 517-001 or 030-000.
            TransacaoTEFDiscado dadosRetornoTEF = extrairDadosRetornoGerenciador(gerenciador, Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta), out conteudoArquivoResposta);
            excluirArquivo(Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta));
            Util.GerarLog(TiposLog.Financeiro, "Arquivo de resposta recebido: " + Path.Combine(gerenciador.PastaResposta, nomeArquivoResposta) + ", conteúdo: \r\n" + conteudoArquivoResposta);

            if (!dadosRetornoTEF.Autorizada)
            {
                // A refused update returns the module's operator message after a fixed prefix.
                msgRetorno = "Atualização de preços não autorizada:\r\n" + dadosRetornoTEF.MensagemOperador;
                return false;
            }
            else
            {
                msgRetorno = dadosRetornoTEF.MensagemOperador;
                return true;
            }

            #endregion
        }
    }
}
