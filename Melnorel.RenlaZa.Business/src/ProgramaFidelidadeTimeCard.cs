/*
 * Implements one loyalty-points program on top of the register's sale flow and stores results as
 * text files sent by FTP. At the start of a sale it prompts for a card number or customer tax id;
 * at the end it turns every eligible item into a points entry worth its total value. After the
 * register is closed, a manual or background batch loads the stored scorings, writes one
 * semicolon-separated file per finished sale into a local folder, and uploads every file in that
 * folder with retries. The last scoring id uploaded is kept in a system setting, which tells the
 * next background run where to resume. ValidarConfiguracao must run before any upload because it
 * fills the FTP fields, and Iniciar must run before any file work because it sets the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe para integração com o programa de fidelidade 'Time Card'
    /// </summary>
    internal class ProgramaFidelidadeTimeCard : IProgramaFidelidade
    {
        /// <summary>
        /// Program type stamped on every new scoring and used to filter the queries that load
        /// scorings for upload.
        /// </summary>
        private ProgramasFidelidade tipoProgramaFidelidade = ProgramasFidelidade.ProgramaTimeCard;
        /// <summary>
        /// Display name used in prompts and error messages. ValidarConfiguracao and Iniciar replace
        /// it when a custom name is configured.
        /// </summary>
        private string nomeFantasiaPrograma = "Time Card";
        
        /// <summary>
        /// FTP connection data, filled only by ValidarConfiguracao and read when the FtpClient is
        /// built in enviarPontuacaoEmLote. After validation the password holds the decrypted value.
        /// </summary>
        private string enderecoFTP = string.Empty;
        private string usuarioFTP = string.Empty;
        private string senhaFTP = string.Empty;
        
        /// <summary>
        /// Local folder for the generated files, set by Iniciar. It stays empty until then, so
        /// creating a file fails and is reported as a folder-access error.
        /// </summary>
        private string pastaArquivos = string.Empty;


        #region IProgramaFidelidade

        /// <summary>
        /// O RenlaZa será o responsável por executar os métodos não públicos na seguinte ordem: ValidarConfiguracao -> Iniciar 
        /// </summary>
        /// <returns></returns>
        public ResultadoMetodo ValidarConfiguracao()
        {

            // A configured custom display name replaces the default before the message below is
            // built, so the warning shows the name the operator knows.
            string nomeCustomizado = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NomeExibicaoProgramaFidelidade2);
            if (!Util.IsNullOrTrimEmpty(nomeCustomizado))
                this.nomeFantasiaPrograma = nomeCustomizado;

            //Obtém as chaves que ficam na tabela de configuração FIDELIDADE_PERFIL:

            this.enderecoFTP = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnderecoFTPFidelidade2);
            // All three FTP values are required. If any of them is blank or whitespace, the
            // program reports failure and cannot be activated.
            this.usuarioFTP = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioFTPFidelidade2);
            this.senhaFTP = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaFTPFidelidade2);

            //Testa:            
            if (Util.IsNullOrTrimEmpty(this.enderecoFTP) || Util.IsNullOrTrimEmpty(this.usuarioFTP) || Util.IsNullOrTrimEmpty(this.senhaFTP))
                return new ResultadoMetodo(false, "ATENÇÃO! Os dados para acesso ao servidor FTP do programa '" + this.nomeFantasiaPrograma + "' não foram configurados.\r\n"
                                            + "O programa '" + this.nomeFantasiaPrograma + "' não poderá ser ativado.\r\n\r\n"
                                            + "Por favor, revise as configurações do sistema.");

            if (!this.enderecoFTP.Contains("://"))
                this.enderecoFTP = "ftp://" + this.enderecoFTP;

            // Decryption happens only after the blank check, so an empty stored password is
            // rejected before it reaches DescriptografarSenha.
            this.senhaFTP = Sistema.DescriptografarSenha(this.senhaFTP);

            // The FTP fields now hold the values that enviarPontuacaoEmLote passes to FtpClient.
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo Iniciar()
        {
            // Reads the custom display name again, as ValidarConfiguracao does, so the name is
            // also set when this method is what runs first.
            string nomeCustomizado = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NomeExibicaoProgramaFidelidade2);
            if (!Util.IsNullOrTrimEmpty(nomeCustomizado))
                this.nomeFantasiaPrograma = nomeCustomizado;

            //Cria variáveis necessárias:            
            this.pastaArquivos = Path.Combine(Util.PastaExecutavel, "TimeCard");

            // After this, pastaArquivos points to the "TimeCard" folder next to the executable.
            // criarArquivoTimeCard creates that folder on demand.
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Reports success without using dadosPontuacao. Points leave the register only through the
        /// batch upload in enviarPontuacaoEmLote.
        /// </summary>
        public ResultadoMetodo EnviarPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new ResultadoMetodo(true);
        }
        
        /// <summary>
        /// Gera o arquivo de pontuação da venda na pasta do programa de fidelidade 'Time Card'.
        /// 
        /// Obs.: Com o parâmetro 'cancelamentoPontuacao = true' ele gera o arquivo do 'Cancelamento de Venda' (programa de fidelidade 'Time Card')
        /// </summary>
        /// <param name="dadosPontuacao"></param>
        private ResultadoMetodo criarArquivoTimeCard(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            // The folder is created lazily on each call. Any exception, including one from an
            // empty path when Iniciar has not run, is logged and turned into a failure result, and
            // no file is written.
            try
            {
                if (!Directory.Exists(this.pastaArquivos))
                    Directory.CreateDirectory(this.pastaArquivos);
            }
            catch (Exception e)
            {
                string mensagemLogInterno = "ERRO ao tentar acessar/criar a pasta do programa 'Time Card' (" + this.pastaArquivos + "): " + Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.PontuacaoFidelidade, mensagemLogInterno);

                // The message wording depends on cancelamentoPontuacao: it says either that the
                // reversal was not done or that the scoring was not done.
                return new ResultadoMetodo(false, string.Format("ATENÇÃO! Não foi possível acessar a pasta do programa '{0}' ({1}).\r\n\r\n{2} no programa '{0}'!",
                                                            this.nomeFantasiaPrograma,
                                                            this.pastaArquivos,
                                                            cancelamentoPontuacao ? "O estorno da pontuação dessa venda NÃO foi realizado" : "A pontuação dessa venda NÃO foi realizada"));
            }
                        
            // The file body is built in memory first. It holds one line per scored item, and there
            // are no lines when the scoring has no items.
            string txtConteudo = montarTextoArquivoTimeCard(dadosPontuacao, cancelamentoPontuacao);

            // When the sale has a fiscal number, the name uses "COO" for ECF and non-fiscal
            // receipts and the document-type name otherwise. Otherwise it falls back to the sale
            // id. For example, terminal 3 with an ECF number 1234 gives "Venda_PDV3_COO1234.txt",
            // and a sale with no fiscal number and id 987 gives "Venda_PDV3_ID987.txt".
            string nomeArquivo = String.Format("{0}_PDV{1}_{2}{3}.txt",
                                                    cancelamentoPontuacao ? "CancVenda" : "Venda",
                                                    Sistema.NumeroTerminal,
                                                    dadosPontuacao.Venda.NumeroDocumentoFiscal > 0 ? (dadosPontuacao.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF || dadosPontuacao.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomNaoFiscal ? "COO" : dadosPontuacao.Venda.NomeTipoDocumentoFiscal) : "ID",
                                                    dadosPontuacao.Venda.NumeroDocumentoFiscal > 0 ? dadosPontuacao.Venda.NumeroDocumentoFiscal.ToString() : dadosPontuacao.Venda.Id.ToString());

            // The name has no timestamp, so writing the same sale again overwrites the earlier
            // file in the folder.
            string nomePathCompleto = Path.Combine(this.pastaArquivos, nomeArquivo);

            //Gera e grava o arquivo na pasta destinada ao Time Card:
            File.WriteAllText(nomePathCompleto, txtConteudo);

            // The third argument carries only the file name, not the full path.
            // enviarPontuacaoEmLote uses it as the key that links a file found in the folder back
            // to its scoring id.
            return new ResultadoMetodo(true, (string)null, nomeArquivo);
        }        

        /// <summary>
        /// Builds one semicolon-separated line for each ItensPontuacao entry and joins the lines
        /// with CRLF, with no trailing line break. The field order is fixed: movement type, date,
        /// time, customer id, fiscal number, barcode, description, quantity, total, points,
        /// payment, attendant, five empty fields, company id, PDV number, cashier code and vehicle
        /// plate.
        /// </summary>
        private string montarTextoArquivoTimeCard(PontuacaoProgramaFidelidade dadosPontuacao, bool cancelamentoPontuacao)
        {
            List<string> linhasTexto = new List<string>();
            // Reused for every item and cleared at the top of the loop, so fields never carry over
            // from one line to the next.
            List<string> listTag = new List<string>();

            Data.Venda venda = dadosPontuacao.Venda;
            
            // Holds the single payment description when every payment shares it, "Diversos" when
            // at least two descriptions differ, and an empty string when the sale has no payments.
            string formasPagtoUnicoOuDiversos = string.Empty;

            // This is computed once for the whole sale, so every item line gets the same payment
            // field.
            foreach (Data.Pagamento pag in dadosPontuacao.Venda.Pagamentos)
            {
                // The first payment sets the value. The loop stops at the first payment whose
                // description differs, because the result cannot change after that.
                if (Util.IsNullOrTrimEmpty(formasPagtoUnicoOuDiversos))
                    formasPagtoUnicoOuDiversos = pag.FormaPagamento.Descricao;
                else if (formasPagtoUnicoOuDiversos != pag.FormaPagamento.Descricao)
                {
                    formasPagtoUnicoOuDiversos = "Diversos";
                    break;
                }
            }
            
            foreach (ItemPontuacaoProgramaFidelidade itPontos in dadosPontuacao.ItensPontuacao)
            {
                ItemVenda iv = itPontos.ItemVenda;

                listTag.Clear();

                // The first field is the movement type: "1" for a scored sale item and "2" for a
                // cancellation file.
                if (cancelamentoPontuacao)
                    listTag.Add("2");   //2 = Devolução de Item
                else
                    listTag.Add("1");

                // Date and time both come from the sale's start-of-operation timestamp, formatted
                // as ddMMyyyy and HHmmss. Every line in the file carries the same timestamp.
                listTag.Add(venda.DataHoraInicioOperacaoCPU.ToString("ddMMyyyy"));
                listTag.Add(venda.DataHoraInicioOperacaoCPU.ToString("HHmmss"));

                // Only letters and digits are kept from the entered card number or tax id, so
                // punctuation in a formatted CPF or CNPJ is dropped before the checks below.
                string cpfCnpjCliente = Util.ObterApenasLetrasENumeros(dadosPontuacao.NumeroCartao);

                //Eventualmente pode ser que informem os 13/14 dígitos de um CPF/CNPJ, sem o digito verificador.
                //Nesse caso, completamos um 0 à esquerda:
                if (cpfCnpjCliente.Length <= 11 && Util.CPFValido(cpfCnpjCliente.PadLeft(11, '0')))
                    cpfCnpjCliente = cpfCnpjCliente.PadLeft(11, '0');
                else if (cpfCnpjCliente.Length < 14 && Util.CNPJValido(cpfCnpjCliente.PadLeft(14, '0')))
                    cpfCnpjCliente = cpfCnpjCliente.PadLeft(14, '0');

                listTag.Add(cpfCnpjCliente);

                // The fiscal number is zero-padded to six digits, so 42 becomes "000042" and a
                // sale with no fiscal number gives "000000".
                listTag.Add(venda.NumeroDocumentoFiscal.ToString("000000"));

                string codigoBarras = null;
                // The product's first barcode is used only when the product is persisted (Id > 0)
                // and that barcode is not blank. In every other case the item's fiscal code is
                // sent instead.
                if (iv.Produto != null && iv.Produto.Id > 0 && !Util.IsNullOrEmpty(iv.Produto.CodigosBarras) && !Util.IsNullOrTrimEmpty(iv.Produto.CodigosBarras.ElementAt(0).CodigoBarra))
                    codigoBarras = iv.Produto.CodigosBarras.ElementAt(0).CodigoBarra;
                else
                    codigoBarras = iv.CodigoFiscal;

                listTag.Add(codigoBarras);

                listTag.Add(iv.DescricaoItem);

                // Quantity is written with three decimals, while total and points below are
                // written with two.
                listTag.Add(Util.ToString(iv.Quantidade, "0.000", true));

                listTag.Add(Util.ToString(iv.ValorTotal, "0.00", true));

                // Points come from ExecutarOperacoesFimVenda, which equals the item total rounded
                // to two decimals.
                listTag.Add(Util.ToString(itPontos.QtdPontos, "0.00", true));

                listTag.Add(formasPagtoUnicoOuDiversos);

                string codigoAtendente = string.Empty;
                // The item's attendant is used only when one is set with a positive Id and Codigo.
                // Otherwise the field falls back to the register's current responsible user.
                if (iv.Atendente != null && iv.Atendente.Id > 0 && iv.Atendente.Codigo > 0)
                    codigoAtendente = iv.Atendente.Codigo.ToString();
                else
                    codigoAtendente = dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo.ToString();

                listTag.Add(codigoAtendente);  //Operador

                // These placeholder fields and the unnamed one below must stay empty, so that
                // company id, PDV and the following fields keep their positions in the line.
                listTag.Add(string.Empty);  //cpfCnpjGerenteEstorno

                listTag.Add(string.Empty);  //Ocorrências

                listTag.Add(string.Empty);  //RG

                listTag.Add(string.Empty);  //Felicitações Aniversário

                listTag.Add(string.Empty);

                listTag.Add(Sistema.IdEmpresa.ToString());

                short numeroPDV_textual = 0;
                // The PDV number comes from the sale's ECF when one is linked with a positive Id,
                // and from the register's PDV number otherwise.
                if (dadosPontuacao.Venda.ECF != null && dadosPontuacao.Venda.ECF.Id > 0)
                    numeroPDV_textual = dadosPontuacao.Venda.ECF.NumeroECF;
                else
                    numeroPDV_textual = dadosPontuacao.Venda.Caixa.NumeroPDV;

                listTag.Add(numeroPDV_textual.ToString());

                // This field always holds the register's current responsible user, even when the
                // operator field above used the item's attendant.
                listTag.Add(dadosPontuacao.Venda.Caixa.ResponsavelAtual.Codigo.ToString());

                // The plate is reduced to letters and digits, so "ABC-1234" is written as
                // "ABC1234".
                listTag.Add(Util.ObterApenasLetrasENumeros(dadosPontuacao.Venda.PlacaVeiculo));

                linhasTexto.Add(string.Join(";", listTag));
            }

            return string.Join("\r\n", linhasTexto);
        }
        
        /// <summary>
        /// Returns success without doing anything. The batch log in enviarPontuacaoEmLote records
        /// that cancellations are not sent, which is why uploads wait for the register to close.
        /// </summary>
        public ResultadoMetodo EnviarEstornoPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Método que pede a entrada na tela do número do cartão do programa de fidelidade 'Time Card'
        /// </summary>
        /// <returns>
        /// Retorna um objeto 'PontuacaoProgramaFidelidade' preenchido com o 'NumeroCartao' da pontuação em andamento.
        /// 
        /// Retorna 'null' se o utilizador cancelou a pontuação.
        /// </returns>
        public PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            /* ESTE PROGRAMA DE FIDELIDADE NÃO FAZ CADASTRO DE CLIENTES NO INÍCIO DA VENDA */

            bool soIntegraPelaCompra = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SomenteIntegraPelaCompra) == "s";

            // When the setting reads "s", only a CPF is accepted. Otherwise the prompt also offers
            // the program card.
            string labelPergunta;
            if (soIntegraPelaCompra)
                labelPergunta = "Informe o CPF do cliente";
            else
                labelPergunta = "Informe o número do cartão '" + this.nomeFantasiaPrograma + "', ou o CPF do cliente";

            bool repetirEntradaDados;
            PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento;

            // Repeats the prompt until a usable value is entered or the operator leaves the
            // dialog. Any result other than OK ends the loop with null, meaning this sale is not
            // scored.
            do
            {
                repetirEntradaDados = false;
                dadosPontuacaoEmAndamento = null;

                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(this.nomeFantasiaPrograma, labelPergunta, false, 0, null, null, 1, 20, true, false, Util.ToDouble(cpfCnpj_jaInformado), true);
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    // An OK with empty content shows the question again as an alert and asks once
                    // more.
                    if (Util.IsNullOrTrimEmpty(retorno.Conteudo.ToString()))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(labelPergunta, TiposMensagem.Alerta);
                        repetirEntradaDados = true;
                    }
                    else
                    {
                        // In CPF-only mode an invalid CPF is rejected and the prompt repeats. In
                        // the other mode any non-empty value is accepted as a card number or tax
                        // id.
                        if (soIntegraPelaCompra && !Util.CPFValido(retorno.Conteudo.ToString().PadLeft(11, '0')))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF informado é inválido", TiposMensagem.Alerta, this.nomeFantasiaPrograma);
                            repetirEntradaDados = true;
                        }
                        else
                        {
                            // The new scoring holds only the program type and the raw entered
                            // text. Items are added at the end of the sale.
                            dadosPontuacaoEmAndamento = new PontuacaoProgramaFidelidade(this.tipoProgramaFidelidade);
                            dadosPontuacaoEmAndamento.NumeroCartao = retorno.Conteudo.ToString();
                        }                        
                    }                    
                }
            }
            while (repetirEntradaDados);

            // Null here means the operator cancelled, and ExecutarOperacoesFimVenda then skips
            // scoring.
            return dadosPontuacaoEmAndamento;
        }

        /// <summary>
        /// Adds one points entry to the scoring for each eligible item with a positive value. Items
        /// worth zero or less are skipped, so a sale can return a scoring with no items, which then
        /// writes an empty file.
        /// </summary>
        public PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Data.Venda venda, List<ItemVenda> itensPassiveisPontuacao,
            PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {
            //NÃO HÁ CONSULTAS DE SALDO NO PROGRAMA TIME CARD
            
            //Se o cartão/CPF do cliente não foi informado, não há pontuação:
            if (dadosPontuacaoEmAndamento == null)
                return null;

            //Calcula a pontuação de cada item da venda:
            foreach (ItemVenda itVenda in itensPassiveisPontuacao)
            {
                // For example, an item totalling 19.90 with the factor of 1 gives 19.9 points.
                double qtdPontosItemVenda = this.calcularPontuacaoItemVenda(itVenda);

                if (qtdPontosItemVenda <= 0)
                    continue;

                ItemPontuacaoProgramaFidelidade itPontos = new ItemPontuacaoProgramaFidelidade();

                itPontos.ItemVenda = itVenda;
                itPontos.NumeroItem = itVenda.NumeroItem;
                itPontos.QtdPontos = qtdPontosItemVenda;

                // Each item links back to its parent scoring as well as being added to its
                // ItensPontuacao list.
                itPontos.PontuacaoProgramaFidelidade = dadosPontuacaoEmAndamento;

                dadosPontuacaoEmAndamento.ItensPontuacao.Add(itPontos);
            }

            return dadosPontuacaoEmAndamento;
        }

        /// <summary>
        /// The result is the item total times the factor from obterFatorConversaoPontos, rounded to
        /// two decimals.
        /// </summary>
        private double calcularPontuacaoItemVenda(ItemVenda iv)
        {
            double fatorConversao = this.obterFatorConversaoPontos(iv);

            return Math.Round(iv.ValorTotal * fatorConversao, 2);
        }
        
        /// <summary>
        /// Método que calcula a fatoração da pontuação com base no produto/departamento/grupo
        /// </summary>
        /// <param name="iv"></param>
        /// <returns></returns>
        private double obterFatorConversaoPontos(ItemVenda iv)
        {
            // The factor is always 1, so points equal the item value.
            return 1;
        }

        /// <summary>
        /// Analisa se a venda em questão é passível de pontuação no Time Card
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="inicioVenda">indica se a verificação está sendo feita no início (seleção do cliente) ou fim (enviar pontuação) da venda</param>
        /// <returns></returns>
        public ResultadoMetodo AnalisarPermissaoPontuacao(Data.Venda venda, bool inicioVenda)
        {
            // The check differs by stage. At the start only the sale type is checked; at the end
            // only the payment types are checked.
            if (inicioVenda)
            {
                //Pontua apenas vendas tipo Normal (0) ou com Nota Fiscal (6):
                if (venda.TipoVenda != TiposVenda.Normal && venda.TipoVenda != TiposVenda.OperacaoNFCE  //@ NFC-E
                    )
                    return new ResultadoMetodo(false);
            }
            else
            {
                // A sale paid by any method detected by ContemPagamentoCartaFrete or
                // ContemPagamentoNotaPrazo is rejected with a message, unless the setting
                // VendasComPagamentoAPrazoPodemSerPontuadas reads "s".
                if ((PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()) || PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList())) &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VendasComPagamentoAPrazoPodemSerPontuadas) != "s")
                    return new ResultadoMetodo(false, "Esta venda não pode ser pontuada no programa '" + this.nomeFantasiaPrograma + "', pois contém pagamento a prazo");
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Retorna o tipo do programa de fidelidade (enumerado)
        /// </summary>
        /// <returns></returns>
        public ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return tipoProgramaFidelidade;
        }

        /// <summary>
        /// Retorna o 'nome fantasia' do programa de fidelidade (nome do parceiro)
        /// </summary>
        /// <returns></returns>
        public string ObterNomeFantasia()
        {
            return nomeFantasiaPrograma;
        }

        /// <summary>
        /// Retorna lista de strings com o texto a ser impresso no cupom fiscal (NFC-e ou ECF) sobre a pontuação da venda
        /// </summary>
        /// <param name="pontuacao"></param>
        /// <returns></returns>
        public List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            // Returns the scoring's own list, not a copy, so any change a caller makes to it also
            // changes the scoring.
            return pontuacao.LinhasTextoPontuacao;
        }
        
        /// <summary>
        /// Gera arquivos texto e os envia por FTP
        /// </summary>
        /// <param name="periodo">Variável 'EnviarPontuacaoEmLote' preenchida</param>
        /// <param name="numeroPDV"></param>
        /// <param name="caixa">Variável 'EnviarPontuacaoEmLote' preenchida</param>
        /// <param name="ultimoIDEnviado_EnvioPeriodico">Variável 'ExecutarEnvioPeriodicoPontuacaoEmBackground'</param>
        /// <param name="qtdPontuacoesLote_EnvioPeriodico">Variável 'ExecutarEnvioPeriodicoPontuacaoEmBackground'</param>
        /// <returns></returns>
        private ResultadoMetodo enviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV, Data.Caixa caixa, int ultimoIDEnviado_EnvioPeriodico, int qtdPontuacoesLote_EnvioPeriodico)
        {
            // A positive batch size means a background run, which shows no status windows on
            // screen. Manual runs pass 0.
            bool envioPeriodicoEmBackground = qtdPontuacoesLote_EnvioPeriodico > 0;

            if (envioPeriodicoEmBackground)
                Util.GerarLog(TiposLog.PontuacaoFidelidade, "Iniciando envio de pontuação em lote para o programa Time Card (em background) - começando do ID " + (ultimoIDEnviado_EnvioPeriodico + 1));
            else
                Util.GerarLog(TiposLog.PontuacaoFidelidade, "Iniciando envio de pontuação em lote para o programa Time Card");

            Util.GerarLog(TiposLog.PontuacaoFidelidade, "LEMBRETE: O envio de cancelamento de pontuações não funciona no Time Card, por isso só enviamos as pontuações depois que o respectivo Caixa já está fechado (porque aí a respectiva venda não pode mais ser cancelada)");

            if (!envioPeriodicoEmBackground)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando pontuações do período");

            ResultadoMetodo retorno = new ResultadoMetodo(true);

            List<PontuacaoProgramaFidelidade> listPontuacoes;

            // The load mode is chosen from the arguments. A register argument loads that
            // register's scorings; otherwise a period argument loads by date and shift for the
            // PDV; otherwise up to the batch size of scorings is loaded, starting at the id after
            // the last one sent.
            if (caixa != null)
                listPontuacoes = Venda.RecuperarPontuacoesFidelidadeValidasPorPeriodo(this.tipoProgramaFidelidade,
                                                                                      caixa,
                                                                                      true, true, true, false);
            else if (periodo != null)
                listPontuacoes = Venda.RecuperarPontuacoesFidelidadeValidasPorPeriodo(this.tipoProgramaFidelidade,
                                                                                      periodo.DataInicial, periodo.TurnoInicial,
                                                                                      periodo.DataFinal, periodo.TurnoFinal, numeroPDV,
                                                                                      true, true, true, false);
            else
                listPontuacoes = Venda.RecuperarPontuacoesFidelidadeValidasPorIntervaloIDs(this.tipoProgramaFidelidade,
                                                                                            numeroPDV,
                                                                                            ultimoIDEnviado_EnvioPeriodico + 1, qtdPontuacoesLote_EnvioPeriodico,
                                                                                            true, true, true, false);


            //Os arquivos de pontuação dessas vendas passíveis de envio serão gerados na pasta '/timeCard':                        
            if (Util.IsNullOrEmpty(listPontuacoes))
            {
                // When nothing is loaded, the method returns the initial success result. Files
                // left in the folder by an earlier failed run are not uploaded in this case.
                if (!envioPeriodicoEmBackground)
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                Util.GerarLog(TiposLog.PontuacaoFidelidade, "Não há pontuações para enviar (as pontuações só são enviadas depois que o respectivo caixa foi fechado)");
                return retorno;
            }

            if (!envioPeriodicoEmBackground)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando pontuações para o envio");

            Util.GerarLog(TiposLog.PontuacaoFidelidade, string.Format("Qtd de pontuações a enviar (arquivos a criar): {0}", listPontuacoes.Count));

            //Cria os arquivos de pontuação das vendas:
            Dictionary<string, int> dicArquivosGerados = new Dictionary<string, int>();

            // Only sales whose state is Finalizada produce files; others are skipped silently. A
            // failure while creating a file stops the loop before any upload, and files already
            // written stay in the folder.
            foreach (PontuacaoProgramaFidelidade pontos in listPontuacoes)
            {
                //No Time Card, só enviamos pontuações de vendas encerradas! Não enviamos pontuações de vendas ainda em aberto:
                if (pontos.Venda.Situacao != SituacoesVenda.Finalizada)
                    continue;

                // The returned file name maps to the scoring id. This lets the upload loop know
                // which id each file stands for and advance the stored last-sent id.
                retorno = this.criarArquivoTimeCard(pontos, false);
                
                if (!retorno.Sucesso)
                {
                    break;
                }

                //Obtém o nome do arquivo da resposta e cria no dicionario para a futura obtenção do Id do registro mais recente:
                dicArquivosGerados.Add((string)retorno.Resultado, pontos.Id);
            }
            
            // When file creation fails, nothing is uploaded and the creation error is returned to
            // the caller.
            if (!retorno.Sucesso)
            {
                if (!envioPeriodicoEmBackground)
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return retorno;
            }
            
            //RECUPERA O ÚLTIMO ID VÁLIDO ENVIADO (SE EXISTIR NA TABELA):
            int idUltimaPontuacaoValidaEnviada = Util.ToInt32(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UltimoIDPontuacao_TimeCard) ?? string.Empty);

            //Processo os arquivos gerados, enviando ao FTP:
            DirectoryInfo di = new DirectoryInfo(this.pastaArquivos);
            // Every file in the folder is uploaded, including files left by earlier failed runs.
            // Those files have no entry in the dictionary, so they are uploaded and deleted
            // without moving the stored id.
            FileInfo[] arquivosEncontrados = di.Exists ? di.GetFiles() : new FileInfo[0];
            bool erroUpLoadArquivo = false;
            int cont = 0;
            
            Util.GerarLog(TiposLog.PontuacaoFidelidade, string.Format("Qtd total de pontuações a enviar (arquivos encontrados na pasta): {0}", arquivosEncontrados.Length));

            // A single client is used for all files, with the address, user and decrypted password
            // from ValidarConfiguracao.
            FtpClient ftp = new FtpClient(this.enderecoFTP, this.usuarioFTP, this.senhaFTP);

            foreach (FileInfo file in arquivosEncontrados)
            {
                cont++;
                string mensagem = string.Format("Enviando pontuações do período ({0} de {1})", cont, arquivosEncontrados.Length);
                
                string nomeArquivoOriginal = file.Name;

                if (!envioPeriodicoEmBackground)
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(mensagem);

                Util.GerarLog(TiposLog.PontuacaoFidelidade, mensagem);

                // Counts the failed attempts and sets the next wait. A failure waits 1 second,
                // then 2, then 3, so there are at most 4 attempts per file.
                int qtdDelaysExecutados = 0;

                bool repetirUpload;
                do
                {
                    erroUpLoadArquivo = false;

                    if (qtdDelaysExecutados > 0)
                        System.Threading.Thread.Sleep(qtdDelaysExecutados * 1000);

                    // In development mode the upload is skipped, but the id is still recorded and
                    // the file is still deleted, as if the upload had worked.
                    if (!CacheDados.ModoDesenvolvimento)
                    {
                        try
                        {
                            ftp.Upload(nomeArquivoOriginal, file.FullName);
                        }
                        catch (Exception e)
                        {
                            erroUpLoadArquivo = true;
                            qtdDelaysExecutados++;
                            Util.GerarLog(TiposLog.PontuacaoFidelidade, string.Format("ERRO ao tentar o upload do arquivo {0} (tentativa {1}): {2}", nomeArquivoOriginal, qtdDelaysExecutados, Util.GetExceptionDetails(e)));
                        }
                    }

                    // After each successful upload the id is saved at once. A later failure
                    // therefore does not cause this file's scoring to be counted as unsent by the
                    // next background run.
                    if (!erroUpLoadArquivo)
                    {
                        if (dicArquivosGerados.ContainsKey(nomeArquivoOriginal))
                        {
                            int idPontuacao = dicArquivosGerados[nomeArquivoOriginal];

                            if (idPontuacao > idUltimaPontuacaoValidaEnviada)
                            {
                                idUltimaPontuacaoValidaEnviada = idPontuacao;
                                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.UltimoIDPontuacao_TimeCard, idUltimaPontuacaoValidaEnviada, true);
                            }
                        }
                    }

                    // For example, after the fourth failure qtdDelaysExecutados is 4, so the loop
                    // ends with erroUpLoadArquivo still true.
                    repetirUpload = erroUpLoadArquivo && qtdDelaysExecutados < 4;

                } while (repetirUpload);


                //Em caso de erro irreversível, para o processo imediatamente
                if (erroUpLoadArquivo)
                {
                    // Stops at the first file that fails four times. That file and the ones after
                    // it stay in the folder and are picked up by the next run's folder scan.
                    break;
                }

                //Somente se o upload funcionou, apaga o meu arquivo da pasta local:
                try
                {
                    // A file is deleted only after its upload. If the delete fails, this is only
                    // logged, and the file will be uploaded again on the next run.
                    File.Delete(file.FullName);
                }
                catch (Exception e)
                {
                    Util.GerarLog(TiposLog.PontuacaoFidelidade, string.Format("ERRO ao tentar excluir o arquivo {0}: {1}", nomeArquivoOriginal, Util.GetExceptionDetails(e)));
                }
            }

            if (!envioPeriodicoEmBackground)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // Returns the connection warning when the upload loop stopped on a file that kept
            // failing.
            if (erroUpLoadArquivo)
                return new ResultadoMetodo(false, "Não foi possível concluir o envio dos dados de pontuação do programa '" + this.nomeFantasiaPrograma + "'.\r\n\r\n"
                                                + "Por favor, verifique a conexão com a Internet e as regras de segurança da máquina (firewall, anti-vírus, etc.)");

            Util.GerarLog(TiposLog.PontuacaoFidelidade, "Concluído o envio de pontuação em lote para o programa Time Card. Pontuações enviadas: " + arquivosEncontrados.Length);
            // The count returned is the number of files found in the folder, which can include
            // files left from earlier runs as well as the ones created here.
            return new ResultadoMetodo(true, (string)null, arquivosEncontrados.Length);
        }

        /// <summary>
        /// Faz o envio de pontuação em lote do programa de fidelidade 'Time Card'
        /// </summary>
        /// <param name="periodo">Variável preenchida com a data inicial e final do envio</param>
        /// <param name="numeroPDV"></param>
        /// <returns></returns>
        public ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            // Manual upload for a period and PDV. The zero batch size makes it run with on-screen
            // status and the period-based query.
            return this.enviarPontuacaoEmLote(periodo, numeroPDV, null, 0, 0);
        }

        /// <summary>
        /// Faz o envio de pontuação em lote do programa de fidelidade 'Time Card'
        /// </summary>
        /// <param name="caixa"></param>
        /// <returns></returns>
        public ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            //Como o Time Card envia apenas pontuações de caixas já fechados, isto aqui não é necessário

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Faz o envio de pontuação em lote do programa de fidelidade 'Time Card' em background depois do fechamento de caixa
        /// </summary>
        /// <param name="numeroPDV"></param>
        public ResultadoMetodo ExecutarEnvioPeriodicoPontuacaoEmBackground(int numeroPDV)
        {
            // Runs a background batch after registers close. It first sets a starting point when
            // none is stored yet, then uploads up to 10 scorings when the PDV has a
            // closed-register scoring newer than the last one sent.
            int idUltimoEnviado;

            //Se não foram geradas nem enviadas pontuações para o programa de fidelidade, ainda, o 'IDUltimaPontuacaoValida' vem null:            
            string idUltimaPontuacaoValida = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UltimoIDPontuacao_TimeCard);

            //em caso de ser a 1a vez, não importaremos qualquer pontuação de vendas de caixas fechados anteriores a 1a abertura de caixa de hoje (ou 
            //  seja, será o último ID do sistema, antes do ID da 1a pontuação de hoje), para que não haja importação de DEZENAS de pontuações (prejudicando o desempenho):
            if (Util.IsNullOrTrimEmpty(idUltimaPontuacaoValida))
            {
                //se o 'UltimoCaixa' do 'Sistema' foi inicializado, é porque fizeram a abertura de caixa do dia antes de habilitar esta configuração de fidelidade:
                if (Sistema.UltimoCaixa == null || Sistema.UltimoCaixa.Id <= 0)
                    return new ResultadoMetodo(true);

                // On the first run, the newest scoring of an earlier closed register on this PDV
                // becomes the starting point. Those older scorings are then treated as already
                // sent and are never uploaded.
                idUltimoEnviado = obterIdUltimaPontuacaoCaixaAnterior(numeroPDV);
                // The starting point is saved right away, so later runs take the else branch and
                // continue from the stored value.
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.UltimoIDPontuacao_TimeCard, idUltimoEnviado, true);
                Util.GerarLog(TiposLog.PontuacaoFidelidade, "Iniciando controle de envio de pontuações Time Card com o ID: " + idUltimoEnviado);
            }
            else
            {
                // A stored value that does not parse is converted by Util.ToInt32, and the result
                // becomes the resume point.
                idUltimoEnviado = Util.ToInt32(idUltimaPontuacaoValida);
            }
            
            //2) Obtém o último ID gerado, dessa estação (das vendas de caixas fechados):            
            int idUltimaPontuacaoDoPDV_CaixaFechado = obterIdUltimaPontuacaoDoPDV_CaixaFechado(numeroPDV);

            //3) Se há pontos não enviados, envia em lote:
            if (!(idUltimaPontuacaoDoPDV_CaixaFechado > idUltimoEnviado))
            {
                Util.GerarLog(TiposLog.PontuacaoFidelidade, "Não há pontuações Time Card há serem enviadas");
                return new ResultadoMetodo(true);
            }

            // At most 10 scorings are loaded per run. Any remaining ones are picked up by later
            // runs as the stored id advances.
            int qtdPontuacoesLote = 10;

            return this.enviarPontuacaoEmLote(null, numeroPDV, null, idUltimoEnviado, qtdPontuacoesLote);
        }

        /// <summary>
        /// Retorna o último ID de pontuações que não devem ser mais consideradas para envio. Adequado apenas a 1a vez que executarmos esta rotina.
        /// </summary>
        /// <returns></returns>
        private int obterIdUltimaPontuacaoCaixaAnterior(int numeroPDV)
        {
            if (Sistema.UltimoCaixa == null)
                return 0;

            // When the last register is still open, the previous register is taken to be the one
            // whose Id is one lower. For example, an open register 50 makes the limit 49.
            int ultimoCaixaFechado = Sistema.UltimoCaixa.Status == TiposStatusCaixa.Fechado ? Sistema.UltimoCaixa.Id : Sistema.UltimoCaixa.Id - 1;

            Data.Venda vendaAlias = null;
            Data.Caixa caixaAlias = null;

            // Returns the highest scoring id among sales whose register belongs to the PDV with
            // this Id and whose register id is at or below that limit. When there is no such
            // scoring, the result is 0.
            return Sistema.Sessao.QueryOver<PontuacaoProgramaFidelidade>()
                                                                        .JoinAlias(p => p.Venda, () => vendaAlias)
                                                                        .JoinAlias(p => p.Venda.Caixa, () => caixaAlias)
                                                                        .Where(() => caixaAlias.PDV.Id == numeroPDV && caixaAlias.Id <= ultimoCaixaFechado)
                                                                        .OrderBy(p => p.Id)
                                                                        .Desc
                                                                        .Select(p => p.Id)
                                                                        .Take(1)
                                                                        .SingleOrDefault<int?>()
                                                                        .GetValueOrDefault();
        }

        /// <summary>
        /// Retorna o último ID de pontuação do PDV informado (deve ser de caixa fechado)
        /// </summary>
        /// <returns></returns>
        private int obterIdUltimaPontuacaoDoPDV_CaixaFechado(int numeroPDV)
        {
            Data.Venda vendaAlias = null;
            Data.Caixa caixaAlias = null;

            // Same newest-id query as obterIdUltimaPontuacaoCaixaAnterior, but the filter is
            // register status Fechado instead of an id limit. When this PDV has no such scoring,
            // the result is 0.
            return Sistema.Sessao.QueryOver<PontuacaoProgramaFidelidade>()
                                                                        .JoinAlias(p => p.Venda, () => vendaAlias)
                                                                        .JoinAlias(p => p.Venda.Caixa, () => caixaAlias)
                                                                        .Where(() => caixaAlias.PDV.Id == numeroPDV && caixaAlias.StatusNumerico == (short)TiposStatusCaixa.Fechado)
                                                                        .OrderBy(p => p.Id)
                                                                        .Desc
                                                                        .Select(p => p.Id)
                                                                        .Take(1)
                                                                        .SingleOrDefault<int?>()
                                                                        .GetValueOrDefault();
        }

        #endregion
    }
}
