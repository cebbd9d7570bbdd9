/*
 * @(#)ComunicacaoECF.cs
 *
 * Descrição: Classe da camada de business que realiza a comunicação com ECF.
 * 
 */

using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe da camada de business que realiza a comunicação com ECF.
    /// </summary>
    public static class ComunicacaoECF
    {
        /// <summary>
        /// Handler do evento que é disparado quando ocorre um erro de comunicação com a ECF.
        /// </summary>
        /// <param name="tipoMensagem">Tipo da mensagem de retorno da ECF.</param>
        /// <param name="mensagemRetorno">Mensagem de retorno de erro da ECF.</param>
        /// <param name="retornoDetalhado">Detalhes do retorno de erro da ECF.</param>
        /// <param name="mensagemFalhaRotina">Mensagem da rotina que foi executada antes da comunicação com a ECF.</param>
        public delegate void EventHandlerErroECF(TiposMensagemRetornoECF tipoMensagem, string mensagemRetorno, string retornoDetalhado, string mensagemFalhaRotina);

        /// <summary>
        /// O evento que é disparado quando ocorre um erro de comunicação com a ECF.
        /// </summary>
        public static event EventHandlerErroECF EventoErroECF = null;

        /// <summary>
        /// Shared holder for the most recent RetornoECF. Nearly every method below overwrites it,
        /// so its value is only meaningful right after the call that set it. Some methods also read
        /// a value left by an earlier call: emitirReducaoZ keeps the emission result here while the
        /// polling loop uses a local, and ImprimirRelatorioGerencialComTratamentoReinicioEmCasoErro
        /// writes into whatever object it holds.
        /// </summary>
        private static RetornoECF ret;
        /// <summary>
        /// Shared holder for the most recent ECF action object. After ControleECF.Realizar returns,
        /// callers read the action's Resultado from it. VerificarSituacaoCupomFiscal,
        /// ObterSubtotalCupomAberto and TratarDocumentoAberto declare a local with the same name,
        /// so in those methods this field is left untouched.
        /// </summary>
        private static AcaoECF acaoECF;

        /// <summary>
        /// Obtém os dados da ECF.
        /// </summary>
        /// <remarks>
        /// Pode retornar null.
        /// </remarks>
        public static Data.ECF DadosECFAtual
        {
            get
            {
                // ValidarECF treats a non-null value as proof that initialization already
                // succeeded. Finalizar sets it back to null.
                return ControleECF.DadosECF;
            }
        }

        /// <summary>
        /// Obtém um valor que exprime se é uma impressora fiscal virtual.
        /// </summary>
        public static bool Console
        {
            get
            {
                // When this is true, most printing methods below send their output to
                // ComunicacaoImpressoraNaoFiscal, and the counter readers return zero without
                // contacting any device.
                return ControleECF.Console;
            }
        }

        /// <summary>
        /// Obtém um valor que indica se o evento de erro da ECF possui handler.
        /// </summary>
        public static bool EventoErroECF_PossuiHandler
        {
            get
            {
                // TratarRetornoECF reports messages only through this event, so when no handler is
                // attached, ECF error and warning texts are dropped silently.
                return EventoErroECF != null;
            }
        }

        /// <summary>
        /// Configura a classe do tipo ControleECF para um fabricante de Impressora Fiscal (baseado na chave de ativação).
        /// </summary>
        /// <param name="mensagemFalha">
        /// Mensagem de erro.
        /// </param>
        /// <returns>
        /// True quando o fabricante de Impressora Fiscal é configurado com sucesso. False, caso contrário.
        /// </returns>
        /// <rules>
        /// DefinirFabricanteECF1: Define o fabricante a partir do identificador existente na chave de ativação.
        /// </rules>
        public static bool DefinirFabricanteECF(out string mensagemFalha)
        {
            // Passing FabricantesECF.Nenhum makes the two-argument overload look up the
            // manufacturer configured in the activation key instead of using a caller-supplied
            // one.
            return DefinirFabricanteECF(out mensagemFalha, FabricantesECF.Nenhum);
        }

        /// <summary>
        /// Identifica o fabricante da Impressora Fiscal configurada.
        /// </summary>
        /// <returns>
        /// Retorna o identificador do fabricante da Impressora Fiscal configurada.
        /// </returns>
        public static FabricantesECF ObterFabricanteECF()
        {
            return ControleECF.Fabricante;
        }

        /// <summary>
        /// Desativa as operações de ECF.
        /// </summary>
        public static void DesativarECF()
        {
            ControleECF.DesativarECF();
        }

        /// <summary>
        /// Reativa as operações de ECF.
        /// </summary>
        public static void ReativarECF()
        {
            ControleECF.ReativarECF();
        }

        /// <summary>
        /// Valida se a impressora fiscal está conectada e se é permitida a sua utilização, caso contrário, será emitida mensagem de erro na tela do sistema.
        /// </summary>
        /// <returns>
        /// True - quando a impressora fiscal é válida; false, caso contrário.
        /// </returns>
        public static bool ValidarECF()
        {
            // The three checks run in order: initialization, device status, then authorization of
            // the connected ECF. Each failure returns early, so later checks run only when the
            // earlier ones pass.
            if (ComunicacaoECF.DadosECFAtual != null)//Significa sucesso na inicialização da ECF.
            {
                //Não precisa validar novamente, significa que o cliente escolheu a funcionalidade após já ter validado.
                return true;
            }

            // The status indicator shown here stays visible until hidden, so every exit path below
            // calls OcultarStatusProcessamento before returning.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando impressora fiscal");
            // The failure text carried in the returned ResultadoMetodo is not displayed by this
            // method; only the boolean outcome is used.
            if (!InicializarECF().Sucesso)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            // Passing true makes VerificarStatusECF send the failure text through the error event,
            // so the user sees it without any extra call here.
            if (!VerificarStatusECF(true, "A opção selecionada não pode ser executada, pois há um problema com a impressora fiscal."))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            string mensagemFalhaValidarAutorizacaoECF;
            // Unlike the checks above, an authorization failure is shown directly with MessageBox
            // and not through EventoErroECF, with a request to contact support appended.
            if (!Fiscal.ValidarAutorizacaoECFConectado(out mensagemFalhaValidarAutorizacaoECF))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                MessageBox.Show(mensagemFalhaValidarAutorizacaoECF + "\r\nEntre em contato com o suporte técnico.");
                return false;
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        /// <summary>
        /// Configura a classe do tipo ControleECF para um fabricante de Impressora Fiscal.
        /// </summary>
        /// <param name="mensagemFalha">
        /// Mensagem de erro.
        /// </param>
        /// <param name="fabricanteECF">O fabricante.</param>
        /// <returns>
        /// True quando o fabricante de Impressora Fiscal é configurado com sucesso. False, caso contrário.
        /// </returns>
        /// <rules>
        /// DefinirFabricanteECF1: Define o fabricante a partir do identificador existente na chave de ativação.
        /// DefinirFabricanteECF2: Define o fabricante a partir do identificador informado.
        /// </rules>
        public static bool DefinirFabricanteECF(out string mensagemFalha, FabricantesECF fabricanteECF)
        {
            // The out parameter starts empty, so callers see an empty message on success.
            mensagemFalha = string.Empty;

            // erro changes only when the configured manufacturer is looked up. A caller-supplied
            // manufacturer skips the lookup, so erro stays false for it.
            bool erro = false;
            if (fabricanteECF == FabricantesECF.Nenhum)
            {
                fabricanteECF = Fiscal.ObterFabricanteECFConfigurado(out erro);
            }

            // Both failure branches set the same text, so a caller cannot tell a failed
            // configuration lookup from a driver that rejected the manufacturer. The logs hold the
            // detail.
            if (erro)
            {
                mensagemFalha = "Não foi possível identificar o fabricante do ECF configurado.\r\nVerifique os logs para mais detalhes.";
                return false;
            }

            if (!ControleECF.DefinirFabricanteECF(fabricanteECF))
            {
                mensagemFalha = "Não foi possível identificar o fabricante do ECF configurado.\r\nVerifique os logs para mais detalhes.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converte o texto contendo as tags do CFWin para tags da ECF.
        /// </summary>
        /// <param name="texto">Texto contendo as tags do CFWin a serem substituídas.</param>
        /// <returns>Texto com as tags da ECF.</returns>
        public static string ConverterTextoDeTagsCFWinParaTagsECF(string texto)
        {
            // Delegates with usarImpressoraNaoFiscal false, so the conversion runs unless the ECF
            // is in Console mode.
            return ComunicacaoECF.ConverterTextoDeTagsCFWinParaTagsECF(texto, false);
        }

        /// <summary>
        /// Converte o texto contendo as tags do CFWin para tags da ECF.
        /// </summary>
        /// <param name="texto">Texto contendo as tags do CFWin a serem substituídas.</param>
        /// <param name="usarImpressoraNaoFiscal">Valor que indica se deve ser utilizado a impressora não fiscal.</param>
        /// <returns>Texto com as tags da ECF.</returns>
        public static string ConverterTextoDeTagsCFWinParaTagsECF(string texto, bool usarImpressoraNaoFiscal)
        {
            // In Console mode, or when the non-fiscal printer is the target, the text is returned
            // unchanged with its original tags intact.
            if (ComunicacaoECF.Console || usarImpressoraNaoFiscal)
            {
                return texto;
            }

            ConversaoTagsCFWinParaTagsImpressoraFormatacaoTexto conversaoTagsCFWin = new ConversaoTagsCFWinParaTagsImpressoraFormatacaoTexto();
            conversaoTagsCFWin.Texto = texto;
            // The command result is kept in the shared ret, but it is not checked. The converted
            // text is read from the action's Resultado whatever the outcome.
            ret = ControleECF.Realizar(conversaoTagsCFWin);

            return conversaoTagsCFWin.Resultado.ToString();
        }
        
        /// <summary>
        /// Inicializa o driver da impressora fiscal.
        /// </summary>
        /// <returns>
        /// Resultado do método.
        /// </returns>
        public static ResultadoMetodo InicializarECF()
        {
            bool requerReinicializacaoSistema;
            // Calls the overload and discards the restart flag, for callers that do not handle a
            // required system restart.
            return InicializarECF(out requerReinicializacaoSistema);
        }
        
        /// <summary>
        /// Inicializa a impressora fiscal.
        /// </summary>
        /// <param name="requerReinicializacaoSistema">
        /// True, caso o sistema precise ser reinicializado para concluir a conexão com o ECF.
        /// Neste caso, outras inicializações deverão ser concluídas apenas na segunda inicialização do sistema.</param>
        /// <returns>
        /// Resultado do método.
        /// </returns>
        public static ResultadoMetodo InicializarECF(out bool requerReinicializacaoSistema)
        {
            // Defaults to false; only ControleECF.Inicializar can set it, through the ref
            // argument.
            requerReinicializacaoSistema = false;

            string mensagemFalha;
            // Because of short-circuit evaluation, the manufacturer is configured only while no
            // ECF driver object exists. Repeat calls keep the current driver and skip the
            // activation-key lookup.
            if (!ControleECF.ObjetoECFInstanciado && !ComunicacaoECF.DefinirFabricanteECF(out mensagemFalha))
            {
                return new ResultadoMetodo(false, mensagemFalha);
            }

            // The comparison is exact and case-sensitive, so only a profile value of "s" enables
            // this mode. "S", " s" or an empty value all leave it disabled.
            ControleECF.ECFConvenio0909 = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECF_Convenio0909_09) == "s";
            Util.GerarLog(TiposLog.Parâmetros, "Sistema configurado para ECF do convênio 09/09 = " + (ControleECF.ECFConvenio0909 ? "SIM" : "NÃO"));

            // Cleared on every initialization, so Fiscal treats the CNPJ check as not yet done for
            // the freshly initialized device.
            Fiscal.ValidouCNPJECF = false;
            // The two private callbacks defined near the end of this class are handed to
            // ControleECF here. They are in place before Inicializar is called, and from then on
            // ControleECF can notify this class about the actions it performs.
            ControleECF.MetodoRegistrarDocumentoEmitidoECF = new ControleECF.DelegateRegistrarDocumentoEmitidoECF(registrarDocumentoEmitidoECF);
            ControleECF.MetodoTratarGravacaoEstoqueInicialDia_PAFECF = new ControleECF.DelegateTratarGravacaoEstoqueInicialDia_PAFECF(tratarGravacaoEstoqueInicialDia_PAFECF);

            // The ResultadoMetodo from the driver is returned unchanged, and
            // requerReinicializacaoSistema reaches the caller through the ref chain.
            return ControleECF.Inicializar(ref requerReinicializacaoSistema);
        }

        /// <summary>
        /// Verifica o status da comunicação com a ECF.
        /// </summary>
        /// <param name="apresentarMensagemFalha">Apresenta a mensagem de erro para o usuário.</param>
        /// <param name="mensagem">Mensagem de falha a ser apresentada no erro.</param>
        /// <returns>Informa se a ECF não está com problemas de comunicação.</returns>
        public static bool VerificarStatusECF(bool apresentarMensagemFalha, string mensagem)
        {
            // A failed status query is reported only when the caller asks for it, so silent
            // polling is possible.
            ret = ControleECF.Realizar(new VerificacaoEstadoImpressora());

            if (!ret.SucessoComando && apresentarMensagemFalha)
            {
                // mostrarAvisos is false, so a warning-type message is not raised here; only
                // errors reach the event.
                ComunicacaoECF.TratarRetornoECF(ret, mensagem, false);
            }

            return ret.SucessoComando;
        }

        /// <summary>
        /// Verifica o status da comunicação com a ECF.
        /// </summary>
        /// <param name="mensagemFalha">Mensagem de falha a ser apresentada no erro.</param>
        /// <returns>Informa se a ECF não está com problemas de comunicação.</returns>
        public static bool VerificarStatusECF(string mensagemFalha)
        {
            bool semComunicacao = false;
            bool semPapel = false;
            bool erroImpedeInicializacao = false;

            // The ref flags are discarded. The RetornoECF returned as object is cast back so
            // TratarRetornoECF can raise the event with mensagemFalha. The result is the command's
            // success flag.
            return ComunicacaoECF.TratarRetornoECF((RetornoECF)ComunicacaoECF.VerificarStatusECF(ref semComunicacao, ref semPapel, ref erroImpedeInicializacao), mensagemFalha, false);
        }

        /// <summary>
        /// Verifica o status da comunicação com a ECF.
        /// </summary>
        /// <param name="semComunicacao">Informa se o ECF não possui comunicação.</param>
        /// <param name="semPapel">Informa se o ECF tem problema com papel.</param>
        /// <param name="erroImpedeInicializacao">Informa se o ECF tem problema que não permite a inicialização.</param>
        /// <returns>Informa se a ECF não está com problemas de comunicação.</returns>
        public static object VerificarStatusECF(ref bool semComunicacao, ref bool semPapel, ref bool erroImpedeInicializacao)
        {
            // Runs the same status query as the two-parameter overload, but copies three detail
            // flags from the result so callers can tell no communication, a paper problem and an
            // error that blocks initialization apart.
            ret = ControleECF.Realizar(new VerificacaoEstadoImpressora());
            semComunicacao = ret.SemComunicacao;
            semPapel = ret.SemPapel;
            erroImpedeInicializacao = ret.ErroImpedeInicializacao;

            // Returned as object; callers cast it back to RetornoECF, as the overload above and
            // TratarRetornoECFObjeto do.
            return ret;
        }

        /// <summary>
        /// Obtém o número de série do ECF.
        /// </summary>
        /// <returns>Número de série.</returns>
        public static string ObterNumeroSerieECF()
        {
            LeituraNumeroSerie leituraNumeroSerie = new LeituraNumeroSerie();

            // The action object keeps the serial number in its Resultado after Realizar returns,
            // so it is held in a local rather than created inline.
            ret = ControleECF.Realizar(leituraNumeroSerie, true);
            string numeroSerie = null;
            if (leituraNumeroSerie.Resultado != null)
            {
                numeroSerie = leituraNumeroSerie.Resultado.ToString();
            }
            // The error is reported only when no serial number came back. A non-empty value is
            // returned even when the command flagged a failure.
            if (Util.IsNullOrTrimEmpty(numeroSerie))
            {
                // If TratarRetornoECF returns true here (the command succeeded but gave no text),
                // execution continues and numeroSerie is returned as is, which can be null.
                if (!ComunicacaoECF.TratarRetornoECF(ret, "Não foi possível obter o número de série da impressora fiscal.", false))
                {
                    return string.Empty;
                }
            }

            return numeroSerie;
        }

        /// <summary>
        /// Verifica se existe Cupom Fiscal em andamento.
        /// </summary>
        /// <param name="falha">Indica se ocorreu falha na execução do método.</param>
        /// <returns>Indica a situação do cupom fiscal.</returns>
        public static string VerificarSituacaoCupomFiscal(ref bool falha)
        {
            // falha is reset first, so a caller reusing the variable does not see a stale failure.
            falha = false;
            // This local hides the shared acaoECF field, so the field is left as it was.
            AcaoECF acaoECF = new VerificacaoSituacaoCupomFiscal();
            ret = ControleECF.Realizar(acaoECF);
            if (!ComunicacaoECF.TratarRetornoECF(ret, "Não foi possível verificar a situação do cupom fiscal aberto na impressora fiscal.", false))
            {
                falha = true;
                // On failure the method returns an empty string and sets falha, so callers should
                // test falha rather than the text.
                return string.Empty;
            }

            return acaoECF.Resultado.ToString();
        }

        /// <summary>
        /// Obtém o subtotal de um cupom fiscal em andamento.
        /// </summary>
        /// <param name="falha">Indica se ocorreu falha na execução do método.</param>
        /// <returns>Subtotal do cupom fiscal atual.</returns>
        public static double ObterSubtotalCupomAberto(ref bool falha)
        {
            // Same pattern as VerificarSituacaoCupomFiscal: falha is reset, and a local action
            // hides the shared field.
            falha = false;
            AcaoECF acaoECF = new LeituraSubtotalCupomAberto();
            ret = ControleECF.Realizar(acaoECF);
            if (!ComunicacaoECF.TratarRetornoECF(ret, "Não foi possível ler o subtotal do cupom fiscal aberto na impressora.", false))
            {
                falha = true;
                // Double.MinValue is returned as a sentinel together with falha = true, because
                // any real subtotal is a normal finite number.
                return Double.MinValue;
            }

            // The unboxing cast requires Resultado to hold a boxed double; a different boxed
            // numeric type would throw InvalidCastException.
            return (double)acaoECF.Resultado;
        }

        /// <summary>
        /// Trata o documento aberto antes da impressão de um novo documento.
        /// </summary>
        /// <param name="cancelarCupomFiscalAberto">
        /// True, caso documentos NÃO fiscais que por ventura estejam abertos sejam cancelados e um cupom fiscal aberto também seja cancelado; false, caso contrário.
        /// </param>
        /// <param name="cupomFiscalAberto">
        /// Indica se um cupom fiscal está aberto.
        /// </param>
        /// <returns>
        /// True, caso não haja falha de comunicação nem no encerramento do documento aberto; false, caso contrário.
        /// </returns>
        public static bool TratarDocumentoAberto(bool cancelarCupomFiscalAberto, out bool cupomFiscalAberto)
        {
            // Set to true only when an open document of type CupomFiscal is found, whether or not
            // it is then cancelled.
            cupomFiscalAberto = false;

            // Counts close or cancel attempts across loop passes. A failed first attempt gives one
            // more pass; a failure with the count above one ends the method with an error.
            int tentativa = 0;

            bool sairMetodo = false;
            bool encerrarDocumentoAberto = false;
            // This value is what the method returns. It stays true unless the status query fails
            // or the second attempt to close a document fails.
            bool redmitirComandoCancelamento = true;
            // Example: an open RelatorioGerencial fails to close on the first pass, so tentativa
            // is 1 and the loop repeats. If the second query finds no document, the default branch
            // returns true. If it finds the report again and closing fails, the error is shown and
            // false is returned.
            do
            {
                bool ignorarTratamentoErro = false;
                sairMetodo = false;
                encerrarDocumentoAberto = false;
                AcaoECF acaoECF = new VerificacaoDocumentoAberto();
                // Passing false as the second argument of Realizar here differs from most read
                // operations in this class, which use the one-argument form.
                ret = ControleECF.Realizar(acaoECF, false);
                if (!ret.SucessoComando)
                {
                    //Não pode perguntar se o usuário quer reimprimir o documento
                    //Reestabelecer a comunicação e continuar o processo porque
                    //o ECF está pronto para imprimir o documento atual.
                    redmitirComandoCancelamento = false;
                    break;
                }

                // A null Resultado or any document type not listed falls into the default branch,
                // which means nothing needs closing.
                switch ((TipoDocumentoECF?)acaoECF.Resultado)
                {
                    case TipoDocumentoECF.CupomFiscal:
                        cupomFiscalAberto = true;
                        // When cancelarCupomFiscalAberto is false, an open fiscal receipt is left
                        // as it is. The method then returns true with cupomFiscalAberto set, and
                        // the caller decides what to do.
                        if (cancelarCupomFiscalAberto)
                        {
                            tentativa++;
                            ret = ControleECF.Realizar(new CancelamentoCupom(), false);
                            if (!ret.SucessoComando)
                            {
                                encerrarDocumentoAberto = true;
                            }
                        }
                        break;
                    case TipoDocumentoECF.RelatorioGerencial:
                        tentativa++;
                        // Report types are closed rather than cancelled, while a non-fiscal
                        // receipt is cancelled below. Each branch increments tentativa only when
                        // it actually sends a command.
                        ret = ControleECF.Realizar(new FechamentoRelatorioGerencial());
                        if (!ret.SucessoComando)
                        {
                            encerrarDocumentoAberto = true;
                        }
                        break;
                    case TipoDocumentoECF.ComprovanteCreditoDebito:
                        tentativa++;
                        ret = ControleECF.Realizar(new FechamentoComprovanteCreditoDebito());
                        if (!ret.SucessoComando)
                        {
                            encerrarDocumentoAberto = true;
                        }
                        break;
                    case TipoDocumentoECF.RecebimentoNaoFiscal:
                        tentativa++;
                        ret = ControleECF.Realizar(new CancelamentoRecebimentoNaoFiscal());
                        if (!ret.SucessoComando)
                        {
                            encerrarDocumentoAberto = true;
                        }
                        break;
                    default:
                        ignorarTratamentoErro = true;
                        break;
                }

                // A successful close or cancel leaves ignorarTratamentoErro and
                // encerrarDocumentoAberto both false. Then neither branch runs, sairMetodo stays
                // false, and the loop ends without querying the device again.
                if (ignorarTratamentoErro)
                {
                    //Não existe nenhum documento a ser encerrado, apenas sai do método
                    //para deixar a ECF imprimir o novo documento.
                    redmitirComandoCancelamento = true;
                }
                else if (encerrarDocumentoAberto)
                {
                    // tentativa counts across passes, so only the first failed attempt earns one
                    // more pass. A fiscal receipt left open without cancelling does not count.
                    if (tentativa == 1)
                    {
                        //Falhou na primeira tentativa de encerrar o documento, tenta novamente.
                        sairMetodo = true;
                    }
                    else
                    {
                        //Não conseguiu encerrar e ECF não respondeu ao comando de novo documento.
                        //Problema de comunicação com ECF.
                        ComunicacaoECF.TratarRetornoECF(ret, "Não foi possível encerrar o documento que está aberto na impressora fiscal.", false);
                        // The error is raised through TratarRetornoECF with the result of the
                        // failed close or cancel command.
                        redmitirComandoCancelamento = false;
                        break;
                    }
                }
            }
            while (sairMetodo);

            return redmitirComandoCancelamento;
        }

        /// <summary>
        /// Obtém o GT atual.
        /// </summary>
        /// <param name="gt">GT retornado da leitura.</param>
        /// <returns>True, caso obtenha o GT atual; false, caso contrário.</returns>
        public static bool ObterGT(out double gt)
        {
            // Uses the shared acaoECF field. A failure is not sent to the error event; the caller
            // only gets false and gt = 0.
            acaoECF = new LeituraGT();
            ret = ControleECF.Realizar(acaoECF);
            if (!ret.SucessoComando)
            {
                gt = 0;
                return false;
            }

            gt = Util.ToDouble(acaoECF.Resultado.ToString());
            return true;
        }

        /// <summary>
        /// Obtém e atualiza os dados do ECF.
        /// </summary>
        /// <param name="cupomFiscalAbertoECF">Indica se há um cupom fiscal aberto no ECF.</param>
        /// <returns>True, caso obtenha os dados; false, caso contrário.</returns>
        public static bool ObterDadosECF(bool cupomFiscalAbertoECF)
        {
            // Returns without contacting the device when the cached data belongs to the serial
            // number the system is already registered to use.
            if (ControleECF.DadosECF != null && Sistema.NumeroSerieECFUtilizado == ControleECF.DadosECF.NumeroSerie)
            {
                return true;
            }

            // AtualizarInformacoes receives the registered serial number, and the result is
            // handled with mostrarAvisos true, so warnings also reach the event.
            ret = ControleECF.AtualizarInformacoes(cupomFiscalAbertoECF, Sistema.NumeroSerieECFUtilizado);
            if (!TratarRetornoECF(ret, "Não foi possível obter os dados da impressora fiscal.", true))
            {
                return false;
            }

            // When no serial number is registered yet, the ECF just read becomes the registered
            // one, so the next call takes the cached path above.
            if (Util.IsNullOrTrimEmpty(Sistema.NumeroSerieECFUtilizado))
            {
                Fiscal.RegistrarNumeroSerieECFUtilizado(ControleECF.DadosECF.NumeroSerie);
            }

            // The object returned by ECF.Atualizar replaces the cached ECF data.
            ControleECF.DadosECF = ECF.Atualizar(ControleECF.DadosECF);
            return true;
        }

        /// <summary>
        /// Emite a Redução Z caso esteja pendente.
        /// </summary>
        public static void ResolverRZPendente()
        {
            bool emitiuRZ;
            DetalhesSituacaoReducaoZ detalheSituacaoRZ;
            // Calls the full overload and discards both outputs.
            ResolverRZPendente(out emitiuRZ, out detalheSituacaoRZ);
        }

        /// <summary>
        /// Emite a Redução Z caso esteja pendente.
        /// </summary>
        /// <param name="emitiuRZ">Indica se a Redução Z foi emitida.</param>
        /// <param name="detalheSituacaoRZ">Detalhes da situação da Redução Z.</param>
        public static void ResolverRZPendente(out bool emitiuRZ, out DetalhesSituacaoReducaoZ detalheSituacaoRZ)
        {
            emitiuRZ = false;
            // These defaults are what callers get when the status check below fails: no pending Z
            // reduction and no open previous-day movement.
            detalheSituacaoRZ = new DetalhesSituacaoReducaoZ() { Situacao = SituacoesReducaoZ.SemPendencia, MovimentoAbertoDiaAnterior = false };

            acaoECF = new VerificacaoSituacaoReducaoZ();
            ret = ControleECF.Realizar(acaoECF);
            if (!TratarRetornoECF(ret, "Não foi possível verificar se existe Redução Z pendente.", false))
            {
                return;
            }

            // The cast requires the action to return a DetalhesSituacaoReducaoZ; the object
            // replaces the defaults even when no emission is needed.
            detalheSituacaoRZ = (DetalhesSituacaoReducaoZ)acaoECF.Resultado;
            if (detalheSituacaoRZ.Situacao == SituacoesReducaoZ.Pendente)
            {
                Util.GerarLog(TiposLog.Parâmetros, "RZ pendente será impressa agora!");
                // Only the Pendente state triggers an emission, and rzPendente true is passed so
                // the follow-up recording knows it was a pending one.
                emitiuRZ = emitirReducaoZ(true);
            }
        }

        /// <summary>
        /// Verifica se o ECF está no horário de verão.
        /// </summary>
        /// <param name="mensagemErro">Mensagem de erro, caso não seja possível verificar.</param>
        /// <returns>True, caso o ECF esteja no horário de verão; false, caso contrário.</returns>
        public static bool VerificarECFHorarioVerao(out string mensagemErro)
        {
            mensagemErro = string.Empty;

            acaoECF = new StatusHorarioVerao();
            ret = ControleECF.Realizar(acaoECF);
            // false is returned both when the ECF is not in daylight saving time and when the
            // check fails. Callers tell the two apart through mensagemErro, as
            // tratarAjusteHorarioVerao does.
            if (TratarRetornoECF(ret, "Não foi possível identificar se o ECF está no horário de verão.", false))
            {
                bool horarioVerao = (bool)acaoECF.Resultado;
                // The log text inserts "NÃO " only when the flag is false, so one format string
                // serves both cases.
                Util.GerarLog(TiposLog.Geral, "O ECF " + (horarioVerao ? string.Empty : "NÃO ") + "está no horário de verão");
                return horarioVerao;
            }

            // Copied from the failed result so the caller sees a non-empty error. If the failed
            // result carried no message, mensagemErro stays empty and the failure looks like a
            // plain false.
            mensagemErro = ret.Mensagem;
            return false;
        }

        /// <summary>
        /// Emits a Z reduction and confirms it by comparing the Z-reduction counter before and
        /// after. If the emission command reports failure, the method polls the counter until it
        /// can be read. It then treats a higher counter as proof that the reduction was printed,
        /// and finally records the reduction's data through GravarDadosUltimaReducaoZ.
        /// </summary>
        private static bool emitirReducaoZ(bool rzPendente)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo Redução Z");

            acaoECF = new LeituraCRZ();
            RetornoECF retornoLeituraCRZ = ControleECF.Realizar(acaoECF);
            // Without a reliable counter value from before the emission, a later increment could
            // not be detected, so the method stops here.
            if (!TratarRetornoECF(retornoLeituraCRZ, "Não foi possível ler o CRZ antes de emitir a Redução Z.", false))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            // The "as short?" conversion gives 0 when Resultado is not a boxed short, instead of
            // throwing.
            short crzAntesRZ = (acaoECF.Resultado as short?).GetValueOrDefault();
            Util.GerarLog(TiposLog.Parâmetros, string.Format("CRZ antes da RZ: {0}", crzAntesRZ));

            short crzDepoisRZ = 0;
            bool crzIncrementado = false;

            acaoECF = new EmissaoReducaoZ();
            // ret keeps this emission result for the checks after the polling loop; the loop
            // stores its counter reads in retornoLeituraCRZ only.
            ret = ControleECF.Realizar(acaoECF);
            if (!ret.SucessoComando)
            {
                Util.GerarLog(TiposLog.Parâmetros, "ERRO na emissão de RZ: " + (ret.RetornoDetalhadoECF ?? "NULO"), TiposLogComunicacao.ECF);

                // Polling plan: each pass waits 10 seconds and then reads the counter once. After
                // 30 failed reads in a row, about five minutes plus read time, the user is asked
                // whether to keep waiting. If so, the count restarts and another 30 passes can
                // follow.
                bool continuarAguardando = false;
                int maximoTentativas = 30;
                int tentativa = 0;
                int segundosEntreTentativas = 10;
                do
                {
                    // Every repeated pass shows the status again, including passes after the
                    // user's answer.
                    if (continuarAguardando)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo Redução Z");
                    }

                    tentativa++;
                    continuarAguardando = false;
                    Thread.Sleep(1000 * segundosEntreTentativas);

                    Util.GerarLog(TiposLog.Parâmetros, string.Format("Leitura do CRZ para identificar se a RZ foi emitida (tentativa {0})", tentativa));
                    acaoECF = new LeituraCRZ();
                    // TentativaUnicaExecucao is set so each poll makes a single attempt, and the
                    // 10-second spacing stays under this loop's control.
                    acaoECF.TentativaUnicaExecucao = true;
                    retornoLeituraCRZ = ControleECF.Realizar(acaoECF);
                    // A successful read ends the loop at once, because continuarAguardando was
                    // reset to false at the top of the pass.
                    if (retornoLeituraCRZ.SucessoComando)
                    {
                        crzDepoisRZ = (acaoECF.Resultado as short?).GetValueOrDefault();
                        Util.GerarLog(TiposLog.Parâmetros, string.Format("Conseguiu ler CRZ: {0}", crzDepoisRZ));
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Parâmetros, "ERRO na leitura de CRZ: " + (retornoLeituraCRZ.RetornoDetalhadoECF ?? "NULO"));
                        if (tentativa < maximoTentativas)
                        {
                            continuarAguardando = true;
                        }
                        else
                        {
                            // Reset to 0 so the next round of 30 attempts starts fresh if the user
                            // chooses to keep waiting.
                            tentativa = 0;
                            string mensagemAguardar = "O sistema está aguardando o término da emissão da Redução Z, mas o ECF não está respondendo.\r\n\r\nDeseja continuar aguardando?\r\n\r\nSe a resposta for 'NÃO', o sistema será encerrado.";
                            Util.GerarLog(TiposLog.Parâmetros, "Apresentando mensagem: " + mensagemAguardar);
                            continuarAguardando = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemAguardar, TiposMensagem.Alerta, true);
                            Util.GerarLog(TiposLog.Parâmetros, "Usuário respondeu: " + (continuarAguardando ? "SIM" : "NÃO"));
                        }
                    }
                }
                while (continuarAguardando);

                // Example: the counter read 41 before the emission and 42 afterwards, so
                // crzIncrementado is true and the failed emission command is treated as a success
                // below. If it still reads 41, the failure is reported.
                if (retornoLeituraCRZ.SucessoComando)
                {
                    crzIncrementado = crzDepoisRZ > crzAntesRZ;
                    Util.GerarLog(TiposLog.Parâmetros, string.Format("CRZ antes da RZ: {0} - CRZ depois da RZ: {1}", crzAntesRZ, crzDepoisRZ));
                }
                else
                {
                    Util.GerarLog(TiposLog.Parâmetros, "NÃO conseguiu ler a CRZ depois da RZ");
                    string mensagemEncerramento = "ATENÇÃO! Houve um problema na comunicação com o ECF e o sistema será encerrado.\r\n\r\nPor favor, reinicie o sistema.";
                    Util.GerarLog(TiposLog.Parâmetros, "Apresentando mensagem: " + mensagemEncerramento);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemEncerramento, TiposMensagem.Erro);
                    // Reached only when the user declined to keep waiting. A shutdown of the point
                    // of sale is requested and false is returned without recording the reduction.
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(true);
                    Util.GerarLog(TiposLog.Parâmetros, "Encerrando sistema!");
                    return false;
                }
            }

            // Three outcomes: a failed command with a higher counter is treated as success; a
            // successful command goes through TratarRetornoECF, which returns true; a failed
            // command with an unchanged counter is reported and stops the method.
            if (!ret.SucessoComando && crzIncrementado)
            {
                Util.GerarLog(TiposLog.Parâmetros, "Assumindo que a RZ foi impressa com sucesso, pois o CRZ foi incrementado!");
            }
            else if (!TratarRetornoECF(ret, "Não foi possível emitir a Redução Z.", false))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            // The reduction's data is recorded only when cached ECF data exists. rzPendente is
            // passed on, and the result of the recording is not checked.
            if (ControleECF.DadosECF != null)
            {
                GravarDadosUltimaReducaoZ(true, rzPendente);
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;
        }

        /// <summary>
        /// Brings the ECF's daylight saving time flag in line with the system's rule for the ECF
        /// date. Changes are sent only when the last document emitted was the given Z reduction.
        /// Leaving daylight saving time may first require a waiting period measured from when that
        /// reduction was recorded.
        /// </summary>
        private static void tratarAjusteHorarioVerao(Data.ReducaoZ ultimaRZ)
        {
            DateTime dataHoraECF = DateTime.MinValue;

            string arquivoConfiguracaoHorarioVerao = Path.Combine(Util.PastaExecutavel, "HorarioVerao.cfg");
            // In development mode a configuration file can supply a test date. That date is
            // combined with the current time of day, so the rest of the method runs as if the ECF
            // clock showed it.
            if (Sistema.ModoDesenvolvimento && File.Exists(arquivoConfiguracaoHorarioVerao))
            {
                string dataTeste = Util.LerCFG(arquivoConfiguracaoHorarioVerao, "Data ECF Teste").Trim();
                if (!Util.IsNullOrTrimEmpty(dataTeste))
                {
                    dataHoraECF = DateTime.MinValue;
                    // If the test date is present but cannot be parsed, the whole adjustment is
                    // abandoned rather than falling back to the real clock. An empty test date
                    // does fall back.
                    if (DateTime.TryParseExact(dataTeste, "dd/MM/yyyy", null, DateTimeStyles.NoCurrentDateDefault, out dataHoraECF))
                    {
                        Util.GerarLog(TiposLog.Geral, "A data atual do ECF simulada, para testes de horário de verão, foi lida corretamente: " + dataHoraECF.ToString("dd/MM/yyyy"));
                        DateTime horaAtual = ObterDataHoraECF();
                        // If the ECF clock gives a year below a fixed threshold, as happens when
                        // its read fails and returns DateTime.MinValue, the computer's clock
                        // supplies the time of day instead.
                        if (horaAtual.Year < 2013)
                        {
                            horaAtual = DateTime.Now;
                        }
                        // Example: if the clock reads 14:05:30, the simulated moment is the test
                        // date at 14:05:30.
                        dataHoraECF = dataHoraECF.AddHours(horaAtual.Hour).AddMinutes(horaAtual.Minute).AddSeconds(horaAtual.Second);
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Geral, "A data atual do ECF simulada, para testes de horário de verão, é inválida! (" + dataTeste + "). Abortando tratamento de horário de verão.");
                        return;
                    }
                }
            }

            // Still MinValue means no usable test date was given, so the real ECF clock is read. A
            // MinValue from that read means it failed.
            if (dataHoraECF == DateTime.MinValue)
            {
                dataHoraECF = ObterDataHoraECF();
                if (dataHoraECF == DateTime.MinValue)
                {
                    Util.GerarLog(TiposLog.Geral, "ERRO: Não foi possível ler a data atual do ECF. Mais detalhes no log de comunicação com o ECF. Abortando tratamento de horário de verão.");
                    return;
                }
                Util.GerarLog(TiposLog.Geral, "Data atual lida do ECF: " + dataHoraECF.ToString("dd/MM/yyyy"));
            }

            string mensagemErro = null;
            bool horarioVeraoVigente = Sistema.VerificarVigenciaHorarioVerao(dataHoraECF, out mensagemErro);
            // VerificarVigenciaHorarioVerao signals errors only through mensagemErro, so a
            // non-empty text must be checked before trusting the boolean.
            if (!Util.IsNullOrTrimEmpty(mensagemErro))
            {
                Util.GerarLog(TiposLog.Geral, "ERRO! Não foi possível fazer os tratamentos referentes a horário de verão, devido a este problema: " + mensagemErro);
                return;
            }

            mensagemErro = null;
            bool ecfHorarioVerao = VerificarECFHorarioVerao(out mensagemErro);
            // VerificarECFHorarioVerao returns false on failure too, so only the message shows
            // whether ecfHorarioVerao can be trusted.
            if (!Util.IsNullOrTrimEmpty(mensagemErro))
            {
                Util.GerarLog(TiposLog.Geral, "ERRO! Não foi possível ler o status do horário de verão no ECF, devido a este problema: " + mensagemErro);
                return;
            }

            if (horarioVeraoVigente == ecfHorarioVerao)
            {
                Util.GerarLog(TiposLog.Geral, string.Format("Não é necessário nenhuma ação de ajuste de horário de verão, pois o status do ECF está correto: Data/Hora Atual do ECF: {0:dd/MM/yyyy HH:mm:ss} - Está no HV? {1}", dataHoraECF, horarioVeraoVigente ? "SIM" : "NÃO"));
                return;
            }

            // The adjustment is sent only when the ECF's current operation counter equals that of
            // ultimaRZ, so no document has been printed since that reduction.
            if (!verificarSeUltimoDocumentoEmitidoFoiReducaoZ(ultimaRZ))
            {
                Util.GerarLog(TiposLog.Geral, "Abortando ajuste de horário de verão no ECF pois o último documento emitido não foi uma Redução Z");
                return;
            }

            if (horarioVeraoVigente && !ecfHorarioVerao)
            {
                Util.GerarLog(TiposLog.Geral, "Iniciando procedimento de entrada do horário de verão no ECF");
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando ajuste de horário de verão no ECF");
                acaoECF = new AjusteHorarioVerao(true);
                ret = ControleECF.Realizar(acaoECF);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                if (TratarRetornoECF(ret, "Não foi possível ajustar o relógio do ECF (entrada do horário de verão).", true))
                {
                    Util.GerarLog(TiposLog.Geral, "O relógio do ECF foi ajustado (entrada do horário de verão)!");
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O relógio do ECF foi ajustado (entrada do horário de verão)");
                    return;
                }
                Util.GerarLog(TiposLog.Geral, "ERRO: O relógio do ECF NÃO foi ajustado (entrada do horário de verão)! Mais detalhes no log de comunicação com o ECF");
                return;
            }

            if (!horarioVeraoVigente && ecfHorarioVerao)
            {
                Util.GerarLog(TiposLog.Geral, "Iniciando procedimento de saída do horário de verão no ECF");
                // The leaving branch hides any status indicator before the possible waiting dialog
                // below.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                DateTime dataHoraEmissaoUltimaRZ = ultimaRZ.DataHoraEmissao;
                // Without an emission time for the reduction, the current time is used, so the
                // elapsed minutes come out near zero and the waiting check below applies.
                if (dataHoraEmissaoUltimaRZ == DateTime.MinValue)
                {
                    dataHoraEmissaoUltimaRZ = DateTime.Now;
                }

                // Example: the ECF shows 02:30 and the reduction was emitted at 02:00, so 30
                // minutes have passed. That is under 70, so the waiting rule below applies. At 70
                // minutes or more, the command is sent at once.
                int minutosDesdeUltimaRZ = (int)dataHoraECF.Subtract(dataHoraEmissaoUltimaRZ).TotalMinutes;
                Util.GerarLog(TiposLog.Geral, string.Format("Minutos desde a emissão da última RZ: {0}", minutosDesdeUltimaRZ));
                if (minutosDesdeUltimaRZ < 70)
                {
                    int minutosEsperaMaximo = 62;
                    DateTime dataHoraGravacaoUltimaRZ = ultimaRZ.DataHoraGravacaoECF;
                    // A recording time with a year below a fixed threshold counts as missing, so
                    // the time recorded by the computer is used instead.
                    if (dataHoraGravacaoUltimaRZ.Year < 2013)
                    {
                        dataHoraGravacaoUltimaRZ = ultimaRZ.DataHoraGravacaoCPU;
                    }

                    // The wait is 62 minutes minus the time since the reduction was recorded.
                    // Recorded 20 minutes ago gives 42 minutes. Recorded exactly 62 minutes ago
                    // gives 0, and no dialog is shown.
                    int minutosEspera = minutosEsperaMaximo - (int)dataHoraECF.Subtract(dataHoraGravacaoUltimaRZ).TotalMinutes;
                    Util.GerarLog(TiposLog.Geral, string.Format("Minutos de espera necessários para executar o comando: {0}", minutosEspera));
                    // A negative result (recorded more than 62 minutes ago) or one above 62
                    // (recording time later than the ECF clock) is replaced by the full 62
                    // minutes.
                    if (minutosEspera < 0 || minutosEspera > minutosEsperaMaximo)
                    {
                        minutosEspera = minutosEsperaMaximo;
                        Util.GerarLog(TiposLog.Geral, string.Format("Minutos de espera necessários para executar o comando (corrigido): {0}", minutosEspera));
                    }

                    // The blocking dialog runs the countdown. Any result other than Ok means the
                    // user gave up, and the ECF flag is left unchanged.
                    if (minutosEspera > 0 && CacheDados.ComunicacaoUsuario.ApresentarMensagemBloqueioHorarioVerao(minutosEspera).Resultado != TiposRetornoComunicacaoUsuario.Ok)
                    {
                        Util.GerarLog(TiposLog.Geral, "Usuário cancelou a espera para a execução do comando!");
                        return;
                    }
                }

                Util.GerarLog(TiposLog.Geral, "Vai executar o comando de saída de horário de verão no ECF");
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando ajuste de horário de verão no ECF");
                acaoECF = new AjusteHorarioVerao(false);
                ret = ControleECF.Realizar(acaoECF);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                if (TratarRetornoECF(ret, "Não foi possível ajustar o relógio do ECF (saída do horário de verão).", true))
                {
                    Util.GerarLog(TiposLog.Geral, "O relógio do ECF foi ajustado (saída do horário de verão)!");
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O relógio do ECF foi ajustado (saída do horário de verão)");
                    return;
                }
                Util.GerarLog(TiposLog.Geral, "ERRO: O relógio do ECF NÃO foi ajustado (saída do horário de verão)! Mais detalhes no log de comunicação com o ECF");
            }
        }

        private static bool verificarSeUltimoDocumentoEmitidoFoiReducaoZ(Data.ReducaoZ ultimaRZ)
        {
            // Example: if the last stored reduction has operation counter 1500 and the ECF reports
            // 1500, nothing has been printed since, and the method returns true.
            int ultimoCOO = 0;
            if (!ObterContadorOrdemOperacao(ref ultimoCOO))
            {
                return false;
            }

            // The ultimoCOO > 0 guard makes a zero counter never match. The Console path of
            // ObterContadorOrdemOperacao can return success with 0 when no non-fiscal printer is
            // configured.
            return ultimoCOO > 0 && ultimoCOO == ultimaRZ.ContadorOrdemOperacao;
        }

        /// <summary>
        /// Grava os dados da última Redução Z emitida.
        /// </summary>
        /// <returns>True, caso os dados sejam gravados; false, caso contrário.</returns>
        public static bool GravarDadosUltimaReducaoZ()
        {
            // This overload ends up calling the full version with both
            // mostrarMensagensFalhaComunicacaoECF and rzPendente set to true.
            return GravarDadosUltimaReducaoZ(true);
        }

        /// <summary>
        /// Grava os dados da última Redução Z emitida.
        /// </summary>
        /// <param name="mostrarMensagensFalhaComunicacaoECF">Indica se as mensagens de falha de comunicação devem ser apresentadas.</param>
        /// <returns>True, caso os dados sejam gravados; false, caso contrário.</returns>
        public static bool GravarDadosUltimaReducaoZ(bool mostrarMensagensFalhaComunicacaoECF)
        {
            // rzPendente defaults to true in this chain; emitirReducaoZ passes its own value
            // instead.
            return GravarDadosUltimaReducaoZ(mostrarMensagensFalhaComunicacaoECF, true);
        }

        /// <summary>
        /// Grava os dados da última Redução Z emitida.
        /// </summary>
        /// <param name="mostrarMensagensFalhaComunicacaoECF">Indica se as mensagens de falha de comunicação devem ser apresentadas.</param>
        /// <param name="rzPendente">Indica se a Redução Z estava pendente.</param>
        /// <returns>True, caso os dados sejam gravados; false, caso contrário.</returns>
        public static bool GravarDadosUltimaReducaoZ(bool mostrarMensagensFalhaComunicacaoECF, bool rzPendente)
        {
            bool verificouSincronismoDadosECF;
            List<int> idsVendasGeradasBaixaAbastecimentosPendentes;
            // The two extra outputs are discarded for callers that only need the boolean.
            return GravarDadosUltimaReducaoZ(mostrarMensagensFalhaComunicacaoECF, rzPendente, out verificouSincronismoDadosECF, out idsVendasGeradasBaixaAbastecimentosPendentes);
        }

        /// <summary>
        /// Grava os dados da última Redução Z emitida e executa os procedimentos vinculados a ela.
        /// </summary>
        /// <param name="mostrarMensagensFalhaComunicacaoECF">Indica se as mensagens de falha de comunicação devem ser apresentadas.</param>
        /// <param name="rzPendente">Indica se a Redução Z estava pendente.</param>
        /// <param name="verificouSincronismoDadosECF">Indica se o sincronismo dos dados com o ECF foi verificado.</param>
        /// <param name="idsVendasGeradasBaixaAbastecimentosPendentes">Identificadores das vendas geradas na baixa de abastecimentos pendentes.</param>
        /// <returns>True, caso os dados sejam gravados; false, caso contrário.</returns>
        public static bool GravarDadosUltimaReducaoZ(bool mostrarMensagensFalhaComunicacaoECF, bool rzPendente, out bool verificouSincronismoDadosECF, out List<int> idsVendasGeradasBaixaAbastecimentosPendentes)
        {
            idsVendasGeradasBaixaAbastecimentosPendentes = null;
            verificouSincronismoDadosECF = false;

            // In Console mode there is no fiscal memory to record, so the method reports success.
            if (ControleECF.Console)
            {
                return true;
            }

            // The remaining early exits return false without any message: ECF not initialized,
            // query mode, or no open cash register.
            if (!Sistema.InicializacaoECF)
            {
                return false;
            }

            if (Sistema.ModoConsulta)
            {
                return false;
            }

            if (Sistema.UltimoCaixa == null || Sistema.UltimoCaixa.Status != TiposStatusCaixa.Aberto)
            {
                return false;
            }

            acaoECF = new LeituraCRZ();
            ret = ControleECF.Realizar(acaoECF);
            // With messages turned off, a failed read returns quietly. Otherwise the same failure
            // goes through TratarRetornoECF below and is shown.
            if (!mostrarMensagensFalhaComunicacaoECF && !ret.SucessoComando)
            {
                return false;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler o número da última Redução Z emitida.", false))
            {
                return false;
            }

            short crz = Util.ToInt16(acaoECF.Resultado.ToString());
            // A counter of zero or less means the ECF has never emitted a Z reduction. Only the
            // monthly tank report check runs, using today's date.
            if (crz <= 0)
            {
                bool relatorioMedicaoTratado = Fiscal.TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(DateTime.Today, false);
                verificouSincronismoDadosECF = ControleECF.DadosECF.VerificouCadastrosECF;
                if (!relatorioMedicaoTratado)
                {
                    // Query mode is set when the monthly report is not handled, and the early exit
                    // above then blocks every later call to this method.
                    Sistema.ModoConsulta = true;
                    return false;
                }
                return true;
            }

            // Looks for a stored record of this ECF and counter. Its presence and its procedures
            // flag decide which of the two blocks below run.
            Data.ReducaoZ reducaoZ = ReducaoZ.VerificarExistenciaReducaoZ(ControleECF.DadosECF, crz);
            bool reducaoZNaoGravada = reducaoZ == null;
            // For an already stored record, procedures run only if they never completed and no run
            // is in progress. The in-progress flag keeps a call made during the procedures from
            // starting them again.
            bool executarProcedimentosVinculados = reducaoZ != null && !reducaoZ.ExecutouProcedimentosVinculadosAReducaoZ_PAFECF && !Sistema.ExecutandoProcedimentosVinculadosRZ;
            List<Data.UltimoEncerranteBico> ultimosEncerrantes = null;
            bool recuperouUltimosEncerrantes = false;

            if (reducaoZNaoGravada)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo dados da Redução Z");

                // The last encerrante readings are loaded before the reduction data is read from
                // the ECF, and the flag stops the procedures block from loading them again.
                if (Sistema.VersaoClientePadraoNacional && !recuperouUltimosEncerrantes)
                {
                    ultimosEncerrantes = DAO.RecuperarLista<Data.UltimoEncerranteBico>((string)null, (List<string>)null);
                    recuperouUltimosEncerrantes = true;
                }

                acaoECF = new LeituraDadosUltimaReducaoZ();
                ret = ControleECF.Realizar(acaoECF);
                if (!mostrarMensagensFalhaComunicacaoECF && !ret.SucessoComando)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    return false;
                }

                if (!TratarRetornoECF(ret, "Não foi possível ler os dados da Redução Z.", false))
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    return false;
                }

                Data.ReducaoZ dadosReducaoZ = (Data.ReducaoZ)acaoECF.Resultado;
                // A result with no object, a counter of zero or an unset movement date is not
                // stored. The method then still returns true, and the procedures do not run,
                // because reducaoZ stays null.
                if (dadosReducaoZ != null && dadosReducaoZ.ContadorReducaoZ > 0 && dadosReducaoZ.DataMovimento > DateTime.MinValue)
                {
                    // The counter inside the reduction data must match the counter read just
                    // before. On a mismatch, nothing is stored, and the serial number and raw ECF
                    // data are logged.
                    if (crz != dadosReducaoZ.ContadorReducaoZ)
                    {
                        string mensagemInconsistencia = "Os dados da RZ retornados pelo ECF estão inconsistentes: CRZ: " + crz.ToString() + " - Num Serie ECF: " + (ControleECF.DadosECF == null || ControleECF.DadosECF.NumeroSerie == null ? "NULL" : ControleECF.DadosECF.NumeroSerie);
                        Util.GerarLog(TiposLog.Geral, "ERRO: " + mensagemInconsistencia + "\r\nDados RZ: " + dadosReducaoZ.DadosLeituraECF);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        return false;
                    }

                    // Uses the reduction's own movement date rather than today's, because the
                    // reduction may close an earlier day.
                    bool relatorioMedicaoTratado = Fiscal.TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(dadosReducaoZ.DataMovimento, false);
                    verificouSincronismoDadosECF = ControleECF.DadosECF.VerificouCadastrosECF;
                    // When the report is not handled, the method hides the processing status,
                    // switches to query mode and returns.
                    if (!relatorioMedicaoTratado)
                    {
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        Sistema.ModoConsulta = true;
                        return false;
                    }

                    // Fallback chain for a missing gross sales total: first derive it from the
                    // grand totals through ReducaoZ.ObterTotalVendaBrutaSubtraindoUltimoGT. If
                    // that is still zero or less, ask the ECF for the total of this counter and
                    // operation number. A failed query keeps the earlier value.
                    if (dadosReducaoZ.TotalVendaBruta <= 0)
                    {
                        dadosReducaoZ.TotalVendaBruta = ReducaoZ.ObterTotalVendaBrutaSubtraindoUltimoGT(dadosReducaoZ);
                        if (dadosReducaoZ.TotalVendaBruta <= 0)
                        {
                            LeituraTotalVendaBrutaReducaoZ leituraTotalVendaBruta = new LeituraTotalVendaBrutaReducaoZ();
                            leituraTotalVendaBruta.CRZ = dadosReducaoZ.ContadorReducaoZ;
                            leituraTotalVendaBruta.COO = dadosReducaoZ.ContadorOrdemOperacao;
                            ret = ControleECF.Realizar(leituraTotalVendaBruta);
                            if (ret.SucessoComando)
                            {
                                dadosReducaoZ.TotalVendaBruta = Util.ToDouble(leituraTotalVendaBruta.Resultado.ToString());
                            }
                        }
                    }

                    // Negative totals are stored as zero.
                    if (dadosReducaoZ.TotalVendaBruta < 0)
                    {
                        dadosReducaoZ.TotalVendaBruta = 0;
                    }

                    // Rounded to two decimals with the default midpoint-to-even rule of
                    // Math.Round, so 1234.5678 becomes 1234.57.
                    dadosReducaoZ.TotalVendaBruta = Math.Round(dadosReducaoZ.TotalVendaBruta, 2);
                    ReducaoZ.Incluir(dadosReducaoZ);
                    // Clearing the cached movement date makes ObterDataMovimento read it from the
                    // ECF again, because the cache is used only for dates after a fixed threshold.
                    ControleECF.DadosECF.DataMovimento = DateTime.MinValue;

                    // A newly stored reduction always gets its linked procedures, whatever the
                    // in-progress flag says.
                    executarProcedimentosVinculados = true;
                    reducaoZ = dadosReducaoZ;

                    // The daylight saving time adjustment is skipped for the manufacturer whose id
                    // is 38. For the others it runs when the profile value is exactly "s" or the
                    // test configuration file exists.
                    if (DadosECFAtual != null && DadosECFAtual.IdFabricante != 38)
                    {
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECF_TratarHorarioVerao) == "s" || File.Exists(Path.Combine(Util.PastaExecutavel, "HorarioVerao.cfg")))
                        {
                            // Runs right after the reduction is stored. The adjustment requires
                            // that no document has been printed since this reduction.
                            tratarAjusteHorarioVerao(reducaoZ);
                        }
                    }
                }

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            if (executarProcedimentosVinculados)
            {
                // Set before the procedures and cleared after them, so a call made in between does
                // not start them again for the stored record.
                Sistema.ExecutandoProcedimentosVinculadosRZ = true;

                // Synchronization may already have happened inside the monthly report check, whose
                // result was copied from ControleECF.DadosECF.VerificouCadastrosECF above.
                if (!verificouSincronismoDadosECF)
                {
                    VerificarSincronismoDados();
                    verificouSincronismoDadosECF = true;
                }

                // Loads the encerrantes only if the stored-reduction path did not, which happens
                // when the record already existed.
                if (Sistema.VersaoClientePadraoNacional && !recuperouUltimosEncerrantes)
                {
                    ultimosEncerrantes = DAO.RecuperarLista<Data.UltimoEncerranteBico>((string)null, (List<string>)null);
                }

                Fiscal.ExecutarProcedimentosLogoAposEmissaoRZ(reducaoZ, rzPendente, out idsVendasGeradasBaixaAbastecimentosPendentes, ultimosEncerrantes);
                // The flag is saved only after the procedures return, so procedures that were
                // interrupted are retried on a later call.
                reducaoZ.ExecutouProcedimentosVinculadosAReducaoZ_PAFECF = true;
                ReducaoZ.Atualizar(reducaoZ);
                Sistema.ExecutandoProcedimentosVinculadosRZ = false;

                // Warning shown when the reduction's RZEmitidaAutomaticamentePeloECF flag is set.
                if (Sistema.VersaoClientePadraoNacional && reducaoZ.RZEmitidaAutomaticamentePeloECF)
                {
                    string mensagemRZAutomatica = "ATENÇÃO! O ECF está configurado para emitir a Redução Z de forma automática.\r\nÉ extremamente recomendável desprogramar a emissão automática da Redução Z.\r\n\r\nFavor providenciar esse ajuste urgentemente, solicitando a intervenção técnica!";
                    Util.GerarLog(TiposLog.Geral, mensagemRZAutomatica);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemRZAutomatica, TiposMensagem.Alerta);
                }

                if (Sistema.VersaoClientePadraoNacional)
                {
                    Fiscal.TratarPendenciaEnvioArquivoPAF();
                }
            }

            return true;
        }

        /// <summary>
        /// Trata o retorno da ECF recebido como objeto.
        /// </summary>
        /// <param name="retornoECF">Retorno da ECF.</param>
        /// <param name="mensagemFalha">Mensagem de falha da rotina.</param>
        /// <param name="mostrarAvisos">Indica se os avisos devem ser apresentados.</param>
        /// <returns>True, caso o comando tenha sido executado com sucesso; false, caso contrário.</returns>
        public static bool TratarRetornoECFObjeto(object retornoECF, string mensagemFalha, bool mostrarAvisos)
        {
            // The cast requires a RetornoECF; this overload pairs with VerificarStatusECF(ref,
            // ref, ref), which returns the result as object.
            return TratarRetornoECF((RetornoECF)retornoECF, mensagemFalha, mostrarAvisos);
        }

        /// <summary>
        /// Trata o retorno da ECF, disparando o evento de erro quando houver mensagem.
        /// </summary>
        /// <param name="retornoECF">Retorno da ECF.</param>
        /// <param name="mensagemFalha">Mensagem de falha da rotina.</param>
        /// <param name="mostrarAvisos">Indica se os avisos devem ser apresentados.</param>
        /// <returns>True, caso o comando tenha sido executado com sucesso; false, caso contrário.</returns>
        public static bool TratarRetornoECF(RetornoECF retornoECF, string mensagemFalha, bool mostrarAvisos)
        {
            // retornoECF must not be null. The returned boolean is always the command's own
            // success flag; the rules below only decide whether the error event is raised.
            if (string.IsNullOrEmpty(retornoECF.Mensagem))
            {
                return retornoECF.SucessoComando;
            }

            // Warnings are dropped unless mostrarAvisos is true; errors with a message always
            // reach the event.
            if (!mostrarAvisos && retornoECF.TipoMensagem == TiposMensagemRetornoECF.Aviso)
            {
                return retornoECF.SucessoComando;
            }

            if (EventoErroECF != null)
            {
                // The routine's mensagemFalha is passed together with the ECF texts, so the
                // handler can show which operation failed.
                EventoErroECF(retornoECF.TipoMensagem, retornoECF.Mensagem, retornoECF.RetornoDetalhadoECF, mensagemFalha);
            }

            return retornoECF.SucessoComando;
        }

        /// <summary>
        /// Obtém o contador de ordem de operação.
        /// </summary>
        /// <param name="ultimoCOO">Último COO.</param>
        /// <returns>True, caso obtenha o contador; false, caso contrário.</returns>
        public static bool ObterContadorOrdemOperacao(ref int ultimoCOO)
        {
            // Passes false as the second Realizar argument.
            return ObterContadorOrdemOperacao(ref ultimoCOO, false);
        }

        /// <summary>
        /// Obtém o contador de ordem de operação.
        /// </summary>
        /// <param name="ultimoCOO">Último COO.</param>
        /// <param name="permitirTratamentoErro">Indica se é permitido o tratamento de erro.</param>
        /// <returns>True, caso obtenha o contador; false, caso contrário.</returns>
        public static bool ObterContadorOrdemOperacao(ref int ultimoCOO, bool permitirTratamentoErro)
        {
            ultimoCOO = 0;

            // In Console mode with a non-fiscal printer, that printer's last document number is
            // used as the operation counter.
            if (ControleECF.Console && ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
            {
                ultimoCOO = ComunicacaoImpressoraNaoFiscal.NumeroUltimoDocumentoImpresso;
                return true;
            }

            // Console mode without a non-fiscal printer reports success with a counter of 0.
            if (ControleECF.Console)
            {
                return true;
            }

            acaoECF = new LeituraCOO();
            ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);
            // While a TEF print is in progress, a failed read returns false without raising the
            // error event. The same rule appears in the other counter readers below.
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
            {
                return false;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
            {
                return false;
            }

            ultimoCOO = Util.ToInt32(acaoECF.Resultado.ToString());
            return true;
        }

        /// <summary>
        /// Obtém os dados do cupom aberto no ECF.
        /// </summary>
        /// <param name="venda">Venda que receberá os dados.</param>
        /// <param name="tipoCupom">Tipo da venda.</param>
        /// <returns>True, caso obtenha os dados; false, caso contrário.</returns>
        public static bool ObterDadosCupomAberto(Data.Venda venda, TiposVenda tipoCupom)
        {
            // Outside Console mode, ControleECF.DadosECF must be loaded, because the restart
            // counter is copied from the cache rather than read from the ECF.
            if (ControleECF.Console)
            {
                venda.NumeroCRO = 0;
            }
            else
            {
                venda.NumeroCRO = (int)ControleECF.DadosECF.ContadorReinicioOperacao;
            }

            // The fields are filled in order, and a failure returns false at once. Fields already
            // written keep their new values, so a caller must not use a partly filled venda.
            acaoECF = new LeituraCOO();
            ret = ControleECF.Realizar(acaoECF);
            if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
            {
                return false;
            }
            venda.NumeroCOO = Util.ToInt32(acaoECF.Resultado.ToString());

            // A non-fiscal receipt does not read the fiscal receipt counter, so NumeroCCF keeps
            // its previous value for that type.
            if (tipoCupom != TiposVenda.ComprovanteNaoFiscal)
            {
                acaoECF = new LeituraCCF();
                ret = ControleECF.Realizar(acaoECF);
                if (!TratarRetornoECF(ret, "Não foi possível ler o contador de cupons fiscais.", false))
                {
                    return false;
                }
                venda.NumeroCCF = Util.ToInt32(acaoECF.Resultado.ToString());
            }

            // true for obterHoraAberturaDocumento asks for the time the current document was
            // opened; registrarDocumentoEmitidoECF passes false to get the closing time.
            venda.DataHoraInicioOperacaoECF = ObterDataHoraUltimoDocumentoMFD(true, true);
            if (venda.DataHoraInicioOperacaoECF == DateTime.MinValue)
            {
                return false;
            }

            venda.DataMovimentoECF = ObterDataMovimento();
            if (venda.DataMovimentoECF == DateTime.MinValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Obtém a data/hora do último documento da MFD.
        /// </summary>
        /// <param name="permitirTratamentoErro">Indica se é permitido o tratamento de erro.</param>
        /// <param name="obterHoraAberturaDocumento">Indica se deve ser obtida a hora de abertura do documento.</param>
        /// <returns>Data/hora do último documento ou DateTime.MinValue em caso de falha.</returns>
        public static DateTime ObterDataHoraUltimoDocumentoMFD(bool permitirTratamentoErro, bool obterHoraAberturaDocumento)
        {
            LeituraDataHoraUltimoDocumentoMFD leituraDataHora = new LeituraDataHoraUltimoDocumentoMFD();
            // The flag picks between the document's opening time and its closing time.
            leituraDataHora.HoraAberturaDocumento = obterHoraAberturaDocumento;
            ret = ControleECF.Realizar(leituraDataHora, permitirTratamentoErro);
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
            {
                return DateTime.MinValue;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler a data/hora do último documento do ECF.", false))
            {
                return DateTime.MinValue;
            }

            // The unboxing cast requires a boxed DateTime in Resultado.
            return (DateTime)leituraDataHora.Resultado;
        }

        /// <summary>
        /// Obtém a data de movimento do ECF.
        /// </summary>
        /// <returns>Data de movimento ou DateTime.MinValue em caso de falha.</returns>
        public static DateTime ObterDataMovimento()
        {
            // Console mode, or no cached ECF data, falls back to the computer's date.
            if (ControleECF.Console || ControleECF.DadosECF == null)
            {
                return DateTime.Today;
            }

            // The cached date is trusted only when it is later than a fixed threshold.
            // DateTime.MinValue, set after each stored Z reduction, forces a fresh read.
            if (ControleECF.DadosECF.DataMovimento > new DateTime(2015, 1, 1))
            {
                return ControleECF.DadosECF.DataMovimento;
            }

            acaoECF = new LeituraDataMovimento();
            ret = ControleECF.Realizar(acaoECF, true);
            // The value read here is returned but not written back to the cache;
            // ArmazenarDataMovimentoECF does that.
            if (!TratarRetornoECF(ret, "Não foi possível ler a data de movimento na impressora fiscal.", false))
            {
                return DateTime.MinValue;
            }

            return (DateTime)acaoECF.Resultado;
        }

        internal static void ArmazenarDataMovimentoECF(DateTime dataMovimentoECF)
        {
            // Requires ControleECF.DadosECF to be loaded.
            ControleECF.DadosECF.DataMovimento = dataMovimentoECF;
        }

        /// <summary>
        /// Obtém o índice da alíquota no ECF.
        /// </summary>
        /// <param name="percentual">Percentual da alíquota.</param>
        /// <param name="iss">Indica se a alíquota é de ISS.</param>
        /// <returns>Índice da alíquota ou -1, caso não seja encontrada.</returns>
        public static short ObterIndiceAliquota(double percentual, bool iss)
        {
            // -1 is returned when the table is empty or nothing matches.
            short indice = -1;
            foreach (AliquotaECF aliquota in ControleECF.Aliquotas)
            {
                // The two filters split the table: with iss false only non-ISS rates are compared,
                // and with iss true only ISS rates.
                if (!iss && aliquota.TipoAliquota == TipoImpostoECF.ISS)
                {
                    continue;
                }

                if (iss && aliquota.TipoAliquota != TipoImpostoECF.ISS)
                {
                    continue;
                }

                // Exact double comparison: 18.0 matches a stored 18.0, but a computed 17.999999
                // does not. The first match wins.
                if (percentual == aliquota.Percentual)
                {
                    indice = aliquota.IndiceECF;
                    break;
                }
            }

            return indice;
        }

        private static void definirMensagemAplicativo()
        {
            // Requires at least two lines in LinhasMensagemPromocionalCupom; the command's result
            // is ignored.
            string primeiraLinha = Sistema.InformacoesAplicativo.LinhasMensagemPromocionalCupom[0];
            string segundaLinha = Sistema.InformacoesAplicativo.LinhasMensagemPromocionalCupom[1];
            ControleECF.Realizar(new DefinicaoMensagemAplicativo(primeiraLinha, segundaLinha));
        }

        /// <summary>
        /// Imprime um recebimento não fiscal.
        /// </summary>
        public static RetornoECF ImprimirRecebimentoNaoFiscal(double valor, List<Data.Pagamento> pagamentos, int indiceTotalizadorNaoFiscal, string descricaoTotalizadorNaoFiscal, out bool emitiuComprovanteRecebimentoNaoFiscalEspecifico)
        {
            // comprovanteJaAberto false means the receipt is opened here before the item is
            // registered.
            return ImprimirRecebimentoNaoFiscal(valor, pagamentos, indiceTotalizadorNaoFiscal, descricaoTotalizadorNaoFiscal, out emitiuComprovanteRecebimentoNaoFiscalEspecifico, false);
        }

        /// <summary>
        /// Imprime um recebimento não fiscal. Caso não seja possível emitir o comprovante específico, emite um suprimento.
        /// </summary>
        public static RetornoECF ImprimirRecebimentoNaoFiscal(double valor, List<Data.Pagamento> pagamentos, int indiceTotalizadorNaoFiscal, string descricaoTotalizadorNaoFiscal, out bool emitiuComprovanteRecebimentoNaoFiscalEspecifico, bool comprovanteJaAberto)
        {
            RetornoECF retorno = null;
            emitiuComprovanteRecebimentoNaoFiscalEspecifico = false;

            // In Console mode the non-fiscal printer prints the receipt. The out flag stays false
            // even on success, and no fallback supply entry is made.
            if (Console)
            {
                string mensagemFalha;
                if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal(descricaoTotalizadorNaoFiscal, valor, pagamentos, out mensagemFalha))
                {
                    return new RetornoECF() { SucessoComando = true };
                }
                return new RetornoECF() { SucessoComando = false, TipoMensagem = TiposMensagemRetornoECF.Erro, Mensagem = mensagemFalha };
            }

            // A positive totalizer index uses the specific receipt: open, register item, subtotal,
            // total, payments, close. Any failure stops the chain, and the fallback supply entry
            // below is made.
            if (indiceTotalizadorNaoFiscal > 0)
            {
                if (!comprovanteJaAberto)
                {
                    retorno = AbrirRecebimentoNaoFiscal("", "", "");
                }

                // When the opening itself fails, this block is skipped, so no cancellation is sent
                // for it.
                if (comprovanteJaAberto || retorno.SucessoComando)
                {
                    retorno = RegistrarItemRecebimentoNaoFiscal(indiceTotalizadorNaoFiscal, valor);
                    if (retorno.SucessoComando)
                    {
                        retorno = SubtotalizarRecebimentoNaoFiscal();
                        if (retorno.SucessoComando)
                        {
                            retorno = TotalizarRecebimentoNaoFiscal();
                            if (retorno.SucessoComando)
                            {
                                bool falhaPagamento = false;
                                // Payments are registered in list order and stop at the first
                                // failure. An empty list skips straight to closing.
                                foreach (Data.Pagamento pagamento in pagamentos)
                                {
                                    retorno = RegistrarFormaPagamento(pagamento, true);
                                    if (!retorno.SucessoComando)
                                    {
                                        falhaPagamento = true;
                                        break;
                                    }
                                }

                                if (!falhaPagamento)
                                {
                                    retorno = FecharRecebimentoNaoFiscal("");
                                    if (retorno.SucessoComando)
                                    {
                                        emitiuComprovanteRecebimentoNaoFiscalEspecifico = true;
                                    }
                                }
                            }
                        }
                    }

                    // A partly built receipt is cancelled. The cancellation result is not kept,
                    // and retorno is replaced by the supply result below.
                    if (!retorno.SucessoComando)
                    {
                        CancelarRecebimentoNaoFiscal("", "", "");
                    }
                }
            }
            else
            {
                // With no usable totalizer, any open non-fiscal receipt is cancelled first, so the
                // supply entry below can be printed.
                VerificacaoDocumentoAberto verificacaoDocumentoAberto = new VerificacaoDocumentoAberto();
                retorno = ControleECF.Realizar(verificacaoDocumentoAberto);
                if (retorno.SucessoComando)
                {
                    if ((verificacaoDocumentoAberto.Resultado as TipoDocumentoECF?).GetValueOrDefault() == TipoDocumentoECF.RecebimentoNaoFiscal)
                    {
                        CancelarRecebimentoNaoFiscal("", "", "");
                    }
                }
            }

            // The fallback always records the value as cash ("Dinheiro"), whatever the payment
            // list holds. The returned RetornoECF is then the supply result.
            if (!emitiuComprovanteRecebimentoNaoFiscalEspecifico)
            {
                EmitirSuprimento(valor, "Dinheiro", out retorno);
            }

            return retorno;
        }

        /// <summary>
        /// Looks up or programs each non-fiscal totalizer by name and stores the index the ECF
        /// returns. Each target is first set to -1, so a failed command leaves -1, meaning
        /// unavailable. Failures are not reported, and one failure does not stop the others.
        /// </summary>
        private static void verificarTotalizadoresNaoFiscais()
        {
            Quitacao.IndiceTotalizadorNaoFiscalECFQuitacao = -1;
            ProgramacaoTotalizadorNaoFiscal programacao = new ProgramacaoTotalizadorNaoFiscal();
            // The name text is what the ECF stores and matches, so changing it makes the device
            // use a different totalizer.
            programacao.Nome = "Recebimento Cli";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Quitacao.IndiceTotalizadorNaoFiscalECFQuitacao = Util.ToInt32(programacao.Resultado.ToString());
            }

            PDV.IndiceTotalizadorNaoFiscalECFReceita = -1;
            programacao = new ProgramacaoTotalizadorNaoFiscal();
            programacao.Nome = "Receitas Div.";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                PDV.IndiceTotalizadorNaoFiscalECFReceita = Util.ToInt32(programacao.Resultado.ToString());
            }

            Caixa.IndiceTotalizadorNaoFiscalHaverCliente = -1;
            programacao = new ProgramacaoTotalizadorNaoFiscal();
            programacao.Nome = "Haver Cliente";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Caixa.IndiceTotalizadorNaoFiscalHaverCliente = Util.ToInt32(programacao.Resultado.ToString());
            }

            Caixa.IndiceTotalizadorNaoFiscalRPS = -1;
            programacao = new ProgramacaoTotalizadorNaoFiscal();
            programacao.Nome = "SERVICO - RPS";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Caixa.IndiceTotalizadorNaoFiscalRPS = Util.ToInt32(programacao.Resultado.ToString());
            }

            PDV.IndiceTotalizadorNaoFiscalECFTrocaFormasPgto = -1;
            programacao = new ProgramacaoTotalizadorNaoFiscal();
            programacao.Nome = "Troca Pgto";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                PDV.IndiceTotalizadorNaoFiscalECFTrocaFormasPgto = Util.ToInt32(programacao.Resultado.ToString());
            }

            PDV.IndiceTotalizadorNaoFiscalECFRecargaCelular = -1;
            programacao = new ProgramacaoTotalizadorNaoFiscal();
            programacao.Nome = "Recarga Celular";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                PDV.IndiceTotalizadorNaoFiscalECFRecargaCelular = Util.ToInt32(programacao.Resultado.ToString());
            }

            // The bill-payment totalizer is handled only when the banking correspondent feature is
            // active. Otherwise its index is not reset and keeps any earlier value.
            if (Sistema.CorrespondenteBancarioAtivo)
            {
                PDV.IndiceTotalizadorNaoFiscalECFPagamentoConta = -1;
                programacao = new ProgramacaoTotalizadorNaoFiscal();
                programacao.Nome = "Receb. Conta";
                ret = ControleECF.Realizar(programacao);
                if (ret.SucessoComando)
                {
                    PDV.IndiceTotalizadorNaoFiscalECFPagamentoConta = Util.ToInt32(programacao.Resultado.ToString());
                }
            }
        }

        /// <summary>
        /// Same pattern as verificarTotalizadoresNaoFiscais, for report types: each Fiscal index is
        /// set to -1, then replaced by the index returned for its name when the command succeeds.
        /// Failures are silent and independent.
        /// </summary>
        private static void verificarTiposRelatoriosGerenciais()
        {
            Fiscal.IndiceTipoRelatorioGerencialIdentificacaoPAFECF = -1;
            ProgramacaoTipoRelatorioGerencial programacao = new ProgramacaoTipoRelatorioGerencial();
            // The name strings are the keys stored on the ECF, so changing a spelling makes the
            // device program or return a different report type.
            programacao.Nome = "IDENT. PAF-ECF";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialIdentificacaoPAFECF = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialMeiosPagamento = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "MEIOS PAGAMENTO";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialMeiosPagamento = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialControleEncerrantes = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "ENCERRANTES";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialControleEncerrantes = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialAbastecimentosPendentes = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "ABAST.PENDENTES";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialAbastecimentosPendentes = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialCaixa = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "RELAT. CAIXA";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialCaixa = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialParametrosConfiguracao = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "PARAMETROS CONF";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialParametrosConfiguracao = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialTEF = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "TEF";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialTEF = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialFidelidade = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "FIDELIDADE";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialFidelidade = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialRPS = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            // The same text is also used as a non-fiscal totalizer name above. The two commands
            // are different actions, so each returns its own index.
            programacao.Nome = "SERVICO - RPS";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialRPS = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialVendaPrazo = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "VENDA A PRAZO";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialVendaPrazo = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialDetalheTroco = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "DETALHE TROCO";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialDetalheTroco = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialRecebimentoCliente = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "RECEBIMENTO";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialRecebimentoCliente = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialEstoque = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "ESTOQUE";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialEstoque = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialAfericao = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "AFERICAO";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialAfericao = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "DESCONT.ENCERR.";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialComunicacaoBicos = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "COMUNIC. BICO";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialComunicacaoBicos = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialConferenciaConta = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "CONF. CONTA";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialConferenciaConta = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialContasAbertas = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "CONTAS ABERTAS";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialContasAbertas = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialTransferenciaItensEntreContas = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "TRANSF. CONTAS";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialTransferenciaItensEntreContas = Util.ToInt32(programacao.Resultado.ToString());
            }

            Fiscal.IndiceTipoRelatorioGerencialRecargaCelular = -1;
            programacao = new ProgramacaoTipoRelatorioGerencial();
            programacao.Nome = "RECARGA CELULAR";
            ret = ControleECF.Realizar(programacao);
            if (ret.SucessoComando)
            {
                Fiscal.IndiceTipoRelatorioGerencialRecargaCelular = Util.ToInt32(programacao.Resultado.ToString());
            }
        }

        private static void verificarFormasPagamento()
        {
            // Nothing is sent unless the driver reports that payment forms must be registered.
            if (!ControleECF.NecessitaCadastroFormasPagamento)
            {
                return;
            }

            if (Util.IsNullOrEmpty((IList)CacheDados.FormasPagamentoPadrao))
            {
                return;
            }

            // Names are deduplicated in first-seen order. List.Contains is case-sensitive, so
            // "Dinheiro" and "DINHEIRO" would both be sent.
            List<string> nomesFormasPagamento = new List<string>();
            foreach (Data.FormaPagamentoPadrao formaPagamentoPadrao in CacheDados.FormasPagamentoPadrao)
            {
                if (!nomesFormasPagamento.Contains(formaPagamentoPadrao.FormaPagamento.DescricaoECF))
                {
                    nomesFormasPagamento.Add(formaPagamentoPadrao.FormaPagamento.DescricaoECF);
                }
            }

            // Every name goes in one command. A failure is logged and shown, but the method has no
            // return value to tell the caller.
            ret = ControleECF.Realizar(new CadastroFormasPagamento() { NomesFormasPagamento = nomesFormasPagamento });
            if (!ret.SucessoComando)
            {
                string mensagem = "ATENÇÃO! Não foi possível incluir no ECF todas as formas de pagamento necessárias.\r\nAlgumas formas de pagamento podem ser registradas incorretamente!\r\n\r\nEntre em contato com o suporte técnico.";
                Util.GerarLog(TiposLog.Geral, "ERRO: " + mensagem);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Sincroniza os cadastros do sistema com o ECF.
        /// </summary>
        public static void VerificarSincronismoDados()
        {
            // Requires ControleECF.DadosECF to be loaded; the fields below are read and written on
            // it.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Sincronizando dados com o ECF");

            // The application message is sent again only when the certificate date or the build
            // date is later than the last synchronization timestamp.
            if (Sistema.Registro.DataGeracaoCertificado > ControleECF.DadosECF.DataHoraSincronismoDados || AssemblyExtraInfo.BuildDate > ControleECF.DadosECF.DataHoraSincronismoDados)
            {
                definirMensagemAplicativo();

                // The later of the two dates becomes the new timestamp. Example: a certificate
                // generated after the build stores the certificate date, so the next call skips
                // this block until a newer build or certificate appears.
                if (Sistema.Registro.DataGeracaoCertificado > AssemblyExtraInfo.BuildDate)
                {
                    ControleECF.DadosECF.DataHoraSincronismoDados = Sistema.Registro.DataGeracaoCertificado;
                }
                else
                {
                    ControleECF.DadosECF.DataHoraSincronismoDados = AssemblyExtraInfo.BuildDate;
                }

                DAO.Salvar(ControleECF.DadosECF);
            }

            // These three run on every call. They rebuild the totalizer indices, the report type
            // indices and the payment forms.
            verificarTotalizadoresNaoFiscais();
            verificarTiposRelatoriosGerenciais();
            verificarFormasPagamento();

            ControleECF.DadosECF.VerificouCadastrosECF = true;
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Imprime um relatório gerencial.
        /// </summary>
        /// <param name="texto">Texto do relatório.</param>
        /// <returns>True, caso a impressão seja concluída; false, caso contrário.</returns>
        public static bool ImprimirRelatorioGerencial(string texto)
        {
            // -1 is passed as the report type index when the caller has none.
            return ImprimirRelatorioGerencial(-1, texto);
        }

        /// <summary>
        /// Imprime um relatório gerencial.
        /// </summary>
        /// <param name="indiceTipoRelatorioGerencial">Índice do tipo de relatório gerencial.</param>
        /// <param name="texto">Texto do relatório.</param>
        /// <returns>True, caso a impressão seja concluída; false, caso contrário.</returns>
        public static bool ImprimirRelatorioGerencial(int indiceTipoRelatorioGerencial, string texto)
        {
            // A null title is passed; the title matters only on the non-fiscal printer.
            return ImprimirRelatorioGerencial(indiceTipoRelatorioGerencial, null, texto);
        }

        /// <summary>
        /// Imprime um comprovante de crédito e débito.
        /// </summary>
        /// <returns>True, caso a impressão seja concluída; false, caso contrário.</returns>
        public static bool ImprimirComprovanteCreditoDebito(string texto, int coo, string descricaoFormaPgto, double valorPgto)
        {
            // This method has no Console branch, so the commands always go to ControleECF.
            texto = Util.RemoverCaracteresNaoImprimiveis(texto);

            // Open, print and close run in sequence and stop at the first failure. ret then holds
            // the failing step's result, which is what gets reported.
            ret = ControleECF.Realizar(new AberturaComprovanteCreditoDebito() { Coo = coo, DescricaoFormaPagamento = descricaoFormaPgto, Valor = valorPgto }, true);
            if (ret.SucessoComando)
            {
                ret = ControleECF.Realizar(new ImpressaoComprovanteCreditoDebito() { Texto = texto }, true);
                if (ret.SucessoComando)
                {
                    ret = ControleECF.Realizar(new FechamentoComprovanteCreditoDebito(), true);
                }
            }

            TratarRetornoECF(ret, "Não foi possível completar a impressão", false);
            return ret.SucessoComando;
        }

        /// <summary>
        /// Imprime um relatório gerencial.
        /// </summary>
        /// <param name="indiceTipoRelatorioGerencial">Índice do tipo de relatório gerencial.</param>
        /// <param name="titulo">Título do relatório na impressora não fiscal.</param>
        /// <param name="texto">Texto do relatório.</param>
        /// <returns>True, caso a impressão seja concluída; false, caso contrário.</returns>
        public static bool ImprimirRelatorioGerencial(int indiceTipoRelatorioGerencial, string titulo, string texto)
        {
            // Non-printable characters are removed before either printer receives the text.
            texto = Util.RemoverCaracteresNaoImprimiveis(texto);

            if (Console)
            {
                string mensagemFalha;
                if (ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(titulo, texto, out mensagemFalha))
                {
                    return true;
                }
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível completar a impressão.\r\n\r\nDetalhes: " + mensagemFalha, TiposMensagem.Erro);
                return false;
            }

            // The same three-step sequence as the credit and debit receipt: open, print, close.
            // Only the final ret is reported.
            ret = ControleECF.Realizar(new AberturaRelatorioGerencial(indiceTipoRelatorioGerencial, string.Empty), true);
            if (ret.SucessoComando)
            {
                ret = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(texto), true);
                if (ret.SucessoComando)
                {
                    ret = ControleECF.Realizar(new FechamentoRelatorioGerencial(), true);
                }
            }

            TratarRetornoECF(ret, "Não foi possível completar a impressão", false);
            return ret.SucessoComando;
        }

        /// <summary>
        /// Imprime um relatório gerencial, permitindo ao usuário repetir a impressão em caso de erro.
        /// </summary>
        /// <param name="indiceTipoRelatorioGerencial">Índice do tipo de relatório gerencial.</param>
        /// <param name="titulo">Título do relatório na impressora não fiscal.</param>
        /// <param name="texto">Texto do relatório.</param>
        /// <returns>True, caso a impressão seja concluída; false, caso contrário.</returns>
        public static bool ImprimirRelatorioGerencialComTratamentoReinicioEmCasoErro(int indiceTipoRelatorioGerencial, string titulo, string texto)
        {
            texto = Util.RemoverCaracteresNaoImprimiveis(texto);

            // With the document print queue enabled, the queue handles printing and retries
            // entirely, so the loop below is skipped.
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                string mensagemFalhaFila;
                return ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(titulo, texto, out mensagemFalhaFila, true);
            }

            bool sucesso = true;
            bool tentarNovamente = false;
            do
            {
                // The first pass prints at once. Later passes, which happen only after the user
                // asked to try again, first deal with any document left open.
                bool primeiraTentativa = !tentarNovamente;
                sucesso = true;
                tentarNovamente = false;

                if (Console)
                {
                    string mensagemFalha;
                    sucesso = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(titulo, texto, out mensagemFalha);
                }
                else
                {
                    // The flag is stored on the shared ret object, which at this point is the
                    // result left by the previous ECF call, so that object is modified.
                    ret.SucessoComando = true;
                    if (!primeiraTentativa)
                    {
                        bool cupomFiscalAberto;
                        // false keeps an open fiscal receipt. Only reports, credit and debit
                        // receipts and non-fiscal receipts are closed or cancelled.
                        ret.SucessoComando = TratarDocumentoAberto(false, out cupomFiscalAberto);
                    }

                    if (ret.SucessoComando)
                    {
                        // false is passed to Realizar here, while ImprimirRelatorioGerencial
                        // passes true.
                        ret = ControleECF.Realizar(new AberturaRelatorioGerencial(indiceTipoRelatorioGerencial, string.Empty), false);
                        if (ret.SucessoComando)
                        {
                            ret = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(texto), false);
                            if (ret.SucessoComando)
                            {
                                ret = ControleECF.Realizar(new FechamentoRelatorioGerencial(), false);
                            }
                        }
                    }

                    sucesso = ret.SucessoComando;
                }

                if (!sucesso)
                {
                    // Answering yes repeats the whole print; answering no ends with false.
                    tentarNovamente = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Houve um erro na impressão do comprovante.\r\nPor favor, verifique se a impressora está ligada e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?", TiposMensagem.Erro, true);
                }
            }
            while (tentarNovamente);

            return sucesso;
        }

        internal static List<Data.TotalizadorParcialReducaoZ> ObterTotalizadoresParciaisTributados()
        {
            LeituraTotalizadoresParciaisTributados leituraTotalizadores = new LeituraTotalizadoresParciaisTributados();
            // null is returned on failure, and also when Resultado is not a
            // List<TotalizadorParcialReducaoZ>, because of the "as" cast.
            ret = ControleECF.Realizar(leituraTotalizadores, true);
            if (!ret.SucessoComando)
            {
                return null;
            }

            return leituraTotalizadores.Resultado as List<Data.TotalizadorParcialReducaoZ>;
        }

        /// <summary>
        /// Unlike EmitirSangria, this does not record the last Z reduction first.
        /// </summary>
        internal static bool ImprimirSangria(double valor)
        {
            // Console mode prints the withdrawal on the non-fiscal printer, and the failure detail
            // is added only when present.
            if (Console)
            {
                string mensagemFalha;
                if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Sangria", valor, null, out mensagemFalha))
                {
                    return true;
                }
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir a Sangria" + (Util.IsNullOrTrimEmpty(mensagemFalha) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemFalha), TiposMensagem.Erro);
                return false;
            }

            // A failure is reported through the event, and the boolean from TratarRetornoECF is
            // returned.
            ret = ControleECF.Realizar(new EmissaoSangria(valor), true);
            return TratarRetornoECF(ret, "Não foi possível imprimir a Sangria", false);
        }

        /// <summary>
        /// The ECF command always records the supply as cash ("Dinheiro"), and the last Z reduction
        /// is not recorded first.
        /// </summary>
        internal static bool ImprimirSuprimento(double valor)
        {
            if (Console)
            {
                string mensagemFalha;
                if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Suprimento", valor, null, out mensagemFalha))
                {
                    return true;
                }
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir o Suprimento" + (Util.IsNullOrTrimEmpty(mensagemFalha) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemFalha), TiposMensagem.Erro);
                return false;
            }

            ret = ControleECF.Realizar(new EmissaoSuprimento(valor, "Dinheiro"), true);
            return TratarRetornoECF(ret, "Não foi possível imprimir o Suprimento.", false);
        }

        internal static DateTime ObterDataHora()
        {
            LeituraRelogio leituraRelogio = new LeituraRelogio();
            ret = ControleECF.Realizar(leituraRelogio);

            DateTime dataHora = DateTime.MinValue;
            // A clock value is returned even if the command flagged a failure. The error is
            // reported only when no date came back.
            if (leituraRelogio.Resultado != null)
            {
                dataHora = (leituraRelogio.Resultado as DateTime?).GetValueOrDefault();
            }

            // When no date came back, DateTime.MinValue is returned, whether or not
            // TratarRetornoECF reports success.
            if (dataHora <= DateTime.MinValue && !TratarRetornoECF(ret, "Não foi possível ler o relógio do ECF", false))
            {
                return DateTime.MinValue;
            }

            return dataHora;
        }

        /// <summary>
        /// Obtém a data/hora do ECF.
        /// </summary>
        /// <returns>Data/hora do ECF.</returns>
        public static DateTime ObterDataHoraECF()
        {
            return ControleECF.ObterDataHoraECF();
        }

        /// <summary>
        /// Emite um suprimento.
        /// </summary>
        /// <param name="valor">Valor do suprimento.</param>
        /// <param name="formaPgto">Forma de pagamento.</param>
        /// <returns>True, caso o suprimento seja emitido; false, caso contrário.</returns>
        public static bool EmitirSuprimento(double valor, string formaPgto)
        {
            // Console mode prints on the non-fiscal printer and returns early, so no Z-reduction
            // recording happens.
            if (Console)
            {
                string mensagemFalha;
                if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Suprimento", valor, null, out mensagemFalha))
                {
                    return true;
                }
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir o Suprimento" + (Util.IsNullOrTrimEmpty(mensagemFalha) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemFalha), TiposMensagem.Erro);
                return false;
            }

            // The result is ignored, so a failed recording does not stop the supply entry, unlike
            // EmitirSangria.
            GravarDadosUltimaReducaoZ();

            ret = ControleECF.Realizar(new EmissaoSuprimento(valor, formaPgto));
            if (TratarRetornoECF(ret, "O suprimento não pode ser efetuado devido a um problema com a impressora fiscal.", false))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Emite um suprimento, devolvendo o retorno da ECF.
        /// </summary>
        /// <param name="valor">Valor do suprimento.</param>
        /// <param name="formaPgto">Forma de pagamento.</param>
        /// <param name="ret">Retorno da ECF.</param>
        /// <returns>True, caso o suprimento seja emitido; false, caso contrário.</returns>
        public static bool EmitirSuprimento(double valor, string formaPgto, out RetornoECF ret)
        {
            // The out parameter ret hides the shared static field within this method, so the
            // result goes only to the caller.
            if (Console)
            {
                string mensagemFalha;
                if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Suprimento", valor, null, out mensagemFalha))
                {
                    ret = new RetornoECF() { SucessoComando = true };
                    return true;
                }
                // The Console failure result carries the printer's message but no explicit
                // TipoMensagem.
                ret = new RetornoECF() { SucessoComando = false, Mensagem = mensagemFalha };
                return false;
            }

            ret = ControleECF.Realizar(new EmissaoSuprimento(valor, formaPgto), true);
            // No TratarRetornoECF call here; the caller reports the error, as
            // ImprimirRecebimentoNaoFiscal leaves it to its own caller.
            return ret.SucessoComando;
        }

        /// <summary>
        /// Abre um comprovante de recebimento não fiscal.
        /// </summary>
        public static RetornoECF AbrirRecebimentoNaoFiscal(string cpfCnpj, string nomeCliente, string enderecoCliente)
        {
            // These wrappers each run one step of the non-fiscal receipt and return the RetornoECF
            // without reporting errors. The caller must keep the order used by
            // ImprimirRecebimentoNaoFiscal and cancel on failure.
            ret = ControleECF.Realizar(new AberturaRecebimentoNaoFiscal(cpfCnpj, nomeCliente, enderecoCliente), true);
            return ret;
        }

        /// <summary>
        /// Registra um item no comprovante de recebimento não fiscal.
        /// </summary>
        public static RetornoECF RegistrarItemRecebimentoNaoFiscal(int indiceTotalizador, double valor)
        {
            ret = ControleECF.Realizar(new RegistroItemRecebimentoNaoFiscal(indiceTotalizador, valor), true);
            return ret;
        }

        /// <summary>
        /// Inicia o fechamento do comprovante de recebimento não fiscal.
        /// </summary>
        public static RetornoECF IniciarFechamentoRecebimentoNaoFiscal()
        {
            ret = ControleECF.Realizar(new InicioFechamentoRecebimentoNaoFiscal(), true);
            return ret;
        }

        /// <summary>
        /// Subtotaliza o comprovante de recebimento não fiscal.
        /// </summary>
        public static RetornoECF SubtotalizarRecebimentoNaoFiscal()
        {
            ret = ControleECF.Realizar(new SubtotalizacaoRecebimentoNaoFiscal(), true);
            return ret;
        }

        /// <summary>
        /// Totaliza o comprovante de recebimento não fiscal.
        /// </summary>
        public static RetornoECF TotalizarRecebimentoNaoFiscal()
        {
            ret = ControleECF.Realizar(new TotalizacaoRecebimentoNaoFiscal(), true);
            return ret;
        }

        /// <summary>
        /// Registra uma forma de pagamento no documento aberto.
        /// </summary>
        public static RetornoECF RegistrarFormaPagamento(Data.Pagamento pgto, bool naoFiscal)
        {
            InformacaoPagamento informacaoPagamento = new InformacaoPagamento();
            // pgto.FormaPagamento must be set. Its DescricaoECF must match a payment form name
            // known to the ECF, as registered by verificarFormasPagamento.
            informacaoPagamento.IdentificacaoFormaPagamento = pgto.FormaPagamento.DescricaoECF;
            informacaoPagamento.Valor = pgto.Valor;
            informacaoPagamento.NaoFiscal = naoFiscal;
            // For cheques, an extra text is printed with the payment.
            if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque)
            {
                informacaoPagamento.InformacaoAdicional = "NAO VALE COMO RECIBO";
            }

            ret = ControleECF.Realizar(informacaoPagamento, true);
            return ret;
        }

        /// <summary>
        /// Fecha o comprovante de recebimento não fiscal.
        /// </summary>
        public static RetornoECF FecharRecebimentoNaoFiscal(string mensagemComplementar)
        {
            ret = ControleECF.Realizar(new TerminoFechamentoRecebimentoNaoFiscal(mensagemComplementar), true);
            return ret;
        }

        /// <summary>
        /// Cancela o comprovante de recebimento não fiscal.
        /// </summary>
        public static RetornoECF CancelarRecebimentoNaoFiscal(string cpfCnpj, string nomeCliente, string enderecoCliente)
        {
            // The customer fields are passed to the cancellation; ImprimirRecebimentoNaoFiscal
            // sends empty strings.
            ret = ControleECF.Realizar(new CancelamentoRecebimentoNaoFiscal() { CpfCliente = cpfCnpj, NomeCliente = nomeCliente, EnderecoCliente = enderecoCliente }, true);
            return ret;
        }

        /// <summary>
        /// Emite uma sangria.
        /// </summary>
        /// <param name="valor">Valor da sangria.</param>
        /// <returns>True, caso a sangria seja emitida; false, caso contrário.</returns>
        public static bool EmitirSangria(double valor)
        {
            // The default also records the last Z reduction before the withdrawal.
            return EmitirSangria(valor, true);
        }

        /// <summary>
        /// Emite uma sangria.
        /// </summary>
        /// <param name="valor">Valor da sangria.</param>
        /// <param name="verificarGravacaoDadosUltimaRZ">Indica se os dados da última Redução Z devem ser gravados antes.</param>
        /// <returns>True, caso a sangria seja emitida; false, caso contrário.</returns>
        public static bool EmitirSangria(double valor, bool verificarGravacaoDadosUltimaRZ)
        {
            if (Console)
            {
                string mensagemFalha;
                if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Sangria", valor, null, out mensagemFalha))
                {
                    return true;
                }
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir a Sangria" + (Util.IsNullOrTrimEmpty(mensagemFalha) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemFalha), TiposMensagem.Erro);
                return false;
            }

            // GravarDadosUltimaReducaoZ also returns false without a message when there is no open
            // cash register, in query mode, or before ECF initialization. In those states the
            // withdrawal is refused with no message from this method.
            if (verificarGravacaoDadosUltimaRZ && !GravarDadosUltimaReducaoZ())
            {
                return false;
            }

            ret = ControleECF.Realizar(new EmissaoSangria(valor));
            if (TratarRetornoECF(ret, "A sangria não pode ser efetuada devido a um problema com a impressora fiscal.", false))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works out which file an ECF export produced, then signs it and tells the user. A failed
        /// command returns an empty string without further messages.
        /// </summary>
        private static string tratarArquivoMfdMfGerado(DateTime dataHoraInicioGeracao, string mensagemFalha, RetornoECF ret, string nomeArquivo)
        {
            string arquivoGerado = string.Empty;

            if (TratarRetornoECF(ret, mensagemFalha, false))
            {
                // Priority: the path the driver reported, if that file exists; then a search of
                // the fiscal folder when nomeArquivo is missing; otherwise nomeArquivo.
                if (!Util.IsNullOrTrimEmpty(ret.ArquivoGerado) && File.Exists(ret.ArquivoGerado))
                {
                    arquivoGerado = ret.ArquivoGerado;
                }
                else if (Util.IsNullOrTrimEmpty(nomeArquivo) || !File.Exists(nomeArquivo))
                {
                    // Scans only the top level of the fiscal folder. It takes the first file
                    // written after the export started whose first line starts with "E01";
                    // Directory.GetFiles gives no ordering guarantee.
                    foreach (string arquivo in Directory.GetFiles(Util.PastaArquivosFiscais))
                    {
                        if (File.GetLastWriteTime(arquivo) > dataHoraInicioGeracao)
                        {
                            // Every candidate file is read in full just to check its first line.
                            string[] linhas = File.ReadAllLines(arquivo);
                            if (linhas.Length != 0)
                            {
                                string primeiraLinha = linhas[0];
                                if (!Util.IsNullOrTrimEmpty(primeiraLinha) && primeiraLinha.StartsWith("E01"))
                                {
                                    arquivoGerado = arquivo;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    arquivoGerado = nomeArquivo;
                }

                // An empty result shows mensagemFalha as an error, even though the command itself
                // succeeded.
                if (Util.IsNullOrTrimEmpty(arquivoGerado))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemFalha, TiposMensagem.Erro);
                }
                else
                {
                    try
                    {
                        Fiscal.IncluirAssinaturaDigitalEAD(arquivoGerado, false, true);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em:\r\n" + arquivoGerado);
                    }
                    catch (Exception ex)
                    {
                        // A signing failure is shown, and an empty string is returned, as if no
                        // file had been produced.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
                        arquivoGerado = string.Empty;
                    }
                }
            }

            return arquivoGerado;
        }

        private static string MoverArquivoPastasFiscais(string arquivoGerado)
        {
            // The test is a substring match on the path, not a path comparison.
            if (!arquivoGerado.Contains(Util.PastaArquivosFiscais))
            {
                string arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(arquivoGerado));
                if (File.Exists(arquivoDestino))
                {
                    File.Delete(arquivoDestino);
                }

                File.Copy(arquivoGerado, arquivoDestino);
                try
                {
                    // The source is deleted after copying; a failed delete is ignored and leaves
                    // the file in both places.
                    File.Delete(arquivoGerado);
                }
                catch
                {
                }

                arquivoGerado = arquivoDestino;
            }

            return arquivoGerado;
        }

        /// <summary>
        /// Gera o arquivo do Ato Cotepe 17/04.
        /// </summary>
        public static void GerarArquivoAtoCotepe1704(object dadoInicial, object dadoFinal, string tipoDownload, string usuario, TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
        {
            // Example: serial ABC123 at 14:05:09 gives TDMABC123_yyyyMMdd_140509.TXT, with the
            // current date in place of yyyyMMdd. The seconds make repeated runs produce different
            // names.
            string nomeArquivo = string.Format("TDM{0}_{1:yyyyMMdd}_{1:HHmmss}.TXT", DadosECFAtual.NumeroSerie, DateTime.Now);
            string arquivoGerado = Path.Combine(Util.PastaArquivosFiscais, nomeArquivo);
            string pastaArquivosFormatados = Path.Combine(Util.PastaArquivosFiscais, DadosECFAtual.NomeFabricante, "Arquivos TXT Formatados");
            string arquivoFormatado = Path.Combine(pastaArquivosFormatados, Path.GetFileName(arquivoGerado));

            // A leftover file with the same name is removed first; a failed delete is ignored.
            if (File.Exists(arquivoGerado))
            {
                try
                {
                    File.Delete(arquivoGerado);
                }
                catch
                {
                }
            }

            string textoDadoInicial;
            string textoDadoFinal;
            // Dates are sent as dd/MM/yyyy; any other value, such as a counter range, goes as its
            // ToString text. dadoFinal must have the same type as dadoInicial.
            if (dadoInicial is DateTime)
            {
                textoDadoInicial = ((DateTime)dadoInicial).ToString("dd/MM/yyyy");
                textoDadoFinal = ((DateTime)dadoFinal).ToString("dd/MM/yyyy");
            }
            else
            {
                textoDadoInicial = dadoInicial.ToString();
                textoDadoFinal = dadoFinal.ToString();
            }

            // Captured just before the command, so the folder scan in tratarArquivoMfdMfGerado
            // considers only files written by this export.
            DateTime dataHoraInicioGeracao = DateTime.Now;
            ret = ControleECF.Realizar(new ArquivoAtoCotepe1704()
            {
                ArquivoOrigem = null,
                ArquivoDestino = arquivoGerado,
                DadoInicial = textoDadoInicial,
                DadoFinal = textoDadoFinal,
                TipoDownload = tipoDownload,
                Usuario = usuario,
                TipoArquivo = tipoArquivo,
                ChavePublica = chavePublica,
                ChavePrivada = chavePrivada,
                UnicoArquivo = unicoArquivo
            }, true);

            if (ret.SucessoComando)
            {
                if (!Directory.Exists(pastaArquivosFormatados))
                {
                    Directory.CreateDirectory(pastaArquivosFormatados);
                }

                // The output is moved into a per-manufacturer "Arquivos TXT Formatados" subfolder.
                // If it was not written under the expected name, the later step searches the
                // fiscal folder.
                if (File.Exists(arquivoGerado))
                {
                    File.Move(arquivoGerado, arquivoFormatado);
                }
            }

            tratarArquivoMfdMfGerado(dataHoraInicioGeracao, "Não foi possível gerar o 'Arquivo AC 17/04'", ret, arquivoFormatado);
        }

        /// <summary>
        /// Gera o arquivo binário da Memória Fiscal.
        /// </summary>
        public static bool GerarArquivoMFBinario(string arquivoDestino)
        {
            // Errors are reported through the event, and the command's success flag is returned.
            ret = ControleECF.Realizar(new GeracaoArquivoMFBinario() { ArquivoDestino = arquivoDestino }, true);
            TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MF' (arquivo binário)", false);
            return ret.SucessoComando;
        }

        /// <summary>
        /// Gera o arquivo texto da Memória Fiscal.
        /// </summary>
        public static bool GerarArquivoMFTexto(string nomeArquivoBinarioOrigem, DateTime dataInicial, DateTime dataFinal, string chavePublica, string chavePrivada, bool unicoArquivo)
        {
            // Requires DadosECFAtual to be loaded; the ECF user number is taken from it.
            ret = ControleECF.Realizar(new GeracaoArquivoMFTexto()
            {
                ArquivoBinarioOrigem = nomeArquivoBinarioOrigem,
                DataInicial = dataInicial,
                DataFinal = dataFinal,
                NumeroUsuarioECF = DadosECFAtual.NumeroUsuario,
                ArquivoUnico = unicoArquivo,
                ChavePublica = chavePublica,
                ChavePrivada = chavePrivada
            }, true);
            TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MF' (arquivo texto)", false);
            return ret.SucessoComando;
        }

        /// <summary>
        /// Gera o arquivo binário da Memória de Fita Detalhe.
        /// </summary>
        public static bool GerarArquivoMFDBinario(string arquivoDestino, DateTime dataInicial, DateTime dataFinal)
        {
            // Also reads the user number from DadosECFAtual, which must not be null.
            GeracaoArquivoMFDBinario geracaoArquivo = new GeracaoArquivoMFDBinario();
            geracaoArquivo.ArquivoDestino = arquivoDestino;
            geracaoArquivo.DataInicial = dataInicial;
            geracaoArquivo.DataFinal = dataFinal;
            geracaoArquivo.NumeroUsuarioECF = DadosECFAtual.NumeroUsuario;
            ret = ControleECF.Realizar(geracaoArquivo, true);
            TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MFD' (arquivo binário)", false);
            return ret.SucessoComando;
        }

        /// <summary>
        /// Gera o arquivo texto da Memória de Fita Detalhe.
        /// </summary>
        public static bool GerarArquivoMFDTexto(string nomeArquivoBinarioOrigem, DateTime dataInicial, DateTime dataFinal, string chavePublica, string chavePrivada, bool unicoArquivo)
        {
            ret = ControleECF.Realizar(new GeracaoArquivoMFDTexto()
            {
                ArquivoBinarioOrigem = nomeArquivoBinarioOrigem,
                DataInicial = dataInicial,
                DataFinal = dataFinal,
                NumeroUsuarioECF = DadosECFAtual.NumeroUsuario,
                ArquivoUnico = unicoArquivo,
                ChavePublica = chavePublica,
                ChavePrivada = chavePrivada
            }, true);
            TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MFD' (arquivo texto)", false);
            return ret.SucessoComando;
        }

        /// <summary>
        /// Gera o arquivo Espelho MFD.
        /// </summary>
        /// <returns>Caminho do arquivo gerado ou string vazia em caso de falha.</returns>
        public static string GerarEspelhoMFD(string caminhoArquivo, object dadoInicial, object dadoFinal, string tipoDownload, string usuario, string chavePublica, string chavePrivada)
        {
            // A stale file at the target path is removed first, and delete errors are ignored.
            if (File.Exists(caminhoArquivo))
            {
                try
                {
                    File.Delete(caminhoArquivo);
                }
                catch
                {
                }
            }

            string arquivoGerado = string.Empty;
            ret = ControleECF.Realizar(new EspelhoMFD()
            {
                CaminhoArquivo = caminhoArquivo,
                DadoInicial = dadoInicial,
                DadoFinal = dadoFinal,
                TipoDownload = tipoDownload,
                Usuario = usuario,
                ChavePublica = chavePublica,
                ChavePrivada = chavePrivada
            }, true);

            if (TratarRetornoECF(ret, "Não foi possível gerar o arquivo 'Espelho MFD'", false))
            {
                // The default result is the requested path. If the driver reported a file outside
                // the fiscal folder, that file is copied in and becomes the result instead.
                arquivoGerado = caminhoArquivo;
                if (!Util.IsNullOrTrimEmpty(ret.ArquivoGerado) && File.Exists(ret.ArquivoGerado) && !ret.ArquivoGerado.Contains(Util.PastaArquivosFiscais))
                {
                    string arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(ret.ArquivoGerado));
                    try
                    {
                        if (File.Exists(arquivoDestino))
                        {
                            File.Delete(arquivoDestino);
                        }

                        File.Copy(ret.ArquivoGerado, arquivoDestino);
                        try
                        {
                            File.Delete(ret.ArquivoGerado);
                        }
                        catch
                        {
                        }

                        arquivoGerado = arquivoDestino;
                    }
                    catch (Exception ex)
                    {
                        // A copy failure is shown, but arquivoGerado stays at caminhoArquivo, and
                        // signing still runs on that path below.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo " + arquivoDestino + "\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
                    }
                }

                // This call is not inside a try block, so an exception from signing propagates to
                // the caller.
                Fiscal.IncluirAssinaturaDigitalEAD(arquivoGerado, false, true);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em:\r\n" + arquivoGerado);
            }

            return arquivoGerado;
        }

        /// <summary>
        /// Efetua o download da MFD por data.
        /// </summary>
        public static void EfetuarDownloadMFD(DownloadMFDData dados)
        {
            // The result is neither reported nor returned; the caller cannot see a failure.
            ControleECF.Realizar(dados, true);
        }

        /// <summary>
        /// Efetua o download da MFD por COO.
        /// </summary>
        public static void EfetuarDownloadMFD(DownloadMFDCOO dados)
        {
            ControleECF.Realizar(dados, true);
        }

        /// <summary>
        /// Formata os dados da MFD.
        /// </summary>
        public static void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            // Same as the downloads: the formatting result is discarded.
            ControleECF.Realizar(new FormatoMFD()
            {
                ArquivoOrigem = ArquivoOrigem,
                ArquivoDestino = ArquivoDestino,
                FormatoDados = FormatoDados,
                TipoDownload = TipoDownload,
                DadoInicial = DadoInicial,
                DadoFinal = DadoFinal,
                Usuario = Usuario
            }, true);
        }

        /// <summary>
        /// Emite a Leitura X, impressa ou em arquivo.
        /// </summary>
        /// <param name="imprimir">True para imprimir; false para gerar em arquivo.</param>
        /// <returns>True, caso a Leitura X seja emitida; false, caso contrário.</returns>
        public static bool EmitirLeituraX(bool imprimir)
        {
            if (imprimir)
            {
                // The printed reading reports failures through the event. The returned value is
                // ret's success flag in both branches.
                ret = ControleECF.Realizar(new EmissaoLeituraX(), true);
                TratarRetornoECF(ret, "Não foi possível imprimir a Leitura X", false);
            }
            else
            {
                EmissaoLeituraXSerial leituraXSerial = new EmissaoLeituraXSerial();
                ret = ControleECF.Realizar(leituraXSerial, true);
                if (ret.SucessoComando && !Util.IsNullOrTrimEmpty(leituraXSerial.Resultado as string))
                {
                    string arquivoOrigem = leituraXSerial.Resultado as string;
                    // The file name is fixed, so each serial reading replaces the previous
                    // LeituraX.txt.
                    string arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, "LeituraX.txt");
                    try
                    {
                        if (File.Exists(arquivoDestino))
                        {
                            File.Delete(arquivoDestino);
                        }

                        File.Copy(arquivoOrigem, arquivoDestino);
                        try
                        {
                            File.Delete(arquivoOrigem);
                        }
                        catch
                        {
                        }

                        Fiscal.IncluirAssinaturaDigitalEAD(arquivoDestino);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em: " + arquivoDestino);
                    }
                    catch (Exception ex)
                    {
                        // A copy or signing failure is shown to the user, but the method still
                        // returns true, because ret succeeded.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo " + arquivoDestino + "\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
                    }
                }
                else
                {
                    TratarRetornoECF(ret, "Não foi possível gerar a Leitura X em arquivo.", false);
                }
            }

            return ret.SucessoComando;
        }

        /// <summary>
        /// Emite a Leitura da Memória Fiscal, impressa ou em arquivo.
        /// </summary>
        public static void EmitirLeituraMemoriaFiscal(TiposSaidaLeituraMemoriaFiscal tipoSaida, TiposIntervaloLeituraMemoriaFiscal tipoIntervalo, bool completa, object inicial, object final)
        {
            if (tipoSaida == TiposSaidaLeituraMemoriaFiscal.Arquivo)
            {
                ret = null;
                AcaoECF leituraMemoriaFiscal = null;
                string arquivoDestino = null;

                if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.ReducaoZ)
                {
                    // In file mode the range values are parsed from their text. Example: 5 and 12
                    // with completa true give LMFC_[RZ Inicial 0005]_[RZ Final 0012].txt; completa
                    // false uses LMFS.
                    long reducaoInicial = Util.ToInt64(inicial.ToString());
                    long reducaoFinal = Util.ToInt64(final.ToString());
                    arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, "LMF" + (completa ? "C" : "S") + "_[RZ Inicial " + reducaoInicial.ToString("0000") + "]_[RZ Final " + reducaoFinal.ToString("0000") + "].txt");
                    leituraMemoriaFiscal = new EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(reducaoInicial, reducaoFinal, completa, true);
                    ret = ControleECF.Realizar(leituraMemoriaFiscal, true);
                }
                else if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.Data)
                {
                    // Dates go into the name as yyyyMMdd, and inicial and final must be boxed
                    // DateTime values.
                    arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, "LMF" + (completa ? "C" : "S") + "_[Data Inicial " + ((DateTime)inicial).ToString("yyyyMMdd") + "]_[Data Final " + ((DateTime)final).ToString("yyyyMMdd") + "].txt");
                    leituraMemoriaFiscal = new EmissaoLeituraMemoriaFiscalSerialPorData((DateTime)inicial, (DateTime)final, completa, true);
                    ret = ControleECF.Realizar(leituraMemoriaFiscal, true);
                }

                // The driver returns the path of a temporary file in Resultado. It is copied to
                // arquivoDestino, its delete errors are ignored, and the copy is signed.
                if (ret != null && ret.SucessoComando && !Util.IsNullOrTrimEmpty(leituraMemoriaFiscal.Resultado as string))
                {
                    string arquivoOrigem = leituraMemoriaFiscal.Resultado as string;
                    try
                    {
                        if (File.Exists(arquivoDestino))
                        {
                            File.Delete(arquivoDestino);
                        }

                        File.Copy(arquivoOrigem, arquivoDestino);
                        try
                        {
                            File.Delete(arquivoOrigem);
                        }
                        catch
                        {
                        }

                        Fiscal.IncluirAssinaturaDigitalEAD(arquivoDestino);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em:\r\n" + arquivoDestino);
                    }
                    catch (Exception ex)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo\r\n" + arquivoDestino + "\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
                    }
                }
                else
                {
                    TratarRetornoECF(ret, "Não foi possível gerar a Leitura da Memória Fiscal em arquivo.", false);
                }
            }
            else if (tipoSaida == TiposSaidaLeituraMemoriaFiscal.Impressa)
            {
                ret = null;
                if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.ReducaoZ)
                {
                    // In print mode the range values are unboxed as int, so they must be boxed int
                    // values, unlike the file mode that accepts anything whose text parses.
                    long reducaoInicial = (int)inicial;
                    long reducaoFinal = (int)final;
                    ret = ControleECF.Realizar(new EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ(reducaoInicial, reducaoFinal, completa, true), true);
                }
                else if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.Data)
                {
                    ret = ControleECF.Realizar(new EmissaoLeituraMemoriaFiscalImpressaPorData((DateTime)inicial, (DateTime)final, completa, true), true);
                }

                if (ret != null)
                {
                    TratarRetornoECF(ret, "Não foi possível emitir a Leitura de Memória Fiscal", false);
                }
            }
        }

        /// <summary>
        /// Callback given to ControleECF during InicializarECF. It records the start-of-day stock
        /// when an action that opens a document is performed, but only with the ER0204PAFECF flag,
        /// the national version, and an ECF record already saved (Id &gt; 0).
        /// </summary>
        private static void tratarGravacaoEstoqueInicialDia_PAFECF(AcaoECF acaoECF)
        {
            if (Fiscal.ER0204PAFECF && Sistema.VersaoClientePadraoNacional && ControleECF.DadosECF != null && ControleECF.DadosECF.Id > 0)
            {
                bool aberturaDoc;
                TiposDocumentoECF tipoDocumento;
                bool registrarDocumentoEmitido;
                verificarNecessidadeRegistrarDocumentoEmitidoECF(acaoECF, out aberturaDoc, out tipoDocumento, out registrarDocumentoEmitido);
                // aberturaDoc is true for opening actions that create a registered document, and
                // also for AberturaCupom, EmissaoLeituraX and EmissaoReducaoZ, which are not
                // registered as documents.
                if (aberturaDoc)
                {
                    EstoqueInicioDia.RegistrarEstoquesInicioDia(DateTime.Now, ControleECF.DadosECF);
                }
            }
        }

        /// <summary>
        /// Callback given to ControleECF. It saves a DocumentoECF for each report, credit and debit
        /// receipt or non-fiscal receipt, filled with the ECF counters at opening and the time at
        /// closing. An opening and its closing share one record through
        /// Sistema.UltimoRegistroDocumentoECFAberto.
        /// </summary>
        private static bool registrarDocumentoEmitidoECF(AcaoECF acaoECF)
        {
            bool aberturaDoc;
            TiposDocumentoECF tipoDocumento;
            bool registrarDocumentoEmitido;
            verificarNecessidadeRegistrarDocumentoEmitidoECF(acaoECF, out aberturaDoc, out tipoDocumento, out registrarDocumentoEmitido);
            if (!registrarDocumentoEmitido)
            {
                // Actions that are not documents count as handled, so true is returned.
                return true;
            }

            Data.DocumentoECF documento = null;
            // A closing action reuses the record opened for the same document type. Any other case
            // starts a new record, including a closing with no matching open record.
            if (!aberturaDoc && Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.Tipo == tipoDocumento)
            {
                documento = Sistema.UltimoRegistroDocumentoECFAberto;
            }
            else
            {
                documento = new Data.DocumentoECF();
                documento.Tipo = tipoDocumento;
                documento.ECF = ControleECF.DadosECF;
                documento.DataMovimentoECF = ObterDataMovimento();
            }

            // Counters are read only when still unset, so the values captured at opening are kept
            // when the same record is closed. The reads below also overwrite the shared acaoECF
            // and ret fields.
            if (documento.ContadorOrdemOperacao <= 0)
            {
                int coo = 0;
                if (!ObterContadorOrdemOperacao(ref coo, true))
                {
                    return false;
                }
                documento.ContadorOrdemOperacao = coo;
            }

            // Example: AberturaRelatorioGerencial creates a record and reads the counters.
            // FechamentoRelatorioGerencial reuses it, and since ContadorRelatorioGerencial is
            // already above zero, none of the report counters is read again.
            if (tipoDocumento == TiposDocumentoECF.RelatorioGerencial && documento.ContadorRelatorioGerencial <= 0)
            {
                int crg = 0;
                int cer = 0;
                if (!ObterContadorRelatorioGerencial(ref crg, true))
                {
                    return false;
                }

                // The report type's own counter is read only on opening, because only then is the
                // action an AberturaRelatorioGerencial with a type index. Otherwise cer stays 0
                // and is stored as 0.
                if (aberturaDoc && !ObterContadorEspecificoRelatorioGerencial(ref cer, (acaoECF as AberturaRelatorioGerencial).IndiceTipoRelatorioGerencial, true))
                {
                    return false;
                }

                documento.ContadorRelatorioGerencial = crg;
                documento.ContadorEspecificoRelatorioGerencial = cer;
            }

            if (tipoDocumento == TiposDocumentoECF.ComprovanteCreditoDebito && documento.ContadorComprovanteCreditoDebito <= 0)
            {
                int ccd = 0;
                if (!ObterContadorComprovanteCreditoDebito(ref ccd, true))
                {
                    return false;
                }
                documento.ContadorComprovanteCreditoDebito = ccd;
            }

            if (documento.ContadorOperacaoNaoFiscal <= 0)
            {
                int conf = 0;
                if (!ObterContadorOperacaoNaoFiscal(ref conf, true))
                {
                    return false;
                }
                documento.ContadorOperacaoNaoFiscal = conf;
            }

            // false asks for the closing time of the last document. An opening action also stores
            // a value here, and its closing replaces it later.
            DateTime dataHoraEncerramento = ObterDataHoraUltimoDocumentoMFD(true, false);
            if (dataHoraEncerramento == DateTime.MinValue)
            {
                return false;
            }
            documento.DataHoraEncerramentoDocumento = dataHoraEncerramento;

            // The record is saved on opening and again on closing.
            DAO.Salvar(documento);
            Sistema.UltimoRegistroDocumentoECFSalvo = documento;

            // An opening is remembered so its closing can reuse it; a closing clears the slot.
            if (aberturaDoc)
            {
                Sistema.UltimoRegistroDocumentoECFAberto = documento;
            }
            else
            {
                Sistema.UltimoRegistroDocumentoECFAberto = null;
            }

            return true;
        }

        private static void verificarNecessidadeRegistrarDocumentoEmitidoECF(AcaoECF acaoECF, out bool aberturaDoc, out TiposDocumentoECF tipoDocumento, out bool registrarDocumentoEmitido)
        {
            // These defaults apply to the registered types; every branch below overwrites them
            // before returning.
            tipoDocumento = TiposDocumentoECF.RelatorioGerencial;
            aberturaDoc = true;
            registrarDocumentoEmitido = true;

            if (acaoECF is AberturaRelatorioGerencial)
            {
                tipoDocumento = TiposDocumentoECF.RelatorioGerencial;
                aberturaDoc = true;
                return;
            }

            if (acaoECF is FechamentoRelatorioGerencial)
            {
                tipoDocumento = TiposDocumentoECF.RelatorioGerencial;
                aberturaDoc = false;
                return;
            }

            if (acaoECF is AberturaComprovanteCreditoDebito)
            {
                tipoDocumento = TiposDocumentoECF.ComprovanteCreditoDebito;
                aberturaDoc = true;
                return;
            }

            if (acaoECF is FechamentoComprovanteCreditoDebito)
            {
                tipoDocumento = TiposDocumentoECF.ComprovanteCreditoDebito;
                aberturaDoc = false;
                return;
            }

            if (acaoECF is EmissaoSuprimento || acaoECF is EmissaoSangria || acaoECF is AberturaRecebimentoNaoFiscal)
            {
                tipoDocumento = TiposDocumentoECF.ComprovanteNaoFiscal;
                aberturaDoc = true;
                return;
            }

            if (acaoECF is TerminoFechamentoRecebimentoNaoFiscal || acaoECF is CancelamentoRecebimentoNaoFiscal)
            {
                tipoDocumento = TiposDocumentoECF.ComprovanteNaoFiscal;
                aberturaDoc = false;
                return;
            }

            // Everything below is not registered as a document; only aberturaDoc still matters,
            // for the start-of-day stock callback.
            registrarDocumentoEmitido = false;

            // Fiscal receipt opening, X reading and Z reduction count as openings for stock
            // recording. Any other action ends with aberturaDoc false.
            if (acaoECF is AberturaCupom || acaoECF is EmissaoLeituraX || acaoECF is EmissaoReducaoZ)
            {
                aberturaDoc = true;
                return;
            }

            aberturaDoc = false;
        }

        /// <summary>
        /// Obtém o contador de operação não fiscal.
        /// </summary>
        public static bool ObterContadorOperacaoNaoFiscal(ref int ultimoCONF, bool permitirTratamentoErro)
        {
            // Same pattern as the operation counter reader: 0 in Console mode, silent failure
            // while a TEF print is in progress, otherwise the error event.
            ultimoCONF = 0;

            if (ControleECF.Console)
            {
                return true;
            }

            acaoECF = new LeituraCONF();
            ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
            {
                return false;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
            {
                return false;
            }

            ultimoCONF = Util.ToInt32(acaoECF.Resultado.ToString());
            return true;
        }

        /// <summary>
        /// Obtém o contador de relatório gerencial.
        /// </summary>
        public static bool ObterContadorRelatorioGerencial(ref int ultimoCRG, bool permitirTratamentoErro)
        {
            // Reads the general report counter; registrarDocumentoEmitidoECF stores it on report
            // records.
            ultimoCRG = 0;

            if (ControleECF.Console)
            {
                return true;
            }

            acaoECF = new LeituraCRG();
            ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
            {
                return false;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
            {
                return false;
            }

            ultimoCRG = Util.ToInt32(acaoECF.Resultado.ToString());
            return true;
        }

        /// <summary>
        /// Obtém o contador de comprovantes de crédito e débito.
        /// </summary>
        public static bool ObterContadorComprovanteCreditoDebito(ref int ultimoCCD, bool permitirTratamentoErro)
        {
            // Reads the credit and debit receipt counter, with the same Console and TEF rules as
            // the other counter readers.
            ultimoCCD = 0;

            if (ControleECF.Console)
            {
                return true;
            }

            acaoECF = new LeituraContadorCCD();
            ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
            {
                return false;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler o contador de comprovantes de crédito e débito da impressora fiscal.", false))
            {
                return false;
            }

            ultimoCCD = Util.ToInt32(acaoECF.Resultado.ToString());
            return true;
        }

        /// <summary>
        /// Trata a solicitação de emissão da Redução Z feita pelo usuário.
        /// </summary>
        public static void SolicitarEmissaoReducaoZ()
        {
            // Handles a user request for a Z reduction. A pending reduction is resolved first.
            // Otherwise the user must confirm, a same-day emission must respect a minimum time
            // from the profile, and the national version must print the monthly tank report and
            // close the previous day's open pre-accounts before emitting.
            Util.GerarLog(TiposLog.Parâmetros, "A emissão da RZ foi solicitada!");

            bool emitiuRZ;
            DetalhesSituacaoReducaoZ detalheSituacaoRZ;
            ResolverRZPendente(out emitiuRZ, out detalheSituacaoRZ);
            if (emitiuRZ)
            {
                Util.GerarLog(TiposLog.Parâmetros, "A RZ estava pendente e foi emitida!");
                return;
            }

            // Still pending after ResolverRZPendente means the emission attempt there failed, and
            // it was already reported.
            if (detalheSituacaoRZ.Situacao == SituacoesReducaoZ.Pendente)
            {
                Util.GerarLog(TiposLog.Parâmetros, "A RZ está pendente e o sistema fez uma tentativa de emissão, mas NÃO foi bem sucedida!");
                return;
            }

            if (detalheSituacaoRZ.Situacao == SituacoesReducaoZ.JaEmitida)
            {
                string mensagemJaEmitida = "A Redução Z de hoje já foi emitida";
                Util.GerarLog(TiposLog.Parâmetros, "Apresentou msg: " + mensagemJaEmitida);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemJaEmitida, TiposMensagem.Informacao);
                return;
            }

            // If the status check failed inside ResolverRZPendente, detalheSituacaoRZ keeps its
            // defaults, so MovimentoAbertoDiaAnterior is false and the flow continues in the
            // same-day branch.
            if (detalheSituacaoRZ.MovimentoAbertoDiaAnterior)
            {
                string mensagemConfirmacao = "Confirma a emissão da Redução Z?";
                // The movement day is shown in the question only when the ECF reported it.
                if (detalheSituacaoRZ.DiaMovimentoAberto > DateTime.MinValue)
                {
                    mensagemConfirmacao = "Confirma a emissão da Redução Z e o encerramento do movimento do dia " + detalheSituacaoRZ.DiaMovimentoAberto.ToString("dd/MM/yyyy") + " ?";
                }

                Util.GerarLog(TiposLog.Parâmetros, "Apresentou msg: " + mensagemConfirmacao);
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemConfirmacao, TiposMensagem.Pergunta, true))
                {
                    Util.GerarLog(TiposLog.Parâmetros, "Usuário respondeu 'NÃO'");
                    return;
                }
                Util.GerarLog(TiposLog.Parâmetros, "Usuário respondeu 'SIM'");
            }
            else
            {
                string horarioMinimo = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECF_HorarioMinimoEmissaoReducaoZ);
                TimeSpan horaMinimaEmissao;
                // The minimum time applies only when the profile value contains a non-zero digit
                // and parses as hh:mm. "00:00", an empty value or a bad format means no
                // restriction. Example: "22:30" at 21:00 refuses the emission.
                if (Util.ToInt32(Util.ObterApenasNumeros(horarioMinimo)) > 0 && TimeSpan.TryParseExact(horarioMinimo, @"hh\:mm", null, out horaMinimaEmissao))
                {
                    if (DateTime.Now.TimeOfDay < horaMinimaEmissao)
                    {
                        string mensagemHorario = string.Format("A Redução Z só pode ser emitida a partir das {0:hh\\:mm} hs", horaMinimaEmissao);
                        Util.GerarLog(TiposLog.Parâmetros, "Apresentou msg: " + mensagemHorario);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemHorario, TiposMensagem.Informacao);
                        return;
                    }
                }

                // The ECF clock date shown here comes from the status check details.
                string mensagemBloqueio = "ATENÇÃO! Após a emissão da Redução Z, o ECF ficará bloqueado e não será possível realizar mais vendas no dia de hoje (" + detalheSituacaoRZ.DataHoraRelogioECF.ToString("dd/MM/yyyy") + ").\r\n\r\nTem certeza que deseja emitir a Redução Z?";
                Util.GerarLog(TiposLog.Parâmetros, "Apresentou msg: " + mensagemBloqueio);
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemBloqueio, TiposMensagem.Alerta, false))
                {
                    Util.GerarLog(TiposLog.Parâmetros, "Usuário respondeu 'NÃO'");
                    return;
                }
                Util.GerarLog(TiposLog.Parâmetros, "Usuário respondeu 'SIM'");
            }

            if (Sistema.VersaoClientePadraoNacional)
            {
                DateTime dataMovimento = detalheSituacaoRZ.DiaMovimentoAberto;
                // Without a usable movement day from the details, it is read through
                // ObterDataMovimento. If that also fails, both national checks below are skipped.
                if (dataMovimento <= DateTime.MinValue || dataMovimento >= DateTime.MaxValue)
                {
                    dataMovimento = ObterDataMovimento();
                }

                if (dataMovimento > DateTime.MinValue && dataMovimento < DateTime.MaxValue)
                {
                    // true is passed here, whereas GravarDadosUltimaReducaoZ calls the same report
                    // check with false.
                    if (!Fiscal.TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(dataMovimento, true))
                    {
                        Util.GerarLog(TiposLog.Parâmetros, "Emissão de RZ abortada por falta de impressão do relatório mensal de medição física (PAF-ECF)");
                        return;
                    }

                    if (!Fiscal.BaixarPreContasAbertasDiaAnterior(dataMovimento))
                    {
                        Util.GerarLog(TiposLog.Parâmetros, "Emissão de RZ abortada por falha na baixa das pré contas abertas no dia anterior (PAF-ECF)");
                        return;
                    }
                }
            }

            Fiscal.ExecutarProcedimentosLogoAntesEmissaoRZ();
            // rzPendente is false because this emission was requested, not found pending. The
            // boolean result is not used.
            emitirReducaoZ(false);
        }

        internal static void AcionarGuilhotina(bool corteTotal, bool tratarErro)
        {
            // In Console mode the cut goes to the non-fiscal printer, and errors are never
            // reported.
            if (Console)
            {
                ComunicacaoImpressoraNaoFiscal.AcionarGuilhotina(corteTotal);
                return;
            }

            acaoECF = new AcaoGuilhotina(corteTotal);
            ret = ControleECF.Realizar(acaoECF);
            if (tratarErro)
            {
                TratarRetornoECF(ret, "Não foi possível acionar a guilhotina da impressora fiscal.", false);
            }
        }

        /// <summary>
        /// Completa os dados do ECF que ainda não foram lidos.
        /// </summary>
        public static void CompletarDadosECF()
        {
            // Runs only when the cached firmware version is empty. A null result stores an empty
            // string, so the next call queries again.
            if (ControleECF.DadosECF != null && Util.IsNullOrEmpty((IEnumerable)ControleECF.DadosECF.VersaoFirmware))
            {
                AcaoECF versaoFirmware = new VersaoFirmware();
                ret = ControleECF.Realizar(versaoFirmware);
                if (ret.SucessoComando)
                {
                    ControleECF.DadosECF.VersaoFirmware = versaoFirmware.Resultado != null ? versaoFirmware.Resultado.ToString() : string.Empty;
                }
            }
        }

        /// <summary>
        /// Finaliza a comunicação com as impressoras.
        /// </summary>
        public static void Finalizar()
        {
            // The non-fiscal printer is closed first. The ECF gets its final command only if its
            // data is loaded.
            if (ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
            {
                ComunicacaoImpressoraNaoFiscal.EncerrarComunicacaoImpressoraNaoFiscal();
            }

            if (ControleECF.DadosECF != null)
            {
                ControleECF.Realizar(new Finalizacao());
                // Clearing the cache makes ValidarECF run the full initialization again.
                ControleECF.DadosECF = null;
            }
        }

        /// <summary>
        /// Obtém o número de colunas de impressão.
        /// </summary>
        public static int ObterNumeroColunasImpressao()
        {
            return ObterNumeroColunasImpressao(false);
        }

        /// <summary>
        /// Obtém o número de colunas de impressão.
        /// </summary>
        /// <param name="usarImpressoraNaoFiscal">Indica se deve ser utilizada a impressora não fiscal.</param>
        /// <returns>Número de colunas de impressão.</returns>
        public static int ObterNumeroColunasImpressao(bool usarImpressoraNaoFiscal)
        {
            if (Sistema.ExisteImpressoraConectada)
            {
                // The non-fiscal printer answers when it is the active printer in Console mode, or
                // when the caller asks for it explicitly.
                if ((Console && ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada) || usarImpressoraNaoFiscal)
                {
                    return ComunicacaoImpressoraNaoFiscal.ObterNumeroColunasImpressao();
                }

                ConsultaNumeroColunasImpressao consultaNumeroColunas = new ConsultaNumeroColunasImpressao();
                ret = ControleECF.Realizar(consultaNumeroColunas);
                if (ret.SucessoComando)
                {
                    return Util.ToInt32(consultaNumeroColunas.Resultado.ToString());
                }
            }

            // Reached when no printer is connected or the ECF query fails; the column count then
            // comes from the profile setting.
            return Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Impressao_NumeroColunas));
        }

        /// <summary>
        /// Obtém o CNPJ cadastrado no ECF.
        /// </summary>
        /// <returns>CNPJ do ECF.</returns>
        public static string ObterCNPJECF()
        {
            LeituraCNPJ leituraCNPJ = new LeituraCNPJ();
            ret = ControleECF.Realizar(leituraCNPJ);

            string cnpj = null;
            if (leituraCNPJ.Resultado != null)
            {
                cnpj = leituraCNPJ.Resultado.ToString();
            }

            // As with the serial number, a non-empty CNPJ is returned even when the command
            // flagged a failure, and the error is reported only when nothing came back.
            if (Util.IsNullOrTrimEmpty(cnpj) && !TratarRetornoECF(ret, "Não foi possível ler o CNPJ cadastrado na impressora fiscal.", false))
            {
                return string.Empty;
            }

            return cnpj;
        }

        internal static bool FecharRelatorioGerencial()
        {
            // These internal helpers send each document step either to the non-fiscal printer in
            // Console mode or to the ECF, and return only a success flag without raising the error
            // event.
            if (Console)
            {
                return ComunicacaoImpressoraNaoFiscal.ImprimirFechamentoDocumentoNaoFiscal();
            }

            ret = ControleECF.Realizar(new FechamentoRelatorioGerencial());
            return ret.SucessoComando;
        }

        internal static bool FecharComprovanteCreditoDebito()
        {
            if (Console)
            {
                return ComunicacaoImpressoraNaoFiscal.ImprimirFechamentoDocumentoNaoFiscal();
            }

            ret = ControleECF.Realizar(new FechamentoComprovanteCreditoDebito());
            return ret.SucessoComando;
        }

        internal static bool AbrirRelatorioGerencial(int indiceTipoRelatorioGerencialECF, string tituloRelatorioImpressoraNaoFiscal)
        {
            if (Console)
            {
                return ComunicacaoImpressoraNaoFiscal.ImprimirAberturaDocumentoNaoFiscal(tituloRelatorioImpressoraNaoFiscal);
            }

            ret = ControleECF.Realizar(new AberturaRelatorioGerencial(indiceTipoRelatorioGerencialECF, string.Empty));
            return ret.SucessoComando;
        }

        internal static bool AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dadosAberturaComprovanteCreditoDebito)
        {
            if (Console)
            {
                string textoPagamento = null;
                if (dadosAberturaComprovanteCreditoDebito != null)
                {
                    // The {1:c} format uses the current culture's currency format. With no opening
                    // data, the printer receives a null body text.
                    textoPagamento = string.Format("Forma de Pagamento: {0}\r\nValor do Pagamento: {1:c}", dadosAberturaComprovanteCreditoDebito.DescricaoFormaPagamento, dadosAberturaComprovanteCreditoDebito.Valor);
                }
                return ComunicacaoImpressoraNaoFiscal.ImprimirAberturaDocumentoNaoFiscal("COMPROVANTE DE CREDITO E DEBITO", textoPagamento);
            }

            ret = ControleECF.Realizar(dadosAberturaComprovanteCreditoDebito);
            return ret.SucessoComando;
        }

        internal static bool ImprimirTextoEmRelatorioGerencial(string textoComandoImpressao)
        {
            RetornoECF retornoECF;
            return ImprimirTextoEmRelatorioGerencial(textoComandoImpressao, out retornoECF);
        }

        internal static bool ImprimirTextoEmRelatorioGerencial(string textoComandoImpressao, out RetornoECF retornoECF)
        {
            // Stays null in Console mode, because the non-fiscal printer gives no RetornoECF.
            retornoECF = null;

            if (Console)
            {
                return ComunicacaoImpressoraNaoFiscal.ImprimirTextoEmDocumentoNaoFiscal(textoComandoImpressao);
            }

            ret = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(textoComandoImpressao));
            retornoECF = ret;
            return ret.SucessoComando;
        }

        internal static bool ImprimirTextoEmComprovanteCreditoDebito(string textoComandoImpressao)
        {
            if (Console)
            {
                return ComunicacaoImpressoraNaoFiscal.ImprimirTextoEmDocumentoNaoFiscal(textoComandoImpressao);
            }

            ret = ControleECF.Realizar(new ImpressaoComprovanteCreditoDebito() { Texto = textoComandoImpressao });
            return ret.SucessoComando;
        }

        /// <summary>
        /// Obtém o contador específico de um tipo de relatório gerencial.
        /// </summary>
        public static bool ObterContadorEspecificoRelatorioGerencial(ref int ultimoCER, int indiceTipoRelatorioGerencial, bool permitirTratamentoErro)
        {
            // In Console mode the method returns before clearing ultimoCER, so the caller's value
            // is left unchanged.
            if (ControleECF.Console)
            {
                return true;
            }

            ultimoCER = 0;
            // An index of zero or less is replaced by 1; AberturaRelatorioGerencial can receive -1
            // from ImprimirRelatorioGerencial.
            if (indiceTipoRelatorioGerencial <= 0)
            {
                indiceTipoRelatorioGerencial = 1;
            }

            // AtualizarCER asks for the list of report types with their per-type counters.
            acaoECF = new LeituraTiposRelatoriosGerenciais() { AtualizarCER = true };
            ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
            {
                return false;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler o contador específico de relatório gerencial da impressora fiscal.", false))
            {
                return false;
            }

            // The first entry whose index matches supplies the count. With no match, ultimoCER
            // stays 0 and true is still returned.
            foreach (TipoRelatorioGerencial tipoRelatorio in acaoECF.Resultado as List<TipoRelatorioGerencial>)
            {
                if (tipoRelatorio.Indice == indiceTipoRelatorioGerencial)
                {
                    ultimoCER = tipoRelatorio.QuantidadeRelatoriosEmitidos;
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Obtém o contador de Redução Z.
        /// </summary>
        public static bool ObterContadorReducaoZ(ref int crz, bool permitirTratamentoErro)
        {
            // Same rules as the other counter readers. The counter is returned as int, while
            // GravarDadosUltimaReducaoZ reads it as short.
            crz = 0;

            if (ControleECF.Console)
            {
                return true;
            }

            acaoECF = new LeituraCRZ();
            ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
            {
                return false;
            }

            if (!TratarRetornoECF(ret, "Não foi possível ler o contador de redução z da impressora fiscal.", false))
            {
                return false;
            }

            crz = Util.ToInt32(acaoECF.Resultado.ToString());
            return true;
        }

        /// <summary>
        /// Cancela o último cupom fiscal.
        /// </summary>
        /// <returns>True, caso o cupom seja cancelado; false, caso contrário.</returns>
        public static bool CancelarUltimoCupomFiscal()
        {
            // false is passed to Realizar, and a failure is not sent to the error event; only the
            // success flag is returned.
            ret = ControleECF.Realizar(new CancelamentoCupom(), false);
            return ret.SucessoComando;
        }
    }
}
