using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The till's cancellations (014 PDVProcessamento.CancelarItem and CancelarUltimaVenda) on a SAT till:
    /// an item of the open sale, then the finished sale with its CF-e-SAT cancelled through the SAT stand-in.
    /// </summary>
    public class CancelamentoTestes
    {
        [Fact]
        public void CancelamentoDeItemDaVendaAbertaEDaVendaFinalizadaComSeuCFeSAT() => PostoTeste.NoPrograma(() =>
        {
            PostoTeste posto = VendaTestes.AbrirPostoSAT("t4_cancelamento");
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            foreach (int produto in new[] { 2, 1 })
            {
                var item = new ItemVenda { Quantidade = 1, Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(produto), PrecoUnitario = produto == 1 ? 30 : 3.5, ModoIdentificacaoEntidadeItemVenda = ModosIdentificacaoEntidadeItemVenda.Codigo };
                ResultadoMetodo vendido = Melnorel.RenlaZa.Business.PDV.VenderItem(new ItemVendaResumido(item));
                Assert.True(vendido.Sucesso, vendido.Mensagem);
            }

            // CancelarItem: the cashier picks item 1 (the water) among the active ones.
            Assert.True(Melnorel.RenlaZa.Business.PDV.CancelarItem(1), string.Join("|", posto.Operador.Mensagens));
            Melnorel.RenlaZa.Business.Venda.CancelarItem(Melnorel.RenlaZa.Business.PDV.VendaAtual, 1);
            Assert.Equal(30, Melnorel.RenlaZa.Business.PDV.VendaAtual.ValorTotalLiquido, 2);

            // The rest paid in cash and the sale finished with its CF-e-SAT.
            Data.FormaPagamento dinheiro = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro);
            Assert.True(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(dinheiro, null, null, 30, true, null, null, 1), string.Join("|", posto.Operador.Mensagens));
            bool encerrar = false, cupomCancelado = false, efetivou = false;
            Assert.True(Melnorel.RenlaZa.Business.PDV.FinalizarOperacao(ref encerrar, ref cupomCancelado, ref efetivou), string.Join("|", posto.Operador.Mensagens));

            // CancelarUltimaVenda: the last sale of the shift, its fiscal document checked, confirmed and cancelled.
            Data.Venda ultima = Melnorel.RenlaZa.Business.Venda.RecuperarUltimaVenda();
            Assert.Equal(SituacoesVenda.Finalizada, ultima.Situacao);
            Assert.Equal(new[] { (int)SituacoesItemVenda.Cancelado, (int)SituacoesItemVenda.Ativo }, ultima.Itens.OrderBy(i => i.NumeroItem).Select(i => (int)i.Situacao));
            // The payment hub's CANCEL message (Venda.CancelarVendaWebSocket) carries only the item sold.
            Assert.Equal(new double?[] { 30 }, new DadosWebSocket("CANCEL", null, ultima).transacao.cesta.Select(c => c.valor));
            Assert.True(Melnorel.RenlaZa.Business.Venda.ValidarPossibilidadeCancelarDocumentoFiscal(ultima), string.Join("|", posto.Operador.Mensagens));
            Assert.True(Melnorel.RenlaZa.Business.Venda.EfetuarCancelamentoVenda(ultima, true, "Deseja realmente cancelar a última venda?"), string.Join("|", posto.Operador.Mensagens));

            int id = ultima.Id;
            Sistema.Sessao.Clear();
            Data.Venda cancelada = Sistema.Sessao.Get<Data.Venda>(id);
            Assert.Equal(SituacoesVenda.CanceladaAposECF, cancelada.Situacao);
            var cfe = Sistema.Sessao.Get<CFeSAT>(cancelada.DocumentoFiscal.Id);
            Assert.Matches(@"^CFe\d{44}$", cfe.ChaveAcessoCancelamento);
            Assert.NotEqual(cfe.ChaveAcessoVenda, cfe.ChaveAcessoCancelamento);

            // SmartPOS's cancellation of a sale with its receipt open whose CF-e the SAT refuses to cancel
            // (no longer its last one) reports the failure and leaves the sale as it is.
            cancelada.Situacao = SituacoesVenda.Iniciada;
            cancelada.DocumentoFiscal = cfe;
            Assert.False(Melnorel.RenlaZa.Business.FinalizarOperacao.CancelarVendaSmartPos(cancelada));
            Assert.Equal(SituacoesVenda.Iniciada, cancelada.Situacao);
        });
    }
}
