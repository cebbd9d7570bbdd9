#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.TEFDedicado;

#endregion

namespace Melnorel.RenlaZa.Business
{
    #region TEF

    public partial class TEF
    {
        #region Provisório CliSiTef

        public static bool CliSiTef_EventoImprimirComprovante(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSitef)
        {
            var result = true;

            // Printing is attempted only when there are transactions and at least one still has a
            // receipt to print.
            if (Util.IsNullOrEmpty(conjuntoTransacoesCliSitef.Transacoes) == false &&
                VerificarExistenciaComprovanteAImprimir_SiTef(conjuntoTransacoesCliSitef))
            {
                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...",
                    TiposMensagemTela.Informacao, false);

                result = imprimirComprovantesCliSiTef(conjuntoTransacoesCliSitef, true);

                // Só limpa comprovantes após o processamento da fila de impressão
                if (result)
                {
                    // Only the last transaction's first-copy receipt is cleared. This marks it as
                    // printed so a repeated event does not reprint it.
                    conjuntoTransacoesCliSitef.Transacoes.Last().ComprovanteVia1 = string.Empty;
                }

                CacheDados.ComunicacaoUsuario.LimparMensagemTela();
            }

            return result;
        }

        #endregion

        #region Permanente

        public static ResultadoMetodo ValidarCodigoBarras(string codigoBarras)
        {
            return CliSiTef.ValidarCodigoBarras(codigoBarras);
        }

        #endregion

        #region Seicon

        /// <summary>
        /// Tenta conectar-se ao gerenciador da Seicon
        /// </summary>
        /// <returns>True caso seja possível conectar-se; caso contrário, false.</returns>
        /// <remarks>Se for retornado false essa função exibe mensagem ao usuário informando o erro.</remarks>
        public static bool InicializarTEFSeicon()
        {
            // The connection is only a reachability probe and is closed straight away. Messages
            // about bad configuration are shown inside ConectarSeicon.
            TcpClient tcpClient = ConectarSeicon();

            bool totalmenteInicializado = tcpClient.Connected;

            if (!totalmenteInicializado)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível conectar-se ao serviço da Seicon." +
                    "\r\nO pagamento com cartão Seicon pode não funcionar.", TiposMensagem.Erro);
            }

            tcpClient.Close();

            return totalmenteInicializado;
        } 

        /// <summary>
        /// Executa transação no gerenciador TEF Seicon
        /// </summary>
        /// <param name="tipoTransacao">Tipo de transação a ser executada</param>
        /// <param name="valorPagamento">Valor do pagamento</param>
        /// <param name="identificadorOperacao">Identificador da operação que gerou a transação</param>
        /// <param name="funcionarioOperacao">Funcionário que está efetuando a operação a gerou a transação</param>
        /// <returns>Dados da transação efetuada</returns>
        public static TransacaoSeicon RealizarTransacaoSeicon(TiposTransacaoSeicon tipoTransacao, double valorPagamento,
            int identificadorOperacao, Funcionario funcionarioOperacao)
        {
            string numeroCartao = null;
            string senha = null;
            int parcelas = 1;
            string autorizacaoVendaACancelar = null;

            // Captura número do cartão
            RetornoComunicacaoUsuario capturaDeDados = CacheDados.ComunicacaoUsuario.
                SolicitarEntradaDadoNumerico("Seicon", "Informe o número do cartão", false, 0, null, null, 13, 16, false,
                false, null, true);

            if (capturaDeDados.Resultado != TiposRetornoComunicacaoUsuario.OK)
            {
                return null;
            }

            numeroCartao = capturaDeDados.Conteudo.ToString();

            // A missing or invalid profile value gives a value of 1 or less here, which skips the
            // installment prompt and keeps parcelas at 1.
            int maximoParcelas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(
                PerfisLogicos.Seicon_quantidade_maxima_de_parcelas));

            TransacaoSeicon transacaoSeicon = null;

            bool executarNovamente = false;
            bool numeroCartaoJaCapturado;

            // The loop runs at most twice. The first pass sends without a password. If the service
            // asks for one, the password is captured and executarNovamente forces a second pass.
            // That pass has numeroCartaoJaCapturado true, so installments, authorization and
            // password are not asked again and the loop ends.
            do
            {
                numeroCartaoJaCapturado = executarNovamente;
                executarNovamente = false;

                // A fresh request object is built on every pass. The values captured earlier
                // (parcelas, autorizacaoVendaACancelar, senha) are held in locals so they survive
                // into the rebuilt request.
                transacaoSeicon = new TransacaoSeicon();
                transacaoSeicon.TipoTransacaoSeicon = tipoTransacao;
                transacaoSeicon.Caixa = Sistema.UltimoCaixa;
                transacaoSeicon.Loja = Sistema.Empresa;
                transacaoSeicon.IdentificadorOperacao = identificadorOperacao;
                transacaoSeicon.Operador = funcionarioOperacao;
                transacaoSeicon.Observacao = string.Empty;
                transacaoSeicon.Valor = valorPagamento;
                transacaoSeicon.NumeroCartao = numeroCartao;
                // Null password and authorization are sent as empty strings, so the serialized
                // request never contains nulls.
                transacaoSeicon.Senha = senha ?? string.Empty;
                transacaoSeicon.Parcelas = parcelas;
                transacaoSeicon.AutorizacaoVendaACancelar = autorizacaoVendaACancelar ?? string.Empty;

                // Captura parcelas se maximoParcelas for maior que 1
                if (tipoTransacao == TiposTransacaoSeicon.EfetuarPagamento && !numeroCartaoJaCapturado && maximoParcelas > 1)
                {
                    // The installment prompt is bounded to the range 1..maximoParcelas, with 1 as
                    // the default.
                    capturaDeDados = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Seicon",
                        "Informe o número de parcelas", false, 0, 1, maximoParcelas, null, null, false, false, 1, false);

                    if (capturaDeDados.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    {
                        // Cancelling any prompt discards the transaction and returns null. The
                        // refusal message below is then skipped because it requires a non-null
                        // transaction.
                        transacaoSeicon = null;
                        break;
                    }

                    parcelas = Util.ToInt32(capturaDeDados.Conteudo.ToString());

                    // Atualiza o número de parcelas na requisição
                    transacaoSeicon.Parcelas = parcelas;
                }

                // Captura autorizacaoVendaACancelar se for cancelamento, para que o usuário possa fornecer esse código mais
                // de uma vez em caso de erro na resposta do serviço Seicon
                if (tipoTransacao == TiposTransacaoSeicon.CancelarPagamento && !numeroCartaoJaCapturado)
                {
                    // The authorization code is accepted with 1 to 10 digits.
                    capturaDeDados = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Seicon",
                        "Informe o código de autorização da venda a ser cancelada", false, 0, null, null, 1, 10, false,
                        false, null, true);

                    if (capturaDeDados.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    {
                        transacaoSeicon = null;
                        break;
                    }

                    autorizacaoVendaACancelar = capturaDeDados.Conteudo.ToString();

                    // Atualiza o código da venda a cancelar na requisição
                    transacaoSeicon.AutorizacaoVendaACancelar = autorizacaoVendaACancelar;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Aguardando resposta do gerenciador Seicon");

                // The returned reference replaces the request. In the shown code it is the same
                // object with the response fields filled in.
                transacaoSeicon = enviarRequisicaoSeicon(transacaoSeicon);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // Error cases fall through to the refusal message after the loop, because
                // TransacaoAprovada is not set when the exchange fails.
                if (transacaoSeicon != null)
                {
                    // USUARIO desconectado do servico
                    if (transacaoSeicon.ErroConexao)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível conectar-se ao serviço do cartão Seicon." +
                            "\r\nA operação não poderá ser concluída.", TiposMensagem.Advertencia);
                    }
                    // Erro de envio ou resposta
                    else if (transacaoSeicon.ErroRequisicao)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um erro na comunicação com o serviço do cartão Seicon." +
                            (tipoTransacao == TiposTransacaoSeicon.ConsultarSaldo ? string.Empty :
                            "\r\nPor favor, verifique se a operação foi concluída no aplicativo da Seicon."),
                            TiposMensagem.Advertencia);
                    }
                    // Resposta inválida
                    else if (!transacaoSeicon.NumeroConsultaValidado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um problema na validação da resposta do serviço do cartão Seicon." +
                            (tipoTransacao == TiposTransacaoSeicon.ConsultarSaldo ? string.Empty :
                            "\r\nPor favor, verifique se a operação foi concluída no aplicativo da Seicon."),
                            TiposMensagem.Advertencia);
                    }
                    // Exige digitação da senha
                    else if (transacaoSeicon.SolicitarSenha && !numeroCartaoJaCapturado)
                    {
                        capturaDeDados = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha("Seicon",
                            "Informe a senha do cartão", false, 10);

                        if (capturaDeDados.Resultado != TiposRetornoComunicacaoUsuario.OK)
                        {
                            transacaoSeicon = null;
                            break;
                        }

                        senha = capturaDeDados.Conteudo.ToString();

                        // Atualiza o valor da senha na requisição
                        transacaoSeicon.Senha = senha;

                        // Se chegar aqui, todos os dados necessários estão capturados
                        executarNovamente = true;
                    }
                }

            } while (executarNovamente);

            // Exibe mensagem de transação negada
            if (transacaoSeicon != null && !transacaoSeicon.TransacaoAprovada)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Transação não autorizada." +
                    (Util.IsNullOrTrimEmpty(transacaoSeicon.Status) ? string.Empty : "\r\n\r\nMotivo: " +
                    transacaoSeicon.Status), TiposMensagem.Advertencia);
            }

            return transacaoSeicon;
        }

        /// <summary>
        /// Envia requisição (pagamento, saldo ou cancelamento) ao serviço da Seicon
        /// </summary>
        /// <param name="transacaoSeicon">Dados da requisição a ser enviada para o serviço</param>
        /// <returns>Transação Seicon com dados da resposta. Pode ser null em caso de erro inesperado.</returns>
        /// <remarks>Esse método pode ficar parado até 30 segundos até receber a resposta (ou não) do serviço Seicon</remarks>
        private static TransacaoSeicon enviarRequisicaoSeicon(TransacaoSeicon transacaoSeicon)
        {
            // Flags are reset before every send because the same TransacaoSeicon can be resent in
            // the password retry loop. Without this, a stale error or validation flag from the
            // previous attempt would carry over.
            transacaoSeicon.ErroConexao = false;
            transacaoSeicon.ErroRequisicao = false;
            transacaoSeicon.NumeroConsultaValidado = false;

            TcpClient tcpClient = ConectarSeicon();

            // A failed or unconfigured connection comes back as an unconnected TcpClient rather
            // than null, so Connected is the only signal checked here.
            if (!tcpClient.Connected)
            {
                transacaoSeicon.ErroConexao = true;
                tcpClient.Close();
                return transacaoSeicon;
            }

            string stringRecebida = string.Empty;

            try
            {
                using (NetworkStream stream = tcpClient.GetStream())
                {
                    string stringEnviada = transacaoSeicon.ToString();
                    // Frames the request with a four-digit, zero-padded length prefix counted in
                    // characters before encoding, e.g. a 57-character body is sent as "0057"
                    // followed by the body. A body of 10000 characters or more would produce a
                    // five-digit prefix.
                    stringEnviada = stringEnviada.Length.ToString("0000") + stringEnviada;

                    // Code page 1252 is used for both sending and decoding the body, so accented
                    // text round-trips consistently. The length prefix of the reply is decoded
                    // with Encoding.Default, which only matches when it is all digits.
                    byte[] bytes = Encoding.GetEncoding(1252).GetBytes(stringEnviada);

                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();

                    bytes = new byte[4];
                    // The reply uses the same framing: four bytes of ASCII digits giving the
                    // length, then the body. Convert.ToInt32 throws on non-numeric bytes, which
                    // lands in the catch and marks ErroRequisicao.
                    lerBytesSeicon(stream, bytes);

                    int tamanhoResposta = Convert.ToInt32(Encoding.Default.GetString(bytes));

                    bytes = new byte[tamanhoResposta];
                    // Reads repeat until the whole body has arrived. The 30-second
                    // ReceiveTimeout set in ConectarSeicon bounds each Read, and a timeout
                    // surfaces as an exception caught below.
                    lerBytesSeicon(stream, bytes);

                    stringRecebida = Encoding.GetEncoding(1252).GetString(bytes);

                    transacaoSeicon.ExtrairDadosRespostaSeicon(stringRecebida);
                }
            }
            catch (Exception ex)
            {
                transacaoSeicon.ErroRequisicao = true;

                Util.GerarLog(TiposLog.Erro, string.Format("SEICON - Erro na operação {0}: {1}",
                    Util.GetDescription(transacaoSeicon.TipoTransacaoSeicon), Util.GetExceptionDetails(ex)));

                // stringRecebida stays empty if the failure happened before the body was read, so
                // this log shows an empty response in that case.
                Util.GerarLog(TiposLog.Erro, string.Format("Resposta SEICON: {0}",
                    stringRecebida ?? "NULL"));
            }
            finally
            {
                // The client is closed on every path after a successful connect, including
                // exceptions. The early return above skips this because nothing was connected.
                tcpClient.Close();
            }

            return transacaoSeicon;
        }

        private static void lerBytesSeicon(NetworkStream stream, byte[] bytes)
        {
            int lidos = 0;
            while (lidos < bytes.Length)
            {
                int n = stream.Read(bytes, lidos, bytes.Length - lidos);
                if (n <= 0)
                {
                    throw new System.IO.EndOfStreamException("Conexão encerrada antes do fim da resposta Seicon.");
                }
                lidos += n;
            }
        }

        /// <summary>
        /// Tenta conectar-se ao serviço ConnectCard da Seicon a partir do endereço e porta
        /// que foram configurados nos perfis
        /// </summary>
        /// <returns>Um TcpClient com o resultado da conexão</returns>
        private static TcpClient ConectarSeicon()
        {
            // Always returns a TcpClient, never null. Callers must test Connected and must Close
            // it themselves.
            TcpClient tcpClient = new TcpClient();

            string ipGerenciadorSeicon = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Seicon_gerenciador_IP);
            int portaGerenciadorSeicon = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Seicon_gerenciador_porta));

            // A blank address or a port of zero or less shows a message and returns an unconnected
            // client. Util.ToInt32 on a missing profile is expected to yield a value of zero or
            // less here.
            if (Util.IsNullOrTrimEmpty(ipGerenciadorSeicon) || portaGerenciadorSeicon <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O endereço e a porta do serviço gerenciador Seicon não foram configurados corretamente." +
                    "\r\nNão foi possível conectar-se com o serviço.", TiposMensagem.Advertencia);

                return tcpClient;
            }

            try
            {
                // IPAddress.Parse accepts only a literal IP, not a host name. A host name throws,
                // is logged, and leaves the client unconnected.
                IPAddress endereco = IPAddress.Parse(ipGerenciadorSeicon);
                tcpClient.Connect(endereco, portaGerenciadorSeicon);

                // The timeout is set only after Connect succeeds. It limits each blocking Read in
                // enviarRequisicaoSeicon to 30 seconds.
                tcpClient.ReceiveTimeout = 30000;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "Erro ao conectar com serviço ConnectCard da Seicon: " +
                    Util.GetExceptionDetails(ex));
            }

            return tcpClient;
        }

        /// <summary>
        /// Trata impressão dos comprovantes Seicon da operação atual, conforme o perfil de impressão do saldo:
        /// 0 = Imprime o saldo no comprovante sem exibir mensagem ao usuário.
        /// 2 = Pergunta, para cada pagamento, se o usuário deseja imprimir o saldo do cartão.
        /// Demais valores = Não imprime o saldo.
        /// </summary>
        public static void TratarImpressaoComprovantesSeiconOperacaoAtual()
        {
            // Caso não tenha nenhum gerenciador TEF Seicon válido cadastrado, retorna
            if (CacheDados.GerenciadorTEFSeicon == null)
            {
                return;
            }

            int gerenciadorIdSeicon = CacheDados.GerenciadorTEFSeicon.Id;

            if (gerenciadorIdSeicon <= 0) // Case não tenha o gerenciador Seicon cadastrado, retorna
            {
                return;
            }

            // Obtém dados da operação atual
            List<Pagamento> pagamentos;
            Cliente cliente;
            Conveniado conveniado;
            string placaVeiculo;
            string marcaVeiculo;
            string nomeMotorista;
            int km;

            PDV.ObterDadosOperacaoAtual(out pagamentos, out cliente, out conveniado, out placaVeiculo, out marcaVeiculo,
                out nomeMotorista, out km);

            if (Util.IsNullOrEmpty(pagamentos)) // Não há pagamentos registrados na operação atual, retorna
            {
                return;
            }

            // An agreement holder takes precedence over the customer for the name printed on the
            // receipt.
            Pessoa pessoa = (Pessoa)conveniado ?? cliente;

            bool perguntarImprimirSaldo = false;
            bool imprimirSaldo = false;

            // A missing or non-numeric profile value is treated as 0 by Util.ToInt32 and makes
            // this branch print the balance without asking.
            int perfilSeicon = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Seicon_imprimir_saldo_no_comprovante));

            if (perfilSeicon == 2) // Pergunta ao usuário se deseja imprimir o saldo
            {
                perguntarImprimirSaldo = true;
            }
            else if (perfilSeicon == 0) // Imprime o saldo sem exibir mensagem ao usuário
            {
                imprimirSaldo = true;
            }

            foreach (Pagamento item in pagamentos)
            {
                // Considera apenas pagamentos efetuados pelo gerenciador Seicon
                if (item.DetalhePgtoCartao != null &&
                    item.DetalhePgtoCartao.GerenciadorId == gerenciadorIdSeicon &&
                    item.DetalhePgtoCartao.DadosTransacaoTEF is TransacaoSeicon)
                {
                    TransacaoSeicon transacaoSeicon = item.DetalhePgtoCartao.DadosTransacaoTEF as TransacaoSeicon;

                    if (transacaoSeicon != null)
                    {
                        if (perguntarImprimirSaldo)
                        {
                            // Confirma se deseja visualizar o saldo do cartão
                            imprimirSaldo = CacheDados.ComunicacaoUsuario.
                                ApresentarMensagemSimNao(string.Format("Final do cartão: {0} - Valor do pagamento: {1:c}" +
                                "\r\n\r\nDeseja imprimir o saldo desse cartão no comprovante do pagamento?",
                                transacaoSeicon.NumeroCartao.Substring(transacaoSeicon.NumeroCartao.Length - 4, 4),
                                transacaoSeicon.Valor), TiposMensagem.Interrogacao);
                        }

                        // Imprime o comprovante da transação Seicon. Caso ocorra algum erro paro função de impressão sequencial
                        // e não exibo novamente mensagem de confirmação
                        if (ImprimirComprovanteSeicon(transacaoSeicon, pessoa, placaVeiculo, marcaVeiculo, nomeMotorista, km,
                                imprimirSaldo, item) == false)
                        {
                            // The first failed print stops the remaining payments, so no further
                            // balance questions are shown.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Imprime comprovante de transação Seicon (pagamento, saldo e cancelamento) de forma resumida
        /// </summary>
        /// <param name="transacaoSeicon">Dados que serão gravados no comprovante</param>
        /// <returns>True quando o comprovante foi impresso com sucesso, caso contrário false.</returns>
        public static bool ImprimirComprovanteSeicon(TransacaoSeicon transacaoSeicon)
        {
            // Used for standalone receipts. There is no customer or vehicle data, and the balance
            // is always printed.
            return ImprimirComprovanteSeicon(transacaoSeicon, null, null, null, null, 0, true, null);
        }

        /// <summary>
        /// Imprime comprovante de transação Seicon (pagamento, saldo e cancelamento) de forma resumida
        /// </summary>
        /// <param name="transacaoSeicon">Dados que serão gravados no comprovante</param>
        /// <returns>True quando o comprovante foi impresso com sucesso, caso contrário false.</returns>
        /// <remarks>Variável pessoa neste momento é só para registrar o nome dela no comprovante</remarks>
        public static bool ImprimirComprovanteSeicon(TransacaoSeicon transacaoSeicon, Pessoa pessoa, string placaVeiculo,
            string marcaVeiculo, string nomeMotorista, int km, bool imprimirSaldo, Pagamento pgto)
        {
            int colunasComprovante = ComunicacaoECF.ObterNumeroColunasImpressao();
            // Masks all but the last four digits with a fixed twelve asterisks, whatever the card
            // length. For example, a 16-digit card ending 1234 prints as ************1234.
            string cartaoFormatado = new string('*', 12) + transacaoSeicon.NumeroCartao.Substring(
                transacaoSeicon.NumeroCartao.Length - 4, 4);

            string comprovante = string.Empty;

            comprovante += Util.CentralizarTexto("CARTAO SEICON", colunasComprovante) + "\r\n";
            comprovante += "\r\n";

            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.CancelarPagamento)
            {
                comprovante += Util.CentralizarTexto("*** CANCELAMENTO DE PAGAMENTO ***", colunasComprovante) + "\r\n";
                comprovante += "\r\n";

                comprovante += "DADOS DA TRANSACAO CANCELADA:\r\n";
            }

            comprovante += Util.CentralizarTexto(string.Format("{0:dd/MM/yyyy HH:mm:ss} - TN:{1} - PDV:{2}", transacaoSeicon.DataHora,
                transacaoSeicon.Caixa.Turno, transacaoSeicon.Caixa.NumeroPDV), colunasComprovante) + "\r\n";

            comprovante += Util.CentralizarTexto(string.Format("CARTAO: {0}", cartaoFormatado), colunasComprovante) + "\r\n";

            comprovante += "\r\n";

            comprovante += Util.SubstringEx(string.Format("ESTAB: {0}", Sistema.Empresa.RazaoSocialOuNomeFantasia),
                colunasComprovante) + "\r\n";

            // Evitar imprimir código de autorização zerado.
            if (Util.IsNullOrTrimEmpty(transacaoSeicon.AutorizacaoOperacao) == false &&
                transacaoSeicon.AutorizacaoOperacao.Replace("0", "").Length > 0)
            {
                comprovante += string.Format("AUT: {0}", transacaoSeicon.AutorizacaoOperacao) + "\r\n";
            }

            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.ConsultarSaldo)
            {
                // A balance query receipt shows only the balance, with no sale, vehicle or
                // signature lines.
                comprovante += string.Format("SALDO: {0:c}", transacaoSeicon.Saldo);
            }
            else
            {
                comprovante += string.Format("VENDA CREDITO {0}", transacaoSeicon.Parcelas <= 1 ? "A VISTA" :
                    transacaoSeicon.Parcelas + " PARCELAS") + "\r\n";

                comprovante += string.Format("VALOR: {0:c}", transacaoSeicon.Valor) + "\r\n";

                if (imprimirSaldo)
                {
                    comprovante += string.Format("SALDO: {0:c}", transacaoSeicon.Saldo) + "\r\n";
                }

                // Demais detalhes posicionados no final do comprovante Seicon
                bool outrosDetalhesSeicon;

                string marcaDoVeiculo = string.Empty;
                string montarOutrosDetalhesSeicon = string.Empty;
                string montarDadosEmpresa = string.Empty;

                // A plate made only of dashes counts as absent.
                outrosDetalhesSeicon = (placaVeiculo != null && !Util.IsNullOrTrimEmpty(placaVeiculo.Replace("-", "")));

                bool marcaSeiconValida = !Util.IsNullOrTrimEmpty(marcaVeiculo);
                bool motoristaValido = !Util.IsNullOrTrimEmpty(nomeMotorista);
                bool kmValido = (km > 0);

                if (outrosDetalhesSeicon)
                {
                    if (montarOutrosDetalhesSeicon.Length > 0)
                    {
                        montarOutrosDetalhesSeicon += " - ";
                    }
                    montarOutrosDetalhesSeicon += "PLACA: " + placaVeiculo;
                }

                if (marcaSeiconValida)
                {
                    if (montarOutrosDetalhesSeicon.Length > 0)
                    {
                        montarOutrosDetalhesSeicon += " - ";
                    }
                    montarOutrosDetalhesSeicon += "MARCA: " + marcaVeiculo;
                }

                if (montarOutrosDetalhesSeicon.Length > 0)
                {
                    marcaDoVeiculo += montarOutrosDetalhesSeicon + "\r\n";
                }

                if (motoristaValido)
                {
                    if (montarDadosEmpresa.Length > 0)
                    {
                        montarDadosEmpresa += " - ";
                    }
                    montarDadosEmpresa += "MOTORISTA: " + nomeMotorista;
                }

                if (kmValido)
                {
                    if (montarDadosEmpresa.Length > 0)
                    {
                        montarDadosEmpresa += " - ";
                    }
                    montarDadosEmpresa += "KM: " + km.ToString();
                }

                if (montarDadosEmpresa.Length > 0)
                {
                    marcaDoVeiculo += montarDadosEmpresa + "\r\n";
                }

                if (marcaDoVeiculo.Length > 0)
                {
                    comprovante += "\r\n" + marcaDoVeiculo;
                }

                if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.EfetuarPagamento)
                {
                    comprovante += "\r\n";

                    comprovante += "RECONHECO E PAGAREI A DIVIDA AQUI REPRESENTADA\r\n";
                    comprovante += "\r\n";
                    comprovante += "\r\n";
                    comprovante += new string('-', colunasComprovante) + "\r\n";

                    if (pessoa != null && Util.IsNullOrTrimEmpty(pessoa.Nome) == false)
                    {
                        comprovante += Util.CentralizarTexto(
                            Util.SubstringEx(pessoa.Nome, colunasComprovante), colunasComprovante) + "\r\n";
                    }

                    comprovante += Util.CentralizarTexto(
                        "CONFIRA A ASSINATURA", colunasComprovante);
                }
            }

            // Trailing line breaks are trimmed so the printer does not feed blank lines after the
            // last text.
            comprovante = comprovante.TrimEnd(new char[] { '\n', '\r' });
            //Caso esteja ocorrendo implicação na impreção por conta de caracteres estranhos
            comprovante = Util.RemoverCaracteresNaoImprimiveis(comprovante);

            bool outroRetornoSeicon = true;

            // Pagamento efetuado fora do modo console
            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.EfetuarPagamento &&
                pgto != null && !ComunicacaoECF.Console)
            {
                outroRetornoSeicon = false;
            }

            return imprimirComprovanteTEFSeicon(transacaoSeicon, comprovante, pgto, outroRetornoSeicon);
        }

        /// <summary>
        /// Exibe mensagem de aviso caso a operação possua pagamentos Seicon
        /// </summary>
        /// <param name="pagamentosOperacao">Lista de pagamentos da operação</param>
        internal static void TratarCancelamentoPagamentosSeicon(List<Pagamento> pagamentosOperacao)
        {
            if (Util.IsNullOrEmpty(pagamentosOperacao))
            {
                return;
            }

            if (CacheDados.GerenciadorTEFSeicon == null || CacheDados.GerenciadorTEFSeicon.Id <= 0)
            {
                return;
            }

            int pagamentosSeiconNaOperacao = 0;

            foreach (Pagamento item in pagamentosOperacao)
            {
                // This count does not check the TEF data type, unlike
                // TratarImpressaoComprovantesSeiconOperacaoAtual. Any card payment made through
                // the Seicon manager is counted.
                if (item.DetalhePgtoCartao != null && item.DetalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEFSeicon.Id)
                {
                    pagamentosSeiconNaOperacao++;
                }
            }

            if (pagamentosSeiconNaOperacao > 0)
            {
                bool maisdeUmPagamentoSeicon = pagamentosSeiconNaOperacao > 1;

                // {0} adds the plural "s" and {1} picks the verb form, e.g. two payments give
                // "pagamentos ... não puderam ser cancelados".
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! Essa operação contém pagamento" +
                    "{0} com cartão Seicon, que não {1} ser cancelado{0}." +
                    "\r\nPor favor, faça o cancelamento desse{0} pagamento{0} diretamente no sistema da Seicon.",
                    maisdeUmPagamentoSeicon ? "s" : string.Empty, maisdeUmPagamentoSeicon ? "puderam" : "pôde"), TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Exibe mensagem de aviso caso a pagamento Seicon seja o que está sendo cancelado
        /// </summary>
        /// <param name="pgto">Pagamento que esta sendo cancelado</param>
        internal static void TratarCancelamentoPagamentoSeicon(Pagamento pgto)
        {
            if (CacheDados.GerenciadorTEFSeicon == null || CacheDados.GerenciadorTEFSeicon.Id <= 0)
            {
                return;
            }

            // pgto must not be null. Only DetalhePgtoCartao is null-checked.
            if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEFSeicon.Id)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O pagamento foi cancelado no sistema, " +
                    "mas não pôde ser cancelado no gerenciador Seicon.\r\nPor favor, faça o cancelamento desse pagamento" +
                    " diretamente no sistema da Seicon.", TiposMensagem.Erro);
            }
        }

        #endregion
    }

    #endregion
}
