/*
 * Exchanges key-value request and response files with a card-payment manager program, one exchange
 * at a time. Each public operation builds its request in the shared builder.
 * criarArquivoRequisicao then clears old responses and moves the text into PastaRequisicao under
 * its final name. aguardarRespostaGerenciador polls PastaResposta, first for a status file and
 * then for the final response, and accepts only files that echo the request's ID. Authorized
 * responses are copied to a backup folder until FinalizarTransacao sends CNF or NCN, and
 * TratarPendencia, run before new card and cheque requests, settles what an earlier exchange left
 * by moving files between the pending, backup and confirmed folders. The COD_TICKETCAR manager
 * follows its own protocol: inttcs and intprc files, an executable run to completion, no status
 * file and no confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.TEFDiscado
{
    /// <summary>
    /// Static, so every public method works on the same two static fields below; no lock guards
    /// them, so callers must run one exchange with a manager at a time.
    /// </summary>
    public static class Funcoes
    {
        /// <summary>
        /// Manager code that switches each method to a separate protocol: inttcs/intprc file names,
        /// 500-series field numbers, running gerenciador.Executavel and waiting for it to exit, a
        /// synthetic status instead of intpos.sts, and no CNF or NCN step.
        /// </summary>
        private const int COD_TICKETCAR = 6;
        /// <summary>
        /// Only manager code for which TratarPendencia defers the confirmation of a previous
        /// transaction into PastaTransacoesPendentesAnteriores, and for which card requests and
        /// confirmations add 099-000 = 1 while that folder holds *.tef files.
        /// </summary>
        private const int COD_GERENCIADOR_MULTIPLAS_PENDENCIAS = 15;
        /// <summary>
        /// Manager code for which card requests leave out the 706-000 line.
        /// </summary>
        private const int COD_GERENCIADOR_SEM_RESUMO_VENDAS = 10;

        /// <summary>
        /// Request text under construction; every request method assigns a new StringBuilder before
        /// appending, so no content carries over from one request to the next.
        /// </summary>
        private static StringBuilder builder;
        /// <summary>
        /// Last parsed response, overwritten by both aguardarRespostaGerenciador and
        /// tratarArquivoResposta; public methods read it right after those calls, so two exchanges
        /// must never interleave.
        /// </summary>
        private static TransacaoTEFDiscado dadosTransacaoTEFDiscado;

        /// <summary>
        /// Returns true only when the manager answers an ATV request with a status file carrying
        /// the same ID. existeRequisicaoPendente tells the caller that the false came from an old
        /// request file the manager never picked up. Any exception is logged and turned into false.
        /// </summary>
        public static bool VerificarAtivacaoGerenciador(GerenciadorTEFDiscado gerenciador, ref bool existeRequisicaoPendente)
        {
            existeRequisicaoPendente = false;
            // For COD_TICKETCAR no request is exchanged: the check is only whether its executable
            // exists, and existeRequisicaoPendente stays false.
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
                return File.Exists(gerenciador.Executavel);
            try
            {
                //Verificar se aina existe o arquivo de requisição anterior (que não foi apagado pelo gerenciador TEF)
                if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "intpos.001")))
                {
                    // Acontece eventualmente em testes de stress de muitas transações em sequencia
                    // Verificar se não foi o aplicativo TEF discado que não quis apagar o arquivo e excluir o mesmo em 5 segundos
                    Thread.Sleep(5000);
                    // The second check, after the 5-second pause, decides: a request still sitting
                    // in the request folder means the manager is not consuming files, so no new
                    // request is written on top of it.
                    if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "intpos.001")))
                    {
                        existeRequisicaoPendente = true;
                        return false;
                    }
                }

                // A fresh ID for this request; the status file must echo it, or
                // tratarArquivoResposta discards the file.
                long idTransacao = gerarIdTransacao();

                builder = new StringBuilder();
                builder.AppendLine("000-000 = ATV");
                builder.AppendLine("001-000 = " + idTransacao);
                builder.AppendLine("999-999 = 0");

                // Se existir um arquivo de resposta de ativação anterior, tem que excluir
                if (File.Exists(Path.Combine(gerenciador.PastaResposta, "ativo.001")))
                    excluirArquivo(Path.Combine(gerenciador.PastaResposta, "ativo.001"));

                // Passing false keeps intpos.001 in the response folder, so the response of a
                // pending authorized transaction survives this check and TratarPendencia can still
                // find it; only intpos.sts is cleared.
                criarArquivoRequisicao(gerenciador, builder.ToString(), false);

                // Status wait: polls for intpos.sts every 250 ms for up to 7000 ms; a status file
                // with a different ID is deleted and ignored, and polling goes on.
                dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

                if (File.Exists(Path.Combine(gerenciador.PastaResposta, "ativo.001")))
                    excluirArquivo(Path.Combine(gerenciador.PastaResposta, "ativo.001"));

                Thread.Sleep(300);

                // ArquivoValido is true only when tratarArquivoResposta accepted a status file
                // carrying this idTransacao within the wait.
                return dadosTransacaoTEFDiscado.ArquivoValido;

            }
            catch (Exception ex)
            {
                string exDetails = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.TEFDiscado, "ERRO na inicialização do gerenciador " + gerenciador.Nome + ": " + exDetails);
                return false;
            }
        }

        /// <summary>
        /// Opens the manager's administrative menu: sends ADM, waits for the status file, then
        /// waits for the final response. For COD_TICKETCAR the request uses the 500-series field
        /// numbers, the status step returns at once and the second wait runs the executable. No
        /// pending transaction is settled before this request.
        /// </summary>
        public static TransacaoTEFDiscado AbrirOpcoesAdministrativas(GerenciadorTEFDiscado gerenciador)
        {
            long idTransacao = gerarIdTransacao();

            builder = new StringBuilder();
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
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

            Util.GerarLog(TiposLog.TEFDiscado, "Abrindo opções administrativas do Gerenciador " + gerenciador.Nome);
            // For COD_TICKETCAR this returns a synthetic valid status without reading any file.
            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            // Without a valid status the manager never accepted the request, so the second wait is
            // skipped and the invalid object from the first wait is returned.
            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.TEFDiscado, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            // For other managers this wait ends only when an intpos.001 with the same ID arrives,
            // since its limit is raised to int.MaxValue milliseconds.
            TransacaoTEFDiscado transacaoFinalizadaEmVermelho = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);

            if (gerenciador.CodigoInterno != COD_TICKETCAR)
                Util.GerarLog(TiposLog.TEFDiscado, string.Format("Transação {0}autorizada", transacaoFinalizadaEmVermelho.Autorizada ? string.Empty : "NÃO "));

            return transacaoFinalizadaEmVermelho;
        }

        /// <summary>
        /// Runs a card sale and returns the manager's final response, or null when no request is
        /// sent. For COD_TICKETCAR the request describes only the first active item of venda, or a
        /// receita when no sale is started; for other managers only valorTransacao and
        /// identificacaoOperacao are sent.
        /// </summary>
        public static TransacaoTEFDiscado RealizarTransacaoCompraCartao(GerenciadorTEFDiscado gerenciador, double valorTransacao, int identificacaoOperacao, Venda venda, Receita receita)
        {
            // Confirms any authorized transaction left unfinished before the new request goes out;
            // for COD_TICKETCAR this only clears old files. It runs even when the method later
            // returns null without sending anything.
            TratarPendencia(gerenciador, true, true);

            long idTransacao = gerarIdTransacao();

            builder = new StringBuilder();
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
            {
                builder.AppendLine("500-000 = CRT");
                builder.AppendLine("501-000 = " + idTransacao);
                // Falls back to 1 when there is no sale, no ECF, or a non-positive ECF number.
                if (venda != null && venda.ECF != null && venda.ECF.NumeroECF > 0)
                    builder.AppendLine("502-000 = " + venda.ECF.NumeroECF);
                else
                    builder.AppendLine("502-000 = 1");
                builder.AppendLine("503-000 = 001");
                builder.AppendLine("504-000 = " + identificacaoOperacao);
                builder.AppendLine("505-000 = 001");
                double valorItensConvertido = 0;
                double quantidadeItensConvertido = 0;
                double precoUnitarioItemConvertido = 0;
                string descricaoItem = string.Empty;
                string codigoItem = string.Empty;
                bool pagamentoReceita = false;
                // A started sale takes precedence; receita is used only when venda is null or not
                // started.
                if (venda != null && venda.Iniciada)
                {
                    List<ItemVenda> itensImpressaoTicket = new List<ItemVenda>();
                    if(!Util.IsNullOrEmpty(venda.Itens))
                    {
                        foreach (ItemVenda item in venda.Itens)
                        {
                            if (item.Situacao == SituacoesItemVenda.Ativo)
                                itensImpressaoTicket.Add(item);
                        }
                    }
                    // No active items means nothing to describe, so no request is sent and null
                    // comes back.
                    if (Util.IsNullOrEmpty(itensImpressaoTicket))
                        return null;
                    // Only the first active item is sent, even when the sale has several.
                    ItemVenda itemVendaRenlaZa = itensImpressaoTicket.ElementAt(0);
                    TiposEntidadeItemVenda tipoItem = TiposEntidadeItemVenda.Combustivel;
                    object itemEntidade = null;
                    // Product is checked before fuel and service, so an item carrying more than
                    // one entity with a positive Id is sent as a product.
                    if (itemVendaRenlaZa.Produto != null && itemVendaRenlaZa.Produto.Id > 0)
                    {
                        tipoItem = TiposEntidadeItemVenda.Produto;
                        itemEntidade = itemVendaRenlaZa.Produto;
                        builder.AppendLine("506-000 = 0000");    //botão configurado no menu
                    }
                    else if (itemVendaRenlaZa.Combustivel != null && itemVendaRenlaZa.Combustivel.Id > 0)
                    {
                        tipoItem = TiposEntidadeItemVenda.Combustivel;
                        itemEntidade = itemVendaRenlaZa.Combustivel;
                        if (itemVendaRenlaZa.Combustivel.CodigoTicketTefDiscado > 0)
                            builder.AppendLine("506-000 = " + itemVendaRenlaZa.Combustivel.CodigoTicketTefDiscado);    //botão configurado no menu
                        else
                            return null; //se não tem botão configurado no menu de combustíveis, não enviar a transação
                    }
                    else if (itemVendaRenlaZa.Servico != null && itemVendaRenlaZa.Servico.Id > 0)
                    {
                        tipoItem = TiposEntidadeItemVenda.Servico;
                        itemEntidade = itemVendaRenlaZa.Servico;
                        builder.AppendLine("506-000 = 0000");    //botão configurado no menu
                    }
                    else
                    {
                        return null;
                    }

                    // Amounts go out as hundredths without decimals. Example: ValorTotal 150.00
                    // and Quantidade 30.5 give 15000 and 3050; the unit price is then 15000 / 3050
                    // * 1000, about 4918.03, handed to Util.TruncarValor with 0 places.
                    valorItensConvertido = Util.TruncarValor(itemVendaRenlaZa.ValorTotal * 100, 0);
                    quantidadeItensConvertido = Util.TruncarValor(itemVendaRenlaZa.Quantidade * 100, 0);
                    precoUnitarioItemConvertido = Util.TruncarValor(valorItensConvertido / quantidadeItensConvertido * 1000, 0);
                    descricaoItem = itemVendaRenlaZa.DescricaoItem;
                    // The code comes from CacheDados for the chosen entity type, the same lookup
                    // EnviarAtualizacaoPrecosTicketCar uses for its D1 records, so both files name
                    // an item alike.
                    codigoItem = CacheDados.ObterCodigoFiscalItem(tipoItem, itemEntidade);
                    // Products, fuels and services send 0 in 518-000; only a receita sends 1.
                    pagamentoReceita = false;
                }
                else if (receita != null && receita.Valor > 0)
                {
                    // A receita is sent as a quantity of 1.00 (100 hundredths), so its unit price
                    // is ten times its value in hundredths: 25.00 gives 2500, 100 and 25000.
                    valorItensConvertido = Util.TruncarValor(receita.Valor * 100, 0);
                    quantidadeItensConvertido = Util.TruncarValor(100, 0);
                    precoUnitarioItemConvertido = Util.TruncarValor(valorItensConvertido / quantidadeItensConvertido * 1000, 0);
                    // Observacao is the description when it has text; otherwise the receita type's
                    // description is used.
                    descricaoItem = Util.IsNullOrTrimEmpty(receita.Observacao) ? receita.TipoReceita.Descricao : receita.Observacao;
                    codigoItem = receita.TipoReceita.Id.ToString();
                    pagamentoReceita = true;
                }
                else
                    return null;
                // The "000" format only sets a minimum width: 3050 stays 3050 and 5 becomes 005.
                builder.AppendLine("507-000 = " + quantidadeItensConvertido.ToString("000"));
                builder.AppendLine("509-000 = " + codigoItem);
                builder.AppendLine("509-001 = " + Util.RemoverAcentos(descricaoItem));
                builder.AppendLine("510-000 = " + valorItensConvertido.ToString("000"));
                builder.AppendLine("518-000 = " + (pagamentoReceita ? "1" : "0"));    //0 = Produto / Combustivel / Serviço   1 = Receita distribuidora
                builder.AppendLine("519-000 = " + precoUnitarioItemConvertido.ToString("0000"));    //preço por litro = quantidade * valor unitário / 1000
                builder.AppendLine("520-000 = 1");                                                //quantidade sempre 1 para evitar problemas de arredondamento
                builder.AppendLine("521-000 = 0000");
                builder.AppendLine("522-000 = 00");

                //Finalizar o arquivo de requisição
                builder.AppendLine("999-999 = 0");
            }
            else //Gerenciadores DCO
            {
                builder.AppendLine("000-000 = CRT");
                builder.AppendLine("001-000 = " + idTransacao);
                // 002-000 is left out when identificacaoOperacao is zero or negative.
                if (identificacaoOperacao > 0)
                {
                    // Padded to at least six digits and, when longer, cut to its last six: 42
                    // gives 000042 and 1234567 gives 234567.
                    string id = identificacaoOperacao.ToString("000000");
                    if (id.Length > 6) //o campo espera apenas 6 dígitos
                        id = id.Substring(id.Length - 6);
                    builder.AppendLine("002-000 = " + id);  //comprovante de venda
                }
                // Amount in cents with no separator: 12.5 formats as 12.50, or 12,50 under a comma
                // culture, and both replacements leave 1250; the response parser divides by 100
                // again.
                builder.AppendLine("003-000 = " + valorTransacao.ToString("0.00").Replace(",", "").Replace(".", ""));           //valor TEF
                builder.AppendLine("004-000 = " + 0);           //parcelado?    0 = à vista   1 = parcelado
                // Short-circuit keeps the folder scan to COD_GERENCIADOR_MULTIPLAS_PENDENCIAS, the
                // only manager whose PastaTransacoesPendentesAnteriores TratarPendencia fills.
                if (gerenciador.CodigoInterno == COD_GERENCIADOR_MULTIPLAS_PENDENCIAS && verificarExistenciaTransacoesPendentesAnteriores(gerenciador))
                    builder.AppendLine("099-000 = 1"); //Informação de transações anteriores pendentes (PBM-1176)
                if (gerenciador.CodigoInterno != COD_GERENCIADOR_SEM_RESUMO_VENDAS)
                    builder.AppendLine("706-000 = 7");   //Imprime resumo de vendas sempre que solicitado o pagamento
                builder.AppendLine("999-999 = 0");  //Indica o fim do arquivo de resquisição
            }
            
            // Writing the request first deletes the previous response files (intpos.001 and
            // intpos.sts, or the inttcs files for COD_TICKETCAR), so an answer from an earlier
            // exchange cannot be taken for this one.
            criarArquivoRequisicao(gerenciador, builder.ToString());

            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.TEFDiscado, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            // The final response; for other managers, when authorized, tratarArquivoResposta has
            // already copied it to PastaBackupTransacaoPendente, where it stays recoverable until
            // FinalizarTransacao or TratarPendencia settles it.
            TransacaoTEFDiscado transacaoFinalizadaEmVermelho = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);

            if (transacaoFinalizadaEmVermelho == null)
            {
                Util.GerarLog(TiposLog.TEFDiscado, "Não recebeu resposta válida do Gerenciador TEF");
                return new TransacaoTEFDiscado() { ArquivoValido = false, Autorizada = false };
            }

			// When the authorized amount exceeds the requested one and the manager sent no 708-000
			// value, the difference becomes the cash withdrawal: 100.00 requested and 150.00
			// returned give ValorSaque 50.00.
			if (transacaoFinalizadaEmVermelho.Autorizada && transacaoFinalizadaEmVermelho.Valor > valorTransacao)
			{
				if (transacaoFinalizadaEmVermelho.ValorSaque == 0)
					transacaoFinalizadaEmVermelho.ValorSaque = Math.Round(transacaoFinalizadaEmVermelho.Valor - valorTransacao, 2);
			}

			Util.GerarLog(TiposLog.TEFDiscado, string.Format("Transação {0}autorizada.{1}", transacaoFinalizadaEmVermelho.Autorizada ? string.Empty : "NÃO ",
				transacaoFinalizadaEmVermelho.ValorSaque > 0 ? " Valor saque: " + transacaoFinalizadaEmVermelho.ValorSaque.ToString("c") : string.Empty));

			// An authorized result stays pending with the manager until a CNF or NCN is sent
			// through FinalizarTransacao or TratarPendencia.
			return transacaoFinalizadaEmVermelho;
        }

        /// <summary>
        /// Cheque query with the same two-stage wait as the card path, preceded by confirming any
        /// pending transaction.
        /// </summary>
        public static TransacaoTEFDiscado RealizarTransacaoConsultaCheque(GerenciadorTEFDiscado gerenciador, double valorTransacao, int numeroCupomFiscal)
        {
            TratarPendencia(gerenciador, true, true);

            long idTransacao = gerarIdTransacao();

            builder = new StringBuilder();
            builder.AppendLine("000-000 = CHQ");             //método cheque
            builder.AppendLine("001-000 = " + idTransacao);  //ID transação
            // Unlike the card path, the coupon number here is only padded to six digits, never
            // cut.
            if (numeroCupomFiscal > 0)
                builder.AppendLine("002-000 = " + numeroCupomFiscal.ToString("000000"));   //número do cupom
            builder.AppendLine("003-000 = " + valorTransacao.ToString("0.00").Replace(",", "").Replace(".", ""));   //valor
            builder.AppendLine("999-999 = 0");          //fim do arquivo de requisição

            criarArquivoRequisicao(gerenciador, builder.ToString());

            Util.GerarLog(TiposLog.TEFDiscado, string.Format("Iniciando transação cheque TEF Discado: Gerenciador {0}, Cupom {1}, Valor {2:c}", gerenciador.Nome, numeroCupomFiscal, valorTransacao));
            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);

            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.TEFDiscado, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            TransacaoTEFDiscado transacaoFinalizadaEmVermelho = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);
            Util.GerarLog(TiposLog.TEFDiscado, string.Format("Transação {0}autorizada", transacaoFinalizadaEmVermelho.Autorizada ? string.Empty : "NÃO "));

            return transacaoFinalizadaEmVermelho;
        }

        /// <summary>
        /// Cancels an earlier transaction by echoing the data kept in transacaoTEFDiscado:
        /// operation number, amount, network, NSU, date and time, each left out when absent. No
        /// pending transaction is settled first.
        /// </summary>
        public static TransacaoTEFDiscado RealizarTransacaoCancelamento(GerenciadorTEFDiscado gerenciador, TransacaoTEFDiscado transacaoTEFDiscado)
        {
            long idTransacao = gerarIdTransacao();

            builder = new StringBuilder();
            builder.AppendLine("000-000 = CNC");   //cancelamento
            builder.AppendLine("001-000 = " + idTransacao);  //ID transação
			if (transacaoTEFDiscado.IdentificacaoOperacao > 0)
			{
				string id = transacaoTEFDiscado.IdentificacaoOperacao.ToString("000000");
				if (id.Length > 6) //o campo espera apenas 6 dígitos
					id = id.Substring(id.Length - 6);
				builder.AppendLine("002-000 = " + id);   //ID comprovante de venda
			}
			builder.AppendLine("003-000 = " + transacaoTEFDiscado.Valor.ToString("0.00").Replace(",", "").Replace(".", ""));   //valor
            if (!Util.IsNullOrTrimEmpty(transacaoTEFDiscado.NomeRede))
                builder.AppendLine("010-000 = " + transacaoTEFDiscado.NomeRede);   //nome rede
            if (!Util.IsNullOrTrimEmpty(transacaoTEFDiscado.NSUTransacao))
                builder.AppendLine("012-000 = " + transacaoTEFDiscado.NSUTransacao);   //NSU original
            // DateTime.MinValue is what remains when the parser found no 022-000 or could not read
            // it, so it marks a missing date.
            if (transacaoTEFDiscado.Data != DateTime.MinValue)
                builder.AppendLine("022-000 = " + transacaoTEFDiscado.Data.ToString("ddMMyyyy"));   //data original
            // A Hora parsed from HHmmss carries the date 0001-01-01; only its time part is written
            // back here.
            if (transacaoTEFDiscado.Hora != DateTime.MinValue)
                builder.AppendLine("023-000 = " + transacaoTEFDiscado.Hora.ToString("HHmmss"));     //hora original
            builder.AppendLine("999-999 = 0");          //fim do arquivo de requisição

            criarArquivoRequisicao(gerenciador, builder.ToString());

            Util.GerarLog(TiposLog.TEFDiscado, string.Format("Iniciando transação cancelamento TEF Discado: Gerenciador {0}, Cupom {1}, Valor {2:c}", gerenciador.Nome, transacaoTEFDiscado.IdentificacaoOperacao, transacaoTEFDiscado.Valor));
            dadosTransacaoTEFDiscado = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);
            if (!dadosTransacaoTEFDiscado.ArquivoValido)
            {
                Util.GerarLog(TiposLog.TEFDiscado, "Não recebeu resposta válida do Gerenciador TEF");
                return dadosTransacaoTEFDiscado;
            }

            TransacaoTEFDiscado transacaoFinalizadaEmVermelho = aguardarRespostaGerenciador(gerenciador, idTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao);

            Util.GerarLog(TiposLog.TEFDiscado, string.Format("Transação {0}autorizada", transacaoFinalizadaEmVermelho.Autorizada ? string.Empty : "NÃO "));

            return transacaoFinalizadaEmVermelho;
        }

        /// <summary>
        /// Sends CNF when confirmar is true, NCN otherwise, reusing the transaction's own
        /// IDTransacao instead of a new one, and waits up to 7000 ms for the status with that ID.
        /// For COD_TICKETCAR nothing is sent and a valid object is returned at once.
        /// </summary>
        public static TransacaoTEFDiscado FinalizarTransacao(GerenciadorTEFDiscado gerenciador, TransacaoTEFDiscado dadosTransacaoTEF, bool confirmar)
        {
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
            {
                TransacaoTEFDiscado confirmacaoLocal = new TransacaoTEFDiscado();
                confirmacaoLocal.ArquivoValido = true;
                return confirmacaoLocal;
            }

            builder = new StringBuilder();
            if (confirmar)
                builder.AppendLine("000-000 = CNF");    //confirmação transação
            else
                builder.AppendLine("000-000 = NCN");    //desfazimento de transação

            builder.AppendLine("001-000 = " + dadosTransacaoTEF.IDTransacao);  //ID transacao
			if (dadosTransacaoTEF.IdentificacaoOperacao > 0)
			{
				string id = dadosTransacaoTEF.IdentificacaoOperacao.ToString("000000");
				if (id.Length > 6) //o campo espera apenas 6 dígitos
					id = id.Substring(id.Length - 6);
				builder.AppendLine("002-000 = " + id);  //cupom
			}
			if (!Util.IsNullOrTrimEmpty(dadosTransacaoTEF.NomeRede))
                builder.AppendLine("010-000 = " + dadosTransacaoTEF.NomeRede); //Nome da rede TEF
            if (!Util.IsNullOrTrimEmpty(dadosTransacaoTEF.NSUTransacao))
                builder.AppendLine("012-000 = " + dadosTransacaoTEF.NSUTransacao); //NSU em conta
            if (!Util.IsNullOrTrimEmpty(dadosTransacaoTEF.Finalizacao))
                builder.AppendLine("027-000 = " + dadosTransacaoTEF.Finalizacao); //Mensagem Finalizar em Conta

            if (gerenciador.CodigoInterno == COD_GERENCIADOR_MULTIPLAS_PENDENCIAS && verificarExistenciaTransacoesPendentesAnteriores(gerenciador))
                builder.AppendLine("099-000 = 1"); //Informação de transações anteriores pendentes (PBM-1176)

            builder.AppendLine("999-999 = 0");
            // Writing this request deletes any intpos.001 left in the response folder, including
            // the one being finalized; its backup copy, if any, is not touched here.
            criarArquivoRequisicao(gerenciador, builder.ToString());

            Util.GerarLog(TiposLog.TEFDiscado, string.Format("Enviando {0} de transação TEF para o Gerenciador {1}: Cupom {2}, Valor {3:c}", confirmar ? "confirmação" : "desfazimento", gerenciador.Nome, dadosTransacaoTEF.IdentificacaoOperacao, dadosTransacaoTEF.Valor));

            TransacaoTEFDiscado confirmacao = aguardarRespostaGerenciador(gerenciador, dadosTransacaoTEF.IDTransacao, TipoEsperaRespostaGerenciador.AguardandoRetornoStatus);
            // The status result is returned whether valid or not; nothing is retried here.
            if (confirmacao != null && confirmacao.ArquivoValido)
                Util.GerarLog(TiposLog.TEFDiscado, "Recebeu resposta do Gerenciador TEF, confirmando a finalização da transação");
            else
                Util.GerarLog(TiposLog.TEFDiscado, "Não recebeu resposta válida do Gerenciador TEF");
            return confirmacao;
        }

        /// <summary>
        /// Clears leftovers in the response folder before a request, with up to three attempts 200
        /// ms apart.
        /// </summary>
        private static void excluirArquivosAntigos(GerenciadorTEFDiscado gerenciador)
        {
            excluirArquivosAntigos(gerenciador, true);
        }
        /// <summary>
        /// With excluirRespostaUltimaTransacao false, the previous transaction's response files
        /// stay in place; intpos.sts is removed in every case, for every manager.
        /// </summary>
        private static void excluirArquivosAntigos(GerenciadorTEFDiscado gerenciador, bool excluirRespostaUltimaTransacao)
        {
            Exception ex = null;
            int qtdTentativas = 0;
            do
            {
                ex = null;
                qtdTentativas++;
                try
                {
                    if (excluirRespostaUltimaTransacao)
                    {
                        if (gerenciador.CodigoInterno == COD_TICKETCAR)
                        {
                            if (File.Exists(Path.Combine(gerenciador.PastaResposta, "inttcs.001")))
                                File.Delete(Path.Combine(gerenciador.PastaResposta, "inttcs.001"));
                            if (File.Exists(Path.Combine(gerenciador.PastaResposta, "inttcs.ret")))
                                File.Delete(Path.Combine(gerenciador.PastaResposta, "inttcs.ret"));
                            // This one lives in the request folder: a leftover price-list request
                            // is removed together with the responses.
                            if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "intprc.001")))
                                File.Delete(Path.Combine(gerenciador.PastaRequisicao, "intprc.001"));
                        }
                        else
                        {
                            if (File.Exists(Path.Combine(gerenciador.PastaResposta, "intpos.001")))
                                File.Delete(Path.Combine(gerenciador.PastaResposta, "intpos.001"));
                        }
                    }
                    if (File.Exists(Path.Combine(gerenciador.PastaResposta, "intpos.sts")))
                        File.Delete(Path.Combine(gerenciador.PastaResposta, "intpos.sts"));
                }
                catch (Exception ex2)
                {
                    ex = ex2;
                    Thread.Sleep(200);
                }

            } while (ex != null && qtdTentativas < 3);
            // After three failures the last exception propagates to the caller.
            if (ex != null) throw ex;
        }

        /// <summary>
        /// Default overload, which also clears the previous transaction's response.
        /// </summary>
        private static void criarArquivoRequisicao(GerenciadorTEFDiscado gerenciador, string conteudoArquivo)
        {
            criarArquivoRequisicao(gerenciador, conteudoArquivo, true);
        }
        /// <summary>
        /// Writes the full text to a temp file in the process's working directory, since the name
        /// has no folder, then moves it under its final name into PastaRequisicao, so the manager
        /// never reads a half-written request. Up to three attempts 500 ms apart, each starting
        /// with the cleanup of old responses; the last error is rethrown.
        /// </summary>
        private static void criarArquivoRequisicao(GerenciadorTEFDiscado gerenciador, string conteudoArquivo, bool excluirRespostaUltimaTransacao)
        {
            string arqTemp = "intpos.tmp";
            string arqRequisicao = "intpos.001";
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
            {
                arqTemp = "inttcs.tmp";
                arqRequisicao = "inttcs.001";
            }
            Exception ex = null;
            int numTentativas = 0;
            int maxTentativas = 3;
            int espera = 500;
            do
            {
                ex = null;
                numTentativas++;
                try
                {
                    if (numTentativas > 1)
                        Thread.Sleep(espera);
                    
                    excluirArquivosAntigos(gerenciador, excluirRespostaUltimaTransacao);

                    //Primeiramente há a necessidade de criar o arquivo de requisição com nome intpos.tmp, e depois renomear o arquivo para intpos.001
                    File.WriteAllText(arqTemp, conteudoArquivo);
                    if (!Directory.Exists(gerenciador.PastaRequisicao))
                        Directory.CreateDirectory(gerenciador.PastaRequisicao);
                    // File.Move fails when the destination exists, so for COD_TICKETCAR an old
                    // request is removed first; for other managers the request folder must not
                    // already hold intpos.001, which VerificarAtivacaoGerenciador checks for.
                    if (gerenciador.CodigoInterno == COD_TICKETCAR && File.Exists(Path.Combine(gerenciador.PastaRequisicao, arqRequisicao)))
                        excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, arqRequisicao));
                    File.Move(arqTemp, Path.Combine(gerenciador.PastaRequisicao, arqRequisicao));

                    Util.GerarLog(TiposLog.TEFDiscado, "Arquivo de requisição gerado: " + Path.Combine(gerenciador.PastaRequisicao, arqRequisicao) + ", conteúdo: \r\n" + conteudoArquivo);
                }
                catch(Exception ex2)
                {
                    ex = ex2;
                }

            } while (ex != null && numTentativas < maxTentativas);
            if (ex != null) throw ex;
        }

        /// <summary>
        /// Polls the response folder for the file matching idTransacao. Status waits look for
        /// intpos.sts for up to 7000 ms, and transaction waits look for intpos.001 with the limit
        /// raised to int.MaxValue. For COD_TICKETCAR, status waits return at once and transaction
        /// waits run the executable first. The result is also left in dadosTransacaoTEFDiscado.
        /// </summary>
        private static TransacaoTEFDiscado aguardarRespostaGerenciador(GerenciadorTEFDiscado gerenciador, long idTransacao, TipoEsperaRespostaGerenciador tipoEspera)
        {
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
            {
                if (tipoEspera == TipoEsperaRespostaGerenciador.AguardandoRetornoStatus)
                {
                    TransacaoTEFDiscado confirmacaoLocal = new TransacaoTEFDiscado();
                    confirmacaoLocal.ArquivoValido = true;
                    return confirmacaoLocal;
                }
            }

            bool transacaoAutorizada = false;

            int tempoMaximo = 7000;
            int espera = 250;
            int tempoEsperadoTotal = 0;
            // maxTentativas is compared with the elapsed milliseconds, not with a count of
            // attempts: 7000 means 28 polls of 250 ms.
            int maxTentativas = tempoMaximo;
            string arquivoEsperado = "intpos.sts";
            // Reset so the loop below starts with ArquivoValido false.
            dadosTransacaoTEFDiscado = new TransacaoTEFDiscado();
            //Se o módulo financeiroe estiver esperando o retorno da transação propriamente dita, mudar para aguardar pelo arquivo intpos.001
            if (tipoEspera == TipoEsperaRespostaGerenciador.AguardandoRetornoTransacao)
            {
                if (gerenciador.CodigoInterno == COD_TICKETCAR)
                {
                    arquivoEsperado = "inttcs.ret";
                    //Acionar Ticket Car e aguardar finalizar -> Excluir Backup e excluir arquivo de resposta
                    if (!File.Exists(gerenciador.Executavel)) return null;
                    // Blocks the calling thread until the external program exits; its response
                    // files are read only afterwards.
                    using (Process proc = Process.Start(gerenciador.Executavel))
                        proc.WaitForExit();
                    if (!File.Exists(Path.Combine(gerenciador.PastaResposta, arquivoEsperado)))
                    {
                        Util.GerarLog(TiposLog.TEFDiscado, "Arquivo de resposta NÃO recebido: " + Path.Combine(gerenciador.PastaResposta, arquivoEsperado));
                        TransacaoTEFDiscado trans = new TransacaoTEFDiscado() { ArquivoValido = false, Autorizada = false };
                        return trans;
                    }
                    string conteudo;
                    // inttcs.ret carries the authorization result; it is parsed, logged and
                    // deleted before inttcs.001 is looked at.
                    TransacaoTEFDiscado transacaoVinda = extrairDadosRetornoGerenciador(gerenciador, Path.Combine(gerenciador.PastaResposta, arquivoEsperado), out conteudo);
                    Util.GerarLog(TiposLog.TEFDiscado, "Arquivo de resposta recebido: " + Path.Combine(gerenciador.PastaResposta, arquivoEsperado) + ", conteúdo: \r\n" + conteudo);
                    excluirArquivo(Path.Combine(gerenciador.PastaResposta, arquivoEsperado));
                    arquivoEsperado = "inttcs.001";

                    // With a limit of 1 ms the loop runs once: one 250 ms pause and a single check
                    // for inttcs.001.
                    maxTentativas = 1; //não tem necessidade de re-tentar
                    // A refusal ends here: any inttcs.001 is logged and deleted, and the
                    // inttcs.ret data, with Autorizada false, is returned without entering the
                    // loop.
                    if (!transacaoVinda.Autorizada)
                    {
                        if (File.Exists(Path.Combine(gerenciador.PastaResposta, arquivoEsperado)))
                        {
                            string conteudoArquivoExcluido;
                            extrairDadosRetornoGerenciador(gerenciador, Path.Combine(gerenciador.PastaResposta, arquivoEsperado), out conteudoArquivoExcluido);
                            Util.GerarLog(TiposLog.TEFDiscado, "Excluindo arquivo recebido " + Path.Combine(gerenciador.PastaResposta, arquivoEsperado) + ", com o conteúdo abaixo, pois a transação não foi autorizada.\r\n" + conteudoArquivoExcluido);
                            excluirArquivo(Path.Combine(gerenciador.PastaResposta, arquivoEsperado));
                        }
                        else Util.GerarLog(TiposLog.TEFDiscado, "NÃO recebeu arquivo " + Path.Combine(gerenciador.PastaResposta, arquivoEsperado));
                        return transacaoVinda;
                    }
                    else
                    {
                        // Kept aside because the object built from inttcs.001 replaces the one
                        // from inttcs.ret; the authorization is copied back onto it after the
                        // loop.
                        transacaoAutorizada = transacaoVinda.Autorizada;
                        arquivoEsperado = "inttcs.001";
                        maxTentativas = 1; //não tem necessidade de re-tentar
                    }
                }
                else
                {
                    arquivoEsperado = "intpos.001";
                    maxTentativas = int.MaxValue;
                }
            }


            // Ends as soon as tratarArquivoResposta accepts a file with the expected ID; a file
            // with another ID is deleted there and polling continues.
            while (!dadosTransacaoTEFDiscado.ArquivoValido && tempoEsperadoTotal < maxTentativas)
            {
                Thread.Sleep(espera);
                tempoEsperadoTotal += espera;

                if (File.Exists(Path.Combine(gerenciador.PastaResposta, arquivoEsperado)))
                    dadosTransacaoTEFDiscado = tratarArquivoResposta(gerenciador, Path.Combine(gerenciador.PastaResposta, arquivoEsperado), idTransacao);
            }

            // For COD_TICKETCAR authorization comes only from inttcs.ret; a missing or mismatched
            // inttcs.001 turns the result into not authorized.
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
            {
                if (dadosTransacaoTEFDiscado.ArquivoValido)
                    dadosTransacaoTEFDiscado.Autorizada = transacaoAutorizada;
                else
                    dadosTransacaoTEFDiscado.Autorizada = false;
            }

            dadosTransacaoTEFDiscado.Gerenciador = gerenciador;
            return dadosTransacaoTEFDiscado;
        }

        /// <summary>
        /// Parses a found response and accepts it only when its ID equals idTransacao; otherwise
        /// the file is deleted and the result is marked invalid, so the caller keeps polling.
        /// </summary>
        private static TransacaoTEFDiscado tratarArquivoResposta(GerenciadorTEFDiscado gerenciador, string arquivo, long idTransacao)
        {
            string conteudoArquivo;
            dadosTransacaoTEFDiscado = extrairDadosRetornoGerenciador(gerenciador, arquivo, out conteudoArquivo);
            Util.GerarLog(TiposLog.TEFDiscado, "Arquivo de resposta recebido: " + arquivo + ", conteúdo: \r\n" + conteudoArquivo);

            // Example: waiting for 714032542 and finding a file with 713595901 left from an
            // earlier exchange deletes that file and returns invalid.
            if (dadosTransacaoTEFDiscado.IDTransacao != idTransacao)
            {
                excluirArquivo(arquivo);
                dadosTransacaoTEFDiscado.ArquivoValido = false;
                Util.GerarLog(TiposLog.TEFDiscado, "Excluído arquivo de resposta: " + arquivo + ", pois houve inconsistência no ID da transação. O ID esperado era: " + idTransacao.ToString() + " e o ID recebido foi " + dadosTransacaoTEFDiscado.IDTransacao.ToString());
                return dadosTransacaoTEFDiscado;
            }

            dadosTransacaoTEFDiscado.ArquivoValido = true;

            // Status files also pass through here; one without 009-000 = 0 counts as not
            // authorized and is simply deleted.
            if(!(gerenciador.CodigoInterno == COD_TICKETCAR))
            {
                if (dadosTransacaoTEFDiscado.Autorizada)
                    fazerBackupArquivoResposta(gerenciador, arquivo, dadosTransacaoTEFDiscado.IDTransacao);    //Salva o arquivo da transação para não perder, caso o programa seja encerrado ou trave antes de confirmar ou desfazer a transação
                else
                    excluirArquivo(arquivo);    //Se a transação não foi autorizada, não precisa guardá-la, pois não haverá confirmação ou desfazimento da mesma
            }

            return dadosTransacaoTEFDiscado;
        }

        /// <summary>
        /// Copies an authorized response to PastaBackupTransacaoPendente under
        /// obterNomeArquivoBackup's name, so ObterTransacaoPendente can rebuild it after the
        /// response folder is cleared or the program stops. Does nothing for COD_TICKETCAR.
        /// </summary>
        private static void fazerBackupArquivoResposta(GerenciadorTEFDiscado gerenciador, string arquivo, long idTransacao)
        {
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
            { }
            else
            {
                Exception ex = null;
                int qtdTentativas = 0;
                do
                {
                    ex = null;
                    qtdTentativas++;
                    try
                    {
                        string arquivoDestino = Path.Combine(gerenciador.PastaBackupTransacaoPendente, obterNomeArquivoBackup(gerenciador, idTransacao));
                        // The first copy for an ID wins; a second call for the same transaction
                        // leaves the existing backup untouched instead of failing.
                        if (!File.Exists(arquivoDestino))
                        {
                            if (!Directory.Exists(gerenciador.PastaBackupTransacaoPendente))
                                Directory.CreateDirectory(gerenciador.PastaBackupTransacaoPendente);

                            File.Copy(arquivo, arquivoDestino, false);
                        }
                    }
                    catch (Exception ex2)
                    {
                        ex = ex2;
                        Thread.Sleep(200);
                    }

                } while (ex != null && qtdTentativas < 3);
                if (ex != null) throw ex;
            }
        }

        /// <summary>
        /// Example: idTransacao 714032542 gives intpos-714032542.tef. The .tef extension is what
        /// every folder scan in this class searches for.
        /// </summary>
        private static string obterNomeArquivoBackup(GerenciadorTEFDiscado gerenciador, long idTransacao)
        {
            if (gerenciador != null && gerenciador.CodigoInterno == COD_TICKETCAR)
                return string.Format("inttcs-{0}.tef", idTransacao);
            else
                return string.Format("intpos-{0}.tef", idTransacao);
        }

        /// <summary>
        /// File.Delete with up to three attempts 200 ms apart, for files the manager may still hold
        /// open; the last error is rethrown.
        /// </summary>
        private static void excluirArquivo(string arquivo)
        {
            Exception ex = null;
            int qtdTentativas = 0;
            do
            {
                ex = null;
                qtdTentativas++;
                try
                {
                    File.Delete(arquivo);
                }
                catch (Exception ex2)
                {
                    ex = ex2;
                    Thread.Sleep(200);
                }

            } while (ex != null && qtdTentativas < 3);
            if (ex != null) throw ex;
        }

        /// <summary>
        /// Creates the target folder and then moves; File.Move fails when the source is missing or
        /// the target exists, and after three attempts that error reaches the caller.
        /// </summary>
        private static void moverArquivo(string arquivoOrigem, string arquivoDestino)
        {
            string diretorio = Path.GetDirectoryName(arquivoDestino);
            Exception ex = null;
            int qtdTentativas = 0;
            do
            {
                ex = null;
                qtdTentativas++;
                try
                {
                    if (!Directory.Exists(diretorio))
                        Directory.CreateDirectory(diretorio);
                    File.Move(arquivoOrigem, arquivoDestino);
                }
                catch (Exception ex2)
                {
                    ex = ex2;
                    Thread.Sleep(200);
                }

            } while (ex != null && qtdTentativas < 3);
            if (ex != null) throw ex;
        }

        /// <summary>
        /// Overload for callers that do not log the raw text.
        /// </summary>
        private static TransacaoTEFDiscado extrairDadosRetornoGerenciador(GerenciadorTEFDiscado gerenciador, string arquivo)
        {
            string conteudoArquivo;
            return extrairDadosRetornoGerenciador(gerenciador, arquivo, out conteudoArquivo);
        }
        /// <summary>
        /// Turns a file of "NNN-NNN = value" lines into a TransacaoTEFDiscado. Authorization starts
        /// false, and only a 009-000 or 517-000 value of 0 sets it true. A later line overrides an
        /// earlier one for the same field, and lines the switch does not know are ignored.
        /// </summary>
        private static TransacaoTEFDiscado extrairDadosRetornoGerenciador(GerenciadorTEFDiscado gerenciador, string arquivo, out string conteudoArquivo)
        {
            conteudoArquivo = string.Empty;
            string[] linhas = null;
            Exception ex = null;
            int qtdTentativas = 0;
            do
            {
                ex = null;
                qtdTentativas++;
                try
                {
                    // Up to five reads 500 ms apart, since the manager may still be writing the
                    // file; the last error is rethrown. The joined text is used only for logging.
                    linhas = File.ReadAllLines(arquivo, Encoding.UTF7);
                    conteudoArquivo = string.Join("\r\n", linhas);
                }
                catch (Exception ex2)
                {
                    ex = ex2;
                    Thread.Sleep(500);
                }

            } while (ex != null && qtdTentativas < 5);
            if (ex != null) throw ex;

            TransacaoTEFDiscado transacao = new TransacaoTEFDiscado();
            transacao.ArquivoOrigem = arquivo;
            transacao.Autorizada = false;
            transacao.Gerenciador = gerenciador;

            foreach (string linhaArquivo in linhas)
            {
                // Lines without '=', blank ones included, are skipped.
                int pos = linhaArquivo.IndexOf("=");
                if (pos < 0)
                    continue;

                // The key is taken up to the character before '=', which drops the space in
                // "NNN-NNN = value"; both parts are then trimmed.
                string campo = linhaArquivo.Substring(0, pos - 1).Trim();
                string valor = linhaArquivo.Substring(pos + 1).Trim();

                // Receipt lines are kept in file order, each with its surrounding double quotes
                // trimmed.
                if(campo.StartsWith("029-"))    //linhas do comprovante para impressão na 1ª via
                {
                    if (transacao.LinhasComprovanteViaUnica == null)
                        transacao.LinhasComprovanteViaUnica = new List<string>();
                    transacao.LinhasComprovanteViaUnica.Add(valor.Trim('"'));
                    continue;
                }

                // 515- lines feed the same single-copy list as 029-, but only for COD_TICKETCAR;
                // from other managers they are only logged.
                if (campo.StartsWith("515-"))
                {
                    if (gerenciador == null || gerenciador.CodigoInterno != COD_TICKETCAR)
                    {
                        Util.GerarLog(TiposLog.TEFDiscado, "ATENÇÃO: Recebido campo " + campo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                    }
                    else
                    {
                        if (transacao.LinhasComprovanteViaUnica == null)
                            transacao.LinhasComprovanteViaUnica = new List<string>();
                        transacao.LinhasComprovanteViaUnica.Add(valor.Trim('"'));
                    }
                    continue;
                }

                if (campo.StartsWith("713-"))    //linhas do comprovante para impressão na via do cliente
                {
                    if (transacao.LinhasComprovanteViaCliente == null)
                        transacao.LinhasComprovanteViaCliente = new List<string>();
                    transacao.LinhasComprovanteViaCliente.Add(valor.Trim('"'));
                    continue;
                }

                if (campo.StartsWith("715-"))    //linhas do comprovante para impressão na via do estabelecimento
                {
                    if (transacao.LinhasComprovanteViaEstabelecimento == null)
                        transacao.LinhasComprovanteViaEstabelecimento = new List<string>();
                    transacao.LinhasComprovanteViaEstabelecimento.Add(valor.Trim('"'));
                    continue;
                }

                if (campo.StartsWith("711-"))    //linhas do comprovante para impressão na via única reduzida
                {
                    if (transacao.LinhasComprovanteCupomReduzido == null)
                        transacao.LinhasComprovanteCupomReduzido = new List<string>();
                    transacao.LinhasComprovanteCupomReduzido.Add(valor.Trim('"'));
                    continue;
                }

                // Fields of the 500 series are used only for COD_TICKETCAR; from any other
                // manager, or with no manager, they are logged and ignored.
                switch (campo)
                {
                    case "000-000":
                    case "500-000":
                        switch (valor.ToUpper())
                        {
                            case "ATV": //confirmação da ativação do gerenciador
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.VerificacaoAtivo;
                                break;
                            case "ADM": //confirmação da chamada ao menu administrativo
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.Administrativa;
                                break;
                            case "CHQ": //retorno da consulta de cheque
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.Cheque;
                                break;
                            case "CRT": //retorno de pagamento com cartão
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.CompraCartao;
                                break;
                            case "CNC": //retorno de cancelamento
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.Cancelamento;
                                break;
                            case "CNF": //método confirmação de uma transação
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.Confirmacao;
                                break;
                            case "NCN": //método desfazimento de uma transação
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.NaoConfirmacao;
                                break;
                            default:
                                transacao.TipoTransacao = TiposTransacaoTEFDiscado.Outro;
                                break;
                        }
                        // A later 040-000 line overwrites this card name.
                        if (campo == "500-000") //Ticket Car
                            transacao.NomeCartao = "TICKETCAR";
                        break;
                    case "001-000":
                        long idTransacao = -1;
                        if (long.TryParse(valor, out idTransacao)) //501-000 no caso da Ticket Car
                            transacao.IDTransacao = idTransacao;
                        break;
                    case "501-000":
                        if (gerenciador == null || gerenciador.CodigoInterno != COD_TICKETCAR)
                        {
                            Util.GerarLog(TiposLog.TEFDiscado, "ATENÇÃO: Recebido campo 501-000 em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                        }
                        else
                        {
                            idTransacao = -1;
                            if (long.TryParse(valor, out idTransacao))
                                transacao.IDTransacao = idTransacao;
                        }
                        break;
                    case "002-000":
                        int identificacaoOperacao = -1;
                        if (int.TryParse(valor, out identificacaoOperacao))
                            transacao.IdentificacaoOperacao = identificacaoOperacao;
                        break;
                    case "003-000":
                        int valorTransacao = -1;
                        // Amounts arrive as whole cents: 1250 becomes 12.50; a value that does not
                        // parse as int leaves the field unset.
                        if (int.TryParse(valor, out valorTransacao))
                            transacao.Valor = (double)valorTransacao / 100;
                        break;
                    case "004-000":
                        // Real is the default, replaced only by a number that is a defined
                        // TiposMoedaTEFDiscado value.
                        transacao.Moeda = TiposMoedaTEFDiscado.Real;
                        int tipoMoeda = -1;
                        if (int.TryParse(valor, out tipoMoeda))
                        {
                            if (Enum.IsDefined(typeof(TiposMoedaTEFDiscado), tipoMoeda))
                                transacao.Moeda = (TiposMoedaTEFDiscado)tipoMoeda;
                        }
                        break;
                    case "504-000":
                        if (gerenciador == null || gerenciador.CodigoInterno != COD_TICKETCAR)
                        {
                            Util.GerarLog(TiposLog.TEFDiscado, "ATENÇÃO: Recebido campo " + campo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                        }
                        else
                        {
                            identificacaoOperacao = -1;
                            if (int.TryParse(valor, out identificacaoOperacao))
                                transacao.IdentificacaoOperacao = identificacaoOperacao;
                        }
                        break;
                    case "007-000":
                        transacao.CPF_CNPJ_Cheque = valor;
                        break;
                    case "008-000":
                        DateTime dataCheque = DateTime.MinValue;
                        if (DateTime.TryParseExact(valor, "ddMMyyyy", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault,  out dataCheque))
                            transacao.DataCheque = dataCheque;
                        break;
                    case "009-000":
                        int autorizada = -1;
                        // 0 means authorized, any other number means refused, and text that does
                        // not parse leaves the previous value.
                        if (int.TryParse(valor, out autorizada))
                            transacao.Autorizada = autorizada == 0;
                        break;
                    case "517-000":
                        if (gerenciador == null || gerenciador.CodigoInterno != COD_TICKETCAR)
                        {
                            Util.GerarLog(TiposLog.TEFDiscado, "ATENÇÃO: Recebido campo 517-000 em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                        }
                        else
                        {
                            autorizada = -1;
                            if (int.TryParse(valor, out autorizada))
                                transacao.Autorizada = autorizada == 0;
                        }
                        break;
                    case "010-000":
                        transacao.NomeRede = valor;
                        break;
                    case "510-000":
                        if (gerenciador == null || gerenciador.CodigoInterno != COD_TICKETCAR)
                        {
                            Util.GerarLog(TiposLog.TEFDiscado, "ATENÇÃO: Recebido campo " + campo + " em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
                        }
                        else
                        {
                            valorTransacao = -1;
                            if (int.TryParse(valor, out valorTransacao))
                                transacao.Valor = Math.Round((double)valorTransacao / 100, 2);
                        }
                        break;
                    case "011-000":
                        int tipoPagamento = -1;
                        // A failed parse sets tipoPagamento to 0, so missing or unknown codes fall
                        // to the final else and are treated as debit, with CondicaoPagamentoTEF
                        // left unset.
                        int.TryParse(valor, out tipoPagamento);
                        if (tipoPagamento == 10)
                        {
                            transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                            transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                        }
                        else if (tipoPagamento == 11)
                        {
                            transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                            transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoEstabelecimento;
                        }
                        else if (tipoPagamento == 12)
                        {
                            transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                            transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoAdministradora;
                        }
                        else if (tipoPagamento == 20 || tipoPagamento == 23)
                        {
                            transacao.TipoPagamentoTEF = TiposPagamentoTEF.ChequeCPF;
                            transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                        }
                        else if (tipoPagamento == 21 || tipoPagamento == 24 || tipoPagamento == 25)
                        {
                            transacao.TipoPagamentoTEF = TiposPagamentoTEF.ChequeCPF;
                            transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.PreDatado;
                        }
                        else if (tipoPagamento == 22)
                        {
                            transacao.TipoPagamentoTEF = TiposPagamentoTEF.ChequeCPF;
                            transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoAdministradora;
                        }
                        else transacao.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                        break;
                    case "012-000":
                        transacao.NSUTransacao = valor;
                        break;
                    case "013-000":
                        transacao.CodigoAutorizacao = valor;
                        break;
                    case "018-000":
                        int qtdParcelas = -1;
                        if (int.TryParse(valor, out qtdParcelas))
                            transacao.NumeroParcelas = qtdParcelas;
                        break;
                    case "022-000":
                        DateTime dataTransacao = DateTime.MinValue;
                        // NoCurrentDateDefault gives a time-only value the date 0001-01-01 instead
                        // of today.
                        if (DateTime.TryParseExact(valor, "ddMMyyyy", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dataTransacao))
                            transacao.Data = dataTransacao;
                        break;
                    case "023-000":
                        DateTime horaTransacao = DateTime.MinValue;
                        if (DateTime.TryParseExact(valor, "HHmmss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out horaTransacao))
                            transacao.Hora = horaTransacao;
                        break;
                    case "025-000":
                        transacao.NSUTransacaoCancelada = valor;
                        break;
                    case "027-000":
                        transacao.Finalizacao = valor;
                        break;
                    case "030-000":
                        transacao.MensagemOperador = valor;
                        break;
                    case "517-001":
						if (gerenciador == null || gerenciador.CodigoInterno != COD_TICKETCAR)
						{
							Util.GerarLog(TiposLog.TEFDiscado, "ATENÇÃO: Recebido campo 517-001 em transação do gerenciador " + (gerenciador == null ? "NULL" : gerenciador.CodigoInterno.ToString()));
						}
						else
						{
							transacao.MensagemOperador = valor;
							// Values longer than two characters lose their first and last
							// character: "ABC" in quotes becomes ABC, while a two-character value
							// is kept as is.
							if (transacao.MensagemOperador != null && transacao.MensagemOperador.Length > 2)
							transacao.MensagemOperador = transacao.MensagemOperador.Substring(1, transacao.MensagemOperador.Length - 2);   // remove as aspas nas extremidades
						}
						break;
                    case "031-000":
                        transacao.MensagemCliente = valor;
                        break;
                    case "032-000":
                        transacao.AutenticacaoCheque = valor;
                        break;
                    case "033-000":   //Número banco
                        transacao.Banco = valor;
                        break;
                    case "034-000":  //Número agência
                        transacao.Agencia = valor;
                        break;
                    case "035-000":  //Verificador agência
                        // Verifier digits are appended only when the base number came earlier in
                        // the file; one that arrives first is dropped.
                        if (transacao.Agencia != null) transacao.Agencia = transacao.Agencia + valor;
                        break;
                    case "036-000":  //Número conta
                        transacao.ContaCorrente = valor;
                        break;
                    case "037-000":  //Verificador conta
                        if (transacao.ContaCorrente != null) transacao.ContaCorrente = transacao.ContaCorrente + valor;
                        break;
                    case "038-000":  //Número cheque
                        transacao.NumeroCheque = valor;
                        break;
                    case "039-000":  //Verificador cheque
                        if (transacao.NumeroCheque != null) transacao.NumeroCheque = transacao.NumeroCheque + valor;
                        break;
                    case "040-000":
                        transacao.NomeCartao = valor;
                        break;
                    case "708-000":
                        int valorSaque = -1;
                        // Withdrawal and discount amounts are also cents divided by 100.
                        if (int.TryParse(valor, out valorSaque))
                            transacao.ValorSaque = (double)valorSaque / 100;
                        break;
                    case "709-000":
                        int valorDesconto = -1;
                        if (int.TryParse(valor, out valorDesconto))
                            transacao.ValorDesconto = (double)valorDesconto / 100;
                        break;
                }
            }

            return transacao;
        }

        /// <summary>
        /// Used by TratarPendencia to decide whether a confirmation is deferred.
        /// </summary>
        private static bool verificarSeGerenciadorPermiteMultiplasPendenciasSimultaneas(GerenciadorTEFDiscado gerenciador)
        {
            return gerenciador.CodigoInterno == COD_GERENCIADOR_MULTIPLAS_PENDENCIAS;
        }

        /// <summary>
        /// Undoes every transaction in PastaTransacoesPendentesAnteriores and deletes its file.
        /// Each NCN waits for its own status, and the file is deleted whether or not that status
        /// arrived.
        /// </summary>
        public static void DesfazerTransacoesPendentesAnteriores(GerenciadorTEFDiscado gerenciador)
        {
            List<TransacaoTEFDiscado> transacoesPendentes = ObterTransacoesPendentesAnteriores(gerenciador);
            foreach (TransacaoTEFDiscado transacao in transacoesPendentes)
            {
                FinalizarTransacao(gerenciador, transacao, false);
                excluirArquivo(transacao.ArquivoOrigem);
            }
        }

        /// <summary>
        /// Overloads that pass a discarded output and
        /// manterArquivosTransacoesPreviamenteConfirmadas false.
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
        /// Settles what a previous exchange left behind. confirmar picks CNF or NCN for the pending
        /// authorized transaction, and tratandoPendenciaParaIniciarNovaTransacao marks a call made
        /// just before a new request, in which COD_GERENCIADOR_MULTIPLAS_PENDENCIAS defers the
        /// confirmation. Afterwards leftover backups and response files are removed. Outside a
        /// new-request start, deferred transactions are confirmed and PastaTransacoesConfirmadas
        /// may be emptied. For COD_TICKETCAR only old files are cleared.
        /// </summary>
        public static void TratarPendencia(GerenciadorTEFDiscado gerenciador, bool confirmar, bool tratandoPendenciaParaIniciarNovaTransacao, out TransacaoTEFDiscado transacaoNaoConfirmada, bool manterArquivosTransacoesPreviamenteConfirmadas)
        {
            if (gerenciador.CodigoInterno == COD_TICKETCAR)
            {
                excluirArquivosAntigos(gerenciador);
                transacaoNaoConfirmada = null;
                return;
            }

            bool multiplasTransacoesSimultaneas = verificarSeGerenciadorPermiteMultiplasPendenciasSimultaneas(gerenciador);

            transacaoNaoConfirmada = null;

            //Confirmar ou desfazer a transação pendente, seja da pasta de resposta ou do backup
            bool arquivoRecuperadoDoBackup;
            // Looks in the response folder first and falls back to a backup file;
            // arquivoRecuperadoDoBackup tells which one was used.
            TransacaoTEFDiscado transacaoPendente = ObterTransacaoPendente(gerenciador, out arquivoRecuperadoDoBackup);
			// A pending response that is not authorized needs no CNF or NCN, so only the cleanup
			// further down applies to it.
			if (transacaoPendente != null && transacaoPendente.Autorizada)
			{
				// Name the transaction's backup has, or will have, in
				// PastaBackupTransacaoPendente, used by the move below.
				string nomeArquivoBackup = obterNomeArquivoBackup(gerenciador, transacaoPendente.IDTransacao);
				if (!arquivoRecuperadoDoBackup)
				{
					if (tratandoPendenciaParaIniciarNovaTransacao && confirmar)
					{
						// Fez backup do arquivo da transação pendente para o caso de travar antes de confirmar
						// e, neste cenário, confirmar a pendência em janela em que não travaria
						// Porém, esta confirmação também pode não acontecer, e o backup é apagado depois
						if (transacaoPendente.TipoTransacao == TiposTransacaoTEFDiscado.CompraCartao)
							fazerBackupArquivoResposta(gerenciador, transacaoPendente.ArquivoOrigem, transacaoPendente.IDTransacao);
					}
				}
                
                if (confirmar)
				{
					string pasta;
                    if (tratandoPendenciaParaIniciarNovaTransacao & multiplasTransacoesSimultaneas)
                    {
						// Se o gerenciador permite múltiplas transações pendentes simultâneas, a transação anterior será confirmada
						// apenas no momento do final da transação corrente (compra / adm)
						pasta = gerenciador.PastaTransacoesPendentesAnteriores;
                    }
                    else
                    {
                        // Confirmed now and later filed under PastaTransacoesConfirmadas; writing
                        // the CNF also deletes the response intpos.001.
                        FinalizarTransacao(gerenciador, transacaoPendente, true);
						pasta = gerenciador.PastaTransacoesConfirmadas;
                    }

                    if (tratandoPendenciaParaIniciarNovaTransacao || multiplasTransacoesSimultaneas)
                    {
                        //move o backup para outra pasta, para que o programa TEF Discado não tente confirmar a mesma transação  
                        //O arquivo de backup é criado apenas em transações pendentes ANTERIORES, atendendo a requisito PBM-1204
                        //Arquivo de backup da transação corrente continua na pasta pasta de backup
                        //e será apagado apenas no percursor qdo. detectada uma nova pendência  
                        if (transacaoPendente.TipoTransacao == TiposTransacaoTEFDiscado.CompraCartao)
                        {
                            // moverArquivo throws when the backup is missing; in a new-request
                            // start the step above guarantees one for responses taken from the
                            // response folder.
                            moverArquivo(Path.Combine(gerenciador.PastaBackupTransacaoPendente, nomeArquivoBackup), Path.Combine(pasta, nomeArquivoBackup));
                        }
                    }
                }
                else
                {
                    // Undo: NCN is sent and the transaction is handed back through
                    // transacaoNaoConfirmada for the caller to act on.
                    FinalizarTransacao(gerenciador, transacaoPendente, false);
                    transacaoNaoConfirmada = transacaoPendente;
                }

                //apagar os backups restantes
                if (Directory.Exists(gerenciador.PastaBackupTransacaoPendente))
				{
					// Every backup still in the folder is deleted, other transactions' included;
					// card backups moved above are no longer there.
					string[] arquivosBackup = Directory.GetFiles(gerenciador.PastaBackupTransacaoPendente, "*.tef");
					foreach (string arquivoBackup in arquivosBackup)
                        excluirArquivo(arquivoBackup);

                }
            }

            // Outside a new-request start, transactions deferred for
            // COD_GERENCIADOR_MULTIPLAS_PENDENCIAS are confirmed one by one and moved to
            // PastaTransacoesConfirmadas. While files remain in
            // PastaTransacoesPendentesAnteriores, each of these CNF requests carries 099-000 = 1.
            if (multiplasTransacoesSimultaneas && !tratandoPendenciaParaIniciarNovaTransacao && confirmar)
            {
                //Verifica transações pendentes anteriores gerenciadas pelo programa (que só são efetivadas ao início da próxima transação)
                List<TransacaoTEFDiscado> transacoesPendentesAnteriores = ObterTransacoesPendentesAnteriores(gerenciador);
                foreach (TransacaoTEFDiscado transacao in transacoesPendentesAnteriores)
                {
                    FinalizarTransacao(gerenciador, transacao, true);
                    moverArquivo(transacao.ArquivoOrigem, Path.Combine(gerenciador.PastaTransacoesConfirmadas, Path.GetFileName(transacao.ArquivoOrigem)));
                }
            }

            //Excluir arquivos da pasta "Resposta"
            excluirArquivosAntigos(gerenciador);

            // Only when confirming outside a new-request start and not asked to keep them; this
            // also removes files moved into PastaTransacoesConfirmadas earlier in this same call.
            if (!tratandoPendenciaParaIniciarNovaTransacao && !manterArquivosTransacoesPreviamenteConfirmadas)
            {
                if (confirmar)
                {
                    //excluir transações confirmadas da pasta "Transações Confirmadas"
                    if (Directory.Exists(gerenciador.PastaTransacoesConfirmadas))
                    {
                        string[] arquivosOrigem = Directory.GetFiles(gerenciador.PastaTransacoesConfirmadas, "*.tef");
                        foreach (string arquivoTransacao in arquivosOrigem)
                            excluirArquivo(arquivoTransacao);
                    }
                }
            }
        }

        /// <summary>
        /// Parses every *.tef in PastaTransacoesConfirmadas; an absent folder gives an empty list
        /// rather than an error.
        /// </summary>
        public static List<TransacaoTEFDiscado> ObterTransacoesConfirmadas(GerenciadorTEFDiscado gerenciador)
        {
            List<TransacaoTEFDiscado> transacoes = new List<TransacaoTEFDiscado>();
            if (!Directory.Exists(gerenciador.PastaTransacoesConfirmadas))
                return transacoes;

            string[] arquivosOrigem = Directory.GetFiles(gerenciador.PastaTransacoesConfirmadas, "*.tef");
            foreach (string arquivoOrigem in arquivosOrigem)
            {
                TransacaoTEFDiscado transacao = extrairDadosRetornoGerenciador(gerenciador, arquivoOrigem);
                transacoes.Add(transacao);
            }
            return transacoes;
        }

        /// <summary>
        /// Same scan over PastaTransacoesPendentesAnteriores; each result keeps its path in
        /// ArquivoOrigem, which callers use to move or delete the file.
        /// </summary>
        public static List<TransacaoTEFDiscado> ObterTransacoesPendentesAnteriores(GerenciadorTEFDiscado gerenciador)
        {
            List<TransacaoTEFDiscado> transacoes = new List<TransacaoTEFDiscado>();
            if (!Directory.Exists(gerenciador.PastaTransacoesPendentesAnteriores))
                return transacoes;

            string[] arquivosOrigem = Directory.GetFiles(gerenciador.PastaTransacoesPendentesAnteriores, "*.tef");
            foreach (string arquivoOrigem in arquivosOrigem)
            {
                TransacaoTEFDiscado transacao = extrairDadosRetornoGerenciador(gerenciador, arquivoOrigem);
                transacoes.Add(transacao);
            }
            return transacoes;
        }

        public static TransacaoTEFDiscado ObterTransacaoPendente(GerenciadorTEFDiscado gerenciador)
        {
            bool arquivoRecuperadoBackup;
            return ObterTransacaoPendente(gerenciador, out arquivoRecuperadoBackup);
        }
        /// <summary>
        /// Returns the response-folder transaction when it is authorized; otherwise a backup file,
        /// when one exists, replaces it. A refused response is returned when no backup is found,
        /// and null only when neither exists.
        /// </summary>
        public static TransacaoTEFDiscado ObterTransacaoPendente(GerenciadorTEFDiscado gerenciador, out bool arquivoRecuperadoBackup)
        {
            arquivoRecuperadoBackup = false;

            TransacaoTEFDiscado transacao = null;
            string arquivoOrigem = Path.Combine(gerenciador.PastaResposta, "intpos.001");
            if (gerenciador.CodigoInterno == COD_TICKETCAR) arquivoOrigem = Path.Combine(gerenciador.PastaResposta, "inttcs.001");
            if (File.Exists(arquivoOrigem))
                transacao = extrairDadosRetornoGerenciador(gerenciador, arquivoOrigem);

            //Se não houver arquivo na pasta "Resposta" ou a transação não estiver autorizada, verificar o arquivo de backup
            //É possível que a transação ainda não tenha sido confirmada pelo operador, ou que ele feche o programa depois da transação, sem confirmar
            if (transacao == null || !transacao.Autorizada)
			{
                bool existeBackup = Directory.Exists(gerenciador.PastaBackupTransacaoPendente);
                if (existeBackup)
                {
                    string[] arquivosBackup = Directory.GetFiles(gerenciador.PastaBackupTransacaoPendente, "*.tef");
                    if(arquivosBackup != null && arquivosBackup.Length > 0)
					{
                        // Only the first file listed is read; other backups stay until
                        // TratarPendencia deletes them.
                        arquivoOrigem = arquivosBackup[0];
                        transacao = extrairDadosRetornoGerenciador(gerenciador, arquivoOrigem);
                        arquivoRecuperadoBackup = true;
                    }
                }
            }

            return transacao;
        }

        private static bool verificarExistenciaTransacoesPendentesAnteriores(GerenciadorTEFDiscado gerenciador)
        {
            // Reached only for COD_GERENCIADOR_MULTIPLAS_PENDENCIAS; true when the folder holds at
            // least one *.tef file.
            if (!Directory.Exists(gerenciador.PastaTransacoesPendentesAnteriores))
                return false;
            string[] arquivosOrigem = Directory.GetFiles(gerenciador.PastaTransacoesPendentesAnteriores, "*.tef");
            return !Util.IsNullOrEmpty(arquivosOrigem);
        }

        /// <summary>
        /// Builds a ten-character ID from day, hour, minute and second plus two random digits. On
        /// day 07 at 14:03:25 with 42 drawn, the text is 0714032542, parsed as 714032542. Next(0,
        /// 99) draws 0 to 98. tratarArquivoResposta uses this ID to tie each response to its
        /// request.
        /// </summary>
        private static long gerarIdTransacao()
        {
            Random rnd = new Random();
            int numeroAleatorio = rnd.Next(0, 99);
            string idTransacaoString = string.Format("{0:ddHHmmss}{1:00}", DateTime.Now, numeroAleatorio);
            long idTransacao = numeroAleatorio;
            if (!long.TryParse(idTransacaoString, out idTransacao))
                return numeroAleatorio;
            return idTransacao;
        }

        /// <summary>
        /// True as soon as any manager's PastaTransacoesConfirmadas holds a *.tef file; managers
        /// without that folder are skipped.
        /// </summary>
        public static bool ExistemTransacoesTEFDiscadoConfirmadas(List<GerenciadorTEFDiscado> gerenciadores)
        {
            bool existemTransacoesConf = false;
            foreach (GerenciadorTEFDiscado gerenciador in gerenciadores)
            {
                if (!Directory.Exists(gerenciador.PastaTransacoesConfirmadas))
                    continue;

                string[] arquivosTransacoes = Directory.GetFiles(gerenciador.PastaTransacoesConfirmadas, "*.tef");
                if (arquivosTransacoes.Length == 0) continue;

                existemTransacoesConf = true;
                break;
            }

            return existemTransacoesConf;
        }

        /// <summary>
        /// Both via methods return the same LinhasComprovanteViaUnica list, or null when it is
        /// missing or empty; the client, establishment and reduced lists are not consulted.
        /// </summary>
        public static List<string> DefinirPrimeiraViaComprovante(TransacaoTEFDiscado transacao)
        {
            if (transacao.LinhasComprovanteViaUnica != null && transacao.LinhasComprovanteViaUnica.Count > 0)
                return transacao.LinhasComprovanteViaUnica;
            return null;
        }
        public static List<string> DefinirSegundaViaComprovante(TransacaoTEFDiscado transacao)
        {
            if (transacao.LinhasComprovanteViaUnica != null && transacao.LinhasComprovanteViaUnica.Count > 0)
                return transacao.LinhasComprovanteViaUnica;
            return null;
        }

        /// <summary>
        /// True exactly when LinhasComprovanteViaUnica has at least one line.
        /// </summary>
        public static bool VerificarExistenciaComprovanteAImprimir(TransacaoTEFDiscado transacao)
        {
            return (DefinirPrimeiraViaComprovante(transacao) != null || DefinirSegundaViaComprovante(transacao) != null);
        }

        /// <summary>
        /// Enviar atualização de preços para gerenciador Ticket Car (somente do gerenciador Ticket Car)
        /// </summary>
        /// <param name="produtos">Lista de produtos disponíveis na instalação</param>
        /// <param name="servicos">Lista de serviços disponíveis na instalação</param>
        /// <param name="combustiveisVigentes">Lista de combustíveis disponíveis na instalação</param>
        /// <param name="precosCombustiveis">Lista de preços de combustíveis disponíveis na instalação</param>
        public static bool EnviarAtualizacaoPrecosTicketCar(GerenciadorTEFDiscado gerenciador, List<Produto> produtos, List<Servico> servicos, List<Combustivel> combustiveisVigentes, List<PrecoCombustivel> precosCombustiveis, out string msgRetorno)
        {
            msgRetorno = string.Empty;

            // Counts every record written, header and trailer included, and supplies each record's
            // sequence number.
            int qtdRegistrosD1 = 0;
            builder = new StringBuilder();
            builder.Append("H0");                               //Verificador de Registro - Posição/Tam: 001/002 - Formato: Alfanumérico
            builder.Append(DateTime.Today.ToString("yyyyMMdd"));
            // When this file is present in the executable's folder, the time is written as HHmm,
            // making the header two characters shorter.
            if (File.Exists(Path.Combine(Util.PastaExecutavel, "RemoveSegundosArquivoTicket.cfg"))) builder.Append(DateTime.Now.ToString("HHmm"));
            else builder.Append(DateTime.Now.ToString("HHmmss"));                        
            builder.Append("000001");                           //Código da Transação - Posição/Tam: 015/006 - Formato: Numérico
            builder.Append("INTPRC.001".PadRight(20));          //Nome do Arquivo - Posição/Tam: 021/020 - Formato: Alfanumérico
            builder.Append(new string(' ', 102));               //Reservado (Complemento de espaços até atingir o tamanho 52b)
            qtdRegistrosD1++;
            builder.Append(qtdRegistrosD1.ToString("000000"));  //Número Sequencial de Controle - Posição/Tam: 143/006 - Formato: Numérico
            builder.AppendLine();

            // Fuels come first, then products, then services; each record is one line built from
            // fixed-width pieces.
            foreach (Combustivel combustivel in combustiveisVigentes)
            {
                // Fuels without a CodigoTicketTefDiscado are left out, the same rule under which
                // the card request returns null for them.
                if (combustivel.CodigoTicketTefDiscado <= 0)
                    continue;

                PrecoCombustivel preco = null;
                // The first price whose fuel Id matches is used; a fuel with no price, or with a
                // missing or non-positive PrecoVendaVista, is skipped.
                foreach (PrecoCombustivel precoLista in precosCombustiveis)
                {
                    if (precoLista.Combustivel.Id == combustivel.Id)
                    {
                        preco = precoLista;
                        break;
                    }
                }
                if (preco == null || preco.PrecoVendaVista == null || preco.PrecoVendaVista.GetValueOrDefault() <= 0)
                    continue;

                builder.Append("D1");                                                                                                       //Identificação de Registro - Posição/Tam: 001/002 - Formato: Alfanumérico
                builder.Append(CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, combustivel).PadRight(30));              //Código do Produto/Serviço - Posição/Tam: 003/030 - Formato: Alfanumérico
                builder.Append(combustivel.CodigoTicketTefDiscado.ToString("00000"));                                                       //Códido Setor TEF – Posição/Tam: 033/005 - Formato: Numérico
                // Price with three decimals and no separator: 5.899 formats as 00005.899, and
                // keeping only the digits gives 00005899, already eight characters.
                builder.Append(Util.ObterApenasNumeros(preco.PrecoVendaVista.GetValueOrDefault().ToString("00000.000")).PadLeft(8, '0'));  //Preço – Posição/Tam: 038/008 - Formato: Numérico
                // The description is padded to 50 characters before Util.RemoverAcentos is
                // applied.
                builder.Append(Util.RemoverAcentos(combustivel.Descricao.PadRight(50)));                                                    //Descrição do Produto/Serviço - Posição/Tam: 046/050 - Formato: Alfanumérico
                builder.Append(new string(' ', 49));                                                                                        //Reservado (Complemento de espaços até atingir o tamanho 152b)

                qtdRegistrosD1++;
                builder.Append(qtdRegistrosD1.ToString("000000"));  //Número Sequencial de Controle - Posição/Tam: 197/006 - Formato: Numérico
                builder.AppendLine();
            }

            foreach (Produto produto in produtos)
            {
                if (produto.PrecoVendaVista == null || produto.PrecoVendaVista.GetValueOrDefault() <= 0)
                    continue;

                builder.Append("D1");                                                                                                       //Identificação de Registro - Posição/Tam: 001/002 - Formato: Alfanumérico
                builder.Append(CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, produto).PadRight(30));                     //Código do Produto/Serviço - Posição/Tam: 003/030 - Formato: Alfanumérico
                // Products and services always send sector 00000.
                builder.Append("00000");                                                                                                    //Códido Setor TEF – Posição/Tam: 033/005 - Formato: Numérico
                builder.Append(Util.ObterApenasNumeros(produto.PrecoVendaVista.GetValueOrDefault().ToString("00000.000")).PadLeft(8, '0')); //Preço – Posição/Tam: 038/008 - Formato: Numérico
                builder.Append(Util.RemoverAcentos(produto.Descricao.PadRight(50)));                                                        //Descrição do Produto/Serviço - Posição/Tam: 046/050 - Formato: Alfanumérico
                builder.Append(new string(' ', 49));                                                                                        //Reservado (Complemento de espaços até atingir o tamanho 152b)

                qtdRegistrosD1++;
                builder.Append(qtdRegistrosD1.ToString("000000"));  //Número Sequencial de Controle - Posição/Tam: 197/006 - Formato: Numérico
                builder.AppendLine();
            }

            foreach (Servico servico in servicos)
            {
                if (servico.PrecoVendaVista <= 0)
                    continue;

                builder.Append("D1");                                                                                       //Identificação de Registro - Posição/Tam: 001/002 - Formato: Alfanumérico
                builder.Append(CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, servico).PadRight(30));     //Código do Produto/Serviço - Posição/Tam: 003/030 - Formato: Alfanumérico
                builder.Append("00000");                                                                                    //Códido Setor TEF – Posição/Tam: 033/005 - Formato: Numérico
                builder.Append(Util.ObterApenasNumeros(servico.PrecoVendaVista.ToString("00000.000")).PadLeft(8, '0'));    //Preço – Posição/Tam: 038/008 - Formato: Numérico
                builder.Append(Util.RemoverAcentos(servico.Descricao.PadRight(50)));                                        //Descrição do Produto/Serviço - Posição/Tam: 046/050 - Formato: Alfanumérico
                builder.Append(new string(' ', 49));                                                                        //Reservado (Complemento de espaços até atingir o tamanho 152b)

                qtdRegistrosD1++;
                builder.Append(qtdRegistrosD1.ToString("000000"));  //Número Sequencial de Controle - Posição/Tam: 197/006 - Formato: Numérico
                builder.AppendLine();
            }
            // Incremented once more so the trailer counts itself: a header, three D1 records and
            // the trailer give 000005 in both the count and the sequence field.
            qtdRegistrosD1++;
            builder.Append("T0");                           //Verificador de Registro - Posição/Tam: 001/002 - Formato: Alfanumérico
            builder.Append(qtdRegistrosD1.ToString("000000"));     //Número de registros enviados - Posição/Tam: 003/006 - Formato: Numérico
            builder.Append(new string(' ', 136));           //Reservado (Complemento de espaços até atingir o tamanho 052b)
            builder.Append(qtdRegistrosD1.ToString("000000"));     //Número Sequencial de Controle - Posição/Tam: 197/006 - Formato: Numérico
            builder.AppendLine();

            string conteudoArquivo = builder.ToString();

            Exception ex = null;
            int numTentativas = 0;
            int maxTentativas = 3;
            int espera = 500;
            // Same write-then-move pattern as criarArquivoRequisicao, with INTPRC names, up to
            // three attempts 500 ms apart.
            do
            {
                ex = null;
                numTentativas++;
                try
                {
                    if (numTentativas > 1)
                        Thread.Sleep(espera);

                    //Remover Responstas antigas (arquivos inttcs.001 e intprc.001)
                    if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "INTTCS.001"))) excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, "INTTCS.001"));
                    // Both old request files are removed first, because File.Move fails when
                    // INTPRC.001 already exists.
                    if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001"))) excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001"));
                    // Also clears old inttcs responses and intpos.sts.
                    excluirArquivosAntigos(gerenciador, true);

                    //Primeiramente há a necessidade de criar o arquivo de requisição com nome intprc.tmp, e depois renomear o arquivo para INTPRC.001
                    File.WriteAllText("INTPRC.tmp", conteudoArquivo);
                    if (!Directory.Exists(gerenciador.PastaRequisicao))
                        Directory.CreateDirectory(gerenciador.PastaRequisicao);
                    File.Move("INTPRC.tmp", Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001"));

                    Util.GerarLog(TiposLog.TEFDiscado, "Arquivo de requisição gerado (Atualização de Preços Ticket Car): " + Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001") + ", conteúdo: \r\n" + conteudoArquivo);
                }
                catch (Exception ex2)
                {
                    ex = ex2;
                }

            } while (ex != null && numTentativas < maxTentativas);
            if (ex != null) throw ex;


            string arquivoEsperado = "inttcs.ret";
            //Acionar Ticket Car e aguardar finalizar -> Excluir Backup e excluir arquivo de resposta
            if (!File.Exists(gerenciador.Executavel))
            {
                // The request file written above stays in the request folder on this return.
                msgRetorno = "O módulo Ticket Car não está instalado";
                return false;
            }
            // The executable gets the /a argument and runs to completion while this thread blocks.
            using (Process proc = Process.Start(gerenciador.Executavel, "/a"))
                proc.WaitForExit();

            //Excluir o arquivo de requisição
            if (File.Exists(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001")))
                excluirArquivo(Path.Combine(gerenciador.PastaRequisicao, "INTPRC.001"));

            //Conferir o retorno do aplicativo            
            if (!File.Exists(Path.Combine(gerenciador.PastaResposta, arquivoEsperado)))
            {
                Util.GerarLog(TiposLog.TEFDiscado, "Arquivo de resposta NÃO recebido (Atualização de Preços Ticket Car): " + Path.Combine(gerenciador.PastaResposta, arquivoEsperado));
                msgRetorno = "Não houve resposta do módulo Ticket Car";
                return false;
            }

            string conteudoResposta;
            // Only the authorization and MensagemOperador are used from this response; the file is
            // deleted before the log line is written.
            TransacaoTEFDiscado transacaoVinda = extrairDadosRetornoGerenciador(gerenciador, Path.Combine(gerenciador.PastaResposta, arquivoEsperado), out conteudoResposta);
            excluirArquivo(Path.Combine(gerenciador.PastaResposta, arquivoEsperado));
            Util.GerarLog(TiposLog.TEFDiscado, "Arquivo de resposta recebido: " + Path.Combine(gerenciador.PastaResposta, arquivoEsperado) + ", conteúdo: \r\n" + conteudoResposta);

			if (!transacaoVinda.Autorizada)
			{
				msgRetorno = "Atualização de preços não autorizada:\r\n" + transacaoVinda.MensagemOperador;
				return false;
			}

            // On success msgRetorno carries the operator message parsed from 517-001 or 030-000,
            // with the outer quotes stripped for 517-001.
            msgRetorno = transacaoVinda.MensagemOperador;
            return true;
        }
    }
}
