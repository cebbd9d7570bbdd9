/*
 * Registers one sale item in the static, shared current sale (VendaAtual), in a fixed order. It
 * first runs the guards: query mode, sale type, customer rules and fiscal document switches. It
 * then builds a new ItemVenda with the tax data for fuel, service or product, and opens the
 * receipt on the first item. Outside SmartPOS, it sends the item to the fiscal printer and takes
 * the item value from the grand total (GT) before and after the send. Finally it attaches the item
 * to the sale and resets DadosProximoItemVenda for the next call. The GT kept in ultimoGT carries
 * over between calls, so each item's value depends on the previous reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using NHibernate;
using NHibernate.Criterion;
using System.Reactive.Subjects;
using System.Reactive;
using System.Xml.Serialization;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Reactive.Linq;
using Melnorel.RenlaZa.SAT;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe que contém todos as funções necessárias para a venda.
    /// </summary>
    public static partial class PDV
    {
        #region Métodos Públicos

        #region VenderItem

        /// <summary>
        /// Verifica se o ítem passado pode ser vendido e abre o cupom fiscal caso necessário.
        /// Insere o ítem venda.
        /// </summary>
        /// <param name="itemVendido">ItemVendaResumido do item a ser vendido.</param>
        /// <param name="apresentarGridItensVendidos">Indica se é para apresentar o item da venda na grid de itens.</param>
        /// <param name="tipoVenda">Tipo de venda.</param>
        /// <param name="tipoOrigemVenda">Origem da venda.</param>
        /// <param name="caixa">Caixa da venda atual.</param>
        /// <returns>Resultado da operação.</returns>
        public static ResultadoMetodo VenderItem(ItemVendaResumido itemVendido, bool apresentarGridItensVendidos, TiposVenda tipoVenda, TiposOrigemVenda tipoOrigemVenda, Data.Caixa caixa, bool vendaSmartPos = false)
        {
            // Trace entry used by the SmartPOS log; it is written for every call, not only
            // SmartPOS sales.
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Iniciando processamento");

            // Query mode blocks any sale before the shared sale state is touched, so nothing is
            // created or opened.
            if (Sistema.ModoConsulta)
                return new ResultadoMetodo(false, $"O sistema está em Modo Consulta, portanto nenhuma venda pode ser realizada.");            

            // Outside console mode, a service item carrying a discount or surcharge while NFS-e is
            // off is flattened: its special price becomes the unit price and all discount fields
            // are cleared. For example, a service with PrecoEspecial 45 and a 5 discount ends with
            // PrecoUnitario 45 and no discount. The wrapper is then rebuilt from the changed
            // ItemVenda so its derived values match the new price.
            if (!ComunicacaoECF.Console)
            {
                    if (itemVendido.ItemVenda.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Nenhum &&
                        itemVendido.ItemVenda.Servico != null && itemVendido.ItemVenda.Servico.Id > 0 && !Sistema.NFSeAtiva)
                    {
                        itemVendido.ItemVenda.PrecoUnitario = itemVendido.ItemVenda.PrecoEspecial;

                        itemVendido.ItemVenda.PrecoEspecial = 0;
                        itemVendido.ItemVenda.ValorDescontoAcrescimo = 0;
                        itemVendido.ItemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;

                        itemVendido = new ItemVendaResumido(itemVendido.ItemVenda);
                    }
            }

            // A service counts only when it has a persisted Id above zero; an empty Servico object
            // with Id 0 is treated as a non-service.
            bool ehVendaDeServico = itemVendido.ItemVenda.Servico != null && itemVendido.ItemVenda.Servico.Id > 0;

            // validarTipoVenda receives the sale type by ref, so it can replace it; every later
            // branch uses the value it leaves behind.
            ResultadoMetodo resultadoTipoVenda = validarTipoVenda(ehVendaDeServico, ref tipoVenda);
            if (!resultadoTipoVenda.Sucesso)
                return resultadoTipoVenda;

            //Se o posto de garagem estiver ativo e a venda ainda nao tiver sido iniciada,
            //entao sera necessario verifica se existe um cliente, e se o cliente selecioando esta associado a um prazo.
            if (Sistema.Registro.PostoGaragem && VendaAtual != null && !VendaAtual.Iniciada)
            {
                if (VendaAtual.Cliente == null || VendaAtual.Cliente.Id <= 0)
                    return new ResultadoMetodo(false, "É necessário identificar um cliente cadastrado.");

                if (VendaAtual.Cliente.Prazo == null || VendaAtual.Cliente.Prazo.Id <= 0)
                    return new ResultadoMetodo(false, "O cliente informado não está vinculado a um tipo de prazo.");
            }

            // The sale is created lazily on the first item; later calls reuse the same static
            // instance until it is cleared elsewhere.
            if (VendaAtual == null)
                VendaAtual = new Data.Venda();

            // With NFS-e active, a service sale switches the fiscal document to NFS-e and turns
            // the printer off for this sale. This happens before the printer validation below.
            if (Sistema.NFSeAtiva && ehVendaDeServico)
            {
                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFSe;
                ComunicacaoECF.DesativarECF();
            }

            //Verifica se o documento fiscal é NFe em uma situação onde o CFOP 5922 seja utilizado e desativa o uso do ECF
            if (DocumentoFiscal.VerificarNFeCFOP5922(VendaAtual))
            {
                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFeEnvioEletronico;
                ComunicacaoECF.DesativarECF();
            }

            // Loss and own-consumption records also turn the printer off; later the sale type is
            // forced to ConsumoProprio when the receipt is opened.
            if (RegistrandoOperacaoPerdaOuConsumoProprio)
                ComunicacaoECF.DesativarECF();
            
            //Se a venda ainda nao iniciada e a comunicação com ECF foi obtida, então validar antes de abrir o cupom fiscal.
            if (ComunicacaoECF.DadosECFAtual != null && !VendaAtual.Iniciada)
            {
                if (!Fiscal.ExecutarValidacoesAntesAberturaCupomFiscal())
                    return new ResultadoMetodo();
            }

            // ICMS is the default tax kind; only the service branch switches it to ISS.
            TipoImpostoECF tipoImposto;
                tipoImposto = TipoImpostoECF.ICMS;
            
            // Defaults used when a branch does not set them: not taxed, and an index of -1,
            // meaning no printer rate was looked up. For RPS service sales the whole tax section
            // below is skipped, so these defaults are what reach the printer call.
            ItemVenda itemVenda = new ItemVenda();
            TipoTributacaoECF tipoTributacao = TipoTributacaoECF.NaoIncidente;
            short indiceAliquotaECF = -1;
            AbastecimentoPendente abastPendente = null;

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Verificando se a venda é RPS");

            if (tipoVenda != TiposVenda.VendaServicoRPS)
            {
                // Fueling from pump automation: the pending fueling record must be found, because
                // it supplies the closing meter reading and the attendant used later.
                if (itemVendido.ItemVenda.AbastecimentoAutomacao != null)
                {
                    //Obtem o abastecimento pendente da venda de combustível
                    //No caso de SmartPOS e Aplicativo PAA o abastecimento pendente não deve ser consultado nesse momento, podendo ter sido informado na prépagamento do PAA.
                    if (!vendaSmartPos && !CacheDados.ExecutandoAplicativoPAA)
                    {
                        if (itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente <= 0)
                            return new ResultadoMetodo(false, "Não foi possível identificar o abastecimento pendente referente a esse item.");

                        short numeroTerminalFisico = ObterNumeroTerminalAbastecimentoReservado(itemVendido.ItemVenda);

                        ResultadoSolicitacaoAcessoExclusivoAbastecimento resultadoKitFlaggingUsoTerminalFisico = Abastecimento.ConsultarSituacaoAbastecimentoPendente(itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente, numeroTerminalFisico);
                        if (!resultadoKitFlaggingUsoTerminalFisico.VendaPermitida)
                        {
                            string mensagemAcessoNegado = string.Empty;

                            if (!Util.IsNullOrTrimEmpty(resultadoKitFlaggingUsoTerminalFisico.MensagemAcessoNegado))
                                mensagemAcessoNegado = (resultadoKitFlaggingUsoTerminalFisico.Abastecimento != null ? resultadoKitFlaggingUsoTerminalFisico.Abastecimento.ObterDescricao() : $"Abastecimento pendente ID {itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente}") + $"\r\n\r\n{resultadoKitFlaggingUsoTerminalFisico.MensagemAcessoNegado}";

                            return new ResultadoMetodo(false, mensagemAcessoNegado);
                        }

                        // The fueling returned by the access check is kept; it drives the
                        // encerrante text, the attendant code and Venda.AdicionarItem.
                        abastPendente = resultadoKitFlaggingUsoTerminalFisico.Abastecimento;
                    } else
                    {
                        abastPendente = Abastecimento.RecuperarPorId(itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente);
                    }

                    
                }
                else if (!itemVendido.ItemVenda.CodigoANP.IsNullOrEmpty())
                {
                    // Fuel sold without automation but with an ANP code (for example from a
                    // pre-account) finds its fueling through the originating pre-account item. It
                    // takes at most one row by IdItemPreContaOrigem.
                    ItemPreConta itemPreConta = (from i in Sistema.Sessao.QueryOver<ItemPreConta>()
                                                 where i.Id == itemVendido.ItemVenda.IdItemPreContaOrigem
                                                 select i).Take(1).SingleOrDefault();
                    // Any exception in these lookups is discarded. abastPendente then stays null
                    // or keeps the fueling loaded before the failure, and the sale goes on without
                    // that data.
                    try
                    {
                        abastPendente = (from a in Sistema.Sessao.QueryOver<AbastecimentoPendente>()
                                         where a.Id == itemPreConta.AbastecimentoPendente.Id
                                         select a).Take(1).SingleOrDefault();

                        // The attendant is reloaded by Id from the session, so its Codigo and
                        // identification mode are available when the description and attendant are
                        // set below.
                        abastPendente.Funcionario = (from f in Sistema.Sessao.QueryOver<Data.Funcionario>()
                                                     where f.Id == abastPendente.Funcionario.Id
                                                     select f).Take(1).SingleOrDefault();
                    }
                    catch { }
                }

                //Se for combustível, não precisa validar o ECF, pois o combustível nunca influencia no imposto.
                if (itemVendido.ItemVenda.Combustivel != null)
                {
                    // Fuel never gets a printer rate index: it is sent as non-incidence, and its
                    // tax percentages are stored only on the ItemVenda for the fiscal documents.
                    // Null fuel percentages become 0.
                    tipoTributacao = TipoTributacaoECF.NaoIncidente;
                    itemVenda.TipoTributacao = Sistema.GetTipoTributacaoItemVenda(itemVendido.ItemVenda.Combustivel.CT);
                    itemVenda.PercentualImposto = itemVendido.ItemVenda.PercentualImposto;
                    itemVenda.PercentualFCP = itemVendido.ItemVenda.Combustivel.PercentualICMSFCP ?? 0;
                    itemVenda.PercentualICMSEfetivo = itemVendido.ItemVenda.Combustivel.PercentualICMSEfetivo ?? 0;
                    itemVenda.PercentualReducaoICMSEfetivo = itemVendido.ItemVenda.Combustivel.PercentualReducaoICMSEfetivo ?? 0;
                    itemVenda.CodigoBeneficioFiscal = itemVendido.ItemVenda.Combustivel.CodigoBeneficioFiscal;
                    // The CBS/IBS state comes from the registered customer's main address city
                    // when present, then from the walk-in customer's city, and otherwise from the
                    // company. For example, a walk-in customer with a city in another state uses
                    // that state even if the company is elsewhere.
                    CBSIBS cbsIbs = Combustivel.RecuperarCBSIBS(itemVendido.ItemVenda.Combustivel, (VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && VendaAtual.Cliente.EnderecoPrincipal != null && VendaAtual.Cliente.EnderecoPrincipal.Cidade != null) ? VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF : VendaAtual.ClienteAvulso != null && VendaAtual.ClienteAvulso.Cidade != null ? VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF);
                    if (cbsIbs != null)
                    {
                        itemVenda.CSTCBSIBS = cbsIbs.CST;
                        itemVenda.ClassTrib = cbsIbs.ClassificacaoTributaria;
                        itemVenda.PercentualCBS = cbsIbs.PerCBS;
                        itemVenda.PercentualIBSUF = cbsIbs.PerIBSEstadual;
                        itemVenda.PercentualIBSMun = cbsIbs.PerIBSMunicipal;
                    }
                    CBSIBSDiferido cbsIbsDiferido = Combustivel.RecuperarCBSIBSDiferido(itemVendido.ItemVenda.Combustivel, (VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && VendaAtual.Cliente.EnderecoPrincipal != null && VendaAtual.Cliente.EnderecoPrincipal.Cidade != null) ? VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF : VendaAtual.ClienteAvulso != null && VendaAtual.ClienteAvulso.Cidade != null ? VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF);
                    if (cbsIbsDiferido != null)
                    {
                        // Deferred and reduced CBS/IBS rates are clamped at zero, so a negative
                        // value in the record is stored as 0.
                        itemVenda.PercentualCBSDif = cbsIbsDiferido.PerCBSDif > 0 ? cbsIbsDiferido.PerCBSDif : 0;
                        itemVenda.PercentualIBSUFDif = cbsIbsDiferido.PerIBSEstadualDif > 0 ? cbsIbsDiferido.PerIBSEstadualDif : 0;
                        itemVenda.PercentualIBSMunDif = cbsIbsDiferido.PerIBSMunicipalDif > 0 ? cbsIbsDiferido.PerIBSMunicipalDif : 0;
                        itemVenda.PercentualCBSRed = cbsIbsDiferido.PerCBSRed > 0 ? cbsIbsDiferido.PerCBSRed : 0;
                        itemVenda.PercentualIBSUFRed = cbsIbsDiferido.PerIBSEstadualRed > 0 ? cbsIbsDiferido.PerIBSEstadualRed : 0;
                        itemVenda.PercentualIBSMunRed = cbsIbsDiferido.PerIBSMunicipalRed > 0 ? cbsIbsDiferido.PerIBSMunicipalRed : 0;
                    }
                }
                // Se for serviço, precisa validar o ECF para ver se a aliquota/isento/nao tributado existia na impressora.
                else if (itemVendido.ItemVenda.Servico != null)
                {
                    // Services use ISSQN and the service's applicable ISS rate. The service's tax
                    // type is then mapped to both the item type and the printer type.
                    tipoImposto = TipoImpostoECF.ISS;
                    itemVenda.TipoTributacao = TiposTributacaoItemVenda.IOF;
                    itemVenda.PercentualImposto = itemVendido.ItemVenda.Servico.PercentualISSQNAplicavel;

                    switch (itemVendido.ItemVenda.Servico.TipoTributacao)
                    {
                        case TiposTributacaoItemVenda.II:
                            itemVenda.TipoTributacao = TiposTributacaoItemVenda.II;
                            tipoTributacao = TipoTributacaoECF.Isento;
                            break;
                        case TiposTributacaoItemVenda.NN:
                            itemVenda.TipoTributacao = TiposTributacaoItemVenda.NN;
                            tipoTributacao = TipoTributacaoECF.NaoIncidente;
                            break;
                        case TiposTributacaoItemVenda.IOF:
                            itemVenda.TipoTributacao = TiposTributacaoItemVenda.IOF;
                            tipoTributacao = TipoTributacaoECF.NaoIncidente;
                            break;
                        case TiposTributacaoItemVenda.T:
                            itemVenda.TipoTributacao = TiposTributacaoItemVenda.T;
                            tipoTributacao = TipoTributacaoECF.Tributado;
                            break;
                        // An unknown tax type is decided by the rate. For example, 5% ISS becomes
                        // taxed (T/Tributado), while 0% becomes IOF/NaoIncidente.
                        default:
                            if (itemVenda.PercentualImposto > 0)
                            {
                                itemVenda.TipoTributacao = TiposTributacaoItemVenda.T;
                                tipoTributacao = TipoTributacaoECF.Tributado;
                            }
                            else
                            {
                                itemVenda.TipoTributacao = TiposTributacaoItemVenda.IOF;
                                tipoTributacao = TipoTributacaoECF.NaoIncidente;
                            }
                            break;
                    }

                    // Only taxed services are checked against the printer. The rate must be above
                    // zero and must match a rate on the printer; a negative index means no match,
                    // and the item is refused.
                    if (!ControleECF.Console)
                    {
                        if (tipoTributacao == TipoTributacaoECF.Tributado)
                        {
                            if (itemVenda.PercentualImposto > 0)
                            {
                                indiceAliquotaECF = ComunicacaoECF.ObterIndiceAliquota(itemVenda.PercentualImposto, true);
                                if (indiceAliquotaECF < 0)
                                    return new ResultadoMetodo(false, $"{itemVendido.ItemVenda.Servico.Id} - {itemVendido.ItemVenda.Servico.Descricao}\r\n\r\nEsse serviço não pode ser vendido pois sua alíquota ({itemVenda.PercentualImposto}% ISS) não existe na impressora fiscal.");
                            }
                            else
                                return new ResultadoMetodo(false, $"{itemVendido.ItemVenda.Servico.Id} - {itemVendido.ItemVenda.Servico.Descricao}\r\n\r\nEsse serviço não pode ser vendido pois está definido como tributável mas não possui alíquota.\r\nPor favor, corrija o cadastro do serviço.");
                        }
                    }
                }
                // Se nao for nem servico nem combustivel, entao é produto, portanto precisa validar o ECF e ver se a aliquota/isento/nao tributado existe na impressora.
                else
                {
                    // Se o percentual de reducao de icms for maior que zero, deve vender como FF
                    if (!Sistema.SATAtivo && !Sistema.NFCeAtiva && itemVendido.ItemVenda.Produto.PercentualReducaoICMS > 0)
                    {
                        itemVenda.TipoTributacao = TiposTributacaoItemVenda.FF;
                        tipoTributacao = TipoTributacaoECF.Isento;
                    }
                    else
                    {
                        itemVenda.PercentualImposto = itemVendido.ItemVenda.Produto.PercentualICMS ?? 0;
                        itemVenda.PercentualFCP = itemVendido.ItemVenda.Produto.PercentualICMSFCP ?? 0;
                        // The effective ICMS falls back to the nominal ICMS rather than 0. For
                        // example, PercentualICMS 18 with a null effective rate stores 18.
                        itemVenda.PercentualICMSEfetivo = itemVendido.ItemVenda.Produto.PercentualICMSEfetivo ?? itemVenda.PercentualImposto;
                        itemVenda.PercentualReducaoICMSEfetivo = itemVendido.ItemVenda.Produto.PercentualReducaoICMSEfetivo ?? 0;
                        itemVenda.TipoTributacao = Sistema.GetTipoTributacaoItemVenda(itemVendido.ItemVenda.Produto.CT);
                        if (itemVenda.TipoTributacao == TiposTributacaoItemVenda.T)
                            tipoTributacao = TipoTributacaoECF.Tributado;
                    }

                    // The reduction and relief fields are copied from the product in both
                    // branches, including the FF case.
                    itemVenda.PercentualReducaoICMS = itemVendido.ItemVenda.Produto.PercentualReducaoICMS;
                    itemVenda.MotivoDesoneracaoICMS = itemVendido.ItemVenda.Produto.MotivoDesoneracaoICMS;
                    itemVenda.PercentualICMSDesonerado = itemVendido.ItemVenda.Produto.PercentualICMSDesonerado;
                    itemVenda.PercentualFCPDesonerado = itemVendido.ItemVenda.Produto.PercentualFCPDesonerado;
                    itemVenda.PercentualReducaoBaseICMSDesoneradoProprio = itemVendido.ItemVenda.Produto.PercentualReducaoBaseICMSDesoneradoProprio;
                    itemVenda.CodigoBeneficioFiscal = itemVendido.ItemVenda.Produto.CodigoBeneficioFiscal;
                    // Same state rule as for fuel: registered customer address, then walk-in
                    // customer city, then company state.
                    CBSIBS cbsIbs = Produto.RecuperarCBSIBS(itemVendido.ItemVenda.Produto, (VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && VendaAtual.Cliente.EnderecoPrincipal != null && VendaAtual.Cliente.EnderecoPrincipal.Cidade != null) ? VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF : VendaAtual.ClienteAvulso != null && VendaAtual.ClienteAvulso.Cidade != null ? VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF);
                    if (cbsIbs != null)
                    {
                        itemVenda.CSTCBSIBS = cbsIbs.CST;
                        itemVenda.ClassTrib = cbsIbs.ClassificacaoTributaria;
                        itemVenda.PercentualCBS = cbsIbs.PerCBS;
                        itemVenda.PercentualIBSUF = cbsIbs.PerIBSEstadual;
                        itemVenda.PercentualIBSMun = cbsIbs.PerIBSMunicipal;
                    }
                    CBSIBSDiferido cbsIbsDiferido = Produto.RecuperarCBSIBSDiferido(itemVendido.ItemVenda.Produto, (VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && VendaAtual.Cliente.EnderecoPrincipal != null && VendaAtual.Cliente.EnderecoPrincipal.Cidade != null) ? VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF : VendaAtual.ClienteAvulso != null && VendaAtual.ClienteAvulso.Cidade != null ? VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF);
                    if (cbsIbsDiferido != null)
                    {
                        itemVenda.PercentualCBSDif = cbsIbsDiferido.PerCBSDif > 0 ? cbsIbsDiferido.PerCBSDif : 0;
                        itemVenda.PercentualIBSUFDif = cbsIbsDiferido.PerIBSEstadualDif > 0 ? cbsIbsDiferido.PerIBSEstadualDif : 0;
                        itemVenda.PercentualIBSMunDif = cbsIbsDiferido.PerIBSMunicipalDif > 0 ? cbsIbsDiferido.PerIBSMunicipalDif : 0;
                        itemVenda.PercentualCBSRed = cbsIbsDiferido.PerCBSRed > 0 ? cbsIbsDiferido.PerCBSRed : 0;
                        itemVenda.PercentualIBSUFRed = cbsIbsDiferido.PerIBSEstadualRed > 0 ? cbsIbsDiferido.PerIBSEstadualRed : 0;
                        itemVenda.PercentualIBSMunRed = cbsIbsDiferido.PerIBSMunicipalRed > 0 ? cbsIbsDiferido.PerIBSMunicipalRed : 0;
                    }

                    // Se for tributado, deve ser validado se o codigo da aliquota é valida de acordo com a impressora fiscal.
                    if (!ControleECF.Console)
                    {
                        if (tipoTributacao == TipoTributacaoECF.Tributado)
                        {
                            if (itemVenda.PercentualImposto > 0)
                            {
                                indiceAliquotaECF = ComunicacaoECF.ObterIndiceAliquota(itemVenda.PercentualImposto, false);
                                if (indiceAliquotaECF < 0)
                                    return new ResultadoMetodo(false, $"{itemVendido.ItemVenda.Produto.Id} - {itemVendido.ItemVenda.Produto.Descricao}\r\n\r\nEsse produto não pode ser vendido pois sua alíquota ({itemVenda.PercentualImposto}% ICMS) não existe na impressora fiscal.");
                            }
                            else
                                return new ResultadoMetodo(false, $"{itemVendido.ItemVenda.Produto.Id} - {itemVendido.ItemVenda.Produto.Descricao}\r\n\r\nEsse produto não pode ser vendido pois está definido como tributável mas não possui alíquota.\r\nPor favor, corrija o cadastro do produto.");
                        }
                    }
                }
            }            

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Preenchendo item venda");

            // The receipt is opened only on the first item. For a loss or own-consumption record,
            // the type is forced to ConsumoProprio first. If opening fails, a default result is
            // returned and no item is added.
            if (!VendaAtual.Iniciada)
            {
                if (RegistrandoOperacaoPerdaOuConsumoProprio)
                    tipoVenda = TiposVenda.ConsumoProprio;

                //Se a venda nao tiver sido iniciada, então, abrir o cupom fiscal.
                if (!abrirCupom(tipoVenda, tipoOrigemVenda, caixa))
                    return new ResultadoMetodo();
            }

            // The printer rate index is stored only when a lookup happened; otherwise the
            // ItemVenda keeps its own default.
            if (indiceAliquotaECF > -1)
                itemVenda.IndiceAliquotaECF = indiceAliquotaECF;

            itemVenda.Quantidade = itemVendido.Quantidade;
            itemVenda.PrecoUnitario = itemVendido.PrecoUnitario;
            itemVenda.TipoDescontoAcrescimo = itemVendido.ItemVenda.TipoDescontoAcrescimo;
            itemVenda.ValorDescontoAcrescimo = itemVendido.ItemVenda.ValorDescontoAcrescimo;
            itemVenda.PrecoEspecial = itemVendido.ItemVenda.PrecoEspecial;

            // The printer description starts from the wrapper text and may gain a nozzle prefix,
            // the meter reading, the attendant code and codes added by Fiscal.
            string descricaoItemEnvioECF = itemVendido.Descricao;

            //Troca a descricao da venda do ECF se e somente se for combustivel
            //Dessa forma, inclui o número do bico
            if (itemVendido.ItemVenda.Bico != null && itemVendido.ItemVenda.Bico.Id > 0)
                descricaoItemEnvioECF = "B" + itemVendido.ItemVenda.Bico.Id.ToString("00") + "-" + descricaoItemEnvioECF;

            //Colocar o encerrante no item da venda do cupom fiscal caso o perfil de imprimr encerrante seja S
            if (abastPendente != null && abastPendente.Combustivel != null &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilImprimirNumeroEncerranteCupom) == "s")
                descricaoItemEnvioECF = descricaoItemEnvioECF + " - Encerrante: " + abastPendente.EncerranteFinal.ToString("0.000");

            //Colocar informação do numero do funcionario na DescricaoItem
            if (abastPendente != null && abastPendente.Funcionario != null && abastPendente.Funcionario.Codigo > 0)
                descricaoItemEnvioECF = descricaoItemEnvioECF + " - ATEND:" + abastPendente.Funcionario.Codigo.ToString();

            // Define o tipo de venda do item de acordo com o tipo de venda do bico
            if (itemVendido.ItemVenda.Bico != null)
            {
                // The nozzle's sale type is cast directly to the back-office enum, so both enums
                // must keep matching values. Items without a nozzle count as shop sales.
                itemVenda.TipoVenda = (TiposVendaRetaguarda)itemVendido.ItemVenda.Bico.TipoVenda;
            }
            else
            {
                itemVenda.TipoVenda = TiposVendaRetaguarda.VendaLoja;
            }

            // Fiscal can change the description by ref, adding codes in front of it before it goes
            // to the printer.
            Fiscal.IncluirCodigosAntesDescricaoItemCupomFiscal(itemVendido, ref descricaoItemEnvioECF);

            // SmartPOS sales skip the printer and GT steps entirely, so ValorTotalLiquido stays as
            // the wrapper already holds it.
            if (!vendaSmartPos)
            {
                bool resetarDescAcrovDadosECF = false;

                if (tipoVenda != TiposVenda.VendaServicoRPS)
                {
                    //Chama a função que vende o ítem no ECFVenda.

                    //**** Todas as versões de cliente -telinha (com Impressora Fiscal em seu direito completo), exceto na Impressora Fiscal Virtual (Export/ECF/Base)
                    if (Sistema.VersaoClientePadraoNacional && CacheDados.ExecutandoAplicativoPDV && !ComunicacaoECF.Console)
                    {
                        //Caso exista algum desconto no item, e/ou caso a base de cálculo e/ou a alíquota venham diferentes do que a impressora fiscal desejaria (casos de combustíveis por exemplo),
                        // é realizado o cálculo do impacto no GT para essas situações, para poder informar à impressora fiscal, para então conseguir cruzar com o GT anterior e obter o GT atual corretamente.
                        // Pois nesses casos (de desconto, base de cálculo e/ou alíquotas divergentes), a impressora fiscal NÃO calcula o GT, e dessa forma, o sistema cálcula, informa à impressora fiscal,
                        // para que ela possa efetuar o cálculo e acumular no GT corretamente.
                        // Nos outros casos (nenhum desconto no item, alíquotas e BC dentro do que a impressora fiscal deseja, olhando para Sequencial), a própria impressora fiscal calcula e acumula no GT.
                        double valorImpactoNoGT = calcularValorImpactoGT_ECF(itemVenda, itemVendido);

                        Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF, Util.ToString(valorImpactoNoGT, "0.00", true), true);

                        resetarDescAcrovDadosECF = true;
                    }

                    // Se não leu antes do item ser vendido, então é lido o gt e há várias verificações posteriormente
                    // As mesmas verificações são feitas para todas as versões de cliente - telinha e impressora de pareamento com aplicativo.
                    if (ultimoGT <= 0)
                        ComunicacaoECF.ObterGT(out ultimoGT);

                    // The result is stored in the shared retornoECF; only the POS WiFi app checks
                    // it here and stops on failure.
                    retornoECF = ControleECF.Realizar(new VendaItem { Codigo = itemVendido.Codigo, Descricao = descricaoItemEnvioECF, PercentualAliquota = itemVenda.PercentualImposto, IndiceAliquotaECF = indiceAliquotaECF, DescontoAcrescimo = itemVenda.ValorDescontoAcrescimo, Quantidade = itemVenda.Quantidade, TipoDescontoAcrescimo = itemVenda.TipoDescontoAcrescimo, TipoImposto = tipoImposto, TipoTributacao = tipoTributacao, UnidadeMedida = itemVendido.SiglaUnidadeMedida, ValorUnitario = itemVenda.PrecoUnitario }, true);

                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível registrar a venda do item na impressora fiscal.", false))
                            return new ResultadoMetodo();
                }
                else
                {
                    //**** Todas as versões de cliente -telinha (com Impressora Fiscal em seu direito completo), exceto na Impressora Fiscal Virtual (Export/ECF/Base)
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF, 0, true);
                }

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Tracert, "Vai ler GT");

                //**** Todas as versões de cliente -telinha (com Impressora Fiscal em seu direito completo), exceto na Impressora Fiscal Virtual (Export/ECF/Base)
                double novoGT;
                // The GT after the send is read so the item's value can be taken from the
                // difference.
                ComunicacaoECF.ObterGT(out novoGT);

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Tracert, $"Leu GT: {novoGT.ToString("0.00")}");

                #region Calcular o valor do item

                double COO = 0;

                // The difference is used only when both readings are positive. For example,
                // 1000.00 before and 1025.50 after gives 25.50. A difference of zero or less, or
                // above 10000, triggers one re-read of the later GT. RPS sales skip the re-read.
                if (novoGT > 0 && ultimoGT > 0)
                {
                    COO = Math.Round(novoGT - ultimoGT, 2);
                    if ((COO <= 0 || COO > 10000) && tipoVenda != TiposVenda.VendaServicoRPS)
                    {
                        Util.GerarLog(TiposLog.Tracert, $"O GT lido é provavelmente incorreto! GT antes da venda do item: {ultimoGT:0.00} e GT após a venda do item: {novoGT:0.00}");
                        ComunicacaoECF.ObterGT(out novoGT);
                        COO = Math.Round(novoGT - ultimoGT, 2);
                        Util.GerarLog(TiposLog.Tracert, $"Nova leitura do GT: {novoGT:0.00}");
                    }
                }

                //Definir o valor total líquido do item de venda
                itemVendido.ValorTotalLiquido = definirValorTotalLiquidoItemVenda(COO, itemVenda, itemVendido, tipoVenda);

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Tracert, "Verificou valor total do item");

                #endregion

                // When the printer returns no GT on the national client, the new GT is built by
                // hand from the last known GT (or the control file's GT when none is known) plus
                // the item total. For example, 1000.00 plus 25.50 with a 2.00 surcharge gives
                // 1027.50.
                if (novoGT <= 0 && !ComunicacaoECF.Console && Sistema.VersaoClientePadraoNacional)
                {
                    double GTAtualNoArqDat = ultimoGT;
                    if (GTAtualNoArqDat <= 0)
                    {
                        string dataECF;
                        List<string> listaVendasECF;
                        Fiscal.LerDadosArquivoControleECF(out dataECF, out listaVendasECF, out GTAtualNoArqDat);
                    }
                    // Definir o sub total manualmente.
                    novoGT = Math.Round(GTAtualNoArqDat + itemVendido.ValorTotalLiquido, 2);

                    if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                        novoGT = Math.Round(novoGT + itemVenda.ValorDescontoAcrescimo, 2);
                }

                // The new GT becomes the baseline for the next item's difference and is saved to
                // the GT control.
                ultimoGT = novoGT;

                Fiscal.AtualizarControleTotalizadorGeralECF(ultimoGT);

                if (resetarDescAcrovDadosECF)
                {
                    //**** Todas as versões de cliente -telinha (com Impressora Fiscal em seu direito completo), exceto na Impressora Fiscal Virtual (Export/ECF/Base)
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ValorImpactoGT_ECF, 0, true);
                }
            }

            #region Tratar Desconto e Acrescimo

            // The signed value stores a surcharge as negative and a discount as positive. For
            // example, a surcharge of 2.00 becomes -2.00, and no adjustment gives null.
            if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Nenhum)
                itemVendido.ValorDescontoAcrescimoComSinal = null;
            else if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                itemVendido.ValorDescontoAcrescimoComSinal = itemVenda.ValorDescontoAcrescimo * -1;
            else
                itemVendido.ValorDescontoAcrescimoComSinal = itemVenda.ValorDescontoAcrescimo;

            #endregion

            //Agora, insere o item na venda, baixa o estoque e calcula os percentuais.
            //O numero do item é obtido de acordo com o numero de itens que a venda atual possui.
            itemVendido.Numero = VendaAtual.Itens.Count + 1;

            itemVenda.AbastecimentoAutomacao = itemVendido.ItemVenda.AbastecimentoAutomacao;
            itemVenda.Combustivel = itemVendido.ItemVenda.Combustivel;
            itemVenda.Bico = itemVendido.ItemVenda.Bico;
            itemVenda.NumeroItem = (short)itemVendido.Numero;
            itemVenda.Produto = itemVendido.ItemVenda.Produto;
            itemVenda.Servico = itemVendido.ItemVenda.Servico;
            itemVenda.ValorTotal = itemVendido.ValorTotalLiquido;
            itemVenda.IdItemPreContaOrigem = itemVendido.ItemVenda.IdItemPreContaOrigem;
            itemVenda.IdLocalEstoque = itemVendido.ItemVenda.IdLocalEstoque;
            itemVenda.Situacao = SituacoesItemVenda.Registrado;
            itemVenda.ItemCanceladoNaPreConta = itemVendido.ItemVenda.ItemCanceladoNaPreConta;
            itemVenda.OrigemPreContaExterna = itemVendido.ItemVenda.OrigemPreContaExterna;
            itemVenda.IntegradorPreConta = itemVendido.ItemVenda.IntegradorPreConta;
            itemVenda.NumeroAtendimento = NumeroAtendimentoAtual;
            itemVenda.ValorISSRetido = itemVendido.ItemVenda.ValorISSRetido;
            itemVenda.EncerranteAbastecimentoSemAutomacao = itemVendido.ItemVenda.EncerranteAbastecimentoSemAutomacao;
            itemVenda.ModoIdentificacaoEntidadeItemVenda = itemVendido.ItemVenda.ModoIdentificacaoEntidadeItemVenda;
            // The accounting account depends on the filled item and the current sale, so it is set
            // after the item fields are copied.
            itemVenda.IdContaContabil = definirIdContaContabilItemVenda(itemVenda, VendaAtual);

            // DadosProximoItemVenda carries settings prepared for the next item: credit blocks and
            // the default attendant. It is created empty when missing.
            if (DadosProximoItemVenda == null)
                DadosProximoItemVenda = new ItemVenda();

            itemVenda.BloquearPagamentoCreditoPrazo = DadosProximoItemVenda.BloquearPagamentoCreditoPrazo;
            itemVenda.BloquearPagamentoCreditoCheque = DadosProximoItemVenda.BloquearPagamentoCreditoCheque;
            itemVenda.PrecoFaturamento = itemVendido.ItemVenda.PrecoFaturamento;
            
            // In the PDA app, the terminal number is offset by 2000. For example, terminal 3 is
            // stored as 2003. Other apps keep the number given on the item.
            if (CacheDados.ExecutandoAplicativoPDA)
                itemVenda.NumeroTerminal = (short)(Sistema.NumeroTerminal + 2000);
            else
                itemVenda.NumeroTerminal = itemVendido.ItemVenda.NumeroTerminal;

            // The default attendant is saved before the override below, so it carries over to the
            // next item.
            Data.Funcionario atendentePadraoAtual = DadosProximoItemVenda.Atendente;

            // Attendant priority: the fueling's attendant, then the attendant of an item that came
            // from a pre-account, then the default attendant.
            if (abastPendente != null && abastPendente.Funcionario != null && abastPendente.Funcionario.Id > 0)
                itemVenda.Atendente = abastPendente.Funcionario;
            else if (itemVendido.ItemVenda.IdItemPreContaOrigem > 0 && itemVendido.ItemVenda.Atendente != null && itemVendido.ItemVenda.Atendente.Id > 0)
                itemVenda.Atendente = itemVendido.ItemVenda.Atendente;
            else
                itemVenda.Atendente = DadosProximoItemVenda.Atendente;

            // With no attendant, the identification mode falls back to CodigoProprietario.
            itemVenda.ModoIdentificacaoAtendente = itemVenda.Atendente != null ? itemVenda.Atendente.ModoIdentificacaoPessoa : ModosIdentificacaoPessoa.CodigoProprietario;
            itemVenda.Venda = VendaAtual;
            itemVenda.CodigoMix = itemVendido.ItemVenda.CodigoMix;
            
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Tracert, "Vai adicionar o item à venda");

            // The item is added together with its pending fueling, so the sale can link the
            // fueling to this item.
            Venda.AdicionarItem(VendaAtual, itemVenda, abastPendente);
            // The wrapper now points to the finished ItemVenda, so the loyalty step and the grid
            // see the stored values.
            itemVendido.ItemVenda = itemVenda;

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Executar Operacoes Durante a Venda");

            GerenciadorProgramasFidelidade.ExecutarOperacoesDuranteVenda(itemVendido.ItemVenda);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Tracert, "Adicionou item à venda");

            // The grid list is created on first use and is never filled in the POS WiFi app.
            if (apresentarGridItensVendidos && !CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                if (ListaItensGrid == null)
                    ListaItensGrid = new List<ItemVendaResumido>();

                ListaItensGrid.Add(itemVendido);
            }

            // The next item starts with the same default attendant and that attendant's
            // identification mode. Credit blocks are reset to their defaults.
            DadosProximoItemVenda = new ItemVenda { Atendente = atendentePadraoAtual, ModoIdentificacaoAtendente = atendentePadraoAtual != null ? atendentePadraoAtual.ModoIdentificacaoPessoa : ModosIdentificacaoPessoa.CodigoProprietario };

            return new ResultadoMetodo(true);
        }

        #endregion

        #endregion
    }
}
