/*
 * Keeps sales and fuelings in the database, building a list of Data.ComandoBD objects in each
 * method and handing the whole list to DAO.ExecutarComandosTransacionados at once. AdicionarItem
 * adds an item to an open sale, marks any automation or pending fueling it covers, and then
 * adjusts product stock after the batch has run. Salvar persists the sale with its fiscal document
 * and loyalty points, and SalvarVendaLancamentoManual does the same for manually entered sales.
 * SalvarNotaFiscalCupomPendente creates pending and automation fueling records for each note item.
 * DesfazerReservaAbastecimentoParaVenda returns reserved fuelings to the waiting state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// The sale inherits each item's payment blocks but never loses them here, because a flag
        /// is only ever set to true, so one blocked item blocks the whole sale. Commands run in
        /// this order: automation fueling, pending fueling, item insert, sale update, meter
        /// reading, tank movement. Product stock is changed only after that batch has run.
        /// </summary>
        public static void AdicionarItem(Data.Venda venda, Data.ItemVenda itemVenda, Data.AbastecimentoPendente abastPendente)
        {
            if (itemVenda.BloquearPagamentoCreditoPrazo)
                venda.BloquearPagamentoCreditoPrazo = true;
            if (itemVenda.BloquearPagamentoCreditoCheque)
                venda.BloquearPagamentoCreditoCheque = true;
            venda.Itens.Add(itemVenda);
            // The item value is added to the net total only when not running the POS WiFi app and
            // profile PFL463 is not 1. int.Parse throws if the profile value is not an integer
            // text.
            if (!(Data.CacheDados.ExecutandoAplicativoPOSWiFi || int.Parse(Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PFL463_InclusaoItensNaoAcumuladosNoTotalVendaLiquida)) == 1))
                venda.ValorTotalLiquido += itemVenda.ValorTotal;
            // Rounding to two decimals runs even when nothing was added, so the stored total never
            // keeps more than two decimals.
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido, 2);
            itemVenda.Venda = venda;
            itemVenda.ItemRecemInclusoOuAlterado = true;
            // A service item with a positive Id makes the ISS retention of the whole sale be
            // recalculated.
            if (itemVenda.Servico is not null && itemVenda.Servico.Id > 0)
                NFSe.RecalcularRetencaoISSVenda(venda);
            var comandos = new List<Data.ComandoBD>();
            if (itemVenda.AbastecimentoAutomacao is not null)
            {
                // On the PDA app the automation fueling keeps its situation and fiscal number, but
                // its hash is still regenerated and the record saved.
                if (!Data.CacheDados.ExecutandoAplicativoPDA)
                {
                    itemVenda.AbastecimentoAutomacao.Situacao = Data.Enum.SituacoesAbastecimentoAutomacao.Baixado;
                    itemVenda.AbastecimentoAutomacao.NumeroDocumentoFiscal = venda.NumeroCOO;
                }
                // The hash is generated after Situacao and NumeroDocumentoFiscal are set, so it is
                // computed from the updated values.
                itemVenda.AbastecimentoAutomacao.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemVenda.AbastecimentoAutomacao);
                comandos.Add(new Data.ComandoBD() { Objeto = itemVenda.AbastecimentoAutomacao, TipoComando = Data.TipoComandoBD.Salvar });
            }

            if (abastPendente is not null)
            {
                // The pending fueling is linked to the automation record only when that record
                // points back to a pending fueling (IdAbastecimentoPendente > 0). This link is set
                // in memory even on PDA.
                if (itemVenda.AbastecimentoAutomacao is not null && itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                    abastPendente.AbastecimentoAutomacao = itemVenda.AbastecimentoAutomacao;

                // On the PDA app the pending fueling is not written at all. Elsewhere it is closed
                // with this terminal and the sale Id.
                if (!Data.CacheDados.ExecutandoAplicativoPDA)
                {
                    abastPendente.Situacao = Data.Enum.SituacoesAbastecimentoPendente.BaixadoOuRetirado;
                    abastPendente.NumeroPDV = Sistema.NumeroTerminal;
                    abastPendente.IdVenda = venda.Id;
                    comandos.Add(new Data.ComandoBD() { Objeto = abastPendente, TipoComando = Data.TipoComandoBD.Salvar });
                }
            }
            // BAIXA DE ESTOQUE DO PRODUTO REFERENTE À ITEMVENDA

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.TL1_Trace, "Vai preparar atualização de estoque");

            // Stays null unless a stock location is resolved below. It is later passed to
            // AlterarEstoqueProduto, as are the kit components.
            Data.EstoqueProdutoLocal localEstoqueProdAtend = null;
            System.Collections.Generic.List<Data.Componente> componentes = null;
            if (itemVenda.Produto is not null && itemVenda.Produto.Id > 0)
            {
                // Components are only fetched for kit products that declare at least one
                // component. Otherwise componentes stays null and the single-product path below is
                // taken.
                if (itemVenda.Produto.TipoKitProdutos != Data.Enum.TiposKitProdutos.Nenhum && itemVenda.Produto.QuantidadeComponentes > 0)
                    componentes = Produto.RecuperarComponentes(itemVenda.Produto);

                if (Util.IsNullOrEmpty(componentes))
                {
                    // Items coming from a pre-account use the location already stored on the item.
                    // Only other items consult profile PFL226 to find the location tied to the
                    // attendant.
                    if (itemVenda.IdItemPreContaOrigem > 0)
                    {
                        // Recupera o Id do Local de Estoque de onde foi retirado o item na Pré-Conta.
                        if (itemVenda.IdLocalEstoque > 0)
                            localEstoqueProdAtend = Produto.ConsultarEstoqueAtualPorLocalEstoque(itemVenda.Produto.Id, itemVenda.IdLocalEstoque);
                    }

                    else if (Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PFL226_IntegraEstoqueProduto_EstoqueAtendente) == "s")
                    {
                        localEstoqueProdAtend = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemVenda.Produto, itemVenda.Atendente);
                    }

                    // The resolved location Id is written back to the item before the item is
                    // inserted, so the stored item records it.
                    if (localEstoqueProdAtend is not null && localEstoqueProdAtend.LocalEstoque is not null && localEstoqueProdAtend.LocalEstoque.Id > 0)
                        itemVenda.IdLocalEstoque = localEstoqueProdAtend.LocalEstoque.Id;
                }
                else
                {
                    // SE FOR UM KIT DE PRODUTOS E ELA TIVER COMPONENTES, ENTÃO VAI BAIXAR O ESTOQUE DOS COMPONENTES    
                    itemVenda.ItemVendaReferenteKitProdutos = true;
                }
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.TL1_Trace, "Preparou atualização de estoque");

            comandos.Add(new Data.ComandoBD() { Objeto = itemVenda, TipoComando = Data.TipoComandoBD.Inserir });

            comandos.Add(new Data.ComandoBD() { Objeto = venda, TipoComando = Data.TipoComandoBD.Atualizar });
            // A manual meter reading is inserted only when it has a positive final value and has
            // not been persisted yet (Id not positive). It is linked to the item first.
            if (itemVenda.EncerranteAbastecimentoSemAutomacao is not null && itemVenda.EncerranteAbastecimentoSemAutomacao.EncerranteFinal > 0 && !(itemVenda.EncerranteAbastecimentoSemAutomacao.Id > 0))
            {
                itemVenda.EncerranteAbastecimentoSemAutomacao.ItemVenda = itemVenda;
                comandos.Add(new Data.ComandoBD() { Objeto = itemVenda.EncerranteAbastecimentoSemAutomacao, TipoComando = Data.TipoComandoBD.Inserir });
            }

            // The tank movement for fuel sold without automation is prepared only in the PDV app.
            // It applies to items with a pump and fuel but no persisted automation fueling, and
            // the call appends to comandos through ref.
            if (Data.CacheDados.ExecutandoAplicativoPDV)
            {
                if (itemVenda.Bico is not null && itemVenda.Bico.Id > 0 && itemVenda.Combustivel is not null && itemVenda.Combustivel.Id > 0 && (itemVenda.AbastecimentoAutomacao is null || !(itemVenda.AbastecimentoAutomacao.Id > 0)))
                    EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref comandos, venda, itemVenda, false);
            }

            Util.GerarLog(TiposLog.TL1_Trace, "Vai efetivar comandos", true);

            DAO.ExecutarComandosTransacionados(comandos);

            Util.GerarLog(TiposLog.TL1_Trace, "Efetivou comandos", true);

            // Example: quantity 3 on the PDV gives current stock -3, and also transfer stock -3
            // when the item came from a pre-account and was not canceled there. On the PDA the
            // current stock is left at 0 and transfer stock gets +3.
            if (itemVenda.Produto is not null && itemVenda.Produto.Id > 0)
            {
                double alteracaoEstoqueAtual = 0;
                double alteracaoEstoqueTransferencia = 0;
                if (Data.CacheDados.ExecutandoAplicativoPDA)
                {
                    alteracaoEstoqueTransferencia = itemVenda.Quantidade;
                }
                else
                {
                    alteracaoEstoqueAtual = itemVenda.Quantidade * -1;
                    if (itemVenda.IdItemPreContaOrigem > 0 && !itemVenda.ItemCanceladoNaPreConta)
                        alteracaoEstoqueTransferencia = alteracaoEstoqueAtual;
                }
                Produto.AlterarEstoqueProduto(itemVenda.Produto, alteracaoEstoqueAtual, alteracaoEstoqueTransferencia, localEstoqueProdAtend, componentes, itemVenda.Atendente, itemVenda, false, false);

            }
        }

        /// <summary>
        /// Counts only items whose situation is Normal. Any other situation is ignored, whatever
        /// its value.
        /// </summary>
        public static int ObterQuantidadeItensValidos(Data.Venda venda)
        {
            return venda.Itens.Count(i => i.Situacao == Data.Enum.SituacoesItemVenda.Normal);
        }

        public static void Salvar(Data.Venda venda)
        {
            var comandos = new List<Data.ComandoBD>();
            if (Data.CacheDados.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.TL1_Trace, "GUID da venda: " + venda.Guid.ToString() + " vazio? " + venda.Guid.Equals(Guid.Empty).ToString());
            // A GUID is generated only in the PDV app and only when the sale has none, so an
            // existing GUID is never replaced.
            if (Data.CacheDados.ExecutandoAplicativoPDV)
            {
                if (venda.Guid.Equals(Guid.Empty))
                {
                    venda.Guid = Guid.NewGuid();
                    if (Data.CacheDados.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.TL1_Trace, "Preencheu GUID da venda: " + venda.Guid.ToString() + " vazio? " + venda.Guid.Equals(Guid.Empty).ToString());
                }
            }

            // Pedido and AbastecimentoCheque sales always get this fixed Motorista text,
            // overwriting any value entered.
            if (venda.TipoVenda == Data.Enum.TiposVenda.Pedido || venda.TipoVenda == Data.Enum.TiposVenda.AbastecimentoCheque)
                venda.Motorista = "SALDO NF";

            if (venda.ClienteAvulso is not null)
                comandos.Add(new Data.ComandoBD() { Objeto = venda.ClienteAvulso, TipoComando = Data.TipoComandoBD.Salvar });

            // The SAT branch needs SAT to be active, a sale type other than UltraPDVMobile, and a
            // current document type of CFeSAT or none. A CFeSAT is created when the sale has no
            // document, and it is saved before the sale.
            if (Sistema.SATAtivo && venda.TipoVenda != Data.Enum.TiposVenda.UltraPDVMobile && (DocumentoFiscal.TipoDocumentoFiscalAtual == Data.Enum.TiposDocumentoFiscal.CFeSAT || DocumentoFiscal.TipoDocumentoFiscalAtual == Data.Enum.TiposDocumentoFiscal.SemDocumentoFiscal))
            {
                if (venda.DocumentoFiscal is null)
                    venda.DocumentoFiscal = new Data.CFeSAT();
                (venda.DocumentoFiscal as Data.CFeSAT).DadosSAT = ComunicacaoSAT.DadosEquipamentoSAT;
                comandos.Add(new Data.ComandoBD(venda.DocumentoFiscal, Data.TipoComandoBD.Salvar));
            }

            comandos.Add(new Data.ComandoBD(venda, Data.TipoComandoBD.Salvar));

            // On the PDA app the method registers the start of the pre-account for
            // PDV.FichaEmEdicao instead of running the batch.
            if (Data.CacheDados.ExecutandoAplicativoPDA)
                PreConta.RegistrarInicioPreConta(PDV.FichaEmEdicao, venda);

            else
            {
                // Each loyalty program's points record is saved after the sale in the same batch,
                // and only when the control object and its dictionary hold entries.
                if (venda.ControlePontuacaoProgramasFidelidade is not null && !Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade))
                {
                    foreach (Data.PontuacaoProgramaFidelidade pontProgFidelidade in venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Values)
                        comandos.Add(new Data.ComandoBD(pontProgFidelidade, Data.TipoComandoBD.Salvar));
                }
                DAO.ExecutarComandosTransacionados(comandos);
            }
        }

        /// <summary>
        /// Delegates to the four-argument overload with false and true, and with true as the last
        /// argument.
        /// </summary>
        public static void Cancelar(Data.Venda venda)
        {
            Cancelar(venda, false, true, true);
        }

        /// <summary>
        /// Same delegation as above, with the caller's liberarAbastecimento as the last argument.
        /// </summary>
        public static void Cancelar(Data.Venda venda, bool liberarAbastecimento)
        {
            Cancelar(venda, false, true, liberarAbastecimento);
        }

        /// <summary>
        /// The manual sale is queued first. Then, for each item, its fueling, its pending fueling
        /// and the item itself are queued, all in one batch.
        /// </summary>
        public static void SalvarVendaLancamentoManual(Data.VendaLancamentoManual vendaLancamentoManual)
        {
            var comandos = new List<Data.ComandoBD>();
            comandos.Add(new Data.ComandoBD() { Objeto = vendaLancamentoManual, TipoComando = Data.TipoComandoBD.Salvar });
            foreach (Data.ItemVendaLancamentoManual itemVenda in vendaLancamentoManual.Itens)
            {
                if (itemVenda.Abastecimento is not null)
                {
                    // The fueling is marked ImpressoNoCupom and gets the manual sale number, and
                    // its hash is generated after both fields are set.
                    itemVenda.Abastecimento.Situacao = Data.Enum.SituacoesAbastecimentoAutomacao.ImpressoNoCupom;
                    itemVenda.Abastecimento.NumeroDocumentoFiscal = vendaLancamentoManual.Numero;
                    itemVenda.Abastecimento.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemVenda.Abastecimento);
                    comandos.Add(new Data.ComandoBD() { Objeto = itemVenda.Abastecimento, TipoComando = Data.TipoComandoBD.Salvar });
                }

                if (itemVenda.AbastecimentoPendente is not null)
                {
                    // As in AdicionarItem, the pending fueling points to the automation fueling
                    // only when that fueling refers back to a pending record.
                    if (itemVenda.Abastecimento is not null && itemVenda.Abastecimento.IdAbastecimentoPendente > 0)
                        itemVenda.AbastecimentoPendente.AbastecimentoAutomacao = itemVenda.Abastecimento;
                    itemVenda.AbastecimentoPendente.Situacao = Data.Enum.SituacoesAbastecimentoPendente.BaixadoOuRetirado;
                    itemVenda.AbastecimentoPendente.NumeroPDV = Sistema.NumeroTerminal;
                    itemVenda.AbastecimentoPendente.IdVenda = vendaLancamentoManual.Id;
                    // Employee and agreement client references whose Id is not positive are set to
                    // null before saving.
                    if (itemVenda.AbastecimentoPendente.Funcionario is null || !(itemVenda.AbastecimentoPendente.Funcionario.Id > 0))
                        itemVenda.AbastecimentoPendente.Funcionario = null;
                    if (itemVenda.AbastecimentoPendente.ClienteConveniado is null || !(itemVenda.AbastecimentoPendente.ClienteConveniado.Id > 0))
                        itemVenda.AbastecimentoPendente.ClienteConveniado = null;
                    comandos.Add(new Data.ComandoBD() { Objeto = itemVenda.AbastecimentoPendente, TipoComando = Data.TipoComandoBD.Salvar });
                }

                itemVenda.VendaLancamentoManual = vendaLancamentoManual;
                comandos.Add(new Data.ComandoBD() { Objeto = itemVenda, TipoComando = Data.TipoComandoBD.Salvar });
            }

            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Each note item produces one pending fueling and one automation fueling with consecutive
        /// ids. Meter readings are chained per pump, starting from encerranteInicialAbastecimentos.
        /// </summary>
        public static void SalvarNotaFiscalCupomPendente(Data.NotaFiscalAcobertamentoCupomPendente notaFiscalCupomPendente, bool reservarAbastecimentosParaVenda, double encerranteInicialAbastecimentos)
        {
            var comandos = new List<Data.ComandoBD>();
            comandos.Add(new Data.ComandoBD() { Objeto = notaFiscalCupomPendente, TipoComando = Data.TipoComandoBD.Salvar });
            var encerrantesFinaisAbastecimentosPorBico = new Dictionary<int, double>();
            // The arithmetic treats the returned value as the top of a block of Itens.Count ids,
            // so it steps back to the first. Example: 3 items and a return of 103 give ids 101,
            // 102 and 103.
            var idAbastecimentoPendente = DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", notaFiscalCupomPendente.Itens.Count) - (notaFiscalCupomPendente.Itens.Count - 1);
            foreach (Data.ItemNotaFiscalAcobertamentoCupomPendente item in notaFiscalCupomPendente.Itens)
            {
                // Example: a start of 1000 and two items on pump 4 with 20.5 and 10 litres give
                // readings 1000→1020.5 and then 1020.5→1030.5. An item on another pump starts
                // again at 1000.
                double encerranteInicialAbastecimento;
                if (encerrantesFinaisAbastecimentosPorBico.ContainsKey(item.Bico.Id))
                    encerranteInicialAbastecimento = encerrantesFinaisAbastecimentosPorBico[item.Bico.Id];
                else
                {
                    encerranteInicialAbastecimento = encerranteInicialAbastecimentos;
                    encerrantesFinaisAbastecimentosPorBico.Add(item.Bico.Id, encerranteInicialAbastecimento);
                }
                var abastecimentoPendente = new Data.AbastecimentoPendente();
                abastecimentoPendente.Id = idAbastecimentoPendente++;
                abastecimentoPendente.Bico = item.Bico;
                abastecimentoPendente.Combustivel = item.Combustivel;
                abastecimentoPendente.DataHora = DateTime.Now;
                abastecimentoPendente.DataHoraAutomacao = DateTime.Now;
                abastecimentoPendente.EncerranteInicial = encerranteInicialAbastecimento;
                // The final reading is rounded to three decimals, and that rounded value becomes
                // the next item's start on the same pump.
                encerranteInicialAbastecimento = Math.Round((encerranteInicialAbastecimento + item.Quantidade), 3);
                encerrantesFinaisAbastecimentosPorBico[item.Bico.Id] = encerranteInicialAbastecimento;
                abastecimentoPendente.EncerranteFinal = encerranteInicialAbastecimento;
                abastecimentoPendente.PrecoUnitario = item.PrecoUnitario;
                abastecimentoPendente.Quantidade = item.Quantidade;
                // Reserved fuelings are tied to this terminal. Otherwise they are left waiting for
                // any terminal.
                if (reservarAbastecimentosParaVenda)
                {
                    abastecimentoPendente.Situacao = Data.Enum.SituacoesAbastecimentoPendente.Reservado;
                    abastecimentoPendente.NumeroPDV = Sistema.NumeroTerminal;
                }
                else
                    abastecimentoPendente.Situacao = Data.Enum.SituacoesAbastecimentoPendente.Aguardando;
                abastecimentoPendente.ValorTotal = item.ValorTotal;
                // This flag is set on every generated fueling, since its readings are computed
                // from encerranteInicialAbastecimentos rather than read from the pump.
                abastecimentoPendente.NaoAtualizarUltimoEncerrante = true;
                // The automation record is built from the pending one and cross-linked with it and
                // with the note item. The two records are inserted before the item is saved.
                var abastecimentoAutomacao = new Data.AbastecimentoAutomacao(abastecimentoPendente);
                abastecimentoPendente.AbastecimentoAutomacao = abastecimentoAutomacao;
                item.AbastecimentoAutomacao = abastecimentoAutomacao;
                item.NotaFiscalAcobertamentoCupomPendente = notaFiscalCupomPendente;
                comandos.Add(new Data.ComandoBD() { Objeto = abastecimentoPendente, TipoComando = Data.TipoComandoBD.Inserir });
                comandos.Add(new Data.ComandoBD() { Objeto = abastecimentoAutomacao, TipoComando = Data.TipoComandoBD.Inserir });
                comandos.Add(new Data.ComandoBD() { Objeto = item, TipoComando = Data.TipoComandoBD.Salvar });
            }

            DAO.ExecutarComandosTransacionados(comandos);
        }

        public static void DesfazerReservaAbastecimentoParaVenda(List<Data.AbastecimentoPendente> abastecimentosPendentesSelecionados)
        {
            // A null or empty list returns without touching the database.
            if (Util.IsNullOrEmpty(abastecimentosPendentesSelecionados))
                return;
            var comandos = new List<Data.ComandoBD>();
            foreach (Data.AbastecimentoPendente abastPendente in abastecimentosPendentesSelecionados)
            {
                // Verifica se o abastecimento está reservado por algum outro PDV
                ResultadoSolicitacaoAcessoExclusivoAbastecimento resultadoAcesso = Abastecimento.ConsultarSituacaoAbastecimentoPendente(abastPendente.Id, Sistema.NumeroTerminalConvertido);
                if (!resultadoAcesso.VendaPermitida)
                {
                    // Abastecimento já foi reservado por outro PDV... Então não vai libera-lo
                }
                else
                {
                    if (abastPendente.Funcionario is null || !(abastPendente.Funcionario.Id > 0))
                        abastPendente.Funcionario = null;
                    if (abastPendente.ClienteConveniado is null || !(abastPendente.ClienteConveniado.Id > 0))
                        abastPendente.ClienteConveniado = null;
                    if (abastPendente.AbastecimentoAutomacao is null || !(abastPendente.AbastecimentoAutomacao.Id > 0))
                        abastPendente.AbastecimentoAutomacao = null;
                    // Released fuelings go back to Aguardando with no sale or terminal, and
                    // PrepararAbastecimentoPendenteParaBaixa runs on each one before it is queued.
                    abastPendente.Situacao = Data.Enum.SituacoesAbastecimentoPendente.Aguardando;
                    abastPendente.IdVenda = 0;
                    abastPendente.NumeroPDV = 0;
                    Abastecimento.PrepararAbastecimentoPendenteParaBaixa(abastPendente);
                    comandos.Add(new Data.ComandoBD() { Objeto = abastPendente, TipoComando = Data.TipoComandoBD.Salvar });
                }
            }

            // When every fueling was skipped, an empty command list is executed.
            DAO.ExecutarComandosTransacionados(comandos);
        }
    }
}
