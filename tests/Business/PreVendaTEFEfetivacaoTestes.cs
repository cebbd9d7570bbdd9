using System;
using System.IO;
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
        /// <summary>
        /// The pre-sale as the POS leaves it, saved as the terminal saves it (MonitorTerminal; Operacao.
        /// RegistrarAbastecimentoSelecionadoPOSTEF and AdicionarPagamentoPreVendaTEF): with its two bottles
        /// of water (7.00) while the card is charged, then again once paid by a debit card authorised on
        /// the POS, awaiting the fiscal receipt, which the POS prints (its XML).
        /// </summary>
        static int SalvarPreVendaAguardandoComprovante()
        {
            var preVenda = new PreVendaTEF { NumeroTerminal = 5, NumeroPDVImpressao = 1, DataHoraCPU = DateTime.Now, Situacao = StatusPreVendaTEF.Aberta, NIDTransacaoTEF = "77", ImpressaoViaPOS = true, RequerXmlDocumentoFiscal = true };
            preVenda.Itens.Add(new ItemPreVendaTEF { NumeroItem = 1, PreVendaTEF = preVenda, Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(2), Quantidade = 2, PrecoUnitario = 3.5, ValorTotal = 7 });
            Operacao.SalvarPreVendaTEF(preVenda, true, false);
            // Open, with no payment yet: pending for a PayGo terminal of its number, whose restart
            // (MonitorTerminal.tratarPreVendasPendentes) finishes it and undoes a pending charge.
            // Its total is read there after a save has cleared the session (finalizarOperacao).
            PreVendaTEF pendente = TEF.RecuperarPreVendasTEFPendentesTerminal(TiposTEF.POSWiFi, 5).Single();
            Sistema.Sessao.Clear();
            Assert.Equal(preVenda.Id, pendente.Id);
            Assert.Equal(7, pendente.ValorTotal, 2);
            var transacao = new TransacaoDTEF { NSU_DTEF = "123456", CodigoAutorizacao = "A1B2C3", TipoPagamentoTEF = TiposPagamentoTEF.Debito, DataHora = DateTime.Now, Valor = 7, ComprovanteVia1 = "VIA CLIENTE", ComprovanteVia2 = "VIA LOJA" };
            preVenda.PagamentosComCartao.Add(new DetalhePagamentoCartao(transacao, null) { NumeroTerminal = 5, GerenciadorId = 16, PreVendaTEF = preVenda });
            preVenda.Situacao = StatusPreVendaTEF.AguardandoComprovanteFiscal;
            Operacao.SalvarPreVendaTEF(preVenda, false, true);
            Sistema.Sessao.Clear();

            // One pre-sale, the paid one with its item.
            PreVendaTEF salva = Sistema.Sessao.QueryOver<PreVendaTEF>().List().Single();
            Assert.Equal(preVenda.Id, salva.Id);
            Assert.Equal(StatusPreVendaTEF.AguardandoComprovanteFiscal, salva.Situacao);
            Assert.Single(salva.Itens);
            Assert.Single(salva.PagamentosComCartao);
            // Once paid, no longer pending for a PayGo terminal of that number: the card was taken by
            // another kind of TEF.
            Assert.Empty(TEF.RecuperarPreVendasTEFPendentesTerminal(TiposTEF.POSWiFi, 5));
            Sistema.Sessao.Clear();
            return salva.Id;
        }

        /// <summary>
        /// The sale the till made of the pre-sale: its item, and the pre-sale's card payment as its
        /// payment of what was due.
        /// </summary>
        static Data.Venda VendaDaPreVenda(int idPreVenda)
        {
            Data.Venda venda = Sistema.Sessao.QueryOver<Data.Venda>().List().Single();
            Assert.Equal(TiposOrigemVenda.TEF, venda.TipoOrigemVenda);
            ItemVenda item = venda.Itens.Single();
            Assert.Equal(2, item.Produto.Id);
            Assert.Equal(7, item.ValorTotal, 2);
            DetalhePagamentoCartao cartao = Sistema.Sessao.QueryOver<DetalhePagamentoCartao>().Where(d => d.PreVendaTEF.Id == idPreVenda).SingleOrDefault();
            Assert.Equal(venda.Id, cartao.Pagamento.Venda.Id);
            Assert.Equal(7, cartao.Pagamento.Valor, 2);
            Assert.Equal(Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cartao).Id, cartao.Pagamento.FormaPagamento.Id);
            return venda;
        }

        [Fact]
        public void PreVendaComCartaoDoPOSViraVendaDoCaixaComOCFeSATQueOPOSImprime() => PostoTeste.NoPrograma(() =>
        {
            // A SAT till (as VendaTestes.AbrirPostoSAT) whose POS terminals print with 40 columns.
            string arquivoFabricante = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SAT_Tanca.dll");
            if (!File.Exists(arquivoFabricante))
                File.WriteAllBytes(arquivoFabricante, new byte[0]);
            var posto = new PostoTeste("pv_efetivacao_sat", (PerfisLogicos.TipoDocumentoFiscal, Util.GetId(TiposDocumentoFiscalParametro.CF_eSAT).ToString()),
                (PerfisLogicos.FabricanteSAT, ((int)FabricanteSAT.Tanca).ToString()), (PerfisLogicos.NumeroColunasImpressaoViaPOS, "40"));
            VendaTestes.CadastrarGrupoProdutos();
            Melnorel.RenlaZa.Business.DAO.Salvar(new Data.SAT { NumeroSerie = "900000001", PDV = 1, CodigoAtivacaoCriptografado = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, "12345678") });
            VendaTestes.LerParametrosExternos();
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            CacheDados.UFRegistroCliente = "SP";
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            // The till window listens for the shutdown request (the executable's expiry stays in force).
            Melnorel.RenlaZa.Business.PDV.EventoSolicitacaoEncerramento += finalizarSistema => { };
            int idPreVenda = SalvarPreVendaAguardandoComprovante();

            Operacao.EfetivarPreVendaTEF(idPreVenda, 1);

            Sistema.Sessao.Clear();
            var preVenda = Melnorel.RenlaZa.Business.DAO.RecuperarUnico<PreVendaTEF>(idPreVenda);
            Assert.Equal(StatusPreVendaTEF.VendaEfetivada, preVenda.Situacao);
            Assert.True(preVenda.Finalizado);
            Assert.Equal(1, preVenda.NumeroPDVImpressao);
            Data.Venda venda = VendaDaPreVenda(idPreVenda);
            Assert.Equal(SituacoesVenda.Finalizada, venda.Situacao);
            // The CF-e the POS prints (Operacao.ObterComprovanteDocumentoFiscalPOS reads its XML) and its number.
            var cfe = Assert.IsAssignableFrom<CFeSAT>(venda.DocumentoFiscal);
            Assert.Equal(cfe.XML, preVenda.TextoDocumentoFiscal);
            Assert.Equal(cfe.NumeroIdentificacaoDocumento, preVenda.NumeroDocImpresso);
            // The POS's debit card is a debit card on the CF-e.
            Assert.Contains("<cMP>04</cMP>", cfe.XML);
        });

        [Fact]
        public void PreVendaComCartaoDoPOSVendidaNoCaixaSemDocumentoFiscalFicaComErroDeImpressao() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("pv_efetivacao", (PerfisLogicos.NumeroColunasImpressaoViaPOS, "40"));
            VendaTestes.CadastrarGrupoProdutos();
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            // Behind the licence: the state the till's certificate names (Registro.CarregarDadosCertificado keeps it here).
            CacheDados.UFRegistroCliente = "SP";
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            // The till window listens for the shutdown request (the executable's expiry stays in force).
            Melnorel.RenlaZa.Business.PDV.EventoSolicitacaoEncerramento += finalizarSistema => { };
            int idPreVenda = SalvarPreVendaAguardandoComprovante();

            Operacao.EfetivarPreVendaTEF(idPreVenda, 1);

            // The till sold the item and recorded the card payment; without a SAT or NFC-e it issues no
            // fiscal document, so it cancelled the sale (PDV.FinalizarOperacao) and the POS is told
            // (ErroNaFinalizacao), its reserved dispensings released.
            Sistema.Sessao.Clear();
            var preVenda = Melnorel.RenlaZa.Business.DAO.RecuperarUnico<PreVendaTEF>(idPreVenda);
            Assert.Equal(StatusPreVendaTEF.ErroImpressaoVenda, preVenda.Situacao);
            Assert.True(preVenda.Finalizado);
            Assert.Equal(SituacoesVenda.Cancelada, VendaDaPreVenda(idPreVenda).Situacao);
            Assert.Contains(posto.Operador.Mensagens, m => m.StartsWith("ATENÇÃO! Houve um problema na emissão do documento fiscal, portanto a venda foi cancelada!"));
        });
    }
}
