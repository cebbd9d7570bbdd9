/*
 * Handles a terminal's pre-sale: it loads a PreVendaTEF, reserves a fuel dispense for it, and
 * turns a validated pending dispense into a saved pre-sale item. It also releases reservations by
 * putting each pending dispense back to Aguardando with NumeroPDV and IdVenda set to 0 and
 * unlinking it from its item. Release writes are collected as ComandoBD entries and sent in one
 * call to DAO.ExecutarComandosTransacionados, so the item and dispense updates go through
 * together. Expected failures reach the caller through out messages or a false or null result, not
 * through exceptions.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class PreVendaService
    {
        public PreVendaTEF ObterPreVendaTEF(int id)
        {
            return DAO.RecuperarUnico<PreVendaTEF>(id);
        }

        /// <summary>
        /// Returns null when validation rejects the dispense, leaving the out messages set by the
        /// validator. Otherwise it builds the item, adds it to the pre-sale and saves the pre-sale
        /// before returning the item.
        /// </summary>
        public ItemPreVendaTEF AdicionarItemPreVenda(PreVendaTEF preVendaTEF, AbastecimentoPendente abastecimentoPendente, int numeroTerminal, out string mensagemParaTerminal, out string mensagemInconsistencia)
        {
            // A fresh Venda with origin PreVenda is only a working object for validation and item
            // creation and is not saved here.
            Venda venda = new Venda(TiposOrigemVenda.PreVenda, "");
            // Filled by the validator and passed on to item creation, so creation must follow a
            // successful validation.
            double quantidadeProdutoOutrasVendas;
            if (!Operacao.ValidarAbastecimentoSelecionadoPOSTEF(
                                     numeroTerminal,
                                     abastecimentoPendente,
                                     venda,
                                    out quantidadeProdutoOutrasVendas,
                                    out mensagemParaTerminal,
                                    out mensagemInconsistencia))
            {
                return null;
            }

            ItemPreVendaTEF itemPreVenda = Operacao.CriarItemPreVendaTEF(abastecimentoPendente,
                                                                         venda,
                                                                         quantidadeProdutoOutrasVendas);

            // The venda is passed by ref, so this call can replace it. It is not read again after
            // this point.
            Operacao.AdicionarItemPreVenda(
                preVendaTEF,
                ref venda,
                itemPreVenda);
            // Saving comes after the add, so the stored pre-sale includes the new item.
            Operacao.SalvarPreVendaTEF(preVendaTEF, true, false);

            return itemPreVenda;
        }

        /// <summary>
        /// Passes the current PDV id from Sistema. The pending dispense returned through the out
        /// parameter is dropped, and the caller gets only the pre-sale and the two messages.
        /// </summary>
        public PreVendaTEF ReservarAbastecimento(int abastecimentoID, int numeroTerminal, out string mensagemParaTerminal, out string mensagemInconsistencia)
        {
            AbastecimentoPendente abastecimentoPendente;

            PreVendaTEF preVendaTEF = Operacao.RegistrarAbastecimentoSelecionadoPOSTEF(Sistema.PDV.Id, 
                                                                                        numeroTerminal, 
                                                                                        true,
                                                                                        true, 
                                                                                        abastecimentoID, 
                                                                                        "", 
                                                                                        "",
                                                                                        out abastecimentoPendente,
                                                                                        out mensagemParaTerminal, 
                                                                                        out mensagemInconsistencia);
            return preVendaTEF;
        }

        /// <summary>
        /// Releases every dispense that is linked to any item of the pre-sale. When no item is
        /// linked, the database is not called.
        /// </summary>
        public void LiberaAbastecimentosReservadosPreVendaTef(PreVendaTEF preVendaTEF)
        {
            List<ComandoBD> comandosExecucao = new List<ComandoBD>();
            foreach (ItemPreVendaTEF itemPreVendaTEF in preVendaTEF.Itens)
            {
                // An id of 0 or less counts as "no reserved dispense", so such items are skipped.
                if (itemPreVendaTEF.AbastecimentoAutomacao != null && itemPreVendaTEF.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                {
                    AbastecimentoPendente abastecimentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(itemPreVendaTEF.AbastecimentoAutomacao.IdAbastecimentoPendente);
                    abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Aguardando;
                    abastecimentoPendente.NumeroPDV = 0;
                    abastecimentoPendente.IdVenda = 0;
                    // The dispense reset and the item unlink are queued as a pair, so both are
                    // committed in the same transaction.
                    comandosExecucao.Add(new ComandoBD(abastecimentoPendente, TipoComandoBD.SalvarOuAlterar));

                    itemPreVendaTEF.AbastecimentoAutomacao = null;
                    comandosExecucao.Add(new ComandoBD(itemPreVendaTEF, TipoComandoBD.SalvarOuAlterar));
                }
            }
            if(!Util.IsNullOrEmpty(comandosExecucao))
                DAO.ExecutarComandosTransacionados(comandosExecucao);
        }

        /// <summary>
        /// Releases a single dispense from a pre-sale. It returns false with a message when the
        /// dispense, the pre-sale or a matching item is missing, and in those cases nothing is
        /// written.
        /// </summary>
        public bool LiberarReservaAbastecimentoItemPreVenda(int abastecimentoID, int preVendaID, out string mensagem)
        {
            mensagem = "";
            AbastecimentoPendente abastecimentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(abastecimentoID);
            if (abastecimentoPendente == null)
            {
                mensagem = "Abastecimento não encontrado";
                return false;
            }
            PreVendaTEF preVendaTEF = ObterPreVendaTEF(preVendaID);
            if (preVendaTEF == null)
            {
                mensagem = "Pré Venda não encontrada";
                return false;
            }
            List<ComandoBD> comandosExecucao = new List<ComandoBD>();

            bool itemEncontrado = false;
            foreach (ItemPreVendaTEF itemPreVendaTEF in preVendaTEF.Itens)
            {
                if (itemPreVendaTEF.AbastecimentoAutomacao != null && itemPreVendaTEF.AbastecimentoAutomacao.IdAbastecimentoPendente == abastecimentoID)
                {
                    itemEncontrado = true;
                    itemPreVendaTEF.AbastecimentoAutomacao = null;
                    comandosExecucao.Add(new ComandoBD(itemPreVendaTEF, TipoComandoBD.SalvarOuAlterar));
                    // Only the first item linked to this dispense is unlinked.
                    break;
                }
            }
            if (!itemEncontrado)
            {
                mensagem = "Não encontrado item da pre venda";
                return false;
            }

            // The dispense is reset only after a linked item was found, so no dispense is freed
            // while its item stays linked.
            abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Aguardando;
            abastecimentoPendente.NumeroPDV = 0;
            abastecimentoPendente.IdVenda = 0;
            comandosExecucao.Add(new ComandoBD(abastecimentoPendente, TipoComandoBD.SalvarOuAlterar));

            DAO.ExecutarComandosTransacionados(comandosExecucao);

            return true;
        }
    }
}
