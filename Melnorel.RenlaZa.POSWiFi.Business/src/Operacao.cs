/*
 * Serves wireless card terminals at fuel stations as one static business layer that several
 * terminal controllers share, each controller started on its own thread from the cfwin.ini
 * settings. A sale runs through these methods in order. Pending fuelings are listed and described.
 * One is validated and registered as a pre-sale with a matching in-memory Venda. The card payment
 * is attached and saved. EfetivarPreVendaTEF prints and closes the pre-sale, while
 * AguardarComprovanteDocumentoFiscal polls the database until the fiscal text appears, which
 * ObterComprovanteDocumentoFiscalPOS then reshapes for the terminal printer. Fueling reservations
 * are keyed by terminal number plus 1000, and two locks guard the shared static state.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.IO;
using System.Collections.Generic;
using Melnorel.RenlaZa.SAT;
using System.Xml.Linq;
using System.Linq;
using Cartao = Melnorel.RenlaZa.Data.Cartao;
using Produto = Melnorel.RenlaZa.Data.Produto;
using Venda = Melnorel.RenlaZa.Data.Venda;
using PDV = Melnorel.RenlaZa.Business.PDV;
using Caixa = Melnorel.RenlaZa.Business.Caixa;
using Bico = Melnorel.RenlaZa.Business.Bico;
using Combustivel = Melnorel.RenlaZa.Business.Combustivel;
using NFCe = Melnorel.RenlaZa.Business.NFCe;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    #region SC 132103 - PAF-ECF / Contingência SAT

    /// <summary>
    /// Classe com as operações usadas pelo aplicativo PF_POS_WiFi
    /// </summary>
    public static class Operacao
    {
        #region Atributos

        /// <summary>
        /// Serializes AtualizarLeituraParametrosPerfil, so controller threads that call it at the
        /// same moment reload profiles, pump automation and the nozzle list once per new parameter
        /// timestamp.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Each controller is created only when its ini section is enabled; a field left null means
        /// that service was never started, and Encerrar relies on this to skip it.
        /// </summary>
        private static ControladorPayGoWiFi controladorPayGoWiFi;
        private static ControladorSitefWiFi controladorSitefWiFi;
        private static ControladorPOSAuttar controladorPOSAuttar;
        private static ControladorPOSDTEF controladorPOSDTEF;
        private static ControladorSmartPOS controladorSmartPOS;

        #endregion

        #region Propriedades

        /// <summary>
        /// Conexão de BD do CFWin usada para se comunicar com o servidor NHibernate e resolver solicitações do POSWiFi
        /// </summary>
        public static ConexaoBancoDados ConexaoBancoCFWin { get; set; }

        #endregion

        #region Métodos

        /// <summary>
        /// Sets the global POS WiFi flag before any thread starts, then reads cfwin.ini from the
        /// config folder beside the application base directory. Every section whose Habilitado key
        /// is true (false when the key is absent) gets its controller created and its Iniciar run
        /// on a new thread. These threads are foreground by default, so they keep the process alive
        /// until their Iniciar methods return; this method itself returns at once.
        /// </summary>
        public static void Iniciar()
        {
            CacheDados.ExecutandoAplicativoPOSWiFi = true;

            Ini iniFileLeitura = new Ini(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, @"..\config\cfwin.ini"));

            if (iniFileLeitura.GetValue("PAYGOWIFI", "Habilitado", false))
            {
                controladorPayGoWiFi = new ControladorPayGoWiFi();
                System.Threading.Thread threadPayGo = new System.Threading.Thread(controladorPayGoWiFi.Iniciar);
                threadPayGo.Start();
            }

            if (iniFileLeitura.GetValue("SITEFWIFI", "Habilitado", false))
            {
                controladorSitefWiFi = new ControladorSitefWiFi();
                System.Threading.Thread threadSitef = new System.Threading.Thread(controladorSitefWiFi.Iniciar);
                threadSitef.Start();
            }

            if (iniFileLeitura.GetValue("POSAUTTAR", "Habilitado", false))
            {
                controladorPOSAuttar = new ControladorPOSAuttar();
                System.Threading.Thread threadPOSAuttar = new System.Threading.Thread(controladorPOSAuttar.Iniciar);
                threadPOSAuttar.Start();
            }

            if (iniFileLeitura.GetValue("POSDTEF", "Habilitado", false))
            {
                controladorPOSDTEF = new ControladorPOSDTEF();
                System.Threading.Thread threadPOSDTEF = new System.Threading.Thread(controladorPOSDTEF.Iniciar);
                threadPOSDTEF.Start();
            }

            if (iniFileLeitura.GetValue("SMARTPOS", "Habilitado", false))
            {
                controladorSmartPOS = new ControladorSmartPOS();
                System.Threading.Thread threadSmartPOS = new System.Threading.Thread(controladorSmartPOS.Iniciar);
                threadSmartPOS.Start();
            }

        }

        /// <summary>
        /// Asks each started controller to end its service operations; controllers never created
        /// are skipped, so calling this before Iniciar, or with nothing enabled, does nothing. It
        /// does not wait for the controller threads to finish.
        /// </summary>
        public static void Encerrar()
        {
            if (controladorPayGoWiFi != null)
            {
                controladorPayGoWiFi.EncerrarOperacoesServico();
            }
            if (controladorSitefWiFi != null)
            {
                controladorSitefWiFi.EncerrarOperacoesServico();
            }
            if (controladorPOSAuttar != null)
            {
                controladorPOSAuttar.EncerrarOperacoesServico();
            }
            if (controladorPOSDTEF != null)
            {
                controladorPOSDTEF.EncerrarOperacoesServico();
            }
            if (controladorSmartPOS != null)
            {
                controladorSmartPOS.EncerrarOperacoesServico();
            }
        }

        /// <summary>
        /// Grava log de uma exceção, caso ela ocorra
        /// </summary>
        /// <param name="ex"></param>
        public static void GerarLogErro(Exception ex)
        {
            // Appends to PFPOSWiFi.log in the logs folder, creating the file when missing; the
            // entry holds the local time in the current culture's format, the exception details
            // and the stack trace.
            StreamWriter sw = new StreamWriter(Path.Combine(Util.PastaLogs, "PFPOSWiFi.log"), true);
            sw.Write(DateTime.Now.ToString() + " - ERRO: " + Util.GetExceptionDetails(ex) + "\r\n" + "StackTrace: " + ex.StackTrace);
            sw.Flush();
            sw.Close();
            sw.Dispose();
            sw = null;
        }

        /// <summary>
        /// Data e hora da última vez que foi feita uma leitura geral dos parâmetros.
        /// Usado para recarregar os perfis apenas uma vez por ciclo completo de leitura dos parâmetros das MáquinaSmart
        /// </summary>
        private static DateTime dataHoraAtualizacaoParametrosLidos { get; set; }

        /// <summary>
        /// Recarrega todos os perfis lidos pelo CFWin da base de dados para a memória
        /// </summary>
        public static void AtualizarLeituraParametrosPerfil()
        {
            // Reload rule: the stored text must parse exactly as dd/MM/yyyy HH:mm:ss, otherwise
            // dataParametroSmart stays DateTime.MinValue. The first call always reloads, because
            // the recorded mark starts at MinValue; later calls reload only when the stored time
            // is later than the mark from the previous reload.
            lock (lockObject)
            {
                //Atualiza apenas se o horário da leitura dos parâmetros for maior que o
                //último em que foi feita a atualização.
                string data = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataLeituraParametrosMaquinaSmart);
                DateTime dataParametroSmart = DateTime.MinValue;
                // A failed parse leaves MinValue, which is never later than the recorded mark, so
                // after the first reload an unreadable stored value stops any further reloads.
                DateTime.TryParseExact(data, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataParametroSmart);
                if (dataParametroSmart > dataHoraAtualizacaoParametrosLidos || dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                {
                    // The three reloads always run together under the lock and before the mark is
                    // advanced, so a concurrent caller never sees a new mark with stale profiles.
                    Perfil.RecarregarConteudoPerfisMemoria();
                    Sistema.VerificarAtivacaoAutomacaoBombas();
                    Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();
                    // Records the parameter timestamp, not the clock, so each later forward move
                    // of the stored time causes exactly one more reload. When the text could not
                    // be parsed, the mark becomes the current time instead, which keeps the
                    // first-call branch from firing again.
                    dataHoraAtualizacaoParametrosLidos = dataParametroSmart;
                    if (dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                        dataHoraAtualizacaoParametrosLidos = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Libera a reserva dos abastecimentos pendentes antes de iniciar o processo de listar os abastecimentos pendentes solicitado pelo POS Auttar ou pelo POS DTEF
        /// </summary>
        /// <param name="numeroTerminal"></param>
        public static void LiberarAbastecimentosReservados(int numeroTerminal)
        {
            // The cast to short is unchecked by default, so a terminal above 31767 would wrap to a
            // negative key; terminal 5 releases the reservations held under 1005.
            Abastecimento.LiberarReservasAbastecimentosPendentes((short)(numeroTerminal + 1000)); //Soma-se 1000 para especificar que é um número de Terminal POSWiFi
        }

        /// <summary>
        /// Libera a reserva dos abastecimentos pendentes vinculados com a PVTEF passada por parâmetro.
        /// Este método é utilizado quando o cartão informado é utilizado em uma transação com autorização negada ou outro erro similar.
        /// Sendo assim, não houve efetivação do abastecimento, e o mesmo precisa ser liberado.
        /// </summary>
        /// <param name="preVendaTEF"></param>
        public static void LiberarAbastecimentosReservadosPorPreVendaTEF(PreVendaTEF preVendaTEF)
        {
            // Collects every reset command first and runs them in one transaction on
            // Sistema.Sessao, so either all reserved fuelings of the pre-sale are released or none
            // are.
            List<ComandoBD> listaComandosBD = new List<ComandoBD>();

            foreach (ItemPreVendaTEF itemPreVenda in preVendaTEF.Itens)
            {
                // Each fueling is re-read from the database by the pending id stored on the item;
                // a record that is not found, or an item without a fueling (product, service), is skipped.
                var abastecimento = itemPreVenda.AbastecimentoAutomacao == null ? null : DAO.RecuperarUnico<AbastecimentoPendente>(itemPreVenda.AbastecimentoAutomacao.IdAbastecimentoPendente);
                if (abastecimento != null)
                {
                    // Finalized fuelings keep their state. Any other state goes back to
                    // PendenteVenda with PDV and sale cleared, which removes the reservation made
                    // for this pre-sale.
                    if (abastecimento.Situacao != SituacoesAbastecimentoPendente.Finalizado)
                    {
                        abastecimento.Situacao = SituacoesAbastecimentoPendente.PendenteVenda;
                        abastecimento.NumeroPDV = 0;
                        abastecimento.IdVenda = 0;
                        listaComandosBD.Add(new ComandoBD(abastecimento, TipoComandoBD.AlterarObjeto));
                        Util.GerarLog(TiposLog.Supervisor, "liberando reserva abastecimento pendente id: " + abastecimento.Id);
                    }
                }
            }
            // When no command was queued (no items, or every fueling missing or finalized), the
            // database call is skipped.
            if (!Util.IsNullOrEmpty(listaComandosBD))
                DAO.ExecutarComandosTransacionados(listaComandosBD, Sistema.Sessao, false);
        }

        /// <summary>
        /// Retorna os abastecimentos pendentes, de acordo com o parâmetro passado
        /// </summary>
        /// <param name="numeroBico">Número do Bico. Caso seja informado número menor ou igual a 0, retorna os abastecimentos pendentes de todos os bicos</param>
        /// <param name="mensagemInconsistencia"></param>
        /// <returns></returns>
        public static IList<AbastecimentoPendente> ObterAbastecimentosPendentes(int numeroBico, out string mensagemInconsistencia)
        {
            // Always returns a list, never null. A positive number selects one nozzle, and zero or
            // negative means all nozzles. An unknown nozzle fills the message. Automation switched
            // off, or a nozzle marked BicoFora, returns an empty list with an empty message, so
            // callers must read the message to tell the two empty cases apart.
            List<AbastecimentoPendente> listaAbastecimentos = new List<AbastecimentoPendente>();

            Data.Bico bico = null;
            mensagemInconsistencia = string.Empty;
            if (numeroBico > 0)
            {
                bico = Bico.RecuperarPorId(numeroBico, true);
                if (bico == null)
                {
                    mensagemInconsistencia = "Bico desconhecido";
                    return listaAbastecimentos;
                }
            }

            // Bico stays null when numeroBico is zero or negative, and then 0 is passed as the
            // nozzle id to cover all nozzles.
            if (Sistema.UtilizaAutomacaoBombas && (bico == null || !bico.BicoFora))
            {
                if (bico == null)
                    listaAbastecimentos = Abastecimento.RecuperarListaAbastecimentosPendentes(true, 0, 50, true, false);
                else
                    listaAbastecimentos = Abastecimento.RecuperarListaAbastecimentosPendentes(true, bico.Id, 50, true, false);

                // Sorted newest automation time first; a list with one item or none is left as it
                // is.
                if (listaAbastecimentos.Count > 1)
                    listaAbastecimentos = listaAbastecimentos.OrderByDescending(a => a.DataHoraAutomacao).ToList();
            }
            else
            {
                return listaAbastecimentos;
            }

            return listaAbastecimentos;
        }

        /// <summary>
        /// Monta o texto que representa o abastecimento na chamada do POS
        /// </summary>
        /// <param name="abastecimentoPendente"></param>
        /// <returns></returns>
        public static string ObterDescricaoAbastecimentoParaPOS(AbastecimentoPendente abastecimentoPendente, bool informouBico)
        {
            // When the nozzle was already chosen, only the time and the currency value are shown,
            // for example 14:35 - R$ 50,00 under pt-BR. Otherwise the nozzle is prefixed with two
            // digits: nozzle 3 at 14:35 for 50 gives B03 14:35 $  50,00, the amount padded to 7
            // characters so the values line up. The decimal separator follows the current culture.
            string descAbastecimento = string.Empty;
            if (informouBico)
            {
                descAbastecimento = string.Format("{0:HH:mm} - {1:c}", abastecimentoPendente.DataHora, abastecimentoPendente.ValorTotal);
            }
            else
            {
                descAbastecimento = string.Format("B{0:00} {1:HH:mm} {2}", abastecimentoPendente.Bico.Id, abastecimentoPendente.DataHora, ("$" + abastecimentoPendente.ValorTotal.ToString("0.00").PadLeft(7)));
            }
            return descAbastecimento;
        }

        /// <summary>
        /// Permite o registro do abastecimento selecionado pelo POSTEF na pré-venda TEF
        /// </summary>
        /// <param name="numeroPDV"></param>
        /// <param name="numeroTerminal"></param>
        /// <param name="impressaoViaPOS"></param>
        /// <param name="requerXmlDocumentoFiscal"></param>
        /// <param name="idAbastecimentoSelecionado"></param>
        /// <param name="cpfCnpjCliente"></param>
        /// <param name="idTransacaoTEF"></param>
        /// <param name="abastecimentoSelecionado"></param>
        /// <param name="mensagemParaTerminal"></param>
        /// <param name="mensagemInconsistencia"></param>
        /// <returns></returns>
        public static PreVendaTEF RegistrarAbastecimentoSelecionadoPOSTEF(int numeroPDV, int numeroTerminal, bool impressaoViaPOS, bool requerXmlDocumentoFiscal, int idAbastecimentoSelecionado, string cpfCnpjCliente, string idTransacaoTEF,
                                                                          out AbastecimentoPendente abastecimentoSelecionado, out string mensagemParaTerminal, out string mensagemInconsistencia)
        {
            // Looks up the fueling, builds an unsaved pre-sale and an in-memory sale, and
            // validates against that sale. On success it adds the item and saves the pre-sale with
            // its items, but no payments, in one transaction; AdicionarPagamentoPreVendaTEF adds
            // the payments later. On any failure it returns null, saves nothing, and fills both
            // out messages: a short text for the terminal screen and a detailed one.
            Venda venda;
            double quantidadeCalculada = 0;

            abastecimentoSelecionado = Abastecimento.RecuperarPorId(idAbastecimentoSelecionado);
            if (abastecimentoSelecionado != null)
            {
                // The pre-sale is created before validation because the validators need the Venda
                // it produces; when validation fails, both objects are simply dropped.
                PreVendaTEF pvtef = IniciarPreVendaTEF(out venda, cpfCnpjCliente, numeroTerminal, numeroPDV, StatusPreVendaTEF.AguardandoPagamento, impressaoViaPOS, requerXmlDocumentoFiscal, idTransacaoTEF);

                if (ValidarAbastecimentoSelecionadoPOSTEF(numeroTerminal, abastecimentoSelecionado, venda, out quantidadeCalculada, out mensagemParaTerminal, out mensagemInconsistencia))
                {
                    ItemPreVendaTEF ipvtef = CriarItemPreVendaTEF(abastecimentoSelecionado, venda, quantidadeCalculada);
                    AdicionarItemPreVenda(pvtef, ref venda, ipvtef);
                    // With salvarItens true, a new AbastecimentoAutomacao for each item is also
                    // saved, ahead of the item itself.
                    SalvarPreVendaTEF(pvtef, true, false);

                    return pvtef;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // These are the only messages this method writes itself; on a validation failure
                // the messages come from the validator.
                mensagemParaTerminal = "Abast. não encontrado.";
                mensagemInconsistencia = "Não foi encontrado o abastecimento de Id: " + idAbastecimentoSelecionado;
                return null;
            }
        }

        /// <summary>
        /// Valida o abastecimento selecionado para uso nas operações POS TEF
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="abastecimentoSelecionado"></param>
        /// <param name="quantidadeCalculada"></param>
        /// <param name="mensagemInconsistencia"></param>
        /// <returns></returns>
        public static bool ValidarAbastecimentoSelecionadoPOSTEF(int numeroTerminal, AbastecimentoPendente abastecimentoSelecionado, Venda venda, out double quantidadeCalculada, out string mensagemParaTerminal, out string mensagemInconsistencia)
        {
            // Delegates with an empty serial, so the below-cost rule is decided by
            // HabilitaVenPrcCustoMenorSmartPos for that serial.
            return ValidarAbastecimentoSelecionadoPOSTEF(numeroTerminal, abastecimentoSelecionado, venda, "", out quantidadeCalculada, out mensagemParaTerminal, out mensagemInconsistencia);
        }

        /// <summary>
        /// Valida o abastecimento selecionado para uso nas operações POS TEF, considerando o número de série da máquina
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="abastecimentoSelecionado"></param>
        /// <param name="serial"></param>
        /// <param name="quantidadeCalculada"></param>
        /// <param name="mensagemInconsistencia"></param>
        /// <returns></returns>
        public static bool ValidarAbastecimentoSelecionadoPOSTEF(int numeroTerminal, AbastecimentoPendente abastecimentoSelecionado, Venda venda, string serial, out double quantidadeCalculada, out string mensagemParaTerminal, out string mensagemInconsistencia)
        {
            // The checks run in a fixed order and stop at the first failure: the entity is
            // allowed, the derived quantity, the cost price, the unit price, the total, and
            // finally whether another terminal holds the fueling. When pump automation is off, it
            // returns false with both messages empty and the quantity 0.
            mensagemParaTerminal = string.Empty;
            mensagemInconsistencia = string.Empty;
            quantidadeCalculada = 0;

            if (Sistema.UtilizaAutomacaoBombas)
            {
                //Verifica se pode adicionar o abastecimento em uma venda
                bool descCliEspecial = false;
                bool ofertaDesafio = false;
                // descCliEspecial only changes the terminal text: when it is set, the customer is
                // sent to the cashier instead of getting the generic unavailable message.
                if (!PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.ItemPendenteBomba, abastecimentoSelecionado, ModosIdentificacaoEntidadeItemVenda.Tag, out mensagemInconsistencia, venda, out descCliEspecial, out ofertaDesafio))
                {
                    mensagemInconsistencia = string.Format("Venda do abast. ID={0} não permitida. Motivo: {1}", abastecimentoSelecionado.Id, mensagemInconsistencia);
                    if (descCliEspecial)
                        mensagemParaTerminal = "\n\rAbast com desconto cartão RFID.\nDirija-se ao Caixa";
                    else
                        mensagemParaTerminal = "Abast. indisponível";
                    return false;
                }

                // The quantity is derived from the fueling's total and unit price by the
                // truncating helper rather than taken as given; this value goes out through
                // quantidadeCalculada and becomes the item quantity.
                quantidadeCalculada = PDV.CalcularQuantidadeUsandoTruncamentoValores(abastecimentoSelecionado.ValorTotal, abastecimentoSelecionado.PrecoUnitario);

                if (!PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.ItemPendenteBomba, abastecimentoSelecionado, quantidadeCalculada, false, out mensagemInconsistencia, venda))
                {
                    mensagemInconsistencia = string.Format("Qtd do abast. ID={0} inválida. Motivo: {1}", abastecimentoSelecionado.Id, mensagemInconsistencia);
                    mensagemParaTerminal = "Qtde inválida";
                    return false;
                }

                PrecoCombustivel precoCombustivelUtilizado = Combustivel.RecuperarPrecoVigente(abastecimentoSelecionado.Combustivel);
                double precoCusto = 0;
                // Without a current price record, the cost stays 0 and the lifted comparison on
                // the next line evaluates to false, so the cost check is skipped.
                if (precoCombustivelUtilizado != null)
                    precoCusto = precoCombustivelUtilizado.PrecoCusto ?? 0;
                // Blocks the sale only when the cost is known, the cost is above the selling price
                // and selling below cost is not enabled. For example, a cost of 5.20 against a
                // price of 5.00 stops the sale unless the machine allows it.
                if (!HabilitaVenPrcCustoMenorSmartPos(serial) && precoCombustivelUtilizado?.PrecoCusto > abastecimentoSelecionado.PrecoUnitario)
                {
                    mensagemParaTerminal = "Preço de venda superior ao preço de custo!";
                    mensagemInconsistencia = mensagemParaTerminal;
                    CacheDados.gravaLogSmartPos($"SmartPOS - {mensagemInconsistencia}");
                    return false;
                }
                if (!PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.ItemPendenteBomba, abastecimentoSelecionado, abastecimentoSelecionado.PrecoUnitario, precoCusto, out mensagemInconsistencia, venda))
                {
                    mensagemInconsistencia = string.Format("Preço do abast. ID={0} inválido. Motivo: {1}", abastecimentoSelecionado.Id, mensagemInconsistencia);
                    mensagemParaTerminal = "Preço de venda superior ao preço de custo!";
                    return false;
                }

                if (!PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.ItemPendenteBomba, abastecimentoSelecionado, abastecimentoSelecionado.ValorTotal, out mensagemInconsistencia, venda))
                {
                    mensagemInconsistencia = string.Format("Valor do abast. ID={0} inválido. Motivo: {1}", abastecimentoSelecionado.Id, mensagemInconsistencia);
                    mensagemParaTerminal = "Valor abast inválido";
                    return false;
                }

                // Asks the automation layer for the situation of this one fueling, keyed by the
                // same terminal plus 1000 that is used for reservations.
                List<AbastecimentoPendente> listaAbastecimentosSelecionados = new List<AbastecimentoPendente>();
                listaAbastecimentosSelecionados.Add(abastecimentoSelecionado);
                var listaSituacaoAbastecimentos = Abastecimento.VerificarSituacaoAbastecimentosPendentes(listaAbastecimentosSelecionados, false, (short)(numeroTerminal + 1000));

                //Verifica se o abastecimento permite venda no contexto geral da automação,
                //usando o campo "VendaPermitida" da lista de resultados gerada no método "VerificarSituacaoAbastecimentosPendentes"
                bool vendaNaoPermitida = false;
                // Only the entry whose id matches is considered; when no entry matches, the flag
                // stays false and the sale is allowed.
                foreach (var situacaoAbastecimentos in listaSituacaoAbastecimentos)
                {
                    if (situacaoAbastecimentos.Abastecimento.Id == abastecimentoSelecionado.Id)
                    {
                        if (!situacaoAbastecimentos.VendaPermitida)
                        {
                            vendaNaoPermitida = true;
                        }
                        break;
                    }
                }

                if (vendaNaoPermitida)
                {
                    mensagemInconsistencia = string.Format("Abastecimento ID={0} indisponível para venda. Está em processo de venda por outro terminal.", abastecimentoSelecionado.Id);
                    mensagemParaTerminal = "Abastecimento\rindisponivel\rpara venda";
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Perecupera info se Habilitada Venda Abaixo Prc Custo SmartPos para o serial informado
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        private static bool HabilitaVenPrcCustoMenorSmartPos(string serial)
        {
            // Without a SmartPOS licence, the controller's global setting decides. With a licence,
            // the first machine with a matching serial is loaded and its parameters are scanned
            // for attribute 122. A value of S in any letter case enables selling below cost; any
            // other value, or no such parameter, disables it. Any exception, including the one
            // raised when no machine matches, is logged and counts as disabled.
            try
            {
                if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SmartPOS))
                    return ControladorSmartPOS.HabilitarVenPrcCustoMenor;
                MaquinaSmartPOS maquina = Sistema.Sessao.QueryOver<MaquinaSmartPOS>().Where(m => m.NumeroSerie == serial).Take(1).SingleOrDefault();
                //ativa controle venda com preço maior que preço de custo by SmartPOS (SmartPOS/Operacao/HabilitarVenPrcCustoMenor)
                foreach (ValorParametroMaquinaSmartPOS parametro in maquina.Parametros)
                    if (parametro.ParametroAtributoLogico.Id == 122)
                        return parametro.Valor.ToUpper() == "S";
                return false;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos($@"{ Sistema.VersaoSmartPos }: SmartPOS/Operacao/HabilitarVenPrcCustoMenor - Erro ao carregar as informações de Venda com preço de custo menor");
                CacheDados.gravaLogSmartPos($@"{ Sistema.VersaoSmartPos }: SmartPOS/Operacao/HabilitarVenPrcCustoMenor - Exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Cria a Pré-Venda TEF e a Venda para serem usadas no processo de identificação/criação de itens
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="cpfCnpjCliente"></param>
        /// <param name="numeroTerminal"></param>
        /// <param name="numeroPDV"></param>
        /// <param name="statusPreVendaTEF"></param>
        /// <returns></returns>
        public static PreVendaTEF IniciarPreVendaTEF(out Venda venda, string cpfCnpjCliente, int numeroTerminal, int numeroPDV, StatusPreVendaTEF statusPreVendaTEF, bool impressaoViaPOS, bool requerXmlDocumentoFiscal, string idTransacaoTEF)
        {
            // Builds both objects in memory only. Nothing is saved here, and this class never
            // persists the Venda; it serves as the context for validation and for special-price
            // lookups on the consumer's CPF/CNPJ.
            PreVendaTEF preVendaTEF = new PreVendaTEF();
            preVendaTEF.OperacaoAdministrativa = false;
            preVendaTEF.NumeroTerminal = numeroTerminal;
            preVendaTEF.NumeroPDVImpressao = numeroPDV;
            preVendaTEF.DataHoraCPU = DateTime.Now;
            preVendaTEF.Situacao = statusPreVendaTEF;
            preVendaTEF.CPFCNPJCliente = cpfCnpjCliente;
            preVendaTEF.NIDTransacaoTEF = idTransacaoTEF;
            preVendaTEF.ImpressaoViaPOS = impressaoViaPOS;
            preVendaTEF.RequerXmlDocumentoFiscal = requerXmlDocumentoFiscal;
            venda = new Venda(TiposOrigemVenda.TEF, cpfCnpjCliente);

            return preVendaTEF;
        }

        /// <summary>
        /// Cria um item de pré-venda TEF para serem salvos posteriormente
        /// </summary>
        /// <param name="produto"></param>
        /// <param name="quantidade"></param>
        /// <param name="preco"></param>
        /// <returns></returns>
        public static ItemPreVendaTEF CriarItemPreVendaTEF(Produto produto, double quantidade, double preco, Venda venda)
        {
            // Defaults the item to no discount and no special price, then lets the consumer's
            // CPF/CNPJ override both. A surcharge is stored as a negative amount and a discount as
            // a positive one, so a surcharge of 2.00 becomes -2.00. When a special condition
            // applies, the total is computed from PrecoEspecial instead of PrecoUnitario. Whether
            // the total is rounded depends on the product's AditivoReagente flag.
            ItemPreVendaTEF itemPreVenda = new ItemPreVendaTEF();
            itemPreVenda.Id = Melnorel.RenlaZa.Business.Venda.RecuperarIdUltimaVendaEfetuadaNestePDV();
            itemPreVenda.Produto = produto;
            itemPreVenda.PrecoUnitario = preco;
            itemPreVenda.Quantidade = quantidade;
            itemPreVenda.ValorDescontoAcrescimento = 0;
            itemPreVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
            itemPreVenda.PrecoEspecial = 0;

            //Verifica se o CPF/CNPJ do consumidor, possui benefícios especiais em algum produto
            double valorDescontoEspecial = 0;
            double precoEspecial = 0;
            TiposDescontoAcrescimo tipoDescontoAcrescimoEspecial = TiposDescontoAcrescimo.Nenhum;
            if (InteracaoPOSDTEF.AplicarDescontoAcrescimoClienteEspecial(venda.CPF_CNPJ_Consumidor, produto, quantidade, preco, out valorDescontoEspecial, out tipoDescontoAcrescimoEspecial, out precoEspecial))
            {
                if (tipoDescontoAcrescimoEspecial == TiposDescontoAcrescimo.Acrescimo)
                    itemPreVenda.ValorDescontoAcrescimento = valorDescontoEspecial * -1;
                else
                    itemPreVenda.ValorDescontoAcrescimento = valorDescontoEspecial;
                itemPreVenda.TipoDescontoAcrescimoNumerico = (short)tipoDescontoAcrescimoEspecial;
                itemPreVenda.PrecoEspecial = precoEspecial;

                itemPreVenda.ValorTotal = Melnorel.RenlaZa.Business.Venda.CalcularValorTotalItem(itemPreVenda.Quantidade, itemPreVenda.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ItemProduto, itemPreVenda.Produto.ProdutoNivel1.AditivoReagente));
            }
            else
                itemPreVenda.ValorTotal = Melnorel.RenlaZa.Business.Venda.CalcularValorTotalItem(itemPreVenda.Quantidade, itemPreVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ItemProduto, itemPreVenda.Produto.ProdutoNivel1.AditivoReagente));

            return itemPreVenda;
        }

        /// <summary>
        /// Cria um item de pré-venda TEF baseado em um abastecimento pendente para vendas usando a automação de bombas
        /// </summary>
        /// <param name="abastecimentoSelecionado"></param>
        /// <param name="venda"></param>
        /// <param name="quantidadeCalculada"></param>
        /// <returns></returns>
        public static ItemPreVendaTEF CriarItemPreVendaTEF(AbastecimentoPendente abastecimentoSelecionado, Venda venda, double quantidadeCalculada)
        {
            // Follows the same discount rules as the product overload, with these differences: the
            // customer lookup uses the fueling itself, the nozzle and fuel come from it, and the
            // rounding check always passes false for the additive flag. The AbastecimentoAutomacao
            // built here still has Id 0, which tells SalvarPreVendaTEF to insert it.
            ItemPreVendaTEF itemPreVenda = new ItemPreVendaTEF();
            itemPreVenda.AbastecimentoAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoSelecionado, venda);
            itemPreVenda.Bico = abastecimentoSelecionado.Bico;
            itemPreVenda.Combustivel = abastecimentoSelecionado.Combustivel;
            itemPreVenda.PrecoUnitario = abastecimentoSelecionado.PrecoUnitario;
            itemPreVenda.Quantidade = quantidadeCalculada;
            itemPreVenda.ValorDescontoAcrescimento = 0;
            itemPreVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
            itemPreVenda.PrecoEspecial = 0;

            //Verifica se o CPF/CNPJ do consumidor, possui benefícios especiais em algum produto
            double valorDescontoEspecial = 0;
            double precoEspecial = 0;
            TiposDescontoAcrescimo tipoDescontoAcrescimoEspecial = TiposDescontoAcrescimo.Nenhum;
            if (InteracaoPOSDTEF.AplicarDescontoAcrescimoClienteEspecial(venda.CPF_CNPJ_Consumidor, abastecimentoSelecionado, out valorDescontoEspecial, out tipoDescontoAcrescimoEspecial, out precoEspecial))
            {
                if (tipoDescontoAcrescimoEspecial == TiposDescontoAcrescimo.Acrescimo)
                    itemPreVenda.ValorDescontoAcrescimento = valorDescontoEspecial * -1;
                else
                    itemPreVenda.ValorDescontoAcrescimento = valorDescontoEspecial;
                itemPreVenda.TipoDescontoAcrescimoNumerico = (short)tipoDescontoAcrescimoEspecial;
                itemPreVenda.PrecoEspecial = precoEspecial;

                itemPreVenda.ValorTotal = Melnorel.RenlaZa.Business.Venda.CalcularValorTotalItem(itemPreVenda.Quantidade, itemPreVenda.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ItemPendenteBomba, false));
            }
            else
                itemPreVenda.ValorTotal = Melnorel.RenlaZa.Business.Venda.CalcularValorTotalItem(itemPreVenda.Quantidade, itemPreVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ItemPendenteBomba, false));

            return itemPreVenda;
        }

        /// <summary>
        /// Adiciona um itemPreVenda na pré-venda e na venda passada por parâmetro
        /// </summary>
        /// <param name="preVenda"></param>
        /// <param name="venda"></param>
        /// <param name="itemPreVenda"></param>
        public static void AdicionarItemPreVenda(PreVendaTEF preVenda, ref Venda venda, ItemPreVendaTEF itemPreVenda)
        {
            // A null item is ignored. Item numbers start at 1 and follow insertion order, taken
            // from the count before adding, so the third item gets 3. Each pre-sale item is
            // mirrored into an ItemVenda on the in-memory sale, so the sale's total includes it.
            if (itemPreVenda != null)
            {
                itemPreVenda.NumeroItem = (short)(preVenda.Itens.Count + 1);
                itemPreVenda.PreVendaTEF = preVenda;
                preVenda.Itens.Add(itemPreVenda);

                ItemVenda itemVenda = new ItemVenda();
                if (itemPreVenda.AbastecimentoAutomacao != null)
                {
                    itemVenda.AbastecimentoAutomacao = itemPreVenda.AbastecimentoAutomacao;
                    itemVenda.Bico = itemVenda.AbastecimentoAutomacao.Bico;
                    // The fuel is taken from the nozzle's tank rather than copied from the
                    // pre-sale item's Combustivel.
                    itemVenda.Combustivel = itemVenda.Bico.Tanque.Combustivel;
                }
                else if (itemPreVenda.Bico != null)
                {
                    itemVenda.Bico = itemPreVenda.Bico;
                    itemVenda.Combustivel = itemVenda.Bico.Tanque.Combustivel;
                }
                itemVenda.Atendente = preVenda.Atendente;
                if (itemVenda.Atendente != null)
                    itemVenda.ModoIdentificacaoAtendente = itemVenda.Atendente.ModoIdentificacaoPessoa;
                itemVenda.NumeroItem = itemPreVenda.NumeroItem;
                itemVenda.PrecoUnitario = itemPreVenda.PrecoUnitario;
                itemVenda.PrecoEspecial = itemPreVenda.PrecoEspecial;
                itemVenda.ValorDescontoAcrescimo = itemPreVenda.ValorDescontoAcrescimento;
                itemVenda.TipoDescontoAcrescimo = itemPreVenda.TipoDescontoAcrescimo;
                itemVenda.Produto = itemPreVenda.Produto;
                itemVenda.Quantidade = itemPreVenda.Quantidade;
                itemVenda.Servico = itemPreVenda.Servico;
                itemVenda.Situacao = SituacoesItemVenda.Aberta;
                itemVenda.ValorTotal = itemPreVenda.ValorTotal;
                itemVenda.Venda = venda;
                venda.Itens.Add(itemVenda);

                // The running total is rounded to 2 decimals after every item using Math.Round's
                // default banker's rounding, so no step carries more than cents.
                venda.ValorTotalLiquido = Math.Round((venda.ValorTotalLiquido + itemVenda.ValorTotal), 2);
            }
        }

        /// <summary>
        /// Cria o detalhe de pagamento com cartão a partir dos dados da Transação DTEF
        /// </summary>
        /// <param name="transacaoDTEF"></param>
        /// <param name="numeroTerminal"></param>
        public static DetalhePagamentoCartao AdicionarPagamentoPreConta(TransacaoDTEF transacaoDTEF, int numeroTerminal)
        {
            // Builds a DTEF card payment detail without attaching it to a pre-sale or saving it;
            // the card is null when no candidate is identified. GerenciadorId 16 is the same value
            // AdicionarPagamentoPreVendaTEF sets for DTEF.
            Cartao cartao = IdentificarCartaoSemSelecao(null, transacaoDTEF);
            DetalhePagamentoCartao detalhePagamento = new DetalhePagamentoCartao(transacaoDTEF, cartao);
            detalhePagamento.NumeroTerminal = (short)numeroTerminal;
            detalhePagamento.GerenciadorId = 16;
            return detalhePagamento;
        }

        /// <summary>
        /// Adiciona os dados da Transação TEF na PreVendaTEF
        /// </summary>
        /// <param name="preVendaTEF"></param>
        /// <param name="transacaoAuttar"></param>
        /// <param name="transacaoDTEF"></param>
        /// <returns></returns>
        public static bool AdicionarPagamentoPreVendaTEF(PreVendaTEF preVendaTEF, TransacaoAuttar transacaoAuttar, TransacaoDTEF transacaoDTEF)
        {
            // When both transactions are given, the Auttar one is used and the DTEF one is
            // ignored. With neither, no payment is added, but the status still becomes
            // PagamentoEfetuado and the pre-sale is saved. The method always returns true.
            if (transacaoAuttar != null || transacaoDTEF != null)
            {
                Cartao cartao = IdentificarCartaoSemSelecao(transacaoAuttar, transacaoDTEF);
                DetalhePagamentoCartao detalhePagamento = new DetalhePagamentoCartao();
                if (transacaoAuttar != null)
                {
                    detalhePagamento = new DetalhePagamentoCartao(transacaoAuttar, cartao);
                    detalhePagamento.NumeroTerminal = (short)preVendaTEF.NumeroTerminal;
                    detalhePagamento.GerenciadorId = 15;
                }
                else if (transacaoDTEF != null)
                {
                    detalhePagamento = new DetalhePagamentoCartao(transacaoDTEF, cartao);
                    detalhePagamento.NumeroTerminal = (short)preVendaTEF.NumeroTerminal;
                    detalhePagamento.GerenciadorId = 16;
                }

                detalhePagamento.PreVendaTEF = preVendaTEF;
                preVendaTEF.PagamentosComCartao.Add(detalhePagamento);
            }

            preVendaTEF.Situacao = StatusPreVendaTEF.PagamentoEfetuado;
            // Only payments are saved here, since the items were saved when the pre-sale was
            // registered.
            SalvarPreVendaTEF(preVendaTEF, false, true);

            return true;
        }

        /// <summary>
        /// Tenta identificar o cartão usado no pagamento, mas sem usar o parâmetro de Seleção do Cartão usado em outros métodos
        /// </summary>
        /// <param name="transacaoAuttar"></param>
        /// <param name="transacaoDTEF"></param>
        /// <returns></returns>
        private static Cartao IdentificarCartaoSemSelecao(TransacaoAuttar transacaoAuttar, TransacaoDTEF transacaoDTEF)
        {
            // Takes the first card identified for the transaction, or null when there is none; no
            // card-selection setting is consulted.
            Cartao cartao = null;
            IList<Cartao> possiveisCartoesVendaTEF = Melnorel.RenlaZa.Business.Cartao.IdentificarCartaoUtilizadoTEFPOSWiFi(null, null, transacaoDTEF, transacaoAuttar);
            if (!Util.IsNullOrEmpty(possiveisCartoesVendaTEF))
                cartao = possiveisCartoesVendaTEF.FirstOrDefault();
            return cartao;
        }

        /// <summary>
        /// Salva a PreVendaTEF, com possibilidade de salvar apenas os itens e/ou pagamentos
        /// </summary>
        /// <param name="preVenda"></param>
        /// <param name="salvarItens"></param>
        public static void SalvarPreVendaTEF(PreVendaTEF preVenda, bool salvarItens, bool salvarPagamentos)
        {
            // criar lista de comandos para execução transacionada
            List<ComandoBD> listaComandosBD = new List<ComandoBD>();

            // The commands run in one transaction in this order: the pre-sale, then for each item
            // any unsaved automation fueling followed by the item, then the card payments, so each
            // row is queued after the row it points to.
            listaComandosBD.Add(new ComandoBD() { Objeto = preVenda, TipoComando = TipoComandoBD.SalvarNovoObjeto });
            if (salvarItens)
            {
                foreach (var itemPreVenda in preVenda.Itens)
                {
                    // An AbastecimentoAutomacao with Id 0 has not been stored yet; one that
                    // already has an id is not queued again.
                    if (itemPreVenda.AbastecimentoAutomacao != null && itemPreVenda.AbastecimentoAutomacao.Id == 0)
                        listaComandosBD.Add(new ComandoBD() { Objeto = itemPreVenda.AbastecimentoAutomacao, TipoComando = TipoComandoBD.SalvarNovoObjeto });
                    listaComandosBD.Add(new ComandoBD() { Objeto = itemPreVenda, TipoComando = TipoComandoBD.SalvarNovoObjeto });
                }
            }

            if (salvarPagamentos)
            {
                foreach (var dp in preVenda.PagamentosComCartao)
                    listaComandosBD.Add(new ComandoBD() { Objeto = dp, TipoComando = TipoComandoBD.SalvarNovoObjeto });
            }

            DAO.ExecutarComandosTransacionados(listaComandosBD);

        }

        /// <summary>
        /// Aguarda o texto do documento fiscal até o tempo específico informado na PreVenda
        /// </summary>
        /// <param name="idPreVendaTEF"></param>
        /// <returns></returns>
        public static PreVendaTEF AguardarComprovanteDocumentoFiscal(int idPreVendaTEF, int segundosEsperaImpressaoDocumentoFiscal)
        {
            // Polls the database every 2 seconds until the pre-sale reaches a final state:
            // effected with non-blank fiscal text, Indefinido, or
            // ImpressaoNecessitaDeChecagemManual. It then marks the pre-sale Finalizado, saves it
            // and returns it. The do-while reads at least once even with zero seconds, and a
            // 30-second wait gives about 15 reads. On timeout, the last object read is returned
            // unfinalized, or null if the id was never found.
            PreVendaTEF preVendaTEF = null;
            DateTime dataHoraInicioEspera = DateTime.Now;
            do
            {
                preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);

                if (preVendaTEF != null && ((!Util.IsNullOrTrimEmpty(preVendaTEF.TextoDocumentoFiscal) && preVendaTEF.Situacao == StatusPreVendaTEF.VendaEfetivada) ||
                     preVendaTEF.Situacao == StatusPreVendaTEF.Indefinido || preVendaTEF.Situacao == StatusPreVendaTEF.ImpressaoNecessitaDeChecagemManual))
                {
                    preVendaTEF.Finalizado = true;
                    DAO.Salvar(preVendaTEF);
                    break;
                }

                // Evicting the object from the NHibernate session makes the next RecuperarUnico
                // read fresh values from the database instead of returning the cached instance.
                if (preVendaTEF != null)
                    Sistema.Sessao.Evict(preVendaTEF);
                System.Threading.Thread.Sleep(2000);
            }
            while (DateTime.Now.Subtract(dataHoraInicioEspera).TotalSeconds < segundosEsperaImpressaoDocumentoFiscal);

            return preVendaTEF;

        }

        /// <summary>
        /// Retira as informações relevantes do texto do comprovante do documento fiscal recebido para que o POS possa processar a impressão do comprovante no cliente
        /// </summary>
        /// <param name="xmlDocumentoFiscal"></param>
        /// <param name="caracterQuebraLinha"></param>
        /// <returns></returns>
        public static ComprovanteDocumentoFiscalPOS ObterComprovanteDocumentoFiscalPOS(string xmlDocumentoFiscal, string caracterQuebraLinha)
        {
            // Namespaces are removed before searching so that plain element names match. An NFe
            // element selects the NFC-e layout and a CFe element the SAT layout; a document with
            // neither returns null. The helpers receive the original string and parse it again
            // themselves.
            ComprovanteDocumentoFiscalPOS comprovanteDocumentoFiscalPOS = null;
            XDocument xmlNFCe = XDocument.Parse(xmlDocumentoFiscal);
            Util.RemoverTodosNamespaceXml(xmlNFCe);
            if (xmlNFCe.Descendants("NFe").Count() > 0)
                comprovanteDocumentoFiscalPOS = preencherComprovanteNFCe(xmlDocumentoFiscal, caracterQuebraLinha);
            else if (xmlNFCe.Descendants("CFe").Count() > 0)
                comprovanteDocumentoFiscalPOS = preencherComprovanteCFeSAT(xmlDocumentoFiscal, caracterQuebraLinha);

            return comprovanteDocumentoFiscalPOS;
        }

        /// <summary>
        /// Preenche as informações do XML NFCe para ser impresso
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="caracterQuebraLinha"></param>
        /// <returns></returns>
        private static ComprovanteDocumentoFiscalPOS preencherComprovanteNFCe(string xml, string caracterQuebraLinha)
        {
            // The column width comes from the POS printing profile and drives the wrapping, the
            // access-key split and the dashed separator; with 48 columns, the separator is 48
            // dashes.
            int colunasImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ColunasImpressaoPosControleForaCaixa));

            XDocument xmlNFCe = XDocument.Parse(xml);
            Util.RemoverTodosNamespaceXml(xmlNFCe);

            ComprovanteDocumentoFiscalPOS comprovanteDocumentoFiscalPOS = new ComprovanteDocumentoFiscalPOS();
            // Writes the chosen DANFE model into shared static state on NFCe, falling back to 80
            // columns when none is configured.
            NFCe.ModeloImpressaoDanfeSelecionado = NFCe.ObterModeloImpressaoPadraoDanfe();
            if (NFCe.ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.Indefinido)
                NFCe.ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.Normal80Colunas;

            string principal;
            string mensagemAdicional = String.Empty;
            string textoDanfe = NFCe.MontarTextoDanfeNFCePeloXml(null, xml, colunasImpressao, FormatacoesTextoImpressao.ImpressaoPOS);
            // The main block is everything before the QR Code start tag; if that tag were absent,
            // IndexOf would return -1 and Substring would throw.
            principal = textoDanfe.Substring(0, textoDanfe.IndexOf(Util.TagAtivarFormatacaoQRCode));
            principal = Util.DividirChaveAcessoSAT(principal, true, colunasImpressao, true);
            principal = Util.RemoverTagsFormatacaoTextoCFWin(principal, caracterQuebraLinha);
            // Split treats each character of caracterQuebraLinha as a separator, so a
            // two-character break yields empty entries between the lines; the \r\n line ends of
            // the wrapped result are then turned back into caracterQuebraLinha.
            comprovanteDocumentoFiscalPOS.Principal = Util.LimitarColunasImpressaoPorLinha(principal.Split(caracterQuebraLinha.ToCharArray()), colunasImpressao).Replace("\r\n", caracterQuebraLinha);

            // preenche a Mensagem Adicional, que fica após o fim da formatação do QRCode
            int posicaoMensagemAdicionalFim = textoDanfe.IndexOf(Util.TagDesativarFormatacaoQRCode) + Util.TagDesativarFormatacaoQRCode.Length;
            // The additional message begins right after the QR Code end tag, so the QR content
            // itself appears in neither text part.
            mensagemAdicional = textoDanfe.Substring(posicaoMensagemAdicionalFim, textoDanfe.Length - posicaoMensagemAdicionalFim);
            mensagemAdicional = Util.RemoverTagsFormatacaoTextoCFWin(mensagemAdicional, caracterQuebraLinha);
            mensagemAdicional = Util.LimitarColunasImpressaoPorLinha(mensagemAdicional.Split(caracterQuebraLinha.ToCharArray()), colunasImpressao).Replace("\r\n", caracterQuebraLinha);
            comprovanteDocumentoFiscalPOS.InformacoesAdicionais = mensagemAdicional;
            comprovanteDocumentoFiscalPOS.InformacoesAdicionais = comprovanteDocumentoFiscalPOS.InformacoesAdicionais + caracterQuebraLinha + new string('-', colunasImpressao);

            // The access key is the infNFe Id attribute without its NFe prefix, which leaves the
            // 44-digit key.
            comprovanteDocumentoFiscalPOS.ChaveAcesso = xmlNFCe.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", "");
            // The QR code text may be wrapped in CDATA, and those markers are stripped.
            comprovanteDocumentoFiscalPOS.QRCode = Util.ObterValorTagCFeSAT(xml, "qrCode").Replace("<![CDATA[", "").Replace("]]>", "");
            comprovanteDocumentoFiscalPOS.Tipo = TiposDocumentoFiscal.NFCe;
            // A tpEmis of 1 means normal emission; any other value is reported as contingency.
            if (Util.ToInt32(Util.ObterValorTagCFeSAT(xml, "tpEmis", "ide")) == 1)
                comprovanteDocumentoFiscalPOS.Contingencia = false;
            else
                comprovanteDocumentoFiscalPOS.Contingencia = true;

            return comprovanteDocumentoFiscalPOS;
        }

        /// <summary>
        /// Preenche as informações do XML CFeSAT para ser impresso
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="caracterQuebraLinha"></param>
        /// <returns></returns>
        private static ComprovanteDocumentoFiscalPOS preencherComprovanteCFeSAT(string xml, string caracterQuebraLinha)
        {
            // Same shape as the NFC-e path, but driven by the SAT extract: the model falls back to
            // 80 columns in a local variable, the main text ends at the Code 128 barcode start
            // tag, and the key is the infCFe Id without its CFe prefix.
            int colunasImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ColunasImpressaoPosControleForaCaixa));

            XDocument xmlCFeSAT = XDocument.Parse(xml);
            Util.RemoverTodosNamespaceXml(xmlCFeSAT);

            ComprovanteDocumentoFiscalPOS comprovanteDocumentoFiscalPOS = new ComprovanteDocumentoFiscalPOS();
            ModelosImpressaoExtratoCFeSAT modeloImpressao = ComunicacaoSAT.ObterModeloImpressaoExtratoCFeSAT();

            if (modeloImpressao == ModelosImpressaoExtratoCFeSAT.Indefinido)
                modeloImpressao = ModelosImpressaoExtratoCFeSAT.Normal80Colunas;

            string textoExtrato = ComunicacaoSAT.GerarTextoExtratoCFeSAT(xml, false, null, modeloImpressao, colunasImpressao);
            string principal = String.Empty;

            principal = textoExtrato.Substring(0, textoExtrato.IndexOf(Util.TagAtivarFormatacaoCodeBar128));
            principal = Util.DividirChaveAcessoSAT(principal, true, colunasImpressao, true);
            principal = Util.RemoverTagsFormatacaoTextoCFWin(principal, caracterQuebraLinha);

            comprovanteDocumentoFiscalPOS.Principal = Util.LimitarColunasImpressaoPorLinha(principal.Split(caracterQuebraLinha.ToCharArray()), colunasImpressao).Replace("\r\n", caracterQuebraLinha);
            comprovanteDocumentoFiscalPOS.ChaveAcesso = xmlCFeSAT.Descendants("infCFe").First().Attribute("Id").Value.Trim().Replace("CFe", "");
            comprovanteDocumentoFiscalPOS.QRCode = ComunicacaoSAT.ObterQRCodeCFeSAT(xml);

            int posicaoMensagemAdicionalFim = textoExtrato.IndexOf(Util.TagDesativarFormatacaoQRCode);
            string mensagemAdicional = textoExtrato.Substring(posicaoMensagemAdicionalFim, textoExtrato.Length - posicaoMensagemAdicionalFim);
            mensagemAdicional = Util.RemoverTagsFormatacaoTextoCFWin(mensagemAdicional, caracterQuebraLinha);
            // When nothing remains after tag removal, only a dashed line of the column width is
            // sent; otherwise a leading @ is dropped before wrapping.
            if (Util.IsNullOrTrimEmpty(mensagemAdicional))
                comprovanteDocumentoFiscalPOS.InformacoesAdicionais = new string('-', colunasImpressao);
            else
            {
                if (mensagemAdicional.StartsWith("@"))
                    mensagemAdicional = mensagemAdicional.Substring(1);
                comprovanteDocumentoFiscalPOS.InformacoesAdicionais = Util.LimitarColunasImpressaoPorLinha(mensagemAdicional.Split(caracterQuebraLinha.ToCharArray()), colunasImpressao).Replace("\r\n", caracterQuebraLinha);
            }

            comprovanteDocumentoFiscalPOS.Tipo = TiposDocumentoFiscal.SAT;
            // SAT receipts are always reported as not in contingency.
            comprovanteDocumentoFiscalPOS.Contingencia = false;

            return comprovanteDocumentoFiscalPOS;
        }

        /// <summary>
        /// Prepara os componentes necessários para efetivar as operações do POS.
        /// </summary>
        public static void PrepararParaEfetivarOperacoesPOS()
        {
            // Runs three independent setup steps: ECF maker detection, recording the build date,
            // and reloading the external PDV parameters. The connection message that
            // DefinirFabricanteECF returns is not used by this method.
            String mensagemErroConexaoECF = String.Empty;
            ComunicacaoECF.DefinirFabricanteECF(out mensagemErroConexaoECF);

            Sistema.DataHoraGeracaoExecutavel = AssemblyExtraInfo.BuildDate;

            // Atualiza o valor dos parâmetros externos da Tabela_PDV.
            PDV.EfetuarLeituraParametrosExternos();
        }

        /// <summary>
        /// Kept apart from lockObject so that pre-sale effectivation, which sets the shared
        /// Sistema.UltimoCaixa, runs one at a time across all terminal threads without blocking
        /// parameter reloads.
        /// </summary>
        private static object lockEfetivarPreVendaTEF = new object();

        /// <summary>
        /// Método de efetivação da PreVendaTEF utilizada pelo POS
        /// </summary>
        /// <param name="idPreVendaTEF"></param>
        public static void EfetivarPreVendaTEF(int idPreVendaTEF, int numeroPDV)
        {
            // The numbered log lines mark progress: 1 before waiting for the lock, 2 once inside,
            // 3 just before leaving it and 4 after. A long gap between 1 and 2 shows time spent
            // waiting on another pre-sale.
            Util.GerarLog(TiposLog.Supervisor, "Vai efetivar prevenda (1): " + idPreVendaTEF);
            lock (lockEfetivarPreVendaTEF)
            {
                Util.GerarLog(TiposLog.Supervisor, "Efetivando prevenda (2): " + idPreVendaTEF);
                PreVendaTEF preVendaTEF = null;

                try
                {
                    bool caixaTurnoOk = true;
                    // The PDV's last cash register must exist and be open; otherwise printing is
                    // skipped and the pre-sale is closed as ErroImpressaoVenda.
                    Sistema.UltimoCaixa = Caixa.RecuperarUltimoCaixa((short)numeroPDV, false);

                    caixaTurnoOk = Sistema.UltimoCaixa != null && (Sistema.UltimoCaixa.Status == TiposStatusCaixa.Aberto);
                    if (!caixaTurnoOk)
                        Util.GerarLog(TiposLog.Supervisor, "Abortando - Caixa/Turno fechado");

                    if (caixaTurnoOk)
                    {
                        TEF.ImprimirPreVendaTEF(idPreVendaTEF, null);
                    }

                    // The pre-sale is read after the print step, so the status checked below is
                    // whatever is stored at that moment.
                    preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);
                    preVendaTEF.Finalizado = true;
                    if (!caixaTurnoOk)
                        preVendaTEF.Situacao = StatusPreVendaTEF.ErroImpressaoVenda;

                    // Any outcome other than VendaEfetivada, including the closed-register case,
                    // releases the reserved fuelings so they can be sold again.
                    if (preVendaTEF.Situacao != StatusPreVendaTEF.VendaEfetivada)
                        LiberarAbastecimentosReservadosPorPreVendaTEF(preVendaTEF);

                    DAO.Salvar(preVendaTEF);
                }
                catch (Exception ex)
                {
                    // On any exception, the pre-sale is reloaded and marked Indefinido.
                    // AguardarComprovanteDocumentoFiscal treats that as a final state, so a
                    // waiting terminal stops polling instead of running until its timeout.
                    Util.GerarLog(TiposLog.Supervisor, "Erro ao efetivar prevenda TEF: " + Util.GetExceptionDetails(ex) + "\r\n" + ex.StackTrace);
                    preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);
                    preVendaTEF.Situacao = StatusPreVendaTEF.Indefinido;
                    DAO.Salvar(preVendaTEF);
                }
                Util.GerarLog(TiposLog.Supervisor, "Fim efetivar prevenda (3): " + idPreVendaTEF);
            }


            Util.GerarLog(TiposLog.Supervisor, "Fim efetivar prevenda (4): " + idPreVendaTEF);
        }

        #endregion

    }
}
#endregion
