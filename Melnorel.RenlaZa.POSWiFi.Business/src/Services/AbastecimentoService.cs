/*
 * Gives the terminals a paged view of pending fuellings and undoes fuelling reservations held by
 * pre-sale carts (PreConta). One path pages the pending fuellings for a numeroBico and maps each
 * into the terminal's Fuelling shape. The other two paths release reservations: each returns the
 * linked AbastecimentoPendente to Valido with NumeroPDV and IdVenda zeroed, marks cart items
 * Cancelado and queues every change as a ComandoBD. The queued changes are committed together
 * through DAO.ExecutarComandosTransacionados. Both paths rely on the shared Sistema.Sessao
 * NHibernate session and the DAO helpers.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using PreConta = Melnorel.RenlaZa.Data.PreConta;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class AbastecimentoService
    {
        #region Methods

        /// <summary>
        /// Pages the pending fuellings for numeroBico and converts each into a Fuelling. It returns
        /// null instead of an empty response when the requested page holds no rows, so callers must
        /// handle null.
        /// </summary>
        public SmartPOS.FuellingResponse ObterAbastecimentosSmartPOS(int numeroBico, string serial, int page, int limit) 
        {
            String nomeVendedorAbastecimento = String.Empty;
            List<SmartPOS.Fuelling> listFuelling = new List<SmartPOS.Fuelling>();

            // Operacao supplies the pending list, and Paginate cuts out the rows for page and
            // limit along with the NextPage and PrevPage values copied below.
            Pagination<AbastecimentoPendente> resultado = Melnorel.RenlaZa.Util.Paginate(Operacao.ObterAbastecimentosPendentes(numeroBico, out nomeVendedorAbastecimento), page, limit);

            if (resultado.List != null && resultado.List.Count() > 0)
            {
                foreach (var abast in resultado.List)
                {
                    POSWiFi.Business.SmartPOS.FuellingResponse respAbastecimento = new SmartPOS.FuellingResponse();
                    SmartPOS.Fuelling fuelling = new POSWiFi.Business.SmartPOS.Fuelling();

                    fuelling.FuelPumpId = abast.Bico.Id.ToString();
                    fuelling.Id = abast.Id;
                    fuelling.Datetime = abast.DataHoraAutomacao.ToString("yyyy-MM-dd HH:mm:ss");
                    fuelling.Quantity = abast.Quantidade;
                    fuelling.UnitPrice = abast.PrecoUnitario;
                    fuelling.Subtotal = abast.ValorTotal;
                    // Discount carries the computed discount/surcharge value, Addition is always
                    // 0, and Total comes from the recalculated total, not from Subtotal.
                    fuelling.Discount = abast.ValorDescontoAcrescimoCalculado;
                    fuelling.Addition = 0;
                    fuelling.Total = abast.ValorTotalRecalculado;

                    // A fuelling with no ClienteConveniado reports CustomerId 0.
                    fuelling.CustomerId = abast.ClienteConveniado != null ? abast.ClienteConveniado.Id : 0;

                    // The salesman fields keep their defaults when no Funcionario is linked or its
                    // Id is not positive.
                    if (abast.Funcionario != null && abast.Funcionario.Id > 0)
                    {
                        fuelling.SalesmanId = abast.Funcionario.Id;
                        fuelling.SalesmanCode = abast.Funcionario.Codigo;
                        fuelling.SalesmanName = abast.Funcionario.Nome;
                    }
                    
                    fuelling.Product = new SmartPOS.ProductFuelling();
                    // Looked up again for every fuelling using the terminal serial.
                    fuelling.Product.RequestSalesman = SmartPOSService.isPrmSmartSolicitaAtendenteAtivo(serial);

                    fuelling.Product.Unit = abast.SiglaUnidadeMedida;
                    fuelling.Product.UnitPrice = abast.PrecoUnitario;


                    // Fuel takes priority: Type C applies when Combustivel has a positive Id,
                    // otherwise Type M applies when Produto does. With neither, Product keeps only
                    // Unit, UnitPrice and RequestSalesman. Shortname falls back to the full
                    // description when the abbreviation is blank or whitespace.
                    if (abast.Combustivel.Id > 0)
                    {
                        fuelling.Product.Id = abast.Combustivel.Id;
                        fuelling.Product.Code = abast.Combustivel.Id.ToString();
                        fuelling.Product.Name = abast.Combustivel.Descricao;
                        fuelling.Product.Shortname = !Util.IsNullOrTrimEmpty(abast.Combustivel.Abreviacao) ? abast.Combustivel.Abreviacao : abast.Combustivel.Descricao;
                        fuelling.Product.Type = "C";
                    }
                    else if (abast.Produto.Id > 0)
                    {
                        fuelling.Product.Id = abast.Produto.Id;
                        fuelling.Product.Code = abast.Produto.Id.ToString();

                        string codigoGtin = string.Empty;
                        var listCod = new List<string>();

                        // Picks the first GTIN-flagged barcode and gathers every other code into
                        // listCod.
                        if (!Util.IsNullOrEmpty(abast.Produto.CodigosBarras))
                        {
                            if (abast.Produto.CodigosBarras.Any(c => c.PadraoGTIN))
                            {
                                codigoGtin = abast.Produto.CodigosBarras.First(c => c.PadraoGTIN).CodigoBarra;
                            }

                            listCod = abast.Produto.CodigosBarras.Where(c => c.CodigoBarra != codigoGtin).Select(c => c.CodigoBarra).ToList();
                        }

                        fuelling.Product.Name = abast.Produto.Descricao;
                        fuelling.Product.Shortname = !Util.IsNullOrTrimEmpty(abast.Produto.DescricaoAbreviada) ? abast.Produto.DescricaoAbreviada : abast.Produto.Descricao;
                        fuelling.Product.Type = "M";
                    }

                    listFuelling.Add(fuelling);
                }

                return new SmartPOS.FuellingResponse()
                {
                    Fuellings = listFuelling,
                    NextPage = resultado.NextPage,
                    PrevPage = resultado.PrevPage
                };
            }
            else
                return null;
        }

        /// <summary>
        /// Cancels a whole cart. It throws when the database connection cannot be validated, then
        /// releases every reserved fuelling and item through
        /// liberarAbastecimentosReservadosPorPreConta, then marks the cart CarrinhoCancelado and
        /// saves it.
        /// </summary>
        public void LiberarTodosAbastecimentosPreConta(int terminal, PreConta preConta)
        {
            if (!Sistema.ValidaConexaoBancoDados())
                throw new Exception("Não foi possível validar conexão com banco de dados");

            // That helper already commits the cart once with Itens set to null; the status change
            // below is persisted by a second, separate save.
            liberarAbastecimentosReservadosPorPreConta(preConta);

            preConta.Situacao = Data.Enum.SituacoesVenda.CarrinhoCancelado;


            DAO.Salvar(preConta);
        }

        /// <summary>
        /// Releases one fuelling from a cart and reports success as a bool instead of throwing.
        /// Every change is queued and committed together at the end, so any exception before that
        /// point returns false with nothing written.
        /// </summary>
        public bool LiberarAbastecimentoPreConta(AbastecimentoPendente abastecimento, PreConta preConta, int terminal)
        {
            try
            {
                // SingleOrDefault throws if two fuel items point at the same fuelling; the catch
                // then turns that into false.
                var itemPreContacombustivel = preConta.Itens.Where(x => (x.Combustivel != null) && (x.AbastecimentoPendente.Id == abastecimento.Id)).SingleOrDefault();

                List<ComandoBD> comandos = new List<ComandoBD>();

                if (itemPreContacombustivel != null)
                {
                    // An item already Cancelado is not queued again, but its fuelling reservation
                    // is still released below.
                    if (itemPreContacombustivel.Situacao != Data.Enum.SituacoesItemVenda.Cancelado)
                    {
                               CacheDados.gravaLogSmartPos(String.Format("SmartPOS/SmartPOSController/fuelpump/fuelling/fuellingId/order/orderId - Liberando o abastecimento reservado id: {0}", itemPreContacombustivel.AbastecimentoPendente.Id));

                        itemPreContacombustivel.Situacao = Data.Enum.SituacoesItemVenda.Cancelado;
                        itemPreContacombustivel.PreConta = null;
                        comandos.Add(new ComandoBD(itemPreContacombustivel, TipoComandoBD.Atualizar));
                    }

                    liberarReservaAbastecimento(itemPreContacombustivel.AbastecimentoPendente.Id, terminal, ref comandos);
                }


                // Only the other fuel items decide the cart's state; non-fuel items are ignored
                // here. If none of them is still Valido, including when there are none, the cart
                // becomes CarrinhoCancelado; otherwise its net total is recomputed. Example:
                // released fuel 50.00, remaining fuel 30.00 Valido and product 20.00 Valido give
                // ValorTotalLiquido 50.00.
                if (verificarTodosItensCancelados(preConta.Itens.Where(x => (x.Id != itemPreContacombustivel.Id) && (x.Combustivel != null)).ToList()))
                {
                    preConta.Situacao = Data.Enum.SituacoesVenda.CarrinhoCancelado;
                    comandos.Add(new ComandoBD(preConta, TipoComandoBD.Atualizar));
                }
                else
                {
                    preConta.ValorTotalLiquido = valorTotalItensValidos(preConta);
                    comandos.Add(new ComandoBD(preConta, TipoComandoBD.Atualizar));
                }


                if (comandos.Count > 0)
                    DAO.ExecutarComandosTransacionados(comandos);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Sums ValorTotal over items whose Situacao is exactly Valido; every other status adds
        /// nothing, and a cart without items gives 0.
        /// </summary>
        private double valorTotalItensValidos(PreConta preConta)
        {
            double valorTotal = 0;

            foreach (ItemPreConta item in preConta.Itens)
            {
                if (item.Situacao == Data.Enum.SituacoesItemVenda.Valido)
                    valorTotal += item.ValorTotal;
            }

            return valorTotal;
        }

        /// <summary>
        /// Returns false at the first Valido item; any other status counts as cancelled, and an
        /// empty list returns true.
        /// </summary>
        private bool verificarTodosItensCancelados(List<ItemPreConta> itens)
        {
            foreach (ItemPreConta item in itens)
            {
                if (item.Situacao == Data.Enum.SituacoesItemVenda.Valido)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the fuelling from the shared session and makes it available again by setting it to
        /// Valido and resetting NumeroPDV and IdVenda to 0. It only queues the save in comandos,
        /// and the caller commits it.
        /// </summary>
        private void liberarReservaAbastecimento(int fuellingID, int terminal, ref List<ComandoBD> comandos)
        {
            AbastecimentoPendente abastecimento = Sistema.Sessao.QueryOver<AbastecimentoPendente>().Where(a => a.Id == fuellingID).SingleOrDefault();

            abastecimento.Situacao = Data.Enum.SituacoesAbastecimentoPendente.Valido;
            abastecimento.NumeroPDV = 0;
            abastecimento.IdVenda = 0;

            comandos.Add(new ComandoBD(abastecimento, TipoComandoBD.Atualizar));
        }

        /// <summary>
        /// Releases every reservation held by the cart and cancels all its items in one
        /// transaction. The first pass must run before the second because the second clears each
        /// item's AbastecimentoPendente link, which the first pass reads.
        /// </summary>
        private void liberarAbastecimentosReservadosPorPreConta(PreConta preConta)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();

            foreach (ItemPreConta itemPreConta in preConta.Itens)
            {
               AbastecimentoPendente abastecimento = new AbastecimentoPendente();
                if (itemPreConta.AbastecimentoPendente != null)
                { 
                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + String.Format("SmartPOS/AbastecimentoService/liberarAbastecimentosReservadosPorPreConta - Abastecimento pendente: {0}", itemPreConta.AbastecimentoPendente.Id));

                    try
                    {
                        abastecimento = DAO.RecuperarUnico<AbastecimentoPendente>(itemPreConta.AbastecimentoPendente.Id);
                    }
                    catch (Exception ex)
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + String.Format("SmartPOS/AbastecimentoService/liberarAbastecimentosReservadosPorPreConta - Erro ao recuperar o abastecimento pendente: {0}", itemPreConta.AbastecimentoPendente.Id));
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/AbastecimentoService/liberarAbastecimentosReservadosPorPreConta - Exception: " + ex.Message);
                        throw;
                    }
                }
                else
                {
                    continue;
                }

                if (abastecimento != null)
                {
                    abastecimento.Situacao = Melnorel.RenlaZa.Data.Enum.SituacoesAbastecimentoPendente.Valido;
                    abastecimento.NumeroPDV = 0;
                    abastecimento.IdVenda = 0;

                    itemPreConta.Situacao = Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Cancelado;

                    comandos.Add(new ComandoBD(abastecimento, TipoComandoBD.Salvar));
                    comandos.Add(new ComandoBD(itemPreConta, TipoComandoBD.Salvar));

                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/AbastecimentoService/LiberarAbastecimentosReservadosPorPreConta - liberando reserva abastecimento pendente id: " + abastecimento.Id);
                }
            }

            // Second pass: every item, linked to a fuelling or not, is detached from the cart,
            // unlinked from its fuelling and set Cancelado in both the enum and the numeric status
            // fields. Items from the first pass are queued a second time with these changes.
            foreach (ItemPreConta itemPreConta in preConta.Itens)
            {
                itemPreConta.PreConta = null;
                itemPreConta.AbastecimentoPendente = null;
                itemPreConta.Situacao = Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Cancelado;
                itemPreConta.SituacaoNumerica = (int)Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Cancelado;
                comandos.Add(new ComandoBD(itemPreConta, TipoComandoBD.Salvar));
            }

            // The cart is saved with no item collection after every item has been queued
            // individually.
            preConta.Itens = null;

            comandos.Add(new ComandoBD(preConta, TipoComandoBD.Salvar));

            if (!Util.IsNullOrEmpty(comandos))
                DAO.ExecutarComandosTransacionados(comandos, Sistema.Sessao, false);
        }

        #endregion
    }
}
