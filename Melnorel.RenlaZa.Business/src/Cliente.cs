/*
 * Turns what the operator typed or scanned at the sale screen into a customer, a partner
 * (conveniado) or a vehicle, and writes the outcome into the LocalizarEntidadeEventArgs it
 * receives. On Enter it tries the text in a fixed order: magnetic card, plate, numeric barcode,
 * tax number, code, then fleet number, and it stops at the first lookup that finds a person. Other
 * keys, or Enter with nothing found for a customer or partner, open a search grid instead. Once a
 * person is chosen it may be reloaded by Id, rechecked by tax number, and replaced by its
 * conveniador or by the sale's customer. e.TipoRetorno tells the caller whether to accept the
 * result, assign an attendant, use the tax number only on the receipt, or reject.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;

namespace Melnorel.RenlaZa.Business {

    public partial class Cliente {

        /// <summary>
        /// When acatarCartaoRFIDAtendente is true, a 16-character card that belongs to a
        /// Funcionario ends the call with AtribuirAtendente instead of being treated as a customer.
        /// Every path out of this method sets e.TipoRetorno.
        /// </summary>
        public static void LocalizarEntidade(object sender, LocalizarEntidadeEventArgs e, bool acatarCartaoRFIDAtendente) {

            // Results from an earlier call are cleared, so any early return that sets nothing
            // leaves both of these null.
            e.Pessoa = null;
            e.Veiculo = null;

            // Records which lookup produced the person; 0 means none yet. At the end it is stamped
            // on the person that was found.
            ModosIdentificacaoPessoa modoIdPessoa = 0;
            List<int> IDsParametrosClientePesquisa = CacheDados.IDsParametrosClientePesquisa;

            //Flag informando se foi informada diretamente uma placa que não estava cadastrada
            bool novaPlaca = false;
            // cpfCnpjValido is only passed by reference to the tax-number helper.
            // CPF_CNPJ_Informado is cleared so that the later checks on it see only what this
            // call's tax-number lookup wrote into e.
            bool cpfCnpjValido = false;
            e.CPF_CNPJ_Informado = string.Empty;
            // Set when the person came from a vehicle's owner. It triggers the tax-number recheck
            // after a person is chosen.
            bool consultarPlacaNaPessoa = false;
            // Used in every message and grid title, so partner searches read "conveniado" instead
            // of "cliente".
            string spessoa = "cliente";
            if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado) {
                spessoa = "conveniado";
            }

            // When true, the grid search below runs after the key handling.
            bool buscarPessoaVeiculo = false;

            // Only Enter or Return runs the direct lookups. Any other key skips them and goes
            // straight to the grid.
            if (e.Tecla == Key.Enter || e.Tecla == Key.Return) {

                // In vehicle mode the text can only be a plate. The person is always taken from
                // the sale near the end, not from the vehicle's owner.
                if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo) {

                    if (!Util.IsNullOrTrimEmpty(e.Texto)) {

                        // A malformed plate is rejected at once, without a grid.
                        if (!Util.ValidarPlacaVeiculo(e.Texto)) {

                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A placa informada é inválida.", TiposMensagem.Erro);

                            e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoNaoEncontrado;
                            return;

                        } else {

                            // The lookup receives the trimmed, uppercased text with the hyphen removed.
                            // An unregistered plate still becomes an unsaved Veiculo whose plate
                            // has the hyphen removed, so " abc-1234" becomes "ABC1234", and
                            // novaPlaca marks it as new.
                            e.Texto = e.Texto.Trim().ToUpper();
                            e.Veiculo = Veiculo.RecuperarPorPlaca(e.Texto.Replace("-", ""));

                            if (e.Veiculo == null) {

                                novaPlaca = true;

                                e.Veiculo = new Melnorel.RenlaZa.Data.Veiculo() {
                                    Placa = e.Texto.Replace("-", "").ToUpper()
                                };
                            }

                        }
                    }

                    // Reached with empty text (no vehicle at all) or with an unregistered plate.
                    // Here the sale's customer may refuse the sale.
                    if (e.Veiculo == null || novaPlaca) {

                        Melnorel.RenlaZa.Data.Pessoa cliente = e.Venda.Cliente;
                        string stringCliente = "cliente";

                        // When parameter 3 of the sale's customer reads "s", the messages below
                        // tell the operator that a registered plate is required for this customer.
                        if (cliente != null && cliente.LerParametro(3) == "s") {

                            // Only for empty text, and only when parameter 96 is positive: the
                            // operator may go on without a plate, limited to the litres shown in
                            // the message. Answering yes sets AbastecendoMaquinaAgricola on the
                            // current sale, so later calls for that sale skip this question.
                            // Answering no rejects.
                            if (Util.IsNullOrTrimEmpty(e.Texto) && Util.ToDouble(cliente.LerParametro(96)) > 0) {
                                if (!PDV.VendaAtual.AbastecendoMaquinaAgricola) {

                                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Concat(cliente.Codigo, " - ", cliente.Nome, "\r\n\r\nNas vendas para esse ", stringCliente, " deve ser informada a placa de um veículo cadastrado.\r\n\r\nPorém, se a placa não for informada, será permitido vender ", Util.ToDouble(cliente.LerParametro(96)).ToString("#,###.###"), " litro(s) de combustível, para encher galões ou abastecer máquinas.\r\n\r\nDeseja prosseguir sem informar a placa?"), TiposMensagem.Alerta)) {
                                        PDV.VendaAtual.AbastecendoMaquinaAgricola = true;
                                    } else {
                                        e.EntidadeInvalida = true;
                                        e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                        return;
                                    }
                                }
                            }

                            // Without that flag the customer is rejected. An unregistered typed
                            // plate never reaches the question above, so it passes only if the
                            // flag was already set earlier in the same sale.
                            if (!PDV.VendaAtual.AbastecendoMaquinaAgricola) {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Concat(cliente.Codigo, " - ", cliente.Nome, "\r\n\r\nNas vendas para esse ", stringCliente, " deve ser informada a placa de um veículo cadastrado."), TiposMensagem.Erro);

                                e.EntidadeInvalida = true;
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                return;
                            }
                        }
                    }
                } else {

                    // Once one lookup succeeds, every later lookup is skipped.
                    bool entidadeEncontrada = false;

                    // Empty text in customer mode falls back to the sale's ClientePrecoEspecial;
                    // if there is none, the result is RetornoVazio. Empty text in any other mode
                    // is rejected.
                    if (Util.IsNullOrTrimEmpty(e.Texto)) {

                        if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {

                            if (e.Venda.ClientePrecoEspecial != null) {
                                e.Pessoa = e.Venda.ClientePrecoEspecial;
                                entidadeEncontrada = true;
                            } else {
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoVazio;
                                return;
                            }

                        } else {
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                            return;
                        }

                    }

                    // Every length check below measures the trimmed text, so surrounding spaces
                    // from a scanner do not change which lookups run.
                    e.Texto = e.Texto.Trim();

                    // Records that the text had plate format, so an unregistered plate can still
                    // be kept as a vehicle in customer mode further down.
                    bool placaPesquisada = false;

                    //Pesquisa por cartão magnético
                    if (!entidadeEncontrada && e.Texto.Length == 16) {

                        //O cartão foi lido por leitor de cartão magnético
                        e.Pessoa = CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(e.Texto);

                        //Se a tecla acionada foi ENTER, verificar se foi lido um cartão do Atendente, para ser inserido no formulário
                        if (acatarCartaoRFIDAtendente && e.Pessoa != null && e.Pessoa.Id > 0 && e.Pessoa is Melnorel.RenlaZa.Data.Funcionario) {
                            // A 16-character text is treated as a magnetic card. A card held by a
                            // Funcionario with Id > 0 returns AtribuirAtendente before any
                            // customer validation, but only when the caller allows it.
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.AtribuirAtendente;
                            return;
                        }

                        // The card holder is checked against the searched type. A null result
                        // counts as not found and lets the later lookups run.
                        e.Pessoa = ValidarClienteConveniado(e.Pessoa, e.TipoEntidade);

                        entidadeEncontrada = e.Pessoa != null;

                        // The mode is set even when nothing was found. It stays unless a later
                        // lookup that runs sets its own mode.
                        modoIdPessoa = ModosIdentificacaoPessoa.CartaoMagnetico;
                    }

                    //Se for placa
                    if (!entidadeEncontrada && Util.ValidarPlacaVeiculo(e.Texto)) {

                        //Flag para indicar que realizamos a pesquisa
                        placaPesquisada = true;

                        // Here the plate is looked up with the hyphen removed and in upper case,
                        // as in the vehicle-mode lookup above.
                        e.Veiculo = Veiculo.RecuperarPorPlaca(e.Texto.Replace("-", "").ToUpper());

                        if (e.Veiculo != null) {

                            // A registered plate whose owner check fails rejects the whole search,
                            // and no other lookup is tried. The boolean tells the check that the
                            // search is for a partner.
                            if (!ValidarPessoaVeiculo(e.Veiculo, e.TipoEntidade == TiposEntidadePesquisada.Conveniado)) {
                                e.EntidadeInvalida = true;
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                return;
                            }
                            // A vehicle without an owner leaves entidadeEncontrada false, so later
                            // lookups still run while e.Veiculo stays set.
                            e.Pessoa = e.Veiculo.Pessoa;
                            entidadeEncontrada = e.Pessoa != null;
                            modoIdPessoa = ModosIdentificacaoPessoa.PlacaVeiculo;

                            // The tax-number recheck is armed only when the vehicle actually has
                            // an owner.
                            if (entidadeEncontrada)
                                consultarPlacaNaPessoa = true;
                        } else novaPlaca = true;
                    }

                    // The text is tried as a barcode only if it is longer than 6 characters and
                    // every character is numeric. "7891234" qualifies, "123456" does not.
                    // char.IsNumber also accepts non-ASCII numeric characters.
                    if (!entidadeEncontrada && e.Texto.Length > 6) {

                        //Se apenas o texto numérico -> Código de barras
                        bool soCodigoBarras = true;
                        foreach (char c in e.Texto) {
                            if (!char.IsNumber(c)) {
                                soCodigoBarras = false;
                                break;
                            }
                        }

                        //Se contém apenas números, pode ser um código de barras
                        if (soCodigoBarras) {

                            // A barcode may resolve to a vehicle or to some other object. A
                            // vehicle goes through the same owner check as a plate; anything else
                            // goes through ValidarClienteConveniado.
                            object objeto = CodigoBarras.RecuperarObjetoPorCodigoBarras(e.Texto);
                            // The comparison uses the exact type, so a subclass of Veiculo takes
                            // the else path.
                            if (objeto != null) {

                                //Se for um veículo
                                if (objeto.GetType() == typeof(Melnorel.RenlaZa.Data.Veiculo)) {
                                    e.Veiculo = (Melnorel.RenlaZa.Data.Veiculo)objeto;

                                    if (!ValidarPessoaVeiculo(e.Veiculo, e.TipoEntidade == TiposEntidadePesquisada.Conveniado)) {
                                        e.EntidadeInvalida = true;
                                        e.Pessoa = null;
                                        e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                        return;
                                    }

                                    e.Pessoa = e.Veiculo.Pessoa;
                                } else {
                                    e.Pessoa = ValidarClienteConveniado(objeto, e.TipoEntidade);
                                }

                                // A barcode that matched an object but yielded no person still
                                // leaves the later lookups free to run.
                                entidadeEncontrada = e.Pessoa != null;

                                modoIdPessoa = ModosIdentificacaoPessoa.CodigoBarras;
                            }

                        }
                    }

                    //Se chegou aqui e não encontrou a pessoa, e tem pelo menos 10 dígitos, tentar consultar por cpf/cnpj
                    if (!entidadeEncontrada && e.Texto.Length >= 10) {
                        // Texts of at least 10 characters are tried as a CPF/CNPJ. The helper
                        // receives e, the validity flag and the mode by reference and may fill all
                        // three. Its two trailing flags are the reverse of those used for the
                        // vehicle-owner recheck near the end.
                        entidadeEncontrada = localizarEntidadeBuscarClientePorCPF_CNPJ(ref e, ref cpfCnpjValido, ref modoIdPessoa, e.Texto, true, false);
                    }

                    //Se chegou aqui e não encontrou a pessoa, tentar consultar por código
                    if (!entidadeEncontrada) {

                        // The whole text must parse as an int. Numbers above int.MaxValue, such as
                        // an 11-digit CPF, fail the parse and skip this lookup.
                        int intCodigo = 0;

                        if (int.TryParse(e.Texto, out intCodigo)) {

                            // Only customer and partner modes have a code lookup. Any other type
                            // leaves e.Pessoa unchanged.
                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                e.Pessoa = Cliente.RecuperarPorCodigo(intCodigo);

                            else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                e.Pessoa = Conveniado.RecuperarPorCodigo(intCodigo);

                            entidadeEncontrada = e.Pessoa != null;

                            // As with the card lookup, the mode is set even when no person
                            // matched.
                            modoIdPessoa = ModosIdentificacaoPessoa.CodigoCliente;
                        }
                    }

                    //Se chegou aqui e não encontrou a pessoa, tentar consultar por número de frota
                    if (!entidadeEncontrada) {

                        // The fleet number comes after the customer code, so text such as "120"
                        // first finds customer code 120. Only if no such customer exists is it
                        // tried as the vehicle with fleet number 120.
                        int numFrota = 0;

                        // The text was already trimmed, so this length check is the same as on the
                        // raw trimmed text: at most 7 characters.
                        if (e.Texto.Trim().Length <= 7 && int.TryParse(e.Texto, out numFrota)) {
                            // This assignment overwrites any vehicle found earlier, including with
                            // null when no fleet number matches.
                            e.Veiculo = Veiculo.RecuperarPorNumeroFrota(numFrota);

                            if (e.Veiculo != null) {

                                // A vehicle found by fleet number goes through the same owner
                                // check as a plate. If the check fails, the search is rejected.
                                if (!ValidarPessoaVeiculo(e.Veiculo, e.TipoEntidade == TiposEntidadePesquisada.Conveniado)) {
                                    e.EntidadeInvalida = true;
                                    e.Pessoa = null;
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                    return;
                                }

                                e.Pessoa = e.Veiculo.Pessoa;
                            }

                            // A fleet vehicle without an owner keeps e.Veiculo set but leaves
                            // entidadeEncontrada false.
                            entidadeEncontrada = e.Pessoa != null;

                            modoIdPessoa = ModosIdentificacaoPessoa.NumeroFrota;
                        }
                    }

                    // In customer mode, text in plate format that matched no registered vehicle is
                    // kept as an unsaved vehicle with a normalized plate. A vehicle on its own is
                    // enough to make the final result valid.
                    if (e.Veiculo == null && placaPesquisada && e.TipoEntidade == TiposEntidadePesquisada.Cliente) {
                        e.Veiculo = new Melnorel.RenlaZa.Data.Veiculo() {
                            Placa = e.Texto.Replace("-", "").ToUpper()
                        };
                    }

                    // In partner mode a vehicle without a matching person is dropped, so it cannot
                    // make the result valid on its own.
                    if (!entidadeEncontrada && e.Veiculo != null && e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                        e.Veiculo = null;

                    //CPF/CNPJ informado sem pessoa cadastrada: usar apenas para identificação no cupom
                    if (!entidadeEncontrada && !Util.IsNullOrTrimEmpty(e.CPF_CNPJ_Informado) && !e.RealizandoConsultaClientePOSTEF) {
                        // A tax number that matched no registered person is attached only as buyer
                        // identification for the receipt, with no customer, and the call returns
                        // ConsumidorIdentificado. This is skipped during a POS/TEF customer query.
                        PDV.AtribuirIdentificacaoConsumidorCupom(e.CPF_CNPJ_Informado, null, null);
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.ConsumidorIdentificado;
                        return;
                    }

                    //Se for o código de barras de um produto, apresentar os preços
                    if (e.TipoEntidade == TiposEntidadePesquisada.Cliente && e.Pessoa == null && e.Texto.Length > 6) {

                        // In customer mode, text longer than 6 characters that found no person is
                        // tried as a product barcode. On a match the product's prices are shown,
                        // and the search returns RetornoInvalido so that no customer is set.
                        Melnorel.RenlaZa.Data.Produto produto = Produto.RecuperarPorCodigoBarras(e.Texto);

                        if (produto != null) {
                            // Only positive prices are listed. "c" formats them as currency in the
                            // current culture.
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n{2}{3}",
                                produto.Id,
                                produto.Descricao,
                                produto.PrecoVendaVista.GetValueOrDefault() > 0 ? "\r\nÀ vista: " + produto.PrecoVendaVista.GetValueOrDefault().ToString("c") : string.Empty,
                                produto.PrecoVendaPrazo.GetValueOrDefault() > 0 ? "\r\nA prazo: " + produto.PrecoVendaPrazo.GetValueOrDefault().ToString("c") : string.Empty), TiposMensagem.Informacao, "Consulta de produto");

                            e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                            return;
                        }
                    }

                    // With no person and no vehicle, customer and partner searches fall through to
                    // the grid, where Enter-typed text becomes a name search. During a POS/TEF
                    // query the grid is not opened, and the call ends with RetornoInvalido.
                    if (!entidadeEncontrada && e.Veiculo == null && !e.RealizandoConsultaClientePOSTEF) {

                        // Vehicle mode never reaches this branch, so the else branch covers only
                        // the other entity types, which are rejected with a not-found message.
                        if (e.TipoEntidade == TiposEntidadePesquisada.Cliente || e.TipoEntidade == TiposEntidadePesquisada.Conveniado) {
                            buscarPessoaVeiculo = true;
                        } else {
                            if (!e.RealizandoConsultaClientePOSTEF)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Util.ToPascalCase(spessoa) + " não encontrado");

                            e.EntidadeInvalida = true;
                            e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                            return;
                        }
                    }

                    //Pessoa inativa
                    if (!buscarPessoaVeiculo && e.Pessoa != null && !e.Pessoa.Ativo) {

                        // An inactive person is rejected with Pessoa cleared. The exception is a
                        // tax number entered outside a customer or payment-method change: that
                        // number is then kept for the receipt only. The message names CNPJ when
                        // Util.CNPJValido accepts the number and CPF otherwise.
                        if (e.Veiculo != null) {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nO " + spessoa + " vinculado a este veículo está inativo", e.Pessoa.Codigo, e.Pessoa.Nome));
                        } else {

                            if (!Util.IsNullOrEmpty(e.CPF_CNPJ_Informado) && !e.RealizandoTrocaClienteVenda && !e.RealizandoTrocaFormasPagamento) {

                                // The notice is not shown while printing a TEF pre-sale or during
                                // a POS/TEF query. Outside a POS/TEF query the identification is
                                // still attached.
                                if (!e.RealizandoImpressaoPreVendaTEF && !e.RealizandoConsultaClientePOSTEF) {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\n\nO {2} informado pertence a um cliente inativo e será utilizado apenas para impressão no documento fiscal ", e.Pessoa.Codigo, e.Pessoa.Nome, Util.CNPJValido(e.CPF_CNPJ_Informado) ? "CNPJ" : "CPF"));
                                }

                                // During a POS/TEF query the number is not attached, and control
                                // falls through to the rejection below.
                                if (!e.RealizandoConsultaClientePOSTEF) {
                                    PDV.AtribuirIdentificacaoConsumidorCupom(e.CPF_CNPJ_Informado, null, null);
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.ConsumidorIdentificado;
                                    return;
                                }

                            } else if (!e.RealizandoImpressaoPreVendaTEF && !e.RealizandoConsultaClientePOSTEF) {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse " + spessoa + " está inativo", e.Pessoa.Codigo, e.Pessoa.Nome));
                            }
                        }

                        // Every other inactive case ends here, including an inactive owner found
                        // through a vehicle.
                        e.EntidadeInvalida = true;
                        e.Pessoa = null;
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                        return;
                    }

                }
            } else {
                // Any key other than Enter or Return opens the grid without trying the direct
                // lookups.
                buscarPessoaVeiculo = true;
            }

            // filtrarPor chooses the grid: 0 lists vehicles, 2 lists legal entities by trade name,
            // and any other value lists people by name or lists everyone.
            if (buscarPessoaVeiculo) {

                string estiloLinha = "dataGridRowStyleClientes";

                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();

                List<string> ordenarPor = null;

                int filtrarPor = 1;

                // Vehicle mode starts on the vehicle grid and passes no ordering options to it.
                if (e.TipoEntidade != TiposEntidadePesquisada.Veiculo) {
                    if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {
                        ordenarPor = new List<string> { "Veículo", "Nome do Cliente", "Nome Fantasia" };
                    } else {
                        ordenarPor = new List<string> { "Veículo", "Nome do Conveniado" };
                    }
                } else {
                    filtrarPor = 0;
                }

                // When the special handling for large customer lists is on, a non-Enter key in
                // customer mode first asks which grid to open. The option ids equal the filtrarPor
                // values, and cancelling rejects the search.
                if (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes && e.TipoEntidade == TiposEntidadePesquisada.Cliente && e.Tecla != Key.Enter && e.Tecla != Key.Return) {

                    var opcoes = new List<ItemListaOpcoes>();

                    opcoes.Add(new ItemListaOpcoes(1, "Nome do Cliente"));

                    opcoes.Add(new ItemListaOpcoes(0, "Veículo"));

                    opcoes.Add(new ItemListaOpcoes(2, "Nome Fantasia"));

                    var opcaoPesquisa = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Pesquisar por...", opcoes, true, false);
                    if (opcaoPesquisa.Resultado != TiposRetornoComunicacaoUsuario.OK) {

                        e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                        return;
                    }

                    filtrarPor = (opcaoPesquisa.Conteudo as ItemListaOpcoes).Id;
                }

                // The grid can ask to switch to another search type, and the loop then runs again
                // with that type. Lists loaded in earlier rounds are reused, unless large-list
                // handling clears them on every round.
                bool reapresentarGrid = true;

                IList objetos = null;
                IList clientes = null;
                List<Melnorel.RenlaZa.Data.Veiculo> veiculos = null;

                do {

                    // Cleared on every round, so a grid that is cancelled or switched leaves no
                    // stale choice behind.
                    e.Pessoa = null;
                    e.Veiculo = null;

                    Util.GerarLog(TiposLog.Informacao, "Começou carregamento da tela de pesquisa de clientes");

                    if (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes) {
                        objetos = null;
                        clientes = null;
                        veiculos = null;
                    }

                    reapresentarGrid = false;

                    RetornoComunicacaoUsuario opcaoSelecionada;

                    // Trade-name grid. If the retrieval reports a partial result, the search is
                    // rejected instead of showing the list. For customers the term used in the
                    // query becomes the grid subtitle.
                    if (filtrarPor == 2) {

                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando " + spessoa + "s");

                        string textoPesquisa = string.Empty;

                        if (clientes == null) {

                            bool retornoResultadoParcial = false;

                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                clientes = RecuperarTodosPJ(IDsParametrosClientePesquisa, true, out retornoResultadoParcial, out textoPesquisa);
                            else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                clientes = Conveniado.RecuperarTodosPJ(e.Venda.Cliente, IDsParametrosClientePesquisa);

                            if (retornoResultadoParcial) {
                                e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                return;
                            }
                        }

                        // An empty list shows a message and breaks out of the loop with nothing
                        // chosen, which ends the call with RetornoInvalido.
                        if (Util.IsNullOrEmpty(clientes)) {

                            Util.GerarLog(TiposLog.Informacao, "Não encontrou dados para preencher a tela");

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum " + spessoa + " com um Nome Fantasia.");

                            break;

                        }

                        colunas.Clear();

                        colunas.Add(new ColunaGridSelecao { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.CampoNumerico });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Juridica.NomeFantasia", Descricao = "Nome Fantasia", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });

                        // Only customers get the term (Prazo) and freight columns.
                        if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {

                            colunas.Add(new ColunaGridSelecao { Propriedade = "Prazo.Descricao", Descricao = "Prazo", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });

                            colunas.Add(new ColunaGridSelecao { Propriedade = "ParametroCartaFrete", Descricao = "Frete", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.CampoBooleano });

                        }

                        colunas.Add(new ColunaGridSelecao { Propriedade = "ValorMenorLimiteCredito", Descricao = "Limite", LarguraMinima = 70, TipoCampo = TiposCampoPesquisa.CampoCurrency });

                        var subTitulo = Util.IsNullOrTrimEmpty(textoPesquisa) ? null : $"{Util.ToPascalCase(spessoa)}s encontrados (consulta pelo termo '{textoPesquisa}')";
                        var exibirNomeFantasia = e.TipoEntidade == TiposEntidadePesquisada.Cliente;

                        opcaoSelecionada = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa(Util.ToPascalCase(spessoa) + "s", colunas, clientes, subTitulo, 1, false, ordenarPor, exibirNomeFantasia, estiloLinha);
                    } else if (filtrarPor == 0) {

                        // Which vehicles are listed depends on the mode. Customer mode lists every
                        // vehicle, and partner mode lists the partners' vehicles for the sale's
                        // customer. Vehicle mode narrows the list to the sale's partner or
                        // customer, or lists every vehicle when the sale has neither.
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando veículos");

                        if (veiculos == null) {

                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {
                                veiculos = Veiculo.RecuperarTodos();
                            } else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado) {
                                veiculos = Veiculo.RecuperarVeiculosDeConveniados(e.Venda.Cliente);
                            } else if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo) {
                                if (e.Venda.Conveniado != null)
                                    veiculos = Veiculo.RecuperarVeiculosDeConveniadoOuConveniador(e.Venda.Cliente, e.Venda.Conveniado);
                                else if (e.Venda.Cliente != null)
                                    veiculos = Veiculo.RecuperarVeiculosDePessoa(e.Venda.Cliente);
                                else
                                    veiculos = Veiculo.RecuperarTodos();
                            }
                        }

                        // As in the other grids, an empty source shows a message that fits the
                        // mode and leaves the loop with nothing chosen.
                        if (Util.IsNullOrEmpty(veiculos)) {

                            Util.GerarLog(TiposLog.Informacao, "Não encontrou dados para preencher a tela");

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados.");
                            } else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado) {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados para conveniados desse conveniador.");
                            } else if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo) {
                                if (e.Venda.Conveniado != null) {

                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados para esse conveniado.");
                                } else if (e.Venda.Cliente != null) {

                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados para esse cliente.");
                                } else {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem veículos cadastrados.");
                                }
                            }

                            break;

                        }

                        string nomeTitulo = Util.ToPascalCase(spessoa);

                        // In vehicle mode the person column's title is worked out from the loaded
                        // vehicles.
                        if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                            nomeTitulo = obterNomeTituloColunaPessoaPesquisaVeiculos(veiculos);

                        colunas.Clear();
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Placa", Descricao = "Placa", LarguraMinima = 65, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Marca", Descricao = "Marca", LarguraMinima = 185, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Pessoa.Nome", Descricao = nomeTitulo, LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "ParametroLimiteCreditoPrazo", Descricao = "Limite", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.CampoCurrency });

                        opcaoSelecionada = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Veículos", colunas, veiculos, string.Empty, 0, false, ordenarPor, false, estiloLinha);

                    } else {

                        // Default grid, used for filtrarPor 1 and for any other switch id the grid
                        // returns.
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando " + spessoa + "s");

                        string textoPesquisa = string.Empty;

                        if (objetos == null) {

                            // Enter with text searches by name. With large-list handling on, fewer
                            // than 3 trimmed characters are rejected, so "ab" never reaches the
                            // query. Without text, or for a non-Enter key, everyone is loaded.
                            if ((e.Tecla == Key.Enter || e.Tecla == Key.Return) && !Util.IsNullOrTrimEmpty(e.Texto)) {

                                if (Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes && e.Texto.Trim().Length < 3) {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado.\r\n\r\nPara pesquisar pelo nome do cliente, digite uma parte do nome com pelo menos 3 letras/dígitos", TiposMensagem.Informacao);
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                    return;
                                }

                                bool retornoResultadoParcial = false;

                                string auxTextoPesquisa;

                                if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                    objetos = RecuperarPorNome(e.Texto, IDsParametrosClientePesquisa, false, out retornoResultadoParcial, out auxTextoPesquisa);
                                else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                    objetos = Conveniado.RecuperarPorNome(e.Venda.Cliente, e.Texto, IDsParametrosClientePesquisa);

                                if (retornoResultadoParcial) {
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                    return;
                                }

                                // For a name search the subtitle shows the typed text.
                                textoPesquisa = e.Texto;

                            } else {

                                bool retornoResultadoParcial = false;

                                if (e.TipoEntidade == TiposEntidadePesquisada.Cliente)
                                    objetos = RecuperarTodos(IDsParametrosClientePesquisa, true, out retornoResultadoParcial, out textoPesquisa);
                                else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado)
                                    objetos = Conveniado.RecuperarTodos(e.Venda.Cliente, IDsParametrosClientePesquisa);

                                if (retornoResultadoParcial) {
                                    e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                                    return;
                                }
                            }
                        }

                        if (Util.IsNullOrEmpty(objetos)) {

                            Util.GerarLog(TiposLog.Informacao, "Não encontrou dados para preencher a tela");

                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
                            } else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado) {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram encontrados conveniados para esse conveniador");
                            }

                            break;

                        }

                        colunas.Clear();
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.CampoNumerico });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        colunas.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });

                        if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {
                            colunas.Add(new ColunaGridSelecao { Propriedade = "Prazo.Descricao", Descricao = "Prazo", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.CampoTextoSimples });
                        }

                        colunas.Add(new ColunaGridSelecao { Propriedade = "ValorMenorLimiteCredito", Descricao = "Limite", LarguraMinima = 70, TipoCampo = TiposCampoPesquisa.CampoCurrency });

                        var exibirNomeFantasia = e.TipoEntidade == TiposEntidadePesquisada.Cliente;
                        var subTitulo = Util.IsNullOrTrimEmpty(textoPesquisa) ? null : $"{Util.ToPascalCase(spessoa)}s encontrados (consulta pelo termo '{textoPesquisa}')";

                        opcaoSelecionada = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa(Util.ToPascalCase(spessoa) + "s", colunas, objetos, subTitulo, 1, false, ordenarPor, exibirNomeFantasia, estiloLinha);

                    }

                    // Reset, so that only a switch id returned by the grid can run the loop again.
                    filtrarPor = -1;

                    // OK with no content leaves no person. A vehicle choice brings its owner and
                    // arms the recheck when the owner has an Id. Person types are matched exactly;
                    // any other type leaves Pessoa null.
                    if (opcaoSelecionada.Resultado == TiposRetornoComunicacaoUsuario.OK) {

                        if (opcaoSelecionada.Conteudo == null) {
                            e.Pessoa = null;
                        } else if (opcaoSelecionada.Conteudo.GetType() == typeof(Melnorel.RenlaZa.Data.Veiculo)) {

                            e.Veiculo = (Melnorel.RenlaZa.Data.Veiculo)opcaoSelecionada.Conteudo;
                            e.Pessoa = e.Veiculo.Pessoa;

                            if (e.Pessoa != null && e.Pessoa.Id > 0)
                                consultarPlacaNaPessoa = true;

                        } else if (opcaoSelecionada.Conteudo.GetType() == typeof(Melnorel.RenlaZa.Data.Cliente) || opcaoSelecionada.Conteudo.GetType() == typeof(Melnorel.RenlaZa.Data.Conveniado) || opcaoSelecionada.Conteudo.GetType() == typeof(Melnorel.RenlaZa.Data.Pessoa)) {
                            e.Pessoa = (Melnorel.RenlaZa.Data.Pessoa)opcaoSelecionada.Conteudo;
                        }

                    } else if (opcaoSelecionada.Conteudo != null && Util.ToInt32(opcaoSelecionada.Conteudo.ToString()) > -1) {

                        //Trocou o tipo de pesquisa na tela
                        filtrarPor = Util.ToInt32(opcaoSelecionada.Conteudo.ToString());
                        // A non-OK result whose content converts to -1 or more is read as a
                        // request to switch the search type. Any other non-OK result, such as a
                        // cancel, ends the loop with nothing chosen.
                        reapresentarGrid = true;
                    }

                } while (reapresentarGrid);

                // Set whenever the grid section ran, even when nothing was chosen.
                modoIdPessoa = ModosIdentificacaoPessoa.PesquisaGrafica;

                // The loaded lists are emptied and released once the grid closes. The chosen
                // objects are already held in e.
                objetos?.Clear();
                objetos = null;

                clientes?.Clear();
                clientes = null;

                veiculos?.Clear();
                veiculos = null;

            }

            // Recomputed below from the chosen person, so a partner from an earlier call never
            // carries over.
            e.Conveniado = null;

            if (e.Pessoa != null) {

                // Persons chosen in a grid are replaced by a copy fetched by Id. Vehicle mode
                // skips this, because its person is taken from the sale later.
                bool idReload = modoIdPessoa == ModosIdentificacaoPessoa.PesquisaGrafica || modoIdPessoa == ModosIdentificacaoPessoa.RetornoGrafico;

                if (e.TipoEntidade != TiposEntidadePesquisada.Veiculo && idReload)
                    e.Pessoa = Pessoa.RecuperarPorId(e.Pessoa.Id);

                // A person found through a vehicle is checked again by their own tax number. This
                // happens only when the profile flag reads "s", the number is present and the
                // person has a Prazo with Id > 0. If that lookup fails, the search is rejected.
                if (consultarPlacaNaPessoa && Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConsultarClientePorCPFCNPJNaPesquisaPorPlaca) == "s" && !string.IsNullOrEmpty(e.Pessoa.NumeroCPFCNPJ) && (e.Pessoa?.Prazo?.Id ?? 0) > 0) {

                    if (!localizarEntidadeBuscarClientePorCPF_CNPJ(ref e, ref cpfCnpjValido, ref modoIdPessoa, e.Pessoa.NumeroCPFCNPJ, false, true)) {
                        e.EntidadeInvalida = true;
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                        return;
                    }

                    // The helper may change the mode, so it is set back to PlacaVeiculo to record
                    // how the person was really found.
                    modoIdPessoa = ModosIdentificacaoPessoa.PlacaVeiculo;

                }

                // When the person is a partner, it is kept in e.Conveniado. A conveniador under
                // Restricao is reported as not found.
                if (e.Pessoa is Melnorel.RenlaZa.Data.Conveniado) {

                    e.Conveniado = (Melnorel.RenlaZa.Data.Conveniado)e.Pessoa;

                    if (e.Conveniado.Conveniador.Restricao) {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Util.ToPascalCase(spessoa) + " não encontrado");
                        e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
                        return;
                    }

                    if (e.TipoEntidade == TiposEntidadePesquisada.Cliente) {

                        // In customer mode the customer becomes the partner's conveniador,
                        // unwrapped by DAO.UnproxyTree. It is reloaded by Id when it has no
                        // Parametros.
                        e.Pessoa = DAO.UnproxyTree<Melnorel.RenlaZa.Data.Pessoa>(e.Conveniado.Conveniador);

                        if (e.Pessoa != null && Util.IsNullOrEmpty(e.Pessoa.Parametros))
                            e.Pessoa = Pessoa.RecuperarPorId(e.Pessoa.Id);
                    }
                    else if (e.TipoEntidade == TiposEntidadePesquisada.Conveniado || e.TipoEntidade == TiposEntidadePesquisada.Veiculo)
                        e.Pessoa = e.Venda.Cliente;
                }
            }

            // The result is valid if any of person, partner or vehicle is set. For example, an
            // unregistered plate in customer mode is valid with no person.
            if (e.Pessoa != null || e.Conveniado != null || e.Veiculo != null) {

                // The mode is stamped before the vehicle-mode swap below, so in that mode the
                // sale's customer does not receive it.
                if (e.Pessoa != null)
                    e.Pessoa.ModoIdentificacaoPessoa = modoIdPessoa;

                // In vehicle mode, person and partner are always taken from the sale, whoever owns
                // the vehicle.
                if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo) {
                    e.Pessoa = e.Venda.Cliente;
                    e.Conveniado = e.Venda.Conveniado;
                }

                // A vehicle chosen in the grid is fetched again by its plate, with hyphens
                // removed. Typed plates and new plates are not fetched again.
                if (e.Veiculo != null && !novaPlaca && modoIdPessoa == ModosIdentificacaoPessoa.PesquisaGrafica) {
                    e.Veiculo = Veiculo.RecuperarPorPlaca(e.Veiculo.Placa.Replace("-", ""));
                }

                // Vehicle mode keeps Veiculo. A customer search that resolved to a partner becomes
                // ClienteConveniado, other partner results become Conveniado, and everything else
                // keeps the searched type.
                if (e.TipoEntidade == TiposEntidadePesquisada.Veiculo) {
                    e.TipoEntidadeValidacao = TiposEntidadePesquisada.Veiculo;
                }
                else if (e.Conveniado != null && e.Pessoa != null && e.TipoEntidade == TiposEntidadePesquisada.Cliente) {
                    e.TipoEntidadeValidacao = TiposEntidadePesquisada.ClienteConveniado;
                }
                else if (e.Conveniado != null) {
                    e.TipoEntidadeValidacao = TiposEntidadePesquisada.Conveniado;
                }
                else {
                    e.TipoEntidadeValidacao = e.TipoEntidade;
                }

                e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoValido;
            }
            else {
                // Nothing was resolved, for example when the grid was cancelled or a POS/TEF query
                // found nothing.
                e.TipoRetorno = TiposRetornoLocalizarEntidade.RetornoInvalido;
            }
        }
    }
}
