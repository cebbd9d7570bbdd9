/*
 * Connects a loyalty program to the point of sale and delivers its points as text files sent over
 * FTP. At the start of a sale the customer is asked for a card number or CPF, and at the end each
 * eligible item gets points. Batch sending writes one semicolon-separated file per effective sale
 * into a local folder, then uploads every file found there and deletes each one after its upload
 * succeeds. The display name, FTP fields and folder are shared instance state. ValidarConfiguracao
 * and Iniciar must both run before a batch send, because those fields start empty.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using System.IO;
using System.Linq;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    class ProgramaFidelidadeTimeCard : Melnorel.RenlaZa.Data.Interfaces.IProgramaFidelidade
    {
        /// <summary>
        /// Returned by ObterTipoProgramaFidelidade and stamped on every PontuacaoProgramaFidelidade
        /// created in ExecutarOperacoesInicioVenda.
        /// </summary>
        private Enum.ProgramasFidelidade tipoProgramaFidelidade = Enum.ProgramasFidelidade.TimeCard;

        /// <summary>
        /// Default display name used in prompts and messages; ValidarConfiguracao and Iniciar
        /// replace it when generic profile 7 holds a non-blank value.
        /// </summary>
        private string nomeFantasiaPrograma = "Time Card";

        /// <summary>
        /// The FTP address, user and password stay empty until ValidarConfiguracao fills them; the
        /// batch upload builds its FtpClient from them.
        /// </summary>
        private string enderecoFTP = String.Empty;

        private string usuarioFTP = String.Empty;

        private string senhaFTP = String.Empty;

        /// <summary>
        /// Local folder for the generated files; set only by Iniciar, to a "TimeCard" subfolder of
        /// the executable folder.
        /// </summary>
        private string pastaArquivos = String.Empty;

        /// <summary>
        /// Fails with a user message if any of the three FTP settings is blank; the display name is
        /// still updated first, so the message shows the configured name.
        /// </summary>
        public Data.ResultadoMetodo ValidarConfiguracao()
        {
            string nomeFantasiaAlterado = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PerfilGenericoFidelidade7);

            if (!Util.IsNullOrTrimEmpty(nomeFantasiaAlterado))
                this.nomeFantasiaPrograma = nomeFantasiaAlterado;
            
            this.enderecoFTP = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PerfilGenericoFidelidade4);
            this.usuarioFTP = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PerfilGenericoFidelidade5);
            this.senhaFTP = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PerfilGenericoFidelidade6);

            if (Util.IsNullOrTrimEmpty(this.enderecoFTP) || Util.IsNullOrTrimEmpty(this.usuarioFTP) || Util.IsNullOrTrimEmpty(this.senhaFTP))
            {
                return new Data.ResultadoMetodo(false, "ATENÇÃO! Os dados para acesso ao servidor FTP do programa '" + this.nomeFantasiaPrograma + "' não foram configurados.\r\n" +
                    "O programa '" + this.nomeFantasiaPrograma + "' não poderá ser ativado.\r\n\r\n" +
                    "Por favor, revise as configurações do sistema.");
            }

            if (!this.enderecoFTP.Contains("://"))
                this.enderecoFTP = "ftp://" + this.enderecoFTP;

            // The password is decrypted in place. Each call re-reads the stored value from the
            // profile first, so calling this again does not decrypt twice.
            this.senhaFTP = Sistema.DescriptografarSenha(this.senhaFTP);

            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo Iniciar()
        {
            string nomeFantasiaAlterado = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PerfilGenericoFidelidade7);

            if (!Util.IsNullOrTrimEmpty(nomeFantasiaAlterado))
                this.nomeFantasiaPrograma = nomeFantasiaAlterado;

            this.pastaArquivos = Path.Combine(Util.PastaExecutavel, "TimeCard");

            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo EnviarPontuacao(ref Data.PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new Data.ResultadoMetodo(true);
        }

        /// <summary>
        /// Writes one file for a sale into pastaArquivos and returns the file name as the result's
        /// extra value. The folder is created on demand; a failure there is logged and returned,
        /// and the message says whether a reversal or a scoring was not done.
        /// </summary>
        private Data.ResultadoMetodo criarArquivoTimeCard (Data.PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            try
            {
                if (!Directory.Exists(this.pastaArquivos))
                {
                    Directory.CreateDirectory(this.pastaArquivos);
                }
            }
            catch (Exception e)
            {
                string txtErro = "ERRO ao tentar acessar/criar a pasta do programa 'Time Card' (" + this.pastaArquivos + "): " + Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.FinanceiroCheques, txtErro);

                return new Data.ResultadoMetodo(false, String.Format("ATENÇÃO! Não foi possível acessar a pasta do programa '{0}' ({1}).\r\n\r\n{2} no programa '{0}'!", this.nomeFantasiaPrograma, this.pastaArquivos,
                    cancelamentoPontuacao? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada"));
            }

            string texto = montarTextoArquivoTimeCard(dadosPontuacao, cancelamentoPontuacao);

            // The name is made from the operation, the terminal number and a document tag.
            // Example: a fiscal coupon with number 1234 on terminal 3 gives
            // "Venda_PDV3_COO1234.txt". A sale with no fiscal number and Id 98 gives
            // "Venda_PDV3_ID98.txt". Other document types use NomeTipoDocumentoFiscal in place of
            // "COO".
            var nomeArquivo = String.Format("{0}_PDV{1}_{2}{3}.txt",
                cancelamentoPontuacao? "CancVenda" : "Venda", Sistema.NumeroTerminal, 
                (dadosPontuacao.Venda.NumeroDocumentoFiscal > 0? ((dadosPontuacao.Venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.CupomFiscal || dadosPontuacao.Venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.NaoInformado)? "COO" : dadosPontuacao.Venda.NomeTipoDocumentoFiscal) : "ID"), 
                (dadosPontuacao.Venda.NumeroDocumentoFiscal > 0? dadosPontuacao.Venda.NumeroDocumentoFiscal : dadosPontuacao.Venda.Id));

            // WriteAllText replaces an existing file of the same name, so a sale resent before
            // upload overwrites its earlier file instead of adding a second one.
            File.WriteAllText(Path.Combine(pastaArquivos, nomeArquivo), texto);

            return new Data.ResultadoMetodo(true, null, nomeArquivo);
        }

        /// <summary>
        /// Builds one line per scored item, with 21 fields separated by ";". The order of the Add
        /// calls below sets the field positions, so adding, removing or moving a field changes the
        /// file layout. With no scored items the result is an empty string.
        /// </summary>
        private string montarTextoArquivoTimeCard(Data.PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            List<string> linhasArquivo = new List<string>();
            List<string> campos = new List<string>();

            Data.Venda venda = dadosPontuacao.Venda;

            string descFormasPagamento = String.Empty;

            // Takes the first non-blank payment description. If any later payment differs, the
            // value becomes "Diversos" and the loop stops. It stays empty when there are no
            // payments.
            foreach (Data.Pagamento pag in dadosPontuacao.Venda.Pagamentos)
            {
                if (Util.IsNullOrTrimEmpty(descFormasPagamento))
                {
                    descFormasPagamento = pag.FormaPagamento.Descricao;
                }
                else if (descFormasPagamento != pag.FormaPagamento.Descricao)
                {
                    descFormasPagamento = "Diversos";
                    break;
                }
            }

            foreach (Data.ItemPontuacaoProgramaFidelidade iPont in dadosPontuacao.ItensPontuacao)
            {
                Data.ItemVenda iven = iPont.ItemVenda;

                campos.Clear();
                // The first field is the operation code: "2" for a reversal, "1" for a scoring.
                if (cancelamentoPontuacao)
                {
                    campos.Add("2");
                }
                else
                {
                    campos.Add("1");
                }

                campos.Add(venda.DataHoraInicioOperacaoCPU.ToString("ddMMyyyy"));
                campos.Add(venda.DataHoraInicioOperacaoCPU.ToString("HHmmss"));

                // Only letters and digits are kept. The value is then zero-padded to 11 if it
                // passes the CPF check, or else to 14 if it passes the CNPJ check. Otherwise it is
                // written as entered. Example: "123.456.789-09" becomes "12345678909", and a
                // 10-digit CPF gains one leading zero.
                string numeroCartaoSemCaracteresEspeciais = Util.ObterApenasLetrasENumeros(dadosPontuacao.NumeroCartao);
                if (numeroCartaoSemCaracteresEspeciais.Length <= 11 && Util.CPFValido(numeroCartaoSemCaracteresEspeciais.PadLeft(11, '0')))
                {
                    numeroCartaoSemCaracteresEspeciais = numeroCartaoSemCaracteresEspeciais.PadLeft(11, '0');
                }
                else  if (numeroCartaoSemCaracteresEspeciais.Length < 14 && Util.CNPJValido(numeroCartaoSemCaracteresEspeciais.PadLeft(14, '0')))
                {
                    numeroCartaoSemCaracteresEspeciais = numeroCartaoSemCaracteresEspeciais.PadLeft(14, '0');
                }
                campos.Add(numeroCartaoSemCaracteresEspeciais);

                // Six-digit zero-padded fiscal document number. It is written even when it is 0,
                // unlike the file name, which then falls back to the sale Id.
                campos.Add(venda.NumeroDocumentoFiscal.ToString("000000"));

                string codigoBarras = null;
                // Uses the product's first barcode when the product is registered and that barcode
                // is non-blank. Otherwise it falls back to the item's fiscal code.
                if (iven.Produto != null && iven.Produto.Id > 0 && !iven.Produto.CodigosBarras.IsNullOrEmpty() && !iven.Produto.CodigosBarras.ElementAt(0).CodigoBarra.IsNullOrTrimEmpty())
                {
                    codigoBarras = iven.Produto.CodigosBarras.ElementAt(0).CodigoBarra;
                }
                else
                {
                    codigoBarras = iven.CodigoFiscal;
                }
                campos.Add(codigoBarras);

                campos.Add(iven.DescricaoItem);
                campos.Add(Util.ToString(iven.Quantidade, "0.000", true));
                campos.Add(Util.ToString(iven.ValorTotal, "0.00", true));
                campos.Add(Util.ToString(iPont.QtdPontos, "0.00", true));
                campos.Add(descFormasPagamento);

                string codigoFrentista = String.Empty;
                // Uses the attendant's code when the item has a registered attendant with a
                // positive code. Otherwise it uses the code of the cashier's current responsible
                // person, which is also written again two fields later.
                if (iven.Atendente != null && iven.Atendente.Id > 0 && iven.Atendente.Codigo > 0)
                {
                    codigoFrentista = iven.Atendente.Codigo.ToString();
                }
                else
                {
                    codigoFrentista = dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo.ToString();
                }
                campos.Add(codigoFrentista);

                // Five empty placeholder fields keep the positions of the fields that follow.
                campos.Add(String.Empty);
                campos.Add(String.Empty);
                campos.Add(String.Empty);
                campos.Add(String.Empty);
                campos.Add(String.Empty);
                
                campos.Add(Sistema.IdEmpresa.ToString());

                short numeroPDV = 0;

                // Uses the fiscal printer number when the sale has a registered printer, or else
                // the cash register's PDV number.
                if (dadosPontuacao.Venda.ECF != null && dadosPontuacao.Venda.ECF.Id > 0)
                {
                    numeroPDV = dadosPontuacao.Venda.ECF.NumeroECF;
                }
                else
                {
                    numeroPDV = dadosPontuacao.Venda.Caixa.NumeroPDV;
                }

                campos.Add(numeroPDV.ToString());
                campos.Add(dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo.ToString());

                campos.Add(Util.ObterApenasLetrasENumeros(dadosPontuacao.Venda.PlacaVeiculo));

                linhasArquivo.Add(String.Join(";", campos));
            }

            // Lines are joined with CRLF and no line break after the last one.
            return String.Join("\r\n", linhasArquivo);
        }

        public Data.ResultadoMetodo EnviarEstornoPontuacao(ref Data.PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new Data.ResultadoMetodo(true);
        }

        /// <summary>
        /// Asks for the card or CPF until valid input is given, and returns a new scoring object
        /// holding the number as typed. Any result other than OK, such as a cancel, returns null,
        /// so no scoring happens for that sale.
        /// </summary>
        public Data.PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            // Only the exact lowercase "s" in generic profile 8 turns on CPF-only mode.
            var aceitaApenasCPF = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PerfilGenericoFidelidade8) == "s";

            string tituloEntradaCodCartao;

            if (aceitaApenasCPF)
            {
                tituloEntradaCodCartao = "Informe o CPF do cliente";
            }
            else
            {
                tituloEntradaCodCartao = "Informe o número do cartão '" + this.nomeFantasiaPrograma + "', ou o CPF do cliente";
            }

            bool solicitarCodigoCartao = false;
            Data.PontuacaoProgramaFidelidade programaFidelidade = null;
            
            do
            {
                solicitarCodigoCartao = false;
                programaFidelidade = null;
                var retEntradaCodCartao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(
                    this.nomeFantasiaPrograma, tituloEntradaCodCartao, false,
                    quantidadeCaracteres: 0,
                    edicaoApenasNumerica: true,
                    encerrarPorPrazo: false,
                    valorInicial: Util.ToDouble(cpfCnpj_jaInformado),
                    apenasNumerosInteiros: true);

                // A blank entry, or an invalid CPF in CPF-only mode, shows an alert and repeats
                // the prompt. In CPF-only mode the entry is zero-padded to 11 digits before the
                // check.
                if (retEntradaCodCartao.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                {
                    if (Util.IsNullOrTrimEmpty(retEntradaCodCartao.Conteudo.ToString()))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(tituloEntradaCodCartao, Enum.TiposMensagem.Alerta);
                        solicitarCodigoCartao = true;
                    }
                    else if (aceitaApenasCPF && !Util.CPFValido(retEntradaCodCartao.Conteudo.ToString().PadLeft(11, '0')))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF informado é inválido", Enum.TiposMensagem.Alerta, this.nomeFantasiaPrograma);
                        solicitarCodigoCartao = true;
                    }
                    else
                    {
                        programaFidelidade = new Data.PontuacaoProgramaFidelidade(this.tipoProgramaFidelidade);
                        programaFidelidade.NumeroCartao = retEntradaCodCartao.Conteudo.ToString();
                    }
                    
                }
                
            } while (solicitarCodigoCartao);

            return programaFidelidade;
        }

        /// <summary>
        /// Appends one point item for each eligible sale item with a positive score to the object
        /// passed in, and returns that same object. Calling this twice for the same sale adds the
        /// items twice. A null scoring, meaning no card was captured, returns null.
        /// </summary>
        public Data.PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Data.Venda venda, List<Data.ItemVenda> itensPassiveisPontuacao, Data.PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {
            if (dadosPontuacaoEmAndamento == null)
            {
                return null;
            }
            
            foreach(Data.ItemVenda iv in itensPassiveisPontuacao)
            {
                double pontosItem = calcularPontuacaoItemVenda(iv);

                if (pontosItem <= 0)
                    continue;

                Data.ItemPontuacaoProgramaFidelidade itemPont = new Data.ItemPontuacaoProgramaFidelidade();
                itemPont.ItemVenda = iv;
                itemPont.NumeroItem = iv.NumeroItem;
                itemPont.QtdPontos = pontosItem;
                itemPont.PontuacaoProgramaFidelidade = dadosPontuacaoEmAndamento;

                dadosPontuacaoEmAndamento.ItensPontuacao.Add(itemPont);
            }

            return dadosPontuacaoEmAndamento;
        }

        /// <summary>
        /// Points are the item total times the factor, rounded to two decimals. For example, 25.456
        /// × 1 gives 25.46.
        /// </summary>
        private double calcularPontuacaoItemVenda(Data.ItemVenda iv)
        {
            double fatorConversaoPontos  = obterFatorConversaoPontos(iv);
            double pontosItem = Math.Round((iv.ValorTotal * fatorConversaoPontos), 2);

            return pontosItem;
        }

        /// <summary>
        /// The factor is a constant 1, so points equal the item total.
        /// </summary>
        private double obterFatorConversaoPontos(Data.ItemVenda iv)
        {
            return 1;
        }

        /// <summary>
        /// At sale start, only the Venda and VendaOS sale types may be scored; other types are
        /// refused without a message. At sale end, a sale with a freight-letter or deferred-note
        /// payment is refused with a message unless generic profile 12 is exactly "s".
        /// </summary>
        public Data.ResultadoMetodo AnalisarPermissaoPontuacao(Data.Venda venda, bool inicioVenda)
        {
            if (inicioVenda && venda.TipoVenda != Enum.TiposVenda.Venda && venda.TipoVenda != Enum.TiposVenda.VendaOS)
            {
                return new Data.ResultadoMetodo(false);
            }
            else if (!inicioVenda)
            {
                if (PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()) || PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()))
                {
                        string perfilPontuarVendaPrazo = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PerfilGenericoFidelidade12);
                        if (perfilPontuarVendaPrazo != "s")
                        {
                            return new Data.ResultadoMetodo(false, "Esta venda não pode ser pontuada no programa '" + this.nomeFantasiaPrograma + "', pois contém pagamento a prazo");
                        }
                }
            }

            return new Data.ResultadoMetodo(true);
        }

        public Data.Enum.ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return this.tipoProgramaFidelidade;
        }

        public string ObterNomeFantasia()
        {
            return this.nomeFantasiaPrograma;
        }

        public List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            return pontuacao.LinhasTextoPontuacao;
        }

        /// <summary>
        /// Needs Iniciar and a successful ValidarConfiguracao first. A non-null caixa selects that
        /// register's scorings; otherwise the period and PDV number are used. The status display
        /// shown here is hidden again before every return that follows it.
        /// </summary>
        private Data.ResultadoMetodo enviarPontuacaoEmLote(Data.RetornoSelecaoPeriodo periodo, int numeroPDV, Data.Caixa caixa)
        {
            Util.GerarLog(TiposLog.FinanceiroCheques, "Iniciando envio de pontuação em lote para o programa Time Card");

            Data.ResultadoMetodo retorno = new Data.ResultadoMetodo(true);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando pontuações do período");

            List<Data.PontuacaoProgramaFidelidade> pontuacoesPeriodo;

            if (caixa != null)
            {
                pontuacoesPeriodo = Venda.RecuperarPontuacoesFidelidadeValidasPorPeriodo(this.tipoProgramaFidelidade, caixa, true, true, true);    
            }
            else
            {
                pontuacoesPeriodo = Venda.RecuperarPontuacoesFidelidadeValidasPorPeriodo(this.tipoProgramaFidelidade, periodo.DataInicial, periodo.TurnoInicial, periodo.DataFinal, periodo.TurnoFinal, numeroPDV, true, true, true);
            }

            // An empty or null result ends the send as a success with no files.
            if (Util.IsNullOrEmpty(pontuacoesPeriodo))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return retorno;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando pontuações para o envio");

            foreach (Data.PontuacaoProgramaFidelidade pont in pontuacoesPeriodo)
            {
                // Only effective sales get a file. The first file that cannot be created stops the
                // loop, and that failure is returned before any upload.
                if (pont.Venda.Situacao == Enum.SituacoesVenda.Efetivada)
                {
                    retorno = criarArquivoTimeCard(pont, false);
                    if (!retorno.Sucesso)
                        break;
                }
            }

            if (!retorno.Sucesso)
            {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    return retorno;
            }

            // Every file in the folder is uploaded, not just the ones created above. Files left
            // over from an earlier failed run are sent too, and all of them count in the total
            // returned.
            DirectoryInfo dir = new DirectoryInfo(this.pastaArquivos);
            FileInfo[] fileArray = dir.Exists ? dir.GetFiles() : new FileInfo[0];

            bool erroUpload = false;
            int quantidadeArquivosEnviados = 0;

            FtpClient ftpClient = new FtpClient(this.enderecoFTP, this.usuarioFTP, this.senhaFTP);

            foreach (FileInfo arquivo in fileArray)
            {
                quantidadeArquivosEnviados ++;
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(String.Format("Enviando pontuações do período ({0} de {1})", quantidadeArquivosEnviados, fileArray.Length));

                int contTentativasUpload = 0;

                // Up to 4 attempts, waiting 1 s, 2 s and 3 s before the second, third and fourth.
                // After four failures the loop ends with erroUpload still true.
                do
                {
                    erroUpload = false;

                    if (contTentativasUpload > 0)
                        System.Threading.Thread.Sleep(contTentativasUpload * 1000);

                    try
                    {
                        ftpClient.Upload(arquivo.Name, arquivo.FullName);
                    }
                    catch (Exception e)
                    {
                        erroUpload = true;
                        contTentativasUpload++;

                        Util.GerarLog(TiposLog.FinanceiroCheques, String.Format("ERRO ao tentar o upload do arquivo {0} (tentativa {1}): {2}", arquivo.Name, 
                            contTentativasUpload, Util.GetExceptionDetails(e)));
                    }
                } while (erroUpload && contTentativasUpload < 4);

                // A file that never uploads stops the whole batch. It and any remaining files stay
                // in the folder for the next run.
                if (erroUpload)
                    break;
                
                try
                {
                    // A file is deleted only after its upload succeeds. A failed delete is only
                    // logged, so that file is sent again on the next run.
                    File.Delete(arquivo.FullName);
                }
                catch (Exception e)
                {
                    Util.GerarLog(TiposLog.FinanceiroCheques, String.Format("ERRO ao tentar excluir o arquivo {0}: {1}", arquivo.Name, Util.GetExceptionDetails(e)));
                }                
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (erroUpload)
            {
                return new Data.ResultadoMetodo(false, "Não foi possível concluir o envio dos dados de pontuação do programa '" + this.nomeFantasiaPrograma + "'.\r\n\r\n" +
                    "Por favor, verifique a conexão com a Internet e as regras de segurança da máquina (firewall, anti-vírus, etc.)");
            }

            Util.GerarLog(TiposLog.FinanceiroCheques, "Concluído o envio de pontuação em lote para o programa Time Card. Pontuações enviadas: " + fileArray.Length);
            
            // The count returned is the number of files found in the folder. It can differ from
            // the number of scorings read for the period.
            return new Data.ResultadoMetodo(true, null, fileArray.Length);
        }

        /// <summary>
        /// Period-based batch send. Passing a null caixa makes the shared routine use the period
        /// and PDV number.
        /// </summary>
        public Data.ResultadoMetodo EnviarPontuacaoEmLote(Data.RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            return enviarPontuacaoEmLote(periodo, numeroPDV, null);
        }

        /// <summary>
        /// Register-based batch send. The period and PDV number are ignored because a caixa is
        /// given.
        /// </summary>
        public Data.ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            return enviarPontuacaoEmLote(null, 0, caixa);
        }
    }
}
