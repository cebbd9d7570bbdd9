/*
 * Registers one fuel, product or service item in the point of sale's current sale, from validation
 * to the in-memory sale list. VenderItem checks the system mode, the sale type and the customer
 * rules, and picks the fiscal document type. It then classifies the item's tax, opens the coupon
 * on the first item, and sends the item to the fiscal printer. The item's net total comes from the
 * printer's grand total (GT) read before and after the item, through
 * definirValorTotalLiquidoItemVenda, with a computed total as the fallback. The method shares
 * static state across calls: VendaAtual, ultimoGT, DadosProximoItemVenda, ListaItensGrid and
 * retornoECF. The other private helpers work out the item's accounting account and the GT impact
 * value stored for the SAT/NFC-e tags.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe que representa o PDV em execução no RenlaZa.
    /// </summary>
    public static partial class PDV
    {
        #region ITENS DA VENDA

        /// <summary>
        ///  Registra a venda de um item do tipo Combustível, Produto ou Serviço.
        /// </summary>
        /// <param name="itemVendido">Dados do item a ser registrado na venda.</param>
        /// <returns>Indica se o método foi executado com sucesso ou não.</returns>        
        public static ResultadoMetodo VenderItem(ItemVendaResumido itemVendido, bool apresentarGridItensVendidos, TiposVenda tipoVenda, TiposOrigemVenda tipoOrigemVenda, Data.Caixa caixa)
        {
            // Query mode blocks every sale before anything is created or changed, so no coupon is
            // opened and no state is touched.
            if (Sistema.ModoConsulta == true)
            {
                return new ResultadoMetodo(false, "O sistema está em Modo Consulta, portanto nenhuma venda pode ser realizada.");
            }

            // A service that carries a discount or surcharge, with NFS-e inactive and no console
            // printer, is sold at its special price with the discount removed. For example, a list
            // price of 50.00, a special price of 45.00 and a discount of 5.00 become a unit price
            // of 45.00 with no discount. The ItemVendaResumido is then rebuilt from the changed
            // ItemVenda so that its derived quantity and price values reflect the new unit price.
            if (!ComunicacaoECF.Console && itemVendido.ItemVenda.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Nenhum && itemVendido.ItemVenda.Servico != null && itemVendido.ItemVenda.Servico.Id > 0 && Sistema.NFSeAtiva == false)
            {
                itemVendido.ItemVenda.PrecoUnitario = itemVendido.ItemVenda.PrecoEspecial;
                itemVendido.ItemVenda.PrecoEspecial = 0;
                itemVendido.ItemVenda.ValorDescontoAcrescimo = 0;
                itemVendido.ItemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;

                //Atualizar valores no item vendido para a nova quantidade
                itemVendido = new ItemVendaResumido(itemVendido.ItemVenda);
            }

            // A service counts as being sold only when it has a positive Id; a Servico object with
            // Id 0 is treated as no service. Later branches test only for a non-null Servico.
            bool vendendoItemServico = (itemVendido.ItemVenda.Servico != null && itemVendido.ItemVenda.Servico.Id > 0);

            //Validar tipo de venda
            ResultadoMetodo resultadoValidacao = validarTipoVenda(vendendoItemServico, ref tipoVenda);
            // The ref overload may change tipoVenda before it is used below. When validation
            // fails, that result is returned unchanged to the caller.
            if (!resultadoValidacao.Sucesso)
            {
                return resultadoValidacao;
            }

            // At a garage-type site, the customer and payment-term rules are checked only before
            // the first item, while the sale is not yet started. Later items skip them.
            if (Sistema.Registro.PostoGaragem && VendaAtual != null && !VendaAtual.Iniciada)
            {
                if (VendaAtual.Cliente == null || VendaAtual.Cliente.Id <= 0)
                {
                    return new ResultadoMetodo(false, "É necessário identificar um cliente cadastrado.");
                }
                else if (VendaAtual.Cliente.Prazo == null || VendaAtual.Cliente.Prazo.Id <= 0)
                {
                    return new ResultadoMetodo(false, "O cliente informado não está vinculado a um tipo de prazo.");
                }
            }

            // The sale object is created lazily here, so the checks above can run before any sale
            // exists.
            if (VendaAtual == null)
            {
                VendaAtual = new Data.Venda();
            }

            //Verificar necessidade de definir o tipo de documento fiscal da venda como NFS-e
            if (Sistema.NFSeAtiva == true && vendendoItemServico == true)
            {
                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFSe;
                ComunicacaoECF.DesativarECF();
            }

            //Verificar necessidade de definir o tipo de documento fiscal como Nota Fiscal de Consumidor para vendas na CFOP 5922 (Ajuste na Operação 7591)
            if (DocumentoFiscal.VerificarNFeCFOP5922(VendaAtual))
            {
                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFC;
                ComunicacaoECF.DesativarECF();
            }

            //Desativar a impressora fiscal para operações de perda e consumo próprio
            if (RegistrandoOperacaoPerdaOuConsumoProprio)
            {
                ComunicacaoECF.DesativarECF();
            }

            //--------------------------------------------------------------------
            // Abertura do cupom fiscal
            //--------------------------------------------------------------------
            if (ComunicacaoECF.DadosECFAtual != null && !VendaAtual.Iniciada && !Fiscal.ExecutarValidacoesAntesAberturaCupomFiscal())
            {
                return new ResultadoMetodo();
            }

            // These defaults (ICMS, exempt, no rate index, no pending fueling) are what an
            // exchange (Troca) sale keeps, because the whole tax block below is skipped for it.
            TipoImpostoECF tipoImposto = TipoImpostoECF.ICMS;
            ItemVenda item = new ItemVenda();

            TipoTributacaoECF tipoTributacao = TipoTributacaoECF.Isento;
            short indiceAliquota = -1;
            AbastecimentoPendente abastecimentoPendente = null;

            //-----------------------------------------------------
            // Obtenção do tipo de tributação e alíquota do item (combustível, produto ou serviço)
            //-----------------------------------------------------
            if (tipoVenda != TiposVenda.Troca)
            {
                // A fueling that comes from the pump automation must reference a pending fueling
                // record. The check against the terminal reservation can refuse the sale, for
                // example when the fueling is already paid or is duplicated.
                if (itemVendido.ItemVenda.AbastecimentoAutomacao != null)
                {
                    if (itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente <= 0)
                    {
                        return new ResultadoMetodo(false, "Não foi possível identificar o abastecimento pendente referente a esse item.");
                    }

                    short numeroTerminalAbastecimentoPendente = ObterNumeroTerminalAbastecimentoReservado(itemVendido.ItemVenda);

                    //Consultar situação do abastecimento pendente com relação à quantidade de abastecimentos pagos/não pagos, e se há duplicidade de Id e Encerrante final do Log de Pistola.
                    ResultadoSolicitacaoAcessoExclusivoAbastecimento resultadoConsultaSituacaoAbastecimento = Business.Abastecimento.ConsultarSituacaoAbastecimentoPendente(itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente, numeroTerminalAbastecimentoPendente);

                    if (resultadoConsultaSituacaoAbastecimento.VendaPermitida == false)
                    {
                        string mensagemErro = string.Empty;

                        // When the refusal carries no message, the error returned is empty.
                        // Otherwise it starts with the fueling's description, or with its pending
                        // Id when no record came back.
                        if (Util.IsNullOrTrimEmpty(resultadoConsultaSituacaoAbastecimento.MensagemAcessoNegado) == false)
                        {
                            mensagemErro = (resultadoConsultaSituacaoAbastecimento.Abastecimento == null ? "Abastecimento pendente ID " + itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente.ToString() : resultadoConsultaSituacaoAbastecimento.Abastecimento.ObterDescricao()) + "\r\n\r\n" + resultadoConsultaSituacaoAbastecimento.MensagemAcessoNegado;
                        }

                        return new ResultadoMetodo(false, mensagemErro);
                    }

                    // The pending fueling record is kept for the coupon text, the attendant choice
                    // and Venda.AdicionarItem further down.
                    abastecimentoPendente = resultadoConsultaSituacaoAbastecimento.Abastecimento;
                }

                // Fuel is checked before service, and any item with neither is treated as a
                // product, so the product branch expects Produto to be non-null.
                if (itemVendido.ItemVenda.Combustivel != null)
                {
                    tipoTributacao = TipoTributacaoECF.SubstituicaoTributaria;
                    item.TipoTributacao = TiposTributacaoItemVenda.CombustivelSubstituicao;
                    item.PercentualImposto = itemVendido.ItemVenda.PercentualImposto;
                }
                else if (itemVendido.ItemVenda.Servico != null)
                {
                    // Services use ISS instead of ICMS. Their rate is the service's applicable
                    // ISSQN percentage, and the cadastral tax type then selects the printer
                    // taxation.
                    tipoImposto = TipoImpostoECF.ISS;
                    item.TipoTributacao = TiposTributacaoItemVenda.Substituicao;
                    item.PercentualImposto = itemVendido.ItemVenda.Servico.PercentualISSQNAplicavel;

                    switch (itemVendido.ItemVenda.Servico.TipoTributacao)
                    {
                        case TiposTributacaoItemVenda.ISSQN:
                            item.TipoTributacao = TiposTributacaoItemVenda.ISSQN;
                            tipoTributacao = TipoTributacaoECF.Tributado;
                            break;
                        case TiposTributacaoItemVenda.ICMSSTcestaBasicaQuantidade:
                            item.TipoTributacao = TiposTributacaoItemVenda.ICMSSTcestaBasicaQuantidade;
                            tipoTributacao = TipoTributacaoECF.NaoIncidente;
                            break;
                        case TiposTributacaoItemVenda.ICMSSTprodServPadrao:
                            item.TipoTributacao = TiposTributacaoItemVenda.ICMSSTprodServPadrao;
                            tipoTributacao = TipoTributacaoECF.SubstituicaoTributaria;
                            break;
                        case TiposTributacaoItemVenda.Substituicao:
                            item.TipoTributacao = TiposTributacaoItemVenda.Substituicao;
                            tipoTributacao = TipoTributacaoECF.Isento;
                            break;
                        default:
                            // An unrecognised service tax type falls back to the rate: a positive
                            // percentage such as 2.0 makes the service taxed ISSQN, and 0 makes it
                            // substitution and exempt.
                            if (item.PercentualImposto > 0)
                            {
                                item.TipoTributacao = TiposTributacaoItemVenda.ISSQN;
                                tipoTributacao = TipoTributacaoECF.Tributado;
                            }
                            else
                            {
                                item.TipoTributacao = TiposTributacaoItemVenda.Substituicao;
                                tipoTributacao = TipoTributacaoECF.Isento;
                            }

                            break;
                    }

                    // A taxed service needs a positive rate that also exists as an ISS rate on the
                    // fiscal printer; a negative index means the printer has none. The flag passed
                    // is true here and false in the product branch.
                    if (!ControleECF.Console && tipoTributacao == TipoTributacaoECF.Tributado)
                    {
                        if (item.PercentualImposto > 0)
                        {
                            indiceAliquota = ComunicacaoECF.ObterIndiceAliquota(item.PercentualImposto, true);
                            if (indiceAliquota < 0)
                            {
                                return new ResultadoMetodo(false, string.Format("{0} - {1}\r\n\r\nEsse serviço não pode ser vendido pois sua alíquota ({2}% ISS) não existe na impressora fiscal.", itemVendido.ItemVenda.Servico.Id, itemVendido.ItemVenda.Servico.Descricao, item.PercentualImposto));
                            }
                        }
                        else
                        {
                            return new ResultadoMetodo(false, string.Format("{0} - {1}\r\n\r\nEsse serviço não pode ser vendido pois está definido como tributável mas não possui alíquota.\r\nPor favor, corrija o cadastro do serviço.", itemVendido.ItemVenda.Servico.Id, itemVendido.ItemVenda.Servico.Descricao));
                        }
                    }
                }
                else //Item = produto
                {
                    item.TipoTributacao = TiposTributacaoItemVenda.Produto;
                    item.PercentualReducaoICMS = itemVendido.ItemVenda.Produto.PercentualReducaoICMS;

                    // ICMS reduction by tax load applies only when neither SAT nor NFC-e is
                    // active. With either one active, the product's CT code decides instead.
                    if (!Sistema.SATAtivo && !Sistema.NFCeAtiva && itemVendido.ItemVenda.Produto.PercentualReducaoICMS > 0)
                    {
                        item.TipoTributacao = TiposTributacaoItemVenda.ReducaoICMSporCargaTrib;
                        tipoTributacao = TipoTributacaoECF.NaoIncidente;
                    }
                    else
                    {
                        item.PercentualImposto = itemVendido.ItemVenda.Produto.PercentualICMS.GetValueOrDefault();

                        // Only CT codes 1, 2, 4 and 5 are mapped. Any other code keeps the Produto
                        // tax type and the exempt printer taxation, so it never reaches the rate
                        // check below.
                        switch (itemVendido.ItemVenda.Produto.CT)
                        {
                            case 1: //Tributado
                                item.TipoTributacao = TiposTributacaoItemVenda.TributadoICMS;
                                tipoTributacao = TipoTributacaoECF.Tributado;
                                break;
                            case 2: //Substituicao
                                item.TipoTributacao = TiposTributacaoItemVenda.CombustivelSubstituicao;
                                tipoTributacao = TipoTributacaoECF.SubstituicaoTributaria;
                                break;
                            case 4: //Não incidência ICMS
                                item.TipoTributacao = TiposTributacaoItemVenda.ReducaoICMSporCargaTrib;
                                tipoTributacao = TipoTributacaoECF.NaoIncidente;
                                break;
                            case 5: //Isento
                                if (Sistema.SATAtivo || Sistema.NFCeAtiva)
                                {
                                    item.TipoTributacao = TiposTributacaoItemVenda.IsencoesNaoIncid;
                                }
                                else
                                {
                                    item.TipoTributacao = TiposTributacaoItemVenda.ReducaoICMSporCargaTrib;
                                }
                                tipoTributacao = TipoTributacaoECF.NaoIncidente;
                                break;
                            default:
                                break;
                        }
                    }

                    // As for services, a taxed product needs a positive ICMS rate registered on
                    // the printer. A missing rate stops the sale before any coupon is opened.
                    if (!ControleECF.Console && tipoTributacao == TipoTributacaoECF.Tributado)
                    {
                        if (item.PercentualImposto > 0)
                        {
                            indiceAliquota = ComunicacaoECF.ObterIndiceAliquota(item.PercentualImposto, false);
                            if (indiceAliquota < 0)
                            {
                                return new ResultadoMetodo(false, string.Format("{0} - {1}\r\n\r\nEsse produto não pode ser vendido pois sua alíquota ({2}% ICMS) não existe na impressora fiscal.", itemVendido.ItemVenda.Produto.Id, itemVendido.ItemVenda.Produto.Descricao, item.PercentualImposto));
                            }
                        }
                        else
                        {
                            return new ResultadoMetodo(false, string.Format("{0} - {1}\r\n\r\nEsse produto não pode ser vendido pois está definido como tributável mas não possui alíquota.\r\nPor favor, corrija o cadastro do produto.", itemVendido.ItemVenda.Produto.Id, itemVendido.ItemVenda.Produto.Descricao));
                        }
                    }
                }
            }

            //Abrir cupom caso ele ainda não tenha sido aberto
            if (!VendaAtual.Iniciada)
            {
                //Para operações de perda e consumo próprio, forçar tipo da venda como sendo Consumo Próprio
                if (RegistrandoOperacaoPerdaOuConsumoProprio)
                {
                    // This forced type is what abrirCupom receives. The local tipoVenda also stays
                    // ConsumoProprio for the GT logic below.
                    tipoVenda = TiposVenda.ConsumoProprio;
                }

                // The coupon is opened only after every tax validation has passed, so a rejected
                // first item leaves no open coupon. Failure returns a default result.
                if (!abrirCupom(tipoVenda, tipoOrigemVenda, caixa))
                {
                    return new ResultadoMetodo();
                }
            }

            //Ajustar índice da aliquota
            if (indiceAliquota > -1)
            {
                // The index is copied only when a printer rate was found. Otherwise the item keeps
                // its own default index, while the printer request below still receives -1.
                item.IndiceAliquotaECF = indiceAliquota;
            }

            //------------------------
            // vender item na ECF
            //------------------------
            item.Quantidade = itemVendido.Quantidade;
            // The prices and discount come from the summary item, which may have been rebuilt at
            // the start with the special price applied.
            item.PrecoUnitario = itemVendido.PrecoUnitario;
            item.TipoDescontoAcrescimo = itemVendido.ItemVenda.TipoDescontoAcrescimo;
            item.ValorDescontoAcrescimo = itemVendido.ItemVenda.ValorDescontoAcrescimo;
            item.PrecoEspecial = itemVendido.ItemVenda.PrecoEspecial;

            string textoItem = itemVendido.Descricao;

            //Caso seja abastecimento, exibir informações sobre o bico que será utilizado e também o encerrante anterior, de acordo com a informação perfil.
            if (itemVendido.ItemVenda.Bico != null && itemVendido.ItemVenda.Bico.Id > 0)
            {
                // Fuel items are prefixed with the nozzle Id in two digits, for example nozzle 3
                // gives "B03-GASOLINA".
                textoItem = "B" + itemVendido.ItemVenda.Bico.Id.ToString("00") + "-" + textoItem;
            }

            // The previous meter reading is appended with three decimals, for example " -
            // Encerrante: 12345.678", only when the profile value is exactly "s".
            if (abastecimentoPendente != null && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirEncerranteAnteriorCupomFiscal) == "s")
            {
                textoItem = textoItem + " - Encerrante: " + abastecimentoPendente.EncerranteFinal.ToString("0.000");
            }

            if (abastecimentoPendente != null && abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Codigo > 0)
            {
                textoItem = textoItem + " - ATEND:" + abastecimentoPendente.Funcionario.Codigo.ToString();
            }

            //Incluir códigos antes e/ou depois da descrição do item do cupom fiscal 
            Fiscal.IncluirCodigosAntesDescricaoItemCupomFiscal(itemVendido, ref textoItem);

            bool salvouValorImpactoGT = false;
            // Exchange sales are never sent to the fiscal printer; only other sale types register
            // the item there.
            if (tipoVenda != TiposVenda.Troca)
            {
                // The impact value is stored before the printer call and reset to 0 after the GT
                // update further down. It is stored as text with two decimals.
                if (Sistema.VersaoClientePadraoNacional && CacheDados.ExecutandoAplicativoPDV && !ComunicacaoECF.Console)
                {
                    //Calcular e salvar valor de impacto no GT para atualizar na TMP a ser utilizada na TAG PIS/COFINS_ST do SAT/NFCe
                    double valorImpacto = calcularValorImpactoGT_ECF(item, itemVendido);
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF, Util.ToString(valorImpacto, "0.00", true), true);
                    salvouValorImpactoGT = true;
                }

                //Ler GT atual antes da venda do item
                if (ultimoGT <= 0)
                {
                    ComunicacaoECF.ObterGT(out ultimoGT);
                }

                retornoECF = ControleECF.Realizar(new VendaItem
                {
                    Codigo = itemVendido.Codigo,
                    Descricao = textoItem,
                    PercentualAliquota = item.PercentualImposto,
                    IndiceAliquotaECF = indiceAliquota,
                    DescontoAcrescimo = item.ValorDescontoAcrescimo,
                    Quantidade = item.Quantidade,
                    TipoDescontoAcrescimo = item.TipoDescontoAcrescimo,
                    TipoImposto = tipoImposto,
                    TipoTributacao = tipoTributacao,
                    UnidadeMedida = itemVendido.SiglaUnidadeMedida,
                    ValorUnitario = item.PrecoUnitario
                }, true);

                // If the printer rejects the item, the method returns before any GT read or
                // in-memory change, so the sale list stays in step with the coupon.
                if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível registrar a venda do item na impressora fiscal.", false))
                {
                    return new ResultadoMetodo();
                }
            }            
            else
            {
                // Exchange sales record an impact value of 0, since nothing is sent to the
                // printer.
                if (salvouValorImpactoGT == false)
                {
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF, 0, true);
                }
            }

            //Calcular e registrar o valor total líquido do item atual na venda
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Informacao, "Vai ler GT");
            }
            double gt;
            // The item's value on the printer is measured as the GT after the item minus the GT
            // before it.
            ComunicacaoECF.ObterGT(out gt);
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Informacao, "Leu GT: " + gt.ToString("0.00"));
            }

            double diferencaGT = 0;
            // A difference of 0 or less, or above 10000, is treated as a bad read. Outside
            // exchanges the GT is read once more. For example, before = 1000.00 and after =
            // 1000.00 gives 0 and triggers the re-read; a re-read of 1012.50 gives 12.50. A second
            // bad value is not checked again.
            if (gt > 0 && ultimoGT > 0)
            {
                diferencaGT = Math.Round(gt - ultimoGT, 2);
                if ((diferencaGT <= 0 || diferencaGT > 10000))
                {
                    if (tipoVenda != TiposVenda.Troca)
                    {
                        Util.GerarLog(TiposLog.Informacao, string.Format("O GT lido é provavelmente incorreto! GT antes da venda do item: {0:0.00} e GT após a venda do item: {1:0.00}", ultimoGT, gt));

                        //Lê novamente o GT
                        ComunicacaoECF.ObterGT(out gt);
                        diferencaGT = Math.Round(gt - ultimoGT, 2);

                        Util.GerarLog(TiposLog.Informacao, string.Format("Nova leitura do GT: {0:0.00}", gt));
                    }
                }
            }

            // When the GT is unavailable, diferencaGT stays 0 and the helper falls back to the
            // computed item total.
            itemVendido.ValorTotalLiquido = definirValorTotalLiquidoItemVenda(diferencaGT, item, itemVendido, tipoVenda);

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Informacao, "Verificou valor total do item");
            }

            // Without a usable printer GT, the new GT is estimated from the last known GT, or from
            // the control file, plus the item's net total. A discount is added back because the GT
            // counts the gross value. For example, 1000.00 + 12.00 + 0.50 discount gives 1012.50.
            if (gt <= 0 && !ComunicacaoECF.Console && Sistema.VersaoClientePadraoNacional)
            {
                double ultimoGTLidoArquivoControle = ultimoGT;

                if (ultimoGTLidoArquivoControle <= 0)
                {
                    string extrasArquivoControle;
                    List<string> idsControleICMS;
                    Fiscal.LerDadosArquivoControleECF(out extrasArquivoControle, out idsControleICMS, out ultimoGTLidoArquivoControle);
                }

                gt = Math.Round(ultimoGTLidoArquivoControle + itemVendido.ValorTotalLiquido, 2);
                if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                {
                    gt = Math.Round(gt + item.ValorDescontoAcrescimo, 2);
                }
            }

            // This value becomes the "before" GT for the next item of the sale.
            ultimoGT = gt;

            //Atualizar controle de teste do totalizador geral (Monitoramento da emissão de cupons - ND006 e ND020)
            Fiscal.AtualizarControleTotalizadorGeralECF(ultimoGT);

            // The impact value is cleared only after the GT control update, so it exists only
            // while this item is being registered.
            if (salvouValorImpactoGT)
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF, 0, true);
            }

            // The signed adjustment is negative for a discount and null without one. Every other
            // type, including surcharge, keeps the positive value.
            if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Nenhum)
            {
                itemVendido.ValorDescontoAcrescimoComSinal = null;
            }
            else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
            {
                itemVendido.ValorDescontoAcrescimoComSinal = item.ValorDescontoAcrescimo * -1;
            }
            else
            {
                itemVendido.ValorDescontoAcrescimoComSinal = item.ValorDescontoAcrescimo;
            }

            // Item numbers are sequential from the current list size, for example 3 items already
            // in the sale give number 4.
            itemVendido.Numero = VendaAtual.Itens.Count + 1;

            //Atualizar informações no item da venda
            item.AbastecimentoAutomacao = itemVendido.ItemVenda.AbastecimentoAutomacao;
            item.Combustivel = itemVendido.ItemVenda.Combustivel;
            item.Bico = itemVendido.ItemVenda.Bico;
            item.NumeroItem = (short)itemVendido.Numero;
            item.Produto = itemVendido.ItemVenda.Produto;
            item.Servico = itemVendido.ItemVenda.Servico;
            item.ValorTotal = itemVendido.ValorTotalLiquido;
            item.IdItemPreContaOrigem = itemVendido.ItemVenda.IdItemPreContaOrigem;
            item.IdLocalEstoque = itemVendido.ItemVenda.IdLocalEstoque;
            item.Situacao = SituacoesItemVenda.Normal;
            item.ItemCanceladoNaPreConta = itemVendido.ItemVenda.ItemCanceladoNaPreConta;
            item.OrigemPreContaExterna = itemVendido.ItemVenda.OrigemPreContaExterna;
            item.IntegradorPreConta = itemVendido.ItemVenda.IntegradorPreConta;
            item.NumeroAtendimento = NumeroAtendimentoAtual;
            item.ValorISSRetido = itemVendido.ItemVenda.ValorISSRetido;
            item.EncerranteAbastecimentoSemAutomacao = itemVendido.ItemVenda.EncerranteAbastecimentoSemAutomacao;
            item.ModoIdentificacaoEntidadeItemVenda = itemVendido.ItemVenda.ModoIdentificacaoEntidadeItemVenda;
            // The account is chosen after Servico, Combustivel and Produto are copied and while
            // VendaAtual holds the sale type that the helper checks.
            item.IdContaContabil = definirIdContaContabilItemVenda(item, VendaAtual);


            // DadosProximoItemVenda carries the attendant and payment blocks chosen before this
            // item. It is created empty when absent, so the reads below cannot fail.
            if (DadosProximoItemVenda == null)
            {
                DadosProximoItemVenda = new ItemVenda();
            }

            item.BloquearPagamentoCreditoPrazo = DadosProximoItemVenda.BloquearPagamentoCreditoPrazo;
            item.BloquearPagamentoCreditoCheque = DadosProximoItemVenda.BloquearPagamentoCreditoCheque;

            item.PrecoFaturamento = itemVendido.ItemVenda.PrecoFaturamento;

            //Atualizar número do terminal do item apenas em caso de PDA
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                // On the PDA application the terminal number is offset by 2000, for example
                // terminal 5 becomes 2005; elsewhere the number comes with the item.
                item.NumeroTerminal = (short)(Sistema.NumeroTerminal + 2000);
            }
            else
            {
                item.NumeroTerminal = itemVendido.ItemVenda.NumeroTerminal;
            }

            // The attendant chosen for the next item is saved here, so it survives the reset of
            // DadosProximoItemVenda at the end even when this item uses another attendant.
            Data.Funcionario funcionario = DadosProximoItemVenda.Atendente;
            // Attendant priority: the pending fueling's employee first, then the pre-bill item's
            // attendant, then the next-item attendant.
            if (abastecimentoPendente != null && abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Id > 0)
            {
                item.Atendente = abastecimentoPendente.Funcionario;
            }
            else if (itemVendido.ItemVenda.IdItemPreContaOrigem > 0 && itemVendido.ItemVenda.Atendente != null && itemVendido.ItemVenda.Atendente.Id > 0)
            {
                item.Atendente = itemVendido.ItemVenda.Atendente;
            }
            else
            {
                item.Atendente = DadosProximoItemVenda.Atendente;
            }

            // Without an attendant, the identification mode defaults to Codigo.
            item.ModoIdentificacaoAtendente = item.Atendente == null ? ModosIdentificacaoPessoa.Codigo : item.Atendente.ModoIdentificacaoPessoa;
            item.Venda = VendaAtual;

            //Adicionar o item da venda atual
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Informacao, "Vai adicionar o item à venda");
            }
            // The item is added to the sale together with the pending fueling record. The summary
            // item then points to the stored ItemVenda, so the grid shows the final values.
            Venda.AdicionarItem(VendaAtual, item, abastecimentoPendente);
            itemVendido.ItemVenda = item;
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Informacao, "Adicionou item à venda");
            }

            if (apresentarGridItensVendidos)
            {
                // The grid list is created on first use and only when the caller asks for the
                // grid.
                if (ListaItensGrid == null)
                {
                    ListaItensGrid = new List<ItemVendaResumido>();
                }

                ListaItensGrid.Add(itemVendido);
            }

            // The next-item data is reset, keeping only the attendant and its identification mode.
            // Payment blocks apply only to the item just sold.
            DadosProximoItemVenda = new ItemVenda
            {
                Atendente = funcionario,
                ModoIdentificacaoAtendente = funcionario == null ? ModosIdentificacaoPessoa.Codigo : funcionario.ModoIdentificacaoPessoa
            };

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// The accounting credit account is chosen by item kind, in order: service with a level-1
        /// group, then fuel, then product with a level-2 group. An item matching none of these, or
        /// a product classification not listed, returns null.
        /// </summary>
        private static int? definirIdContaContabilItemVenda(ItemVenda itemVenda, Data.Venda venda)
        {
            int? retorno = null;

            if (itemVenda.Servico != null && itemVenda.Servico.ServicoNivel1 != null && itemVenda.Servico.ServicoNivel1.Id > 0)
            {
                retorno = itemVenda.Servico.ServicoNivel1.IdContaContabilCredito;
            }
            else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
            {
                // Fuel and product use the consumption account when the sale type is own
                // consumption, and the resale account otherwise.
                if (venda.TipoVenda == TiposVenda.ConsumoProprio)
                {
                    retorno = itemVenda.Combustivel.IdContaContabilCreditoConsumo;
                }
                else
                {
                    retorno = itemVenda.Combustivel.IdContaContabilCreditoRevenda;
                }
            }
            else if (itemVenda.Produto != null && itemVenda.Produto.ProdutoNivel2 != null && itemVenda.Produto.ProdutoNivel2.Id > 0)
            {
                if (venda.TipoVenda == TiposVenda.ConsumoProprio)
                {
                    retorno = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoConsumo;
                }
                else
                {
                    // Outside own consumption, a product's account follows its classification:
                    // resale, consumption, fixed asset or basic basket.
                    switch (itemVenda.Produto.Classificacao)
                    {
                        case ClassificacoesProdutosPFWin.Revenda:
                            retorno = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoRevenda;
                            break;
                        case ClassificacoesProdutosPFWin.Consumo:
                            retorno = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoConsumo;
                            break;
                        case ClassificacoesProdutosPFWin.Ativo:
                            retorno = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoAtivo;
                            break;
                        case ClassificacoesProdutosPFWin.CestaBasica:
                            retorno = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoCestaBasica;
                            break;
                    }
                }
            }

            return retorno;
        }

        /// <summary>
        /// The item total is quantity times unit price, rounded when the entity type requires it.
        /// Only a surcharge is added, so a discount does not lower this value. For example, a total
        /// of 20.00 with a surcharge of 1.25 gives 21.25.
        /// </summary>
        private static double calcularValorImpactoGT_ECF(ItemVenda itemVenda, ItemVendaResumido itemVendido)
        {
            double valorTotal = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVendido.ItemVenda.TipoEntidade));

            if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.AcrescimoItem)
            {
                valorTotal = Math.Round(valorTotal + itemVenda.ValorDescontoAcrescimo, 2);
            }

            return valorTotal;
        }

        /// <summary>
        /// The item's net value is chosen between the GT difference read from the printer and a
        /// computed total. The printer value wins when it is positive, the sale is not an exchange,
        /// and the two differ by less than 1.
        /// </summary>
        private static double definirValorTotalLiquidoItemVenda(double diferencaGT, ItemVenda itemVenda, ItemVendaResumido itemVendido, TiposVenda tipoVenda)
        {
            double valorTotalItemECF = 0;
            double valorTotalItemECF_Arredondado = 0;
            // A discount is subtracted from the GT difference and the result is truncated to 2
            // decimals. For example, a difference of 12.50 with a 0.50 discount gives 12.00.
            if (diferencaGT > 0)
            {
                valorTotalItemECF = diferencaGT;

                //Desconto em Item ND6-ND20
                if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                {
                    valorTotalItemECF = Util.TruncarValor(valorTotalItemECF - itemVenda.ValorDescontoAcrescimo, 2);
                }
            }

            // The computed total uses a signed adjustment: discounts subtract and surcharges add.
            // Any other type adds nothing.
            double valorDescontoAcrescimo = 0;
            if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
            {
                valorDescontoAcrescimo = itemVenda.ValorDescontoAcrescimo * -1;
            }
            else if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.AcrescimoItem)
            {
                valorDescontoAcrescimo = itemVenda.ValorDescontoAcrescimo;
            }

            //Calcula o valor total do item arredondado quando necessário, pois o arredondamento do valor pode gerar divergência entre a somatória dos itens e o Totalizador Geral do equipamento fiscal.
            valorTotalItemECF_Arredondado = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVendido.ItemVenda.TipoEntidade)) + valorDescontoAcrescimo;

            //Validar se o valor total do item calculado é muito diferente do valor lido da ECF; este valor pode variar quando for utilizado desconto com até 3 casas decimais.
            double valorFinal = 0;
            if (valorTotalItemECF > 0 && tipoVenda != TiposVenda.Troca)
            {
                // For example, a printer value of 12.00 and a computed value of 12.01 differ by
                // 0.01, so 12.00 is used. A computed value of 15.00 differs by 3, so 15.00 is used
                // instead.
                if (Math.Abs(valorTotalItemECF_Arredondado - valorTotalItemECF) < 1)
                    valorFinal = valorTotalItemECF;
                else
                    valorFinal = valorTotalItemECF_Arredondado;
            }
            else
            {
                valorFinal = valorTotalItemECF_Arredondado;
            }

            return valorFinal;
        }

        /// <summary>
        /// Método resposável por fazer validação dos tipos de vendas válidas.
        /// </summary>
        /// <param name="vendendoItemServico">Indica que está vendendo serviço.</param>
        private static ResultadoMetodo validarTipoVenda(bool vendendoItemServico)
        {
            TiposVenda tipoVenda = default(TiposVenda);
            return validarTipoVenda(vendendoItemServico, ref tipoVenda);
        }
        #endregion
    }
}
