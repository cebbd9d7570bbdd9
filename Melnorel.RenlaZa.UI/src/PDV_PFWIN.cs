/*
 * Works out who a point-of-sale sale belongs to (a customer, an account holder, a vehicle, an
 * attendant or a walk-in CPF/CNPJ) and redeems prepaid tab cards (fichas de pré-conta) into the
 * current sale. The lookup event handler first tries to read the typed text as a tab card code.
 * Otherwise it hands the text to Business.Cliente.LocalizarEntidade and branches on the result it
 * reports. concluirSelecaoClienteVenda validates the chosen entity, attaches it to the sale and
 * screen, and blocks credit or cheque payment when limits are reached. It then calls
 * proximoPassoAposClienteConveniado, which moves the screen on to vehicle entry or item entry. All
 * methods share Business.PDV.VendaAtual and the TelaPDV screen modes, and a buyer with a valid
 * CNPJ can be forced onto NF-e, with the till sent back to idle when NF-e cannot be issued.
 */
using AMS.Profile;
using Fluent;
using FirebirdSql.Data.FirebirdClient;
using Hardcodet.Wpf.TaskbarNotification;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.UI.Properties;
using NHibernate.Linq;
using SAPBusinessObjects.WPF.Viewer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Design;
using ClienteAvulso = Melnorel.RenlaZa.Data.ClienteAvulso;
using Conveniado = Melnorel.RenlaZa.Data.Conveniado;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using DocumentoFiscal = Melnorel.RenlaZa.Data.DocumentoFiscal;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;

namespace Melnorel.RenlaZa.UI
{
    public partial class PDV : BaseWindow
    {
        /// <summary>
        /// Puts tabs with an identified account holder first, highest Id first, with ties ordered
        /// newest DataHora first. Example: holder Ids 7, none, 3 become 7, 3, none, because a
        /// missing holder sorts as 0.
        /// </summary>
        private IList<AbastecimentoPendente> ordenarAbastecimentosParaBaixaDeAcordoComClientesIdentificados(IList<AbastecimentoPendente> abastecimentos)
        {
            // Reorders only when the list mixes identified and unidentified entries. An empty
            // list, or one where all entries are the same kind, fails one of the Any checks and is
            // returned untouched.
            if (abastecimentos.Any(a => a.ClienteConveniado != null && a.ClienteConveniado.Id > 0) && abastecimentos.Any(a => a.ClienteConveniado == null || a.ClienteConveniado.Id <= 0))
            {
                //colocamos a lista com clientes identificados na frente e com maior ID
                abastecimentos = abastecimentos.OrderByDescending(a => a.ClienteConveniado != null ? a.ClienteConveniado.Id : 0).ThenByDescending(a => a.DataHora).ToList();
            }

            // The result is either the caller's own list instance or a new List built by ToList.
            return abastecimentos;
        }

        /// <summary>
        /// Eventos que é chamado quando tentarem informar algum dado de cliente, veículo ou conveniado e não tiver pessoa cadastrada.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PainelClienteConveniadoVeiculo_LocalizarEntidade(object sender, LocalizarEntidadeEventArgs e)
        {
            // The tab card shortcut applies only outside the PDA app, when cards exist and a
            // customer is being searched. The text must also match one of three patterns: "/"
            // followed by at least one character, text at least as long as the configured card
            // barcode length (only when that length is above 0), or exactly 16 characters when an
            // RFID reader is used.
            if (!CacheDados.ExecutandoAplicativoPDA && Sistema.ExistemFichasCadastradas && e.TipoEntidade == TiposEntidadePesquisada.Cliente && ((e.Texto.StartsWith("/") && e.Texto.Length > 1) || (e.Texto.Trim().Length >= Sistema.TamanhoCodigoBarrasFichas && Sistema.TamanhoCodigoBarrasFichas > 0) || (Sistema.UtilizaLeitorRFID && e.Texto.Trim().Length == 16)))
            {
                // A leading "/" means the text is a card number, not a barcode or RFID code.
                bool consultarPorNumero = e.Texto.StartsWith("/");
                Data.FichaPreConta preContaCodigoBarras = tratarBaixaFichaPreConta(e.Texto, consultarPorNumero);
                // Handling stops here when a card was found, or when the text was an explicit "/"
                // number lookup even if no card matched. A barcode-length text that matched no
                // card falls through to the normal person lookup.
                if (preContaCodigoBarras != null || consultarPorNumero)
                    return;
            }

            // The current sale travels with the event args so the business lookup can check the
            // entity against it.
            e.Venda = Business.PDV.VendaAtual;
            // Account holders are included in the search only when the panel is looking for a
            // customer.
            bool consultarConveniado = e.TipoEntidade == TiposEntidadePesquisada.Cliente;
            Business.Cliente.LocalizarEntidade(sender, e, consultarConveniado);

            // LocalizarEntidade has filled TipoRetorno and the Pessoa, Conveniado and Veiculo
            // fields this switch reads.
            switch (e.TipoRetorno)
            {
                // Even on cancel, the person returned is recorded as the attendant before the
                // panel is cleared and the screen goes back to customer selection.
                case TiposRetornoLocalizarEntidade.CancelarSelecaoFuncionario:
                    concluirSelecaoAtendente(e.Pessoa as Funcionario);
                    TelaPDV.LimparClienteConveniadoVeiculo();
                    TelaPDV.ModoSelecaoCliente();
                    break;

                // The false argument is passed to ModoSelecaoVeiculo as is; only vehicle selection
                // mode is re-entered here.
                case TiposRetornoLocalizarEntidade.CancelarSelecaoVeiculo:
                    TelaPDV.ModoSelecaoVeiculo(false);
                    break;

                case TiposRetornoLocalizarEntidade.CancelarSelecaoCliente:
                    TelaPDV.LimparClienteConveniadoVeiculo();
                    TelaPDV.ModoAguardandoItemVenda(true);
                    break;

                // The panel is cleared only when the screen was already waiting for items;
                // otherwise the entry field is just restored.
                case TiposRetornoLocalizarEntidade.CancelarSelecao:
                    if (TelaPDV.Situacao == SituacoesTelaPDV.AguardandoItemVenda)
                        TelaPDV.LimparClienteConveniadoVeiculo();
                    TelaPDV.RetornarEntradaDados();
                    break;

                // A CPF/CNPJ with no registration is shown on screen first, and the value is then
                // read back from the panel's text box to test whether it is a CNPJ.
                case TiposRetornoLocalizarEntidade.CPF_CNPJ_NaoIncluido:
                    TelaPDV.AtribuirCPFCNPJNaoCadastrado(e.CPF_CNPJ_Informado);

                    string cpf_cnpj = TelaPDV.PainelClienteConveniadoVeiculo.TextBoxIdentificacaoCliente.Text;

                    if (Util.CNPJValido(cpf_cnpj))
                    {
                        //Se existe Modelo de NFe PJ, mas não foi vinculado nenhum modelo na emissão de NF-e
                        if (Business.Cliente.ClientePJNFEObrigatoriaNaoConfigurada(null, cpf_cnpj))
                        {
                            //Cancela o fechamento do painel
                            RetornarCaixaLivre();
                            // Breaking here skips proximoPassoAposClienteConveniado, so the screen
                            // stays in the state RetornarCaixaLivre left.
                            break;
                        }
                        else if (CacheDados.ObrigarNFeClientePJ)
                        {
                            //Valida cadastro do cliente PJ
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para realizar vendas para Pessoas Jurídicas é obrigatória emissão de NF-e.");

                            // The walk-in identification dialog opens modal, owned by the active
                            // window, and is pre-filled with the CNPJ.
                            var identCliente = new IdentificacaoClienteAvulso(cpf_cnpj);
                            identCliente.Owner = UIFunctions.ObterJanelaAtiva();
                            identCliente.ShowDialog();

                            // Cancelling the dialog abandons the whole identification and returns
                            // the till to idle.
                            if (identCliente.Cancelado)
                            {
                                RetornarCaixaLivre();
                                break;
                            }
                            else if (identCliente.ModoSelecaoClienteAvulso == ModoSelecaoClienteAvulso.PesquisaClienteCadastrado)
                            {
                                // A registered customer found in the dialog goes through the full
                                // validation; its boolean result is not checked here.
                                concluirSelecaoClienteVenda(identCliente.ClienteSelecionado, null, null, TiposEntidadePesquisada.Cliente);
                            }
                            else if (identCliente.ModoSelecaoClienteAvulso == ModoSelecaoClienteAvulso.NovoClienteCadastrado)
                            {
                                // A customer newly registered in the dialog is attached the same
                                // way as one found by search.
                                concluirSelecaoClienteVenda(identCliente.ClienteSelecionado, null, null, TiposEntidadePesquisada.Cliente);
                            }
                            else
                            {
                                // Any other dialog outcome attaches the walk-in data only to the
                                // fiscal document identification.
                                concluirIdentificacaoClienteAvulso(identCliente.ClienteAvulsoSelecionado);
                            }

                            // The NF-e check runs after the customer is attached, so a failure
                            // still returns the till to idle.
                            ResultadoMetodo rmNFeCFePJ = Business.DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.NFe);

                            if (!rmNFeCFePJ.Sucesso)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(rmNFeCFePJ.Mensagem);
                                RetornarCaixaLivre();
                                break;
                            }
                            else
                            {
                                // Setting both the document type and the flag makes this sale
                                // close with an NF-e.
                                Business.DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFe;
                                CacheDados.NFVendaPDVCFeSAT = true;
                            }
                        }
                    }

                    // Reached for a CPF, for a CNPJ when NF-e is not forced, and for the company
                    // path once NF-e has been accepted.
                    proximoPassoAposClienteConveniado();
                    break;

                case TiposRetornoLocalizarEntidade.Concluido:

                    // When validation rejects the entity, it is flagged invalid on the args and
                    // the screen goes back to customer selection on the PDA app, or to data entry
                    // otherwise.
                    if (!concluirSelecaoClienteVenda((Data.Cliente)e.Pessoa, e.Conveniado, e.Veiculo, e.TipoEntidadeValidacao))
                    {
                        e.EntidadeInvalida = true;
                        if (TelaPDV.Situacao == SituacoesTelaPDV.AguardandoItemVenda)
                            TelaPDV.LimparClienteConveniadoVeiculo();
                        if (CacheDados.ExecutandoAplicativoPDA)
                            TelaPDV.ModoSelecaoCliente();
                        else
                            TelaPDV.RetornarEntradaDados();
                    }

                    //Valida NFe para Pessoa Jurídica
                    if ((Data.Cliente)e.Pessoa != null && ((Data.Cliente)e.Pessoa).TipoPessoa == "J" && CacheDados.ObrigarNFeClientePJ)
                    {
                        // This company check runs whether or not the attach above succeeded, for
                        // any customer whose TipoPessoa is "J" while NF-e is forced.
                        ResultadoMetodo rmNFeCFePJ = Business.DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.NFe);

                        if (!rmNFeCFePJ.Sucesso)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(rmNFeCFePJ.Mensagem);
                            //Cancela o fechamento do painel
                            RetornarCaixaLivre();
                            break;
                        }
                        else
                        {
                            // On success the sale is switched to NF-e exactly as in the CPF/CNPJ
                            // branch.
                            Business.DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFe;
                            CacheDados.NFVendaPDVCFeSAT = true;
                        }
                    }

                    break;

                // A Novo result needs no action from this handler.
                case TiposRetornoLocalizarEntidade.Novo:
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Validates a tab card and pours its pre-account into the current sale.
        /// retornarSituacaoFicha is left true only when the method exits early after finding a card
        /// with consumption (customer mismatch or rejected identity). Every other path sets it
        /// false, so the caller can tell when situacaoAnteriorFicha still matters.
        /// </summary>
        private void procurarBaixarFichaPreConta(string codigo, bool consultaPorNumero, out Data.FichaPreConta ficha, out bool retornarSituacaoFicha, out SituacoesFichaPreConta situacaoAnteriorFicha)
        {
            // The national standard version allows only one tab card per sale. The outputs are set
            // to neutral values (no card, Livre) so the caller has nothing to restore.
            if (Sistema.VersaoClientePadraoNacional && Business.PDV.VendaAtual != null && !Business.PDV.VendaAtual.FichasBaixadasNestaVenda.IsNullOrEmpty())
            {
                ficha = null;
                retornarSituacaoFicha = false;
                situacaoAnteriorFicha = SituacoesFichaPreConta.Livre;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido baixar mais de uma pré-conta na mesma venda.", TiposMensagem.Alerta);
            }
            else
            {
                // Returns null when the code or number matches no valid card; the card's prior
                // situation comes back through the out parameter.
                ficha = Business.FichaPreConta.RecuperarValidarFicha(codigo, consultaPorNumero, out situacaoAnteriorFicha);

                if (ficha == null)
                {
                    retornarSituacaoFicha = false;
                }
                else
                {
                    string fichaIdentificacao = string.Format("Ficha {0}", ficha.Id);

                    // Any note on the pre-account is shown first, in a message closed only with
                    // ESC.
                    if (ficha.PreConta != null && !ficha.PreConta.Observacao.IsNullOrTrimEmpty())
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(ficha.PreConta.Observacao, TiposMensagem.Informacao);

                    // A card that is free, has no pre-account or has no items is released right
                    // away and reported as having no consumption.
                    if (ficha.Situacao == SituacoesFichaPreConta.Livre || ficha.PreConta == null || ficha.PreConta.Itens.IsNullOrEmpty())
                    {
                        Business.PreConta.LiberarFicha(ficha);

                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(fichaIdentificacao + "\r\n\r\nFicha sem consumo", TiposMensagem.Alerta);
                        retornarSituacaoFicha = false;
                    }
                    else
                    {
                        retornarSituacaoFicha = true;
                        // Captured before anything is attached, so a later failure can tell
                        // whether the sale was already under way.
                        bool vendaIniciada = Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Iniciada;

                        var vendaEstaVinculadaCliente = Business.Venda.VerificarSeVendaPossuiAlgumDadoDeClienteConveniadoVeiculo(Business.PDV.VendaAtual);
                        var preContaEstaVinculadaCliente = Business.Venda.VerificarSePreContaPossuiAlgumDadoDeClienteConveniadoVeiculo(ficha.PreConta);
                        // Stays true unless the sale and the card already share the same customer,
                        // holder or vehicle, in which case nothing needs copying.
                        bool idClienteConveniadoVeiculoPreContaNaoInformado = true;

                        if (Business.PDV.VendaAtual != null)
                        {
                            // When both carry an identity they must match, otherwise the card is
                            // refused for this sale.
                            if ((vendaEstaVinculadaCliente && preContaEstaVinculadaCliente))
                            {
                                bool mesmoClienteConveniadoVeiculo = Business.Venda.CompararClienteConveniadoVeiculoVendaPreConta(Business.PDV.VendaAtual, ficha.PreConta);

                                if (!mesmoClienteConveniadoVeiculo)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(fichaIdentificacao + "\r\n\r\nNão é possível baixar essa pré-conta nesta venda, pois ela está vinculada a outro cliente (ou veículo).", TiposMensagem.Informacao);
                                    return;
                                }
                                else
                                    idClienteConveniadoVeiculoPreContaNaoInformado = false;
                            }
                            else if (Business.PDV.VendaAtual.Iniciada && preContaEstaVinculadaCliente)
                            {
                                //Venda iniciada e já tem consumo e pré-conta possui cliente, conveniado ou veículo
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(fichaIdentificacao + "\r\n\r\nNão é possível baixar essa pré-conta nesta venda, pois ela está vinculada a um cliente (ou veículo), e a venda já foi iniciada sem a identificação do cliente (ou veículo).\r\nPor favor, baixe essa pré-conta em outra venda.", TiposMensagem.Informacao);
                                // A card bound to someone cannot join a sale that was started
                                // anonymously.
                                return;
                            }
                        }

                        // Copies the card's identity into the sale step by step; any failed
                        // validation ends the redemption.
                        if (idClienteConveniadoVeiculoPreContaNaoInformado)
                        {
                            //Cliente
                            if (ficha.PreConta.Cliente != null && ficha.PreConta.Cliente.Id > 0)
                            {
                                // The card's identification mode is copied so
                                // concluirSelecaoClienteVenda can ask about using the CPF/CNPJ
                                // registration.
                                ficha.PreConta.Cliente.ModoIdentificacaoPessoa = ficha.PreConta.ModoIdentificacaoCliente;

                                if (!concluirSelecaoClienteVenda(ficha.PreConta.Cliente as Data.Cliente, null, null, TiposEntidadePesquisada.Cliente))
                                    return;
                            }

                            //Conveniado
                            if (ficha.PreConta.Conveniado != null && ficha.PreConta.Conveniado.Id > 0)
                            {
                                // The holder is validated together with the card's customer and
                                // reported as a Conveniado lookup.
                                if (!concluirSelecaoClienteVenda(ficha.PreConta.Cliente as Data.Cliente, ficha.PreConta.Conveniado, null, TiposEntidadePesquisada.Conveniado))
                                    return;
                            }

                            //Veículo
                            Data.Veiculo veiculo = null;
                            // Hyphens are removed before testing for a blank plate. With no plate,
                            // LerParametro(3) equal to "s" and a positive LerParametro(96) mark
                            // the sale as fuelling an agricultural machine.
                            if ((ficha.PreConta.PlacaVeiculo != null ? ficha.PreConta.PlacaVeiculo.Replace("-", "") : "").IsNullOrTrimEmpty())
                            {
                                if (ficha.PreConta.Cliente != null && ficha.PreConta.Cliente.LerParametro(3) == "s" && ficha.PreConta.Cliente.LerParametro(96).ToDouble() > 0)
                                    Business.PDV.VendaAtual.AbastecendoMaquinaAgricola = true;
                            }
                            else
                            {
                                // A registered plate goes through full vehicle validation. An
                                // unknown plate gets a new Veiculo that is never validated and
                                // only carries plate and make to the panel.
                                veiculo = ficha.PreConta.PlacaVeiculo != null ? Business.Veiculo.RecuperarPorPlaca(ficha.PreConta.PlacaVeiculo) : null;

                                if (veiculo != null)
                                {
                                    if (!concluirSelecaoClienteVenda(ficha.PreConta.Cliente as Data.Cliente, ficha.PreConta.Conveniado, veiculo, TiposEntidadePesquisada.Veiculo))
                                        return;
                                }
                                else
                                {
                                    //Se não encontrou o veículo atribui assim mesmo a Placa e Marca ao painel Conveniado/Veiculo/Motorista
                                    veiculo = new Data.Veiculo();
                                    veiculo.Placa = ficha.PreConta.PlacaVeiculo;
                                    veiculo.Marca = ficha.PreConta.MarcaVeiculo;
                                }
                            }

                            //Leitura ou Motorista

                            string placaVeiculo = Business.PDV.VendaAtual.PlacaVeiculo;
                            // For plate, make, driver, odometer and hour meter, the sale's value
                            // is kept and the card's only fills a gap. Example: sale km 0 and card
                            // km 15200 gives 15200.
                            if (placaVeiculo.IsNullOrTrimEmpty())
                                placaVeiculo = ficha.PreConta.PlacaVeiculo;
                            string marcaVeiculo = Business.PDV.VendaAtual.MarcaVeiculo;
                            if (marcaVeiculo.IsNullOrTrimEmpty())
                                marcaVeiculo = ficha.PreConta.MarcaVeiculo;
                            string motorista = Business.PDV.VendaAtual.Motorista;
                            if (motorista.IsNullOrTrimEmpty())
                                motorista = ficha.PreConta.Motorista;

                            int kilometragem = Business.PDV.VendaAtual.Kilometragem;
                            if (kilometragem <= 0)
                                kilometragem = ficha.PreConta.Kilometragem;

                            int horimetro = Business.PDV.VendaAtual.Horimetro;
                            if (horimetro <= 0)
                                horimetro = ficha.PreConta.Horimetro;

                            // The merged vehicle data is stored on the sale before the panel is
                            // refreshed with it.
                            Business.PDV.AtribuirDadosInformadosVeiculo(placaVeiculo, marcaVeiculo, motorista, kilometragem, horimetro, false);

                            TelaPDV.PainelClienteConveniadoVeiculo.Atribuir(ficha.PreConta.Cliente as Data.Cliente, ficha.PreConta.Conveniado, veiculo, motorista, true, kilometragem, true, horimetro);

                            // An unregistered consumer CPF/CNPJ on the card is copied only when
                            // the card has no registered customer and the number differs from the
                            // sale's.
                            if ((ficha.PreConta.Cliente == null || ficha.PreConta.Cliente.Id <= 0) &&
                                !(ficha.PreConta.CPF_CNPJ_Consumidor.IsNullOrTrimEmpty()) &&
                                ficha.PreConta.CPF_CNPJ_Consumidor != Business.PDV.VendaAtual.CPF_CNPJ_Consumidor)
                            {
                                TelaPDV.AtribuirCPFCNPJNaoCadastrado(ficha.PreConta.CPF_CNPJ_Consumidor, string.Empty, false);
                                Business.PDV.AtribuirIdentificacaoConsumidorCupom(ficha.PreConta.CPF_CNPJ_Consumidor, string.Empty, null);
                            }
                        }

                        // Cards reserved for an external integrator have their integrator data
                        // attached before the sale is effected.
                        if (ficha.ReservadaParaIntegradorExterno)
                            Business.PDV.AtribuirDadosPreContaIntegradorExterno(ficha);

                        // On success, an integrator card goes straight to payment: a quick POS
                        // payment when the card has no payments, otherwise its pre-made payments
                        // are registered. Other cards put the screen into item entry.
                        if (Business.PreConta.EfetivarVendaPreConta(ficha, out string mensagem, out bool solicitarClientePAF))
                        {
                            if (ficha.ReservadaParaIntegradorExterno)
                            {
                                if (ficha.PreConta.Pagamentos.IsNullOrEmpty())
                                    RealizarPagamentoRapidoPOS();
                                else
                                    RegistrarPagamentosPreEfetuadosPreConta(ficha.PreConta.Pagamentos.ToList());
                            }
                            else
                            {
                                TelaPDV.ModoAguardandoItemVenda(true);
                            }
                        }
                        else if (idClienteConveniadoVeiculoPreContaNaoInformado && !vendaIniciada)
                        {
                            RetornarCaixaLivre();
                        }

                        retornarSituacaoFicha = false;
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload for identifications that do not come from pump automation.
        /// </summary>
        private bool concluirSelecaoClienteVenda(Data.Cliente cliente, Conveniado conveniado, Data.Veiculo veiculo, TiposEntidadePesquisada tipoEntidadeLocalizada)
        {
            return concluirSelecaoClienteVenda(cliente, conveniado, veiculo, tipoEntidadeLocalizada, false);
        }

        /// <summary>
        /// Validates an identified customer, holder or vehicle and attaches it to the sale. Returns
        /// false when validation or e-invoice readiness fails. Returns true when the entity is
        /// attached, or when it is reduced to a plain fiscal identification.
        /// </summary>
        private bool concluirSelecaoClienteVenda(Data.Cliente cliente, Conveniado conveniado, Data.Veiculo veiculo, TiposEntidadePesquisada tipoEntidadeLocalizada, bool identificacaoAtravesAutomacaoBombas)
        {
            bool limiteCreditoPrazoAntingido;
            bool limiteChequeAtingido;
            Conveniado conveniadoObrigarSelecionarMotorista = null;
            Data.Veiculo veiculoObrigarSelecionarMotorista = null;
            TiposEntidadePesquisada tipoEntidadeLocalizadaOriginal = TiposEntidadePesquisada.Cliente;
            bool obrigarSelecionarVeiculoMotorista;

            //Validação adicional quando o registro for do tipo "Contato"
            if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Contato)
            {
                // A Contato is first validated as a bare customer, with its holder and vehicle set
                // aside for a second pass below.
                conveniadoObrigarSelecionarMotorista = conveniado;
                veiculoObrigarSelecionarMotorista = veiculo;
                tipoEntidadeLocalizadaOriginal = tipoEntidadeLocalizada;
                conveniado = null;
                veiculo = null;
                tipoEntidadeLocalizada = TiposEntidadePesquisada.Cliente;
            }
            //Fim

            Pessoa pessoaLocalizada = null;

            // For a vehicle lookup no person is set, so the CPF/CNPJ prompt and the customer
            // messages are skipped.
            if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Cliente)
            {
                pessoaLocalizada = cliente;
            }
            else if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Conveniado)
            {
                pessoaLocalizada = conveniado;
            }

            // A person found by CPF/CNPJ can be used with full registration benefits or only as
            // the document identification. Answering No returns true without running any
            // validation.
            if (pessoaLocalizada != null && pessoaLocalizada.ModoIdentificacaoPessoa == ModosIdentificacaoPessoa.CPF_CNPJ)
            {
                // The message names the document as "CNPJ" when the number is a valid CNPJ,
                // otherwise as "CPF".
                string msgSelecaoPessoa = string.Format("{0} - {1}\r\n\r\nO {2} informado pertence a um cliente cadastrado. Deseja utilizar os recursos do cadastro do cliente nesta venda (preços especiais, limite de nota a prazo, limite de cheques, etc.) ?\r\n\r\nEm caso negativo, o {2} informado será utilizado apenas para identificação no documento fiscal.", pessoaLocalizada.Codigo, pessoaLocalizada.Nome, Util.CNPJValido(pessoaLocalizada.NumeroCPFCNPJ) ? "CNPJ" : "CPF");
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgSelecaoPessoa, TiposMensagem.Advertencia, true))
                {
                    Business.PDV.AtribuirIdentificacaoConsumidorCupom(pessoaLocalizada.NumeroCPFCNPJ, pessoaLocalizada.Nome, null);
                    TelaPDV.AtribuirCPFCNPJNaoCadastrado(pessoaLocalizada.NumeroCPFCNPJ, pessoaLocalizada.Nome);
                    proximoPassoAposClienteConveniado();
                    return true;
                }
                else
                {
                    // Choosing the registration is only logged, and the flow continues into full
                    // validation.
                    Util.GerarLog(TiposLog.Identificacao, string.Format("O cliente {0} - {1} foi identificado pelo {2}, e o usuário optou por utilizar os recursos do cadastro (preços especiais, limite de nota a prazo, limite de cheques, etc.)", pessoaLocalizada.Codigo, pessoaLocalizada.Nome, Util.CNPJValido(pessoaLocalizada.NumeroCPFCNPJ) ? "CNPJ" : "CPF"));
                }
            }

            // Validation also reports whether credit or cheque limits are reached and whether a
            // vehicle or driver must still be selected.
            if (Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(cliente, conveniado, veiculo, tipoEntidadeLocalizada, identificacaoAtravesAutomacaoBombas, out limiteCreditoPrazoAntingido, out limiteChequeAtingido, out obrigarSelecionarVeiculoMotorista, FinalidadesValidacaoCliente.PDV))
            {
                // With NFC-e or SAT active, the customer must be ready for an electronic invoice
                // or the selection is refused.
                if ((Sistema.NFCeAtiva || Sistema.SATAtivo))
                {
                    if (!NotaFiscalEletronica.ValidarClientePreparadoNotaFiscalEletronica(cliente))
                        return false;
                }

                if (identificacaoAtravesAutomacaoBombas)
                {
                    bool pessoaIdentificaDoPeloPOS = false;

                    // On the pump automation path the vehicle already on the sale is kept, and the
                    // one passed in is ignored.
                    Business.PDV.AtribuirCliente(cliente, conveniado, Business.PDV.VendaAtual.Veiculo, ref pessoaIdentificaDoPeloPOS);

                    if (pessoaIdentificaDoPeloPOS)
                    {
                        // When the POS identified the person, the preferential customer display is
                        // shown and the method returns early, skipping the limit blocks and the
                        // screen step.
                        TelaPDV.AtribuirIdentificacaoClientePreferencial();
                        return true;
                    }
                    else
                    {
                        TelaPDV.AtribuirClienteConveniadoVeiculo(cliente, conveniado, Business.PDV.VendaAtual.Veiculo);
                    }
                }
                else
                {
                    bool pessoaIdentificaDoPeloPOS = false;
                    Business.PDV.AtribuirCliente(cliente, conveniado, veiculo, ref pessoaIdentificaDoPeloPOS);

                    if (pessoaIdentificaDoPeloPOS)
                    {
                        TelaPDV.AtribuirIdentificacaoClientePreferencial();
                        return true;
                    }
                    else
                    {
                        //Atribui o Cliente, Conveniado, Veiculo e Motorista a este PDV
                        TelaPDV.AtribuirClienteConveniadoVeiculo(cliente, conveniado, veiculo);
                    }
                }

                //Carrega as opções indisponíveis no PDV devido ao limite atingido
                if (pessoaLocalizada != null)
                    Business.Cliente.ApresentarMensagensCliente(pessoaLocalizada);

                // These blocks are only ever set here, never cleared.
                if (limiteCreditoPrazoAntingido)
                    Business.PDV.VendaAtual.BloquearPagamentoCreditoPrazo = true;
                if (limiteChequeAtingido)
                    Business.PDV.VendaAtual.BloquearPagamentoCreditoCheque = true;

                //Validação adicional quando o registro for do tipo "Contato"
                if (tipoEntidadeLocalizadaOriginal == TiposEntidadePesquisada.Contato)
                {
                    // Second pass: the holder and vehicle set aside for the Contato are now
                    // validated as a Conveniado lookup.
                    return concluirSelecaoClienteVenda(cliente, conveniadoObrigarSelecionarMotorista, veiculoObrigarSelecionarMotorista, TiposEntidadePesquisada.Conveniado);
                }
                else
                {
                    // Pump automation identifications leave the screen mode as it is.
                    if (!identificacaoAtravesAutomacaoBombas)
                    {
                        // The screen moves on only when a person or a vehicle was attached; holder
                        // selection opens when validation demands a vehicle or driver.
                        if ((pessoaLocalizada != null || veiculo != null))
                        {
                            if (obrigarSelecionarVeiculoMotorista)
                                TelaPDV.ModoSelecaoConveniado();
                            else
                                proximoPassoAposClienteConveniado();
                        }
                    }

                    return true;
                }
                //Fim
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the screen to vehicle entry while solicitarDadosVeiculo is set. Otherwise it
        /// refreshes balance and frequency, switches to item entry and looks for open tab cards of
        /// the identified entity.
        /// </summary>
        private void proximoPassoAposClienteConveniado()
        {
            if (solicitarDadosVeiculo)
                TelaPDV.ModoSelecaoVeiculo();
            else
            {
                //Já carrega os dados de saldo e frequência em 2º Plano
                TelaPDV.AtualizarCamposSaldoFrequencia();

                TelaPDV.ModoAguardandoItemVenda(false);

                // Open cards are searched only when cards exist and the app is not the PDA.
                if (Sistema.ExistemFichasCadastradas && !CacheDados.ExecutandoAplicativoPDA)
                    procurarFichasAbertasClienteConveniadoVeiculo();
            }
        }

        /// <summary>
        /// A null walk-in clears the fiscal identification with empty strings and does not advance
        /// the screen.
        /// </summary>
        private void concluirIdentificacaoClienteAvulso(ClienteAvulso cliente)
        {
            if (cliente == null)
            {
                Business.PDV.AtribuirIdentificacaoConsumidorCupom(string.Empty, string.Empty, null);
            }
            else
            {
                Business.PDV.AtribuirIdentificacaoConsumidorCupom(cliente);

                //Valida cadastro do cliente PJ
                if (Util.CNPJValido(cliente.NumeroCPFCNPJ) && CacheDados.ObrigarNFeClientePJ)
                {
                    // A CNPJ with forced NF-e and no configured model returns the till to idle.
                    // Otherwise NF-e must be issuable or the till also returns to idle.
                    if (Business.Cliente.ClientePJNFEObrigatoriaNaoConfigurada(null, cliente.NumeroCPFCNPJ))
                    {
                        //Cancela o fechamento do painel
                        RetornarCaixaLivre();
                        return;
                    }

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para realizar vendas para Pessoas Jurídicas é obrigatória emissão de NF-e.");
                    ResultadoMetodo rmNFeCFePJ = Business.DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.NFe);

                    if (!rmNFeCFePJ.Sucesso)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(rmNFeCFePJ.Mensagem);
                        //Cancela o fechamento do painel
                        RetornarCaixaLivre();
                        return;
                    }
                }

                // Unlike the event handler, this path does not switch the document type to NF-e.
                proximoPassoAposClienteConveniado();
            }
        }

        /// <summary>
        /// The attendant is shown on the till info panel and recorded on the sale, in that order.
        /// </summary>
        private void concluirSelecaoAtendente(Funcionario atendente)
        {
            TelaPDV.PainelInformacoesCaixa.AtribuirAtendente(atendente);
            Business.PDV.AtribuirAtendente(atendente);
        }
        /// <summary>
        /// Returns DateTime.Now of the machine running this code; no server is queried here.
        /// </summary>
        private static DateTime obterDataHoraServidorPFWin()
        {
            DateTime dataHoraServidor = DateTime.Now;

            return dataHoraServidor;
        }
    }
}
