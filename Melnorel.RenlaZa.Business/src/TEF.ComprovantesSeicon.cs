/*
 * Formats and prints card receipts for TransacaoSeicon transactions and warns the operator when
 * Seicon card payments have to be cancelled outside the system. It also tells which TEF
 * integration is running or handled a card payment, decides when a fiscal payment type must be
 * Outros, and builds fleet-card product strings. ImprimirComprovanteSeicon builds the receipt text
 * and hands it to imprimirComprovanteTEFSeicon. That method either queues all copies in one call
 * through ComunicacaoImpressoraNaoFiscal, or drives ECF report and voucher commands in 3-line
 * chunks inside a retry loop, setting the static ControleECF.ImprimindoTEF flag while it prints.
 * Cached gerenciador ids in CacheDados are compared with DetalhePgtoCartao.GerenciadorId to tell
 * which integration owns a payment, and fleet products are looked up through the NHibernate
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.TEFDiscado;
using Melnorel.RenlaZa.TEFDedicado;
using Melnorel.RenlaZa.ECF;
using System.Windows;
using System.Net.Http;
using Enum = System.Enum;
using Melnorel.RenlaZa.Reports;
using Melnorel.RenlaZa.UI.Resources;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        #region [Métodos Seicon]

        /// <summary>
        /// Builds the receipt as one CRLF-separated string sized to the printer's column count,
        /// then prints it. Cancellations get a banner. Balance queries print only the balance.
        /// Sales and other credit types print the value, an optional balance and vehicle and driver
        /// lines, and Venda also adds the signature block. Returns the printing result, which is
        /// also true when no printer is connected.
        /// </summary>
        public static bool ImprimirComprovanteSeicon(TransacaoSeicon transacaoSeicon, Data.Pessoa pessoa, String placaVeiculo, String marcaVeiculo, String nomeMotorista, Int32 km, Boolean imprimirSaldo, Data.Pagamento pgto, Int32 horimetro)
        {
            // The printer's column count drives centring and the length of the signature rule.
            Int32 colunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            // Masks all but the last four digits behind twelve asterisks whatever the card's real
            // length, e.g. 6012345678901234 prints as ************1234.
            string numeroCartaoPublico = new String('*', 12) + transacaoSeicon.NumeroCartao.Substring(transacaoSeicon.NumeroCartao.Length - 4, 4);

            string texto = string.Empty;

            texto = texto + Util.CentralizarTexto("CARTAO SEICON", colunas) + "\r\n";
            texto = texto + "\r\n";

            // Only cancellations carry this banner. The date, Turno, NumeroPDV and masked card
            // printed below then describe the cancelled transaction.
            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.Cancelamento)
            {
                texto = texto + Util.CentralizarTexto("*** CANCELAMENTO DE PAGAMENTO ***", colunas) + "\r\n";
                texto = texto + "\r\n";
                texto = texto + "DADOS DA TRANSACAO CANCELADA:\r\n";
            }

            // Turno and NumeroPDV are read from the transaction's Caixa.
            texto = texto + Util.CentralizarTexto(String.Format("{0:dd/MM/yyyy HH:mm:ss} - TN:{1} - PDV:{2}", transacaoSeicon.DataHora, transacaoSeicon.Caixa.Turno, transacaoSeicon.Caixa.NumeroPDV), colunas) + "\r\n";
            texto = texto + Util.CentralizarTexto(String.Format("CARTAO: {0}", numeroCartaoPublico), colunas) + "\r\n";
            texto = texto + "\r\n";
            texto = texto + Util.SubstringEx(String.Format("ESTAB: {0}", Sistema.Empresa.RazaoSocialOuNomeFantasia), colunas) + "\r\n";
            // The AUT line is printed only when the code has a character other than '0', so blank
            // or all-zero codes such as 000000 are left out.
            if (!Util.IsNullOrTrimEmpty(transacaoSeicon.AutorizacaoOperacao) && transacaoSeicon.AutorizacaoOperacao.Replace("0", "").Length > 0)
                texto = texto + String.Format("AUT: {0}", transacaoSeicon.AutorizacaoOperacao) + "\r\n";

            // A balance query prints only the balance, with none of the sale details or the
            // signature block.
            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.Consulta)
            {
                texto = texto + String.Format("SALDO: {0:c}", transacaoSeicon.Saldo);
            }
            else
            {
                // Parcelas above 1 prints the count, e.g. 3 gives VENDA CREDITO 3 PARCELAS, while
                // 1 or 0 prints A VISTA.
                texto = texto + String.Format("VENDA CREDITO {0}", transacaoSeicon.Parcelas > 1 ? transacaoSeicon.Parcelas.ToString() + " PARCELAS" : "A VISTA") + "\r\n";
                texto = texto + String.Format("VALOR: {0:c}", transacaoSeicon.Valor) + "\r\n";
                // On a sale, the balance is printed only when the caller asks for it through
                // imprimirSaldo.
                if (imprimirSaldo)
                    texto = texto + String.Format("SALDO: {0:c}", transacaoSeicon.Saldo) + "\r\n";

                // A plate made only of dashes and blanks counts as empty, e.g. "-" becomes ""
                // after Replace. The null check has to come first because Replace is called on the
                // value.
                Boolean exibirPlaca = placaVeiculo != null && !Util.IsNullOrTrimEmpty(placaVeiculo.Replace("-", ""));
                Boolean exibirMarcaVeiculo = !Util.IsNullOrTrimEmpty(marcaVeiculo);
                Boolean exibirMotorista = !Util.IsNullOrTrimEmpty(nomeMotorista);
                // Zero or negative km and horimetro are treated as not informed.
                Boolean exibirKm = km > 0;
                Boolean exibirHorimetro = horimetro > 0;

                String dadosVenda = String.Empty;

                // Plate and brand share one line joined by " - ". The Length checks put the
                // separator only between items that are present, so a brand alone prints as MARCA:
                // X.
                string linhaPlacaMarcaVeiculo = String.Empty;
                if (exibirPlaca)
                {
                    if (linhaPlacaMarcaVeiculo.Length > 0)
                        linhaPlacaMarcaVeiculo += " - ";
                    linhaPlacaMarcaVeiculo += "PLACA: " + placaVeiculo;
                }
                if (exibirMarcaVeiculo)
                {
                    if (linhaPlacaMarcaVeiculo.Length > 0)
                        linhaPlacaMarcaVeiculo += " - ";
                    linhaPlacaMarcaVeiculo += "MARCA: " + marcaVeiculo;
                }
                if (linhaPlacaMarcaVeiculo.Length > 0)
                    dadosVenda += linhaPlacaMarcaVeiculo + "\r\n";

                // Driver, km and horimetro are built the same way, e.g. a driver and km 120 with
                // no horimetro give MOTORISTA: <nome> - KM: 120.
                string linhaMotoristaKm = String.Empty;
                if (exibirMotorista)
                {
                    if (linhaMotoristaKm.Length > 0)
                        linhaMotoristaKm += " - ";
                    linhaMotoristaKm += "MOTORISTA: " + nomeMotorista;
                }
                if (exibirKm)
                {
                    if (linhaMotoristaKm.Length > 0)
                        linhaMotoristaKm += " - ";
                    linhaMotoristaKm += "KM: " + km.ToString();
                }
                if (exibirHorimetro)
                {
                    if (linhaMotoristaKm.Length > 0)
                        linhaMotoristaKm += " - ";
                    linhaMotoristaKm += "HORIMETRO: " + horimetro.ToString();
                }
                if (linhaMotoristaKm.Length > 0)
                    dadosVenda += linhaMotoristaKm + "\r\n";

                // The vehicle block gets a blank line before it only when at least one field was
                // informed.
                if (dadosVenda.Length > 0)
                    texto = texto + "\r\n" + dadosVenda;

                // Only a sale gets the debt acknowledgement and signature line; other non-query
                // types stop after the vehicle block.
                if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.Venda)
                {
                    texto = texto + "\r\n";
                    texto = texto + "RECONHECO E PAGAREI A DIVIDA AQUI REPRESENTADA\r\n";
                    texto = texto + "\r\n";
                    texto = texto + "\r\n";
                    texto = texto + new String('-', colunas) + "\r\n";
                    // The customer name under the signature rule is cut to the column width and
                    // centred. It is left out when there is no person or the name is blank.
                    if (pessoa != null && !Util.IsNullOrTrimEmpty(pessoa.Nome))
                        texto = texto + Util.CentralizarTexto(Util.SubstringEx(pessoa.Nome, colunas), colunas) + "\r\n";
                    texto = texto + Util.CentralizarTexto("CONFIRA A ASSINATURA", colunas);
                }
            }

            // Trailing line breaks are stripped because the printing routine splits on line
            // breaks, and a trailing one would print as an empty line.
            texto = texto.TrimEnd(new char[] { '\n', '\r' });
            texto = Util.RemoverCaracteresNaoImprimiveis(texto);

            // Se "transacaoSeicon.TipoTransacaoSeicon == Venda", "pgto != null" e o ECF não estiver em modo console, imprimir já na impressora
            // (pgto será != null quando é pagamento, para todos os outros casos é null por que a impressão desse comprovante pode-se dar em uma parcela de pagamento,
            // em um ajuste de cartão feito ao reabrir, e em cancelamento de pagamento, e nesses casos a emissão do comprovante deve ficar pendente para ser lançado junto
            // com o ECF em andamento, pois assim o comprovante é colocado após os comprovantes das outras formas de pagamento da operação, e dessa forma pagamento com
            // multiplos cartões imprimem o comprovante no 1º pagamento de cada um dos cartões, e não intercalados com outras formas de pagamento).
            Boolean relatorioGerencial = true;
            // Every other combination, console mode included, goes through the managerial report
            // path.
            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.Venda && pgto != null && !ComunicacaoECF.Console)
                relatorioGerencial = false;
            return imprimirComprovanteTEFSeicon(transacaoSeicon, texto, pgto, relatorioGerencial);
        }

        /// <summary>
        /// Warns once for a whole operation. It counts payments whose card detail belongs to the
        /// cached Seicon gerenciador and shows a single message if there are any. A null or empty
        /// list, or a missing or unsaved gerenciador (Id 0 or less), returns without a message.
        /// </summary>
        internal static void TratarCancelamentoPagamentosSeicon(List<Data.Pagamento> pagamentosOperacao)
        {
            if (Util.IsNullOrEmpty(pagamentosOperacao))
                return;

            // Se não tem Seicon criado/parametrizado, sai fora
            if (CacheDados.GerenciadorTEFSeicon == null || CacheDados.GerenciadorTEFSeicon.Id <= 0)
                return;

            // Verificar se na operação tem algum pagamento de cartão Seicon
            Int32 qtdPgtos = 0;
            foreach (Data.Pagamento pgto in pagamentosOperacao)
            {
            	// A payment counts only if it has card details and was processed by the Seicon
            	// gerenciador; other card integrations are ignored.
            	if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEFSeicon.Id)
                    qtdPgtos++;
            }
            if (qtdPgtos > 0)
            {
                // plural switches both the s suffix and the verb. Two payments give pagamentos ...
                // puderam ser cancelados, and one gives pagamento ... pôde ser cancelado.
                Boolean plural = (qtdPgtos > 1);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    String.Format("ATENÇÃO! Essa operação contém pagamento{0} com cartão Seicon, que não {1} ser cancelado{0}.\r\n" +
                        "Por favor, faça o cancelamento desse{0} pagamento{0} diretamente no sistema da Seicon.",
                        plural ? "s" : String.Empty, plural ? "puderam" : "pôde"),
                    TiposMensagem.Atencao);
            }
        }

        /// <summary>
        /// Single-payment counterpart of TratarCancelamentoPagamentosSeicon, worded to say the
        /// payment was already cancelled in the system. It only shows the warning and cancels
        /// nothing itself.
        /// </summary>
        internal static void TratarCancelamentoPagamentoSeicon(Data.Pagamento pgto)
        {
            // Se não tem Seicon criado/parametrizado, sai fora
            if (CacheDados.GerenciadorTEFSeicon == null || CacheDados.GerenciadorTEFSeicon.Id <= 0)
                return;

            // Verificar se o pagamento é de cartão Seicon
            if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEFSeicon.Id)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    String.Format("ATENÇÃO! O pagamento foi cancelado no sistema, mas não pôde ser cancelado no gerenciador Seicon.\r\n" +
                        "Por favor, faça o cancelamento desse pagamento diretamente no sistema da Seicon."),
                    TiposMensagem.Atencao);
            }
        }

        /// <summary>
        /// Prints the prepared text in qtdViasCartao copies and returns false when printing ended
        /// in error. With the document queue enabled, all copies are joined and sent in one call.
        /// Otherwise the ECF is driven directly: it opens a managerial report or a credit/debit
        /// voucher, sends the text three lines at a time and cuts the paper between copies.
        /// </summary>
        private static bool imprimirComprovanteTEFSeicon(TransacaoSeicon transacaoSeicon, string texto, Data.Pagamento pgto, bool relatorioGerencial)
        {
            // With no connected printer nothing is printed and success is returned, so callers
            // carry on as if the receipt had been printed.
            if (!Sistema.ExisteImpressoraConectada)
                return true;

            // Obter o perfil que informa o tipo, em relação a guilhotina, o tipo de ajuste e a quantidade de comprovantes que devem ser emitidos para cartão
            Int32 perfilTipoCorteGuilhotina = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmissaoCorteGuilhotina));
            TiposCorteGuilhotina tipoCorteGuilhotina = (TiposCorteGuilhotina)perfilTipoCorteGuilhotina;
            perfilTipoCorteGuilhotina = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoAjustePosicaoCorteGuilhotina));
            TiposAjustePosicaoCorteGuilhotina tipoAjusteCorteGuilhotina = (TiposAjustePosicaoCorteGuilhotina)perfilTipoCorteGuilhotina;
            // Only sales use the configured number of copies; cancellations, queries and other
            // types always print one.
            Int32 qtdViasCartao = 1;
            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.Venda)
                qtdViasCartao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmissaoViasTefCartao));

            // In the queue path verificarCorteGuilhotinaEntreRelatorios marks a pending cut. In
            // the direct ECF path it marks a managerial report left open, and
            // imprimindoDadosTransacaoCancelada marks an open credit/debit voucher.
            Boolean abrirNovamenteRelatorio = false, erroESemPapel = false, verificarCorteGuilhotinaEntreRelatorios = false, imprimirDadosTransacaoCancelada = false, imprimindoDadosTransacaoCancelada = false;
            // Set before any printing; both branches below clear it before returning.
            ControleECF.ImprimindoTEF = true;

            #region [Vendo com usar a impressora via ACBr]
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                erroESemPapel = false;

                String textoTotal = String.Empty;

                // Line breaks are normalised to \n for splitting and are rejoined with \r\n below.
                texto = texto.Replace("\r\n", "\n");

                if (!Util.IsNullOrTrimEmpty(texto))
                {
                    // Each pass appends one copy to textoTotal; the loop variable linha counts
                    // copies, not lines.
                    for (Int32 linha = 1; linha <= qtdViasCartao; linha++)
                    {
                        verificarCorteGuilhotinaEntreRelatorios = false;
                        Int32 linhasParaCortar = 1;
                        List<String> listaLinhas = new List<String>();

                        // From the second copy on, blank lines go in front: six when no guillotine
                        // is set, or five plus a cut tag when one is configured.
                        if (linha > 1)
                        {
                            if (tipoCorteGuilhotina == TiposCorteGuilhotina.Nenhum)
                            {
                                for (Int32 iii = 1; iii <= 6; iii++)
                                    listaLinhas.Add(" ");
                            }
                            else
                            {
                                verificarCorteGuilhotinaEntreRelatorios = true;
                                if (tipoAjusteCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.Maior)
                                    linhasParaCortar = 0;
                                else if (tipoAjusteCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.Superior)
                                    linhasParaCortar = 2;
                                else if (tipoAjusteCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.Inferior)
                                    linhasParaCortar = 3;
                                for (Int32 iii = 1; iii <= 5; iii++)
                                    listaLinhas.Add(" ");
                            }
                        }
                        listaLinhas.AddRange(texto.Split('\n'));
                        String[] linhas = listaLinhas.ToArray();

                        // Copies that need a cut are rebuilt line by line so the tag can be
                        // placed. The tag is appended once per copy, after which the flag is
                        // cleared.
                        if (verificarCorteGuilhotinaEntreRelatorios)
                        {
                            for (Int32 iii = 1; iii <= linhas.Length; iii++)
                            {
                                if (iii > 1) 
                                    textoTotal += "\r\n";
                                textoTotal += linhas[iii - 1];
                                if (verificarCorteGuilhotinaEntreRelatorios == true && (iii >= (3 * (linhasParaCortar + 1))))
                                {
                                    // Parcial and Total use different tags; any other
                                    // tipoCorteGuilhotina appends nothing but still clears the
                                    // flag.
                                    if (tipoCorteGuilhotina == TiposCorteGuilhotina.Parcial)
                                        textoTotal += Util.TagAcionarGuilhotinaCorteParcial;
                                    else if (tipoCorteGuilhotina == TiposCorteGuilhotina.Total)
                                        textoTotal += Util.TagAcionarGuilhotinaCorteTotal;
                                    verificarCorteGuilhotinaEntreRelatorios = false;
                                }
                            }
                        }
                        else
                            textoTotal += String.Join("\r\n", linhas);
                    }
                }

                if (textoTotal.Length > 0)
                {
                    // All copies go out in one call with the card payment description and the
                    // transaction value; a false result marks the print as failed and becomes the
                    // method's result.
                    if (!ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF, transacaoSeicon.Valor, textoTotal, true))
                        erroESemPapel = true;
                }

                ControleECF.ImprimindoTEF = false;
                return (!erroESemPapel);
            }
            #endregion

            #region [Maneira antiga de usar a impressora direto sem ACBr]
            // Direct ECF path. Each pass of the do loop opens the document, prints all copies and
            // closes it. It repeats while abrirNovamenteRelatorio is set, e.g. after the operator
            // answers yes to the retry question.
            Boolean retorno;

            // Laço para verificar se deseja imprimir novamente caso ocorra algum erro
            do
            {
                abrirNovamenteRelatorio = false;
                erroESemPapel = false;
                imprimirDadosTransacaoCancelada = false;

                // Fecha o comprovante ou o relatorio gerencial para iniciar a impressão do mesmo
                if (verificarCorteGuilhotinaEntreRelatorios)
                {
                    // On a retry pass, a managerial report or voucher left open by the failed pass
                    // is closed first, and each flag is cleared only if its close succeeds. On the
                    // first pass both flags are false and nothing is closed.
                    retorno = ComunicacaoECF.FecharRelatorioGerencial();
                    if (retorno)
                        verificarCorteGuilhotinaEntreRelatorios = false;
                }
                else if (imprimindoDadosTransacaoCancelada)
                {
                    retorno = ComunicacaoECF.FecharComprovanteCreditoDebito();
                    if (retorno)
                        imprimindoDadosTransacaoCancelada = false;
                }

                if (!erroESemPapel)
                {
                    // Abre o gerencial do TEF para imprimir os dados do comprovante

                    if (relatorioGerencial)
                    {
                        // With relatorioGerencial the receipt goes into a managerial report of the
                        // TEF type; a failure to open it marks the error.
                        retorno = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, string.Empty);
                        if (retorno)
                            verificarCorteGuilhotinaEntreRelatorios = true;
                        else
                            erroESemPapel = true;
                    }
                    if (!erroESemPapel)
                    {
                        if (!relatorioGerencial && pgto != null)
                        {
                            // Non-managerial printing attaches the receipt to the payment's fiscal
                            // document as a credit/debit voucher, using the payment's COO and
                            // value. If the voucher cannot be opened, the pass starts again as a
                            // managerial report.
                            retorno = ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito()
                            {
                                Coo = pgto.NumeroCOODocumentoECF,
                                DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF,
                                Valor = pgto.Valor
                            }, false);
                            if (retorno)
                                imprimindoDadosTransacaoCancelada = true;
                            else
                            {
                                imprimirDadosTransacaoCancelada = true;
                                abrirNovamenteRelatorio = true;
                                relatorioGerencial = true;
                                continue;
                            }
                        }

                        // Each copy gets its own padding and a one-time cut, chosen from the
                        // profiles exactly as in the queue path.
                        for (Int32 via = 1; via <= qtdViasCartao; via++)
                        {
                            List<String> listaLinhas = new List<String>();
                            Boolean usarCorteGuilhotina = false;
                            Int32 linhasParaCortar = 1;
                            if (via > 1)
                            {
                                if (tipoCorteGuilhotina == TiposCorteGuilhotina.Nenhum)
                                {
                                    for (Int32 iii = 1; iii <= 6; iii++)
                                        listaLinhas.Add(" ");
                                }
                                else
                                {
                                    usarCorteGuilhotina = true;
                                    if (tipoAjusteCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.Maior)
                                        linhasParaCortar = 0;
                                    else if (tipoAjusteCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.Superior)
                                        linhasParaCortar = 2;
                                    else if (tipoAjusteCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.Inferior)
                                        linhasParaCortar = 3;
                                    for (Int32 iii = 1; iii <= 5; iii++)
                                        listaLinhas.Add(" ");
                                }
                            }
                            // Lone \r characters are also treated as line ends here, unlike in the
                            // queue path.
                            listaLinhas.AddRange(texto.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));

                            String palavraPorPalavra = String.Empty;
                            Int32 qtdLinhasImpressas = 0;
                            for (Int32 linha = 1; linha <= listaLinhas.Count; linha++)
                            {
                                if (linha > 1)
                                    palavraPorPalavra += "\r\n";
                                palavraPorPalavra += listaLinhas[linha - 1];

                                Int32 linhasPorVezQueImpressora = 3;
                                if ((linha % linhasPorVezQueImpressora) == 0)
                                {
                                    qtdLinhasImpressas++;

                                    if (relatorioGerencial)
                                    {
                                        RetornoECF retornoImpTexto;
                                        retorno = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(palavraPorPalavra, out retornoImpTexto);
                                        // If the text fails for a reason other than no
                                        // communication or no paper, the ECF is asked whether a
                                        // document is open. When none is, the managerial report is
                                        // reopened and the same chunk is resent, and the last
                                        // command's outcome becomes retorno.
                                        if (!retorno && retornoImpTexto != null && !retornoImpTexto.SucessoComando && !retornoImpTexto.SemComunicacao  && !retornoImpTexto.SemPapel)
                                        {
                                            VerificacaoDocumentoAberto documentoAberto = new VerificacaoDocumentoAberto();
                                            retornoImpTexto = ControleECF.Realizar(documentoAberto);
                                            if (retornoImpTexto.SucessoComando)
                                            {
                                                if (documentoAberto.Resultado == null || (TipoDocumentoECF)documentoAberto.Resultado == TipoDocumentoECF.Nenhum)
                                                {
                                                    retornoImpTexto = ControleECF.Realizar(new AberturaRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, string.Empty));
                                                    if (retornoImpTexto.SucessoComando)
                                                        retornoImpTexto = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(palavraPorPalavra));
                                                }
                                            }
                                            retorno = retornoImpTexto.SucessoComando;
                                        }
                                    }
                                    else
                                        retorno = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(palavraPorPalavra);
                                    
                                    // A failed chunk stops this copy, and the checks after the
                                    // loop then skip the voucher close and lead to the prompt.
                                    if (!retorno)
                                    {
                                        erroESemPapel = true;
                                        break;
                                    }
                                    if (usarCorteGuilhotina == true && qtdLinhasImpressas > linhasParaCortar)
                                    {
                                        ComunicacaoECF.AcionarGuilhotina(tipoCorteGuilhotina == TiposCorteGuilhotina.Total, false);
                                        usarCorteGuilhotina = false;
                                    }
                                    // The chunk buffer is emptied only after a successful send.
                                    palavraPorPalavra = String.Empty;
                                }
                            }
                            if (erroESemPapel)
                            {
                                break;
                            }

                            // Lines left over when a copy's length is not a multiple of three are
                            // sent here, without the recovery attempt used for full chunks.
                            if (palavraPorPalavra.Length > 0)
                            {
                                if (relatorioGerencial)
                                    retorno = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(palavraPorPalavra);
                                else
                                    retorno = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(palavraPorPalavra);
                                if (!retorno)
                                {
                                    erroESemPapel = true;
                                    break;
                                }
                            }
                        }
                        // The voucher is closed once, after all copies; a failed close marks the
                        // error, which leads to the prompt.
                        if (!erroESemPapel && !relatorioGerencial)
                        {
                            retorno = ComunicacaoECF.FecharComprovanteCreditoDebito();
                            if (retorno)
                                imprimindoDadosTransacaoCancelada = false;
                            else
                            {
                                erroESemPapel = true;
                            }
                        }
                    }
                }

                // Fecha o relatorio gerencial do TEF para imprimir os dados do comprovante
                if (imprimirDadosTransacaoCancelada)
                {
                    abrirNovamenteRelatorio = true;
                    relatorioGerencial = true;
                }
                else
                {
                    // The managerial report is closed at the end of each pass, and a failed close
                    // also marks the error.
                    if (relatorioGerencial)
                    {
                        retorno = ComunicacaoECF.FecharRelatorioGerencial();
                        if (retorno)
                            verificarCorteGuilhotinaEntreRelatorios = false;
                        else
                            erroESemPapel = true;
                    }
                }

                // Verifica se o usuário deseja imprimir comprovante novamente caso ocorra algum erro na impressão do comprovante
                if (erroESemPapel)
                {
                    // When an error is flagged at this point, the operator is asked to retry and
                    // both answers are logged. Yes sets the loop flag and switches the next pass
                    // to managerial report printing.
                    String textoPergunta2 = "Houve um problema na impressão do comprovante TEF. Verifique se a impressora está ligada, com papel, e com os cabos conectados corretamente." +
                        "\r\n\r\nDeseja tentar novamente?";
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(textoPergunta2, TiposMensagem.Pergunta, true))
                    {
                        Util.GerarLog(TiposLog.CAMINHO_ARQUIVO, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + textoPergunta2 + " - Usuário respondeu SIM");
                        abrirNovamenteRelatorio = true;
                        relatorioGerencial = true;
                    }
                    else
                        Util.GerarLog(TiposLog.CAMINHO_ARQUIVO, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + textoPergunta2 + " - Usuário respondeu NÃO");
                }
            } while (abrirNovamenteRelatorio);

            // Cleared whichever way the loop ended.
            ControleECF.ImprimindoTEF = false;

            return !erroESemPapel;
            #endregion
        }
        #endregion

        /// <summary>
        /// True when any card integration is active. Seicon is checked by its usage setting rather
        /// than by an initialised flag.
        /// </summary>
        public static Boolean VerificarExistenciaAlgumTEFIniciado()
        {
            return Sistema.SiTefInicializado || Sistema.TEFDiscadoInicializado || Sistema.UtilizaTEFSeicon || Sistema.DTEFInicializado || Sistema.AuttarInicializado || Sistema.QRBeltaroInicializado;
        }

        /// <summary>
        /// Maps a card payment to the integration that processed it by comparing its GerenciadorId
        /// with the cached gerenciadores in a fixed order; the first match wins. Veloe payments are
        /// reported as DTEF. Cache entries that are null or have Id 0 or less are skipped, so
        /// unmatched payments give Nenhum.
        /// </summary>
        public static SistemasTEF ObterSistemaTEFUsadoPagamentoCartao(DetalhePagamentoCartao detalhePgtoCartao)
        {
            if (CacheDados.GerenciadorTEFCliSiTef != null && CacheDados.GerenciadorTEFCliSiTef.Id > 0
                && detalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEFCliSiTef.Id)
            {
                return SistemasTEF.SiTef;
            }
            else if (CacheDados.GerenciadorTEF_DTEF != null && CacheDados.GerenciadorTEF_DTEF.Id > 0
                && detalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEF_DTEF.Id
                ||
                CacheDados.GerenciadorTEF_Veloe != null && CacheDados.GerenciadorTEF_Veloe.Id > 0
                && detalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEF_Veloe.Id)
            {
                return SistemasTEF.DTEF;
            }
            else if (CacheDados.GerenciadorTEF_Auttar != null && CacheDados.GerenciadorTEF_Auttar.Id > 0
                && detalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEF_Auttar.Id)
            {
                return SistemasTEF.Auttar;
            }
            else if (CacheDados.GerenciadorTEF_QRBeltaro != null && CacheDados.GerenciadorTEF_QRBeltaro.Id > 0
                && detalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEF_QRBeltaro.Id)
            {
                return SistemasTEF.QRBeltaro;
            }

            return SistemasTEF.Nenhum;
        }

        #region [Finaliza/Limpa dados  TEF]

        /// <summary>
        /// Método responsável por verificar se a forma de pagamento de uma operação pode ser Outros (Código 99) ou se deve ser Cartão. 
        /// </summary>
        /// <param name="gerenciadorTEF"></param>
        /// <returns>True se a forma de pagamento deve ser Outros.</returns>
        public static Boolean VerificarSeFormaPagamentoParaDocumentoFiscalDeveSer_Outros(GerenciadorTEF gerenciadorTEF)
        {
			// A null or unsaved gerenciador (Id 0) always gives false, meaning card. TEFDiscado,
			// TEFDedicado, Auttar and QRBeltaro always give false. POS gives true only for the Veloe
			// gerenciador, and SiTef only outside NFCe, in both cases only while neither
			// NFCe.NT2020006Ativa nor ComunicacaoSAT.AtivacaoAtoCotepeCFEv22805 is on. Any other
			// TipoComunicacaoTEF gives true.
			Boolean retorno = false;
            if (gerenciadorTEF == null || gerenciadorTEF.Id == 0)
                return retorno;

			switch (gerenciadorTEF.TipoComunicacaoTEF)
			{
				case TiposComunicacaoTEF.TEFDiscado:
				case TiposComunicacaoTEF.TEFDedicado:
				case TiposComunicacaoTEF.Auttar:
				case TiposComunicacaoTEF.QRBeltaro:
					retorno = false;
					break;
				case TiposComunicacaoTEF.POS:
					if (gerenciadorTEF.Id == Veloe.IdGerenciadorTefIntegracaoVeloe)
						retorno = !NFCe.NT2020006Ativa && !ComunicacaoSAT.AtivacaoAtoCotepeCFEv22805;
					else
						retorno = false;
					break;
				// For example, a SiTef payment on a non-NFCe document with both flags off returns
				// true, so the fiscal payment type becomes Outros.
				case TiposComunicacaoTEF.SiTef:
					if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFCe)
						retorno = false;
					else
						retorno = !NFCe.NT2020006Ativa && !ComunicacaoSAT.AtivacaoAtoCotepeCFEv22805;
					break;
				default:
					retorno = true;
					break;
            }

            return retorno;
        }

        internal static void FinalizarDTEF()
        {
            // Only forwards to DTEF.Finalizar.
            DTEF.Finalizar();
        }
        #endregion

        #region [Métodos relacionados a produtos para Frota]
        /// <summary>
        /// Método responsável por obter a lista de produtos que pertencem a um cartão frota.
        /// </summary>
        /// <param name="listaItemVendaSimulado"></param>
        /// <param name="cartaoFrota"></param>
        /// <returns></returns>
        private static String obterListaProdutosCartaoFrotaDTEF(IList<ItemVendaSimulado> listaItemVendaSimulado, CartaoFrota cartaoFrota)
        {
            // Concatenates one fixed-width record per item, in the layout of the given fleet card,
            // with no separator between records. Items without a mapped ProdutoFrotaTEF are left
            // out, so an empty string means no item could be mapped.
            StringBuilder listaProdutosCartaoFrota = new StringBuilder();
            ProdutoFrotaTEF produtoFrotaTEF = null;
            foreach (ItemVendaSimulado itemVendaSimulado in listaItemVendaSimulado)
            {
                produtoFrotaTEF = obterProdutoFrotaTEF(cartaoFrota, itemVendaSimulado.ItemVenda);
                if (produtoFrotaTEF == null)
                    continue;

                // Amounts are formatted with fixed decimals, stripped of commas and zero-padded. A
                // unit price that formats as 5,499 becomes 00005499, and a total of 150,00 becomes
                // 000000015000 at width 12.
                switch (cartaoFrota)
                {
                    case CartaoFrota.FrotaGNV:
                        // GNV records carry the @2 marker, then Ramo, Tipo and the network product
                        // code, a 30-character description, price, quantity, gross value,
                        // adjustment, a literal 0 and the net total.
                        listaProdutosCartaoFrota.Append("@2");
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.Ramo.ToString("0000"));
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.Tipo.ToString("0000"));
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("00000"));
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.Descricao.PadRight(30, ' '));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.PrecoUnitario.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                        // The gross value undoes the adjustment: with a surcharge it is ValorTotal
                        // minus the adjustment, otherwise ValorTotal plus it. A total of 95,00
                        // with a 5,00 discount gives 100,00, written as 000000010000.
                        if (itemVendaSimulado.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                            listaProdutosCartaoFrota.Append((itemVendaSimulado.ValorTotal - itemVendaSimulado.ValorDescontoAcrescimo).ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                        else
                            listaProdutosCartaoFrota.Append((itemVendaSimulado.ValorTotal + itemVendaSimulado.ValorDescontoAcrescimo).ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                        // The adjustment itself follows, then a constant 0 field and the net
                        // ValorTotal.
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ValorDescontoAcrescimo.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                        listaProdutosCartaoFrota.Append("0");
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                        break;

                    case CartaoFrota.FrotaRodo:
                        // Rodo and CCI records start with @1 and @3 and carry only code, quantity
                        // and total, with widths 12/8/9 and 9/8/10 respectively.
                        listaProdutosCartaoFrota.Append("@1");
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.CodigoProdutoRede.ToString().PadLeft(12, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(9, '0'));
                        break;

                    case CartaoFrota.FrotaCCI:
                        listaProdutosCartaoFrota.Append("@3");
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.CodigoProdutoRede.ToString().PadLeft(9, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(10, '0'));
                        break;
                    case CartaoFrota.FrotaGoodCard:
                        // GoodCard sends the code and quantity between zero-filled fields of 8 and
                        // 12 characters.
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("000"));
                        listaProdutosCartaoFrota.Append(new String('0', 8));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(new String('0', 12));
                        break;
                    case CartaoFrota.FrotaGPL:
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("000"));
                        // GPL formats the quantity with two decimals, unlike the three-decimal
                        // default below.
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.PrecoUnitario.ToString("0.00").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.00").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                        break;
                    default:
                        // Every other card, FrotaCentralAF and FrotaVeloe included, sends code,
                        // price, quantity and total with no marker.
                        listaProdutosCartaoFrota.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("000"));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.PrecoUnitario.ToString("0.00").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                        listaProdutosCartaoFrota.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                        break;
                }
            }
            return listaProdutosCartaoFrota.ToString();
        }

        /// <summary>
        /// Obtém a entidade "produto frota TEF" pertencente de um determinado cartão frota que seja equivalente a um determinado item de venda.
        /// </summary>
        /// <param name="cartaoFrota"></param>
        /// <param name="itemVenda"></param>
        /// <returns></returns>
        private static ProdutoFrotaTEF obterProdutoFrotaTEF(CartaoFrota cartaoFrota, ItemVenda itemVenda)
        {
            // Finds the fleet product mapped to a sale item for one card's network by querying
            // ProdutoFrotaTEFMapeamento through the NHibernate session; returns null when nothing
            // matches.
            ProdutoFrotaTEF produtoFrotaTEF = null;
            Int32 codigoRede = 0;
            String criterioConsulta = string.Empty;

            // Each card maps to a fixed network code used to filter the mappings. An unlisted card
            // gives 0, which only matches mappings stored with that code.
            switch (cartaoFrota)
            {
                case CartaoFrota.FrotaGNV:
                    codigoRede = 92;
                    break;
                case CartaoFrota.FrotaGPL:
                    codigoRede = 65;
                    break;
                case CartaoFrota.FrotaCCI:
                    codigoRede = 142;
                    break;
                case CartaoFrota.FrotaCentralAF:
                    codigoRede = 137;
                    break;
                case CartaoFrota.FrotaGoodCard:
                    codigoRede = 79;
                    break;
                case CartaoFrota.FrotaRodo:
                    codigoRede = 97;
                    break;
                case CartaoFrota.FrotaVeloe:
                    codigoRede = 156;
                    break;
                default:
                    codigoRede = 0;
                    break;
            }

            // A left outer join through the ProdutoFrotaTEF alias lets its CodigoRede be filtered;
            // the item's own key is added next.
            ICriteria criteriaProdutoFrotaTEFMapeamento = Sistema.Sessao.CreateCriteria<ProdutoFrotaTEFMapeamento>()
                .CreateAlias("ProdutoFrotaTEF", "ProdutoFrotaTEF", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.Eq("ProdutoFrotaTEF.CodigoRede", codigoRede));
            // Products match on their ProdutoNivel1 id and services on their own id. Anything else
            // is treated as fuel and matched on its ANP code converted to Int64.
            if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                criteriaProdutoFrotaTEFMapeamento.Add(Restrictions.Eq("ProdutoNivel1.Id", itemVenda.Produto.ProdutoNivel1.Id));
                criterioConsulta = String.Format("ProdutoNivel1_ID={0}", itemVenda.Produto.ProdutoNivel1.Id);
            }
            else if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                criteriaProdutoFrotaTEFMapeamento.Add(Restrictions.Eq("Servico.Id", itemVenda.Servico.Id));
                criterioConsulta = String.Format("Servico_ID={0}", itemVenda.Servico.Id);
            }
            else
            {
                if (!Util.IsNullOrEmpty(itemVenda.Combustivel.CodigoANP))
                {
                    criteriaProdutoFrotaTEFMapeamento.Add(Restrictions.Eq("CodigoANP", Util.ToInt64(itemVenda.Combustivel.CodigoANP)));
                    criterioConsulta = String.Format("Codigo_ANP={0}", itemVenda.Combustivel.CodigoANP);
                }
                else
                {
                    // Fuel without an ANP code has nothing to match, so no query is run and the
                    // item counts as not found.
                    criteriaProdutoFrotaTEFMapeamento = null;
                    criterioConsulta = "indefinido";
                }
            }

            if (criteriaProdutoFrotaTEFMapeamento != null)
            {
                // With several matches the first one returned is used; no ordering is set on the
                // query.
                IList<ProdutoFrotaTEFMapeamento> listaProdutosFrotaTEFMapeamento = criteriaProdutoFrotaTEFMapeamento.List<ProdutoFrotaTEFMapeamento>();
                if (!Util.IsNullOrEmpty(listaProdutosFrotaTEFMapeamento))
                    produtoFrotaTEF = listaProdutosFrotaTEFMapeamento.First<ProdutoFrotaTEFMapeamento>().ProdutoFrotaTEF;
            }
            if (produtoFrotaTEF == null)
            {
                // Misses are written to both the PRODUTO_FROTA_TEF and CAMINHO_ARQUIVO logs with
                // the network code and the criterion used, e.g. rede=142 - Servico_ID=7.
                criterioConsulta = String.Format("Não encontrou 'produto frota tef' - rede={0} - {1}", codigoRede, criterioConsulta);
                Util.GerarLog(TiposLog.PRODUTO_FROTA_TEF, criterioConsulta);
                Util.GerarLog(TiposLog.CAMINHO_ARQUIVO, criterioConsulta);
            }

            return produtoFrotaTEF;
        }
        #endregion
    }
}
