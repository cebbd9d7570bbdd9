using System;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// A card pre-sale of a POS terminal effected as a sale on the till (TEF.ImprimirPreVendaTEF, as
    /// 005 Operacao.EfetivarPreVendaTEF calls it), on an open shift.
    /// </summary>
    public class PreVendaTEFEfetivacaoTestes
    {
        [Fact]
        public void PreVendaComCartaoDoPOSVendidaNoCaixaSemDocumentoFiscalFicaComErroDeImpressao() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("pv_efetivacao");
            // The products' group, which the till's product lookups join.
            using (var cadastro = Sistema.Sessao.BeginTransaction())
            {
                var grupo = new ProdutoNivel1 { Id = 1, Descricao = "CONVENIENCIA", Tipo = "P" };
                Sistema.Sessao.Save(grupo);
                Sistema.Sessao.Get<Data.Produto>(2).ProdutoNivel1 = grupo;
                cadastro.Commit();
            }
            Sistema.Sessao.Clear();
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            // Behind the licence: the state the till's certificate names (Registro.CarregarDadosCertificado keeps it here).
            CacheDados.UFRegistroCliente = "SP";
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");

            // The pre-sale as the POS leaves it (Operacao.IniciarPreVendaTEF, SalvarPreVendaTEF): two bottles
            // of water (7.00) paid by a debit card authorised on the POS (AdicionarPagamentoPreVendaTEF),
            // awaiting the fiscal receipt.
            var preVenda = new PreVendaTEF { NumeroTerminal = 5, NumeroPDVImpressao = 1, DataHoraCPU = DateTime.Now, Situacao = StatusPreVendaTEF.AguardandoComprovanteFiscal, NIDTransacaoTEF = "77" };
            preVenda.Itens.Add(new ItemPreVendaTEF { NumeroItem = 1, PreVendaTEF = preVenda, Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(2), Quantidade = 2, PrecoUnitario = 3.5, ValorTotal = 7 });
            var transacao = new TransacaoDTEF { NSU_DTEF = "123456", CodigoAutorizacao = "A1B2C3", TipoPagamentoTEF = TiposPagamentoTEF.Debito, DataHora = DateTime.Now, Valor = 7, ComprovanteVia1 = "VIA CLIENTE", ComprovanteVia2 = "VIA LOJA" };
            preVenda.PagamentosComCartao.Add(new DetalhePagamentoCartao(transacao, null) { NumeroTerminal = 5, GerenciadorId = 16, PreVendaTEF = preVenda });
            Operacao.SalvarPreVendaTEF(preVenda, true, true);
            Sistema.Sessao.Clear();

            Operacao.EfetivarPreVendaTEF(preVenda.Id, 1);

            // The till sold the items and recorded the card payment; without a SAT or NFC-e it issues no
            // fiscal document, so it cancelled the sale (PDV.FinalizarOperacao) and the POS is told
            // (ErroNaFinalizacao), its reserved dispensings released.
            Sistema.Sessao.Clear();
            preVenda = Melnorel.RenlaZa.Business.DAO.RecuperarUnico<PreVendaTEF>(preVenda.Id);
            Assert.Equal(StatusPreVendaTEF.ErroImpressaoVenda, preVenda.Situacao);
            Assert.True(preVenda.Finalizado);
            Assert.Equal(1, preVenda.NumeroPDVImpressao);
            Data.Venda venda = Sistema.Sessao.QueryOver<Data.Venda>().List().Single();
            Assert.Equal(SituacoesVenda.Cancelada, venda.Situacao);
            Assert.Equal(TiposOrigemVenda.TEF, venda.TipoOrigemVenda);
            ItemVenda item = venda.Itens.Single();
            Assert.Equal(2, item.Produto.Id);
            Assert.Equal(7, item.ValorTotal, 2);
            // The card payment of the pre-sale, recorded as the sale's payment of what was due.
            DetalhePagamentoCartao cartao = Sistema.Sessao.QueryOver<DetalhePagamentoCartao>().Where(d => d.PreVendaTEF.Id == preVenda.Id).SingleOrDefault();
            Assert.Equal(venda.Id, cartao.Pagamento.Venda.Id);
            Assert.Equal(7, cartao.Pagamento.Valor, 2);
            Assert.Equal(Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cartao).Id, cartao.Pagamento.FormaPagamento.Id);
            Assert.Contains(posto.Operador.Mensagens, m => m.StartsWith("ATENÇÃO! Houve um problema na emissão do documento fiscal, portanto a venda foi cancelada!"));
        });
    }
}
