/*
 * Handles cheques at the register through one static class. Its shared Impressora and
 * retornoImpressora hold the cheque-printer driver and the result of the latest driver call, so
 * InicializarImpressoraCheques must create the driver before ports are opened or cheques are
 * printed. Sale cheques and change cheques reach the cheque printer through imprimirCheques.
 * Change cheques may instead be laid out as text from a per-account layout and sent to a
 * dot-matrix port. ConsultarCheque gathers a person's open and returned cheques from the current
 * sale, from values cached on the person or from NHibernate queries, derives limit and balance,
 * adds an optional external query and records the result. The back-office queries build SQL, run
 * it remotely and map the rows into DocumentoQuitacaoPostoFacil items that the selection screens
 * offer for settlement.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Business.WebServiceFederalCheque;
using Melnorel.RenlaZa.ImpressoraCheques;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;

using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe com funcionalidades de negócio relacionadas com a emissão de cheques.
    /// </summary>
    public static class Cheque
    {
        /// <summary>
        /// Variável que indica se a comunicaçao com a impressora de cheques ocorreu com
        /// sucesso (foi inicializada ou aberta a porta de comunicação)
        /// </summary>       
        static RetornoFuncaoImpressoraCheque retornoImpressora;

        /// <summary>
        /// Propriedade que possui uma instância de uma interface para uma implementação de
        /// uma classe que faz a comunicação com um modelo específico de impressora de cheques       
        /// </summary>
        static IImpressoraCheque Impressora { get; set; }

        /// <summary>
        /// Cliente do serviço de consulta Federal Cheque.
        /// </summary>
        private static WebServiceSoapClient clientFederalCheque = null;

        /// <summary>
        /// Retorna o cliente responsável pelo(s) cheque(s).
        /// </summary>
        /// <param name="cheque">Cheque</param>        
        /// <param name="venda">Venda</param>
        /// <returns>Cliente</returns>
        public static Data.Pessoa ObterClienteResponsavelCheque(Data.Cheque cheque, Data.Venda venda)
        {
            // The responsible client is resolved by a fixed priority, and the first hit wins: the
            // sale's client when it has a positive Id, then a lookup by the cheque's responsible
            // CPF/CNPJ, then the cheque's titular person when it has a positive Id, then a lookup
            // by the titular CPF/CNPJ. The venda argument may be null, but cheque is dereferenced
            // and must not be. If every step finds nothing the result is null, so callers must
            // handle a missing client.
            Data.Pessoa cliente = null;
            
            // A sale client whose Id is zero or negative is ignored, and resolution falls through
            // to the cheque's own data.
            if (venda != null && venda.Cliente != null && venda.Cliente.Id > 0)
                cliente = venda.Cliente;
            
            // Each later step runs only while cliente is still null, which makes the order a
            // priority rather than a series of overwrites; the responsible party is tried before
            // the titular.
            if (cliente == null && !Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Responsavel))
                cliente = Cliente.RecuperarPorCPF_CNPJ(cheque.CPF_CNPJ_Responsavel);

            if (cliente == null && cheque.PessoaTitular != null && cheque.PessoaTitular.Id > 0)
                cliente = cheque.PessoaTitular;

            if (cliente == null && !Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Titular))
                cliente = Cliente.RecuperarPorCPF_CNPJ(cheque.CPF_CNPJ_Titular);

            return cliente;
        }

        #region Controle Impressora Cheques

        /// <summary>
        /// Instancia e inicializa a impressora, conforme parâmetro no perfil do sistema.
        /// </summary>               
        public static bool InicializarImpressoraCheques()
        {
            // The printer is created from the NumeroPortaImpressoraCheques profile, while
            // AbrirPorta reads a different profile, PortaImpressoraCheques, and fails unless that
            // one is also positive. A value that does not convert to a positive number returns
            // false with no message. This method must run first, because AbrirPorta, FecharPorta
            // and the printing code call the shared Impressora directly.
            int numeroPortaImpressora = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroPortaImpressoraCheques));

            if (numeroPortaImpressora <= 0)
                //Sem perfil de impressora, trata-se como modo degradado
                return false;
            
            // The factory can return null; the shared property is assigned even then, so a failed
            // creation leaves Impressora null for every later caller.
            Impressora = InicializadorImpressoraCheque.InstanciarImpressoraCheque(numeroPortaImpressora);

            if (Impressora == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estabelecer comunicação com a impressora de cheques.\r\nVerifique os cabos e a configuração.", 
                                                                    TiposMensagem.ErroCritico);
                return false;
            }
                
            // The result is kept in the shared retornoImpressora. Most printer calls in this class
            // overwrite it, so it reflects the latest printer operation rather than the
            // initialization.
            retornoImpressora = Impressora.Inicializar();

            // An error is shown only when the driver supplied a message; a failure with empty text
            // returns false without telling the operator.
            if (!retornoImpressora.Sucesso && !Util.IsNullOrTrimEmpty(retornoImpressora.MensagemErro))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoImpressora.MensagemErro, TiposMensagem.ErroCritico);

            return retornoImpressora.Sucesso;
        }

        /// <summary>
        /// Abre a porta de comunicação com a impressora
        /// </summary>        
        public static bool AbrirPorta()
        {
            // A port that is not positive shows a critical message and returns false without
            // touching the printer.
            int numeroPortaImpressora = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaImpressoraCheques));

            if (numeroPortaImpressora <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A porta de comunicação da impressora de cheques não foi configurada", TiposMensagem.ErroCritico);
                return false;
            }

            // Impressora is used without a null check, so InicializarImpressoraCheques must
            // already have created it.
            retornoImpressora = Impressora.AbrirPorta(numeroPortaImpressora);

            // Unlike initialization, a failed open always shows a fixed cabling message and
            // ignores the driver's own MensagemErro.
            if (!retornoImpressora.Sucesso)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estabelecer comunicação com a impressora de cheques.\r\nVerifique os cabos e a configuração.", 
                                                                    TiposMensagem.ErroCritico);

            return retornoImpressora.Sucesso;
        }

        /// <summary>
        /// Fecha a porta de comunicação com a impressora
        /// </summary>
        /// <param name="apresentarMensagemFalha">Indica se a mensagem de erro pode ser apresentada (se houver)</param>
        public static bool FecharPorta(bool apresentarMensagemFalha)
        {
            // Closing also requires Impressora to have been created, and it overwrites the shared
            // retornoImpressora.
            retornoImpressora = Impressora.FecharPorta();

            // The message appears only when closing failed, the caller allows messages and the
            // driver gave text. The return value reports the failure either way, so callers
            // closing during cleanup can pass false to stay silent.
            if (!retornoImpressora.Sucesso & apresentarMensagemFalha && !Util.IsNullOrTrimEmpty(retornoImpressora.MensagemErro))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoImpressora.MensagemErro, TiposMensagem.ErroCritico);
            
            return retornoImpressora.Sucesso;
        }

        #endregion
        
        /// <summary>
        /// Verifica e imprime os cheques da(s) repectiva(s) venda(s), caso seja necessário.
        /// Para cada cheque que tenha marcação de "imprimir" será exibida a mensagem para que o mesmo
        /// seja impresso após ser devidamente posicionado na impressora.
        /// Caso o cheque não possa ser imprimido, será exibida mensagem com código de erro correspondente.
        /// </summary>
        /// <param name="pagamentosVenda">Lista de pagamentos da(s) venda(s)</param>
        public static void TratarImpressaoChequesPagamentos(List<Data.Pagamento> pagamentosVenda)
        {
            // Only cheques flagged ImprimirCheque are wrapped for printing, in payment order and
            // then in cheque order within each payment; payments without cheque details are
            // skipped.
            List<DadosChequeImpressao> chequesImprimir = new List<DadosChequeImpressao>();

            //Verifica os cheques das venda e cria lista de DadosChequeImpressao para cheques que serão impressos
            foreach (Data.Pagamento pgto in pagamentosVenda)
            {
                if (pgto.DetalhePgtoCheques != null)
                {
                    foreach (Data.Cheque cheque in pgto.DetalhePgtoCheques.Cheques)
                    {
                        if (cheque.ImprimirCheque)
                            chequesImprimir.Add(new DadosChequeImpressao(cheque));
                    }
                }
            }

            // With nothing to print, no printer dialog is shown.
            if (!chequesImprimir.IsNullOrEmpty())
                imprimirCheques(chequesImprimir);
        }

        /// <summary>
        /// Envia cheques para impressão.
        /// </summary>
        /// <param name="chequesImprimir">Lista com os cheques a serem impressos</param>    
        private static void imprimirCheques(List<DadosChequeImpressao> chequesImprimir)
        {
            // Sale cheques pass no change item and no payments. Those two arguments are read only
            // in the copy branch, which requires cheque.ChequeTroco.
            imprimirCheques(chequesImprimir, null, null);
        }
        /// <summary>
        /// Walks the cheques one by one on the cheque printer, each inside a loop that repeats
        /// while the operator asks for a reprint. A return from inside the loop abandons the
        /// remaining cheques. That happens when the city or a required payee name is missing, or
        /// when the operator cancels all. itemTroco and pagamentosOperacao are used only to build
        /// the copy text of change cheques.
        /// </summary>
        private static void imprimirCheques(List<DadosChequeImpressao> chequesImprimir, ItemTrocoOperacao itemTroco, List<Data.Pagamento>
            pagamentosOperacao)
        {
            string cidade = string.Empty;
            // i holds the 1-based position of the current cheque, so the cancel path can tell
            // whether more cheques follow.
            int i = 0;
            
            foreach (DadosChequeImpressao cheque in chequesImprimir)
            {
                i++;

                bool imprimirNovamente = false;

                do
                {
                    // Reset on every pass, so a cheque is repeated only when the operator answers
                    // yes again.
                    imprimirNovamente = false;

                    // OK means the cheque is inserted and printing proceeds; Cancel leads to the
                    // cancel questions at the bottom of the loop.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(cheque.ObterDescricaoCheque() + "\r\n\r\nInsira esse cheque na impressora e pressione 'OK', ou cancele a impressão.",
                                             TiposMensagem.MensagemInformacao,
                                             "Impressão de Cheque"))
                    {
                        // The city printed on the cheque comes from the system registration and is
                        // read again for each cheque; without it no cheque can be printed and the
                        // whole batch stops.
                        cidade = Sistema.Registro.Cidade;

                        if (Util.IsNullOrTrimEmpty(cidade))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A cidade de localização do estabelecimento não está definida no certificado do sistema\r\nNão será possível imprimir cheques",
                                                                                TiposMensagem.ErroCritico);

                            return;
                        }

                        string favorecido = string.Empty;

                        // Change cheques always carry their own NomeFavorecido. Sale cheques get
                        // the company's legal name only when the ImprimirFavorecidoCheques profile
                        // is exactly lowercase 's'; otherwise the payee stays empty.
                        if (cheque.ChequeTroco) //cheque troco
                            favorecido = cheque.NomeFavorecido;
                        else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirFavorecidoCheques) == "s") //perfil para imprimir nome do favorecido quando for venda
                        {
                            favorecido = Sistema.Registro.RazaoSocial;

                            // With the profile on but no legal name registered, the whole batch is
                            // abandoned rather than printing cheques without a payee.
                            if (Util.IsNullOrTrimEmpty(favorecido))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A razão social do estabelecimento não está definida no certificado do sistema" +
                                                                                    "\r\nDesative a opção (parâmetro) de impressão do favorecido no cheque, ou corrija o certificado",
                                                                                    TiposMensagem.ErroCritico);

                                return;
                            }
                        }

                        // A cheque without a bank with positive Id is reported and skipped.
                        // Control reaches the end of the do loop with imprimirNovamente false, so
                        // no reprint question is asked and the next cheque follows.
                        if (cheque.Banco == null || cheque.Banco.Id <= 0)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(cheque.ObterDescricaoCheque() + "\r\n\r\nEsse cheque não está vinculado a nenhum banco, portanto não será possível imprimí-lo",
                                                                                TiposMensagem.ErroCritico);
                        }
                        else
                        {
                            // The cheque is dated with the current till's movement date, not the
                            // clock date, and that same date decides whether the cheque counts as
                            // post-dated.
                            DateTime dataMovimento = Sistema.UltimoCaixa.DataMovimento;

                            string obs = string.Empty;

                            // A change cheque dated after the movement date prints 'CHQ TROCO BOM
                            // P/' with a two-digit-year date, and otherwise just 'CHEQUE TROCO'. A
                            // sale cheque gets 'Bom para' with a four-digit year only when it is
                            // post-dated, and no observation otherwise. For example, a sale cheque
                            // deposited 15 days after the movement date shows that later date; one
                            // deposited on the movement date shows nothing.
                            if (cheque.ChequeTroco)
                            {
                                if (cheque.DataDeposito > dataMovimento)
                                    obs = string.Format("CHQ TROCO BOM P/ {0:dd/MM/yy}", cheque.DataDeposito);
                                else
                                    obs = "CHEQUE TROCO";
                            }
                            else
                            {
                                if (cheque.DataDeposito > dataMovimento)
                                    obs = string.Format("Bom para {0:dd/MM/yyyy}", cheque.DataDeposito);
                            }

                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo cheque");

                            // The document is locked before printing. If the lock fails nothing is
                            // printed, and that failure result flows into the messages below just
                            // as a print failure would.
                            retornoImpressora = Impressora.TravarDocumento(true);

                            if (retornoImpressora.Sucesso)
                            {
                                retornoImpressora = Impressora.ImprimirCheque(cheque.Banco.Id,
                                                                               cheque.Valor,
                                                                               favorecido,
                                                                               cidade,
                                                                               dataMovimento,
                                                                               obs);

                                // The unlock result is not assigned, so retornoImpressora keeps
                                // the print failure that drives the messages below.
                                if (!retornoImpressora.Sucesso)
                                    Impressora.TravarDocumento(false);
                            }

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            if (!retornoImpressora.Sucesso && !Util.IsNullOrTrimEmpty(retornoImpressora.MensagemErro))
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoImpressora.MensagemErro, TiposMensagem.ErroCritico);
                            
                            // A sale cheque printed without error still asks the operator to check
                            // it and offers a repeat. A change cheque printed without error is not
                            // offered a repeat. Any failure offers a retry with a shorter message.
                            bool permitirReimpressao = false;
                            string msg = "Verifique se o cheque foi impresso corretamente.\r\n\r\nSe o cheque não foi impresso, verifique se a impressora está ligada e com os cabos conectados, e tente repetir a impressão.\r\n\r\nDeseja repetir a impressão desse cheque?";

                            if (retornoImpressora.Sucesso)
                            {
                                if (!cheque.ChequeTroco)                                
                                    permitirReimpressao = true;                                                               
                            }
                            else
                            {
                                permitirReimpressao = true;
                                msg = "Houve um problema na impressão do cheque.\r\nDeseja tentar imprimí-lo novamente?";
                            }                            

                            // Declining the reprint, or having none offered, is the only route to
                            // the copy of a change cheque, so a copy is printed only after the
                            // operator is done with the cheque itself.
                            if (permitirReimpressao && CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg, TiposMensagem.MensagemPergunta, false))
                                imprimirNovamente = true;
                            else
                            {
                                // A copy is printed only for change cheques that printed without
                                // error and have ImprimirCopiaCheque set.
                                if (retornoImpressora.Sucesso && cheque.ChequeTroco && cheque.ImprimirCopiaCheque)
                                {
                                    bool imprimirNovamenteCopia;

                                    // The copy loop repeats only when the operator cancels the
                                    // copy prompt and then answers no to cancelling it; a failed
                                    // copy print is not offered again here.
                                    do
                                    {
                                        imprimirNovamenteCopia = false;

                                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(cheque.ObterDescricaoCheque() +
                                                "\r\n\r\nPrepare a impressora para a impressão da CÓPIA desse cheque e pressione 'OK', ou cancele a impressão.",
                                                TiposMensagem.MensagemInformacao,
                                                "Impressão de Cópia de Cheque"))

                                        {
                                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo cópia do cheque");

                                            // The copy is printed as free text with a six-column
                                            // indent after locking the document, and again the
                                            // unlock runs only when printing fails.
                                            retornoImpressora = Impressora.TravarDocumento(true);

                                            if (retornoImpressora.Sucesso)
                                            {
                                                //texto depende dos pagamentos recebidos
                                                string texto = montarTextoCopiaChequeTroco(cheque.ChequeTrocoOriginal, itemTroco, pagamentosOperacao, 6);

                                                retornoImpressora = Impressora.ImprimirTexto(texto);

                                                if (!retornoImpressora.Sucesso)
                                                    Impressora.TravarDocumento(false);
                                            }

                                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                                        }
                                        else
                                        {
                                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão da cópia do cheque?", TiposMensagem.MensagemPergunta))
                                                imprimirNovamenteCopia = true;
                                        }
                                    }
                                    while (imprimirNovamenteCopia);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Yes to cancelling this cheque moves on to the next one, unless more
                        // cheques remain and the operator also chooses to cancel all, which ends
                        // the batch. No returns to the insertion prompt for the same cheque.
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão deste cheque?", TiposMensagem.MensagemPergunta))
                        {
                            // For the last cheque there is nothing left to cancel, so the 'cancel
                            // all' question is skipped.
                            if (i < chequesImprimir.Count)
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão de todos os cheques?", TiposMensagem.MensagemPergunta))
                                    return;
                            }
                        }
                        else
                        {
                            imprimirNovamente = true;
                        }
                    }
                }
                while (imprimirNovamente);
            }
        }
        
        /// <summary>
        /// Solicita os dados dos cheques a serem preenchidos pelo usuário.        
        /// </summary>
        /// <returns>Lista com os dados solicitados</returns>
        internal static List<Data.Cheque> SolicitarDadosCheques(Data.CondicaoPagamento condicaoPgto, double valorTotalCheques)
        {                                    
            // The user-interface call fills in and returns the cheque list. Every branch either
            // sets retorno or returns early, and a null retorno is handled as a cancel.
            RetornoComunicacaoUsuario retorno = null;
            List<Data.Cheque> cheques = new List<Data.Cheque>();

            // Without a payment condition the default cheque screen is used. Otherwise the
            // condition chooses one of three screen types and pre-fills the cheques the operator
            // completes.
            if (condicaoPgto == null)
                return TratarSelecaoFormaPgtoPadraoCheque(valorTotalCheques);
                
            // A single instalment with no post-dating days uses the simple at-sight screen with an
            // empty list, leaving every cheque to be entered by the operator.
            if (condicaoPgto.NumeroParcelas == 1 && condicaoPgto.DiasPreDatado == 0)
            {
                retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(TiposPagamentoCheque.AvistaSimples, cheques, valorTotalCheques, condicaoPgto);
            }
            else if (condicaoPgto.NumeroParcelas == 1 && condicaoPgto.DiasPreDatado > 0)
            {
                // A single post-dated cheque is pre-filled only with its deposit date, which is
                // the till's movement date plus DiasPreDatado; 15 days gives the movement date
                // plus 15.
                cheques.Add(new Data.Cheque
                {
                    DataDeposito = Sistema.UltimoCaixa.DataMovimento.AddDays(condicaoPgto.DiasPreDatado)
                });

                retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(TiposPagamentoCheque.AvistaPreDatado, cheques, valorTotalCheques, condicaoPgto);
            }
            else if (condicaoPgto.NumeroParcelas > 1)
            {
                // Each instalment gets the total divided by the number of instalments, rounded to
                // cents; the rounding remainder is pushed onto the last cheque below.
                double valorParcela = Math.Round(valorTotalCheques / condicaoPgto.NumeroParcelas, 2);
                double valorTotalParcelas = 0;
                DateTime dataDepositoAnterior = DateTime.MinValue;

                // Deposit dates are chained. The first is the movement date when
                // PrimeiraParcelaAVista is set, otherwise the movement date plus the interval, and
                // each later cheque adds the interval to the previous one. With an interval of 30
                // and three instalments, that gives days 0, 30 and 60 from the movement date, or
                // 30, 60 and 90.
                for (int i = 1; i <= condicaoPgto.NumeroParcelas; i++)
                {
                    Data.Cheque chq = new Data.Cheque();
                    chq.Valor = valorParcela;

                    if (i == 1)
                    {
                        if (condicaoPgto.PrimeiraParcelaAVista)
                            chq.DataDeposito = Sistema.UltimoCaixa.DataMovimento;
                        else
                            chq.DataDeposito = Sistema.UltimoCaixa.DataMovimento.AddDays(condicaoPgto.IntervaloDiasEntreParcelas);
                    }
                    else
                        chq.DataDeposito = dataDepositoAnterior.AddDays(condicaoPgto.IntervaloDiasEntreParcelas);

                    cheques.Add(chq);
                    dataDepositoAnterior = chq.DataDeposito;

                    // The running total is rounded at each step, so the difference below is an
                    // exact cent amount rather than accumulated floating-point error.
                    valorTotalParcelas = Math.Round(valorTotalParcelas + chq.Valor, 2); 
                }

                // Worked example: 100.00 in 3 instalments gives 33.33 each and a total of 99.99.
                // The difference is -0.01, so the last cheque becomes 33.34 and the cheques add up
                // exactly to valorTotalCheques.
                double difValorTotalParcelas = Math.Round(valorTotalParcelas - valorTotalCheques, 2);
                cheques[cheques.Count - 1].Valor = Math.Round(cheques[cheques.Count - 1].Valor - difValorTotalParcelas, 2);

                retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(TiposPagamentoCheque.AvistaPreDatadoParcelado, cheques, valorTotalCheques, condicaoPgto);
            }
            else
            {
                // Reached when NumeroParcelas is zero or negative, or when a single instalment has
                // negative DiasPreDatado. The caller receives null, the same as a cancel.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Condição de pagamento desconhecida", TiposMensagem.ErroCritico);
                return null;
            }

            // Null means cancelled. Otherwise the screen's content is cast with as, which also
            // yields null if the screen returned some other type.
            if (retorno == null || retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancel)
                return null;


            return retorno.Conteudo as List<Data.Cheque>;
        }

        /// <summary>
        /// Opens the default cheque screen with an empty list and no payment condition, returning
        /// null on cancel; SolicitarDadosCheques delegates here when it receives no condition.
        /// Unlike that method, this one reads the screen's reply without a null check.
        /// </summary>
        public static List<Data.Cheque> TratarSelecaoFormaPgtoPadraoCheque(double valorTotalCheques)
        {
            List<Data.Cheque> cheques = new List<Data.Cheque>();

            TiposPagamentoCheque tipoPagamentoCheque = TiposPagamentoCheque.Padrao; 

            RetornoComunicacaoUsuario retorno =  CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(tipoPagamentoCheque, cheques, valorTotalCheques, null);            

            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancel)
                return null;
            
            return retorno.Conteudo as List<Data.Cheque>;
        }
        
        /// <summary>
        /// Consulta os cheques em aberto do cliente.
        /// </summary>
        /// <param name="cpf_cnpj">Cpf/Cnpj do cliente</param>        
        /// <returns>Retorna uma lista de Cheques</returns>
        public static List<Data.Cheque> ConsultarChequesEmAbertoCliente(string cpf_cnpj,
                                                                        bool mostrarMsgAguarde)
        {
            // The wait message is optional, so callers running several queries in a row, such as
            // RecuperarChequesPendentesESaldo, can show a single status for all of them.
            if (mostrarMsgAguarde)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // A cheque belongs to the person when its titular matches and no responsible party is
            // recorded, or when the responsible party matches. A cheque with a different
            // responsible party is therefore not counted against its titular. Only cheques in the
            // open situation are returned.
            ICriteria criteria = Sistema.Sessao
                                        .CreateCriteria<Data.Cheque>()
                                        .Add(Restrictions.Or(Restrictions.And(Restrictions.Eq("CPF_CNPJ_Titular", cpf_cnpj), Restrictions.IsNull("CPF_CNPJ_Responsavel")),
                                                             Restrictions.Eq("CPF_CNPJ_Responsavel", cpf_cnpj)))
                                        .Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesCheque.EmAberto));

            // Unless the GerarCreditoPorChequeDevolvido profile is exactly '1', cheques whose
            // deposit date is before the till's movement date are left out, so only cheques not
            // yet due count as open.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GerarCreditoPorChequeDevolvido) != "1")
                criteria.Add(Restrictions.Ge("DataDeposito", Sistema.UltimoCaixa.DataMovimento));

            // Newest movement first; the second argument of Order is the ascending flag.
            criteria.AddOrder(new Order("DataMovimento", false));

            IList<Data.Cheque> lstCheques = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Cheque>(Sistema.Sessao, criteria, 4);

            if (mostrarMsgAguarde)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // Copied into a new List<T>, so the result can be stored on Pessoa and in
            // RetornoConsultaCheque.
            return lstCheques.ToList();
        }

        /// <summary>
        /// Consulta os cheques devolvidos do cliente.
        /// </summary>
        /// <param name="cpf_cnpj">Cpf/Cnpj do cliente</param>        
        /// <returns>Retorna uma lista de Cheques Devolvidos</returns>
        public static List<ChequeDevolvido> ConsultarChequesDevolvidosCliente(string cpf_cnpj,
                                                                              bool mostrarMsgAguarde)
        {
            if (mostrarMsgAguarde)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao
                                        .CreateCriteria(typeof(ChequeDevolvido));

            // Returned cheques match on either the titular or the responsible CPF/CNPJ, with no
            // situation filter, so every situation is included; compare
            // ConsultarChequesAbertosDevolvidosCliente.
            criteria.Add(Restrictions.Or(Restrictions.Eq("NumeroCPFCNPJTitular", cpf_cnpj), Restrictions.Eq("NumeroCPFCNPJResponsavel", cpf_cnpj)));
            criteria.AddOrder(new Order("DataDeposito", false));

            IList<ChequeDevolvido> lstChequesDev = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ChequeDevolvido>(Sistema.Sessao, criteria, 4);

            if (mostrarMsgAguarde)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // A fresh List is returned, so callers may change it without affecting the session's
            // result.
            return lstChequesDev.ToList();
        }

        /// <summary>
        /// Consulta os cheques devolvidos, ainda em aberto, do cliente.
        /// </summary>
        /// <param name="cpf_cnpj">Cpf/Cnpj do cliente</param>        
        /// <returns>Retorna uma lista de Cheques Devolvidos</returns>
        public static List<ChequeDevolvido> ConsultarChequesAbertosDevolvidosCliente(string cpf_cnpj,
                                                                                     bool mostrarMsgAguarde)
        {
            if (mostrarMsgAguarde)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao
                                        .CreateCriteria(typeof(ChequeDevolvido));

            // Same match as ConsultarChequesDevolvidosCliente, restricted below to open or unset
            // situations.
            criteria.Add(Restrictions.Or(Restrictions.Eq("NumeroCPFCNPJTitular", cpf_cnpj), Restrictions.Eq("NumeroCPFCNPJResponsavel", cpf_cnpj)));

            //A consulta retorna apenas cheques que foram recebidos antes do fim da implementação do controle de origem de quitações (pessoa da quitação), e 
            //que nesse caso não tem sua situação definida, ou possuem situação igual a "em aberto".
            criteria.Add(Restrictions.Or(Restrictions.Eq("SituacaoNumerica", (short)SituacoesCheque.EmAberto), Restrictions.IsNull("SituacaoNumerica")));

            // Most recent deposit date first.
            criteria.AddOrder(new Order("DataDeposito", false));
            
            IList<ChequeDevolvido> lstChequesDev = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ChequeDevolvido>(Sistema.Sessao, criteria, 4);

            if (mostrarMsgAguarde)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return lstChequesDev.ToList();
        }

        /// <summary>
        /// Recupera os cheques pendentes e saldo de cheques do cliente informado.
        /// </summary>
        /// <param name="pessoa">Cliente</param>
        public static void RecuperarChequesPendentesESaldo(ref Data.Pessoa pessoa)
        {
            // Nothing is loaded for a person without a CPF/CNPJ, and SaldoCreditoChequeConsultado
            // then keeps its previous value.
            if (Util.IsNullOrTrimEmpty(pessoa.NumeroCPFCNPJ))
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");

            // Both lists are loaded with their own wait messages off, since one status covers the
            // whole operation.
            pessoa.ChequesEmAberto = ConsultarChequesEmAbertoCliente(pessoa.NumeroCPFCNPJ, false);
            pessoa.ChequesDevolvidos = ConsultarChequesDevolvidosCliente(pessoa.NumeroCPFCNPJ, false);
            // The balance is the person's cheque limit (zero when unset), minus open cheques,
            // minus returned cheques, rounded to cents and not clamped. A limit of 1000 with 300
            // open and 150 returned gives 550, while a limit of 400 with 200 open and 300 returned
            // gives -100.
            pessoa.SaldoCreditoCheque = Math.Round(pessoa.ParametroLimiteCreditoCheque.GetValueOrDefault() - ObterTotalCheques(pessoa.ChequesEmAberto) - ObterTotalChequesDevolvidos(pessoa.ChequesDevolvidos), 2);
            
            // This flag lets ConsultarCheque reuse the stored lists for this person instead of
            // querying again.
            pessoa.SaldoCreditoChequeConsultado = true;

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Realiza a consulta do cheque nas bases internas e, opcionalmente, em bases externas.
        /// </summary>
        /// <param name="pessoaTitularCheque">Pessoa titular do cheque</param>
        public static RetornoConsultaCheque ConsultarCheque(Data.Pessoa pessoaTitularCheque, string cpf_cnpj_TitularCheque, Data.Pessoa pessoaVenda, Data.Funcionario funcionario, DateTime dataDepositoCheque, double valorCheque, string cmc7)
        {
            // The check runs in stages. It picks the person and CPF/CNPJ to query, then gathers
            // open and returned cheques from the current sale, the person's cached data or the
            // database. It derives limit and balance and builds the warning text while raising the
            // result level. Last, it runs the external query, appends its outcome and records the
            // consultation. The level moves from SemOcorrencia to ComOcorrenciaAlerta to
            // ComOcorrenciaRegente and never back, because the alert is assigned before any
            // regente check.
            Data.Pessoa pessoa = null;
            string cpf_cnpj = string.Empty;

            #region Determina pessoa (desta consulta) e CPF/CNPJ para consulta dos cheques

            // When the caller gives no titular CPF/CNPJ, it is taken from the titular person, so
            // the external query and the returned-cheque lookup below still have a document to
            // use.
            if (Util.IsNullOrTrimEmpty(cpf_cnpj_TitularCheque) && pessoaTitularCheque != null && !Util.IsNullOrTrimEmpty(pessoaTitularCheque.NumeroCPFCNPJ))
                cpf_cnpj_TitularCheque = pessoaTitularCheque.NumeroCPFCNPJ;
                        
            // The sale's person takes precedence over the cheque titular, so a sale for a
            // registered client is judged on that client's record even when someone else signs the
            // cheque.
            if (pessoaVenda != null && !Util.IsNullOrTrimEmpty(pessoaVenda.NumeroCPFCNPJ))
            {
                pessoa = pessoaVenda;
                cpf_cnpj = pessoaVenda.NumeroCPFCNPJ;
            }
            else if (pessoaTitularCheque != null && !Util.IsNullOrTrimEmpty(pessoaTitularCheque.NumeroCPFCNPJ))
            {
                pessoa = pessoaTitularCheque;
                cpf_cnpj = pessoaTitularCheque.NumeroCPFCNPJ;
            }

            // When neither person has a CPF/CNPJ, the query falls back to the titular's document
            // and pessoa stays null, which later marks the result as not registered.
            if (Util.IsNullOrTrimEmpty(cpf_cnpj) && !Util.IsNullOrTrimEmpty(cpf_cnpj_TitularCheque))
                cpf_cnpj = cpf_cnpj_TitularCheque;                        
            #endregion

            #region Determinação de cheques e saldo
            //Saldo esperado  
            //  deve ser calculado com base na pessoa que tem limite no perfil. Se não há limite em nenhuma delas, será calculado com base no perfil:
            //      Se a venda estiver iniciada, o limite deve ser calculado de acordo com a pessoa determinante da última verificação de saldo e se 
            //      for Cliente, o limite deve ser o da conta do cliente CPF. 
            //      Se for a Pessoa/Conveniado da venda, deverá ser pegado o valor de limite de cheque definido no cadastro da Pessoa/Conveniado. 
            //      Caso a venda não esteja iniciada, o limite deve ser o da pessoa informada ao ser consultado o limite de cheque. Caso a Pessoa informada, 
            //      ou Cliente determinante do limite de cheque da venda não possua valor definido no cadastro de pessoa, deverá ser considerado o limite do perfil.
            //  deve ser calculado com base na pessoa determinante, ou no Cliente de CPF da venda, ou na pessoa informada na consulta, impreterivelmente nessa ordem.
            List<Data.Cheque> chequesEmAberto = null;
            List<ChequeDevolvido> chequesDevolvidos = null;

            // When the current sale already has a determinant for cheque credit, that party's
            // stored lists are used as they are and pessoa is ignored. If the determinant's type
            // is neither Cliente nor Pessoa, both lists stay null.
            if (PDV.VendaAtual.SaldoCreditoChequeDeterminante != null)
            {
                if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Cliente)
                {
                    chequesEmAberto = PDV.VendaAtual.Cliente.ChequesEmAberto;
                    chequesDevolvidos = PDV.VendaAtual.Cliente.ChequesDevolvidos;
                }
                else if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Pessoa)
                {
                    chequesEmAberto = PDV.VendaAtual.Conveniado.ChequesEmAberto;
                    chequesDevolvidos = PDV.VendaAtual.Conveniado.ChequesDevolvidos;
                }
            }
            else
            {
                // Without a determinant, lists already loaded by RecuperarChequesPendentesESaldo
                // are reused; otherwise both are queried with the wait message shown.
                if (pessoa != null && pessoa.SaldoCreditoChequeConsultado)
                {
                    chequesEmAberto = pessoa.ChequesEmAberto;
                    chequesDevolvidos = pessoa.ChequesDevolvidos;
                }
                else
                {
                    chequesEmAberto = ConsultarChequesEmAbertoCliente(cpf_cnpj, true);
                    chequesDevolvidos = ConsultarChequesDevolvidosCliente(cpf_cnpj, true);
                }
            }

            //Caso ainda não tenha buscado cheques dev. relacionados ao CPF/CNPJ do titular do cheque atual, busca cheques dev.
            //relacionados ao CPF/CNPJ do titular do cheque atual para considerar o novo cheque na soma de valores abaixo
            if (cpf_cnpj != cpf_cnpj_TitularCheque)
            {
                // When the queried document is not the titular's, the titular's returned cheques
                // are appended, so a cheque from a titular with returned cheques is still flagged.
                // Open cheques are not merged this way.
                List<ChequeDevolvido> chequesDevolvidosTitular = ConsultarChequesDevolvidosCliente(cpf_cnpj_TitularCheque, true);
                if (!chequesDevolvidosTitular.IsNullOrEmpty())
                    chequesDevolvidos = (chequesDevolvidos ?? new List<ChequeDevolvido>()).Concat(chequesDevolvidosTitular).ToList();
            }

            // A null open list counts as zero cheques.
            int qtdCheques = chequesEmAberto != null ? chequesEmAberto.Count : 0;
            // A maximum of zero or less in QuantidadeMaximaChequesEmAberto disables the count
            // check below.
            int qtdLimiteCheques = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeMaximaChequesEmAberto));

            double limiteCredCheque = 0;
            // Double.MinValue marks the balance as not yet known; it is replaced below either by
            // the sale's stored balance or by the computed one.
            double saldoCredCheque = Double.MinValue;
            bool exibirLimitePerfil = true;
            
            // Within a started sale with a determinant, the balance comes from the determinant's
            // ValorSaldo instead of being recomputed, and the limit for messages is read from the
            // sale's client or partner. Outside that case, the limit is the titular person's own,
            // but only when that person is registered with an Id above zero.
            if (PDV.VendaAtual.Iniciada && PDV.VendaAtual.SaldoCreditoChequeDeterminante != null)
            {
                saldoCredCheque = PDV.VendaAtual.SaldoCreditoChequeDeterminante.ValorSaldo;

                if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Cliente)
                    limiteCredCheque = PDV.VendaAtual.Cliente.ParametroLimiteCreditoCheque.GetValueOrDefault();
                else if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Pessoa)
                    limiteCredCheque = PDV.VendaAtual.Conveniado.ParametroLimiteCreditoCheque.GetValueOrDefault();

                // In this combination exibirLimitePerfil is cleared, and the limit amount is
                // omitted from the limit messages.
                if (PDV.VendaAtual.SaldoCreditoChequeDeterminante != null && 
                    PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Cliente &&
                    pessoaVenda != null && pessoaVenda is Data.Conveniado)
                    exibirLimitePerfil = false;
            }
            else if (pessoaTitularCheque != null && pessoaTitularCheque.Id > 0)
                limiteCredCheque = pessoaTitularCheque.ParametroLimiteCreditoCheque.GetValueOrDefault();
            
            // A zero or missing personal limit falls back to the LimiteCreditoCheque profile
            // value.
            if (limiteCredCheque <= 0)
                limiteCredCheque = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimiteCreditoCheque));

            double valorChequesDevolvidosDestaEmpresa = 0;
            double valorChequesDevolvidosOutrasEmpresas = 0;

            // Returned cheques are split by company: those whose IdEmpresa equals this
            // registration's IdEmpresa, and all others.
            if (!chequesDevolvidos.IsNullOrEmpty())
            {
                valorChequesDevolvidosDestaEmpresa = obterTotalChequesDevolvidosDestaEmpresa(chequesDevolvidos);
                valorChequesDevolvidosOutrasEmpresas = obterTotalChequesDevolvidosOutrasEmpresas(chequesDevolvidos);
            }

            double somaValorTotalCheques = ObterTotalCheques(chequesEmAberto);
            double somaValorTotalChequesDev = ObterTotalChequesDevolvidos(chequesDevolvidos);
            
            // Computed only when no sale balance was taken. With a limit of 500, open cheques of
            // 200 and 150 and nothing returned, the balance is 150.
            if (saldoCredCheque == Double.MinValue)
                saldoCredCheque = Math.Round(limiteCredCheque - somaValorTotalCheques - somaValorTotalChequesDev, 2);

            // Negative balances are clamped to zero before the messages are chosen.
            if (saldoCredCheque < 0)
                saldoCredCheque = 0;

            TiposResultadoConsultaCheque resultadoConsultaInterna = TiposResultadoConsultaCheque.SemOcorrencia;
            string mensagem = string.Empty;

            //Verifica cheques em aberto
            if (resultadoConsultaInterna == TiposResultadoConsultaCheque.SemOcorrencia && qtdCheques > 0)
            {
                // Open cheques only raise an alert, worded for one or several cheques with their
                // total; in the example above the message reports cheques totalling 350.
                if (qtdCheques > 1)
                    mensagem += string.Format("Existem cheques em aberto (totalizando {0:c})\r\n", somaValorTotalCheques);
                else
                    mensagem += string.Format("Existe um cheque em aberto ({0:c})\r\n", somaValorTotalCheques);

                resultadoConsultaInterna = TiposResultadoConsultaCheque.ComOcorrenciaAlerta;
            }
            
            //Verifica limite de crédito de cheques
            if (saldoCredCheque < 0)
            {
                mensagem += "Excedeu limite de crédito de cheques" +
                            (exibirLimitePerfil ? " (" + limiteCredCheque.ToString("c") + ")" : string.Empty) +
                            "\r\n";

                resultadoConsultaInterna = TiposResultadoConsultaCheque.ComOcorrenciaRegente;
            }
            else if (saldoCredCheque == 0)
            {
                // A balance of exactly zero, including a negative one clamped above, sets the
                // regente level. The limit amount is appended only while exibirLimitePerfil is
                // true.
                mensagem += "Atingiu limite de crédito de cheques" +
                            (exibirLimitePerfil ? " (" + limiteCredCheque.ToString("c") + ")" : string.Empty) +
                            "\r\n";

                resultadoConsultaInterna = TiposResultadoConsultaCheque.ComOcorrenciaRegente;
            }

            //Verifica número máximo de cheques em aberto
            if (qtdLimiteCheques > 0 && qtdCheques > qtdLimiteCheques)
            {
                // The count check uses a strict greater-than: with a maximum of 3, three open
                // cheques pass and a fourth triggers the message.
                mensagem += "Excedeu quantidade máxima de cheques em aberto (" + qtdLimiteCheques.ToString() + ")\r\n";
                resultadoConsultaInterna = TiposResultadoConsultaCheque.ComOcorrenciaRegente;
            }

            //Verifica cheques devolvidos
            if (valorChequesDevolvidosDestaEmpresa > 0)
            {
                // The count and the total for this company come from the same IdEmpresa filter,
                // which gives wording such as '2 cheques totalizando' or '1 cheque de'.
                int qtdChequesDevDestaEmpresa = obterQtdChequesDevolvidosDestaEmpresa(chequesDevolvidos);

                mensagem += string.Format("Consta na lista negra desta empresa ({0} cheque{1} {2} {3:c})\r\n", qtdChequesDevDestaEmpresa, 
                                                                                                                   qtdChequesDevDestaEmpresa > 1 ? "s" : string.Empty,
                                                                                                                   qtdChequesDevDestaEmpresa > 1 ? "totalizando" : "de",
                                                                                                                   valorChequesDevolvidosDestaEmpresa);
                resultadoConsultaInterna = TiposResultadoConsultaCheque.ComOcorrenciaRegente;
            }

            if (valorChequesDevolvidosOutrasEmpresas > 0)
            {
                // Returned cheques of other companies produce the network-wide message with the
                // same singular or plural wording.
                int qtdChequesDevOutrasEmpresas = obterQtdChequesDevolvidosOutrasEmpresas(chequesDevolvidos);

                mensagem += string.Format("Consta na lista negra da rede ({0} cheque{1} {2} {3:c})\r\n", qtdChequesDevOutrasEmpresas, 
                                                                                                          qtdChequesDevOutrasEmpresas > 1 ? "s" : string.Empty,
                                                                                                          qtdChequesDevOutrasEmpresas > 1 ? "totalizando" : "de",
                                                                                                          valorChequesDevolvidosOutrasEmpresas);
                resultadoConsultaInterna = TiposResultadoConsultaCheque.ComOcorrenciaRegente;
            }

            // ClienteCadastrado only reflects whether a person with a CPF/CNPJ was found among the
            // arguments.
            RetornoConsultaCheque retornoConsultaCheque = new RetornoConsultaCheque();
            retornoConsultaCheque.ClienteCadastrado = pessoa != null;
            retornoConsultaCheque.CPF_CNPJ = cpf_cnpj;
            retornoConsultaCheque.ResultadoConsultaInterna = resultadoConsultaInterna;
            retornoConsultaCheque.ChequesEmAberto = chequesEmAberto;
            retornoConsultaCheque.ChequesDevolvidos = chequesDevolvidos;
            #endregion
            
            // The external query fills its own fields on the same result object, which is why it
            // runs, by reference, before the message is finished.
            TratarConsultaChequeExterna(cpf_cnpj_TitularCheque, dataDepositoCheque, valorCheque, cmc7, ref retornoConsultaCheque);

            // An external restriction and an external error are never both reported; the
            // restriction wins when both flags are set.
            if (retornoConsultaCheque.ConsultaServicoExternoRetornouOcorrencia)
                mensagem += "Consta ocorrência na consulta " + retornoConsultaCheque.NomeServicoExterno + "\r\n";
            else if (retornoConsultaCheque.ErroConsultaServicoExterno)
                mensagem += "Houve um erro na consulta " + retornoConsultaCheque.NomeServicoExterno + "\r\n";

            // Every message line ends with CRLF, so the last one is trimmed to avoid a trailing
            // line break.
            if (!Util.IsNullOrTrimEmpty(mensagem) && mensagem.EndsWith("\r\n"))
                mensagem = mensagem.Substring(0, mensagem.Length - 2);

            retornoConsultaCheque.Mensagem = mensagem;

            // Every consultation is recorded with the employee, whether or not anything was found.
            HistoricoConsultaCheque.RegistrarConsultaRealizada(retornoConsultaCheque, funcionario);
            
            return retornoConsultaCheque;
        }

        /// <summary>
        /// Realiza as consultas do cheque em bases externas.
        /// </summary>        
        /// <param name="retornoConsultaCheque">Retorno da consulta interna</param>
        private static void TratarConsultaChequeExterna(string cpfCNPJ, DateTime dataDepositoCheque, double valorCheque, string cmc7, ref RetornoConsultaCheque retornoConsultaCheque)
        {
            // A deposit date before the till's movement date is moved to the movement date before
            // the external query.
            if (dataDepositoCheque < Sistema.UltimoCaixa.DataMovimento)
                dataDepositoCheque = Sistema.UltimoCaixa.DataMovimento;
                       
            // Only when the external service is enabled; otherwise the external fields keep their
            // defaults and no external text is added.
            if (Sistema.ConsultaChequesFederalChequeAtiva)
            {
                RetornoConsultaFederalCheque retornoConsultaFederalCheque = ConsultarFederalCheque(cpfCNPJ, dataDepositoCheque, valorCheque, cmc7);

                // A null reply, returned when the CPF/CNPJ has no digits, leaves the external
                // fields untouched.
                if (retornoConsultaFederalCheque != null)
                {
                    retornoConsultaCheque.CodigoProtocoloConsultaServicoExterno = retornoConsultaFederalCheque.ProtocoloConsulta;
                    retornoConsultaCheque.TipoResultadoConsultaServicoExterno = retornoConsultaFederalCheque.ResultadoNumericoConsulta;
                    retornoConsultaCheque.TextoRetornoConsultaServicoExterno = retornoConsultaFederalCheque.TextoRetorno;
                    // Only ComRestricao and ComCMC7 count as an occurrence. Erro sets the error
                    // flag instead, and any other result sets neither flag.
                    retornoConsultaCheque.ConsultaServicoExternoRetornouOcorrencia = retornoConsultaFederalCheque.Resultado == TiposResultadoConsultaFederalCheque.ComRestricao ||
                                                                                     retornoConsultaFederalCheque.Resultado == TiposResultadoConsultaFederalCheque.ComCMC7;
                    retornoConsultaCheque.NomeServicoExterno = "FEDERAL CHEQUE";
                    retornoConsultaCheque.ErroConsultaServicoExterno = retornoConsultaFederalCheque.Resultado == TiposResultadoConsultaFederalCheque.Erro;
                }
            }
        }
                
        /// <summary>
        /// Calcula o valor total dos cheques.
        /// </summary>
        /// <param name="listaCheques">Lista com cheques</param>
        /// <returns>Valor total dos cheques</returns>
        public static double ObterTotalCheques(List<Data.Cheque> listaCheques)
        {
            // A null list sums to zero. The sum is rounded to cents to drop floating-point noise
            // from adding many amounts.
            return listaCheques != null ? Math.Round(listaCheques.Sum(c => c.Valor), 2) : 0;
        }

        /// <summary>
        /// Total of returned cheques whose IdEmpresa equals this registration's company, rounded to
        /// cents. It has no null check; ConsultarCheque calls it only after checking that the list
        /// is not empty.
        /// </summary>
        private static double obterTotalChequesDevolvidosDestaEmpresa(List<ChequeDevolvido> listaCheques)
        {
            return Math.Round(listaCheques.Where(c => c.IdEmpresa == Sistema.Registro.IdEmpresa).Sum(c => c.Valor), 2);
        }

        /// <summary>
        /// Complement of the previous total: every returned cheque of any other company, rounded to
        /// cents.
        /// </summary>
        private static double obterTotalChequesDevolvidosOutrasEmpresas(List<ChequeDevolvido> listaCheques)
        {
            return Math.Round(listaCheques.Where(c => c.IdEmpresa != Sistema.Registro.IdEmpresa).Sum(c => c.Valor), 2);
        }

        /// <summary>
        /// Number of returned cheques of this company, zero for a null list; used only for the
        /// message wording.
        /// </summary>
        private static int obterQtdChequesDevolvidosDestaEmpresa(List<ChequeDevolvido> listaCheques)
        {
            if (listaCheques == null)
                return 0;

            return listaCheques.Where(c => c.IdEmpresa == Sistema.Registro.IdEmpresa).Count();
        }

        /// <summary>
        /// Number of returned cheques of other companies, zero for a null list.
        /// </summary>
        private static int obterQtdChequesDevolvidosOutrasEmpresas(List<ChequeDevolvido> listaCheques)
        {
            if (listaCheques == null)
                return 0;

            return listaCheques.Where(c => c.IdEmpresa != Sistema.Registro.IdEmpresa).Count();
        }

        /// <summary>
        /// Calcula o valor total dos cheques devolvidos.
        /// </summary>
        /// <param name="listaCheques">Lista com chequesDevolvidos</param>
        /// <returns>Valor total dos cheques devolvidos</returns>
        public static double ObterTotalChequesDevolvidos(List<ChequeDevolvido> listaCheques)
        {
            // Null gives zero, so callers may pass lists that were never loaded.
            if (listaCheques == null)
                return 0;

            return Math.Round(listaCheques.Sum(c => c.Valor), 2);
        }

        /// <summary>
        /// Solicita seleção de cheques de terceiros para quitação de clientes.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> SolicitarSelecaoChequesTerceirosParaQuitacao(double valorTotalEsperado, 
                                                                                                     string mensagemTela, 
                                                                                                     out bool erroConsultaChequesPFWin)
        {
            // The wait message is hidden before any dialog, so the error and empty-result messages
            // do not appear over the status.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando cheques");

            // The out flag separates a failed query from an empty result. Both return null here,
            // but only a failure sets the flag, and the query has already shown its own error.
            List<DocumentoQuitacaoPostoFacil> chequesEmAberto = RecuperarChequesPreAVistaPFWin(out erroConsultaChequesPFWin);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (erroConsultaChequesPFWin)
                return null;

            if (Util.IsNullOrEmpty(chequesEmAberto))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque em aberto foi encontrado.", TiposMensagem.MensagemInformacao);
                return null;
            }

            // Each column's Propriedade must name a property of DocumentoQuitacaoPostoFacil as
            // filled by RecuperarChequesPreAVistaPFWin.
            List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Data Mov.", Propriedade = "DataMovimento", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Decimal });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Banco", Propriedade = "Banco", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Inteiro });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Agência", Propriedade = "Agencia", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Inteiro });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Conta Corrente", Propriedade = "ContaCorrente", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Inteiro });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Núm. Cheque", Propriedade = "NumeroDocumento", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Inteiro });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Titular", Propriedade = "Usuario", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Texto });

            // The selection screen receives the expected total and the question asked when the
            // operator cancels; a null Conteudo is treated as no selection.
            object retorno = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao("Cheques de Terceiros em Aberto",
                                                                                  colunasGrid,
                                                                                  chequesEmAberto,                                                                                                                                            
                                                                                  mensagemTela,
                                                                                  false,
                                                                                  true,
                                                                                  valorTotalEsperado,
                                                                                  "Deseja realmente cancelar o troco com cheques de terceiros?").Conteudo;

            if (retorno == null)
            {
                return null;
            }
            else
            {
                // The screen returns untyped objects, and each is cast back to
                // DocumentoQuitacaoPostoFacil; the foreach cast throws if any item is of another
                // type.
                List<object> chqs = (List<object>)retorno;
                List<DocumentoQuitacaoPostoFacil> chqsRetorno = new List<DocumentoQuitacaoPostoFacil>();
                foreach (DocumentoQuitacaoPostoFacil chq in chqs)
                    chqsRetorno.Add(chq);

                return chqsRetorno;
            }
        }

        /// <summary>
        /// Solicita seleção de cheques próprios para quitação de contas a pagar.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> SolicitarSelecaoChequesPropriosParaQuitacao(double valorTotalEsperado, 
                                                                                                    string mensagemTela, 
                                                                                                    out bool erroConsultaChequesPFWin)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando cheques");

            // Own change cheques are read with the configured row limit, no total count, and error
            // and wait messages enabled.
            List<DocumentoQuitacaoPostoFacil> chequesEmAberto = RecuperarChequesPropriosPFWin(out erroConsultaChequesPFWin, true, true);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (erroConsultaChequesPFWin)
                return null;

            if (Util.IsNullOrEmpty(chequesEmAberto))
            {
                // An empty result here means no pending change cheques matched the back-office
                // filters.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem Cheques Troco pendentes.", TiposMensagem.MensagemInformacao);
                return null;
            }
            
            List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
            // The account code and description come from the account table joined in
            // RecuperarChequesPropriosPFWin, so a cheque without a matching account shows them
            // empty.
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Cod", Propriedade = "IdContaCorrente", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Inteiro });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Conta Corrente", Propriedade = "DescricaoContaCorrente", LarguraMinima = 120, TipoCampo = TiposCampoPesquisa.Texto });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Núm. Cheque", Propriedade = "NumeroDocumento", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Inteiro });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Decimal });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Depósito", Propriedade = "DataDepositoTela", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Data });
            colunasGrid.Add(new ColunaGridSelecao { Descricao = "Nome do Favorecido", Propriedade = "NomeFavorecido", LarguraMinima = 260, TipoCampo = TiposCampoPesquisa.Texto });

            object retorno = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao("Cheques Próprios em Aberto",
                                                                                  colunasGrid,
                                                                                  chequesEmAberto,
                                                                                  mensagemTela,                                                                                  
                                                                                  false,
                                                                                  true,
                                                                                  valorTotalEsperado,
                                                                                  "Deseja realmente cancelar o troco com cheques próprios?",
                                                                                  false,
                                                                                  null,
                                                                                  true,
                                                                                  true).Conteudo;

            if (retorno == null)
            {
                return null;
            }
            else
            {
                List<object> chqs = (List<object>)retorno;
                List<DocumentoQuitacaoPostoFacil> chqsRetorno = new List<DocumentoQuitacaoPostoFacil>();
                foreach (DocumentoQuitacaoPostoFacil chq in chqs)
                    chqsRetorno.Add(chq);

                return chqsRetorno;
            }
        }

        /// <summary>
        /// Recupera no PFWin os cheques que estão pré-a-vista e estão pendentes (não estão vinculados a nenhuma quitação) a partir da 
        /// data limite.
        /// </summary>
        /// <returns>Lista com os cheques</returns>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPreAVistaPFWin(out bool erroConsulta)
        {
            // Reads this company's third-party cheques that are not yet linked to a payment
            // receipt, newest first, capped at 800 rows by the first clause. A failed query logs,
            // tells the operator, sets erroConsulta and returns null. An empty answer returns an
            // empty list. A failure while reading rows is reported, but the rows read so far are
            // returned with erroConsulta false.
            DataSet ds = null;
            erroConsulta = false;

            try
            {
                //1338984, 02/01/2014
                //Alterado senso/ordem (order by) de busca de dados dos cheques, em razão de poder existir cheques anteriores a outros cheques, onde os cheques não são inseridos em
                //sequência ("nem todos são mais antigos que outros"). No caso de haver limite de cheques consultados, esse comando passa a interromper a busca muito antes de 
                //encontrar cheques mais antigos do que o último listado - hoje em dia sempre mostra os cheques em ordem decrescente de data de inclusão.
                string comando = string.Format(@"
                                        select
                                        first 800
                                        ch.empresa_id,
                                        ch.cheque_pre_avista_id,
                                        ch.dat_movimento,
                                        ch.val_cheque,
                                        ch.nom_titular,
                                        ch.banco_id,
                                        ch.num_agencia,
                                        ch.num_conta_corrente,
                                        ch.num_cheque,
                                        ch.NUM_CPF_CNPJ
                                        from cheque_pre_avista ch
                                        where
                                        ch.empresa_id={0}
                                        and ch.recibo_pag_cheque_id is null
                                        order by ch.dat_movimento desc, ch.turno_id desc", Sistema.IdEmpresa);

                // The SQL runs on the back office through PDV.ComunicacaoRetaguarda, and the rows
                // come back in the first table of a DataSet.
                ds = PDV.ComunicacaoRetaguarda.ObterDados(comando);
            }
            catch (Exception ex)
            {
                string exceptionCompleta = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.PosTo, "ERRO na Quitação (3): " + exceptionCompleta);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os cheques em aberto no servidor.\r\n\r\nVerifique a conexão e tente novamente.",
                                                                    TiposMensagem.ErroCritico);

                erroConsulta = true;
                return null;
            }

            List<DocumentoQuitacaoPostoFacil> chequesEmAberto = new List<DocumentoQuitacaoPostoFacil>();

            // Any empty shape of the answer, from a null DataSet to a table without rows or
            // columns, is treated as no cheques rather than as an error.
            if (ds == null || ds.IsEmpty() || ds.Tables.IsNullOrEmpty() || ds.Tables[0].Rows.IsNullOrEmpty() || ds.Tables[0].Columns.IsNullOrEmpty())
                return chequesEmAberto;

            try
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    DocumentoQuitacaoPostoFacil chq = new DocumentoQuitacaoPostoFacil();
                    // DataRow lookups by column name ignore case, so the mixed-case names here
                    // match the lowercase select list. The date and the value are cast directly,
                    // so a NULL or differently typed column throws and ends the loop through the
                    // catch below.
                    chq.DataMovimento = (DateTime)dr["dat_movimento"];
                    chq.ValorTotal = (decimal)dr["VAL_CHEQUE"];
                    chq.Usuario = dr["NOM_TITULAR"].ToString();
                    chq.Banco = dr["BANCO_ID"].ToString();
                    chq.Agencia = dr["NUM_AGENCIA"].ToString();
                    chq.ContaCorrente = dr["NUM_CONTA_CORRENTE"].ToString();
                    chq.NumeroDocumento = dr["NUM_CHEQUE"].ToString();
                    // The ids go through ToString and Util.ToInt32 instead of a direct cast,
                    // so they do not depend on the numeric type the driver returns.
                    chq.IdEmpresa = Util.ToInt32(dr["empresa_id"].ToString());
                    chq.IdDocumento = Util.ToInt32(dr["cheque_pre_avista_id"].ToString());
                    chq.CPFCNPJ = dr["NUM_CPF_CNPJ"].ToString();
                    // CHQ_PAV tags the row as coming from cheque_pre_avista; own cheques use the
                    // same IdDocumento field with a different tag.
                    chq.Documento = "CHQ_PAV";
                    chequesEmAberto.Add(chq);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.PosTo, "ERRO na consulta de cheques em aberto no PFWin: " + Util.GetExceptionDetails(ex));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve uma falha na consulta dos cheques. Se o erro persistir, entre em contato com o suporte técnico.", TiposMensagem.ErroCritico);
            }

            return chequesEmAberto;
        }

        /// <summary>
        /// Recupera os cheques próprios em aberto (pendentes) não vinculados a nenhuma quitação.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPropriosPFWin(out bool erroConsulta, bool mostrarMsgErro, bool mostrarMsgProcessando)
        {
            // The count and sum outputs are discarded: this overload only wants the list, limited
            // to Sistema.QtdChequesTrocoConsultadosPFWin rows.
            int qtdTotalChequesPendentes;
            double somaValorChequesPendentes;

            return RecuperarChequesPropriosPFWin(out erroConsulta, mostrarMsgErro, mostrarMsgProcessando, Sistema.QtdChequesTrocoConsultadosPFWin, false, out qtdTotalChequesPendentes, out somaValorChequesPendentes);
        }

        /// <summary>
        /// Recupera os cheques próprios em aberto (pendentes) não vinculados a nenhuma quitação.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPropriosPFWin(out bool erroConsulta, bool mostrarMsgErro, bool mostrarMsgProcessando, int qtdLimiteChequesRetornados, bool consultarQtdTotalChequesPendentes, out int qtdTotalChequesPendentes, out double somaValorChequesPendentes)
        {
            // Passing null for the cheque number leaves the query unfiltered by number.
            return RecuperarChequesPropriosPFWin(out erroConsulta, mostrarMsgErro, mostrarMsgProcessando, qtdLimiteChequesRetornados, consultarQtdTotalChequesPendentes, out qtdTotalChequesPendentes, out somaValorChequesPendentes, null);
        }

        /// <summary>
        /// Recupera os cheques próprios em aberto (pendentes) não vinculados a nenhuma quitação.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPropriosPFWin(out bool erroConsulta, bool mostrarMsgErro, bool mostrarMsgProcessando, int qtdLimiteChequesRetornados, bool consultarQtdTotalChequesPendentes, out int qtdTotalChequesPendentes, out double somaValorChequesPendentes, int? numeroChequeSolicitado)
        {
            // Builds one WHERE clause and uses it for the limited select of cheques. When asked,
            // it also uses it for a second statement that counts and sums every matching cheque
            // regardless of the limit. Query errors set erroConsulta and return null. Errors while
            // mapping rows keep the rows read so far.
            if (mostrarMsgProcessando)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando cheques troco pendentes");
            
            if (Util.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.PosTo, "Consultando cheques troco pendentes");
            
            DataSet ds = null;
            erroConsulta = false;
            qtdTotalChequesPendentes = 0;
            somaValorChequesPendentes = 0;

            try
            {
                // Own cheques qualify when tipo is 'T', the cheque is still pending and it is not
                // cancelled.
                string condicoesSelectCheques = @" where
                                        ch.tipo='T' 
                                        and ch.sn_pendente='S'
                                        AND ch.sn_cancelado='N'";

                // With the PermitirAvistaApenasChequeProprioPDV profile set to lowercase 's', only
                // cheques issued by this terminal are listed.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirAvistaApenasChequeProprioPDV) == "s")
                    condicoesSelectCheques += " AND ch.PDV_ID=" + Sistema.NumeroTerminal.ToString();

                // The company filter applies only when IdEmpresaContasCorrentes is zero; otherwise
                // cheques of every company are listed.
                if (Sistema.Registro.IdEmpresaContasCorrentes == 0)
                    condicoesSelectCheques += string.Format(@" AND ch.empresa_id={0}", Sistema.IdEmpresa);

                // Only cheques included within PeriodoEmMesesChequesTrocoConsultadosPFWin months
                // before the till's movement date are read. With a period of 6, a movement on the
                // 15th of a month gives a cutoff on the 15th six months earlier, written as
                // yyyy-MM-dd.
                condicoesSelectCheques += string.Format(@" AND ch.dat_inclusao >= '{0:yyyy-MM-dd}'", Sistema.UltimoCaixa.DataMovimento.AddMonths(-Sistema.PeriodoEmMesesChequesTrocoConsultadosPFWin));

                // A requested number is compared after casting the stored cheque number to
                // integer, so leading zeros in the stored text do not matter.
                if (numeroChequeSolicitado.HasValue)
                    condicoesSelectCheques += string.Format(" AND cast(ch.num_cheque as integer) = {0}", numeroChequeSolicitado.GetValueOrDefault());

                // The first clause caps the rows at qtdLimiteChequesRetornados. The account is
                // left-joined on both the account id and the account's company, so a cheque
                // without a matching account still appears, with empty bank fields.
                string comandoSelectCheques = string.Format(@"
                                        select
                                        first {0}
                                        ch.empresa_id,
                                        ch.cheque_emitido_id,
                                        ch.dat_movimento,
                                        ch.val_total,
                                        ch.nominal,
                                        cc.banco_id,
                                        cc.num_agencia,
                                        cc.num_conta_corrente,
                                        ch.num_cheque,
                                        ch.conta_corrente_id,
                                        ch.pdv_id,
                                        ch.dat_inclusao,
                                        cc.descricao as conta_corrente_descr
                                        from cheque_emitido ch
                                        left join conta_corrente cc on cc.conta_corrente_id = ch.conta_corrente_id and cc.empresa_id = ch.empresa_conta_corrente_id
                                        {1}", qtdLimiteChequesRetornados, condicoesSelectCheques);


                // The OrdenacaoChequesTrocoConsultadosPFWin setting chooses the order: inclusion
                // date newest first, inclusion date oldest first, or, by default, movement date
                // and shift newest first with cheque number ascending within them.
                if (Sistema.OrdenacaoChequesTrocoConsultadosPFWin == (int)TipoOrdemExibicaoPainelTrocosChequesConsultadosPFWin.DataInclusaoDesc)
                    comandoSelectCheques += " order by ch.dat_inclusao desc";
                else if (Sistema.OrdenacaoChequesTrocoConsultadosPFWin == (int)TipoOrdemExibicaoPainelTrocosChequesConsultadosPFWin.DataInclusaoAsc)
                    comandoSelectCheques += " order by ch.dat_inclusao asc";
                else
                    comandoSelectCheques += " order by ch.dat_movimento desc, ch.turno_id desc, ch.num_cheque asc";

                string comandoSQL = comandoSelectCheques;

                // The count and sum use the same conditions but no row limit. They are sent as a
                // second statement after the back office's command separator and come back as the
                // DataSet's second table.
                if (consultarQtdTotalChequesPendentes)
                {
                    comandoSQL += PDV.ComunicacaoRetaguarda.SeparadorComandos;

                    comandoSQL += "SELECT COUNT(*), SUM(ch.val_total) FROM cheque_emitido ch " + condicoesSelectCheques;
                }

                ds = PDV.ComunicacaoRetaguarda.ObterDados(comandoSQL);
            }
            catch (Exception ex)
            {
                string exceptionCompleta = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.PosTo, "ERRO na Quitação (3): " + exceptionCompleta);

                if (mostrarMsgErro)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os cheques em aberto no servidor.\r\n\r\nVerifique a conexão e tente novamente.",
                                                                        TiposMensagem.ErroCritico);
                }

                erroConsulta = true;
                return null;
            }

            List<DocumentoQuitacaoPostoFacil> chequesEmAberto = new List<DocumentoQuitacaoPostoFacil>();

            // An empty answer returns an empty list and hides the wait message when this call
            // showed it.
            if (ds == null || ds.IsEmpty() || ds.Tables.IsNullOrEmpty() || ds.Tables[0].Rows.IsNullOrEmpty() || ds.Tables[0].Columns.IsNullOrEmpty())
            {
                if (mostrarMsgProcessando)
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                return chequesEmAberto;
            }

            try
            {
                Util.GerarLog(TiposLog.PosTo, "Preenche campos no DataSet com informações de cheques em aberto");

                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    DocumentoQuitacaoPostoFacil chq = new DocumentoQuitacaoPostoFacil();
                    // Account fields come from the left join, so they may be empty for a cheque
                    // whose account did not match.
                    chq.IdContaCorrente = Util.ToInt32(dr["conta_corrente_id"].ToString());
                    chq.DescricaoContaCorrente = dr["conta_corrente_descr"].ToString();
                    chq.ValorTotal = (decimal)dr["val_total"];
                    chq.Usuario = dr["nominal"].ToString();
                    chq.Banco = dr["BANCO_ID"].ToString();
                    chq.Agencia = dr["NUM_AGENCIA"].ToString();
                    chq.ContaCorrente = dr["NUM_CONTA_CORRENTE"].ToString();
                    chq.NumeroDocumento = dr["NUM_CHEQUE"].ToString();
                    chq.IdEmpresa = Util.ToInt32(dr["empresa_id"].ToString());
                    chq.IdDocumento = Util.ToInt32(dr["cheque_emitido_id"].ToString());
                    chq.NumeroPDV = Util.ToInt32(dr["pdv_id"].ToString());                    

                    // The inclusion date is optional: a value that fails to convert leaves
                    // DataInclusao at its default, and the cheque is still listed.
                    try
                    {                                                
                        chq.DataInclusao = Util.ToDateTime(dr["dat_inclusao"].ToString());
                    }
                    catch
                    {
                    }
                    // CHQ_EMIT marks rows from cheque_emitido, as opposed to third-party rows
                    // tagged CHQ_PAV.
                    chq.Documento = "CHQ_EMIT";
                    chequesEmAberto.Add(chq);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.PosTo, "ERRO na consulta de cheques em aberto no PFWin: " + Util.GetExceptionDetails(ex));

                if (mostrarMsgErro)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve uma falha na consulta dos cheques. Se o erro persistir, entre em contato com o suporte técnico.",
                                                                        TiposMensagem.ErroCritico);
                }
            }

            if (consultarQtdTotalChequesPendentes)
            {
                // The totals are read only when the second table exists with at least one row and
                // two columns; otherwise both outputs stay at zero.
                if (ds.Tables.Count > 1 && !ds.Tables[1].Rows.IsNullOrEmpty() && (ds.Tables[1].Columns != null && ds.Tables[1].Columns.Count >= 2))
                {
                    qtdTotalChequesPendentes = Util.ToInt32(ds.Tables[1].Rows[0][0].ToString());
                    somaValorChequesPendentes = Util.ToDouble(ds.Tables[1].Rows[0][1].ToString().Replace(",", "."));
                }
            }

            if (mostrarMsgProcessando)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return chequesEmAberto;
        }

        /// <summary>
        /// Consulta Federal Cheque.
        /// </summary>
        /// <param name="cpfCnpj">Número do CPF/CNPJ do cliente para consulta</param>
        /// <param name="dataDepositoCheque">Data de depósito do cheque</param>
        /// <param name="valorCheque">Valor do cheque</param>
        /// <param name="cmc7">CMC7 do cheque</param>
        /// <returns>Resultado numérico da consulta</returns>
        /// <remarks>Valores de retorno e seus significados:<br/>
        /// 0: Sem restrição<br/>
        /// 1: Com restrição ao CPF/CNPJ informado.<br/>
        /// 2: Com restrição, mas sem a informação do CMC7 do cheque.<br/>
        /// 3: Com restrição e com a informação do CMC7 do cheque.<br/>
        /// 9: Erro na consulta.</remarks>
        public static RetornoConsultaFederalCheque ConsultarFederalCheque(string cpfCnpj, DateTime dataDepositoCheque, double valorCheque, string cmc7)
        {
            // Only digits are kept, so a formatted CPF/CNPJ and a bare one give the same query. A
            // document with no digits returns null before any status message or service call.
            cpfCnpj = Util.ObterApenasNumeros(cpfCnpj);

            if (Util.IsNullOrTrimEmpty(cpfCnpj))
                return null;

            // Credentials come from the system registration; missing values become empty text, and
            // the user code is whatever Util.ToInt32 makes of its text.
            string codigoCliente = Sistema.Registro.CodigoClienteFederalCheque ?? String.Empty;
            int codigoUsuario = Util.ToInt32(Sistema.Registro.CodigoUsuarioFederalCheque ?? String.Empty);
            string senhaUsuario = Sistema.Registro.SenhaUsuarioFederalCheque ?? String.Empty;
            // The CMC7 line is also reduced to digits and may be empty.
            cmc7 = Util.ObterApenasNumeros(cmc7 ?? String.Empty);


            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando Federal Cheque");

            string retorno = String.Empty;
            bool erro = false;

            // Up to three attempts, stopping at the first call that does not throw. Before a retry
            // the cached client is dropped and the thread sleeps ten times 100 ms, one second in
            // all, so the next attempt builds a new client. The client lives in a static field and
            // is otherwise reused across calls.
            for(int tentativa=1;tentativa<=3;tentativa++)
            {
                erro = false;

                //Se for tentativa de reenvio, coloca o programa dormir por determinado tempo antes de tentar enviar o novamente,
                //estabelecendo uma nova conexão.
                try
                {
                    if(tentativa > 1)
                    {
                        //Coloca pra dormir pra tentar novamente
                        clientFederalCheque = null;

                        for (int i = 1; i <= 10; i++)
                            Thread.Sleep(100);
                    }

                    if (clientFederalCheque == null)
                        clientFederalCheque = new WebServiceSoapClient();

                    Util.GerarLog(TiposLog.PosTo, "Executando consulta Federal Cheque (tentativa " + tentativa + "): " +
                                                       string.Format("CodCliente: {0}, CodUsuario: {1}, CPF/CNPJ: {2}, DataDepositoCheque: {3:dd/MM/yyyy}, Valor: {4:c}, CMC7: {5}",
                                                       codigoCliente, codigoUsuario, cpfCnpj, dataDepositoCheque, valorCheque, cmc7));

                    // The reply is a single fixed-layout string; the four trailing integer
                    // arguments are passed unchanged on every call.
                    retorno = clientFederalCheque.Consultar(codigoCliente, codigoUsuario, senhaUsuario, cpfCnpj, dataDepositoCheque, valorCheque, cmc7, 1, 2, 1, 3);

                    Util.GerarLog(TiposLog.PosTo, "Resposta Federal Cheque: " + retorno);
                }
                catch(Exception e)
                {
                    erro = true;
                    string eCompleta = Util.GetExceptionDetails(e);
                    Util.GerarLog(TiposLog.PosTo, string.Format("ERRO na consulta FEDERAL CHEQUE (tentativa {0}): {1}", tentativa, eCompleta));
                }

                //Verifica se houve erro
                if (!erro)
                    break;
            }

            // The reply is parsed by position: characters 0 to 9 are the protocol, character 10 is
            // the result digit, characters 11 to 14 give the length of the notice text, and the
            // notice starts at character 15. A reply with a ten-character protocol, then 1, then
            // 0020 yields result 1 and a 20-character notice. Replies of 14 characters or fewer,
            // including the empty string left when every attempt failed, become Erro with a
            // connection message.
            RetornoConsultaFederalCheque consultaFederal = new RetornoConsultaFederalCheque();

            if(retorno.Length > 14)
            {
                consultaFederal.ProtocoloConsulta = retorno.Substring(0, 10);

                string resultado = retorno.Substring(10, 1);
                
                consultaFederal.ResultadoNumericoConsulta = Util.ToInt32(resultado);

                TiposResultadoConsultaFederalCheque res;

                // Enum.TryParse accepts any numeric string, including values with no named member,
                // so Desconhecida is set only when the result character is not a number.
                if (!Enum.TryParse(resultado, out res))
                    res = TiposResultadoConsultaFederalCheque.Desconhecida;

                consultaFederal.Resultado = res;                

                int tamanhoAviso = Util.ToInt32(retorno.Substring(11, 4));
                // Line endings are normalised to CRLF before the notice is cut out by its declared
                // length, and a CR or LF left at the end by that cut is removed below.
                consultaFederal.TextoRetorno = retorno.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n").Substring(15, tamanhoAviso);

                if (consultaFederal.TextoRetorno.EndsWith("\n"))
                    consultaFederal.TextoRetorno = consultaFederal.TextoRetorno.Substring(0, consultaFederal.TextoRetorno.Length - 1);

                if (consultaFederal.TextoRetorno.EndsWith("\r"))
                    consultaFederal.TextoRetorno = consultaFederal.TextoRetorno.Substring(0, consultaFederal.TextoRetorno.Length - 1);
            }
            else
            {
                consultaFederal.Resultado = TiposResultadoConsultaFederalCheque.Erro;
                consultaFederal.TextoRetorno = "Não foi possível realizar a consulta FEDERAL CHEQUE.\r\nVerifique a conexão com a Internet";
            }


            // When the last attempt threw, the result is Erro whatever was parsed above.
            if (erro)
                consultaFederal.Resultado = TiposResultadoConsultaFederalCheque.Erro;


            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return consultaFederal;
        }

        /// <summary>
        /// Accepts deposit dates from the till's movement date up to 90 days after it, both ends
        /// included; for a movement on 1 March the last valid day is 30 May. apresentarMsg only
        /// decides whether the reason is shown; the returned result is the same either way.
        /// </summary>
        public static bool ValidarDataDepositoChequeTrocoProprio(DateTime data, bool apresentarMsg)
        {
            if (data.Date < Sistema.UltimoCaixa.DataMovimento)
            {
                if (apresentarMsg)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data de depósito não pode ser anterior à data de movimento do caixa atual", TiposMensagem.Alerta);
                
                return false;
            }
            
            DateTime maxDataDeposito = Sistema.UltimoCaixa.DataMovimento.AddDays(90); //90 é a margem estipulada pelo BACEN

            if (data.Date > maxDataDeposito.Date)
            {
                if (apresentarMsg)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("A data de depósito deve ser no máximo {0:dd/MM/yyyy} (90 dias)", maxDataDeposito), TiposMensagem.Alerta);
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// A name made only of spaces is rejected like a missing one; apresentarMsg only decides
        /// whether the operator is told.
        /// </summary>
        public static bool ValidarNomeFavorecidoChequeTrocoProprio(string nome, bool apresentarMsg)
        {
            if (Util.IsNullOrTrimEmpty(nome))
            {
                if (apresentarMsg)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O nome do favorecido deve ser informado", TiposMensagem.Alerta);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the page of a change cheque as text lines positioned by the account's print
        /// layout, for a dot-matrix printer. Layout coordinates are 1-based line and column
        /// numbers, which incluirCampoImpressao writes into a fixed array that is joined with CRLF
        /// at the end.
        /// </summary>
        private static string montarTextoImpressaoChequeTroco(ChequeEmitido chequeTroco, LayoutImpressaoCheque layout)
        {
            int qtdLinhas = layout.NumeroLinhas;
            // A layout declaring fewer than 15 lines is printed on 20 lines instead.
            if (qtdLinhas < 15) //Min.: Recuo antes (10) + 4 linhas campos + 1 linha data + 5 linhas rodapé
                qtdLinhas = 20;
            
            string[] linhasImpressao = new string[qtdLinhas];

            //VALOR (NÚMEROS)
            incluirCampoImpressao(ref linhasImpressao, layout.ValorY, layout.ValorX, string.Format("#{0:0.00}#", chequeTroco.ValorTotal));

            //VALOR (EXTENSO)
            string valorExtenso = Util.ObterValorPorExtenso(chequeTroco.ValorTotal);
            // The amount in words is split into pieces no wider than the first field; only the
            // first piece goes on the first line.
            List<string> linhasValorExtenso = Util.DividirTextoEmLinhas(valorExtenso, (int)layout.Extenso1Tamanho);
            string linhaValorExtenso1 = linhasValorExtenso[0];
            // When the whole amount fits on the first line, it gets a space and is then padded
            // with asterisks to the full width. With a width of 50 and 30 characters of text, the
            // line becomes 31 characters plus 19 asterisks.
            if (linhaValorExtenso1.Length < layout.Extenso1Tamanho && linhasValorExtenso.Count == 1)
                linhaValorExtenso1 = (linhaValorExtenso1 + " ").PadRight((int)layout.Extenso1Tamanho, '*');

            incluirCampoImpressao(ref linhasImpressao, layout.Extenso1Y, layout.Extenso1X, linhaValorExtenso1);

            string linhaValorExtenso2 = string.Empty;
            // Everything after the first piece is joined with spaces into the second line and then
            // cut to the second field's width, so text longer than both fields is truncated.
            if (linhasValorExtenso.Count > 1)
            {
                if (linhasValorExtenso.Count > 2)
                    linhaValorExtenso2 = string.Join(" ", linhasValorExtenso.GetRange(1, linhasValorExtenso.Count - 1));
                else
                    linhaValorExtenso2 = linhasValorExtenso[1];
            }

            linhaValorExtenso2 = Util.SubstringEx(linhaValorExtenso2, (int)layout.Extenso2Tamanho);
            // A short second line is padded with asterisks, after a separating space when it has
            // text; an empty second line becomes a full row of asterisks.
            if (linhaValorExtenso2.Length < layout.Extenso2Tamanho)
            {
                if (linhaValorExtenso2.Length > 0)
                    linhaValorExtenso2 += " ";

                linhaValorExtenso2 = linhaValorExtenso2.PadRight((int)layout.Extenso2Tamanho, '*');
            }

            incluirCampoImpressao(ref linhasImpressao, layout.Extenso2Y, layout.Extenso2X, linhaValorExtenso2);

            //NOMINAL
            if (!Util.IsNullOrTrimEmpty(chequeTroco.Nominal))
                incluirCampoImpressao(ref linhasImpressao, layout.NominalY, layout.NominalX, chequeTroco.Nominal);

            //CIDADE
            incluirCampoImpressao(ref linhasImpressao, layout.CidadeY, layout.CidadeX, Sistema.Registro.Cidade);

            //DATA
            incluirCampoImpressao(ref linhasImpressao, layout.DiaY, layout.DiaX, chequeTroco.DataMovimento.Day.ToString("00"));
            // Day as two digits, month by its name from Util.ObterDescricaoMes and year as
            // four digits, each at its own layout position and all taken from the cheque's
            // movement date.
            incluirCampoImpressao(ref linhasImpressao, layout.MesY, layout.MesX, Util.ObterDescricaoMes(chequeTroco.DataMovimento.Month));
            incluirCampoImpressao(ref linhasImpressao, layout.AnoY, layout.AnoX, chequeTroco.DataMovimento.Year.ToString("0000"));

            //OBSERVAÇÃO
            if (!Util.IsNullOrTrimEmpty(chequeTroco.Observacao))
                incluirCampoImpressao(ref linhasImpressao, layout.ObservacaoY, layout.ObservacaoX, Util.SubstringEx(chequeTroco.Observacao, (int)layout.Extenso2Tamanho));

            // The observation, when present, is cut to the second amount line's width. Lines never
            // written stay null in the array and become empty lines in the join.
            return string.Join("\r\n", linhasImpressao);
        }

        /// <summary>
        /// Writes text onto a 1-based line at a 1-based column of the page buffer, padding with
        /// spaces as needed. On an empty line the text is preceded by numColuna - 1 spaces, so
        /// column 5 with 'XY' gives four spaces and then XY. On a line that already holds text, the
        /// field is surrounded by spaces so it cannot touch its neighbours, and it overwrites
        /// whatever lies under it.
        /// </summary>
        private static string[] incluirCampoImpressao(ref string[] linhasImpressao, int numLinha, int numColuna, string texto)
        {
            string textoLinha = linhasImpressao[numLinha - 1];

            string novoTextoLinha;

            if (Util.IsNullOrEmpty(textoLinha))
            {
                novoTextoLinha = new string(' ', numColuna - 1) + texto;
            }
            else
            {
                // On an occupied line a space is added after the text and, from column 2 onward,
                // one before it; the start then moves one column left so the text itself still
                // begins at the requested column.
                texto += " ";

                if (numColuna > 1) //Inclui espaço no começo caso não seja a primeira coluna (cuida por causa dos campos que começam na primeira coluna)
                {
                    texto = " " + texto;
                    numColuna--;
                }
                
                // If the line ends before the column, it is padded and the text is appended;
                // otherwise the covered characters are replaced.
                if (textoLinha.Length < numColuna)
                    novoTextoLinha = textoLinha.PadRight(numColuna - 1) + texto;
                else
                {
                    if (textoLinha.Length < ((numColuna - 1) + texto.Length))
                        textoLinha = textoLinha.PadRight((numColuna - 1) + texto.Length);
                        
                    // Worked example: line 'ABCDEFGHIJ', column 4 and text 'XY' become ' XY ' at
                    // column 3; the four characters from index 2 are replaced, giving 'AB XY
                    // GHIJ'.
                    novoTextoLinha = textoLinha.Remove(numColuna - 1, texto.Length).Insert(numColuna - 1, texto);
                }
            }

            // The array is changed in place, so the ref parameter and the returned array are the
            // one the caller already holds.
            linhasImpressao[numLinha - 1] = novoTextoLinha;

            return linhasImpressao;
        }

        /// <summary>
        /// Prints the change cheques of an operation, either by filling real cheques on the cheque
        /// printer or by printing layout text on a dot-matrix printer, as the
        /// TipoImpressaoChequesTroco and TipoImpressoraImprimirChequesTroco profiles decide.
        /// Nothing happens when there is no change-cheque item or when the print profile is zero or
        /// unset.
        /// </summary>
        public static void TratarImpressaoChequesTroco(Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma, List<Data.Pagamento> pagamentosOperacao)
        {
            if (itensTrocoPorForma.IsNullOrEmpty() || !itensTrocoPorForma.ContainsKey(FormasTroco.ChequeTroco))
                return;

            int tipoImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoImpressaoChequesTroco));
            if (tipoImpressao <= 0)
                return;

            List<DadosChequeImpressao> chqs = null;

            //Recupera cheques
            foreach (ItemTrocoOperacao item in itensTrocoPorForma.Values)
            {
                // Only cheques with PreenchidoCFWIN set are collected, each wrapped as a change
                // cheque; the list stays null when none qualify.
                if (item.FormaTroco == FormasTroco.ChequeTroco && !item.ChequesEmitidos.IsNullOrEmpty())
                {
                    foreach (ChequeEmitido chq in item.ChequesEmitidos)
                    {
                        if (chq.PreenchidoCFWIN)
                        {
                            if (chqs == null)
                                chqs = new List<DadosChequeImpressao>();

                            chqs.Add(new DadosChequeImpressao(chq, true));
                        }
                    }
                }
            }

            if (chqs.IsNullOrEmpty())
                return;

            // A missing printer-type profile is reported, because by now there are cheques
            // waiting; the earlier checks return without a message.
            int tipoImpressoraMatricial = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoImpressoraImprimirChequesTroco));
            if (tipoImpressoraMatricial <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi configurada a impressora para impressão de Cheque Troco.\r\n\r\nNão será possível imprimí-los.", TiposMensagem.ErroCritico);
                return;
            }

            // Only print type 1 with printer type 2 uses the cheque printer, and only when
            // Sistema.UtilizaImpressoraCheques is set; otherwise that combination prints nothing
            // and shows no message. Every other combination takes the dot-matrix path.
            if (tipoImpressao == 1 && tipoImpressoraMatricial == 2) //Imprime preenchendo cheque
            {
                if (Sistema.UtilizaImpressoraCheques)
                    imprimirCheques(chqs, itensTrocoPorForma[FormasTroco.ChequeTroco], pagamentosOperacao);
            }
            else //Imprime por comandos em impressora matricial
            {
                int numeroPortaImpressoraMatricial = 0;
                // A dot-matrix port is required for print type 2 or printer type 1. In any other
                // combination the port stays 0 and is passed to the print command as it is.
                if (tipoImpressao == 2 || tipoImpressoraMatricial == 1)
                {
                    numeroPortaImpressoraMatricial = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroPortaImpressoraMatricial));
                    if (numeroPortaImpressoraMatricial <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi configurada a porta de comunicação com a impressora matricial.\r\n\r\nNão será possível imprimir o(s) Cheque(s) Troco.",
                                                                TiposMensagem.ErroCritico);
                        return;
                    }
                }

                // The line and column offsets from these profiles shift the whole text on the page
                // when it is sent to the printer.
                int qtdLinhasRecuo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroLinhasRecuoTextoChequeTroco));
                int qtdColunasRecuo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroColunasRecuoTextoChequeTroco));

                // textoCheques collects the batch text, i holds the 1-based position for the
                // cancel prompt, and qtdImpressos counts the cheques added to the batch.
                string textoCheques = string.Empty;
                int i = 0, qtdImpressos = 0;

                foreach (DadosChequeImpressao cheque in chqs)
                {
                    string descricaoChq = cheque.ObterDescricaoCheque();
                    i++;

                    // A cheque without an account, with no layout id on its account, or whose
                    // layout cannot be loaded is reported and skipped, and the loop moves on to
                    // the next cheque.
                    if (cheque.ChequeTrocoOriginal.ContaCorrente == null || cheque.ChequeTrocoOriginal.ContaCorrente.Id <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(descricaoChq + "\r\n\r\nEsse cheque não está vinculado a nenhuma conta corrente, portanto não será possível imprimí-lo",
                                                                            TiposMensagem.ErroCritico);
                        continue;
                    }
                    else if (cheque.ChequeTrocoOriginal.ContaCorrente.IdLayoutImpressaoCheques <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(descricaoChq + "\r\n\r\nA conta corrente vinculada a esse cheque não está vinculada a nenhum modelo de impressão de cheques, portanto não será possível imprimí-lo",
                                                                           TiposMensagem.ErroCritico);
                        continue;
                    }

                    LayoutImpressaoCheque layoutImpressaoCheque = recuperarLayoutImpressaoCheque(cheque.ChequeTrocoOriginal.ContaCorrente);

                    if (layoutImpressaoCheque == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(descricaoChq + "\r\n\r\nA conta corrente vinculada a esse cheque está vinculada a um modelo de impressão de cheques inválido, portanto não será possível imprimí-lo",
                                                                            TiposMensagem.ErroCritico);
                        continue;
                    }

                    // The observation is written onto the ChequeEmitido object itself: 'CHEQUE
                    // TROCO', plus ' - BOM PARA' and the deposit date when that date is after the
                    // cheque's movement date.
                    cheque.ChequeTrocoOriginal.Observacao = "CHEQUE TROCO";
                    if (cheque.ChequeTrocoOriginal.DataDeposito > cheque.ChequeTrocoOriginal.DataMovimento)
                        cheque.ChequeTrocoOriginal.Observacao += " - BOM PARA " + cheque.ChequeTrocoOriginal.DataDeposito.ToString("dd/MM/yyyy");

                    string textoCheque = montarTextoImpressaoChequeTroco(cheque.ChequeTrocoOriginal, layoutImpressaoCheque);

                    // Print type 2 gathers every cheque into one text, separated by a line break,
                    // and sends them together after the loop; this path prints no copies.
                    if (tipoImpressao == 2) //Imprime todos os cheques com uma cópia, um após o outro
                    {
                        if(!string.IsNullOrEmpty(textoCheques))
                            textoCheques += "\r\n";

                        textoCheques += textoCheque;

                        qtdImpressos++;
                    }
                    else //Imprime um cheque e a cópia respectiva, um de cada vez
                    {                        
                        // For the other types each cheque is printed after confirmation, and its
                        // copy is offered only when the cheque printed. The copy gets a
                        // five-column indent of its own, and the profile offsets are added on top
                        // when it is sent.
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(string.Format("Número: {0}\r\nValor: {1:c}\r\n\r\nPrepare o cheque acima para impressão e pressione 'OK'", cheque.Numero, cheque.Valor),
                                                                                        TiposMensagem.MensagemPergunta,
                                                                                        "Impressão de Cheque"))
                        {
                            if (comandarImpressaoChequesImpressoraMatricial(numeroPortaImpressoraMatricial, textoCheque, 1, qtdLinhasRecuo, qtdColunasRecuo))
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(string.Format("Número: {0}\r\nValor: {1:c}\r\n\r\nPrepare a folha para a impressão da cópia do cheque acima e pressione 'OK'", cheque.Numero, cheque.Valor),
                                                                                                TiposMensagem.MensagemPergunta,
                                                                                                "Impressão de Cópia de Cheque"))
                                {
                                    textoCheque = montarTextoCopiaChequeTroco(cheque.ChequeTrocoOriginal, itensTrocoPorForma[FormasTroco.ChequeTroco], pagamentosOperacao, 5);

                                    comandarImpressaoChequesImpressoraMatricial(numeroPortaImpressoraMatricial, textoCheque, 1, qtdLinhasRecuo, qtdColunasRecuo);
                                }
                            }
                        }
                        else
                        {
                            // Cancelling a cheque moves to the next one; only when more remain can
                            // the operator cancel all, which ends the method.
                            if (i < chqs.Count)
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão de todos os cheques?", TiposMensagem.MensagemPergunta))
                                    return;
                            }
                        }
                    }
                }

                // The batch is sent only when at least one cheque was added and the operator
                // agrees; qtdImpressos chooses the singular or plural wording.
                if (tipoImpressao == 2 && qtdImpressos > 0)
                {
                    bool plural = qtdImpressos > 1;
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja iniciar a impressão do{0} cheque{0}?", plural ? "s" : string.Empty), TiposMensagem.MensagemPergunta))
                        comandarImpressaoChequesImpressoraMatricial(numeroPortaImpressoraMatricial, textoCheques, qtdImpressos, qtdLinhasRecuo, qtdColunasRecuo);
                }
            }
        }

        /// <summary>
        /// Builds the plain-text copy of a change cheque. It holds the cheque number and amount,
        /// the account, the movement date, shift, terminal and deposit date, the payee, a line
        /// naming the operation that produced the change, and the payments received in it.
        /// itemTroco must not be null. Accents and non-printable characters are removed, and each
        /// line is indented by colunasRecuo spaces.
        /// </summary>
        private static string montarTextoCopiaChequeTroco(ChequeEmitido chq, ItemTrocoOperacao itemTroco, 
                                                          List<Data.Pagamento> pagamentosOperacao, int colunasRecuo)
        {
            string retorno = string.Empty;

            Data.Venda venda = null;
            DateTime dataMovTrocoCaixa = DateTime.MinValue;

            // The first operation present wins, in the order sale, payment-method exchange, client
            // receipt, revenue and advance, and it also supplies the movement date used for card
            // deposit dates. If none is present, the operation line is empty and the date stays
            // DateTime.MinValue.
            if (itemTroco.Venda != null && itemTroco.Venda.Id > 0)
            {
                venda = itemTroco.Venda;
                dataMovTrocoCaixa = venda.Caixa.DataMovimento;

                // A fiscal-coupon sale is identified by ECF number and COO counter; any other
                // document type by its name, number and terminal.
                if (itemTroco.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                {
                    Data.CupomFiscal cf = itemTroco.Venda.DocumentoFiscal as Data.CupomFiscal;

                    retorno = string.Format("VENDA ECF:{0:000} COO:{1:000000} VALOR: {2:c}",
                                            cf.ECF.NumeroECF, cf.ContadorOrdemOperacao, itemTroco.Venda.ValorTotalLiquido);
                }
                else
                    retorno = string.Format("VENDA {0}:{1:000000} PDV:{2} VALOR: {3:c}", itemTroco.Venda.NomeTipoDocumentoFiscal,
                                            itemTroco.Venda.NumeroDocumentoFiscal, itemTroco.Venda.Caixa.NumeroPDV, itemTroco.Venda.ValorTotalLiquido);
            }
            else if (itemTroco.TrocaFormasPgto != null && itemTroco.TrocaFormasPgto.Id > 0)
            {
                dataMovTrocoCaixa = itemTroco.TrocaFormasPgto.Caixa.DataMovimento;
                
                retorno = string.Format("TROCA FORMAS PGTO {0}- VALOR: {1:c}",
                                        itemTroco.TrocaFormasPgto.Cliente != null && itemTroco.TrocaFormasPgto.Cliente.Id > 0 ?
                                          string.Format("CLI:{0}-{1} ", itemTroco.TrocaFormasPgto.Cliente.Codigo, Util.SubstringEx(itemTroco.TrocaFormasPgto.Cliente.Nome, 20)) :
                                          string.Empty,
                                          itemTroco.TrocaFormasPgto.ValorTotal);
            }
            else if (itemTroco.Quitacao != null && itemTroco.Quitacao.Id > 0)
            {
                dataMovTrocoCaixa = itemTroco.Quitacao.Caixa.DataMovimento;
                
                retorno = string.Format("RECEBIMENTO CLIENTE:{0}-{1} VALOR: {2:c}",
                                        itemTroco.Quitacao.Cliente.Codigo, Util.SubstringEx(itemTroco.Quitacao.Cliente.Nome, 20), itemTroco.Quitacao.ValorTotal);
            }
            else if (itemTroco.Receita != null && itemTroco.Receita.Id > 0)
            {
                dataMovTrocoCaixa = itemTroco.Receita.Caixa.DataMovimento;
                
                retorno = string.Format("RECEITA - TIPO:{0} VALOR: {1:c}",
                                        itemTroco.Receita.TipoReceita != null ?
                                        string.Format("{0}-{1}", itemTroco.Receita.TipoReceita.Id, Util.SubstringEx(itemTroco.Receita.TipoReceita.Descricao, 20)):
                                        "0",
                                        itemTroco.Receita.Valor);
            }
            else if (itemTroco.AdiantamentoVale != null && itemTroco.AdiantamentoVale.Id > 0)
            {
                dataMovTrocoCaixa = itemTroco.AdiantamentoVale.Caixa.DataMovimento;

                retorno = string.Format("ADIANTAMENTO/VALE - CLI:{0}-{1} VALOR: {2:c}",
                                        itemTroco.AdiantamentoVale.Cliente.Codigo, 
                                        Util.SubstringEx(itemTroco.AdiantamentoVale.Cliente.Nome, 20), 
                                        itemTroco.AdiantamentoVale.Valor);
            }

            List<string> descrPgtosRec = null;

            //Adiciona pagamentos recebidos na operação
            if (!pagamentosOperacao.IsNullOrEmpty())
            {
                // Payments are listed in the order returned by
                // Pagamento.OrdenarPagamentosPorClasse.
                List<Data.Pagamento> pgtosOrdenados = Pagamento.OrdenarPagamentosPorClasse(pagamentosOperacao);

                descrPgtosRec = new List<string>();
                
                foreach (Data.Pagamento pgto in pgtosOrdenados)
                {
                    // Only freight letters, cheques and cards allowed for change are described.
                    // Each payment is listed under the first of these that applies, and other
                    // payments are left out.
                    if (pgto.DetalhePgtoCartasFrete != null && !pgto.DetalhePgtoCartasFrete.CartasFrete.IsNullOrEmpty())
                    {
                        foreach (Data.CartaFrete cf in pgto.DetalhePgtoCartasFrete.CartasFrete)
                            descrPgtosRec.Add(string.Format("CARTA FRETE CLI:{0}-{1} NUM:{2:000000} {3} {4:c}",
                                              cf.Cliente.Codigo, Util.SubstringEx(cf.Cliente.Nome, 20), Util.ToInt64(cf.NumeroDocumento), 
                                              cf.Tipo == TiposCartaFrete.Adiantamento ? "Adiant" : "Saldo", 
                                              cf.Valor));
                    }
                    else if (pgto.DetalhePgtoCheques != null && !pgto.DetalhePgtoCheques.Cheques.IsNullOrEmpty())
                    {
                        // The document label is CPF when CPF_CNPJ_Titular passes CPFValido, and
                        // CNPJ otherwise.
                        foreach (Data.Cheque chqPgto in pgto.DetalhePgtoCheques.Cheques)
                            descrPgtosRec.Add(string.Format("CHEQUE CLI:{0} NUM:{1:000000} {2}:{3} {4:c}",
                                              chqPgto.NomeTitular ?? string.Empty, Util.ToInt64(chqPgto.NumeroCheque), chqPgto.CPF_CNPJ_Titular.CPFValido() ? "CPF" : "CNPJ",
                                              chqPgto.CPF_CNPJ_Titular, chqPgto.Valor));
                    }
                    else if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Cartao != null && pgto.DetalhePgtoCartao.Cartao.PermitirTrocoCartaoFrete.GetValueOrDefault())
                        descrPgtosRec.Add(string.Format("CARTAO {0}-{1} DEPOSITO: {2:dd/MM/yyyy} {3:c}",
                                          pgto.DetalhePgtoCartao.Cartao.Id, pgto.DetalhePgtoCartao.Cartao.Descricao, 
                                          Cartao.CalcularDataDepositoCartao(pgto.DetalhePgtoCartao.Cartao, dataMovTrocoCaixa, venda),
                                          pgto.Valor));
                }
            }

            string texto = string.Empty;

            // Cheque numbers are converted with Util.ToInt64 and printed as six digits with
            // leading zeros.
            texto += string.Format("---- COPIA DE CHEQUE TROCO (NUMERO: {0:000000} - VALOR: {1:c}) ----", Util.ToInt64(chq.NumeroCheque), chq.ValorTotal) + "\r\n";
            if (chq.ContaCorrente != null && chq.ContaCorrente.Id > 0)
                texto += string.Format("CONTA CORRENTE: {0}-{1}", chq.ContaCorrente.Id, chq.DescricaoContaCorrente) + "\r\n";
            texto += string.Format("DATA MOVIMENTO: {0:dd/MM/yyyy} TURNO:{1} PDV:{2}", chq.DataMovimento, chq.Turno, chq.NumeroPDV) + " - " +
                     string.Format("BOM PARA: {0:dd/MM/yyyy}", chq.DataDeposito) + "\r\n";
            if (!Util.IsNullOrTrimEmpty(chq.Nominal))
                texto += string.Format("FAVORECIDO....: {0}", chq.Nominal) + "\r\n";
            
            // The operation line has no line break, so the received-payments heading is appended
            // to it and the payments follow one per line.
            texto += retorno;

            if (!descrPgtosRec.IsNullOrEmpty())
            {
                texto += " - PAGAMENTOS RECEBIDOS:\r\n";
                texto += string.Join("\r\n", descrPgtosRec);
            }
            
            retorno = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(texto));

            string retorno2 = retorno;
            // With an indent, line endings are normalised and every line, including the last, is
            // rewritten with the indent and a CRLF; with colunasRecuo 6, each line starts with six
            // spaces. With zero, the text is returned without a trailing line break.
            if (colunasRecuo > 0)
            {
                retorno2 = string.Empty;

                retorno = retorno.Replace("\r\n", "\n").Replace("\r", "\n");
                foreach (string linha in retorno.Split('\n'))
                    retorno2 += new string(' ', colunasRecuo) + linha + "\r\n";
            }

            return retorno2;

        }

        /// <summary>
        /// Loads the account's print layout by id from the shared session; an id that is not
        /// positive, or no matching row, gives null, which the caller reports.
        /// </summary>
        private static LayoutImpressaoCheque recuperarLayoutImpressaoCheque(Data.ContaCorrente contaCorrente)
        {
            if (contaCorrente.IdLayoutImpressaoCheques <= 0)
                return null;

            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(LayoutImpressaoCheque)).Add(Restrictions.IdEq(contaCorrente.IdLayoutImpressaoCheques));

            return criteria.UniqueResult<LayoutImpressaoCheque>();
        }

        /// <summary>
        /// Sends text to a dot-matrix printer through Print2LPT on the given port, retrying while
        /// the operator asks, and returns whether the last attempt succeeded. qtdCheques only
        /// chooses singular or plural in the error message.
        /// </summary>
        private static bool comandarImpressaoChequesImpressoraMatricial(int numeroPortaImpressoraMatricial, string textoCheques,
                                                                        int qtdCheques, int qtdLinhasRecuo, int qtdColunasRecuo)
        {
            textoCheques = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(textoCheques));

            // Each line is indented by qtdColunasRecuo spaces, and the lines are rejoined with
            // CRLF.
            if (qtdColunasRecuo > 0)
            {
                string[] linhas = textoCheques.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

                textoCheques = string.Empty;
                
                foreach (string linha in linhas)
                {
                    if(textoCheques.Length > 0)
                        textoCheques += "\r\n";

                    textoCheques += new string(' ', qtdColunasRecuo) + linha;
                }
            }

            // qtdLinhasRecuo empty lines are placed before the text, and a final CRLF is ensured.
            // With 2 lines and 3 columns, 'AB' and 'CD' become two empty lines, then '   AB', then
            // '   CD', then a closing CRLF.
            for (int i = 1; i <= qtdLinhasRecuo; i++)
                textoCheques = "\r\n" + textoCheques;

            if (!textoCheques.EndsWith("\r\n"))
                textoCheques += "\r\n";
                
            bool ok = false;
            bool repetir;

            string msgErroImpressao = default(string);
            do
            {
                repetir = false;

                // msgErroImpressao receives the printer's error text, which is shown in the retry
                // question.
                ok = Print2LPT.Print(numeroPortaImpressoraMatricial, textoCheques, ref msgErroImpressao); 

                if (!ok)
                {
                    bool plural = qtdCheques > 1;
                    repetir = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Não foi possível imprimir o{0} cheque{0}.\r\n\r\nDetalhes: {1}\r\n\r\nDeseja tentar novamente?", plural ? "s" : string.Empty, msgErroImpressao),
                                                                                      TiposMensagem.ErroGrave);
                }
            }
            while (repetir);

            return ok;
        }
        
        /// <summary>
        /// Valida se é possível prosseguir venda com situação de CHEQUE do cliente configurado.
        /// A validação somente será negativa se o recebimento do cheque ocorrer á vista (no mesmo dia)
        /// e o perfil de forma de pagamento do cliente configurado para CRÉDITO em correspondente.
        /// </summary>
        /// <param nome="detalhesCheques">DetalhesCheques</param>
        /// <returns>True, caso a validação ocorra com sucesso</returns>
        internal static bool ValidarPermissaoClienteUtilizacaoCheque(List<Data.Cheque> detalhesCheques)
        {
            // chequeAVista is true when any cheque deposits after the movement date, and it is
            // then checked against the AvistaPreDatado permission. chequePreDatado is true when
            // any cheque deposits on or before that date, and it is checked against AvistaSimples.
            // Both checks can run, and an empty list returns true.
            bool chequeAVista = detalhesCheques.Any(chq => chq.DataDeposito.Date > Sistema.UltimoCaixa.DataMovimento.Date);
            bool chequePreDatado = detalhesCheques.Any(chq => chq.DataDeposito.Date <= Sistema.UltimoCaixa.DataMovimento.Date);

            if (chequeAVista &&
                !Cliente.ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento.Cheque, TiposPagamentoCheque.AvistaPreDatado))
            {
                return false;
            }
            else if (chequePreDatado &&
                !Cliente.ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento.Cheque, TiposPagamentoCheque.AvistaSimples))
            {
                return false;
            }

            return true;
        }

    }
}
