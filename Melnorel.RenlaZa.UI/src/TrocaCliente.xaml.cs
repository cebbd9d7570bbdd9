/*
 * Lets the user move an existing credit sale to a different customer, agreement holder
 * (conveniado) or vehicle. Call AtribuirVenda before the window is shown: it stores the original
 * sale and builds a working copy (vendaAlterada) that every later step edits. Each entity search
 * in the embedded panel goes to LocalizarEntidadeHandler. It validates a new selection only once,
 * copies it into the working copy, and then either moves the panel to conveniado or vehicle mode
 * or calls finalizarTrocaCliente. Finalizing runs business validation, optional employee
 * authorization and a confirmation, then commits. Any cancel or rejection rebuilds the working
 * copy and returns to customer selection.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Venda = Melnorel.RenlaZa.Data.Venda;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using Requisicao = Melnorel.RenlaZa.Data.Requisicao;

namespace Melnorel.RenlaZa.UI
{
    public partial class TrocaCliente : BaseWindow
    {
        /// <summary>
        /// Set by AtribuirVenda and never changed by this window. Resets copy from it and the
        /// confirmation text reads from it, so it must be set before any panel event fires.
        /// </summary>
        public Venda VendaOriginal { get; set; }
        /// <summary>
        /// Stays null until AtribuirVenda runs, and the event handlers dereference it directly.
        /// Each reset replaces it with a new instance.
        /// </summary>
        private Venda vendaAlterada = null;
        /// <summary>
        /// Holds the result after a confirmed change: the sale returned by
        /// EfetivarTrocaClienteVenda, read once DialogResult is true.
        /// </summary>
        public Venda VendaAlterada
        {
            get { return vendaAlterada; }
        }

        /// <summary>
        /// The panel mode currently shown. It decides whether Cancel closes the window or resets
        /// it, and which mode to return to after an invalid entity.
        /// </summary>
        private TiposEntidadePesquisada tipoEntidadePesquisada = default(TiposEntidadePesquisada);
        /// <summary>
        /// These three values cache the last validated customer, conveniado and plate, so the same
        /// selection is not validated and announced twice when the search fires again. Zero and the
        /// empty string mean nothing has been validated yet; each reset clears them.
        /// </summary>
        private int idUltimoClienteValidado = 0;
        private int idUltimoConveniadoValidado = 0;
        private string placaUltimoVeiculoValidado = String.Empty;

        public TrocaCliente()
        {
            this.InitializeComponent();

            // Panel wiring: Cancel goes to the shared cancel logic, entity searches go to
            // LocalizarEntidadeHandler, and completed vehicle data goes to
            // PainelClienteNovo_FinalizouDadosVeiculo.
            this.telaTrocaCliente.EventoCancelarClick += new TelaTrocaCliente.DelegateEventoCancelarClick(telaTrocaCliente_EventoCancelarClick);

            this.telaTrocaCliente.PainelClienteNovo.LocalizarEntidade += new PainelClienteConveniadoVeiculo.LocalizarEntidadeHandler(LocalizarEntidadeHandler);
            this.telaTrocaCliente.PainelClienteNovo.FinalizouDadosVeiculo += new PainelClienteConveniadoVeiculo.InformarDadosVeiculoHandler(PainelClienteNovo_FinalizouDadosVeiculo);
        }

        /// <summary>
        /// Closes the window only in customer mode with an empty identification box, and only after
        /// a Yes answer. In conveniado or vehicle mode, where the button reads "Voltar", or when
        /// text has been typed, it restarts the customer selection instead.
        /// </summary>
        void telaTrocaCliente_EventoCancelarClick()
        {
            if (this.tipoEntidadePesquisada == TiposEntidadePesquisada.Cliente && Util.IsNullOrTrimEmpty(this.telaTrocaCliente.PainelClienteNovo.TextBoxIdentificacaoCliente.Text))
            {
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                    "Deseja realmente cancelar a operação de troca de cliente da venda a prazo?", 
                    TiposMensagem.Pergunta) == true) 
                    this.DialogResult = false;
            }
            else reiniciarOperacaoTela();
        }

        /// <summary>
        /// Order matters here. VendaOriginal must be set before reiniciarOperacaoTela, because the
        /// reset copies its fields into the new working copy.
        /// </summary>
        public void AtribuirVenda(Venda venda)
        {
            this.VendaOriginal = venda;
            
            this.telaTrocaCliente.AtribuirVenda(this.VendaOriginal);

            this.reiniciarOperacaoTela();
        }

        /// <summary>
        /// Runs when the user finishes the vehicle details in vehicle mode. The plate, brand,
        /// driver and KM are written into the working copy and the panel is refreshed. It then goes
        /// straight to finalization without running entity validation again.
        /// </summary>
        void PainelClienteNovo_FinalizouDadosVeiculo(object sender, PainelClienteConveniadoVeiculo.InformarDadosVeiculoEventArgs e)
        {
            this.vendaAlterada.PlacaVeiculo = e.Placa;
            this.vendaAlterada.MarcaVeiculo = e.Marca;
            this.vendaAlterada.Motorista = e.NomeCondutor;
            this.vendaAlterada.Kilometragem = e.KM;

            this.telaTrocaCliente.PainelClienteNovo.AtribuirVenda(this.vendaAlterada);

            this.finalizarTrocaCliente();
        }

        /// <summary>
        /// The business lookup receives the working sale and the exchange flag. It fills e.Pessoa,
        /// e.Conveniado, e.Veiculo and e.EntidadeInvalida, which drive every branch below.
        /// </summary>
        void LocalizarEntidadeHandler(object sender, LocalizarEntidadeEventArgs e)
        {
            e.Venda = this.vendaAlterada;
            e.RealizandoTrocaClienteVenda = true;

            Business.Cliente.LocalizarEntidade(sender, e, false);

            // A rejected lookup puts the panel back into the current mode so the user can search
            // again. The working copy is left as it was.
            if (e.EntidadeInvalida)
            {
                if (this.tipoEntidadePesquisada == TiposEntidadePesquisada.Cliente)
                    this.telaTrocaCliente.PainelClienteNovo.ModoSelecaoCliente();
                else if (this.tipoEntidadePesquisada == TiposEntidadePesquisada.Conveniado)
                    this.telaTrocaCliente.PainelClienteNovo.ModoSelecaoConveniado();
                else if (this.tipoEntidadePesquisada == TiposEntidadePesquisada.Veiculo)
                    this.telaTrocaCliente.PainelClienteNovo.ModoSelecaoVeiculo();
            }
            else
            {
                // Se teve erro de Conveniado ou de Veículo, aborta validação
                // pois o Cliente já deve ter sido validado e informado corretamente na janela
                if (this.tipoEntidadePesquisada == TiposEntidadePesquisada.Conveniado && e.Conveniado == null) return;
                if (this.tipoEntidadePesquisada == TiposEntidadePesquisada.Veiculo && e.Veiculo == null) return;
                
                // These out values are overwritten by each validation call that runs. Only
                // _valorMaximoECreditoExcedidos is read later, and it keeps the value from the
                // last call in this pass.
                Boolean _clienteBloqueado, _mostrarMensagemPersonalizadaPerfil;
                Boolean _valorMaximoECreditoExcedidos = false;
                // Each flag is true only if that entity was validated during this call. An entity
                // already in the cache is skipped and leaves its flag false.
                Boolean clienteValido = false;
                Boolean conveniadoValido = false;
                Boolean podeUsarConveniadoEmBranco = false;
                Boolean veiculoValido = false;

                // Caso tenha perdido o foco mas o cliente, conveniado e veículo sejam nulos
                // Na verdade não muda para tipo conveniado nem para tipo veículo                
                if (e.Pessoa == null && e.Conveniado == null && e.Veiculo == null)
                {
                    // The warning appears only if a CPF/CNPJ was typed. An empty lookup, such as a
                    // plain focus loss, resets silently.
                    if (!Util.IsNullOrTrimEmpty(e.CPF_CNPJ_Informado)) CacheDados.ComunicacaoUsuario
                            .ApresentarMensagemOK("Para realizar a troca de cliente, deve ser selecionado um cliente à prazo", TiposMensagem.Advertencia);

                    reiniciarOperacaoTela();

                    return;
                }
                else
                {
                    // The customer is validated only when its Id differs from the cached one. For
                    // example, if customer 10 was already accepted, a second lookup of 10 skips
                    // this block.
                    if (e.Pessoa != null && e.Pessoa.Id != this.idUltimoClienteValidado)
                    {
                        // Valida o cliente selecionado, e verifica se mudou para conveniado e veículo
                        // Pelo fato do método estar setando para cliente igual a null quando troca para Conveniado ou Veiculo
                        // está sendo utilizado o método específico da parteo de troca de cliente, apenas para atualizar as variáveis
                        clienteValido = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(e.Pessoa as Data.Cliente, null, null, TiposEntidadePesquisada.Cliente,
                            false, out _clienteBloqueado, out _mostrarMensagemPersonalizadaPerfil, out _valorMaximoECreditoExcedidos,
                            FinalidadesValidacaoCliente.TrocaCliente);
                        
                        // Caso o cliente tenha retornado como inválido, aborta a validação
                        if (!clienteValido)
                        {
                            // The rejection is reported through the event args and the method
                            // stops before the cache or the working copy is updated.
                            e.EntidadeInvalida = true;
                            return;
                        }
                        
                        this.idUltimoClienteValidado = e.Pessoa.Id;
                    }                                        

                    // The conveniado is validated together with the current customer. Its Id is
                    // cached only when validation succeeds.
                    if (e.Conveniado != null && e.Conveniado.Id != this.idUltimoConveniadoValidado)
                    {
                        // Valida o conveniado selecionado, e verifica se mudou para veículo
                        // Pelo fato do método estar setando para cliente igual a null quando troca para Conveniado ou Veiculo
                        // está sendo utilizado o método específico da parteo de troca de cliente, apenas para atualizar as variáveis
                        conveniadoValido = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(e.Pessoa as Data.Cliente, e.Conveniado, null, TiposEntidadePesquisada.Conveniado,
                            false, out _clienteBloqueado, out _mostrarMensagemPersonalizadaPerfil, out _valorMaximoECreditoExcedidos,
                            FinalidadesValidacaoCliente.TrocaCliente);

                        // Caso o conveniado tenha retornado como inválido, aborta a validação
                        if (!conveniadoValido)
                        {
                            if (clienteValido) this.idUltimoClienteValidado = 0;
                            e.EntidadeInvalida = true;
                            return;
                        }
                        
                        this.idUltimoConveniadoValidado = e.Conveniado.Id;
                    }

                    if (e.Veiculo != null && e.Veiculo.Placa != this.placaUltimoVeiculoValidado)
                    {
                        // A vehicle is accepted only alongside a customer with a positive Id. A
                        // plate searched with no customer selected gets a warning and is rejected.
                        if (e.Pessoa == null || e.Pessoa.Id <= 0)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para realizar a troca de cliente, deve ser selecionado um cliente à prazo", TiposMensagem.Advertencia);

                            e.EntidadeInvalida = true;
                            return;
                        }

                        // Valida o veículo selecionado, e verifica se mudou para cliente ou para conveniado
                        // Pelo fato do método estar setando para cliente igual a null quando troca para Conveniado ou Veiculo
                        // está sendo utilizado o método específico da parteo de troca de cliente, apenas para atualizar as variáveis
                        veiculoValido = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(null, null, e.Veiculo, TiposEntidadePesquisada.Veiculo,
                            false, out _clienteBloqueado, out _mostrarMensagemPersonalizadaPerfil, out _valorMaximoECreditoExcedidos,
                            FinalidadesValidacaoCliente.TrocaCliente);

                        // Caso o veículo tenha retornado como inválido, aborta a validação
                        if (!veiculoValido)
                        {
                            if (clienteValido) this.idUltimoClienteValidado = 0;
                            if (conveniadoValido) this.idUltimoConveniadoValidado = 0;
                            e.EntidadeInvalida = true;
                            return;
                        }

                        // The plate is cached only after it passes validation, so a rejected plate
                        // is checked again on the next search.
                        this.placaUltimoVeiculoValidado = e.Veiculo.Placa;
                    }

                    // Reached when at least one entity is present. If everything present was
                    // already in the cache, no flag is set and the lookup is marked invalid.
                    if (clienteValido || conveniadoValido || veiculoValido)
                    {
                        if (e.Pessoa != null) Business.Cliente.ApresentarMensagensCliente(e.Pessoa);

                        if (e.Conveniado != null) Business.Cliente.ApresentarMensagensCliente(e.Conveniado);

                        // Copies the new selection into the working copy. Motorista and
                        // Kilometragem are cleared because they belonged to the previous vehicle
                        // and must be entered again in vehicle mode.
                        this.vendaAlterada.Cliente = e.Pessoa;
                        this.vendaAlterada.Conveniado = e.Conveniado;
                        this.vendaAlterada.Veiculo = e.Veiculo;
                        this.vendaAlterada.Motorista = String.Empty;
                        this.vendaAlterada.Kilometragem = 0;

                        // Refreshes the panel with the updated sale and the selected entities, so
                        // what is displayed matches the working copy.
                        this.telaTrocaCliente.PainelClienteNovo.AtribuirVenda(this.vendaAlterada);

                        this.telaTrocaCliente.PainelClienteNovo.Atribuir(this.vendaAlterada.Cliente as Data.Cliente, this.vendaAlterada.Conveniado, this.vendaAlterada.Veiculo,
                            this.vendaAlterada.Motorista, false, this.vendaAlterada.Kilometragem, false, this.vendaAlterada.Horimetro);
                    }
                    else
                    {
                        e.EntidadeInvalida = true;
                        return;
                    }
                }

                // Se tem pelo menos um Cliente, Conveniado ou Veículo válido
                if (clienteValido || conveniadoValido || veiculoValido)
                {
                    // Chooses the next step in priority order: a selected vehicle leads to vehicle
                    // mode, an exceeded credit limit leads to conveniado mode, the profile value
                    // "s" leads to vehicle mode, and otherwise the exchange is finalized at once.
                    // The button becomes "Voltar", so Cancel then resets rather than closes.
                    if (e.Veiculo != null)
                    {
                        // Placa digitada - Exibe somente a tela de veículo
                        this.tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                        this.telaTrocaCliente.AlterarTextoBotaoCancelar("Voltar");
                        this.telaTrocaCliente.PainelClienteNovo.ModoSelecaoVeiculo();
                    }
                    else if (_valorMaximoECreditoExcedidos)
                    {
                        this.tipoEntidadePesquisada = TiposEntidadePesquisada.Conveniado;
                        this.telaTrocaCliente.AlterarTextoBotaoCancelar("Voltar");
                        this.telaTrocaCliente.PainelClienteNovo.ModoSelecaoConveniado();
                    }
                    else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RealizarTrocaVeiculoImediatamente) == "s")
                    {
                        this.tipoEntidadePesquisada = TiposEntidadePesquisada.Veiculo;
                        this.telaTrocaCliente.AlterarTextoBotaoCancelar("Voltar");
                        this.telaTrocaCliente.PainelClienteNovo.ModoSelecaoVeiculo();
                    }
                    else finalizarTrocaCliente();
                }
            }
        }
                
        /// <summary>
        /// Finaliza a operação de Troca de Cliente de uma venda a prazo
        /// </summary>
        private void finalizarTrocaCliente()
        {
            // Builds the vehicle line. Plate "ABC1234" with brand "Fiat" gives "ABC1234 - Fiat", a
            // brand alone gives "Fiat" with no separator, and when both are empty no line is
            // added.
            string dadosVeiculo = this.vendaAlterada.PlacaVeiculo;
            if (!Util.IsNullOrTrimEmpty(this.vendaAlterada.MarcaVeiculo)) 
            {
                if (!Util.IsNullOrTrimEmpty(dadosVeiculo)) dadosVeiculo += " - ";
                dadosVeiculo += this.vendaAlterada.MarcaVeiculo;
            }
            if (!Util.IsNullOrTrimEmpty(dadosVeiculo)) dadosVeiculo = "\r\nNovo Veículo: " + dadosVeiculo;

            string dadosSaldoCreditoPrazo = String.Empty;
            // The balance line is added only when a balance object is present. It is formatted as
            // currency for the current culture.
            if (this.vendaAlterada.SaldoCreditoPrazoApresentacaoTela != null)
                dadosSaldoCreditoPrazo = "\r\nSaldo Notas a Prazo: " + this.vendaAlterada.SaldoCreditoPrazoApresentacaoTela.ValorSaldo.ToString("c");

            string strTipoPessoaSecundaria = "Motorista";
            // The label used for the secondary person depends on the airport flag.
            if (Util.HabilitarParticularidadesAeroporto) strTipoPessoaSecundaria = "Piloto";

            string strTipoDocumentoFiscal;
            // An ECF coupon or an unknown type shows the COO padded to six digits, so 42 becomes
            // "Cupom: 000042". Any other type shows its name and the unpadded document number.
            if (VendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalECF
                || VendaOriginal.TipoDocumentoFiscal == TiposDocumentoFiscal.Desconhecido) 
                strTipoDocumentoFiscal = "Cupom: " + VendaOriginal.NumeroCOO.ToString("000000"); 
            else strTipoDocumentoFiscal = VendaOriginal.NomeTipoDocumentoFiscal + ": " + VendaOriginal.NumeroDocumentoFiscal.ToString();

            // Confirmation text. The conveniado line appears only when its Id is positive, and the
            // driver, KM and Horimetro lines appear only when filled or above zero.
            string strMsgFinalizarTrocaCliente = strTipoDocumentoFiscal + "\r\nValor: " + VendaOriginal.ValorTotalLiquido.ToString("c")
                + "\r\nNovo Cliente: " + vendaAlterada.Cliente.Codigo.ToString() + " - " + vendaAlterada.Cliente.Nome + 
                (vendaAlterada.Conveniado == null || vendaAlterada.Conveniado.Id <= 0 ? String.Empty : "\r\nNovo Conveniado: " + vendaAlterada.Conveniado.Codigo.ToString() + " - " + vendaAlterada.Conveniado.Nome)
                + dadosVeiculo +
                (!Util.IsNullOrTrimEmpty(vendaAlterada.Motorista) ? "\r\n" + strTipoPessoaSecundaria + ": " + vendaAlterada.Motorista : String.Empty)
                + (vendaAlterada.Kilometragem > 0 ? "\r\nKM: " + vendaAlterada.Kilometragem.ToString() : String.Empty)
                + (vendaAlterada.Horimetro > 0 ? "\r\nHorimetro: " + vendaAlterada.Horimetro.ToString() : String.Empty)
                + dadosSaldoCreditoPrazo;

            // Stays null when the authorization profile is off, and is then passed to the commit
            // as null.
            Funcionario funcionarioResponsavelTroca = null;
            Requisicao reqRetorno;
            // Business validation produces reqRetorno, which must be passed on unchanged to
            // EfetivarTrocaClienteVenda.
            if (Business.Cliente.ValidarTrocaClienteVenda(this.VendaOriginal, this.vendaAlterada, out reqRetorno))
            {
                bool repetir = false;
                bool cancelar = false;

                // When the profile is "s", identification is requested until an employee is
                // returned or the user confirms cancellation. Answering No to the cancel question
                // asks for identification again.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdentificarFuncionarioAutorizadorTrocaClienteVenda) == "s")
                {
                    do
                    {
                        // Both flags are cleared on every pass so an earlier answer cannot end the
                        // loop or cancel the operation.
                        repetir = false;
                        cancelar = false;

                        // Solicita a autorização por parte de um funcionário
                        RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");

                        if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK) 
                            funcionarioResponsavelTroca = retorno.Conteudo as Funcionario;
                        else
                        {
                            if (CacheDados.ComunicacaoUsuario
                                .ApresentarMensagemSimNao("Deseja realmente cancelar a operação de troca de cliente da venda a prazo?",
                                TiposMensagem.Pergunta) == true) cancelar = true;
                            else repetir = true;
                        }
                    } while (repetir);

                    // Verifica se cancelou
                    if (cancelar)
                    {
                        // Cancelling during authorization closes the whole window with false
                        // rather than resetting the screen.
                        this.DialogResult = false;

                        return;
                    }
                }

                // Yes commits the change and closes the window with true. No resets to customer
                // selection and keeps the window open.
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                    strMsgFinalizarTrocaCliente + "\r\n\r\nConfirma a troca de cliente da venda?", TiposMensagem.Pergunta) == true)
                {                    
                    // The returned sale replaces the working copy, so VendaAlterada exposes the
                    // committed result.
                    this.vendaAlterada = Business.Cliente.EfetivarTrocaClienteVenda(this.VendaOriginal, this.vendaAlterada, funcionarioResponsavelTroca, reqRetorno);

                    this.DialogResult = true;
                }
                else reiniciarOperacaoTela();
            }
            else
            {
                // Caso tenha ocorrido alguma crítica, reabilita a tela para mudar os dados
                reiniciarOperacaoTela();
            }
        }

        /// <summary>
        /// Only unmodified keys are handled. Esc runs the same logic as the Cancel button, and F4
        /// forces the panel to finish data entry. Marking them handled stops further routing.
        /// </summary>
        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                this.telaTrocaCliente_EventoCancelarClick();
                e.Handled = true;
            }
            else if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                this.telaTrocaCliente.PainelClienteNovo.ForcarFinalizacaoEntradaDados();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reinicia a operação de Troca de Cliente de uma venda a prazo
        /// </summary>
        private void reiniciarOperacaoTela()
        {
            // Reinicia a venda (apenas cliente/conveniado/veículo sempre 
            // iguais à venda original para quando do carregamento da tela)
            this.vendaAlterada = new Venda();
            // The working copy is rebuilt from the original each time, so abandoned or rejected
            // changes never reach VendaOriginal. Horimetro is not copied and keeps the value of a
            // new Venda.
            this.vendaAlterada.Id = this.VendaOriginal.Id;
            this.vendaAlterada.Cliente = this.VendaOriginal.Cliente;            
            this.vendaAlterada.Conveniado = this.VendaOriginal.Conveniado;
            this.vendaAlterada.Veiculo = this.VendaOriginal.Veiculo;
            this.vendaAlterada.Caixa = this.VendaOriginal.Caixa;
            this.vendaAlterada.ValorTotalLiquido = this.VendaOriginal.ValorTotalLiquido;
            this.vendaAlterada.PlacaVeiculo = this.VendaOriginal.PlacaVeiculo;
            this.vendaAlterada.MarcaVeiculo = this.VendaOriginal.MarcaVeiculo;
            this.vendaAlterada.Motorista = this.VendaOriginal.Motorista;
            this.vendaAlterada.Kilometragem = this.VendaOriginal.Kilometragem;

            // Clears the panel's selection so the next search starts from an empty screen.
            this.telaTrocaCliente.PainelClienteNovo.LimparSelecao(true);

            this.telaTrocaCliente.AlterarTextoBotaoCancelar("Cancelar");

            // Returns to customer mode, which makes Cancel close the window again.
            this.tipoEntidadePesquisada = TiposEntidadePesquisada.Cliente;
            this.telaTrocaCliente.PainelClienteNovo.ModoSelecaoCliente();

            // Clearing the cache makes the next selection validate again, even if it is the same
            // entity as before.
            this.idUltimoClienteValidado = 0;
            this.idUltimoConveniadoValidado = 0;
            this.placaUltimoVeiculoValidado = String.Empty;
        }
    }
}
