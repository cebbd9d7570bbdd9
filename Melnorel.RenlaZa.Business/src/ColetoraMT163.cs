/*
 * Drives the card reader through fixed command frames. RetornaComando picks a frame, and
 * EnviarComando appends an XOR checksum and writes it. Each public operation then polls the shared
 * IsRespostaPorta flag with short sleeps before ProcessaResposta parses the shared Buffer.
 * ValidaComando checks the checksum and extracts the data bytes, and the Obtem helpers turn them
 * into a status flag, version text, card-number hex string or StatusColetora bit set.
 * IniciarComunicacao must run first, because the firmware version it reads sets
 * ExecutarComandosFrontEnd, which decides whether the button commands are sent at all. Every send
 * clears Buffer and IsRespostaPorta, so only one command can be awaited at a time.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Iniciar, EscreverNaPortaSerial, Buffer, IsRespostaPorta and TituloLog are inherited from
    /// Coletora. Every method here is static, so all callers share one reply buffer, one response
    /// flag and one lock timer.
    /// </summary>
    public class ColetoraMT163 : Coletora
    {
        /// <summary>
        /// Stays null until ManterCartaoTravado first runs, then is created once and reused.
        /// ColetarCartao and LiberarCartao stop it, and ManterCartaoTravado starts it again.
        /// </summary>
        private static System.Timers.Timer TimerControleTravamentoCartao;

        /// <summary>
        /// Held while a reply is awaited, so a lock timer tick does not clear the shared reply state.
        /// </summary>
        private static readonly object TravaComunicacao = new object();

        /// <summary>
        /// Written by LigarLed and DesligarLed and also inside ProcessaResposta for the two LED
        /// commands. The final value a caller sees is the one assigned last in LigarLed or
        /// DesligarLed.
        /// </summary>
        public static bool IsLedAtivado { get; private set; }

        /// <summary>
        /// Determina se o executará comandos nos botões do frontend no adaptador de cartão Voyager
        /// </summary>
        public static bool ExecutarComandosFrontEnd { get; private set; }

        /// <summary>
        /// Realiza a validação do BCC de um buffer
        /// </summary>
        /// <param name="buffer">array com bytes recebidos da porta serial</param>
        /// <returns>flag indicando se a operação obteve sucesso ou não</returns>
        private static bool ValidaBCC(byte[] buffer)
        {
            // The body is every byte except the last one. The last byte is the checksum that the
            // reader sent with the reply.
            byte[] buff = new byte[buffer.Length - 1];
            for (int i = 0; i < buffer.Length - 1; i++)
            {
                buff[i] = buffer[i];
            }
            // Succeeds only when the XOR of the body equals that final byte. For example, the body
            // 0x05 0x03 needs a final byte of 0x06.
            return ColetoraMT163.CalculaBCC(buff) == buffer[buffer.Length - 1];
        }

        /// <summary>
        /// Calcula o BCC do buffer recebido
        /// </summary>
        /// <param name="buffer">array de bytes recebidos</param>
        /// <returns>valor do checksum</returns>
        private static byte CalculaBCC(byte[] buffer)
        {
            // The XOR runs over every byte starting from zero, so an empty array gives 0 and the
            // order of the bytes does not change the result.
            byte checksum = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                checksum ^= buffer[i];
            }
            return checksum;
        }

        /// <summary>
        /// Inicia a comunicação com a coletora de cartão
        /// </summary>
        /// <returns></returns>
        public static bool IniciarComunicacao()
        {
            // Stays false unless Iniciar succeeds and the version text is read and handled without
            // an exception.
            bool retorno = false;
            try
            {
                // If Iniciar fails, nothing is sent, but the finally block below still clears the
                // reply state.
                retorno = Iniciar();
                if (retorno)
                {
                    string versao = null;

                    // LigarLed clears Buffer and IsRespostaPorta in its own finally block, so its
                    // reply cannot be mistaken for the version reply awaited next.
                    LigarLed();
                    EnviarComando(ColetoraComando.Versao);

                    // Polling a cada 400ms; sai assim que a resposta chega.
                    int timeout = 0;
                    // Five polls of 400 ms give the version reply at most 2 s. DoEvents runs
                    // between the sleeps so the user interface keeps processing messages.
                    while (timeout < 5 && !IsRespostaPorta)
                    {
                        Thread.Sleep(400);
                        Util.DoEvents();
                        timeout++;
                    }

                    // Obtem a versão do firmware da coletora
                    ProcessaResposta(ColetoraComando.Versao, out versao);

                    try
                    {
                        Util.GerarLog(TiposLog.Coletora, "Modelo e/ou versão: " + versao);

                        // Os dois primeiros volumes (15 e 16) da Voyager Duo já são fabricados e vem de fabrica já com o firmware de controle dos botôes no frente
                        // Nos primeiros volumes que vieram sem ter o comando embarcado no leitor, alteramos o firmware na assistência técnica
                        // Então neste primeiro momento caso a versão do firmware for 1.025 habilita o processamento dos comandos
                        string[] versaoSplit = versao.Split(' ');

                        // Only text that splits into exactly two parts is parsed. Any other shape
                        // leaves ExecutarComandosFrontEnd unchanged, which means false unless an
                        // earlier start set it.
                        if (versaoSplit != null && versaoSplit.Length == 2)
                        {
                            // The second part loses its "V" and is parsed by System.Version, which
                            // throws on text that is not a version; that exception is caught
                            // below. System.Version compares numeric components, so "1.025" and
                            // "1.25" are equal here.
                            Version firmware = new Version(versaoSplit[1].Replace("V", string.Empty));

                            // Sempre 1.025
                            ExecutarComandosFrontEnd = (firmware == new Version("1.025"));
                        }

                        // Atualiza mensagem de status no painel de venda
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Coletora de cartões " + versao);

                        //aguarda para não atropelar os próximos comandos
                        for (int i = 0; i < 10; i++)
                        {
                            // Ten pauses of 300 ms hold the caller for about 3 s after the version
                            // is shown.
                            Thread.Sleep(300);
                            Util.DoEvents();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Coletora, ex.ToString());
                        // A failure to interpret the version turns the whole start into a failure,
                        // even though the port was opened and the LED was switched on.
                        retorno = false;

                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema não conseguiu identificar a versão do firmware da coletora de cartões. Essa informação é crucial para assegurar a continuidade da venda e a integridade dos dados transmitidos à Retaguarda." + "\n" +
                                                                           "Se persistir, entre em contato com o suporte." + "\n" +
                                                                           "" + "\n" +
                                                                           "Recebido: " + versao + "\n" +
                                                                           "Erro: " + ex.Message);
                    }
                }
            }
            finally
            {
                // Runs on every path, including exceptions, so the next command always starts with
                // an empty buffer and a cleared flag.
                Buffer = null;
                IsRespostaPorta = false;

                // TituloLog decides whether a separator line is written after the start sequence.
                if (TituloLog) Util.GerarLog(TiposLog.Coletora, "================================================================");
            }
            return retorno;
        }

        /// <summary>
        /// Retorna o array de bytes de acordo com o comando passado
        /// </summary>
        /// <param name="comando">Comando a ser enviado para a coletora</param>
        /// <returns>o array de bytes do comando requisitado</returns>
        private static byte[] RetornaComando(ColetoraComando comando)
        {
            // A null result makes EnviarComando return false without writing anything to the port.
            byte[] retorno = null;
            switch (comando)
            {
                case ColetoraComando.Versao:
                    retorno = new byte[] { 0x02, 0x00, 0x02, 0x30, 0x30, 0x03 };
                    break;

                case ColetoraComando.StatusColetora:
                    retorno = new byte[] { 0x02, 0x00, 0x02, 0x32, 0x30, 0x03 };
                    break;
                case ColetoraComando.LigarLed:
                    retorno = new byte[] { 0x02, 0x00, 0x03, 0x30, 0x31, 0x01, 0x03 };
                    break;

                case ColetoraComando.DesligarLed:
                    retorno = new byte[] { 0x02, 0x00, 0x03, 0x30, 0x31, 0x00, 0x03 };
                    break;

                case ColetoraComando.LerNumeroCartao:
                    retorno = new byte[] { 0x02, 0x00, 0x02, 0x35, 0x31, 0x03 };
                    break;

                case ColetoraComando.LiberarCartao:
                    retorno = new byte[] { 0x02, 0x00, 0x02, 0x31, 0x30, 0x03 };
                    break;

                case ColetoraComando.ReterCartao:
                    retorno = new byte[] { 0x02, 0x00, 0x02, 0x31, 0x33, 0x03 };
                    break;

                // Comandos dos botões físicos, processados apenas quando o firmware os suporta.
                // Esse é o comando para movimentar o cartão para frente (reter)
                case ColetoraComando.BotaoTravarCartao:
                    // Without front-end support the button frames are never built, so these
                    // commands do nothing and report failure.
                    if (ExecutarComandosFrontEnd)
                        retorno = new byte[] { 0x02, 0x00, 0x02, 0x33, 0x32, 0x03 };
                    break;

                // Esse é o comando para movimentar o cartão para trás (liberar)
                case ColetoraComando.BotaoLiberarCartao:
                    if (ExecutarComandosFrontEnd)
                        retorno = new byte[] { 0x02, 0x00, 0x02, 0x33, 0x33, 0x03 };
                    break;
            }
            return retorno;
        }

        /// <summary>
        /// Solicita para a coletora 3x reter o cartão quando for inserido
        /// </summary>
        public static void ReterCartaoNaPosicaoLeitura()
        {
            // Returns without logging when the firmware has no button commands.
            if (!ExecutarComandosFrontEnd) return;

            // i counts attempts from 1 to 3, and sucesso ends the loop as soon as one reply
            // reports success.
            int i = 1;
            bool sucesso = false;
            
            do
            {
                Util.GerarLog(TiposLog.Coletora, string.Format("Solicitando para coletora reter o cartão quando for inserido. Tentativa {0}/3", i));
                // A failed send, from a null frame or a failed write, skips the wait but still
                // uses up one of the three attempts.
                if (EnviarComando(ColetoraComando.BotaoTravarCartao))
                {
                    int timeout = 0;
                    // Each attempt waits at most five polls of 150 ms, 750 ms in total, without
                    // calling DoEvents.
                    while (timeout < 5 && !IsRespostaPorta)
                    {
                        Thread.Sleep(150);
                        timeout++;
                    }

                    if (IsRespostaPorta)
                    {
                        // ObtemResposta also clears Buffer and IsRespostaPorta, so the next
                        // attempt starts clean.
                        sucesso = ObtemResposta(ColetoraComando.BotaoTravarCartao);
                        Util.GerarLog(TiposLog.Coletora, (sucesso ? "Sucesso" : "Falha") + " ao executar comando de solicitação");
                    }
                    else
                        Util.GerarLog(TiposLog.Coletora, "Sem resposta do comando de solicitação para posicionar o cartão quando for inserido.");
                }

                i++;
            } while (i <= 3 && !sucesso);

            // Reached only after all three attempts failed to get a success reply.
            if (!sucesso && i > 3)
                Util.GerarLog(TiposLog.Coletora, "Todas solicitações enviadas para coletora falharam. Verifique a conexão da coletora com o computador (porta serial) ");
        }

        /// <summary>
        /// Coleta o cartão do cliente na coletora
        /// </summary>
        public static bool ColetarCartao()
        {
            //Desliga temporizador para não continuar travando o cartão
            if (TimerControleTravamentoCartao != null)
            {
                // Each timer tick calls EnviarComando, which clears Buffer and IsRespostaPorta and
                // would wipe the reply awaited below. TituloLog is set back to true because
                // ManterCartaoTravado turned it off.
                TimerControleTravamentoCartao.Stop();
                TituloLog = true;
            }

            Thread.Sleep(200);

            IsRespostaPorta = false;
            bool retorno = false;

            if (EnviarComando(ColetoraComando.ReterCartao))
            {
                int timeout = 0;
                // Five polls of 500 ms give the reply at most 2.5 s.
                while (!IsRespostaPorta && timeout < 5)
                {
                    Thread.Sleep(500);
                    timeout++;
                }

                // Runs even after a timeout. With no reply, Buffer is null and ProcessaResposta
                // returns false.
                retorno = ObtemResposta(ColetoraComando.ReterCartao);

                if (retorno)
                    Util.GerarLog(TiposLog.Coletora, "Cartão do cliente foi coletado.");
            }
            return retorno;
        }

        /// <summary>
        /// Devolve o cartão do cliente na coletora
        /// </summary>
        public static bool LiberarCartao()
        {
            //Desliga temporizador para não continuar travando o cartão
            if (TimerControleTravamentoCartao != null)
            {
                TimerControleTravamentoCartao.Stop();
                TituloLog = true;
            }

            Thread.Sleep(200);

            bool retorno = false;
            // When the firmware supports front-end commands, release is done with the button
            // frame; otherwise the plain release frame is sent.
            ColetoraComando comando = ExecutarComandosFrontEnd ? ColetoraComando.BotaoLiberarCartao : ColetoraComando.LiberarCartao;

            // A primeira versão do firmware Voyager não permite alterar a posição do cartão com comandos externos, apenas com o botão no front end da máquina
            if (EnviarComando(comando))
            {
                int timeout = 0;
                while (!IsRespostaPorta && timeout < 5)
                {
                    Thread.Sleep(500);
                    timeout++;
                }
                // The same command value drives both the frame that was sent and the way the reply
                // is parsed.
                retorno = ObtemResposta(comando);

                if (retorno)
                    Util.GerarLog(TiposLog.Coletora, "Coletora de cartões [" + comando.GetDescription() + "]: cartão liberado para o cliente.");
            }
            return retorno;
        }

        /// <summary>
        /// Ligar o Led
        /// </summary>
        public static void LigarLed()
        {
            try
            {
                // The reply is awaited for up to 2.5 s, in five polls of 500 ms.
                if (EnviarComando(ColetoraComando.LigarLed))
                {
                    int timeout = 0;
                    while (!IsRespostaPorta && timeout < 5)
                    {
                        Thread.Sleep(500);
                        timeout++;
                    }

                    string versao;
                    // For the LED-on command ProcessaResposta returns the reply status, so
                    // IsLedAtivado ends true only when the reader answers 0x59. A failed send sets
                    // it to false.
                    IsLedAtivado = ProcessaResposta(ColetoraComando.LigarLed, out versao);
                }
                else
                    IsLedAtivado = false;
            }
            finally
            {
                // Clears the reply state on every path so this reply cannot satisfy a later wait.
                Buffer = null;
                IsRespostaPorta = false;
            }
        }

        /// <summary>
        /// Desliga o Led
        /// </summary>
        public static void DesligarLed()
        {
            try
            {
                if (EnviarComando(ColetoraComando.DesligarLed))
                {
                    int timeout = 0;
                    while (!IsRespostaPorta && timeout < 5)
                    {
                        Thread.Sleep(500);
                        timeout++;
                    }

                    string versao;
                    // For the LED-off command ProcessaResposta returns the reply status, so
                    // IsLedAtivado ends false when the reader confirms and true otherwise. When
                    // the send fails, IsLedAtivado is left as it was.
                    IsLedAtivado = !ProcessaResposta(ColetoraComando.DesligarLed, out versao);
                }
            }
            finally
            {
                // Same cleanup as in LigarLed, and it runs whether or not the send succeeded.
                Buffer = null;
                IsRespostaPorta = false;
            }
        }

        /// <summary>
        /// Metodo sobrecarregado do método para ler um comando já aguardado 
        /// </summary>
        /// <param name="comando">comando recebido</param>
        /// <param name="statusColetora">status da coletora obtido na resposta</param>
        /// <returns>indica se a leitura do comando foi com sucesso ou erro</returns>
        private static bool ProcessaResposta(ColetoraComando comando, out StatusColetora statusColetora)
        {
            // Discards the version text, for callers that only need the status object.
            string versao;
            return ProcessaResposta(comando, out versao, out statusColetora);
        }

        /// <summary>
        /// Metodo sobrecarregado do método para ler um comando já aguardado 
        /// </summary>
        /// <param name="comando">comando recebido</param>
        /// <param name="retorno">string com a resposta do comando respondido</param>
        /// <returns>indica se a leitura do comando foi com sucesso ou erro</returns>
        private static bool ProcessaResposta(ColetoraComando comando, out string retorno)
        {
            // Discards the status object, for callers that only need the text result.
            StatusColetora statusColetora;
            return ProcessaResposta(comando, out retorno, out statusColetora);
        }

        /// <summary>
        /// Método responsável por ler um comando já aguardado 
        /// </summary>
        /// <param name="comando">comando recebido</param>
        /// <param name="retorno">string com a resposta do comando respondido</param>
        /// <param name="statusColetora">status da coletora obtido na resposta</param>
        /// <returns>indica se a leitura do comando foi com sucesso ou erro</returns>
        private static bool ProcessaResposta(ColetoraComando comando, out string retorno, out StatusColetora statusColetora)
        {
            // Both outputs start as null, so every failure path, including the catch, leaves them
            // null.
            statusColetora = null;
            retorno = null;

            // Parses the one array reference taken at entry from the shared Buffer.
            byte[] buffer = Buffer;
            try
            {
                // A null or empty buffer, meaning no reply arrived, returns false without writing
                // any log.
                if (buffer != null && buffer.Length > 0)
                {
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Coletora, string.Format("Processando resposta -> Comando: {0}. Bytes: {1}. Hexadecimal: {2}", comando, buffer.Length, BitConverter.ToString(buffer)));

                    switch (comando)
                    {
                        case ColetoraComando.Versao:
                            return ObtemVersao(buffer, out retorno);

                        case ColetoraComando.StatusColetora:
                            return ObtemStatusColetora(buffer, out statusColetora);

                        case ColetoraComando.LerNumeroCartao:
                            return ObtemNumeroCartao(buffer, out retorno);

                        // Desligar Led - LedOff
                        case ColetoraComando.DesligarLed:
                            IsLedAtivado = ObtemStatusGenerico(buffer);
                            return IsLedAtivado;

                        // Ligar Led    - LedOn
                        case ColetoraComando.LigarLed:
                            // The reply status is stored inverted and then inverted again on
                            // return, so the returned value equals the reply status itself.
                            IsLedAtivado = !ObtemStatusGenerico(buffer);
                            return !IsLedAtivado;

                        case ColetoraComando.LiberarCartao:
                        case ColetoraComando.ReterCartao:
                            return ObtemStatusGenerico(buffer);

                        // Botões físicos
                        case ColetoraComando.BotaoTravarCartao:
                            // Without front-end support the button cases break out instead of
                            // parsing, and the method ends with false.
                            if (ExecutarComandosFrontEnd)
                                return ObtemStatusGenerico(buffer);
                            break;

                        case ColetoraComando.BotaoLiberarCartao:
                            if (ExecutarComandosFrontEnd)
                                return ObtemStatusGenerico(buffer);
                            break;
                    }
                    // Reached only through a break, that is, for commands with no case or for
                    // unsupported button commands. Every successful dispatch returns before this
                    // line and leaves Buffer set.
                    Buffer = null;
                    IsRespostaPorta = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception while parsing, such as a declared length running past the end of
                // the array, is logged and turned into false.
                Util.GerarLog(TiposLog.Coletora, string.Format("Erro ao ler a resposta da coletora de cartões. {0}", ex));
            }
            return false;
        }

        /// <summary>
        /// Valida status da coletora para consulta do número de cartão
        /// </summary>
        /// <returns>Se foi possível validar status e realizar leitura do número de cartão</returns>
        public static bool ValidarStatusColetoraComLeituraNumeroCartao(out string numeroCartao)
        {
            //Não logar status da coletora
            TituloLog = false;

            //Limpa objeto de resposta da porta serial
            IsRespostaPorta = false;
            // The reply state is cleared so that an earlier reply cannot pass the wait below.
            Buffer = null;

            //Inicializa retorno para nulo
            numeroCartao = null;

            // The status reply gets at most five polls of 300 ms, 1.5 s in total.
            int timeout = 0;
            bool travado = false;

            try
            {
                Monitor.Enter(TravaComunicacao, ref travado);

                //Envia comando de status da coletora
                EnviarComando(ColetoraComando.StatusColetora);

                //Aguarda retorno da coletora pela porta serial
                while (!IsRespostaPorta && timeout < 5)
                {
                    Thread.Sleep(300);
                    timeout++;

                    CacheDados.gravaLogPaa(string.Format("Aguardar resposta do comando status coletora {0}/5", timeout));
                }

                //Objeto de status da coletora
                StatusColetora statusColetora;

                //Processa objeto de retorno recebido da coletora
                if (ProcessaResposta(ColetoraComando.StatusColetora, out statusColetora) && statusColetora != null)
                {
                    //Verificar se cartão está no cartiero a região de leitura do chip logo abaixo da máquina.
                    if (statusColetora.CartaoInserido)
                    {
                        // When the card is inserted and the firmware supports buttons, it is read
                        // at once if already locked; otherwise a lock command is sent first.
                        // Without button support an inserted card is read directly.
                        if (ExecutarComandosFrontEnd)
                        {
                            if (statusColetora.CartaoPosicaoLeitura)
                            {
                                CacheDados.gravaLogPaa("Status coletora: cartão inserido e travado para leitura");

                                //Envia comando para leitura do número do cartão e aguarda resultado
                                return EnviarComandoLerNumeroCartaoAguardarResposta(out numeroCartao);
                            }
                            else
                            {
                                CacheDados.gravaLogPaa("Status coletora: cartão inserido, mas não travado permitindo a retirada do mesmo");
                                CacheDados.gravaLogPaa("Enviando comando para puxar e reter/travar o cartão na posição de leitura");

                                // Waits a fixed 600 ms after the lock command instead of reading
                                // its reply. The read command then clears that reply anyway.
                                if (EnviarComando(ColetoraComando.BotaoTravarCartao))
                                {
                                    Thread.Sleep(600);
                                    return EnviarComandoLerNumeroCartaoAguardarResposta(out numeroCartao);
                                }

                                // If the lock command cannot be sent, no read is attempted.
                                return false;
                            }
                        }
                        else
                            return EnviarComandoLerNumeroCartaoAguardarResposta(out numeroCartao);
                    }
                    else if (statusColetora.CartaoPosicaoLeitura)
                    {
                        // A card that is not reported as inserted but is in the reading position
                        // is still read.
                        CacheDados.gravaLogPaa("Status coletora: cartão travado para leitura");

                        //Envia comando para leitura do número do cartão e aguarda resultado
                        return EnviarComandoLerNumeroCartaoAguardarResposta(out numeroCartao);
                    }
                    else
                        return false;
                }
                else
                {
                    // Also reached when the status reply fails its checksum or its declared length
                    // leaves no data bytes.
                    CacheDados.gravaLogPaa("Não foi possível validar retorno do status da coletora. Objeto de retorno é nulo");

                    return false;
                }
            }
            finally
            {
                // Restores logging even though EnviarComandoLerNumeroCartaoAguardarResposta turned
                // TituloLog off again and does not restore it itself.
                TituloLog = true;
                if (travado) Monitor.Exit(TravaComunicacao);
            }
        }

        /// <summary>
        /// Obtem a resposta de um comando
        /// </summary>
        /// <param name="comando">comando que se deseja obter resposta</param>
        /// <returns>flag se a operação foi bem sucedida ou não</returns>
        public static bool ObtemResposta(ColetoraComando comando)
        {
            // This is the public way to parse a reply. Unlike a direct ProcessaResposta call, it
            // always clears the shared reply state afterwards.
            string retorno;
            return ObtemResposta(comando, out retorno);
        }

        /// <summary>
        /// Obtem a resposta de um comando
        /// </summary>
        /// <param name="comando">comando que se deseja obter resposta</param>
        /// <param name="retorno">valor retornado pelo comando</param>
        /// <returns>flag se a operação foi bem sucedida ou não</returns>
        public static bool ObtemResposta(ColetoraComando comando, out string retorno)
        {
            // The output is null unless the command returns text, that is, version or card number.
            retorno = null;
            try
            {
                return ProcessaResposta(comando, out retorno);
            }
            finally
            {
                // Runs even when parsing throws, so a stale reply never survives into the next
                // command.
                Buffer = null;
                IsRespostaPorta = false;

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Coletora, "================================================================");
            }
        }

        /// <summary>
        /// Realiza o processo de envio dos comandos, validação e leitura do número do cartão
        /// </summary>
        /// <param name="numeroCartao">String que retorna o número válido do cartão lido</param>
        /// <returns>se foi possível ler o número do cartão</returns>
        public static bool EnviarComandoLerNumeroCartaoAguardarResposta(out string numeroCartao)
        {
            //Não logar status da coletora
            TituloLog = false;

            //Limpa objeto de resposta da porta serial
            IsRespostaPorta = false;
            // The same clearing happens again inside EnviarComando. Together they ensure the wait
            // below only sees the reply to this read.
            Buffer = null;

            //Inicializa retorno para nulo
            numeroCartao = null;

            // The read gets at most five polls of 600 ms, 3 s in total, with each poll logged.
            int timeout = 0;
            CacheDados.gravaLogPaa("Enviando comando de leitura do cartão para coletora e aguardando resposta em 5 tentativas");

            lock (TravaComunicacao)
            {
                //Envia comando para obter número do cartão
                EnviarComando(ColetoraComando.LerNumeroCartao);

                //Aguarda retorno do comando em até 5 tentativas
                while (!IsRespostaPorta && timeout < 5)
                {
                    CacheDados.gravaLogPaa(string.Format("Aguardando resposta leitura numero cartão {0}/5", timeout + 1));
                    Thread.Sleep(600);
                    timeout++;
                }

                //Ser sim foi recebido alguma informação processa
                if (IsRespostaPorta)
                {
                    CacheDados.gravaLogPaa("Foi recebida resposta do comando leitura cartão, iniciando processo de validação/processamento");
                    // On success Buffer and IsRespostaPorta are left set, because ProcessaResposta
                    // only clears them on its break paths.
                    return ProcessaResposta(ColetoraComando.LerNumeroCartao, out numeroCartao);
                }
                else
                {
                    CacheDados.gravaLogPaa("A coletora não respondeu em tempo hábil o comando de leitura de cartão");
                    // The send result is not checked, so a failed write also ends here once the wait
                    // times out.
                    return false;
                }
            }
        }

        /// <summary>
        /// Envia o comando para a coletora
        /// </summary>
        /// <param name="comando">O comando que deseja enviar</param>
        public static bool EnviarComando(ColetoraComando comando)
        {
            // Clearing before the write ensures that a reply left over from an earlier command
            // cannot satisfy the caller's wait.
            IsRespostaPorta = false;
            Buffer = null;

            // Obter array de bytes correspondente ao comando
            byte[] dados = RetornaComando(comando);

            if (dados != null)
            {
                var buffer = new List<byte>();
                // The checksum covers the whole frame, so a frame of six bytes goes out as seven,
                // with the XOR of the six appended.
                byte checksum = CalculaBCC(dados);

                buffer.AddRange(dados);
                buffer.Add(checksum);

                // Returns the write result from the base class; the reply is not awaited here.
                return EscreverNaPortaSerial((buffer.ToArray()));
            }
            else
                return false;
        }

        /// <summary>
        /// Valida a resposta de um comando
        /// </summary>
        /// <param name="buffer">array de bytes com os dados respondidos</param>
        /// <returns>array de bytes com o array de data do comando, null caso tenha erro</returns>
        private static List<byte> ValidaComando(byte[] buffer)
        {
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Coletora, "Validando resposta: " + BitConverter.ToString(buffer));

            // Validar Check Sum
            bool retornoValidaBCC = ValidaBCC(buffer);
            // A checksum mismatch returns null, which every Obtem helper treats as failure.
            if (retornoValidaBCC)
            {
                // Obter o tamanho da string de retorno do comando
                int lenghtRetorno = (buffer[1] * 256) + buffer[2];

                // Obter Data
                List<byte> result = new List<byte>();
                // The data count is the declared length, built from buffer[1] as the high byte and
                // buffer[2] as the low byte, minus 2. A declared length of exactly 2 is read as 1
                // byte, and a length below 2 gives a negative count and an empty list.
                for (int i = lenghtRetorno - 2 == 0 ? 1 : lenghtRetorno - 2, j = 0; j < i; j++)
                {
                    // Data starts at offset 5. A declared length of 4 copies buffer[5] and
                    // buffer[6]. A length that runs past the array throws, and ProcessaResposta
                    // catches it.
                    result.Add(buffer[j + 5]);
                }

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Coletora, "Obtido data da resposta: " + BitConverter.ToString(result.ToArray()));

                // Retorna Data
                return result;
            }
            else
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Coletora, "Não foi possível validar a respota da coletora por causa do cálculo BCC (CheckSum XOR) que não corresponde");
            }
            return null;
        }

        /// <summary>
        /// Obtem o valor do status
        /// </summary>
        /// <param name="buffer">array de bytes com os dados da resposta</param>
        /// <returns>Flag indicando se a resposta do status foi sucesso ou não</returns>
        private static bool ObtemStatusGenerico(byte[] buffer)
        {
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Coletora, "Status genérico (0x59[Y] ou 0x4E[N])");

            List<byte> data = ValidaComando(buffer);
            // Only a first data byte of 0x59 counts as success. Any other value, not just 0x4E, is
            // reported as failure.
            if (data != null && data.Count > 0)
            {
                // Obtém o status
                bool retorno = data[0] == 0x59;
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Coletora, "Status " + (retorno ? "(0x59[Y]) - sucesso" : "(0x4E[N]) - falha"));

                return retorno;
            }
            else
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Coletora, "Não foi possível validar o status da resposta");
            }
            return false;
        }

        /// <summary>
        /// Obtem a versão do firmware da coletora
        /// </summary>
        /// <param name="buffer">array de bytes com os dados da resposta</param>
        /// <param name="valor">variavel que retorna o valor obtido</param>
        /// <returns>flag indicando se a operação obteve sucesso ou não</returns>
        private static bool ObtemVersao(byte[] buffer, out string valor)
        {
            valor = null;

            List<byte> data = ValidaComando(buffer);
            if (data != null && data.Count > 0)
            {
                // Obtém a versão
                if (data[0] == 0x59)
                {
                    // The leading 0x59 status byte is removed, and the remaining bytes are decoded
                    // as ASCII to form the version text.
                    data.RemoveAt(0);
                    valor = System.Text.Encoding.ASCII.GetString(data.ToArray());
                    return true;
                }
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Coletora, "Não foi possível validar versão da coletora");

            return false;
        }

        /// <summary>
        /// Obtem o Status da coletora
        /// </summary>
        /// <param name="buffer">array de bytes com os dados da resposta</param>
        /// <param name="statusColetora">variavel que retorna o valor obtido</param>
        /// <returns>flag indicando se a operação obteve sucesso ou não</returns>
        private static bool ObtemStatusColetora(byte[] buffer, out StatusColetora statusColetora)
        {
            // A new, all-false object is returned even on failure, so callers must check the
            // boolean result and not just test for null.
            statusColetora = new StatusColetora();

            List<byte> response = ValidaComando(buffer);
            if (response != null && response.Count > 0)
            {
                // Obtém o status da coletora a partir dos bits do primeiro byte
                byte binarioStatus = response[0];
                // Each bit of the first data byte sets one flag. For example, 0x11 sets
                // CartaoPosicaoLeitura (bit 1) and CartaoInserido (bit 16) and leaves the other
                // three false.
                statusColetora.CartaoPosicaoLeitura =  ((binarioStatus & (byte)1) != 0);
                statusColetora.ErroAoColetaCartao =    ((binarioStatus & (byte)2) != 0);
                statusColetora.LiberandoCartao =       ((binarioStatus & (byte)4) != 0);
                statusColetora.ColetandoCartao =       ((binarioStatus & (byte)8) != 0);
                statusColetora.CartaoInserido =        ((binarioStatus & (byte)16) != 0);

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Coletora, "Retornou informação de status");

                return true;
            }
            else
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Coletora, "Não foi possível validar status da coletora");
            }

            return false;
        }

        /// <summary>
        /// Obtem o numero do cartão da coletora
        /// </summary>
        /// <param name="buffer">array de bytes com os dados da resposta</param>
        /// <param name="numeroCartao">variavel que retorna o valor obtido</param>
        /// <returns>flag indicando se a operação obteve sucesso ou não</returns>
        private static bool ObtemNumeroCartao(byte[] buffer, out string numeroCartao)
        {
            numeroCartao = null;

            List<byte> data = ValidaComando(buffer);
            if (data != null && data.Count > 0)
            {
                // Remove byte "0x59" correspondente a confirmação de recebimento
                if (data[0] == 0x59)
                {
                    // The remaining bytes become uppercase hex with the dashes removed, so 0x12
                    // 0xAB gives "12AB". A reply holding only the status byte gives an empty
                    // string and fails below.
                    data.RemoveAt(0);

                    // converte bytes em hexadecimal para string
                    numeroCartao = BitConverter.ToString(data.ToArray()).Replace("-", string.Empty);

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Coletora, "Número do cartão: " + numeroCartao);

                    //verifica se o array retornado é válido/diferente de nulo
                    if (Util.IsNullOrEmpty(numeroCartao)) return false; else return true;
                }
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Coletora, "Não foi possível realizar leitura do cartão");

            return false;
        }

        /// <summary>
        /// Deixa o cartão travado na posição de inserção de cartão, para isso envia novamente o comando 1 x para cartão reter a cada 1 segundo
        /// Motivos para o cartão ser liberado com frequencia: 
        /// 1 - Se 1x comando de trancar o cartão não for o último comando; 
        /// 2 - Se o cartão ficar liberado por muito tempo. 
        /// - Trancar o cartão se circunstancias 1 e / ou 2 acima ocorrerem.
        /// </summary>
        public static void ManterCartaoTravado()
        {
            // Does nothing when the firmware lacks button commands, since the lock frame would be
            // null anyway.
            if (!ExecutarComandosFrontEnd)
                return;

            // The timer is created and its handler attached only once, so repeated calls never add
            // duplicate handlers.
            if (TimerControleTravamentoCartao == null)
            {
                TimerControleTravamentoCartao = new System.Timers.Timer();
                // System.Timers.Timer repeats by default, so the lock command is resent every
                // second until Stop is called.
                TimerControleTravamentoCartao.Interval = 1000;
                TimerControleTravamentoCartao.Elapsed += TimerControleTravamentoCartao_Elapsed;
            }

            // Turns off the separator lines that would otherwise appear around every tick's
            // command.
            TituloLog = false;
            TimerControleTravamentoCartao.Start();
        }

        /// <summary>
        /// Evento disparado a cada 1 segundo para lembrar a coletora de manter o cartão travado na posição de leitura
        /// </summary>
        private static void TimerControleTravamentoCartao_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread. It ignores the send result and never reads the reply,
            // yet each call still clears the shared Buffer and IsRespostaPorta, so the tick is
            // skipped while a reply is being awaited.
            if (!Monitor.TryEnter(TravaComunicacao)) return;
            try
            {
                EnviarComando(ColetoraComando.BotaoTravarCartao);
            }
            finally
            {
                Monitor.Exit(TravaComunicacao);
            }
        }
    }

    /// <summary>
    /// Built only by ObtemStatusColetora from a single status byte; all flags are false unless
    /// their bit is set.
    /// </summary>
    public class StatusColetora
    {
        /// <summary>
        /// Flag indicando que o cartão está na posição para leitura
        /// </summary>
        public bool CartaoPosicaoLeitura { get; set; }

        /// <summary>
        /// Flag indicando se ocorreu algum erro ao coletar o cartão
        /// </summary>
        public bool ErroAoColetaCartao { get; set; }

        /// <summary>
        /// Flag indicando que a coletora está liberando-o para ser coletado
        /// </summary>
        public bool LiberandoCartao { get; set; }

        /// <summary>
        /// Flag indicando se a coletora está coletando o cartão
        /// </summary>
        public bool ColetandoCartao { get; set; }

        /// <summary>
        /// Flag indicando se existe o cartão na coletora
        /// </summary>
        public bool CartaoInserido { get; set; }
    }
}
