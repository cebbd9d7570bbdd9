/*
 * A sale finished on the till reaches the back office through the queue: the till's triggers record the
 * sale's REPLICACAO_FILA tasks when Venda.Finalizar writes it, and the pass Replicador.replicarDeCaixaParaRetaguarda
 * (from the point after the till's registration check, with the company that check loads) writes the sale
 * into the back office with the PFWin stand-in schema (stubs/RetaguardaPFWin).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;
using ConexaoBancoDados = Melnorel.RenlaZa.Business.ConexaoBancoDados;
using DAONegocio = Melnorel.RenlaZa.Business.DAO;
using TarefaReplicacaoNegocio = Melnorel.RenlaZa.Business.TarefaReplicacao;

namespace Melnorel.RenlaZa.Tests.ReplicadorBusiness
{
    public class VendaRetaguardaTests
    {
        private static string cifrado(string valor)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, valor));
        }

        private static object consultar(string banco, string sql)
        {
            using (var conexao = new FbConnection(banco))
            {
                conexao.Open();
                return new FbCommand(sql, conexao).ExecuteScalar();
            }
        }

        private string retaguarda;
        private Data.Venda venda;
        private ItemVenda itemOleo, itemGasolina;

        // replicarDeCaixaParaRetaguarda after the check.
        private static void passarCaixaParaRetaguarda()
        {
            Sistema.Sessao.Clear();
            ReplicacaoStatus situacao = Sistema.Sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
            List<Data.TarefaReplicacao> tarefas = TarefaReplicacaoNegocio.RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(Sistema.Sessao, situacao.UltimoIdReplicadoOrigemCF);
            Assert.Contains(tarefas, t => t.Tabela == "VENDA");
            ServicoReplicador.Retaguarda.Processar(ServicoReplicador.Caixa.ObterDados(ServicoReplicador.Caixa.ObterInstrucoes(tarefas)), tarefas, situacao);
        }

        // The back office and the till of a test, and the sale with a product and a fuel item paid in cash (40.00 of it
        // by Cartão POS when asked) that the till finishes (with an authorized NFC-e unless another fiscal document is given)
        // and the pass brings to the back office.
        private void replicarVendaFinalizada(string nome, Data.DocumentoFiscal documentoFiscal = null, bool parteEmCartaoPOS = false, bool descontoApp99 = false)
        {
            string arquivoRetaguarda = "/var/lib/renlaza/r3a_replic_retaguarda_" + nome + ".fdb";
            retaguarda = BancoRetaguardaTeste.CriarBanco(arquivoRetaguarda);
            var bdCaixa = BancoTeste.CriarBanco("r3a_replic_caixa_" + nome);
            File.WriteAllLines(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + cifrado("SYSDBA"), "SenhaUsuarioAdmBD=" + cifrado("masterkey") });
            Assert.True(ServicoReplicador.Inicializar(false, new ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = arquivoRetaguarda }), ServicoReplicador.MensagemReplicador);
            // The back office's tables are read afresh, as after the replicator's scripts.
            SQLUtil.ResetarListasEstruturaBancoPFWin();
            typeof(ServicoReplicador).GetField("registroConexaoAtual", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Registro { IdEmpresa = 1, UF = "SP", IdEmpresaClientes = 1, IdEmpresaContasCorrentes = 1 });
            Sistema.ConfigurarSessao(new ConexaoBancoDados { Apelido = "CAIXA", DadosConexao = bdCaixa.DadosConexao, Senha = "masterkey" });
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;
            DAONegocio.Salvar(new ReplicacaoStatus { Id = 1, Status = "0" });

            // The till: its shift, a product, a fuel dispensed by the pump automation, cash.
            var terminal = new Data.PDV { Id = 1, Descricao = "PDV 1", Ativo = true };
            var caixa = new Data.Caixa { PDV = terminal, DataMovimento = DateTime.Today, Turno = 1, Status = TiposStatusCaixa.Aberto, DataHoraAberturaCPU = DateTime.Now };
            var oleo = new Data.Produto { Id = 10, Descricao = "OLEO 20W50", DescricaoAbreviada = "OLEO", Ativo = true, PermitirVenda = true };
            var tipoGasolina = new TipoCombustivel { Id = 1, Descricao = "GASOLINA", Codinome = "GAS", Ordem = 1, UnidadeMedida = 1, Combustivel = true };
            var gasolina = new Data.Combustivel { Id = 3, Descricao = "GASOLINA COMUM", Abreviacao = "GC", Codinome = "GC", Ordem = 1, Tipo = tipoGasolina };
            var dinheiro = new Data.FormaPagamento { Id = 1, Descricao = "DINHEIRO", Classe = ClassesFormaPagamento.Dinheiro };
            var pos = new Data.FormaPagamento { Id = 4, Descricao = "Cartão POS", Classe = ClassesFormaPagamento.CartaoPOS };
            var cartao = new Data.Cartao { Id = 7, Descricao = "VISA CREDITO", Ativo = true, TipoOperacao = TiposCartao.Credito };
            var abastecimento = new AbastecimentoAutomacao { Combustivel = gasolina, DataHora = DateTime.Now, EncerranteInicial = 1000, EncerranteFinal = 1010, Quantidade = 10, PrecoUnitario = 5.99, ValorTotal = 59.9, IdAbastecimentoNaAutomacao = 77 };
            documentoFiscal = documentoFiscal ?? new Data.NFCe { Numero = 321, NumeroIdentificacaoDocumento = 321, Serie = "1", DataHoraCPUEncerramento = DateTime.Now, SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Autorizada };
            foreach (object cadastro in new object[] { terminal, caixa, oleo, tipoGasolina, gasolina, dinheiro, pos, cartao, abastecimento, documentoFiscal })
                DAONegocio.Salvar(cadastro);

            // The sale, with its items and payment as the till writes them, finished as PDV.FinalizarOperacao finishes it.
            venda = new Data.Venda { Caixa = caixa, DocumentoFiscal = documentoFiscal, DataHoraInicioOperacaoCPU = DateTime.Now, ValorTotalLiquido = 89.9 };
            DAONegocio.Salvar(venda);
            itemOleo = new ItemVenda { Venda = venda, Produto = oleo, Quantidade = 1, PrecoUnitario = 30, ValorTotal = 30, Situacao = SituacoesItemVenda.Ativo, IdLocalEstoque = 2 };
            itemGasolina = new ItemVenda { Venda = venda, Combustivel = gasolina, AbastecimentoAutomacao = abastecimento, Quantidade = 10, PrecoUnitario = 5.99, ValorTotal = 59.9, Situacao = SituacoesItemVenda.Ativo };
            var pagamentos = new List<Data.Pagamento> { new Data.Pagamento { Venda = venda, FormaPagamento = dinheiro, Valor = parteEmCartaoPOS ? 60 : 100, ValorTroco = 10.1 } };
            if (parteEmCartaoPOS)
            {
                // The POS payment as PDV.RealizarPagamento keeps it: the card, kind Cliente, the 2 instalments typed for a credit card, the typed authorisation and NSU.
                var pagamentoPOS = new Data.Pagamento { Venda = venda, FormaPagamento = pos, Valor = 40 };
                pagamentoPOS.DetalhePgtoCartao = new DetalhePagamentoCartao { Pagamento = pagamentoPOS, Cartao = cartao, TipoTEF = TiposTEF.Cliente, NumeroParcelas = 2, CodigoAutorizacao = "A12345", NSUHost = "000987" };
                pagamentos.Add(pagamentoPOS);
            }
            foreach (object registro in new List<object> { itemOleo, itemGasolina }.Concat(pagamentos))
                DAONegocio.Salvar(registro);
            if (descontoApp99)
            {
                // The app's discount on the sale and on each of its two items, as PDV.AplicarDescontoApp99 keeps them.
                venda.DescontoApp99 = new DescontoApp99 { Venda = venda, Codigo = "55", OrderId = "66", DataHoraMovimento = DateTime.Now };
                DAONegocio.Salvar(venda.DescontoApp99);
                foreach (var item in new[] { itemOleo, itemGasolina })
                    DAONegocio.Salvar(new ItemDescontoApp99 { ItemVenda = item, DescontoApp99 = venda.DescontoApp99, ProductCode = item.Id.ToString(), OrderItemId = item.Id.ToString(), DiscountAmount = 1 });
            }
            venda.Itens = new HashedSet<ItemVenda>(new List<ItemVenda> { itemOleo, itemGasolina });
            venda.Pagamentos = new HashedSet<Data.Pagamento>(pagamentos);
            Melnorel.RenlaZa.Business.PDV.VendaAtual = venda;
            Melnorel.RenlaZa.Business.Venda.Finalizar(venda);
            passarCaixaParaRetaguarda();
        }

        [Fact]
        public void VendaComProdutoECombustivelPagaEmDinheiroChegaARetaguarda()
        {
            replicarVendaFinalizada("venda");

            string cupom = string.Format("(SELECT ECF_CONSUMIDOR_ID FROM ECF_CONSUMIDOR WHERE EMPRESA_ID = 1 AND PDV_ID = 1 AND CFWIN_ID = {0})", venda.Id);
            Assert.Equal("65|321|89.9000", consultar(retaguarda, "SELECT MODELO || '|' || NUM_NF || '|' || VAL_TOTAL FROM ECF_CONSUMIDOR WHERE ECF_CONSUMIDOR_ID = " + cupom));
            Assert.Equal("10:1.0000|C3:10.0000", consultar(retaguarda, "SELECT LIST(IIF(PRODUTO_ID IS NULL, 'C' || COMBUSTIVEL_ID, PRODUTO_ID) || ':' || QTDE, '|') FROM (SELECT * FROM ITEM_ECF_CONSUMIDOR WHERE ECF_CONSUMIDOR_ID = " + cupom + " ORDER BY COMBUSTIVEL_ID NULLS FIRST)"));
            Assert.Equal("1|100.0000|10.1000", consultar(retaguarda, "SELECT FORMA_PAGAMENTO_VENDA_ID || '|' || VALOR || '|' || VALOR_TROCO FROM PAGAMENTO_ECF_CONSUMIDOR WHERE ECF_CONSUMIDOR_ID = " + cupom));
            Assert.Equal(1m, consultar(retaguarda, "SELECT QTD_VENDA FROM MOVIMENTO_PRODUTO WHERE PRODUTO_ID = 10 AND LOCAL_ESTOQUE_ID = 2"));
            Assert.Equal(1m, consultar(retaguarda, "SELECT QTDE FROM MOVIMENTO_LOCAL_ESTOQUE WHERE PRODUTO_ID = 10 AND LOCAL_ESTOQUE_ID = 2 AND CFWIN_ID = " + itemOleo.Id));
            Assert.Equal(10m, consultar(retaguarda, "SELECT A.QTDE FROM ABASTECIMENTO_AUTOMACAO A JOIN ITEM_VENDA_CFWIN I ON I.ABASTECIMENTO_AUTOMACAO_ID = A.ABASTECIMENTO_AUTOMACAO_ID " +
                "WHERE A.COMBUSTIVEL_ID = 3 AND A.ABASTECIMENTO_ID = 77 AND I.CFWIN_ID = " + itemGasolina.Id));
        }

        [Fact]
        public void VendaComDescontoApp99EmDoisItensLevaODescontoDeCadaItemARetaguarda()
        {
            replicarVendaFinalizada("venda_desconto99", descontoApp99: true);

            Assert.Equal(string.Format("{0}|{1}", itemOleo.Id, itemGasolina.Id), consultar(retaguarda, "SELECT LIST(PRODUCT_CODE, '|') FROM (SELECT D.PRODUCT_CODE FROM DESCONTO_ITEM_ECF_CONSUMIDOR_99 D " +
                "JOIN ECF_CONSUMIDOR E ON E.ECF_CONSUMIDOR_ID = D.ECF_CONSUMIDOR_ID WHERE E.CFWIN_ID = " + venda.Id + " ORDER BY D.ORDER_ITEM_ID)"));
        }

        [Fact]
        public void VendaComCFeSATChegaARetaguardaComOs44DigitosDaChave()
        {
            // The till keeps the CF-e key as the SAT's infCFe Id: "CFe" and the 44 digits.
            string chave = "35240112345678000199590001234560001234567890";
            replicarVendaFinalizada("venda_sat", new Data.CFeSAT { NumeroIdentificacaoDocumento = 654, ChaveAcessoVenda = "CFe" + chave, DataHoraVenda = DateTime.Now }, true);

            Assert.Equal("59|654|" + chave, consultar(retaguarda, "SELECT MODELO || '|' || NUM_NF || '|' || CHAVE_ACESSO FROM ECF_CONSUMIDOR WHERE EMPRESA_ID = 1 AND PDV_ID = 1 AND CFWIN_ID = " + venda.Id));
            // The 40.00 by Cartão POS in 2 is the sale's card movement, one row an instalment with half the value, its card, authorisation
            // and NSU; deposits by term (the card has none, so each date is its base: the cash register's day, since a SAT sale has no
            // ECF start time for profile 126 to take, and the day after for the second).
            Assert.Equal(string.Format("1/2|7|20.0000|A12345|000987|{0:yyyy-MM-dd} 2/2|7|20.0000|A12345|000987|{1:yyyy-MM-dd}", DateTime.Today, DateTime.Today.AddDays(1)),
                consultar(retaguarda, "SELECT LIST(NUM_PARCELAS || '/' || TOT_PARCELAS || '|' || CARTAO_ID || '|' || VAL_CARTAO || '|' || AUTORIZACAO || '|' || NSU || '|' || CAST(DAT_DEPOSITO AS DATE), ' ') " +
                "FROM (SELECT M.* FROM MOVIMENTO_CARTAO M JOIN ECF_CONSUMIDOR E ON E.ECF_CONSUMIDOR_ID = M.ECF_CONSUMIDOR_ID WHERE E.CFWIN_ID = " + venda.Id + " ORDER BY M.NUM_PARCELAS)"));
        }

        [Fact]
        public void VendaCanceladaAposOEncerramentoVaiParaAsTabelasDeCancelamento()
        {
            replicarVendaFinalizada("venda_cancelada");

            // The sale cancelled after closing, with its NFC-e's cancellation authorized, as the till's NFC-e cancellation leaves them.
            var nfce = (Data.NFCe)venda.DocumentoFiscal;
            nfce.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Autorizado;
            nfce.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;
            venda.Situacao = SituacoesVenda.CanceladaAposEncerramento;
            DAONegocio.Salvar(nfce);
            DAONegocio.Salvar(venda);
            passarCaixaParaRetaguarda();

            string filtro = " WHERE EMPRESA_ID = 1 AND PDV_ID = 1 AND CFWIN_ID = " + venda.Id;
            Assert.Equal(0, System.Convert.ToInt32(consultar(retaguarda, "SELECT COUNT(*) FROM ECF_CONSUMIDOR" + filtro)));
            Assert.Equal((short)StatusNfPfWin.Cancelada, consultar(retaguarda, "SELECT STATUS FROM ECF_CONSUMIDOR_CANC" + filtro));
            string cupom = "(SELECT ECF_CONSUMIDOR_ID FROM ECF_CONSUMIDOR_CANC" + filtro + ")";
            Assert.Equal(2, System.Convert.ToInt32(consultar(retaguarda, "SELECT COUNT(*) FROM ITEM_ECF_CONSUMIDOR_CANC WHERE ECF_CONSUMIDOR_ID = " + cupom)));
            Assert.Equal(100m, consultar(retaguarda, "SELECT VALOR FROM PAGAMENTO_ECF_CONSUMIDOR_CANC WHERE ECF_CONSUMIDOR_ID = " + cupom));
            Assert.Equal(0, System.Convert.ToInt32(consultar(retaguarda, "SELECT (SELECT COUNT(*) FROM MOVIMENTO_PRODUTO) + (SELECT COUNT(*) FROM MOVIMENTO_LOCAL_ESTOQUE) + " +
                "(SELECT COUNT(*) FROM ABASTECIMENTO_AUTOMACAO) + (SELECT COUNT(*) FROM ITEM_ECF_CONSUMIDOR) + (SELECT COUNT(*) FROM PAGAMENTO_ECF_CONSUMIDOR) FROM RDB$DATABASE")));
        }
    }
}
