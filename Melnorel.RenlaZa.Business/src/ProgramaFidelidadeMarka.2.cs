/*
 * Scores a sale in an external loyalty program by exchanging text files in a configured folder. At
 * the start of a sale the code asks for a card number. At the end it turns each eligible item into
 * points, at one point per currency unit. EnviarPontuacao deletes any old reply file, writes the
 * sales file and polls for the reply. It then adds receipt lines to the same
 * PontuacaoProgramaFidelidade that ObterTextoImpressaoCupomFiscal later returns. A reversal only
 * writes the sales file, marked with operation type "2", and waits for no reply. The display name
 * is shared state: it starts as a default and is replaced from configuration by
 * ValidarConfiguracao or Iniciar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.IO;
using System.Threading;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    internal class ProgramaFidelidadeMarka : IProgramaFidelidade
    {
        /// <summary>
        /// Fixed program type, returned by ObterTipoProgramaFidelidade and given to each
        /// PontuacaoProgramaFidelidade created when a sale starts.
        /// </summary>
        private ProgramasFidelidade tipoProgramaFidelidade = ProgramasFidelidade.Marka;
        /// <summary>
        /// Display name used in every message and receipt line; it keeps this default until a
        /// non-blank configured name is read.
        /// </summary>
        private string nomeFantasiaPrograma = "Marka";

        #region IProgramaFidelidade Members

        /// <summary>
        /// Only checks the exchange folder; unlike criarArquivoMarka, it never creates a missing
        /// folder and instead reports failure.
        /// </summary>
        public ResultadoMetodo ValidarConfiguracao()
        {
            // The name is read first so that the failure message below already shows the
            // configured display name.
            string nomeFantasia = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_NomeFantasiaProgramaFidelidade);
            if (!nomeFantasia.IsNullOrTrimEmpty())
                this.nomeFantasiaPrograma = nomeFantasia;

            //Verificar se pasta existe
            string caminhoPastaMarka = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_PastaProgramaFidelidadeMarka);
            if (caminhoPastaMarka.IsNullOrTrimEmpty() || !Directory.Exists(caminhoPastaMarka))
                return new ResultadoMetodo(false, "ATENÇÃO! A pasta do programa 'Linker' não existe ou não foi configurada corretamente.\r\nO programa '" + this.nomeFantasiaPrograma + "' não poderá ser ativado.\r\n\r\nPor favor, revise as configurações do sistema.");

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Efetua operações na inicialização do módulo.
        /// </summary>
        /// <returns>True em caso de sucesso, false em caso de erro</returns>
        public ResultadoMetodo Iniciar()
        {
            string nomeFantasia = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_NomeFantasiaProgramaFidelidade);
            if (!nomeFantasia.IsNullOrTrimEmpty())
                this.nomeFantasiaPrograma = nomeFantasia;

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Efetua operações na finalização de venda para pontuar os produtos passíveis de pontuação.
        /// </summary>
        /// <returns>True em caso de sucesso, false em caso de erro</returns>
        public ResultadoMetodo EnviarPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            // The same reply path is deleted before sending and then polled after sending, so both
            // steps must use this one value.
            string caminhoArquivoRetornoMarka = Path.Combine(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_PastaProgramaFidelidadeMarka), "retorno.txt");

            //Exclui o arquivo de retorno, caso exista
            ResultadoMetodo resMet = this.excluirArquivoRetornoMarka(caminhoArquivoRetornoMarka, false);
            // The old reply has to be gone before sending, because the wait below only checks
            // whether the file exists, and a leftover reply would be taken as this sale's answer.
            if (!resMet.Sucesso)
                return resMet;

            //Criar o arquivo na pasta do Marka
            resMet = this.criarArquivoMarka(dadosPontuacao, false, out bool gravarPontuacaoOffline);
            if (!resMet.Sucesso)
                return resMet;

            // The flag is set when an unconsumed sales file from an earlier sale had to be moved
            // aside, so no reply is awaited and only an "offline" line is added. resMet still
            // holds success, together with the warning text from criarArquivoMarka.
            if (gravarPontuacaoOffline)
            {
                dadosPontuacao.LinhasTextoPontuacao.Add(string.Format("{0} offline", this.nomeFantasiaPrograma));
            }
            else
            {
                //Aguarda o retorno do Marka
                resMet = this.aguardarArquivoRetornoMarka(caminhoArquivoRetornoMarka, ref dadosPontuacao);
            }
            return resMet;
        }

        private ResultadoMetodo aguardarArquivoRetornoMarka(string arquivoRetornoMarka, ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            // The setting is in seconds: 10 becomes 10000 ms, which is at most 20 polls of 500 ms.
            // A result of zero or less skips the wait and returns success without adding any
            // receipt line.
            int timeoutTerminara = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_TempoMaxRespostaProgramaFidelidadeMarka)) * 1000;
            if (timeoutTerminara <= 0)
                return new ResultadoMetodo(true);
            int msAguardaIteracao = 500;
            int msTempoCorridoEspera = 0;
            //Aguarda criar arquivo de retorno
            do
            {
                // The sleep comes before the first check, so the wait is at least 500 ms even if
                // the reply is already there. Elapsed time is the sum of the sleeps, not a clock
                // reading.
                Thread.Sleep(msAguardaIteracao);
                msTempoCorridoEspera += msAguardaIteracao;
            } while (!File.Exists(arquivoRetornoMarka) && msTempoCorridoEspera < timeoutTerminara);

            //Caso não exista, houve algum problema
            if (!File.Exists(arquivoRetornoMarka))
            {
                // A timeout is not an error: the sale goes on and the receipt only says the
                // program is offline.
                dadosPontuacao.LinhasTextoPontuacao.Add(string.Format("{0} offline", this.nomeFantasiaPrograma));
                return new ResultadoMetodo(true);
            }
            else
            {
                Thread.Sleep(100);    //Aguarda 100ms apenas para garantir que o arquivo está liberado
            }

            //O programa Marka não exclui o arquivo de retorno que cria, devendo ser excluído pelo sistema de origem
            bool excluiu = false;
            // The read is tried at most twice, with a 200 ms pause before the second try. Here
            // excluiu marks a successful read, and this method never deletes the reply file; the
            // next EnviarPontuacao call does that.
            int tentativas = 0;
            string conteudoArquivoRetornoMarka = null;
            do
            {
                excluiu = false;
                tentativas++;
                if (tentativas > 1)
                    Thread.Sleep(200);
                try
                {
                    conteudoArquivoRetornoMarka = File.ReadAllText(arquivoRetornoMarka, Encoding.UTF7);
                    excluiu = true;
                }
                catch(Exception ex) 
                {
                    Util.GerarLog(TiposLog.TiposLog_ERP, string.Format("ERRO na leitura do arquivo de retorno do Marka (tentativa {0}): {1}", tentativas, ex.GetExceptionDetails()));
                }
            } while (!excluiu && tentativas < 2);

            // Unlike a timeout, an unreadable reply is reported as a failure.
            if (!excluiu)
            {
                return new ResultadoMetodo(false, string.Format("Não foi possível ler o arquivo de retorno do programa '{0}'", this.nomeFantasiaPrograma));
            }

            //Exemplos de leitura do arquivo de retorno do Marka
            //0;003,00
            //1;PONTOS JA ENTREGUES NO DIA;003,00

            //Lê as colunas do arquivo de retorno do Marka
            string[] colunasRetornoMarka = conteudoArquivoRetornoMarka.Split(';');
            // Both sample forms have at least two fields. An empty file splits into a single empty
            // field and is rejected here.
            if (colunasRetornoMarka.Length < 2)
                return new ResultadoMetodo(false, string.Format("Conteúdo inválido no arquivo de retorno do programa '{0}'", this.nomeFantasiaPrograma));

            //Obtém o número máximo de caracteres aceito pela impressora para imprimir a linha de descrição
            int maximoCaracteressImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            //0 ou 1: foi realizada a pontuação
            //Outros números: houve um erro ou alerta no programa Marka
            int codRetornoMarka = colunasRetornoMarka[0].ToInt32();
            // Codes 0 and 1 both count as scored. Any other code, such as 5, gives "Cartao <name>
            // <card> (Cod.Erro: 5)", which drops the "Cartao" prefix and shortens "Cod.Erro" when
            // it is wider than the printer. The shorter form is added even if it still does not
            // fit.
            if (codRetornoMarka != 0 && codRetornoMarka != 1)
            {
                string linhaPontuacaoMarka = string.Format("Cartao {0} {1} (Cod.Erro: {2})", this.nomeFantasiaPrograma, dadosPontuacao.NumeroCartao, codRetornoMarka);
                if (linhaPontuacaoMarka.Length > maximoCaracteressImpressao)
                {
                    linhaPontuacaoMarka = string.Format("{0} {1} (Erro: {2})", this.nomeFantasiaPrograma, dadosPontuacao.NumeroCartao, codRetornoMarka);
                }
                dadosPontuacao.LinhasTextoPontuacao.Add(linhaPontuacaoMarka);
            }
            else
            {
                double qtdPontos = 0;
                // The points shown are summed from the locally computed items, not read from the
                // reply, and the total is rounded to two decimals at each step.
                foreach (ItemPontuacaoProgramaFidelidade ipp in dadosPontuacao.ItensPontuacao)
                    qtdPontos = Math.Round(qtdPontos + ipp.QtdPontos, 2);

                // A total of zero adds no receipt line, even when the reply reports success.
                if (qtdPontos > 0)
                {
                    double pontosCartao = 0;
                    // The balance is taken from the last field, so both reply forms print it.
                    if (colunasRetornoMarka.Length >= 2)
                        pontosCartao = Util.ToDouble(colunasRetornoMarka[colunasRetornoMarka.Length - 1]);
                    string linhaPontuacaoMarka;
                    // Each fallback is used only while the line is still too wide: first the
                    // "Cartao" prefix goes, then the card number, then the balance. The last form
                    // is added whatever its length.
                    if (pontosCartao > 0)
                    {
                        // The decimal point is replaced with a comma, and no fixed decimals are
                        // forced, so 12.5 points prints as "12,5" and 3 prints as "3".
                        linhaPontuacaoMarka = string.Format("Cartao {0} {1}: {2} pts (Saldo: {3})", this.nomeFantasiaPrograma, dadosPontuacao.NumeroCartao, qtdPontos.ToString().Replace(".", ","), pontosCartao.ToString().Replace(".", ","));
                        if (linhaPontuacaoMarka.Length > maximoCaracteressImpressao)
                        {
                            linhaPontuacaoMarka = string.Format("{0} {1}: {2} pts (Saldo: {3})", this.nomeFantasiaPrograma, dadosPontuacao.NumeroCartao, qtdPontos.ToString().Replace(".", ","), pontosCartao.ToString().Replace(".", ","));
                        }
                        if (linhaPontuacaoMarka.Length > maximoCaracteressImpressao)
                        {
                            linhaPontuacaoMarka = string.Format("{0}: {1} pts (Saldo: {2})", this.nomeFantasiaPrograma, qtdPontos.ToString().Replace(".", ","), pontosCartao.ToString().Replace(".", ","));
                        }
                        if (linhaPontuacaoMarka.Length > maximoCaracteressImpressao)
                        {
                            linhaPontuacaoMarka = string.Format("{0}: {1} pts", this.nomeFantasiaPrograma, qtdPontos.ToString().Replace(".", ","));
                        }
                    }
                    else
                    {
                        // Without a positive balance, the same shortening applies to a line that
                        // has no balance part.
                        linhaPontuacaoMarka = string.Format("Cartao {0} {1}: {2} pts", this.nomeFantasiaPrograma, dadosPontuacao.NumeroCartao, qtdPontos.ToString().Replace(".", ","));
                        if (linhaPontuacaoMarka.Length > maximoCaracteressImpressao)
                        {
                            linhaPontuacaoMarka = string.Format("{0} {1}: {2} pts", this.nomeFantasiaPrograma, dadosPontuacao.NumeroCartao, qtdPontos.ToString().Replace(".", ","));
                        }
                        if (linhaPontuacaoMarka.Length > maximoCaracteressImpressao)
                        {
                            linhaPontuacaoMarka = string.Format("{0}: {1} pts", this.nomeFantasiaPrograma, qtdPontos.ToString().Replace(".", ","));
                        }
                    }
                    dadosPontuacao.LinhasTextoPontuacao.Add(linhaPontuacaoMarka);
                }
            }

            // Reached after an error code as well, so the sale is never failed by the program's
            // own error codes.
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// A missing file counts as success; cancelamentoPontuacao only changes the wording of the
        /// failure message.
        /// </summary>
        private ResultadoMetodo excluirArquivoRetornoMarka(string arquivoRetornoMarka, bool cancelamentoPontuacao)
        {
            if (File.Exists(arquivoRetornoMarka))
            {
                try
                {
                    File.Delete(arquivoRetornoMarka);
                }
                catch (Exception ex)
                {
                    string txtEx = "ERRO ao tentar excluir o arquivo de retorno antigo do programa 'Linker' (" + arquivoRetornoMarka + "): " + ex.GetExceptionDetails();
                    Util.GerarLog(TiposLog.TiposLog_ERP, txtEx);
                    return new ResultadoMetodo(false, string.Format("ATENÇÃO! Não foi possível excluir o arquivo de retorno do programa 'Linker' ({0}).\r\n\r\n{1} no programa '{2}'!", arquivoRetornoMarka, (cancelamentoPontuacao ? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada"), this.nomeFantasiaPrograma));
                }
            }
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Makes sure the folder exists, moves aside any sales file that was not consumed, and
        /// writes the new one. The out flag becomes true only when such a leftover file was
        /// actually moved.
        /// </summary>
        private ResultadoMetodo criarArquivoMarka(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao, out bool encontrouArquivoParadoPastaLinker)
        {
            encontrouArquivoParadoPastaLinker = false;
            string caminhoPastaMarka = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_PastaProgramaFidelidadeMarka);
            try
            {
                if (!Directory.Exists(caminhoPastaMarka))
                {
                    Directory.CreateDirectory(caminhoPastaMarka);
                }
            }
            catch (Exception ex)
            {
                string txtEx = "ERRO ao tentar acessar/criar a pasta do programa 'Linker' (" + caminhoPastaMarka + "): " + ex.GetExceptionDetails();
                Util.GerarLog(TiposLog.TiposLog_ERP, txtEx);
                return new ResultadoMetodo(false, string.Format("ATENÇÃO! Não foi possível acessar a pasta do programa 'Linker' ({0}).\r\n\r\n{1} no programa '{2}'!", caminhoPastaMarka, (cancelamentoPontuacao ? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada"), this.nomeFantasiaPrograma));
            }

            string txtMarka = this.montarTextoArquivoMarka(dadosPontuacao, cancelamentoPontuacao);

            // The input file has a fixed name and is rewritten whole, so only one pending sale can
            // exist in the folder at a time.
            string caminhoArgumentos = Path.Combine(caminhoPastaMarka, "Vendas.txt");
            // A file already present means the external program has not yet picked up the previous
            // sale. The loop always sleeps the full 50 × 100 ms = 5 s, even if the file disappears
            // early; only after that is its presence checked again.
            if (File.Exists(caminhoArgumentos))
            {
                int mesperaTotal = 5000; //Aguarda 5s para mover o arquivo (caso o programa 'Linker' ainda esteja processando ele)
                int milisegsEspera = 100;
                for (int esp = 1; esp <= mesperaTotal / milisegsEspera; esp++)
                {
                    Thread.Sleep(milisegsEspera);
                }
                if (File.Exists(caminhoArgumentos))
                {
                    //Colocar uma pasta para guardar o arquivo
                    string pastaVendasGeradasPrograma = Path.Combine(caminhoPastaMarka, "vendasNaoLancadas");
                    if (!Directory.Exists(pastaVendasGeradasPrograma))
                    {
                        Directory.CreateDirectory(pastaVendasGeradasPrograma);
                    }

                    if (File.Exists(caminhoArgumentos))
                    {
                        try
                        {
                            // The moved copy is named with the current day, month, year, hour,
                            // minute and second, down to the second.
                            File.Move(caminhoArgumentos, Path.Combine(pastaVendasGeradasPrograma, string.Format("vendas{0:ddMMyyyyHHmmss}.txt", DateTime.Now)));
                        }
                        catch (Exception ex)
                        {
                            Util.GerarLog(TiposLog.TiposLog_ERP, "ERRO ao tentar mover o arquivo de vendas Marka para a pasta de arquivos não processados: " + ex.GetExceptionDetails());

                            return new ResultadoMetodo(false, string.Format("ATENÇÃO! Não foi possível mover o arquivo da pontuação anterior para a pasta de arquivos não processados do programa 'Linker'.\r\n\r\n{1} no programa '{2}'!", caminhoArgumentos, (cancelamentoPontuacao ? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada"), this.nomeFantasiaPrograma));
                        }

                        // This flag makes EnviarPontuacao skip the wait for a reply and print the
                        // program as offline.
                        encontrouArquivoParadoPastaLinker = true;
                    }
                }
            }
            // This write has no try block, so an I/O error here reaches the caller as an
            // exception, not as a failed ResultadoMetodo.
            File.WriteAllText(caminhoArgumentos, txtMarka);

            string msgGeralRenlaZa = null;
            if (encontrouArquivoParadoPastaLinker)
            {
                msgGeralRenlaZa = "ATENÇÃO! O programa 'Linker', responsável pelo funcionamendo do cartão " + this.nomeFantasiaPrograma + ", aparentemente está parado ou com algum problema.\r\n\r\nPor favor, verifique a situação do programa para que a pontuação das vendas não seja perdida.";
            }

            // Success is returned even after a leftover file was moved; the message is the warning
            // text in that case and null otherwise.
            return new ResultadoMetodo(true, msgGeralRenlaZa);
        }

        /// <summary>
        /// Builds one line per scored item, with fields joined by ";" and lines joined by CRLF, and
        /// no line break after the last line. With no scored items the result is an empty string.
        /// </summary>
        private string montarTextoArquivoMarka(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            List<string> linhasArquivo = new List<string>();
            List<string> linhasVendaAtual = new List<string>();

            Venda vendaPontuar = dadosPontuacao.Venda;

            // Only an exact lowercase "s" turns on the four extra fields at the end of each line.
            bool gerarDadosCaixaCupom = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_EnviarDadosCaixaCupomProgamaFidelidadeMarka) == "s";

            //Forma de pagamento da venda ("Diversos" quando houver mais de uma)
            string formaPredominanteVenda = string.Empty;
            // Payments "Dinheiro" and "Dinheiro" give "Dinheiro", while "Dinheiro" and "Pix" give
            // "Diversos". With no payments the field stays empty, and a blank description counts
            // as not yet set.
            foreach (var pagto in dadosPontuacao.Venda.Pagamentos)
            {
                if (formaPredominanteVenda.IsNullOrTrimEmpty())
                {
                    formaPredominanteVenda = pagto.FormaPagamento.Descricao;
                }
                else if (formaPredominanteVenda != pagto.FormaPagamento.Descricao)
                {
                    formaPredominanteVenda = "Diversos";
                    break;
                }
            }

            foreach (var itemPontuacao in dadosPontuacao.ItensPontuacao)
            {
                ItemVenda iv = itemPontuacao.ItemVenda;

                // The list is reused for each item, so it is cleared before each line is built.
                linhasVendaAtual.Clear();
                if (cancelamentoPontuacao)
                {
                    // The first field is the operation type: "2" for a reversal and "1" for
                    // scoring. Sale date, sale time, card number (letters and digits only) and COO
                    // follow it.
                    linhasVendaAtual.Add("2");
                }
                else
                {
                    linhasVendaAtual.Add("1");
                }
                linhasVendaAtual.Add(vendaPontuar.DataHoraInicioOperacaoCPU.ToString("ddMMyyyy"));
                linhasVendaAtual.Add(vendaPontuar.DataHoraInicioOperacaoCPU.ToString("HHmmss"));
                linhasVendaAtual.Add(dadosPontuacao.NumeroCartao.ObterApenasLetrasENumeros());
                // The COO is zero-padded to six digits, so 42 becomes "000042".
                linhasVendaAtual.Add(vendaPontuar.NumeroCOO.ToString("000000"));

                //Produto
                string codigoProduto = null;
                // Uses the first barcode of a saved product and falls back to the item's fiscal
                // code when there is no product, no id or no usable barcode.
                if (iv.Produto != null && iv.Produto.Id > 0 && !iv.Produto.CodigosBarras.IsNullOrEmpty() && !iv.Produto.CodigosBarras.ElementAt(0).CodigoBarra.IsNullOrTrimEmpty())
                {
                    codigoProduto = iv.Produto.CodigosBarras.ElementAt(0).CodigoBarra;
                }
                else
                {
                    codigoProduto = iv.CodigoFiscal;
                }
                linhasVendaAtual.Add(codigoProduto);
                linhasVendaAtual.Add(iv.DescricaoItem);   //Descrição do item
                linhasVendaAtual.Add(iv.Quantidade.ToString("0.000", true));
                linhasVendaAtual.Add(iv.ValorTotal.ToString("0.00", true));

                //Pontuação desse item de venda
                linhasVendaAtual.Add(itemPontuacao.QtdPontos.ToString("0.00", true));

                //Origem de venda
                linhasVendaAtual.Add(formaPredominanteVenda);

                //Código do funcionário atendente ou do caixa
                string codigoProfissional = string.Empty;
                // Uses the attendant's code when one is set and falls back to the code of the cash
                // register's current responsible person.
                if (iv.Atendente != null && iv.Atendente.Id > 0 && iv.Atendente.Codigo > 0)
                {
                    codigoProfissional = iv.Atendente.Codigo.ToString();
                }
                else
                {
                    codigoProfissional = dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo.ToString();
                }
                linhasVendaAtual.Add(codigoProfissional);
                // Five empty fields keep the positions fixed, so the optional register fields
                // below always start at the same column.
                linhasVendaAtual.Add(string.Empty);
                linhasVendaAtual.Add(string.Empty);
                linhasVendaAtual.Add(string.Empty);
                linhasVendaAtual.Add(string.Empty);
                linhasVendaAtual.Add(string.Empty);

                //Dados adicionais do caixa
                if (gerarDadosCaixaCupom)
                {
                    // The optional fields are, in order: company id, ECF number (0 when the sale
                    // has no ECF), responsible person's code and vehicle plate.
                    linhasVendaAtual.Add(Sistema.IdEmpresa.ToString());
                    short caixaECF = 0;
                    if (dadosPontuacao.Venda.ECF != null && dadosPontuacao.Venda.ECF.Id > 0)
                    {
                        caixaECF = dadosPontuacao.Venda.ECF.NumeroECF;
                    }
                    linhasVendaAtual.Add(caixaECF.ToString());
                    Funcionario responsavelCaixa = dadosPontuacao.Venda.Caixa.ResponsavelAtual;
                    // When the loaded person has an id but code 0, the record is fetched again and
                    // its code is copied back onto the sale's object, so later items find the code
                    // already set and skip the fetch.
                    if (responsavelCaixa.Codigo == 0 && responsavelCaixa.Id > 0)
                    {
                        responsavelCaixa = DAO.RecuperarUnico<Funcionario>(responsavelCaixa.Id);
                        dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo = responsavelCaixa.Codigo;
                    }
                    linhasVendaAtual.Add(responsavelCaixa.Codigo.ToString());
                    linhasVendaAtual.Add(dadosPontuacao.Venda.PlacaVeiculo.ObterApenasLetrasENumeros());
                }

                linhasArquivo.Add(string.Join(";", linhasVendaAtual));
            }

            return string.Join("\r\n", linhasArquivo);
        }

        /// <summary>
        /// A reversal writes a type "2" file only: it does not delete an old reply or wait for one,
        /// and the leftover-file warning comes back as the message.
        /// </summary>
        public ResultadoMetodo EnviarEstornoPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return this.criarArquivoMarka(dadosPontuacao, true);
        }

        private ResultadoMetodo criarArquivoMarka(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            // The out flag is discarded; callers of this overload only get the result and its
            // message.
            return this.criarArquivoMarka(dadosPontuacao, cancelamentoPontuacao, out bool encontrouArquivoParadoPastaLinker);
        }

        /// <summary>
        /// Asks again only when the answer is blank. A cancelled prompt leaves pontuacaoPF null, so
        /// the sale starts without scoring.
        /// </summary>
        public PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            //Obter o número do cartão
            bool repetirPerguntaCartao = false;
            PontuacaoProgramaFidelidade pontuacaoPF = null;
            do
            {
                repetirPerguntaCartao = false;
                pontuacaoPF = null;

                RetornoComunicacaoUsuario resSolCPFCNPJ = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(this.nomeFantasiaPrograma, "Informe o número do cartão '" + this.nomeFantasiaPrograma + "'\r\nou o CPF/CNPJ do cliente",
                    false, 0, null, null, 1, 20, true, false, cpfCnpj_jaInformado.ToDouble(), true);

                if (resSolCPFCNPJ.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    if (resSolCPFCNPJ.Conteudo.ToString().IsNullOrTrimEmpty())
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o número do cartão '" + this.nomeFantasiaPrograma + "', ou o CPF/CNPJ do cliente", TiposMensagem.TiposMensagem_Aviso);
                        repetirPerguntaCartao = true;
                    }
                    else
                    {
                        pontuacaoPF = new PontuacaoProgramaFidelidade(this.tipoProgramaFidelidade);
                        pontuacaoPF.NumeroCartao = resSolCPFCNPJ.Conteudo.ToString();
                        // When the entry equals the already known CPF/CNPJ as a number, the known
                        // string is kept, so its own formatting, such as leading zeros, is
                        // preserved.
                        if (!cpfCnpj_jaInformado.IsNullOrTrimEmpty() && pontuacaoPF.NumeroCartao.ToDouble() == cpfCnpj_jaInformado.ToDouble())
                            pontuacaoPF.NumeroCartao = cpfCnpj_jaInformado;
                    }
                }
            } while (repetirPerguntaCartao);
            return pontuacaoPF;
        }

        /// <summary>
        /// Adds items to the object passed in and returns that same object; if no scoring is in
        /// progress, it returns null and nothing is computed.
        /// </summary>
        public PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Venda venda, List<ItemVenda> itensPassiveisPontuacao, PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {
            //Obtem todos os itens que serão levados em consideração na pontuação
            //Caso não exista pontuação em andamento, não há o que pontuar
            if (dadosPontuacaoEmAndamento == null)
                return null;

            //Percorre cada item passível de pontuação
            foreach (ItemVenda iv in itensPassiveisPontuacao)
            {
                //Calcula a pontuação do item e coloca nos dados de pontuação
                double pontuacaoItem = this.calcularPontuacaoItemVenda(iv);
                // Items worth zero or fewer points get no entry, so they are neither sent in the
                // file nor counted on the receipt.
                if (pontuacaoItem <= 0)
                    continue;

                ItemPontuacaoProgramaFidelidade ip = new ItemPontuacaoProgramaFidelidade();
                ip.ItemVenda = iv;
                ip.NumeroItem = iv.NumeroItem;
                ip.QtdPontos = pontuacaoItem;
                ip.PontuacaoProgramaFidelidade = dadosPontuacaoEmAndamento;
                dadosPontuacaoEmAndamento.ItensPontuacao.Add(ip);
            }

            return dadosPontuacaoEmAndamento;
        }

        private double calcularPontuacaoItemVenda(ItemVenda iv)
        {
            double conversaoPontos = this.obterFatorConversaoPontos(iv);

            // With the factor below, points equal the item total rounded to two decimals, so a
            // total of 25.50 scores 25.5 points.
            double pontuacaoItem = Math.Round(iv.ValorTotal * conversaoPontos, 2);
            return pontuacaoItem;
        }

        /// <summary>
        /// Every item uses the same factor of 1.
        /// </summary>
        private double obterFatorConversaoPontos(ItemVenda iv)
        {
            return 1;
        }

        /// <summary>
        /// At the start of a sale, only ConsumidorFinal and ContraCheque sales may be scored, and a
        /// refusal carries no message. At the end, a sale is refused only when it has a frete or
        /// prazo payment and the setting is not "s".
        /// </summary>
        public ResultadoMetodo AnalisarPermissaoPontuacao(Venda venda, bool inicioVenda)
        {
            if (inicioVenda)
            {
                //Bloqueia a pontuação para vendas que não sejam do tipo consumidor final ou contra-cheque
                if (venda.TipoVenda != TiposVenda.ConsumidorFinal && venda.TipoVenda != TiposVenda.ContraCheque)
                {
                    return new ResultadoMetodo(false);
                }
            }
            else 
            {
                //Bloqueia a pontuação para vendas que contenham Cartão Frota ou Nota a Prazo (pagamentos que indicam que o cliente deve pagar depois)
                if (PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()) || PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()))
                {
                    //A opção de bloqueio ou não da pontuação fica num perfil lógico
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfisLogicos_PermitirPontuacaoVendaFinalizadaCartfrotaOuNotaPrazoMarka) != "s")
                    {
                        return new ResultadoMetodo(false, "Esta venda não pode ser pontuada no programa '" + this.nomeFantasiaPrograma + "', pois contém pagamento a prazo");
                    }
                }
            }

            return new ResultadoMetodo(true);
        }

        public ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return this.tipoProgramaFidelidade;
        }

        public string ObterNomeFantasia()
        {
            return this.nomeFantasiaPrograma;
        }

        public List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            // Returns the list itself, not a copy, so changes made by the caller show up in the
            // scoring data.
            return pontuacao.LinhasTextoPontuacao;
        }

        #endregion

        #region Retorno de pontuação em lote

        /// <summary>
        /// The batch methods do nothing and always report success.
        /// </summary>
        public ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            return new ResultadoMetodo(true);
        }

        #endregion
    }
}
