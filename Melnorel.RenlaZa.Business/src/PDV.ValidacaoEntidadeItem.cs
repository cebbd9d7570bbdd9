/*
 * Decides whether one candidate sale item (a product, service, fuel nozzle, pending fueling or
 * combo) may be added to a sale, and returns false with a message in mensagemInconsistencia as
 * soon as one rule fails. It first works out the concrete product or fuel behind the entity, then
 * runs the product or service registration checks, then the nozzle and fueling rules, and finally
 * the fiscal document checks that apply to every item type. Several steps read global state
 * (Sistema, CacheDados, profile values, the current fiscal document type) and may ask the operator
 * a question or for a supervisor password mid-way. The payment restrictions found along the way
 * are copied to DadosProximoItemVenda only when every check passes.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Net.Http;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        /// <summary>
        /// Returns true only when all checks pass. The out flags tell the caller why an item was
        /// refused: a fueling-count limit, an RFID or discount card fueling in the POS app, or a
        /// store item that needs a different payment form. Callers pass
        /// validacaoParaGeracaoVendaAutomatica to skip the interactive and per-sale limit checks
        /// when sales are generated automatically.
        /// </summary>
        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out string mensagemInconsistencia, Data.Venda venda, bool validacaoParaGeracaoVendaAutomatica, out bool limiteAbastecimentosPorVendaAtingido, out bool validacaoAbastecimentoCartaoRFID, out bool vendaClienteItemLoja)
        {
            // All out parameters get their defaults first, because C# requires them to be set on
            // every early return and callers read them even when the result is false.
            vendaClienteItemLoja = false;
            mensagemInconsistencia = string.Empty;
            limiteAbastecimentosPorVendaAtingido = false;
            validacaoAbastecimentoCartaoRFID = false;
            // flagCreditoPrazo and flagCreditoCheque only gather restrictions during the checks;
            // they reach DadosProximoItemVenda at the very end, so a refused item never leaves a
            // payment form blocked.
            string nomeEntidade = string.Empty; bool flagCreditoPrazo = false, flagCreditoCheque = false;
            int idEntidade = 0;
            // Each `as` cast runs only when tipoEntidade matches, so at most one of these locals
            // is non-null; an entity of the wrong runtime type also leaves its local null.
            Data.Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;
            Data.Servico servico = tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Data.Servico : null;
            Data.Bico bico = tipoEntidade == TiposEntidadeItemVenda.Combustivel ? entidade as Data.Bico : null;
            Data.ComboMix combo = tipoEntidade == TiposEntidadeItemVenda.Combo ? entidade as Data.ComboMix : null;
            Data.Combustivel combustivel = null;
            AbastecimentoPendente abastecimento = tipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO ? entidade as AbastecimentoPendente : null;

            #region Buscando produto ou combustível, para verificar se "EXIGIR LEITURA DE CÓDIGO DE BARRAS NA VENDA"
            // For a nozzle, the tank's fuel takes precedence over the tank's product, so a tank
            // with both is validated as fuel. This step expects a COMBUSTIVEL entity to have a
            // non-null bico with a Tanque.
            if (tipoEntidade == TiposEntidadeItemVenda.Combustivel && bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Id > 0)
                combustivel = bico.Tanque.Combustivel;
            else if (tipoEntidade == TiposEntidadeItemVenda.Combustivel && bico.Tanque.Produto != null && bico.Tanque.Produto.Id > 0)
                produto = bico.Tanque.Produto;
            else if (tipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO && Abastecimento.AbastecimentoPendenteContemCombustivel(abastecimento))
                combustivel = abastecimento.Combustivel;
            else if (tipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO && Abastecimento.AbastecimentoPendenteContemProduto(abastecimento))
                produto = abastecimento.Produto;
            #endregion

            // produto may come from the entity itself or from a nozzle's tank or a pending
            // fueling. Products sold through a pump therefore go through the same registration
            // checks as store products.
            if (produto != null && produto.Id > 0)
            {
                // idEntidade is set for products, services and nozzles only; combos and pending
                // fuelings that carry fuel keep 0.
                idEntidade = produto.Id;

                // A product not marked for replication to the till is reported as not found, and
                // vendaClienteItemLoja is set so the caller can tell this refusal apart.
                if (produto.ReplicarParaCaixa == false)
                {
                    mensagemInconsistencia = "Produto não encontrado.";
                    vendaClienteItemLoja = true;
                    return false;
                }

                if (produto.Ativo == false)
                {
                    mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nEsse produto está inativo";
                    return false;
                }

                // The barcode rule is skipped in the POS WiFi app, when the item was identified by
                // a barcode scan, while an external pre-bill is being imported, and for budget
                // sales (it reads VendaAtual, not the venda parameter).
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    if (modoIdentificacao != ModosIdentificacaoEntidadeItemVenda.LEITURA_CODIGO_BARRAS && !CacheDados.ImportandoPreContaExterna && !(VendaAtual.TipoVenda == TiposVenda.OrcamentoPosto))
                    {
                        // The global profile forces the rule when it is "s"; otherwise the
                        // product's level-2 group decides. A group that is absent means no
                        // requirement.
                        bool exigirLeituraCodigoBarras = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EXIGIR_USO_EAN_NO_ITEM_VENDA_DE_PRODUTO) == "s";
                        if (exigirLeituraCodigoBarras == false)
                        {
                            if (produto.ProdutoNivel2 != null)
                                exigirLeituraCodigoBarras = produto.ProdutoNivel2.ExigirLeituraCodigoBarrasNaVenda;
                        }

                        //Se estiver exigindo leitura através do campo EAN/ GTIN no produto, validar se o mesmo possui algum
                        //código de barras cadastrado.
                        if (exigirLeituraCodigoBarras && !Util.IsNullOrEmpty(produto.CodigosBarras))
                        {
                            mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nEsse produto só pode ser vendido através do código de barras. Digite o código de barras ou utilize o leitor";
                            return false;
                        }
                    }
                }

                // Loss and own-consumption operations value items at cost, so only a positive cost
                // price is required; normal sales need a positive cash price and must not be
                // blocked by the sale or consumption-material flags.
                if (RegistrandoOperacaoPerdaOuConsumoProprio)
                {
                    if (produto.PrecoCusto3CasasDecimais <= 0)
                    {
                        mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nEsse produto não pode ser incluído na operação de Consumo Próprio pois não possui um preço de custo definido";
                        return false;
                    }
                }
                else
                {
                    // PrecoVendaVista is nullable here; null and zero are both refused before the
                    // double comparison.
                    if (produto.PrecoVendaVista == null || ((double)produto.PrecoVendaVista) <= 0)
                    {
                        mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nEsse produto não pode ser vendido pois não possui um preço de venda à vista definido";
                        return false;
                    }

                    if (produto.PermitirVenda == false)
                    {
                        mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nProduto de consumo. Venda não permitida.";
                        return false;
                    }

                    if (produto.MaterialConsumo)
                    {
                        mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nMaterial de consumo ou ativo imobilizado. Venda não permitida.";
                        return false;
                    }
                }

                // Only level-1 type "L" products are checked, and only when a sale is given. The
                // convention member (Conveniado) takes precedence over the customer, and contexto
                // picks the matching word for the message.
                if (produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Tipo == "L" && venda != null) //Venda a prazo apenas para "LOJA" (produtos de loja)
                {
                    Data.Pessoa conv = venda.Conveniado ?? venda.Cliente;
                    string contexto = venda.Conveniado == null ? "cliente" : "conveniado";
                    // Parameter 21 of that person must be "s" for store items on credit; any other
                    // value, including empty, takes this path. With no customer or convention
                    // member, nothing is checked.
                    if (conv != null && conv.LerParametro(21) != "s")
                    {
                        try
                        {
                            // The flag is raised before the branch. In the POS WiFi path it goes
                            // back to false once no payment has form id 5, so only the desktop
                            // path, after the operator confirms, carries the credit block to the
                            // end.
                            flagCreditoPrazo = true;
                            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                            {
                                // Conferindo se a forma de pagamento da venda é CRED. PRAZO.
                                foreach (Data.Pagamento pagto in FichaEmEdicao.PreConta.Pagamentos)
                                {
                                    // In the POS app the operator cannot be asked, so a payment
                                    // already using form id 5 refuses the item outright.
                                    if (pagto.FormaPagamento.Id == 5)
                                    {
                                        mensagemInconsistencia = String.Format("{0} - {1}", produto.Id, produto.Descricao) + "\r\n" + "\r\n" + "Esse " + contexto + " não está autorizado a comprar produtos da loja a prazo." + "\r\n" + "Só serão aceitas outras formas de pagamento para esta venda (Dinheiro e Cartão).";
                                        vendaClienteItemLoja = true;
                                        return false;
                                    }
                                }

                                flagCreditoPrazo = false;
                            }
                            else if (!ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("{0} - {1}", produto.Id, produto.Descricao) + "\r\n" + "\r\n" + "Esse " + contexto + " não está autorizado a comprar produtos da loja a prazo." + "\r\n" + "Se confirmar a venda desse produto, só serão aceitas outras formas de pagamento para esta venda (Dinheiro, Cheque e Cartão)." + "\r\n" + "\r\n" + "Deseja continuar?", TiposMensagem.Pergunta))
                                return false;
                        }
                        catch (Exception EX)
                        {
                            if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos(String.Format("{0} - {1}", produto.Id, produto.Descricao) + "\r\n" + "\r\n" + "Esse " + contexto + " não está autorizado a comprar produtos da loja a prazo." + "\r\n" + "Se confirmar a venda desse produto, só serão aceitas outras formas de pagamento para esta venda (Dinheiro, Cheque e Cartão)");
                            if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos(EX.Message);
                            return false;
                        }
                    }
                }

                // With NFC-e active, a product that Fiscal.VerificarCTProdutoNivel1Lubrificante
                // flags needs an ANP code of exactly 9 characters. Otherwise a CEST code that is
                // present must have at least 7 characters; an empty CEST passes.
                if ((Sistema.NFCeAtiva))
                {
                    if (Fiscal.VerificarCTProdutoNivel1Lubrificante(produto) && (produto.CodigoANP == null || produto.CodigoANP.Length != 9))
                    {
                        mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nPara vender esse óleo lubrificante é necessário preencher corretamente o código ANP no cadastro do produto.\r\nO código deve conter 9 dígitos.";
                        return false;
                    }
                    else if (!Util.IsNullOrTrimEmpty(produto.CodigoCEST) && produto.CodigoCEST.Length < 7) //Validar o tamanho do código CEST.
                    {
                        mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nO código CEST desse produto deve conter 7 dígitos.\r\nPor favor, revise esse campo no cadastro do produto.";
                        return false;
                    }
                }
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                #region Registrar Serviço
                // Services never belong in a loss or own-consumption operation, so this is checked
                // before any service field is read.
                if (RegistrandoOperacaoPerdaOuConsumoProprio)
                {
                    mensagemInconsistencia = "Não é permitido incluir serviços na operação de Consumo Próprio.";
                    return false;
                }

                idEntidade = servico.Id;

                if (servico.Ativo == false)
                {
                    mensagemInconsistencia = servico.Id + " - " + servico.Descricao + "\r\n\r\nEsse serviço está inativo.";
                    return false;
                }
                // Unlike products, a service price of zero or less is refused without a null
                // check, so PrecoVendaVista is a plain number here.
                if (servico.PrecoVendaVista <= 0)
                {
                    mensagemInconsistencia = servico.Id + " - " + servico.Descricao + "\r\n\r\nEsse serviço não pode ser vendido pois não possui um preço de venda à vista definido.";
                    return false;
                }

                // When services are issued on CF-e SAT, both the company's ISSQN regime and the
                // service's ISSQN operation nature must be filled in; the company check comes
                // first, so its message wins when both are missing.
                if (Sistema.EmitirCFeSATParaVendaServicos)
                {
                    if (Sistema.Empresa.RegimeTributarioISSQN == RegimeTributarioISSQN.NENHUM) //Verificar esse atributo, pois só pode habilitar a emissão de CF-e(SAT) para venda avulsa de serviço se esse campo estiver preenchido.
                    {
                        mensagemInconsistencia = "Não é possível registrar serviços, pois não foi informado o regime especial de tributação do ISSQN para a empresa.";
                        return false;
                    }
                    else if (servico.NaturezaOperacaoISSQN == NaturezaOperacaoISSQN.Nenhum)
                    {
                        mensagemInconsistencia = servico.Id + " - " + servico.Descricao + "\r\n\r\nEsse serviço não pode ser vendido, pois não possui uma natureza de operação de ISSQN cadastrada.\r\nPor favor, informe a natureza de operação de ISSQN no cadastro do serviço.";
                        return false;
                    }
                }
                // Under NFS-e or SAT for services, a fully taxed service needs a positive
                // applicable ISSQN rate (from the service or the company, per the message).
                if (Sistema.NFSeAtiva || Sistema.EmitirCFeSATParaVendaServicos)
                {
                    if (servico.TipoTributacao == TiposTributacaoItemVenda.TRIBUTADO_INTEGRALMENTE && servico.PercentualISSQNAplicavel <= 0)
                    {
                        mensagemInconsistencia = servico.Id + " - " + servico.Descricao + "\r\n\r\nEsse serviço é tributado e não possui uma alíquota de imposto cadastrada.\r\nPor favor, informe a alíquota no cadastro do serviço ou da empresa.";
                        return false;
                    }
                }
                // NFS-e needs a CNAE and a service list link on the service. All services on one
                // note must share the same list item and rate, so the new service is compared with
                // the first valid item of the sale.
                if (Sistema.NFSeAtiva)
                {
                    if (Util.IsNullOrTrimEmpty(servico.CNAEAplicavel))
                    {
                        mensagemInconsistencia = servico.Id + " - " + servico.Descricao + "\r\n\r\nEsse serviço não pode ser vendido pois não possui um código CNAE (no cadastro da empresa ou do próprio serviço).\r\nPor favor, revise os cadastros.";
                        return false;
                    }
                    else if (servico.ListaServicos == null || servico.ListaServicos.Id <= 0)
                    {
                        mensagemInconsistencia = servico.Id + " - " + servico.Descricao + "\r\n\r\nEsse serviço não pode ser vendido pois não está vinculado a nenhuma 'Lista de Serviços'.\r\nPor favor, revise o cadastro do serviço.";
                        return false;
                    }

                    string mensagemInconsistenciaServicosPrestados = null;
                    if (!Util.IsNullOrEmpty(Venda.ObterItensValidos(venda))) //Já existe algum serviço na venda.
                    {
                        var primeiroItemVenda = Venda.ObterItensValidos(venda).First();
                        // The comparison runs only when the first valid item is a persisted
                        // service (Id > 0). If the sale starts with a product, the new service is
                        // not compared here.
                        if (primeiroItemVenda != null && primeiroItemVenda.Servico != null && primeiroItemVenda.Id > 0)
                        {
                            if (!primeiroItemVenda.Servico.ListaServicos.Equals(servico.ListaServicos))
                            {
                                mensagemInconsistencia = "Não é possível emitir Notas Fiscais de Serviço Eletrônicas (NFS-e) contendo diferentes itens da Lista de Serviços.";
                                return false;
                            }

                            // Example: first service at 5% and new service at 2% gives 5 != 2, so
                            // the item is refused. Two 5% services pass on to the NFS-e emission
                            // check.
                            if (primeiroItemVenda.PercentualImposto != servico.PercentualISSQNAplicavel)
                            {
                                mensagemInconsistencia = "Não é possível emitir Notas Fiscais de Serviço Eletrônicas (NFS-e) contendo itens com alíquotas diferentes.";
                                return false;
                            }
                        }
                    }

                    // Even after all item checks pass, NFSe.ValidarPossibilidadeEmitirNFSe can
                    // still refuse, and its own message is returned unchanged.
                    if (!NFSe.ValidarPossibilidadeEmitirNFSe(out mensagemInconsistenciaServicosPrestados))
                    {
                        mensagemInconsistencia = mensagemInconsistenciaServicosPrestados;
                        return false;
                    }
                }
                #endregion
            }

            // A combo is only checked for presence here; its contents are checked later in the NCM
            // and PIS/COFINS steps.
            if (tipoEntidade == TiposEntidadeItemVenda.Combo)
            {
                if (combo == null)
                {
                    mensagemInconsistencia = "Produto não encontrado.";
                    return false;
                }
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Combustivel)
            {
                // The nozzle's id is taken from the tank's fuel when present, otherwise from the
                // tank's product.
                idEntidade = bico.Tanque.Combustivel != null ? bico.Tanque.Combustivel.Id : (bico.Tanque.Produto != null ? bico.Tanque.Produto.Id : 0);

                // A nozzle is refused when its tank has no product and also has no fuel, or a fuel
                // without a type.
                if (bico.Tanque.Produto == null && (bico.Tanque == null || bico.Tanque.Combustivel == null ||
                    bico.Tanque.Combustivel.Tipo == null))
                {
                    mensagemInconsistencia = "Bico " + bico.Id.ToString("00") + "\r\n\r\nNão há um tipo de combustível associado a esse bico.\r\nPor favor, revise os cadastros de bico e tanque.";
                    return false;
                }

                #region Verificar se o abastecimento informado manualmente deve ser liberado
                // With pump automation, a nozzle entered directly is treated as a manual fueling.
                // In the national standard version the PAF-ECF analysis must allow it, or the item
                // is refused with its message or the default one.
                if (Sistema.UtilizaAutomacaoBombas)
                {
                    bool entradaManualLiberada = false;

                    if (Sistema.VersaoClientePadraoNacional)
                    {
                        string msgInconsistenciaEntradaManual = null;
                        if (Fiscal.ER0204PAFECF)
                            entradaManualLiberada = Fiscal.AnalisarPermissaoInclusaoAbastecimentoManualPAFECF((Sistema.SituacaoTelaPDV == SituacoesTelaPDV.ABASTECIMENTO_MANUAL), bico, out msgInconsistenciaEntradaManual);
                        if (entradaManualLiberada == false)
                        {
                            mensagemInconsistencia = msgInconsistenciaEntradaManual;
                            if (Util.IsNullOrTrimEmpty(mensagemInconsistencia))
                                mensagemInconsistencia = "Não é permitido informar abastecimentos manualmente no PAF-ECF. Favor preencher uma nota fiscal modelo 02 manuscrita e lança-la no item de menu 'Registro Manual de Documentos Fiscais'.";
                            return false;
                        }
                    }
                    // In the national standard version, reaching this line means the PAF-ECF
                    // analysis already allowed the entry, so the profile check below runs only for
                    // other versions and only for nozzles not flagged BicoFora.
                    if (!entradaManualLiberada && (!bico.BicoFora))
                    {
                        // Profile values: 1 allows manual entry, 0 refuses it, and 2 needs a
                        // supervisor or manager password. Any other value lets the item through.
                        // The check applies only to manual data entry on an existing sale.
                        int permitirEntradaManual = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_ABASTECIMENTO_MANUAL));
                        if (permitirEntradaManual != 1 && modoIdentificacao == ModosIdentificacaoEntidadeItemVenda.INFORMACAO_MANUAL_DADOS && venda != null)
                        {
                            if (permitirEntradaManual == 0)
                            {
                                mensagemInconsistencia = "Não é permitido informar abastecimentos manualmente.";
                                return false;
                            }
                            else if (permitirEntradaManual == 2)
                            {
                                PapeisUsuario papelNecessarioParaLiberarFuncao = PapeisUsuario.SUPERVISOR_OU_GERENTE;
                                // The operator is asked first; declining, or cancelling the
                                // password prompt, refuses the item with an empty message.
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("O usuário atual não tem permissão de realizar a venda de um abastecimento informado manualmente.\r\nDeseja autorizar essa operação através da senha de um usuário autorizado?", TiposMensagem.Pergunta))
                                    return false;

                                FuncoesLiberadasComSenha identificadorFuncao = FuncoesLiberadasComSenha.VENDA_DE_ABASTECIMENTO_INFORMADO_MANUALMENTE;
                                string textoFuncaoFormatado = "Venda de abastecimento informado manualmente";

                                Data.Usuario usuarioAutorizado = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha(textoFuncaoFormatado, papelNecessarioParaLiberarFuncao);
                                if (usuarioAutorizado == null)
                                    return false;

                                // The authorization is ORed into the sale's flags so other
                                // releases on the same sale are kept, and the audit trail records
                                // the authorizing user's id, not the operator's.
                                venda.FuncoesLiberadasComSenha |= identificadorFuncao;

                                Auditoria.Registrar("Liberada entrada manual de abastecimento", OperacoesTrilhaAuditoria.LIBERACAO_FUNCIONALIDADE, usuarioAutorizado.Id);
                            }
                        }

                    }
                }
                #endregion
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO)
            {
                #region Registrar Abastecimento

                #region Validando os Cartões de Desconto para abastecimentos
                // The POS TEF app cannot settle a pending fueling tied to a convention customer or
                // a discount or surcharge card. validacaoAbastecimentoCartaoRFID tells the caller
                // the refusal came from this rule.
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    if (abastecimento != null && ((abastecimento.ClienteConveniado != null && abastecimento.ClienteConveniado.Id > 0) || Util.IsNullOrTrimEmpty(abastecimento.NumeroCartaoDescontoAcrescimo) == false))
                    {
                        mensagemInconsistencia = abastecimento.ObterDescricao() + " - Esse abastecimento possui uma identificação de cartão RFID de cliente (ou de desconto), portanto não pode ser baixado no terminal POS TEF";
                        validacaoAbastecimentoCartaoRFID = true;
                        return false;
                    }
                }
                #endregion

                #endregion
            }

            #region Validações e obtenção de bico
            // Pump items share the rules below, whether they come from a nozzle or a pending
            // fueling. The PDA app refuses them altogether when the manual fueling generation
            // profile is "n".
            if (tipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO || tipoEntidade == TiposEntidadeItemVenda.Combustivel)
            {
                if (CacheDados.ExecutandoAplicativoPDA && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_GERACAO_DE_ABASTECIMENTO_MANUAL) == "n")
                {
                    mensagemInconsistencia = "Não é permitido informar abastecimento neste terminal.";
                    return false;
                }

                //Obtendo bico no caso de entidade abastecimento pendente.
                if (bico == null && tipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO)
                    bico = (entidade as AbastecimentoPendente).Bico;

                // The fuel checks run only when a fuel was resolved; products sold through a
                // nozzle or pending fueling skip them.
                if (combustivel != null)
                {
                    #region Validar se o tanque do combustível está com medição física recente

                    // Fuel type id 4 is exempt. For every other type, when the profile is "s", the
                    // tank must have a recent physical measurement, or fuel from that tank cannot
                    // be sold.
                    if (combustivel.Tipo.Id != 4)
                    {
                        bool validarMedicaoFisicaTanque = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BLOQUEAR_VENDA_DE_COMBUSTIVEL_SEM_MEDICAO_FISICA_RECENTE) == "s";
                        if (validarMedicaoFisicaTanque)
                        {
                            if (!Combustivel.VerificarExistenciaMedicaoFisicaRecente(bico.Tanque))
                            {
                                mensagemInconsistencia = $"Bico {bico.Id} - Tanque {bico.Tanque.Id} - {combustivel.Descricao}" +
                                                            "\r\n\r\nNão será possível fazer vendas de combustível desse tanque, pois ele não possui lançamento de medição física nos últimos 3 dias." +
                                                            "\r\nSolicite o lançamento da medição física para prosseguir com esta venda.";
                                return false;
                            }
                        }
                    }
                    #endregion

                    // Profile values: 0 turns the rule off, 1 warns and asks to continue, 2
                    // refuses with the list of accepted fuels, and 3 requires a supervisor or
                    // manager password. It applies only when the sale has a vehicle, the fuel type
                    // is not accepted, and this is neither an automatic sale nor the POS app.
                    int exibirCombustiveisAceitos_veiculo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RESTRINGIR_COMBUSTIVEIS_QUE_SERAO_ACEITOS_NA_VENDA_DO_VEICULO));
                    if (exibirCombustiveisAceitos_veiculo != 0 && venda != null && venda.Veiculo != null && !Veiculo.ValidarCombustivelVeiculo(venda.Veiculo, combustivel.Tipo) && !validacaoParaGeracaoVendaAutomatica && !CacheDados.ExecutandoAplicativoPOSWiFi)
                    {
                        // A vehicle with no fuel types gets its own message, and that case returns
                        // nothing here, so it carries on to the checks below with the message
                        // already set.
                        if (Util.IsNullOrEmpty(venda.Veiculo.TiposCombustiveis))
                            mensagemInconsistencia = "O veículo com placa " + venda.Veiculo.Placa + " não possui tipos de combustível associados.";
                        else
                        {
                            mensagemInconsistencia = "O veículo com placa " + venda.Veiculo.Placa + " pode ser abastecido apenas pelo(s) combustível(is) abaixo:\r\n";

                            //Exibir lista de tipos de combustíveis permitidos ao veículo:
                            foreach (VeiculoTipoCombustivel tipoCombustivelVeiculo in venda.Veiculo.TiposCombustiveis)
                            {
                                // Entries without a fuel type are skipped so that a broken link
                                // does not stop the list from being built.
                                if (tipoCombustivelVeiculo.TipoCombustivel == null)
                                    continue;

                                mensagemInconsistencia += "\r\n" + tipoCombustivelVeiculo.TipoCombustivel.Descricao;
                            }

                            if (exibirCombustiveisAceitos_veiculo == 1)
                            {
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemInconsistencia + "\r\n\r\n" + "\r\n" + "Deseja prosseguir com a venda desse combustível (" + combustivel.Descricao + ") ?", TiposMensagem.Pergunta))
                                {
                                    // The message is cleared when the operator declines, because
                                    // the question has already shown it and the caller would
                                    // otherwise show it again.
                                    mensagemInconsistencia = string.Empty;
                                    return false;
                                }
                            }
                            else if (exibirCombustiveisAceitos_veiculo == 2)
                            {
                                // Option 2 refuses and keeps the list of accepted fuels in
                                // mensagemInconsistencia for the caller to show.
                                return false;
                            }
                            else if (exibirCombustiveisAceitos_veiculo == 3)
                            {
                                //Pedindo senha de supervisor para prosseguir com a venda
                                PapeisUsuario papelNecessarioParaLiberarFuncao = PapeisUsuario.SUPERVISOR_OU_GERENTE;
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemInconsistencia + "\r\n" + "\r\n" + "\r\n" + "Deseja liberar a venda desse combustível (" + combustivel.Descricao + ") através da senha de um usuário autorizado?", TiposMensagem.Pergunta))
                                {
                                    mensagemInconsistencia = string.Empty;
                                    return false;
                                }

                                FuncoesLiberadasComSenha identificadorFuncao = FuncoesLiberadasComSenha.VENDA_DE_COMBUSTIVEL_DIFERENTE_DO_QUE_O_VEICULO_ACEITA;
                                string textoFuncaoFormatado = "Venda de combustível diferente do que o veículo aceita";

                                Data.Usuario usuarioAutorizado = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha(textoFuncaoFormatado, papelNecessarioParaLiberarFuncao);
                                if (usuarioAutorizado == null)
                                {
                                    mensagemInconsistencia = string.Empty;
                                    return false;
                                }

                                // As with manual entry, the release is ORed into the sale's flags,
                                // and the audit text names the fuel and the vehicle plate.
                                venda.FuncoesLiberadasComSenha |= identificadorFuncao;

                                Auditoria.Registrar("Liberada venda de combustível que não consta na lista de combustíveis do cadastro do veículo (combustível " + combustivel.Descricao + " para o veículo " + venda.Veiculo.Placa + ")", OperacoesTrilhaAuditoria.LIBERACAO_FUNCIONALIDADE, usuarioAutorizado.Id);
                            }
                        }
                    }

                    // These NFC-e checks run only in the PDV app with a sale given. The
                    // legislation check on fueling per sale sets
                    // limiteAbastecimentosPorVendaAtingido so the caller can treat it as a full
                    // sale rather than a bad item.
                    if (Sistema.NFCeAtiva && venda != null && CacheDados.ExecutandoAplicativoPDV)
                    {
                        string msgInconsistenciaAbastecimentoLitroPorVenda = string.Empty;
                        if (!Fiscal.VerificarPossibilidadeVenderAbastecimentoSegundoLegislacao(venda, out msgInconsistenciaAbastecimentoLitroPorVenda))
                        {
                            mensagemInconsistencia = msgInconsistenciaAbastecimentoLitroPorVenda;
                            limiteAbastecimentosPorVendaAtingido = true;
                            return false;
                        }

                        // The fuel's ANP code must have exactly 9 characters; null is refused as
                        // well.
                        if (combustivel.CodigoANP == null || combustivel.CodigoANP.Length != 9) //Validar o tamanho do código ANP.
                        {
                            mensagemInconsistencia = combustivel.Id + " - " + combustivel.Descricao + "\r\n\r\nO código ANP desse combustível deve conter 9 dígitos.\r\nPor favor, revise esse campo no cadastro do combustível.";
                            return false;
                        }
                    }

                    // Automatic sale generation skips the per-sale cap. Only completed items with
                    // a persisted fuel count toward it, so cancelled or pending items and nozzle
                    // products are ignored.
                    if (!validacaoParaGeracaoVendaAutomatica)
                    {
                        int limiteMaxAbastecimentosPorVenda = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_SOMENTE_X_ABASTECIMENTOS_POR_VENDA));
                        if (venda != null && limiteMaxAbastecimentosPorVenda > 0)
                        {
                            int qtdAbastecimentosRegistrados = 0;

                            foreach (ItemVenda item in venda.Itens)
                            {
                                if (item.Situacao == SituacoesItemVenda.COMPLETO && item.Combustivel != null && item.Combustivel.Id > 0)
                                    qtdAbastecimentosRegistrados++;
                            }

                            // Example: with a limit of 3 and two completed fuel items, 2 + 1 = 3
                            // is not above 3, so the item is accepted. With three already present,
                            // 4 > 3 refuses it and sets the limit flag.
                            if ((qtdAbastecimentosRegistrados + 1) > limiteMaxAbastecimentosPorVenda)
                            {
                                mensagemInconsistencia = string.Format("O número máximo de itens de combustíveis vendidos no mesmo cupom foi atingido ({0}).", limiteMaxAbastecimentosPorVenda);
                                limiteAbastecimentosPorVendaAtingido = true;
                                return false;
                            }
                        }
                    }
                }

                // Nozzle sale type 1 is the credit price. A customer whose term has TipoPreco "P"
                // is warned that credit payment will be blocked; confirming sets flagCreditoPrazo.
                // Automatic sales skip both the question and the flag.
                if (bico.TipoVenda == 1) //1: Preço a Prazo
                {
                    if (venda != null && venda.Cliente != null && venda.Cliente.Prazo != null && venda.Cliente.Prazo.TipoPreco == "P") //Prazo: P = Preço à Vista, A = Preço a Prazo
                    {
                        if (!validacaoParaGeracaoVendaAutomatica)
                        {
                            if (!ComunicacaoUsuario.ApresentarMensagemSimNao(venda.Cliente.Nome + "\r\n\r\nEsse cliente está autorizado a abastecer apenas em bicos com preço a prazo.\r\nSe continuar, só serão aceitas outras formas de pagamento para esta venda (Dinheiro, Cheque ou Cartão).\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                                return false;

                            flagCreditoPrazo = true;
                        }
                    }
                }
                else if (bico.TipoVenda == 2) //2: Preço à Vista
                {
                    // On a cash-price nozzle (type 2), a customer with no term or with TipoPreco
                    // "A" is refused. The dialog is shown here, so mensagemInconsistencia stays
                    // empty.
                    if (venda != null && venda.Cliente != null && (venda.Cliente.Prazo == null || (venda.Cliente.Prazo.TipoPreco == "A")) && !validacaoParaGeracaoVendaAutomatica)
                    {
                        //Prazo: P = Preço à Vista, A = Preço a Prazo

                        ComunicacaoUsuario.ApresentarMensagemOK(venda.Cliente.Nome + "\r\n\r\nEsse cliente não está autorizado a abastecer em bicos com preço a prazo.");
                        return false;
                    }
                }

                // In the national standard version on the PDV app, the PAF-ECF coupon must still
                // have free lines for fueling data. Zero or fewer free lines refuses the item and
                // sets the limit flag.
                if (Sistema.VersaoClientePadraoNacional && venda != null && CacheDados.ExecutandoAplicativoPDV)
                {
                    if (Fiscal.ObterQtdLinhasDisponiveisCupomParaImpressaoDadosAbastecimentos_PAFECF(venda) <= 0)
                    {
                        mensagemInconsistencia = "O número máximo de abastecimentos vendidos no mesmo cupom (determinado pelo PAF-ECF) foi atingido.";
                        limiteAbastecimentosPorVendaAtingido = true;
                        return false;
                    }
                }
            }
            #endregion

            #region Validando Tipo de Venda sendo utilizado (Itens separados para NF-e, NFC-e ou NFS-e)
            // The sale type check receives whether the new item is a service. A failure returns
            // its own message before any of the fiscal checks below.
            ResultadoMetodo resultValidacaoTipoVenda = validarTipoVenda(tipoEntidade == TiposEntidadeItemVenda.Servico);
            if (!resultValidacaoTipoVenda.Sucesso)
            {
                mensagemInconsistencia = resultValidacaoTipoVenda.Mensagem;
                return false;
            }
            else
            {
                #region Não é permitida a venda de produtos/serviço no mesmo cupom fiscal
                // When the profile is "n" and the sale has a persisted customer,
                // procurarTipoItemVenda is asked about items of the other kind (true for
                // non-service items). A true result refuses mixing products or fuel with services
                // on one coupon.
                if ((venda != null) && (venda.Cliente != null) && (venda.Cliente.Id > 0) && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_ITENS_DE_NFE_E_NFSE_NO_MESMO_CUPOM) == "n")
                {
                    if (procurarTipoItemVenda((tipoEntidade != TiposEntidadeItemVenda.Servico)))
                    {
                        mensagemInconsistencia = "Não é permitida a venda de produto (ou combustível) e serviço no mesmo cupom fiscal, devido à separação entre NF-e e NFS-e. Por favor, efetue as vendas em cupons fiscais separados.";
                        return false;
                    }
                }
                #endregion

                #region Validar NCM para geração de documentos fiscais eletrônicos que contém itens.
                // Every non-service item needs an NCM code. nomeEntidade is filled here only to
                // name the item in the message.
                if (tipoEntidade != TiposEntidadeItemVenda.Servico)
                {
                    string codigoNCM = string.Empty;
                    if (produto != null)
                    {
                        codigoNCM = produto.CodigoNCM;
                        nomeEntidade = produto.Id + " - " + produto.Descricao;
                    }
                    else if (combustivel != null)
                    {
                        codigoNCM = combustivel.CodigoNCM;
                        nomeEntidade = string.Format("Bico {0} - Tanque {1} - {2}", bico.Id, bico.Tanque.Id, combustivel.Descricao);
                    }
                    else if (tipoEntidade == TiposEntidadeItemVenda.Combo )
                    {
                        // Each combo item without an NCM is added to one list, the header being
                        // written only for the first. codigoNCM keeps the last NCM found, so a
                        // combo passes only when all of its items have one.
                        foreach (ComboGrupo grupo in combo.Grupos)
                        {
                            foreach (ComboGrupoItem itemCombo in grupo.Itens)
                            {
                                if (Util.IsNullOrTrimEmpty(itemCombo.Produto.CodigoNCM))
                                {
                                    if (Util.IsNullOrTrimEmpty(mensagemInconsistencia))
                                    {
                                        mensagemInconsistencia = "\r\n\r\nCódigo NCM não cadastrado para este(s) produto(s) do combo:";
                                    }
                                    mensagemInconsistencia += string.Format("\r\n{0} - {1}", itemCombo.Produto.Id, itemCombo.Produto.Descricao);
                                }
                                else
                                {
                                    codigoNCM = itemCombo.Produto.CodigoNCM;
                                }
                            }
                        }

                        if (!Util.IsNullOrTrimEmpty(mensagemInconsistencia))
                        {
                            mensagemInconsistencia += "\r\nPeça ao operador da retaguarda que inclua esse código.";
                            return false;
                        }
                    }

                    // A combo with no groups or items leaves codigoNCM empty and is refused here
                    // with an empty nomeEntidade in front of the message.
                    if (Util.IsNullOrTrimEmpty(codigoNCM))
                    {
                        mensagemInconsistencia = nomeEntidade + "\r\n\r\nCódigo NCM não cadastrado para este produto.\r\nPeça ao operador da retaguarda que inclua esse código.";
                        return false;
                    }
                }
                #endregion

                #region Validar CST Pis/Cofins para geração de cupons fiscais eletrônicos SAT
                // With SAT active, every item needs a PIS/COFINS CST. Combo items are checked one
                // by one in the same way as the NCM step, collecting every item that lacks it.
                if (Sistema.SATAtivo)
                {
                    CSTPisCofins CSTPisCofinsProduto = CSTPisCofins.NENHUM;
                    if (produto != null)
                    {
                        CSTPisCofinsProduto = produto.CSTPisCofins;
                        nomeEntidade = produto.Id + " - " + produto.Descricao;
                    }
                    else if (tipoEntidade == TiposEntidadeItemVenda.Combo)
                    {
                        foreach (ComboGrupo grupo in combo.Grupos)
                        {
                            foreach (ComboGrupoItem itemCombo in grupo.Itens)
                            {
                                if (itemCombo.Produto.CSTPisCofins == CSTPisCofins.NENHUM)
                                {
                                    if (Util.IsNullOrTrimEmpty(mensagemInconsistencia))
                                    {
                                        mensagemInconsistencia = "\r\n\r\nCST PIS/ COFINS não cadastrada para este(s) item(s) do combo:";
                                    }
                                    mensagemInconsistencia += string.Format("\r\n{0} - {1}", itemCombo.Produto.Id, itemCombo.Produto.Descricao);
                                }
                                else
                                {
                                    CSTPisCofinsProduto = itemCombo.Produto.CSTPisCofins;
                                }
                            }
                        }

                        if (!Util.IsNullOrTrimEmpty(mensagemInconsistencia))
                        {
                            mensagemInconsistencia += "\r\nPeça ao operador da retaguarda que a inclua no cadastro.";
                            return false;
                        }
                    }
                    else if (servico != null)
                    {
                        CSTPisCofinsProduto = servico.CSTPisCofins;
                        nomeEntidade = servico.Id + " - " + servico.Descricao;
                    }
                    else
                    {
                        // The fallback branch assumes a fuel is present; it is reached by nozzle
                        // and pending fueling items, because products, combos and services are
                        // handled above.
                        CSTPisCofinsProduto = combustivel.CSTPisCofins;
                        nomeEntidade = string.Format("Bico {0} - Tanque {1} - {2}", bico.Id, bico.Tanque.Id, combustivel.Descricao);
                    }

                    if (CSTPisCofinsProduto == CSTPisCofins.NENHUM)
                    {
                        mensagemInconsistencia = nomeEntidade + "\r\n\r\nCST PIS/COFINS não cadastrada para este item.\r\nPeça ao operador da retaguarda que a inclua no cadastro.";
                        return false;
                    }
                }
                #endregion

                #region Funcionalidade Especial 27
                //FS 27 - A partir de 16/10/2016 – O equipamento só poderá emitir o cupom fiscal, documento fiscal que movimentar mercadorias para consumidores final, o qual não poderá conter óleo lubrificante nos seus quantitativos.
                if ((Sistema.NFCeAtiva) && DocumentoFiscal.TipoDocumentoFiscalAtual != TiposDocumentoFiscal.DocFiscalNFCe && !RegistrandoOperacaoPerdaOuConsumoProprio && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFCE_E_VENDA_DE_ITENS_COMBUSTIVEIS_PARA_MOTOCICLETAS_PRODUTORES_RURAIS_ESTADO_RJ))
                {
                    CacheDados.gravaLogSmartPos("NFCe Ativa, " + String.Format("Tipo Doc. Fiscal: {0}, ", DocumentoFiscal.TipoDocumentoFiscalAtual) + string.Format("Perda ou consumo próprio: {0}, ", RegistrandoOperacaoPerdaOuConsumoProprio) + "Funcionalidade especial Verdadeiro");

                    //Validar se o item é um combustível ou lubrificante, e assim impedir a inclusão desse item caso o mesmo seja uma venda de NF-e
                    string itemDescricaoParaMensagem = string.Empty;
                    bool validarDocumentoFiscalParaItem = false;

                    string UFVenda = string.Empty;

                    // The sale's state is taken from the main address of a registered, non-default
                    // customer, or otherwise from the walk-in customer's city.
                    if (venda.Cliente != null && venda.Cliente.Id > 0 && !(venda.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor() && venda.Cliente.EnderecoPrincipal != null && venda.Cliente.EnderecoPrincipal.Cidade != null)
                        UFVenda = venda.Cliente.EnderecoPrincipal.Cidade.UF;
                    else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Cidade != null)
                        UFVenda = venda.ClienteAvulso.Cidade.UF;

                    // Lubricants (level-1 group flag) and any resolved fuel are refused on this
                    // document type; other items pass this step.
                    if (produto != null && produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Lubrificante) //Produto -> Óleo lubrificante
                    {
                        validarDocumentoFiscalParaItem = true;
                        itemDescricaoParaMensagem = "óleo lubrificante";
                    }
                    else if (combustivel != null) //Combustível
                    {
                        validarDocumentoFiscalParaItem = true;
                        itemDescricaoParaMensagem = "combustível";
                    }

                    //Se a emissão de NFC-e não for permitida, abortar a inserção do item na venda.
                    if (validarDocumentoFiscalParaItem)
                    {
                        // The message names the current document type through its Description
                        // attribute and the kind of item, and the same text goes to the smart POS
                        // log.
                        mensagemInconsistencia = string.Format("De acordo com a legislação não é possível emitir {0} para venda de {1}.", Util.GetDescription(DocumentoFiscal.TipoDocumentoFiscalAtual), itemDescricaoParaMensagem);
                        CacheDados.gravaLogSmartPos("Impedindo venda de " + itemDescricaoParaMensagem + ", motivo:\r\n" + mensagemInconsistencia);
                        return false;
                    }
                }
                #endregion

                // For NF-e, conflicting CFOPs are checked only when the sale already has items.
                // The Fiscal call writes mensagemInconsistencia directly.
                if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.DocFiscalNFe)
                {
                    if (venda != null && !Util.IsNullOrEmpty(venda.Itens))
                    {
                        if (!Fiscal.ValidarRegraCFOPsConflitantesNFe(venda, tipoEntidade, entidade, out mensagemInconsistencia))
                            return false;
                    }
                }

                // For NFC-e, the item's CFOP is checked against that document type even on an
                // empty sale.
                if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.DocFiscalNFCe)
                {
                    if (!Fiscal.ValidarCFOPItemVendaPorTipoDocumentoFiscal(TiposDocumentoFiscal.DocFiscalNFCe, venda, tipoEntidade, entidade, out mensagemInconsistencia))
                        return false;
                }
                #region  A partir da NT 2018/005 NÃO É obrigatório informar Tag de chassi do veículo quando o CFOP do item de venda for de venda para “consumidor” (N53 e N53a) e N56 e N56a (Energia Elétrica).
                //                Bloquear inclusão de itens que não sejam de abastecimento quando a venda for de maquina agricola.

                if (venda != null && venda.AbastecendoMaquinaAgricola && venda.Cliente != null)
                {
                    // A farm machinery fueling sale with a customer accepts only nozzle or pending
                    // fueling items; products, services and combos are refused.
                    if (!(tipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO || tipoEntidade == TiposEntidadeItemVenda.Combustivel))
                    {
                        mensagemInconsistencia = "Não é permitida a inclusão de produtos ou serviços nesta venda, pois não foi informada a placa de um veículo cadastrado.";
                        return false;
                    }
                }
                #endregion

                // The credit restrictions gathered above are applied only here, after every check
                // has passed, so the next item's payment options change only for accepted items.
                if (flagCreditoPrazo) DadosProximoItemVenda.BloquearPagamentoCreditoPrazo = true;
                if (flagCreditoCheque) DadosProximoItemVenda.BloquearPagamentoCreditoCheque = true;
                return true;
            }
            #endregion
        }
    }
}
