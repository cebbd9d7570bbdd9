using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// Credit sales (nota a prazo) and their settlement (quitação) on the till: the customer identified at the
    /// sale's start (PDV_PFWIN.concluirSelecaoClienteVenda), the payment screen's payment with the credit form
    /// (PDV_Eventos.TelaPDV_EventoValorPagamentoInformado), and the settlement screen (PDV.quitacao).
    /// </summary>
    public class VendaPrazoTestes
    {
        // One command on the back office's database, its parameters @p0, @p1, ...: the first value it gives.
        private static object Consultar(string banco, string sql, params object[] valores)
        {
            using (var conexao = new FirebirdSql.Data.FirebirdClient.FbConnection(banco))
            {
                conexao.Open();
                var comando = new FirebirdSql.Data.FirebirdClient.FbCommand(sql, conexao);
                for (int i = 0; i < valores.Length; i++)
                    comando.Parameters.AddWithValue("@p" + i, valores[i]);
                return comando.ExecuteScalar();
            }
        }

        // A customer of the back office allowed to buy on credit (a Prazo, person parameter 5 "1":
        // Pessoa.SituacaoCreditoAutorizado), with a credit limit of 100.00 (parameter 8: Pessoa.ParametroLimiteCreditoPrazo).
        private static void CadastrarClientePrazo()
        {
            var prazo = new Data.Prazo { Id = 1, Descricao = "30 DIAS", TipoFechamento = 0, Dia1 = 30, Fechamento = false };
            var autorizado = new ParametroAtributoLogico { Id = 5, Descricao = "AUTORIZADO A USAR CREDITO", TipoEntidade = 0, TipoClassePessoa = 1, TipoDado = "T", Ordem = 5 };
            var limite = new ParametroAtributoLogico { Id = 8, Descricao = "LIMITE DE CREDITO NOTAS A PRAZO", TipoEntidade = 0, TipoClassePessoa = 1, TipoDado = "V", Ordem = 8 };
            var cliente = new Data.Cliente { Id = 2, Codigo = 10, Nome = "CLIENTE PRAZO", TipoPessoa = "F", NumeroCPFCNPJ = "52998224725", Ativo = true, Prazo = prazo, DataIncluido = DateTime.Today };
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                foreach (object cadastro in new object[] { prazo, autorizado, limite, cliente, new ValorParametroPessoa { Valor = "1", ParametroAtributoLogico = autorizado, Pessoa = cliente }, new ValorParametroPessoa { Valor = "100", ParametroAtributoLogico = limite, Pessoa = cliente } })
                    Sistema.Sessao.Save(cadastro);
                transacao.Commit();
            }
            Sistema.Sessao.Clear();
        }

        // A sale to the customer as the till makes it, paid with the credit form (a note, or Crediário) as the payment
        // screen pays it: true when the payment was accepted and the sale finished.
        private static bool VenderAPrazo(PostoTeste posto, int quantidade, ClassesFormaPagamento classe = ClassesFormaPagamento.NotaPrazo, bool desfazerPagamento = false)
        {
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            Data.Cliente cliente = Melnorel.RenlaZa.Business.Cliente.RecuperarPorCodigo(10);
            Assert.True(Melnorel.RenlaZa.Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(cliente, null, null, TiposEntidadePesquisada.Cliente, false, out bool bloquearPrazo, out bool bloquearCheque, out bool obrigarVeiculo, FinalidadesValidacaoCliente.PDV), string.Join("|", posto.Operador.Mensagens));
            bool precoEspecial = false;
            Melnorel.RenlaZa.Business.PDV.AtribuirCliente(cliente, null, null, ref precoEspecial);
            Melnorel.RenlaZa.Business.PDV.VendaAtual.BloquearPagamentoCreditoPrazo = bloquearPrazo;

            Assert.True(Melnorel.RenlaZa.Business.PDV.AbrirCupom(TiposVenda.VendaComum, TiposOrigemVenda.PDV, Sistema.UltimoCaixa));
            Data.Venda venda = Melnorel.RenlaZa.Business.PDV.VendaAtual;
            var atendente = (Data.Funcionario)Melnorel.RenlaZa.Business.Pessoa.Recuperar("1", ClassesPessoa.Funcionario);
            Melnorel.RenlaZa.Business.Venda.AdicionarItem(venda, new ItemVenda { Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(1), NumeroItem = 1, Quantidade = quantidade, PrecoUnitario = 30, ValorTotal = 30 * quantidade, Situacao = SituacoesItemVenda.Valido, Atendente = atendente }, null);

            Data.FormaPagamento notaPrazo = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(classe);
            if (!Melnorel.RenlaZa.Business.PDV.ValidarValorPagamento(notaPrazo, null, venda.SaldoAPagar)
                || !Melnorel.RenlaZa.Business.PDV.RealizarPagamento(notaPrazo, null, null, venda.SaldoAPagar, true, null, null, 1))
                return false;
            // Or the payment screen's undo of the last payment (PDV.cancelarUltimoPagamentoOperacaoAtual), the sale left open.
            if (desfazerPagamento)
            {
                Melnorel.RenlaZa.Business.Venda.CancelarUltimoPagamento(venda);
                return true;
            }
            // The sale's finishing after its fiscal document (PDV.FinalizarOperacao), as the shift's closing test finishes it.
            Melnorel.RenlaZa.Business.Venda.Finalizar(venda);
            return true;
        }

        [Fact]
        public void VendaAPrazoDentroDoLimiteGravaANotaAcimaDoLimiteERecusadaEAQuitacaoRecebeANota() => PostoTeste.NoPrograma(() =>
        {
            // The over-limit action of the payment (1 warn, 2 refuse, 3 password): refuse; the NF-e settings the
            // customer's identification reads (Cliente.ClientePJNFEObrigatoriaNaoConfigurada); Crediário in at most 6 instalments.
            var posto = new PostoTeste("t89b_prazo", (PerfisLogicos.VALOR_LIMITE_CONSIGNADO, "2"), (PerfisLogicos.MAX_PARCELAS_CREDIARIO, "6"), (PerfisLogicos.NFeHabilitado, "N"), (PerfisLogicos.SerieNfeUtilizada, "1"), (PerfisLogicos.NumeroNfeUtilizado, "0"), (PerfisLogicos.Perfil128_ImprimirExtratoNotasQuitadas, "s"));
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            // What the registration gives behind its check: the state (Registro.UF), read by the receipt's mandatory
            // texts, and the company (Registro.IdEmpresa), whose notes the settlement looks for.
            CacheDados.UFRegistroCliente = "SP";
            Sistema.Registro.IdEmpresa = 1;
            CadastrarClientePrazo();

            // Within the limit: 2 x 30.00 = 60.00 of 100.00, the debt recorded.
            Assert.True(VenderAPrazo(posto, 2), string.Join("|", posto.Operador.Mensagens));
            Sistema.Sessao.Clear();
            Data.Requisicao nota = Sistema.Sessao.QueryOver<Data.Requisicao>().List().Single();
            Assert.Equal(60, nota.Valor);
            Assert.True(SituacoesNotaPrazo.EmAberto == nota.Situacao, string.Join("|", posto.Operador.Mensagens.Concat(posto.Operador.Perguntas)));
            Assert.Equal(2, nota.Cliente.Id);
            Assert.Equal(40, Melnorel.RenlaZa.Business.Cliente.ConsultarSaldoAtualCreditoNotasPrazo(TiposEntidadeCredito.Cliente, nota.Cliente));

            // Over the limit: another 60.00 with 40.00 left is refused, no debt recorded.
            int mensagens = posto.Operador.Mensagens.Count;
            Assert.False(VenderAPrazo(posto, 2));
            Assert.Contains(posto.Operador.Mensagens.Skip(mensagens), m => m.Contains("ultrapassa o saldo disponível de Notas a Prazo"));
            // The operator cancels the refused sale.
            Assert.True(Melnorel.RenlaZa.Business.PDV.CancelarVenda(Melnorel.RenlaZa.Business.PDV.VendaAtual), string.Join("|", posto.Operador.Mensagens));
            Sistema.Sessao.Clear();
            Assert.Single(Sistema.Sessao.QueryOver<Data.Requisicao>().List());

            // Within the 40.00 left: 30.00 by Crediário in 3 instalments 30 days apart (PDV.RealizarPagamento's steps), as the
            // instalment screen (004 TelaCrediario.AtribuirValorTotalEsperado) hands them over: new, the first due on the
            // shift's date. The note and its 3 instalments are recorded, the sale finished.
            posto.Operador.Respostas["Número de parcelas"] = "3";
            posto.Operador.Respostas["Dias entre as parcelas"] = "30";
            posto.Operador.Metodos["SolicitarDesdobramentoParcelasCrediario"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, Enumerable.Range(0, (int)a[1]).Select(i =>
                new ParcelaCrediario { NumeroParcela = i + 1, DataVencimento = Sistema.UltimoCaixa.DataMovimento.AddDays((int)a[2] * i), DiasParaVencimento = (int)a[2] * i, Valor = (double)a[0] / (int)a[1], PorcentagemValorTotalCrediario = 100.0 / (int)a[1] }).ToList());
            // First that payment undone on the payment screen: the payment, its note and its 3 instalments deleted, the
            // sale then cancelled.
            Assert.True(VenderAPrazo(posto, 1, ClassesFormaPagamento.Crediario, true), string.Join("|", posto.Operador.Mensagens));
            Assert.True(Melnorel.RenlaZa.Business.PDV.CancelarVenda(Melnorel.RenlaZa.Business.PDV.VendaAtual), string.Join("|", posto.Operador.Mensagens));
            Sistema.Sessao.Clear();
            Assert.Single(Sistema.Sessao.QueryOver<Data.Requisicao>().List());
            Assert.Empty(Sistema.Sessao.QueryOver<Data.ParcelaCrediario>().List());
            Assert.True(VenderAPrazo(posto, 1, ClassesFormaPagamento.Crediario), string.Join("|", posto.Operador.Mensagens));
            Sistema.Sessao.Clear();
            Data.Requisicao crediario = Sistema.Sessao.QueryOver<Data.Requisicao>().Where(r => r.Id != nota.Id).List().Single();
            Assert.Equal("30|2|" + SituacoesVenda.Finalizada, crediario.Valor + "|" + crediario.Cliente.Id + "|" + crediario.DetalhePagamentoNotaPrazo.Pagamento.Venda.Situacao);
            Assert.Equal(new[] { "1|10|0", "2|10|30", "3|10|60" }, crediario.Parcelas.OrderBy(p => p.NumeroParcela).Select(p => p.NumeroParcela + "|" + p.Valor + "|" + (p.DataVencimento - crediario.DataMovimento.Date).Days));

            // The settlement (PDV.quitacao) after the screen's return to a free till (PDV.IniciarNovaOperacao): the
            // customer's receipt of his open notes in the back office, the note chosen and its value paid with the
            // payment screen's cash payment, then its finishing (PDV_Eventos.finalizarOperacao), which settles the note
            // there. The back office (its stand-in database) holds the customer's open note; the till reaches it through
            // the replication's channel, with the back office's login of the installation's cfwin.cfg.
            Melnorel.RenlaZa.Business.PDV.IniciarNovaOperacao();
            string retaguarda = BancoRetaguardaTeste.CriarBanco("/var/lib/renlaza/t89b_prazo_retaguarda.fdb");
            Consultar(retaguarda, "INSERT INTO REQUISICAO (EMPRESA_ID, REQUISICAO_ID, DAT_MOVIMENTO, EMPRESA_PESSOA_ID, PESSOA_ID, VAL_TOTAL, CFWIN_ID) VALUES (1, @p0, @p1, 1, 2, @p2, @p0)", nota.Id, nota.DataMovimento, (decimal)nota.Valor);
            Consultar(retaguarda, "INSERT INTO ITEM_REQUISICAO (EMPRESA_ID, REQUISICAO_ID, PRODUTO_ID, QTDE, VAL_ITEM) VALUES (1, @p0, 1, 2, 60)", nota.Id);
            Consultar(retaguarda, "INSERT INTO PRODUTO (PRODUTO_ID, DESCRICAO) VALUES (1, 'OLEO LUBRIFICANTE 1L')");
            System.IO.File.WriteAllLines(System.IO.Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, "SYSDBA")), "SenhaUsuarioAdmBD=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, "masterkey")) });
            Melnorel.RenlaZa.Replicador.Business.Replicador.Inicializar(false, new Melnorel.RenlaZa.Business.ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = "/var/lib/renlaza/t89b_prazo_retaguarda.fdb" });
            posto.Operador.OpcoesEscolhidas.Add("Recebimento de clientes");
            posto.Operador.Metodos["SolicitarIdentificacaoCliente"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.OK, Melnorel.RenlaZa.Business.Cliente.RecuperarPorCodigo(10));
            posto.Operador.Metodos["SolicitarItensQuitacao"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.OK, ((System.Collections.IList)a[2]).Cast<object>().ToList());
            posto.Operador.Metodos["SolicitarInformacoesQuitacao"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.OK, (decimal)a[1]);
            posto.Operador.Respostas["Observação da quitação"] = "PAGO EM DINHEIRO";
            // The statement of the settled notes (profile 128), as ComunicacaoUsuario shows it: its layout loaded from the
            // program's folder (VisualizacaoRelatorioNotasPrazoQuitadas), its data from the back office.
            global::RenlaZa.Reports.Data.ExtratoNotasPrazoQuitadas extrato = null;
            posto.Operador.Metodos["ApresentarRelatorioNotasPrazoQuitadas"] = a =>
            {
                new CrystalDecisions.CrystalReports.Engine.ReportDocument().Load(System.IO.Path.Combine(Util.PastaExecutavel, "RelatorioExtratoNotasPrazoQuitadas.rpt"));
                extrato = Melnorel.RenlaZa.Business.Quitacao.ObterDadosRequisicoes((Data.Quitacao)a[0]);
                return null;
            };
            Data.Quitacao quitacao = Melnorel.RenlaZa.Business.Quitacao.IdentificarFuncionarioResponsavel(Melnorel.RenlaZa.Business.Quitacao.SolicitarQuitacao());
            Assert.True(quitacao != null, string.Join("|", posto.Operador.Mensagens));
            Assert.Equal(60, quitacao.ValorTotal);
            Assert.Equal("REQ", quitacao.DocumentosQuitacao.Single().Documento);
            Assert.True(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(Sistema.Sessao.Get<Data.FormaPagamento>(1), null, null, 60, true, null, null, 1), string.Join("|", posto.Operador.Mensagens));
            Assert.Equal(0, quitacao.SaldoAPagar);
            bool encerrarPDV = false, cupomCancelado = false, efetivou = false;
            Assert.True(Melnorel.RenlaZa.Business.PDV.FinalizarOperacao(ref encerrarPDV, ref cupomCancelado, ref efetivou), string.Join("|", posto.Operador.Mensagens));

            // The back office's receipt of the note's 60.00 paid, the note settled by it (no longer open), and the
            // till's record of the settlement with that receipt.
            Assert.True(quitacao.Efetivada && quitacao.IdRecibo > 0);
            Assert.Equal(quitacao.IdRecibo + "|2|1|60.00|60.00", Consultar(retaguarda, "SELECT RECIBO_PAGAMENTO_ID || '|' || PESSOA_ID || '|' || QTD_NOTA_SELEC || '|' || VAL_NOTA_SELEC || '|' || VAL_PAGO FROM RECIBO_PAGAMENTO"));
            Assert.Equal(quitacao.IdRecibo, Consultar(retaguarda, "SELECT RECIBO_PAGAMENTO_ID FROM REQUISICAO WHERE REQUISICAO_ID = @p0", nota.Id));
            Assert.Empty(Melnorel.RenlaZa.Business.Quitacao.RecuperarNotasAbertoCliente(2, out bool erro));
            Assert.True(extrato != null, string.Join("|", posto.Operador.Mensagens));
            var produto = extrato.ProdutosRequisicoesQuitacao.Single();
            Assert.Equal(nota.Id + "|OLEO LUBRIFICANTE 1L|2|60", extrato.NotasPrazoQuitacao.Single().Nota_ID + "|" + produto.Descricao + "|" + (double)produto.Qtde + "|" + (double)produto.Valor);
            Sistema.Sessao.Clear();
            Data.Quitacao gravada = Sistema.Sessao.QueryOver<Data.Quitacao>().List().Single();
            Assert.Equal(quitacao.IdRecibo + "|60|" + Sistema.UltimoCaixa.Id, gravada.IdRecibo + "|" + gravada.ValorTotal + "|" + gravada.Caixa.Id);
        });
    }
}
