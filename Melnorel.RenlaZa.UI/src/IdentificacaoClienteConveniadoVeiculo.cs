/*
 * Runs the dialog that finds out who a sale is for. It starts with a customer search and may go on
 * to an agreement holder, then a vehicle, or it may take an unregistered CPF/CNPJ instead. Each
 * search comes in through the panel's LocalizarEntidade event and goes to
 * Business.Cliente.LocalizarEntidade together with the scratch vendaSimulada. Each entity found is
 * validated once and stored on that scratch sale, and tipoEntidadePesquisada records which step
 * the panel is on. Once identificacaoConcluida is set, OK or Enter copies the scratch sale into
 * DadosIdentificacaoClienteConveniadoVeiculo and closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using NHibernate;
using AMS.Profile;

using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;

using Melnorel.RenlaZa.Data.Enum;
using System.Windows.Interop;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for IdentificacaoClienteConveniadoVeiculo.xaml
    /// </summary>
    public partial class IdentificacaoClienteConveniadoVeiculo : BaseWindow
    {
        #region Construtor

        /// <summary>
        /// The handlers are attached before reiniciarOperacaoTela runs, and all of it comes after
        /// InitializeComponent because every step goes through the named XAML screen.
        /// </summary>
        public IdentificacaoClienteConveniadoVeiculo()
        {
            InitializeComponent();

            // Created here so finalizarOperacaoTela always has an object to fill; a caller that
            // assigns the property afterwards replaces it.
            DadosIdentificacaoClienteConveniadoVeiculo = new DadosIdentificacaoClienteConveniadoVeiculo();

            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.LocalizarEntidade += new PainelClienteConveniadoVeiculo.LocalizarEntidadeHandler(PainelCliente_LocalizarEntidade);
            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.FinalizouDadosVeiculo += new PainelClienteConveniadoVeiculo.InformarDadosVeiculoHandler(PainelCliente_FinalizouDadosVeiculo);
            telaIdentificacaoClienteConveniadoVeiculo.EventoCancelarClick += new TelaIdentificacaoClienteConveniadoVeiculo.DelegateEventoCancelarClick(telaIdentificacaoClienteConveniadoVeiculo_EventoCancelarClick);
            telaIdentificacaoClienteConveniadoVeiculo.EventoOKClick += new TelaIdentificacaoClienteConveniadoVeiculo.DelegateEventoOKClick(telaIdentificacaoClienteConveniadoVeiculo_EventoOKClick);

            // This creates vendaSimulada and puts the panel in customer mode; without it the first
            // search and finalizarOperacaoTela would work on a null sale.
            reiniciarOperacaoTela();
        }

        /// <summary>
        /// OK closes the dialog when identification is complete or when the panel permits leaving;
        /// otherwise it asks the panel to finish its pending entry and stays open.
        /// </summary>
        private void telaIdentificacaoClienteConveniadoVeiculo_EventoOKClick()
        {
            if (identificacaoConcluida || telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.PermitirSairSistema())
            {
                finalizarOperacaoTela();
            }
            else
            {
                telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ForcarFinalizacaoEntradaDados();
            }
        }

        /// <summary>
        /// When the panel does not permit leaving, Cancel goes back to the first step; otherwise it
        /// asks for confirmation and closes with DialogResult false.
        /// </summary>
        private void telaIdentificacaoClienteConveniadoVeiculo_EventoCancelarClick()
        {
            if (!telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.PermitirSairSistema())
            {
                reiniciarOperacaoTela();
            }
            else
            {
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Atencao))
                    this.DialogResult = false;
            }
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// Classe de entrada e retorno, que conterá os dados de venda à identificar
        /// </summary>
        public DadosIdentificacaoClienteConveniadoVeiculo DadosIdentificacaoClienteConveniadoVeiculo { get; set; }

        /// <summary>
        /// Step currently being searched; it is set back to Cliente on every reset and chooses
        /// which selection mode the panel returns to after a failed search.
        /// </summary>
        private TiposEntidadePesquisada tipoEntidadePesquisada = default(TiposEntidadePesquisada);

        /// <summary>
        /// Scratch sale that gathers the choices; it goes to the search through e.Venda and to the
        /// panel through AtribuirVenda, and a new one is made on every reset.
        /// </summary>
        private Venda vendaSimulada = null;
        /// <summary>
        /// Set once nothing more needs entering, so that OK and Enter finish without asking the
        /// panel.
        /// </summary>
        private bool identificacaoConcluida = false;

        /// <summary>
        /// Last customer, agreement holder and plate that passed validation (zero or empty means
        /// none); a later search that carries the same entity, such as the customer again while
        /// looking up the vehicle, skips validating it and its prompts.
        /// </summary>
        private int idUltimoClienteValidado = 0;
        private int idUltimoConveniadoValidado = 0;
        private string placaUltimoVeiculoValidado = String.Empty;

        #endregion

        #region Métodos e Eventos

        /// <summary>
        /// Método para finalizar a operação quando todos os dados de identificação tiverem sido informados
        /// </summary>
        private void finalizarOperacaoTela()
        {
            // Relies on vendaSimulada, which always exists after the constructor; only the sale's
            // identification fields are copied out.
            DadosIdentificacaoClienteConveniadoVeiculo.ClientePrecoEspecial = vendaSimulada.ClientePrecoEspecial;
            DadosIdentificacaoClienteConveniadoVeiculo.Cliente = vendaSimulada.Cliente as Data.Cliente;
            DadosIdentificacaoClienteConveniadoVeiculo.Conveniado = vendaSimulada.Conveniado;

            // A vehicle whose plate is null or holds only dashes, for example "-" which becomes ""
            // after Replace, is dropped so the caller never gets a vehicle without a plate; the
            // plain Placa text is still copied below.
            if (vendaSimulada.Veiculo != null && (vendaSimulada.Veiculo.Placa == null || this.vendaSimulada.Veiculo.Placa.Replace("-", "").IsNullOrTrimEmpty()))
                vendaSimulada.Veiculo = null;

            DadosIdentificacaoClienteConveniadoVeiculo.Veiculo = vendaSimulada.Veiculo;
            DadosIdentificacaoClienteConveniadoVeiculo.Marca = vendaSimulada.MarcaVeiculo;
            DadosIdentificacaoClienteConveniadoVeiculo.Placa = vendaSimulada.PlacaVeiculo;
            DadosIdentificacaoClienteConveniadoVeiculo.Motorista = vendaSimulada.Motorista;
            DadosIdentificacaoClienteConveniadoVeiculo.KM = vendaSimulada.Kilometragem;
            DadosIdentificacaoClienteConveniadoVeiculo.CPF_CNPJ_Cliente = vendaSimulada.CPF_CNPJ_Consumidor;
            // Setting DialogResult closes a window opened with ShowDialog and becomes its return
            // value.
            this.DialogResult = true;
        }

        /// <summary>
        /// The vehicle details entered on the panel overwrite those on the scratch sale, and
        /// identification then counts as complete.
        /// </summary>
        private void PainelCliente_FinalizouDadosVeiculo(object sender, PainelClienteConveniadoVeiculo.InformarDadosVeiculoEventArgs e)
        {
            vendaSimulada.PlacaVeiculo = e.Placa;
            vendaSimulada.MarcaVeiculo = e.Marca;
            vendaSimulada.Motorista = e.NomeCondutor;
            vendaSimulada.Kilometragem = e.KM;

            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.AtualizarCamposSaldoFrequencia();
            identificacaoConcluida = true;
            // Focus is queued on the dispatcher at Render priority, so it runs after this event's
            // handling has returned and ends up on OK.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => telaIdentificacaoClienteConveniadoVeiculo.BarraBotoesOKCancelar.ButtonOKSetFocus()));
        }

        private void PainelCliente_LocalizarEntidade(object sender, LocalizarEntidadeEventArgs e)
        {
            // The search sees the choices made so far; the handler then reads its results back
            // from e.
            e.Venda = vendaSimulada;

            Business.Cliente.LocalizarEntidade(sender, e, false);

            // An invalid result, or no one searched, puts the panel back in the selection mode of
            // the current step so the operator can try again.
            if (e.EntidadeInvalida || e.TipoRetorno == TiposRetornoLocalizarEntidade.NenhumaPessoaPesquisada)
            {
                if (tipoEntidadePesquisada == TiposEntidadePesquisada.Cliente)
                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoCliente();
                else if (tipoEntidadePesquisada == TiposEntidadePesquisada.Conveniado)
                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoConveniado();
                else if (tipoEntidadePesquisada == TiposEntidadePesquisada.Veiculo)
                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoVeiculo();
            }
            else
            {
                // When an agreement holder or vehicle is being searched and none of that kind came
                // back, the handler returns and leaves the panel as it is.
                if (tipoEntidadePesquisada == TiposEntidadePesquisada.Conveniado && e.Conveniado == null)
                    return;
                else if (tipoEntidadePesquisada == TiposEntidadePesquisada.Veiculo
                    && e.Veiculo == null)
                    return;

                // Each validation call overwrites these outputs, so the values of the last call
                // that ran are the ones used below.
                bool bloquearUsoDebito = false, bloquearUsoCreditoCheque = false, selecionarConveniado = false;
                bool selecaoValida = false;

                // True when a customer, agreement holder or vehicle came back; when none did, the
                // CPF/CNPJ branch below runs.
                if (!(e.Pessoa == null && e.Conveniado == null) || e.Veiculo != null)
                {
                    if (e.Pessoa != null)
                    {
                        if (!(e.Pessoa.Id == idUltimoClienteValidado))
                        {
                            // Any failed validation marks the entity invalid and returns at once,
                            // so nothing is stored on the sale.
                            selecaoValida = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(e.Pessoa as Data.Cliente, null, null, TiposEntidadePesquisada.Cliente, false, out bloquearUsoDebito, out bloquearUsoCreditoCheque, out selecionarConveniado, FinalidadesValidacaoCliente.IdentificacaoVenda);

                            if (!selecaoValida)
                            {
                                e.EntidadeInvalida = true;
                                return;
                            }
                            else
                            {
                                idUltimoClienteValidado = e.Pessoa.Id;

                                // A preferential customer, when enabled and none is chosen yet, is
                                // kept only as ClientePrecoEspecial. The field is cleared and the
                                // id is reset to 0, so the next customer search, even of the same
                                // person, is validated as the sale's customer.
                                if ((TratarSelecaoClientePreferencial && vendaSimulada.ClientePrecoEspecial == null) && (e.Pessoa as Data.Cliente).ValidarClientePreferencialConsumidor())
                                {
                                    vendaSimulada.ClientePrecoEspecial = e.Pessoa as Data.Cliente;
                                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.TextBoxIdentificacaoCliente.Text = String.Empty;
                                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoClientePreferencial(true);
                                    telaIdentificacaoClienteConveniadoVeiculo.AlterarTextoBotaoCancelar("Voltar");
                                    idUltimoClienteValidado = 0;
                                    return;
                                }
                            }
                        }
                    }

                    if (e.Conveniado != null)
                    {
                        if (!(e.Conveniado.Id == idUltimoConveniadoValidado))
                        {
                            // The agreement holder is validated in the context of the customer
                            // from the same search.
                            selecaoValida = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(e.Pessoa as Data.Cliente, e.Conveniado, null, TiposEntidadePesquisada.Conveniado, false, out bloquearUsoDebito, out bloquearUsoCreditoCheque, out selecionarConveniado, FinalidadesValidacaoCliente.IdentificacaoVenda);

                            if (!selecaoValida)
                            {
                                e.EntidadeInvalida = true;
                                return;
                            }
                            else
                                idUltimoConveniadoValidado = e.Conveniado.Id;
                        }
                    }

                    if (e.Veiculo != null)
                    {
                        // The plate is compared as a case-sensitive string, so the same plate
                        // typed in different case counts as a new vehicle.
                        if (e.Veiculo.Placa != placaUltimoVeiculoValidado)
                        {
                            selecaoValida = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(e.Pessoa as Data.Cliente, e.Conveniado, e.Veiculo, TiposEntidadePesquisada.Veiculo, false, out bloquearUsoDebito, out bloquearUsoCreditoCheque, out selecionarConveniado, FinalidadesValidacaoCliente.IdentificacaoVenda);

                            if (!selecaoValida)
                            {
                                e.EntidadeInvalida = true;
                                return;
                            }
                            else
                                placaUltimoVeiculoValidado = e.Veiculo.Placa;
                        }
                    }

                    // This is only true when at least one validation ran in this call and passed,
                    // because every failure has already returned.
                    if (selecaoValida)
                    {
                        if (e.Pessoa != null)
                            Business.Cliente.ApresentarMensagensCliente(e.Pessoa);

                        if (e.Conveniado != null)
                            Business.Cliente.ApresentarMensagensCliente(e.Conveniado);

                        // Driver and mileage are cleared because the entity chosen has changed;
                        // Horimetro is passed on to the panel unchanged.
                        vendaSimulada.BloquearPagamentoCreditoCheque = bloquearUsoCreditoCheque;

                        vendaSimulada.Cliente = e.Pessoa;
                        vendaSimulada.Conveniado = e.Conveniado;
                        vendaSimulada.Veiculo = e.Veiculo;

                        vendaSimulada.Motorista = String.Empty;
                        vendaSimulada.Kilometragem = 0;

                        telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.AtribuirVenda(vendaSimulada);
                        telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.Atribuir(vendaSimulada.Cliente as Data.Cliente,
                                                                                       vendaSimulada.Conveniado,
                                                                                       vendaSimulada.Veiculo,
                                                                                       vendaSimulada.Motorista,
                                                                                       false,
                                                                                       vendaSimulada.Kilometragem,
                                                                                       false,
                                                                                       vendaSimulada.Horimetro);
                    }
                    else
                    {
                        e.EntidadeInvalida = true;
                        return;
                    }
                }
                else
                {
                    // With no entity found, a typed CPF/CNPJ is taken as an unregistered consumer;
                    // blank text returns with nothing changed.
                    if (!e.CPF_CNPJ_Informado.IsNullOrTrimEmpty())
                    {
                        vendaSimulada.CPF_CNPJ_Consumidor = e.CPF_CNPJ_Informado;
                        telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.AtribuirCPFCNPJNaoCadastrado(e.CPF_CNPJ_Informado, String.Empty);
                        telaIdentificacaoClienteConveniadoVeiculo.AlterarTextoBotaoCancelar("Voltar");

                        // The profile value must be exactly lowercase "s"; any other value skips
                        // the vehicle step.
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SolicitarVeiculoIdentificacaoVenda) == "s")
                        {
                            tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoVeiculo();
                        }
                        else
                        {
                            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.AtualizarCamposSaldoFrequencia();
                            telaIdentificacaoClienteConveniadoVeiculo.BarraBotoesOKCancelar.ButtonOKSetFocus();
                        }
                    }

                    return;
                }

                // The next step is chosen in this order: a vehicle found goes to vehicle mode,
                // then an agreement holder required by validation, then a vehicle asked for by the
                // profile; otherwise identification is complete.
                if (e.Veiculo != null)
                {
                    tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                    telaIdentificacaoClienteConveniadoVeiculo.AlterarTextoBotaoCancelar("Voltar");
                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoVeiculo();
                }
                else if (selecionarConveniado)
                {
                    tipoEntidadePesquisada = TiposEntidadePesquisada.Conveniado;
                    telaIdentificacaoClienteConveniadoVeiculo.AlterarTextoBotaoCancelar("Voltar");
                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoConveniado();
                }
                else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SolicitarVeiculoIdentificacaoVenda) == "s")
                {
                    tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                    telaIdentificacaoClienteConveniadoVeiculo.AlterarTextoBotaoCancelar("Voltar");
                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoVeiculo();
                }
                else
                {
                    telaIdentificacaoClienteConveniadoVeiculo.AlterarTextoBotaoCancelar("Voltar");
                    telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.AtualizarCamposSaldoFrequencia();
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => telaIdentificacaoClienteConveniadoVeiculo.BarraBotoesOKCancelar.ButtonOKSetFocus()));
                    identificacaoConcluida = true;
                }
            }
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter with no modifier keys finishes directly once identification is complete; every
            // other key goes to the screen.
            if (e.Key == System.Windows.Input.Key.Enter && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None && identificacaoConcluida)
            {
                finalizarOperacaoTela();
            }
            else
                telaIdentificacaoClienteConveniadoVeiculo.TratarTeclaPressionada(e);
        }

        /// <summary>
        /// Starts the flow over with a new scratch sale, the panel in customer mode, Cancel
        /// labelled "Cancelar", and the remembered ids cleared so every entity is validated again.
        /// </summary>
        private void reiniciarOperacaoTela()
        {
            vendaSimulada = new Venda();

            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.IsEnabled = true;
            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.LimparSelecao(true);
            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoClientePreferencial(false);
            telaIdentificacaoClienteConveniadoVeiculo.AlterarTextoBotaoCancelar("Cancelar");

            tipoEntidadePesquisada = TiposEntidadePesquisada.Cliente;

            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.AtribuirVenda(null);
            telaIdentificacaoClienteConveniadoVeiculo.PainelCliente.ModoSelecaoCliente();

            idUltimoClienteValidado = 0;
            idUltimoConveniadoValidado = 0;
            placaUltimoVeiculoValidado = String.Empty;

            identificacaoConcluida = false;
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// The header is replaced only when this is not blank; otherwise the header from the XAML
        /// stays.
        /// </summary>
        public string Titulo { get; set; }

        /// <summary>
        /// Turns on the extra preferential-customer step in PainelCliente_LocalizarEntidade.
        /// </summary>
        public bool TratarSelecaoClientePreferencial { get; set; }

        #endregion

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // This is read on Loaded, so it must be set before the window is shown.
            if (!this.Titulo.IsNullOrTrimEmpty())
                headerTitulo.Header = this.Titulo;
        }
    }
}
