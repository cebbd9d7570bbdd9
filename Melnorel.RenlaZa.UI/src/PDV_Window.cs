/*
 * Runs the cashier's sale screen. Chosen products, nozzles, services and combos pass through
 * venderItem, which works out quantity and any discount or surcharge, gathers the attendant,
 * consumer and loyalty data, and then either records a calibration item through efetivarAfericao
 * or sends sale items to Business.PDV through efetivarVendaItem. Combo sales are split into one
 * item per product, with the price change spread across them and all of them tied together by one
 * Guid. The window lifecycle opens the register on load and stops on a fiscal printer failure.
 * encerrarPDV sets encerrarAplicacao before Close, and Window_Closed reads it to decide whether
 * the whole application shuts down. Key presses are filtered by screen state before being mapped
 * to a menu shortcut string.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    #region PDV

    /// <summary>
    /// Lógica interna para PDV.xaml
    /// </summary>
    public partial class PDV : BaseWindow
    {
        #region Métodos (Internos)

        /// <summary>
        /// Método responsável por verificar a cobertura de um combo mix
        /// </summary>
        /// <param name="combo">Combo mix que será verificado</param>
        private bool VerificaCoberturaComboMix(ComboMix combo)
        {
            // Checks every item of every group by looking up its product id. The first item whose
            // lookup returns null shows a message and ends the check with false, so no later items
            // are checked.
            foreach (ComboGrupo grupo in combo.Grupos)
            {
                foreach (ComboGrupoItem comboItem in grupo.Itens)
                {
                    bool pesagemCodigo = true;
                    // Both out values from Recuperar are ignored here; only whether the product
                    // list is null matters.
                    ModosIdentificacaoEntidadeItemVenda modoIdentificacao = 0;

                    List<Produto> produto = Business.Produto.Recuperar(comboItem.Produto.Id.ToString(), "Descricao",
                                                              out modoIdentificacao, out pesagemCodigo);
                    if (produto == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Existe(m) produto(s) fora da cobertura!");
                        return false;
                    }
                }
            }

            return true;
        }

        private void venderItem(TiposEntidadeItemVenda tipoEntidade, Object entidade, double precoUnitarioFaturamento,
                                ModosIdentificacaoEntidadeItemVenda modoIdentificacaoItemVenda)
        {
            // Non-fuel overload: passes a fuel tax percentage of 0 to the full version.
            venderItem(tipoEntidade, entidade, precoUnitarioFaturamento, 0, modoIdentificacaoItemVenda);
        }

        private void venderItem(TiposEntidadeItemVenda tipoEntidade, Object entidade, double precoUnitarioFaturamento,
                                double percentualImpostoCombustivel,
                                ModosIdentificacaoEntidadeItemVenda modoIdentificacaoItemVenda)
        {
            // Only the variable that matches tipoEntidade is filled; the others stay null. A Bico
            // entity must carry a Tanque, because its fuel is read from bico.Tanque without a null
            // check.
            Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Produto : null;
            Bico bico = tipoEntidade == TiposEntidadeItemVenda.Bico ? entidade as Bico : null;
            Servico servico = tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Servico : null;
            ComboMix comboMix = tipoEntidade == TiposEntidadeItemVenda.ComboMix ? entidade as ComboMix : null;
            Combustivel combustivel = tipoEntidade == TiposEntidadeItemVenda.Bico ? bico.Tanque.Combustivel : null;

            // A nozzle whose tank is linked to a product sells that product, so the item carries
            // both the nozzle and the product.
            if (produto == null && bico != null && bico.Tanque.Produto != null)
                produto = bico.Tanque.Produto;

            double valorDescontoAcrescimo = 0;
            TiposDescontoAcrescimo tipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;

            double valorItem = TelaPDV.PainelVenda.ValorItem;
            double quantidade = TelaPDV.PainelVenda.Quantidade;
            // When no quantity was typed, the quantity is derived from the typed item value and
            // the original unit price.
            if (quantidade <= 0)
                quantidade = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(valorItem, TelaPDV.PainelVenda.PrecoUnitarioOriginal);

            // The reference total is truncated, not rounded, to 2 decimals. Any discount or
            // surcharge is measured against it.
            double valorTotalOriginal = Util.TruncarValor(quantidade * TelaPDV.PainelVenda.PrecoUnitarioOriginal, 2);

            string mensagemErro = string.Empty;
            // Validation failure aborts the sale before the panel or any business state is
            // touched. An empty error message aborts silently.
            if (!Business.PDV.ValidarQuantidadeItemVenda(tipoEntidade, entidade, quantidade, false, out mensagemErro))
            {
                if (!Util.IsNullOrTrimEmpty(mensagemErro))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemErro);
                return;
            }

            // Writes the derived quantity back to the panel, because later steps read
            // TelaPDV.PainelVenda.Quantidade rather than the local variable.
            TelaPDV.PainelVenda.AlterarQuantidade(quantidade);

            // A typed unit price that differs from the original turns into a discount or surcharge
            // value. Example: quantity 2, original price 10.00 and typed price 9.50 give a
            // reference total of 20.00. If CalcularValorTotalItem returns 19.00, the difference is
            // -1.00, which is stored as Desconto 1.00. A positive difference becomes Acrescimo,
            // and zero leaves Nenhum.
            if (TelaPDV.PainelVenda.PrecoUnitario != TelaPDV.PainelVenda.PrecoUnitarioOriginal)
            {
                var valorTotal = Business.Venda.CalcularValorTotalItem(quantidade, TelaPDV.PainelVenda.PrecoUnitario,
                    Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidade));
                valorDescontoAcrescimo = Math.Round((double) (valorTotal - valorTotalOriginal), 2);

                if (valorDescontoAcrescimo < 0)
                {
                    tipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                    valorDescontoAcrescimo *= -1;
                }
                else if (valorDescontoAcrescimo > 0)
                    tipoDescontoAcrescimo = TiposDescontoAcrescimo.Acrescimo;
            }

            // Attendant, consumer identification and loyalty handling run only for sales.
            // Calibration runs skip all of them.
            if (TelaPDV.Situacao != SituacoesTelaPDV.Afericao)
            {
                Funcionario atendenteResponsavelAberturaVenda = Business.Venda.ObterAtendenteResponsavelAberturaVenda(Business.PDV.VendaAtual, true);
                // When the profile value is "s" and the sale already has an opening attendant,
                // that attendant is forced onto the next item whenever the item has none or has a
                // different one.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirAtendenteResponsavelAbrirVenda) == "s" && atendenteResponsavelAberturaVenda != null)
                {
                    if (Business.PDV.DadosProximoItemVenda.Atendente == null || Business.PDV.DadosProximoItemVenda.Atendente.Id != atendenteResponsavelAberturaVenda.Id)
                        concluirSelecaoAtendente(atendenteResponsavelAberturaVenda);
                }
                else
                {
                    // If the prompt still leaves no attendant, every item type except a nozzle is
                    // refused. Fuel from a nozzle goes on without an attendant.
                    if (solicitarAtendente && Business.PDV.DadosProximoItemVenda.Atendente == null)
                    {
                        solicitarIdentificacaoAtendente();
                        if (Business.PDV.DadosProximoItemVenda.Atendente == null)
                        {
                            if (tipoEntidade != TiposEntidadeItemVenda.Bico)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(
                                    "A identificação do atendente é obrigatória para iniciar uma venda.");
                                return;
                            }
                        }
                    }
                }

                // Consumer identification for the receipt is asked for only when both profile
                // values are set, "s" and "1".
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdentificarConsumidorCupom) == "s" &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormatoDocumentoFiscalAutomatico) == "1")
                    verificarIdentificacaoConsumidorCupom();

                Business.Venda.TratarProgramaFidelidadeInicioVenda();
            }

            AbastecimentoAutomacao abastecimentoAutomacao = null;
            // Builds a pump automation record for a manual nozzle sale, but only for a saved
            // nozzle (Id > 0) when both system flags are on. The same record is later attached to
            // either the calibration item or the sale item.
            if (Business.Sistema.VersaoClientePadraoNacional && Business.Fiscal.ER0204PAFECF && bico != null && bico.Id > 0)
            {
                var valorItemOriginal = valorItem;
                // Without a typed item value, the value is rebuilt from panel quantity and
                // original price, using the fuel rounding rule.
                if (valorItemOriginal <= 0)
                    valorItemOriginal = Business.Venda.CalcularValorTotalItem(TelaPDV.PainelVenda.Quantidade,
                        TelaPDV.PainelVenda.PrecoUnitarioOriginal,
                        Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Combustivel));

                double encerranteInicial = 0;
                var ultimoEncerranteBico = Business.Bico.RecuperarUltimoEncerranteBico(bico.Id, false);
                if (ultimoEncerranteBico != null)
                    encerranteInicial = ultimoEncerranteBico.UltimoEncerrante;
                // The nozzle totalizer advances by the sold quantity, rounded to 3 decimals.
                // Example: last reading 1000.000 plus 25.5 L gives 1025.500. When no reading
                // exists, it starts from 0.
                double encerranteFinal = Math.Round(encerranteInicial + TelaPDV.PainelVenda.Quantidade, 3);
                abastecimentoAutomacao = Business.Abastecimento.CriarAbastecimentoAutomacao(bico, bico.Tanque.Combustivel,
                    TelaPDV.PainelVenda.Quantidade, TelaPDV.PainelVenda.PrecoUnitarioOriginal, valorItemOriginal,
                    encerranteInicial, encerranteFinal, true, FinalidadesAbastecimento.FechamentoTurno, true);
            }

            // In calibration mode the item records the original price only, so any typed price
            // change is ignored. The value is truncated: 3.3 L × 5.899 = 19.4667 becomes 19.46.
            if (TelaPDV.Situacao == SituacoesTelaPDV.Afericao)
            {
                efetivarAfericao(new Business.ItemAfericaoGrid(new ItemAfericao
                {
                    Bico = bico,
                    Combustivel = combustivel,
                    Quantidade = TelaPDV.PainelVenda.Quantidade,
                    PrecoUnitario = TelaPDV.PainelVenda.PrecoUnitarioOriginal,
                    ValorItem = Util.TruncarValor(TelaPDV.PainelVenda.Quantidade * TelaPDV.PainelVenda.PrecoUnitarioOriginal, 2),
                    AbastecimentoAutomacao = abastecimentoAutomacao
                }));
                TelaPDV.ModoAguardandoItemAfericao();
            }
            else
            {
                // Clears only the panel's billing price. The item still receives
                // precoUnitarioFaturamento from the parameter, while the price difference travels
                // as discount or surcharge.
                if (precoUnitarioFaturamento > 0)
                {
                    //Troca o faturamento, por desconto/acrescimo
                    TelaPDV.PainelVenda.PrecoUnitarioFaturamento = 0;
                }

                bool ok = false;
                if(tipoEntidade == TiposEntidadeItemVenda.ComboMix)
                {
                    // One Guid is shared by every item produced from this combo, so they can be
                    // recognised as a single combo sale.
                    Guid ctrlCombo = Guid.NewGuid();
                    bool falhaCombo = false;

                    foreach (ComboGrupo grupo in comboMix.Grupos)
                    {
                        var valorGrupo = grupo.Valor;

                        // The group's list total is each product's cash price times its quantity
                        // in the group. Both this total and the group price are then scaled by the
                        // number of combos sold.
                        var valorTotalItensGrupo = grupo.Itens.Sum(p => p.Produto.PrecoVendaVista.GetValueOrDefault() * p.Quantidade);

                        valorGrupo *= TelaPDV.PainelVenda.Quantidade;
                        valorTotalItensGrupo *= TelaPDV.PainelVenda.Quantidade;

                        // The percentage is the share of the list total that the group price
                        // removes. Example: items A 10.00 × 1 and B 5.00 × 2 give 20.00. A group
                        // price of 18.00 leaves 2.00, so ladoDireito is 0.1 and dsmp is 10.
                        var restante = valorTotalItensGrupo - valorGrupo;

                        var ladoDireito = restante / valorTotalItensGrupo;

                        var dsmp = ladoDireito * 100;

                        int contador = 0;
                        int qtdeItens = grupo.Itens.Count(p => p.Quantidade != 0);

                        foreach (ComboGrupoItem item in grupo.Itens)
                        {
                            // produto is reused as the loop variable and reset to null after each
                            // item. The nozzle and service captured earlier are still copied into
                            // every combo item.
                            produto = item.Produto;

                            //Se a quantidade for 0, ignoro o item;
                            if (item.Quantidade == 0)
                                continue;

                            double valorTotal = 0;

                            // Each item's share is its price × total units × dsmp / 100, rounded
                            // to 2 decimals. In the example, A gets 10 × 1 × 0.10 = 1.00 and B
                            // gets 5 × 2 × 0.10 = 1.00, leaving restante at 0.
                            if (tipoDescontoAcrescimo != TiposDescontoAcrescimo.Nenhum)
                            {
                                valorTotal = produto.PrecoVendaVista.GetValueOrDefault() * (TelaPDV.PainelVenda.Quantidade * item.Quantidade) * (dsmp / 100);
                                valorTotal = Math.Round(valorTotal, 2);

                                restante -= valorTotal;

                                //Verifica se é o último item a rateiar desconto/acréscimo, se for, aplica o valor restante
                                if (grupo.Id == comboMix.Grupos.Last().Id)
                                {
                                    contador++;
                                    if (contador == qtdeItens)
                                    {
                                        valorTotal += restante;
                                    }
                                }
                            }

                            ItemVendaResumido ivr = new ItemVendaResumido(new ItemVenda
                            {
                                Quantidade = TelaPDV.PainelVenda.Quantidade * item.Quantidade,
                                Produto = produto,
                                Combustivel = bico != null ? bico.Tanque.Combustivel : null,
                                Bico = bico,
                                Servico = servico,
                                PrecoFaturamento = produto.PrecoVendaVista.GetValueOrDefault(),
                                PrecoUnitario = produto.PrecoVendaVista.GetValueOrDefault(),
                                TipoDescontoAcrescimo = tipoDescontoAcrescimo,
                                ValorDescontoAcrescimo = valorTotal,
                                PrecoEspecial = tipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? (produto.PrecoVendaVista.GetValueOrDefault()) - (valorTotal / (TelaPDV.PainelVenda.Quantidade * item.Quantidade)) : (produto.PrecoVendaVista.GetValueOrDefault()) + (valorTotal / (TelaPDV.PainelVenda.Quantidade * item.Quantidade)),
                                PercentualImposto = percentualImpostoCombustivel,
                                AbastecimentoAutomacao = abastecimentoAutomacao,
                                ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.IdentificadorCombo,
                                CodigoMix = comboMix.CodigoMix
                            });
                            ivr.CtrlComboMix = ctrlCombo;
                            ivr.IdComboMix = comboMix.Id;

                            // Each combo item is sold on its own; the first refused item stops
                            // the remaining ones.
                            ok = efetivarVendaItem(ivr);
                            produto = null;
                            if (!ok)
                            {
                                falhaCombo = true;
                                break;
                            }
                        }

                        if (falhaCombo)
                            break;
                    }
                }
                else
                {
                    // A single item keeps the caller's billing price and identification mode. A
                    // special price is recorded only when the typed price differs from the
                    // original; otherwise it is 0.
                    ok = efetivarVendaItem(new ItemVendaResumido(new ItemVenda
                    {
                        Quantidade = TelaPDV.PainelVenda.Quantidade,
                        Produto = produto,
                        Combustivel = combustivel,
                        Bico = bico,
                        Servico = servico,
                        PrecoFaturamento = precoUnitarioFaturamento,
                        PrecoUnitario = TelaPDV.PainelVenda.PrecoUnitarioOriginal,
                        TipoDescontoAcrescimo = tipoDescontoAcrescimo,
                        ValorDescontoAcrescimo = valorDescontoAcrescimo,
                        PrecoEspecial = TelaPDV.PainelVenda.PrecoUnitario != TelaPDV.PainelVenda.PrecoUnitarioOriginal ? TelaPDV.PainelVenda.PrecoUnitario : 0,
                        PercentualImposto = percentualImpostoCombustivel,
                        AbastecimentoAutomacao = abastecimentoAutomacao,
                        ModoIdentificacaoEntidadeItemVenda = modoIdentificacaoItemVenda
                    }));
                }

                // The panel goes back to waiting for the next item only on success. On failure it
                // keeps its current state for the cashier.
                if (ok)
                    TelaPDV.ModoAguardandoItemVenda();
            }
        }

        /// <summary>
        /// Adds one calibration item and then redraws the item grid from the business list, with
        /// totals for value and quantity. When AtribuirItemAfericao refuses the item, nothing on
        /// screen changes.
        /// </summary>
        private void efetivarAfericao(Business.ItemAfericaoGrid itemAfericaoGrid)
        {
            if (!Business.PDV.AtribuirItemAfericao(itemAfericaoGrid))
                return;

            TelaPDV.PainelItensVendidos.Itens = Business.PDV.ListaAfericaoGrid;
            TelaPDV.PainelItensVendidos.Atualizar(Business.PDV.AfericaoAtual.ValorTotal, Business.PDV.AfericaoAtual.ValorTotalQuantidade, true);

            // The fuelling list is refreshed only when pump automation is on and the item came
            // with an automation record.
            if (Business.Sistema.UtilizaAutomacaoBombas && itemAfericaoGrid.ItemAfericao.AbastecimentoAutomacao != null)
                invocarMetodoAtualizarAbastecimentos();
        }

        /// <summary>
        /// Sends the item to Business.PDV and keeps the outcome in the shared resultado field. It
        /// returns false, after showing any non-blank message, so callers can leave the panel as it
        /// is.
        /// </summary>
        private bool efetivarVendaItem(ItemVendaResumido item)
        {
            resultado = Business.PDV.VenderItem(item);
            if (!resultado.Sucesso)
            {
                if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(resultado.Mensagem);
                return false;
            }

            // The numbered log lines mark each step after a successful sale, when extra logging is
            // on.
            if (Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Informacao, "Finalizando venda de item - 1");
            TelaPDV.AtualizarCamposSaldoCreditoTempoReal();

            if (Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Informacao, "Finalizando venda de item - 2");
            // The sold-items panel is refreshed with the sale's net total after every item,
            // including each combo item.
            TelaPDV.PainelItensVendidos.Atualizar(Business.PDV.VendaAtual.ValorTotalLiquido);

            if (Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Informacao, "Finalizando venda de item - 3");
            if (Business.Sistema.UtilizaAutomacaoBombas && item.ItemVenda.AbastecimentoAutomacao != null)
                invocarMetodoAtualizarAbastecimentos();

            if (Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Informacao, "Finalizando venda de item - 4");
            return true;
        }

        /// <summary>
        /// Asks Business.PDV for the receipt document and a matching person. A cancelled prompt
        /// leaves the sale untouched.
        /// </summary>
        private void verificarIdentificacaoConsumidorCupom()
        {
            var cpf = string.Empty;
            var cnpj = string.Empty;
            Pessoa pessoaEncontrada = null;
            bool cancelar = false;

            Business.PDV.VerificarIdentificacaoConsumidorCupom(out cnpj, out pessoaEncontrada, out cancelar);
            if (!cancelar)
            {
                // A document with no active registered person is used for printing on the receipt
                // only. An inactive person is first reported by code and name, labelled "CNPJ"
                // when CNPJValido accepts the value and "CPF" otherwise.
                if ((!Util.IsNullOrTrimEmpty(cnpj) || !Util.IsNullOrTrimEmpty(cpf)) && (pessoaEncontrada == null || !pessoaEncontrada.Ativo))
                {
                    if (pessoaEncontrada != null && !pessoaEncontrada.Ativo)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            string.Format("{0} - {1}\n\nO {2} informado pertence a um cliente inativo e será utilizado apenas para impressão no cupom fiscal ",
                                          pessoaEncontrada.Codigo,
                                          pessoaEncontrada.Nome, ((Util.CNPJValido(cnpj)) ? "CNPJ" : "CPF")));

                    TelaPDV.PainelVenda.Visibility = Visibility.Collapsed;
                    TelaPDV.AtribuirCPFCNPJNaoCadastrado(cnpj, cpf);
                    Business.PDV.AtribuirIdentificacaoConsumidorCupom(cnpj, cpf, null);
                    proximoPassoAposClienteConveniado();
                }
                else
                {
                    Conveniado conveniado = null;
                    pessoaEncontrada = Business.Cliente.ValidarClienteConveniado(pessoaEncontrada, TiposEntidadePesquisada.Cliente);

                    // For an agreement member, a restricted agreement holder is handled like an
                    // unregistered document. Otherwise the holder, unproxied, replaces the member
                    // as the person bound to the sale.
                    if (pessoaEncontrada is Conveniado)
                    {
                        conveniado = (Conveniado)pessoaEncontrada;
                        if (conveniado.Conveniador.Restricao)
                        {
                            TelaPDV.PainelVenda.Visibility = Visibility.Collapsed;
                            TelaPDV.AtribuirCPFCNPJNaoCadastrado(cnpj, cpf);
                            Business.PDV.AtribuirIdentificacaoConsumidorCupom(cnpj, cpf, null);
                            proximoPassoAposClienteConveniado();
                            return;
                        }
                        pessoaEncontrada = Business.DAO.UnproxyTree<Pessoa>(conveniado.Conveniador);
                    }

                    if (pessoaEncontrada != null || conveniado != null)
                    {
                        pessoaEncontrada.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.TitularAtivo;
                        TiposEntidadePesquisada ttl;
                        // The search type is ClienteConveniado when both a holder and a member are
                        // set, Conveniado for a member alone, and Cliente otherwise.
                        if (conveniado != null && pessoaEncontrada != null)
                            ttl = TiposEntidadePesquisada.ClienteConveniado;
                        else if (conveniado != null)
                            ttl = TiposEntidadePesquisada.Conveniado;
                        else
                            ttl = TiposEntidadePesquisada.Cliente;

                        // If the client selection fails, client data is cleared only while no sale
                        // is open, and the screen goes back to data entry. On success the sale
                        // panel is hidden.
                        if (!concluirSelecaoClienteVenda((Cliente)pessoaEncontrada, conveniado, null, ttl))
                        {
                            if (TelaPDV.Situacao == SituacoesTelaPDV.SemVenda)
                                TelaPDV.LimparClienteConveniadoVeiculo(desconectarCondutor: true);
                            TelaPDV.RetornarEntradaDados();
                        }
                        else TelaPDV.PainelVenda.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        #endregion

        #region Eventos

        /// <summary>
        /// On load, a fiscal printer failure outside consultation mode closes the terminal at once
        /// and then shows the failure message. Otherwise the message, if any, is shown and the
        /// register is opened.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (CacheDados.ModoDesenvolvimento)
                Business.Sistema.ExecutarTesteDesenvolvimento();

            if (!ecf_OK && !Business.Sistema.ModoConsulta)
            {
                encerrarPDV();

                if (!string.IsNullOrEmpty(mensagemFalhaECF))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemFalhaECF);
            }
            else
            {
                if (!string.IsNullOrEmpty(mensagemFalhaECF))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemFalhaECF);

                // The screen is sized in unscaled units: a 1920-pixel window with ScaleTransform
                // 1.5 gives a width of 1280.
                TelaPDV.Width = ActualWidth / Business.Sistema.ScaleTransform;
                TelaPDV.Height = ActualHeight / Business.Sistema.ScaleTransform;

                AbrirCaixa();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Clears the flags that keep the window's update and background routines running. The
            // application shuts down only if encerrarPDV asked for it through encerrarAplicacao.
            atualizarSituacaoBicos = false;
            atualizarAbastecimentos = false;
            continuarThreadTarefasParalelas = false;
            continuarThreadAtualizacaoHashCodes = false;
            continuarThreadConsultaRequisicoesRemotas = false;
            continuarThreadEnvioPontuacoesProgramasFidelidade = false;

            if (encerrarAplicacao)
                Application.Current.Shutdown();
        }

        private void TelaPDV_AbrirCaixa(object sender, RoutedEventArgs e)
        {
            AbrirCaixa();
        }

        private void TelaPDV_Fechar(object sender, RoutedEventArgs e)
        {
            encerrarPDV();
        }

        private void TelaPDV_AbrirMenuFiscal(object sender, RoutedEventArgs e)
        {
            abrirMenuFiscal();
        }

        #endregion
        #region Encerrar PDV

        private void encerrarPDV()
        {
            encerrarPDV(false);
        }

        /// <summary>
        /// Closes the terminal. Unless told to end the system, it ends it anyway when the user
        /// holds no permission other than codes "1", "1.1" and "1.1.1", an empty list included. If
        /// reading permissions throws, the error is logged and only the window closes.
        /// </summary>
        private void encerrarPDV(bool finalizarSistema)
        {
            if (!finalizarSistema)
            {
                try
                {
                    List<PermissaoAcesso> permissoes = Business.Usuario.ObterPermissoesEfetivas(Business.Sistema.UsuarioAtual);
                    finalizarSistema = !permissoes.Exists(p => !p.Codigo.Equals("1") && !p.Codigo.Equals("1.1") && !p.Codigo.Equals("1.1.1"));
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Informacao, "ERRO na finalização do PDV: " + Util.GetExceptionDetails(ex));
                }
            }

            // Detaches the RFID card handler and closes the cheque printer port before business
            // finalization, and only when those devices are in use.
            if (Business.Sistema.UtilizaLeitorRFID)
                TelaPDV.EventoInformarLeituraCartaoMagnetico -= TelaPDV_EventoInformarLeituraCartaoMagnetico;

            if (Business.Sistema.UtilizaImpressoraCheques)
                Business.Cheque.FecharPorta(false);

            Business.PDV.Finalizar(finalizarSistema);

            // These flags must be set before Close, because Close raises Window_Closed, which
            // reads encerrarAplicacao.
            encerramentoSolicitado = true;
            encerrarAplicacao = finalizarSistema;
            Close();
        }

        #endregion

        #region Tratar tecla pressionada

        /// <summary>
        /// Alt+F4 is swallowed so the window can only be closed through encerrarPDV, and Ctrl+Down
        /// minimizes the window. In the state of waiting for an item sale, every other key is left
        /// to the focused control untouched.
        /// </summary>
        void tratarTeclaPressionada(object sender, ref KeyEventArgs e)
        {
            if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                return;
            }
            else if ((e.SystemKey == Key.Down || e.Key == Key.Down) && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                WindowState = WindowState.Minimized;
                return;
            }

            if (TelaPDV.Situacao == SituacoesTelaPDV.AguardandoVendaItem)
                return;

            // A card payment waiting screen is released by any key, and a card payment error
            // returns the register to the free state.
            if (TelaPDV.Situacao == SituacoesTelaPDV.AguardandoSiTef)
            {
                e.Handled = true;
                TelaPDV.LiberarAposAguardarQualquerTeclaSiTef();
                return;
            }
            else if (TelaPDV.Situacao == SituacoesTelaPDV.ErroVendaItemSiTef)
            {
                e.Handled = true;
                RetornarCaixaLivre();
                return;
            }

            // On payment screens the key goes first to the payment handler. Only when that handler
            // does not take it does the key go on to the menu shortcuts.
            if (TelaPDV.Situacao == SituacoesTelaPDV.ColetandoDados ||
                TelaPDV.Situacao == SituacoesTelaPDV.ProcessandoDados ||
                TelaPDV.Situacao == SituacoesTelaPDV.AguardandoOutrasFormasPagamento)
            {
                bool tratada = false;
                if (TelaPDV.TratarTeclaTelaPagamento(e, e.KeyboardDevice.ActiveSource, ref tratada))
                {
                    e.Handled = tratada;
                    return;
                }
            }
            else
            {
                // Page Down and Page Up scroll the main menu; with Ctrl held they scroll the
                // fuelling panel. In both cases only a visible panel is scrolled.
                if (e.Key == Key.Next)
                {
                    if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
                    {
                        if (TelaPDV.PainelMenuPrincipal.IsVisible)
                            TelaPDV.PainelMenuPrincipal.RolarDireita();
                    }
                    else if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                    {
                        if (TelaPDV.PainelAbastecimentos.IsVisible)
                            TelaPDV.PainelAbastecimentos.RolarDireita();
                    }
                }
                else if (e.Key == Key.Prior)
                {
                    if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
                    {
                        if (TelaPDV.PainelMenuPrincipal.IsVisible)
                            TelaPDV.PainelMenuPrincipal.RolarEsquerda();
                    }
                    else if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                    {
                        if (TelaPDV.PainelAbastecimentos.IsVisible)
                            TelaPDV.PainelAbastecimentos.RolarEsquerda();
                    }
                }
            }

            // Builds the shortcut text in Ctrl, Alt, Shift order, as in "CTRL+SHIFT+F5". With Alt
            // held, WPF reports Key.System, so the real key comes from SystemKey, giving for
            // example "ALT+X".
            String chave = (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) ? "CTRL+" : string.Empty) +
                           (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt) ? "ALT+" : string.Empty) +
                           (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift) ? "SHIFT+" : string.Empty);
            chave += e.Key != Key.System ? e.Key.ToString() : e.SystemKey.ToString();

            // A key that matches a menu option is always marked handled, whatever
            // executarOpcaoMenu returns.
            Menus? menu = TelaPDV.PainelMenuPrincipal.SimularTecla(chave);
            if (menu != null)
            {
                e.Handled = true;
                if (executarOpcaoMenu((Menus)menu))
                    e.Handled = true;
            }
            else
            {
                //Não permite o F10
                if (e.SystemKey == Key.F10 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                    e.Handled = true;

                // Não fazendo nada, focar no Cliente que retorna do Menu
                if (TelaPDV.Situacao == SituacoesTelaPDV.SemVenda)
                {
                    if (!TelaPDV.PainelClienteConveniadoVeiculo.TextBoxIdentificacaoCliente.IsFocused ||
                        !TelaPDV.PainelClienteConveniadoVeiculo.TextBoxIdentificacaoCliente.IsKeyboardFocused)
                    {
                        TelaPDV.PainelClienteConveniadoVeiculo.TextBoxIdentificacaoCliente.Focus();
                    }
                }
                else if (TelaPDV.Situacao == SituacoesTelaPDV.EntradaDadosVenda)
                {
                    if (!TelaPDV.PainelVenda.TextBoxIdentificacaoItemVenda.IsFocused ||
                           !TelaPDV.PainelVenda.TextBoxIdentificacaoItemVenda.IsKeyboardFocused)
                        TelaPDV.PainelVenda.TextBoxIdentificacaoItemVenda.Focus();
                }
            }
        }

        #endregion
    }
    #endregion
}
