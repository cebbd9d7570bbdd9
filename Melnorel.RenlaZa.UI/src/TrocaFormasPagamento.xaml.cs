/*
 * Runs the change of payment for a sale as a chain of steps: the operator identifies a customer
 * through the embedded panel, possibly then an account holder or a vehicle, and finally types the
 * amount. Every located entity is validated against a simulated Venda that collects the selection
 * as the steps go, and the last validated ids and plate keep an unchanged entity from being
 * validated twice. OK copies the simulated sale and the typed amount into the public properties
 * and closes with DialogResult true. Cancel either restarts from customer selection or, once
 * confirmed, closes with false. reiniciarOperacaoTela must run before any panel event, because
 * every handler writes into vendaSimulada.
 */
#region Importações de Bibliotecas/Pacotes
using Melnorel.RenlaZa.Data;
using static Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.UI;
using System.Windows;
using System.Windows.Input;
#endregion Importações de Bibliotecas/Pacotes

namespace Melnorel.RenlaZa.UI
{
    public partial class TrocaFormasPagamento : BaseWindow
    {
        #region Propriedades

        /// <summary>
        /// The properties down to BloquearPagamentoCheque are written only by
        /// finalizarOperacaoTela. They are meaningful only after the dialog closes with
        /// DialogResult true, and until then they keep their default values.
        /// </summary>
        public Cliente Cliente { get; set; }
        public Conveniado Conveniado { get; set; }
        public Veiculo Veiculo { get; set; }
        public string Placa { get; set; }
        public string Marca { get; set; }
        public string Motorista { get; set; }
        public int KM { get; set; }
        public int Horimetro { get; set; }
        /// <summary>
        /// In this window the CPF/CNPJ reaches the sale only in the branch for a consumer who is
        /// not registered, where the operator types a document instead of choosing a registered
        /// person.
        /// </summary>
        public string CPF_CNPJ_Cliente { get; set; }
        public double ValorTotalTroca { get; set; }
        /// <summary>
        /// Mirrors limiteCreditoZerado from the last successful validation in
        /// PainelCliente_LocalizarEntidade.
        /// </summary>
        public bool BloquearPagamentoCheque { get; set; }

        #endregion Propriedades

        #region Atributos Privados

        // Mantém o tipo de entidade que está sendo localizado na operação de localizar cliente,
        // conveniado ou veículo.
        private TiposEntidadePesquisada tipoEntidadePesquisada = TiposEntidadePesquisada.Nenhum;

        // Mantém um objeto Venda simulado utilizado durante a seleção de Pessoa/Conveniado/Veículo. 
        // Esse objeto será utilizado para simular a venda, validando o limit de crédito,
        // saldo, etc. Ao final do processo, os dados da venda simulada são devolvidos
        // nas propriedades desta tela.
        private Venda vendaSimulada = null;

        // Mantém o ID do último Cliente validado na tela. Caso o cliente não tenha sido
        // alterado, não faz sentido validá-lo novamente.
        private int idUltimoClienteValidado = 0;

        // Mantém o ID do último Conveniado validado na tela. Caso o conveniado não tenha
        // sido alterado, não faz sentido validá-lo novamente.
        private int idUltimoConveniadoValidado = 0;

        // Mantém a placa do último Veículo validado na tela. Caso ele não tenha sido
        // alterado, não faz sentido validá-lo novamente.
        private string placaUltimoVeiculoValidado = string.Empty;

        #endregion Atributos Privados

        #region Métodos de Inicialização

        // Construtor da Classe.
        public TrocaFormasPagamento()
        {
            // InitializeComponent must come first, because it creates telaTrocaFormasPagamento and
            // its PainelCliente, which the subscriptions below use.
            InitializeComponent();

            // These two panel events drive the whole flow. LocalizarEntidade fires on every search
            // in the current step, and FinalizouDadosVeiculo fires when the vehicle data entry
            // ends and the amount step should begin.
            telaTrocaFormasPagamento.PainelCliente.LocalizarEntidade += new PainelClienteConveniadoVeiculo.LocalizarEntidadeHandler(PainelCliente_LocalizarEntidade);
            telaTrocaFormasPagamento.PainelCliente.FinalizouDadosVeiculo += new PainelClienteConveniadoVeiculo.InformarDadosVeiculoHandler(PainelCliente_FinalizouDadosVeiculo);
            telaTrocaFormasPagamento.EventoCancelarClick += telaIdentificacaoClienteConveniadoVeiculo_EventoCancelarClick;
            telaTrocaFormasPagamento.EventoOKClick += telaIdentificacaoClienteConveniadoVeiculo_EventoOKClick;

            // Reinicia a operação da tela, fazendo as inicializações necessárias.
            reiniciarOperacaoTela();
        }

        #endregion Métodos de Inicialização

        #region Métodos Privados

        #region Eventos

        // Evento executado ao clicar no botão verde OK.
        // Realiza o retorno da tela com as informações mostradas na tela.
        private void telaIdentificacaoClienteConveniadoVeiculo_EventoOKClick()
        {
            // No check of the amount or the selection happens here. vendaSimulada is never null at
            // this point, because the constructor and every restart create a new one.
            finalizarOperacaoTela();
        }

        // Evento executado ao clicar no botão amarelo Cancelar.
        private void telaIdentificacaoClienteConveniadoVeiculo_EventoCancelarClick()
        {
            // Caso a tela não esteja na seleção de cliente ou esteja na digitação do valor,
            // reinicia a operação da tela.
            if ((tipoEntidadePesquisada != TiposEntidadePesquisada.Cliente) || (telaTrocaFormasPagamento.TextBoxValorTroca.IsFocused))
            {
                // A step other than Cliente means the button reads "Voltar", and this restarts
                // everything: all selections are discarded, not just the last step. The same
                // happens while the amount box has focus.
                reiniciarOperacaoTela();
            }
            // Caso a seleção da tela esteja no cliente, apresenta a confirmação de cancelamento da operação.
            else
            {
                // Se o usuário confirmar o cancelamento, retorna com DialogResult = false.
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação de troca de formas de pagamento?", TiposMensagem.Pergunta))
                {
                    // Setting DialogResult closes the modal window. finalizarOperacaoTela is not
                    // called, so the public properties keep their defaults.
                    DialogResult = false;
                }
            }
        }

        // Finaliza a operação da tela, devolvendo os dados selecionados.
        private void finalizarOperacaoTela()
        {
            // Atributos de retorno do formulário:
            Cliente = vendaSimulada.Cliente as Cliente;
            // Values are taken as they stand after the last validation and vehicle data entry. For
            // example, KM is 0 unless FinalizouDadosVeiculo reported one after the last successful
            // validation, because each validation resets Kilometragem.
            Conveniado = vendaSimulada.Conveniado;
            Veiculo = vendaSimulada.Veiculo;
            Marca = vendaSimulada.MarcaVeiculo;
            Placa = vendaSimulada.PlacaVeiculo;
            Motorista = vendaSimulada.Motorista;
            KM = vendaSimulada.Kilometragem;
            Horimetro = vendaSimulada.Horimetro;
            CPF_CNPJ_Cliente = vendaSimulada.CPF_CNPJ_Consumidor;
            BloquearPagamentoCheque = vendaSimulada.BloquearPagamentoCreditoCheque;
            // The amount is read from the text as it is when OK is pressed and is not checked
            // here.
            ValorTotalTroca = telaTrocaFormasPagamento.TextBoxValorTroca.Text.ToDouble();

            // Fecha a tela
            DialogResult = true;
        }

        // Evento executado ao finalizar o preenchimento dos Dados do Veículo no PainelCliente.
        private void PainelCliente_FinalizouDadosVeiculo(object sender, PainelClienteConveniadoVeiculo.InformarDadosVeiculoEventArgs e)
        {
            // Vehicle data entered in the panel overwrites the driver and kilometers that the last
            // validation cleared. This must therefore arrive after validation, or the next
            // validation will wipe it again.
            vendaSimulada.PlacaVeiculo = e.Placa;
            vendaSimulada.MarcaVeiculo = e.Marca;
            vendaSimulada.Motorista = e.NomeCondutor;
            vendaSimulada.Kilometragem = e.KM;

            // The end of vehicle data entry is one of the paths that closes identification. The
            // balance fields are refreshed and the amount box is enabled and focused.
            telaTrocaFormasPagamento.PainelCliente.AtualizarCamposSaldoFrequencia();
            telaTrocaFormasPagamento.TextBoxValorTroca.IsEnabled = true;
            FocusHelper.Focus(telaTrocaFormasPagamento.TextBoxValorTroca);
        }

        // Evento executado ao realizar a localização de um Cliente/Conveniado/Veículo no PainelCliente.
        private void PainelCliente_LocalizarEntidade(object sender, Business.LocalizarEntidadeEventArgs e)
        {
            // Atribui os parametros.
            e.Venda = vendaSimulada;
            // Sharing the simulated sale lets the business lookup see the current selection, and
            // the flag marks that it runs inside a change of payment. After the call, e carries
            // the outcome that the rest of this method reads: EntidadeInvalida, TipoRetorno,
            // Pessoa, Conveniado, Veiculo and CPF_CNPJ_Informado.
            e.RealizandoTrocaFormasPagamento = true;
            Business.Cliente.LocalizarEntidade(sender, e, false);

            // Caso a entidade seja inválida ou tenha sido informado um CPF/CNPJ,
            // retorna ao modo de seleção da entidade pesquisada.
            if (e.EntidadeInvalida || e.TipoRetorno == TiposRetornoLocalizarEntidade.CpfCnpjInformado)
            {
                // The step does not change. The panel just goes back to the selection mode of the
                // entity being searched, so the operator can try again.
                if (tipoEntidadePesquisada == TiposEntidadePesquisada.Cliente)
                {
                    telaTrocaFormasPagamento.PainelCliente.ModoSelecaoCliente();
                }
                else if (tipoEntidadePesquisada == TiposEntidadePesquisada.Conveniado)
                {
                    telaTrocaFormasPagamento.PainelCliente.ModoSelecaoConveniado();
                }
                else if (tipoEntidadePesquisada == TiposEntidadePesquisada.Veiculo)
                {
                    telaTrocaFormasPagamento.PainelCliente.ModoSelecaoVeiculo();
                }
            }
            else
            {
                // Caso a entidade localizada seja um Conveniado e ele esteja nulo, não executa a validação.
                if ((tipoEntidadePesquisada == TiposEntidadePesquisada.Conveniado) && (e.Conveniado == null))
                {
                    // In the account holder or vehicle step, a lookup that returns no such entity
                    // does nothing, and the panel stays as it is.
                    return;
                }
                else if ((tipoEntidadePesquisada == TiposEntidadePesquisada.Veiculo) && (e.Veiculo == null))
                {
                    return;
                }

                // Realiza a validação da entidade localizada, baseado na entidade localizada
                // em qualquer operação.
                bool resultadoValidacao = false;
                // These are outputs of the validation. limiteCreditoZerado later becomes
                // BloquearPagamentoCreditoCheque, and intervaloEscalaPagamentoCreditoFinalizado
                // decides whether the account holder step comes next.
                bool limiteCreditoZerado = false;
                bool intervaloEscalaPagamentoCreditoFinalizado = false;
                // This holds only the result of the last validation that ran. If every located
                // entity matches the last validated ones, no validation runs and it stays false.
                // For example, customer Id 15 returned again with no new account holder or vehicle
                // leads to the branch that marks the entity invalid.
                bool validacaoFinalCliente = false;

                // Caso algum cliente, conveniado ou veículo tenha sido localizado 
                // e tanto o cliente, conveniado ou veículo sejam diferentes dos já validados,
                // valida a entidade selecionada.
                if ((e.Pessoa != null) || (e.Conveniado != null) || (e.Veiculo != null))
                {
                    // Valida o Cliente caso algum tenha sido localizado e caso ele seja 
                    // diferente do último Cliente validado no objeto Venda.
                    if (e.Pessoa != null && e.Pessoa.Id != idUltimoClienteValidado)
                    {
                        // Each validation overwrites the three out values. When several run in one
                        // event, the vehicle's results win over the account holder's, and the
                        // account holder's win over the customer's.
                        validacaoFinalCliente = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(
                               e.Pessoa as Cliente, null, null, TiposEntidadePesquisada.Cliente, false,
                               out resultadoValidacao, out limiteCreditoZerado, out intervaloEscalaPagamentoCreditoFinalizado,
                               FinalidadesValidacaoCliente.Venda);

                        // Caso o cliente passado por parâmetro seja inválido, retorna com EntidadeInvalida = TRUE.
                        if (!validacaoFinalCliente)
                        {
                            // The return comes before the id is stored, so a customer that fails
                            // will be validated again on the next attempt.
                            e.EntidadeInvalida = true;
                            return;
                        }

                        // Caso o cliente seja válido, atribui o id do último 
                        // cliente validado para não revalidar
                        idUltimoClienteValidado = e.Pessoa.Id;
                    }

                    // Valida o Conveniado caso algum tenha sido localizado e caso ele seja 
                    // diferente do último Conveniado validado no objeto Venda.
                    if (e.Conveniado != null && e.Conveniado.Id != idUltimoConveniadoValidado)
                    {
                        // The account holder is validated together with the located customer, cast
                        // with as, so a Pessoa that is not a Cliente is passed as null.
                        validacaoFinalCliente = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(
                                e.Pessoa as Cliente, e.Conveniado, null, TiposEntidadePesquisada.Conveniado, false,
                                out resultadoValidacao, out limiteCreditoZerado,
                                out intervaloEscalaPagamentoCreditoFinalizado, FinalidadesValidacaoCliente.Venda);

                        // Caso o conveniado passado por parâmetro seja inválido, retorna com EntidadeInvalida = TRUE.
                        if (!validacaoFinalCliente)
                        {
                            e.EntidadeInvalida = true;
                            return;
                        }

                        // Caso o conveniado seja válido, atribui o id do último 
                        // conveniado validado para não revalidar
                        idUltimoConveniadoValidado = e.Conveniado.Id;
                    }

                    // Valida o Veículo caso algum tenha sido localizado e caso ele seja 
                    // diferente do último Veículo validado no objeto Venda.
                    if (e.Veiculo != null && e.Veiculo.Placa != placaUltimoVeiculoValidado)
                    {
                        // Vehicles are validated alone and tracked by plate rather than by Id. The
                        // comparison is an ordinal string comparison, so a plate differing only in
                        // case counts as a new vehicle.
                        validacaoFinalCliente = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(
                                null, null, e.Veiculo, TiposEntidadePesquisada.Veiculo, false,
                                out resultadoValidacao, out limiteCreditoZerado,
                                out intervaloEscalaPagamentoCreditoFinalizado, FinalidadesValidacaoCliente.Venda);

                        // Caso o veículo passado por parâmetro seja inválido, retorna com EntidadeInvalida = TRUE.
                        if (!validacaoFinalCliente)
                        {
                            e.EntidadeInvalida = true;
                            return;
                        }

                        // Caso o veículo seja válido, atribui a placa do último 
                        // veículo validado para não revalidar
                        placaUltimoVeiculoValidado = e.Veiculo.Placa;
                    }

                    // Caso a validação tenha sido realizada com sucesso.
                    if (validacaoFinalCliente)
                    {
                        // Apresenta mensagens ao operador, caso o cliente ou conveniado
                        // tenham alguma mensagem.
                        if (e.Pessoa != null)
                        {
                            // Messages are shown only after every validation that ran in this
                            // event has passed.
                            Business.Cliente.ApresentarMensagensCliente(e.Pessoa);
                        }
                        if (e.Conveniado != null)
                        {
                            Business.Cliente.ApresentarMensagensCliente(e.Conveniado as Pessoa);
                        }

                        // Atribui os dados no objeto Venda para utilizar posteriormente em transações.
                        vendaSimulada.BloquearPagamentoCreditoCheque = limiteCreditoZerado;
                        // Each successful validation overwrites all three entities with what e
                        // holds, including null values.
                        vendaSimulada.Cliente = e.Pessoa;
                        vendaSimulada.Conveniado = e.Conveniado;
                        vendaSimulada.Veiculo = e.Veiculo;
                        // The driver and kilometers are cleared so data from a previous vehicle is
                        // not carried over; FinalizouDadosVeiculo fills them again.
                        vendaSimulada.Motorista = string.Empty;
                        vendaSimulada.Kilometragem = 0;

                        // Atribui na tela a venda para exibir os dados atribuídos na tela.
                        telaTrocaFormasPagamento.PainelCliente.AtribuirVenda(vendaSimulada);
                        // The panel receives both the sale and the explicit values, so its display
                        // matches vendaSimulada.
                        telaTrocaFormasPagamento.PainelCliente.Atribuir(vendaSimulada.Cliente as Cliente, vendaSimulada.Conveniado, vendaSimulada.Veiculo,
                                                        vendaSimulada.Motorista, false, vendaSimulada.Kilometragem, false, vendaSimulada.Horimetro);
                    }
                    else
                    {
                        // Reached only when the entities located all match the ones already
                        // validated, so no validation ran in this event.
                        e.EntidadeInvalida = true;
                        return;
                    }

                }
                else
                {
                    // Caso o "Consumidor não Cadastrado" tenha sido selecionado...
                    if (!e.CPF_CNPJ_Informado.IsNullOrTrimEmpty())
                    {
                        // Atribui o CPF/CNPJ encontrado no Objeto da Venda.
                        vendaSimulada.CPF_CNPJ_Consumidor = e.CPF_CNPJ_Informado;
                        // The typed CPF/CNPJ is kept on the sale and shown as not registered, and
                        // from now on Cancel reads "Voltar" and restarts the operation.
                        telaTrocaFormasPagamento.PainelCliente.AtribuirCPFCNPJNaoCadastrado(e.CPF_CNPJ_Informado, string.Empty);
                        telaTrocaFormasPagamento.AlterarTextoBotaoCancelar("Voltar");

                        // Caso seja obrigatória a identificação de veículo, passa para a tela de seleção
                        // de veículo.
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilExigeIdentificacaoVeiculoQualquerEntidade) == "s")
                        {
                            // With the profile value "s", even a consumer who is not registered
                            // must go through vehicle identification before the amount step.
                            tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                            telaTrocaFormasPagamento.PainelCliente.ModoSelecaoVeiculo();
                        }
                        else
                        {
                            telaTrocaFormasPagamento.PainelCliente.AtualizarCamposSaldoFrequencia();
                            telaTrocaFormasPagamento.TextBoxValorTroca.IsEnabled = true;
                            FocusHelper.Focus(telaTrocaFormasPagamento.TextBoxValorTroca);
                        }
                    }
                    // Caso não tenha nenhuma entidade localizada.
                    else
                    {
                        // Neither an entity nor a document was given, so the panel is locked and
                        // the operator goes straight to the amount. "Voltar" is the only way back.
                        telaTrocaFormasPagamento.PainelCliente.IsEnabled = false;
                        telaTrocaFormasPagamento.AlterarTextoBotaoCancelar("Voltar");
                        telaTrocaFormasPagamento.PainelCliente.AtualizarCamposSaldoFrequencia();
                        telaTrocaFormasPagamento.TextBoxValorTroca.IsEnabled = true;
                        FocusHelper.Focus(telaTrocaFormasPagamento.TextBoxValorTroca);
                    }

                    // Returning here skips the next step choice below, which applies only after a
                    // successful validation.
                    return;
                }

                // Apenas executa a identificação caso seja válido.
                if (validacaoFinalCliente)
                {
                    // Define a próxima seleção de acordo com a entidade validada.
                    if (e.Veiculo != null)
                    {
                        // The next step is chosen in priority order: a located vehicle, then a
                        // credit payment interval that has ended, which forces account holder
                        // selection, then the profile that demands a vehicle, and otherwise the
                        // amount.
                        tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                        telaTrocaFormasPagamento.AlterarTextoBotaoCancelar("Voltar");
                        telaTrocaFormasPagamento.PainelCliente.ModoSelecaoVeiculo();
                    }
                    else if (intervaloEscalaPagamentoCreditoFinalizado)
                    {
                        tipoEntidadePesquisada = TiposEntidadePesquisada.Conveniado;
                        telaTrocaFormasPagamento.AlterarTextoBotaoCancelar("Voltar");
                        telaTrocaFormasPagamento.PainelCliente.ModoSelecaoConveniado();
                    }
                    else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilExigeIdentificacaoVeiculoQualquerEntidade) == "s")
                    {
                        // The profile is read again on every lookup, not cached by this window.
                        tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                        telaTrocaFormasPagamento.AlterarTextoBotaoCancelar("Voltar");
                        telaTrocaFormasPagamento.PainelCliente.ModoSelecaoVeiculo();
                    }
                    else
                    {
                        // No further identification is needed, so the amount box becomes the last
                        // step.
                        telaTrocaFormasPagamento.PainelCliente.AtualizarCamposSaldoFrequencia();
                        telaTrocaFormasPagamento.TextBoxValorTroca.IsEnabled = true;
                        FocusHelper.Focus(telaTrocaFormasPagamento.TextBoxValorTroca);
                    }
                }
            }
        }

        // Evento executado ao pressionar uma tecla na tela.
        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // All keys go to the embedded screen, which decides what each one does.
            telaTrocaFormasPagamento.TratarTeclaPressionada(e);
        }

        #endregion Eventos

        #region Métodos de Inicialização e Mudança de Situação

        // Reinicia a operação da tela.
        private void reiniciarOperacaoTela()
        {
            // Inicializa a venda simulada
            vendaSimulada = new Venda();

            // Atribui os componentes da tela
            telaTrocaFormasPagamento.TextBoxValorTroca.Clear();
            // The amount box stays disabled until some identification path enables it; each such
            // path is the end of identification.
            telaTrocaFormasPagamento.TextBoxValorTroca.IsEnabled = false;
            telaTrocaFormasPagamento.PainelCliente.IsEnabled = true;
            telaTrocaFormasPagamento.PainelCliente.LimparSelecao(true);
            telaTrocaFormasPagamento.AlterarTextoBotaoCancelar("Cancelar");

            // Altera o tipo de entidade pesquisada para cliente.
            tipoEntidadePesquisada = TiposEntidadePesquisada.Cliente;
            // The panel is detached from any sale until a validation attaches vendaSimulada again.
            telaTrocaFormasPagamento.PainelCliente.AtribuirVenda(null);
            telaTrocaFormasPagamento.PainelCliente.ModoSelecaoCliente();

            // Clearing these markers makes a customer, account holder or plate chosen before the
            // restart be validated again. 0 and an empty plate mean that nothing has been
            // validated yet.
            idUltimoClienteValidado = 0;
            idUltimoConveniadoValidado = 0;
            placaUltimoVeiculoValidado = string.Empty;
        }

        #endregion Métodos de Inicialização e Mudança de Situação

        #endregion Métodos Privados
    }
}
