/*
 * Sends loyalty points to an external program by exchanging text files in a configured folder, and
 * implements IProgramaFidelidade. At sale start ExecutarOperacoesInicioVenda asks for a card or
 * CPF/CNPJ. At sale end ExecutarOperacoesFimVenda adds one points entry per eligible item.
 * EnviarPontuacao then deletes any old retorno.txt, writes Vendas.txt with one semicolon-separated
 * line per item, and polls for the reply. The reply becomes one receipt line in
 * LinhasTextoPontuacao, which ObterTextoImpressaoCupomFiscal returns for printing. Reversals write
 * the same file with operation code 2 and read no reply.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de controle para comunicação com o programa de fidelidade MARKA
    /// </summary>
	internal class ProgramaFidelidadeMarka : IProgramaFidelidade
    {
        /// <summary>
        /// Construtor da classe
        /// </summary>
		public ProgramaFidelidadeMarka()
            : base() { }

        /// <summary>
        /// Fixed program type, returned by ObterTipoProgramaFidelidade and stamped on every
        /// PontuacaoProgramaFidelidade created at sale start.
        /// </summary>
        private ProgramasFidelidade tipoProgramaFidelidade = ProgramasFidelidade.Marka;
        /// <summary>
        /// Default display name, used in every receipt line and message; ValidarConfiguracao and
        /// Iniciar replace it with the configured name when that setting is not blank.
        /// </summary>
        private string nomeFantasiaPrograma = "Marka";



        /// <summary>
        /// Valida a configuração do programa de fidelidade, verificando se os seus dados estão configurados corretamente
        /// </summary>
        /// <returns>ResultadoMetodo: Método resultado. Se OK, retorna sucesso. Se ERRO, retorna um objeto ResultadoMetodo informando o erro</returns>
        public ResultadoMetodo ValidarConfiguracao()
        {
            // The name is refreshed first so that the folder error below already shows the
            // configured name.
            string nomeFantasiaPrograma_PerfisLogicos = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_NomeFantasia);
            if (!Util.IsNullOrTrimEmpty(nomeFantasiaPrograma_PerfisLogicos))
                this.nomeFantasiaPrograma = nomeFantasiaPrograma_PerfisLogicos;

            string caminhoPasta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_PastaArquivoRetorno);
            // The exchange folder must already exist at validation time, even though
            // criarArquivoMarka would create it later; a blank setting also fails.
            if (Util.IsNullOrTrimEmpty(caminhoPasta) || !Directory.Exists(caminhoPasta))
                return new ResultadoMetodo(false, $"ATENÇÃO! A pasta do programa 'Linker' não existe ou não foi configurada corretamente.\r\nO programa '{this.nomeFantasiaPrograma}' não poderá ser ativado.\r\n\r\nPor favor, revise as configurações do sistema.");

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Abre o programa de fidelidade
        /// </summary>
        /// <returns>ResultadoMetodo: Método resultado. Se OK, retorna sucesso. Se ERRO, retorna um objeto ResultadoMetodo informando o erro</returns>
        public ResultadoMetodo Iniciar()
        {
            // Only the display name is loaded here; folder checks are left to ValidarConfiguracao.
            string nomeFantasiaPrograma_PerfisLogicos = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_NomeFantasia);
            if (!Util.IsNullOrTrimEmpty(nomeFantasiaPrograma_PerfisLogicos))
                this.nomeFantasiaPrograma = nomeFantasiaPrograma_PerfisLogicos;

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Executa o envio de pontuação para o programa de fidelidade
        /// </summary>
        /// <param name="dadosPontuacao">Dados que contêm as informações da pontuação</param>
        /// <returns>ResultadoMetodo: Método resultado. Se OK, retorna sucesso. Se ERRO, retorna um objeto ResultadoMetodo informando o erro</returns>
        public ResultadoMetodo EnviarPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            // The folder setting is read again on every call, so a changed setting applies from
            // the next sale.
            string caminhoPasta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_PastaArquivoRetorno);
            string arquivoRetornoMarka = Path.Combine(caminhoPasta, "retorno.txt");
            // Deletion runs before the write, and a failed delete returns before the request file
            // is touched.
            ResultadoMetodo resultado = excluirArquivoRetornoMarka(arquivoRetornoMarka, false);
            if (!resultado.Sucesso)
                return resultado;

            bool encontrouArquivoParadoPastaLinker;
            // On success the result can still carry a warning message, set when a pending
            // Vendas.txt had to be moved aside; that warning is returned as is, because resultado
            // is replaced only when the reply is awaited.
            resultado = criarArquivoMarka(dadosPontuacao, false, out encontrouArquivoParadoPastaLinker);
            if (!resultado.Sucesso)
                return resultado;

            // A pending file means the external program is not consuming requests, so no reply is
            // awaited and the receipt only says the program is offline.
            if (encontrouArquivoParadoPastaLinker)
                dadosPontuacao.LinhasTextoPontuacao.Add($"{nomeFantasiaPrograma} offline");
            else
                resultado = aguardarArquivoRetornoMarka(arquivoRetornoMarka, ref dadosPontuacao);

            return resultado;
        }

        /// <summary>
        /// Polls for the reply, reads it, and appends at most one receipt line to dadosPontuacao. A
        /// missing reply still counts as success, while an unreadable or malformed reply makes the
        /// send fail.
        /// </summary>
        private ResultadoMetodo aguardarArquivoRetornoMarka(string arquivoRetornoMarka, ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            // The timeout setting is in seconds; zero or negative values skip the wait entirely
            // and succeed without adding any receipt line.
            int segundos = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_Timeout_Retorno_Segundos));
            int milisegundos = segundos * 1000;
            if (milisegundos <= 0)
                return new ResultadoMetodo(true);

            // Polls every 500 ms, and the do-while always sleeps once before the first check. With
            // a 3-second timeout (3000 ms), the checks run at 500, 1000, 1500, 2000, 2500 and 3000
            // ms, so at most six sleeps.
            int tempoAguardando = 500;
            int tempoPassado = 0;
            do
            {
                Thread.Sleep(tempoAguardando);
                tempoPassado += tempoAguardando;

            } while (!File.Exists(arquivoRetornoMarka) && tempoPassado < milisegundos);

            // Timeout reached: the sale still succeeds, with an offline note on the receipt.
            if (!File.Exists(arquivoRetornoMarka))
            {
                dadosPontuacao.LinhasTextoPontuacao.Add($"{nomeFantasiaPrograma} offline");
                return new ResultadoMetodo(true);
            }

            // A short pause after the file appears makes it less likely that a file still being
            // written is read half-done.
            System.Threading.Thread.Sleep(100);

            bool leuArquivoRetorno = false;
            int tentativaLeituraArquivoRetorno = 0;
            string conteudoArquivoRetorno = null;
            // Makes at most two read attempts, 200 ms apart; each failure is logged with its
            // attempt number.
            do
            {
                leuArquivoRetorno = false;

                ++tentativaLeituraArquivoRetorno;
                if (tentativaLeituraArquivoRetorno > 1)
                    System.Threading.Thread.Sleep(200);

                try
                {
                    conteudoArquivoRetorno = File.ReadAllText(arquivoRetornoMarka, Encoding.UTF7);
                    leuArquivoRetorno = true;
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, $"ERRO na leitura do arquivo de retorno do Marka (tentativa {tentativaLeituraArquivoRetorno}): {Util.GetExceptionDetails(ex)}");
                }

            } while (!leuArquivoRetorno && tentativaLeituraArquivoRetorno < 2);

            // If both attempts fail, the send fails even though the request file was already
            // written.
            if (!leuArquivoRetorno)
                return new ResultadoMetodo(false, $"Não foi possível ler o arquivo de retorno do programa '{nomeFantasiaPrograma}'");

            // Reply fields are separated by ';'. Field 0 is the status code and the last field is
            // the balance. A reply with fewer than two fields is rejected as invalid.
            string[] dadosRetorno = conteudoArquivoRetorno.Split(';');
            if (dadosRetorno.Length < 2)
                return new ResultadoMetodo(false, $"Conteúdo inválido no arquivo de retorno do programa '{nomeFantasiaPrograma}'");

            int capacidadeMontarLinha = ComunicacaoECF.ObterNumeroColunasImpressao();
            // Status 0 and status 1 both count as accepted. Any other value is printed as an error
            // code next to the card number, using a shorter text if the first one exceeds the
            // printer's column count.
            int retornoOK = Util.ToInt32(dadosRetorno[0]);
            if (retornoOK != 0 && retornoOK != 1)
            {
                string textoLinha = $"Cartao {nomeFantasiaPrograma} {dadosPontuacao.NumeroCartao} (Cod.Erro: {retornoOK})";
                if (textoLinha.Length > capacidadeMontarLinha)
                    textoLinha = $"{nomeFantasiaPrograma} {dadosPontuacao.NumeroCartao} (Erro: {retornoOK})";

                dadosPontuacao.LinhasTextoPontuacao.Add(textoLinha);
            }
            else
            {
                // The points total comes from the items that were sent, not from the reply, and is
                // rounded to two decimals at each step. A total of 0 prints no line, even on
                // success.
                double qtdPontosLancados = 0;
                foreach (ItemPontuacaoProgramaFidelidade item in dadosPontuacao.ItensPontuacao)
                    qtdPontosLancados = Math.Round(qtdPontosLancados + item.QtdPontos, 2);

                if (qtdPontosLancados > 0)
                {
                    // The balance is taken from the last field, so both reply forms print it.
                    double saldo = Util.ToDouble(dadosRetorno[dadosRetorno.Length - 1]);

                    string textoLinha = null;

                    // Each fallback drops detail until the line fits the printer's columns: first
                    // the 'Cartao' prefix, then the card number, then the balance. Example with
                    // name Marka, card 12345678901, 10.5 points and balance 120: the full line has
                    // 47 characters. On a 40-column printer the second form, 'Marka 12345678901:
                    // 10,5 pts (Saldo: 120)', is exactly 40 characters and is used. The last form
                    // is used even if it is still too long.
                    if (saldo > 0)
                    {
                        textoLinha = $"Cartao {nomeFantasiaPrograma} {dadosPontuacao.NumeroCartao}: {qtdPontosLancados.ToString().Replace(".", ",")} pts (Saldo: {saldo.ToString().Replace(".", ",")})";

                        if (textoLinha.Length > capacidadeMontarLinha)
                            textoLinha = $"{nomeFantasiaPrograma} {dadosPontuacao.NumeroCartao}: {qtdPontosLancados.ToString().Replace(".", ",")} pts (Saldo: {saldo.ToString().Replace(".", ",")})";

                        if (textoLinha.Length > capacidadeMontarLinha)
                            textoLinha = $"{nomeFantasiaPrograma}: {qtdPontosLancados.ToString().Replace(".", ",")} pts (Saldo: {saldo.ToString().Replace(".", ",")})";

                        if (textoLinha.Length > capacidadeMontarLinha)
                            textoLinha = $"{nomeFantasiaPrograma}: {qtdPontosLancados.ToString().Replace(".", ",")} pts";
                    }
                    else
                    {
                        textoLinha = $"Cartao {nomeFantasiaPrograma} {dadosPontuacao.NumeroCartao}: {qtdPontosLancados.ToString().Replace(".", ",")} pts";

                        if (textoLinha.Length > capacidadeMontarLinha)
                            textoLinha = $"{nomeFantasiaPrograma} {dadosPontuacao.NumeroCartao}: {qtdPontosLancados.ToString().Replace(".", ",")} pts";

                        if (textoLinha.Length > capacidadeMontarLinha)
                            textoLinha = $"{nomeFantasiaPrograma}: {qtdPontosLancados.ToString().Replace(".", ",")} pts";
                    }

                    dadosPontuacao.LinhasTextoPontuacao.Add(textoLinha);
                }
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Exclui o antigo arquivo de retorno do Marka se existir. 
        /// A exclusão é necessária antes de gerar o novo arquivo, pois
        /// quando a lógica de pedir novo arquivo de retorno for executada
        /// posteriormente, ela verificaria apenas se o arquivo retorno.txt 
        /// existe, sem conferir a data dele. Com a exclusão, garantimos
        /// que trará o retorno correto desta pontuação, e não de pontuações
        /// anteriores realizadas no mesmo dia.
        /// </summary>
        /// <param name="arquivoRetornoMarka">Caminho do arquivo de retorno</param>
        /// <param name="cancelamentoPontuacao">DEFINE SE ESTA CHAMADA PARA EXCLUIR O ARQUIVO DE RETORNO FOI REALIZADA POR UMA TENTATIVA DE ESTORNO DE PONTUAÇÃO. TRUE SIM; FALSE NAO.</param>
        /// <returns>ResultadoMetodo: Método resultado. Se OK, retorna sucesso. Se ERRO, retorna um objeto ResultadoMetodo informando o erro</returns>
        private ResultadoMetodo excluirArquivoRetornoMarka(string arquivoRetornoMarka, bool cancelamentoPontuacao)
        {
            // A missing file counts as success. Only a failed delete stops the operation, with a
            // message saying whether a score or a reversal was not done.
            if (File.Exists(arquivoRetornoMarka))
            {
                try
                {
                    File.Delete(arquivoRetornoMarka);
                }
                catch (Exception ex)
                {
                    string msgErro = $"ERRO ao tentar excluir o arquivo de retorno antigo do programa 'Linker' ({arquivoRetornoMarka}): {Util.GetExceptionDetails(ex)}";
                    Util.GerarLog(TiposLog.Erro, msgErro);
                    return new ResultadoMetodo(false, $"ATENÇÃO! Não foi possível excluir o arquivo de retorno do programa 'Linker' ({arquivoRetornoMarka}).\r\n\r\n{(cancelamentoPontuacao ? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada")} no programa '{nomeFantasiaPrograma}'!");
                }
            }
            return new ResultadoMetodo(true);
        }

        private ResultadoMetodo criarArquivoMarka(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao, out bool encontrouArquivoParadoPastaLinker)
        {
            encontrouArquivoParadoPastaLinker = false;

            // Uses the same folder setting as the reply, so Vendas.txt and retorno.txt share one
            // directory. The folder is created if missing, and any failure to access it returns
            // before anything is written.
            string caminhoPasta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_PastaArquivoRetorno);
            try
            {
                if (!Directory.Exists(caminhoPasta))
                    Directory.CreateDirectory(caminhoPasta);
            }
            catch (Exception ex)
            {
                string msgErro = $"ERRO ao tentar acessar/criar a pasta do programa 'Linker' ({caminhoPasta}): {Util.GetExceptionDetails(ex)}";
                Util.GerarLog(TiposLog.Erro, msgErro);
                return new ResultadoMetodo(false, $"ATENÇÃO! Não foi possível acessar a pasta do programa 'Linker' ({caminhoPasta}).\r\n\r\n{(cancelamentoPontuacao ? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada")} no programa '{nomeFantasiaPrograma}'!");
            }

            string textoArquivoMarka = montarTextoArquivoMarka(dadosPontuacao, cancelamentoPontuacao);

            string caminhoArquivoMarka = Path.Combine(caminhoPasta, "Vendas.txt");
            // An existing Vendas.txt means the previous request was not consumed. The code waits a
            // fixed 5 seconds (50 sleeps of 100 ms, with no check in between). If the file is
            // still there, it is moved into vendasNaoLancadas under a name made of 'vendas' plus
            // the current time as ddMMyyyyHHmmss, and the folder is flagged as stale.
            if (File.Exists(caminhoArquivoMarka))
            {
                for (int i = 1; i <= 50; i++)
                    Thread.Sleep(100);

                if (File.Exists(caminhoArquivoMarka))
                {
                    string dirNL = Path.Combine(caminhoPasta, "vendasNaoLancadas");
                    if (!Directory.Exists(dirNL))
                        Directory.CreateDirectory(dirNL);

                    if (File.Exists(caminhoArquivoMarka))
                    {
                        try
                        {
                            File.Move(caminhoArquivoMarka, Path.Combine(dirNL, string.Format("vendas{0:ddMMyyyyHHmmss}.txt", DateTime.Now)));
                        }
                        catch (Exception ex)
                        {
                            Util.GerarLog(TiposLog.Erro, "ERRO ao tentar mover o arquivo de vendas Marka para a pasta de arquivos não processados: " + Util.GetExceptionDetails(ex));
                            // A failed move returns before writing, so the pending request is left
                            // in place and not overwritten.
                            return new ResultadoMetodo(false, $"ATENÇÃO! Não foi possível mover o arquivo da pontuação anterior para a pasta de arquivos não processados do programa 'Linker'.\r\n\r\n{(cancelamentoPontuacao ? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada")} no programa '{nomeFantasiaPrograma}'!");
                        }

                        encontrouArquivoParadoPastaLinker = true;
                    }
                }
            }

            // WriteAllText replaces any file already at this path; this is why a pending request
            // is moved aside first.
            File.WriteAllText(caminhoArquivoMarka, textoArquivoMarka);

            string msgRetorno = null;
            // The stale-folder warning travels on a successful result, so the sale goes on while
            // the operator is alerted.
            if (encontrouArquivoParadoPastaLinker)
                msgRetorno = $"ATENÇÃO! O programa 'Linker', responsável pelo funcionamendo do cartão {nomeFantasiaPrograma}, aparentemente está parado ou com algum problema.\r\n\r\nPor favor, verifique a situação do programa para que a pontuação das vendas não seja perdida.";

            return new ResultadoMetodo(true, msgRetorno);
        }

        /// <summary>
        /// Builds one request line per points entry, with fields joined by ';' and lines joined by
        /// CRLF, without a trailing line break. An empty ItensPontuacao produces an empty file.
        /// </summary>
        private string montarTextoArquivoMarka(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            List<string> linhasArquivoMarka = new List<string>();
            List<string> itensLinha = new List<string>();

            Data.Venda venda = dadosPontuacao.Venda;
            // The extra trailing fields are added only when the setting is exactly lowercase 's'.
            bool usarPadraoCamposAdicionaisMarka = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_Usar_Campos_Adicionais_Padrao_Markapos) == "s";

            // One payment description is used for the whole sale: the shared description when all
            // payments match, 'Diversos' as soon as two differ, or empty when there are no
            // payments. Example: cash plus card gives 'Diversos'.
            string formaPagamento = string.Empty;
            foreach (Data.Pagamento pagto in dadosPontuacao.Venda.Pagamentos)
            {
                if (Util.IsNullOrTrimEmpty(formaPagamento))
                    formaPagamento = pagto.FormaPagamento.Descricao;
                else if (formaPagamento != pagto.FormaPagamento.Descricao)
                {
                    formaPagamento = "Diversos";
                    break;
                }
            }

            foreach (ItemPontuacaoProgramaFidelidade itemPontuacao in dadosPontuacao.ItensPontuacao)
            {
                ItemVenda iv = itemPontuacao.ItemVenda;

                itensLinha.Clear();

                // Operation code: 2 for a reversal, 1 for a normal score.
                if (cancelamentoPontuacao)
                    itensLinha.Add("2");
                else
                    itensLinha.Add("1");

                // Date and time come from the start of the sale, not from the moment the file is
                // written.
                itensLinha.Add(venda.DataHoraInicioOperacaoCPU.ToString("ddMMyyyy"));
                itensLinha.Add(venda.DataHoraInicioOperacaoCPU.ToString("HHmmss"));
                // The card or CPF/CNPJ is reduced to letters and digits, so punctuation is not
                // sent.
                itensLinha.Add(Util.ObterApenasLetrasENumeros(dadosPontuacao.NumeroCartao));
                // The COO is zero-padded to six digits; for example, 123 becomes 000123.
                itensLinha.Add(venda.NumeroCOO.ToString("000000"));

                string codigoBarra = null;

                // The product's first barcode is used when the product is persisted (Id > 0) and
                // that barcode is not blank; otherwise the item's fiscal code is sent.
                if (iv.Produto != null && iv.Produto.Id > 0 && !Util.IsNullOrEmpty(iv.Produto.CodigosBarras) && !Util.IsNullOrTrimEmpty(iv.Produto.CodigosBarras.ElementAt(0).CodigoBarra))
                    codigoBarra = iv.Produto.CodigosBarras.ElementAt(0).CodigoBarra;
                else
                    codigoBarra = iv.CodigoFiscal;

                itensLinha.Add(codigoBarra);
                itensLinha.Add(iv.DescricaoItem);
                // Quantity is written with three decimals, and value and points with two; the
                // points are this item's share as computed in ExecutarOperacoesFimVenda.
                itensLinha.Add(Util.ToString(iv.Quantidade, "0.000", true));
                itensLinha.Add(Util.ToString(iv.ValorTotal, "0.00", true));
                itensLinha.Add(Util.ToString(itemPontuacao.QtdPontos, "0.00", true));
                itensLinha.Add(formaPagamento);

                string matriculaAtendente = string.Empty;
                // The item's attendant code is used only when the attendant is persisted and has a
                // positive code; otherwise the code of the cashier currently responsible for the
                // till is sent.
                if (iv.Atendente != null && iv.Atendente.Id > 0 && iv.Atendente.Codigo > 0)
                    matriculaAtendente = iv.Atendente.Codigo.ToString();
                else
                    matriculaAtendente = dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo.ToString();

                itensLinha.Add(matriculaAtendente);
                // Five empty placeholders keep the optional fields below at fixed positions in the
                // line.
                itensLinha.Add(string.Empty); //15 - Custo
                itensLinha.Add(string.Empty); //16 - Lote
                itensLinha.Add(string.Empty); //17 - Usar Programação
                itensLinha.Add(string.Empty); //18 - Critica Ruptura
                itensLinha.Add(string.Empty); //19 - Soma Qt. Ruptura

                if (usarPadraoCamposAdicionaisMarka)
                {
                    // The optional block holds the company id, the ECF number (0 when the sale has
                    // no persisted ECF), the cashier's code, and the vehicle plate reduced to
                    // letters and digits.
                    itensLinha.Add(Sistema.IdEmpresa.ToString()); //"COD_EMPRESA"            		
                    short numeroPDV = 0;
                    if (dadosPontuacao.Venda.ECF != null && dadosPontuacao.Venda.ECF.Id > 0)
                        numeroPDV = dadosPontuacao.Venda.ECF.NumeroECF;

                    itensLinha.Add(numeroPDV.ToString()); //"CAIXA_ID"						

                    Data.Funcionario atendente = dadosPontuacao.Venda.Caixa.ResponsavelAtual;
                    // A cashier loaded without its code is fetched from the database. Copying the
                    // code back onto ResponsavelAtual means that, when the stored code is
                    // non-zero, later items in this loop skip the lookup.
                    if (atendente.Codigo == 0 && atendente.Id > 0)
                    {
                        atendente = DAO.RecuperarUnico<Data.Funcionario>(atendente.Id);
                        dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo = atendente.Codigo;
                    }

                    itensLinha.Add(atendente.Codigo.ToString()); //"CAIXERO_ID"					
                    itensLinha.Add(Util.ObterApenasLetrasENumeros(dadosPontuacao.Venda.PlacaVeiculo)); //PLACA DO VEÍCULO
                }

                linhasArquivoMarka.Add(string.Join(";", itensLinha));
            }

            return string.Join("\r\n", linhasArquivoMarka);
        }

        /// <summary>
        /// Executa o envio/estorno de pontuação para o programa de fidelidade
        /// </summary>
        /// <param name="dadosPontuacao">Dados que contêm as informações da pontuação</param>
        /// <returns>ResultadoMetodo: Método resultado. Se OK, retorna sucesso. Se ERRO, retorna um objeto ResultadoMetodo informando o erro</returns>
        public ResultadoMetodo EnviarEstornoPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            // A reversal writes the request with operation code 2 through the two-argument
            // overload. It neither deletes nor waits for a reply, and the stale-folder flag is
            // dropped, though its warning message still comes back in the result.
            return criarArquivoMarka(dadosPontuacao, true);
        }

        /// <summary>
        /// Overload for callers that do not need to know whether a pending request was moved aside.
        /// </summary>
        private ResultadoMetodo criarArquivoMarka(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            bool encontrouArquivoParadoNaPasta;
            return criarArquivoMarka(dadosPontuacao, cancelamentoPontuacao, out encontrouArquivoParadoNaPasta);
        }

        /// <summary>
        /// Executa as operações de validação e processamento do programa de fidelidade no início da venda
        /// </summary>
        /// <param name="cpfCnpj_jaInformado">OPCIONAL - Número do CPF/CNPJ que já veio pré-informado para o processamento do programa</param>
        /// <returns>Instância de PontuacaoProgramaFidelidade para uso no processamento</returns>
        public PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            // The loop repeats only when the dialog is confirmed with an empty value. A cancel or
            // any other non-OK result leaves dadosPontuacao null, and null is returned.
            bool repetirOperacoes = false;
            PontuacaoProgramaFidelidade dadosPontuacao = null;


            do
            {
                repetirOperacoes = false;

                dadosPontuacao = null;

                //NumeroCartao
                RetornoComunicacaoUsuario retornoDialogos = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(this.nomeFantasiaPrograma,
                        "Informe o número do cartão '" + this.nomeFantasiaPrograma + "'\r\nou o CPF/CNPJ do cliente",
                        false, 0, null, null, 1, 20,
                        true, false, Util.ToDouble(cpfCnpj_jaInformado), true);
                if (retornoDialogos.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    if (Util.IsNullOrTrimEmpty((retornoDialogos.Conteudo).ToString()))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o número do cartão '" + this.nomeFantasiaPrograma + "', ou o CPF/CNPJ do cliente", TiposMensagem.Atencao);
                        repetirOperacoes = true;
                    }
                    else
                    {
                        // A new instance is created only when a value was entered. NumeroCartao
                        // keeps the text as typed, or the pre-informed text when the value was
                        // kept; it is reduced to letters and digits later, when the request file
                        // is built.
                        dadosPontuacao = new PontuacaoProgramaFidelidade(this.tipoProgramaFidelidade);
                        dadosPontuacao.NumeroCartao = (retornoDialogos.Conteudo).ToString();
                        if (!Util.IsNullOrTrimEmpty(cpfCnpj_jaInformado) && Util.ToDouble(dadosPontuacao.NumeroCartao) == Util.ToDouble(cpfCnpj_jaInformado))
                            dadosPontuacao.NumeroCartao = cpfCnpj_jaInformado;
                    }
                }
            } while (repetirOperacoes);

            return dadosPontuacao;
        }

        /// <summary>
        /// Executa as operações de validação e processamento do programa de fidelidade ao fim da venda
        /// </summary>
        /// <param name="venda">Venda que iniciou o processo de validação</param>
        /// <param name="itensPassiveisPontuacao">Lista com os itens que podem ser pontuados para o programa de fidelidade</param>
        /// <param name="dadosPontuacaoEmAndamento">Dados da pontuação da venda que está sendo processada</param>
        /// <returns>Dados da pontuação para lançar na venda</returns>
        public PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Data.Venda venda, List<ItemVenda> itensPassiveisPontuacao, PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {
            // Null, as returned by ExecutarOperacoesInicioVenda when no card was entered, is
            // passed straight through and no items are scored.
            if (dadosPontuacaoEmAndamento == null)
                return null;

            foreach (ItemVenda iv in itensPassiveisPontuacao)
            {
                //buscar pontos da marka do item para adicionar na pontuação.
                double qtdPontosCalculado = calcularPontuacaoItemVenda(iv);
                // Items worth zero or fewer points are left out, so they never reach the request
                // file or the printed total.
                if (qtdPontosCalculado <= 0)
                    continue;


                ItemPontuacaoProgramaFidelidade item = new ItemPontuacaoProgramaFidelidade();
                item.ItemVenda = iv;
                item.NumeroItem = iv.NumeroItem;
                item.QtdPontos = qtdPontosCalculado;

                // Each entry links back to its parent and is appended to the existing list;
                // duplicates are not checked, so a second call with the same instance adds the
                // items again.
                item.PontuacaoProgramaFidelidade = dadosPontuacaoEmAndamento;
                dadosPontuacaoEmAndamento.ItensPontuacao.Add(item);
            }

            return dadosPontuacaoEmAndamento;
        }

        /// <summary>
        /// Calcula a pontuação para um item da venda
        /// </summary>
        /// <param name="iv">Item da venda</param>
        /// <returns>Quantidade de pontos</returns>
        private double calcularPontuacaoItemVenda(ItemVenda iv)
        {
            // Points equal the item total times the conversion factor, rounded to two decimals.
            // The factor is always 1, so an item totalling 19.90 scores 19.9 points.
            double fatorConversaoRuntime = obterFatorConversaoPontos(iv);
            return Math.Round(iv.ValorTotal * fatorConversaoRuntime, 2);
        }

        private double obterFatorConversaoPontos(ItemVenda iv)
        {
            return 1;
        }

        /// <summary>
        /// Analisa se a venda pode ou não ser pontuada pelo programa de fidelidade
        /// </summary>
        /// <param name="venda">Venda a ser analisada</param>
        /// <param name="inicioVenda">Define se é o inicio ou fim de uma venda</param>
        public ResultadoMetodo AnalisarPermissaoPontuacao(Data.Venda venda, bool inicioVenda)
        {
            // At sale start only coupon sales and returns qualify, and the refusal carries no
            // message.
            if (inicioVenda)
            {
                if (venda.TipoVenda != TiposVenda.VendaCupom && venda.TipoVenda != TiposVenda.Devolucao)
                    return new ResultadoMetodo(false);
            }
            else
            {
                // At sale end, a payment detected by ContemPagamentoCartaFrete or
                // ContemPagamentoNotaPrazo blocks scoring unless the credit-sale setting is
                // exactly 's'.
                if ((PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()) || PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList())) && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Programa_Fidelidade_Buscar_Pontuacao_A_Prazo) != "s")
                    return new ResultadoMetodo(false, $"Esta venda não pode ser pontuada no programa '{this.nomeFantasiaPrograma}', pois contém pagamento a prazo");
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Recupera o tipo de programa de fidelidade implementado nesta classe
        /// </summary>
        /// <returns>Tipo do programa</returns>
        public ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return this.tipoProgramaFidelidade;
        }

        /// <summary>
        /// Recupera o nome fantasia do programa de fidelidade implementado nesta classe
        /// </summary>
        /// <returns>Nome fantasia</returns>
        public string ObterNomeFantasia()
        {
            // The configured name appears here only after ValidarConfiguracao or Iniciar has run;
            // before that it is the default.
            return this.nomeFantasiaPrograma;
        }

        /// <summary>
        /// Monta o texto de pontuação para ser impresso no cupom fiscal ao fim da venda
        /// </summary>
        /// <param name="pontuacao">Pontuação do cliente</param>
        /// <returns>Texto de impressão para a venda no cupom</returns>
        public List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            // Returns the lines EnviarPontuacao added. The list stays empty with a zero timeout or
            // when the points total is zero.
            return pontuacao.LinhasTextoPontuacao;
        }

        /// <summary>
        /// Executa o envio/estorno de pontuação dos itens das vendas efetuadas em um determinado período para o programa de fidelidade
        /// </summary>
        /// <param name="periodo">Período</param>
        /// <param name="numeroPDV">Número do PDV que efetuou a impressão</param>
        /// <returns>ResultadoMetodo: Método resultado. Se OK, retorna sucesso. Se ERRO, retorna um objeto ResultadoMetodo informando o erro</returns>
        public ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
        	return new ResultadoMetodo(true);
        }

        public ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Executa o envio/estorno de pontuação de período que estiver pendente em background
        /// </summary>
        /// <param name="numeroPDV">Número do PDV que efetuou a impressão</param>
        /// <returns>ResultadoMetodo: Método resultado. Se OK, retorna sucesso. Se ERRO, retorna um objeto ResultadoMetodo informando o erro</returns>        
        public ResultadoMetodo ExecutarEnvioPeriodicoPontuacaoEmBackground(int numeroPDV)
        {
            return new ResultadoMetodo(true);
        }
    }
}
