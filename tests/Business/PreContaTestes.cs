using System;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// A tab (pré-conta) on the till: the till window switched to the order-ticket mode (PDV.alternarEntrePDVePDA),
    /// the tab card taken (PainelPreConta, PDV.PainelPreConta_RecuperarFicha), its items sold into it and its edition
    /// finished (PDV.finalizarAlteracoesPreConta); back in the till mode the card read into a sale
    /// (PDV_PFWIN.procurarBaixarFichaPreConta), paid in cash and finished. With the profile EnviarOrdemProducao the
    /// finished edition sends the tab's products to their production queue (FilaProducao.EnviarOrdemProducao). With
    /// IntegracaoCatraca 1 the turnstile's folder (PastaComunicacaoCatraca) gets the card's events (ComunicacaoCatraca).
    /// </summary>
    public class PreContaTestes
    {
        [Fact]
        public void PreContaAbertaComItensViraVenda() => PostoTeste.NoPrograma(() =>
        {
            string pastaCatraca = Path.Combine(Path.GetTempPath(), "t89_preconta_catraca");
            if (Directory.Exists(pastaCatraca))
                Directory.Delete(pastaCatraca, true);
            Directory.CreateDirectory(pastaCatraca);
            var posto = new PostoTeste("t89_preconta", (PerfisLogicos.EnviarOrdemProducao, "s"),
                (PerfisLogicos.IntegracaoCatraca, "1"), (PerfisLogicos.PastaComunicacaoCatraca, pastaCatraca));
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                // The back office's order-ticket terminal of this till, a free tab card, and the products' group
                // (Produto.RecuperarPorId reads the products through it), the products sent to the tills and printed
                // in the kitchen's production queue.
                var grupo = new ProdutoNivel1 { Id = 1, Descricao = "CONVENIENCIA" };
                Sistema.Sessao.Save(grupo);
                var cozinha = new FilaImpressao { Id = 1, Descricao = "COZINHA", NumeroColunasImpressao = 42, Ativa = true };
                Sistema.Sessao.Save(cozinha);
                foreach (var produto in Sistema.Sessao.QueryOver<Data.Produto>().List())
                {
                    produto.ProdutoNivel1 = grupo;
                    produto.ReplicarParaCaixa = true;
                    produto.FilaImpressao = cozinha;
                }
                Sistema.Sessao.Save(new PDA { Id = 1, Descricao = "PDA 1", Ativo = true, Cobertura = Sistema.Sessao.Get<Cobertura>(1) });
                Sistema.Sessao.Save(new Data.FichaPreConta { Id = 5, CodigoBarras = "5", Ativa = true, Situacao = SituacoesFichaPreConta.Livre });
                transacao.Commit();
            }
            Sistema.Sessao.Clear();
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            var atendente = (Data.Funcionario)Melnorel.RenlaZa.Business.Pessoa.Recuperar("1", ClassesPessoa.Funcionario);

            // The order-ticket mode (alternarEntrePDVePDA).
            Sistema.RegistrarPDA(Melnorel.RenlaZa.Business.PreConta.RecuperarPDAPorId(Sistema.NumeroTerminal));
            ComunicacaoECF.DesativarECF();
            CacheDados.ExecutandoAplicativoPDA = true;
            CacheDados.ExecutandoAplicativoPDV = false;
            Util.DefinirNomesModuloPDA();

            // The tab card typed (PainelPreConta) and taken for edition with its attendant.
            Data.FichaPreConta ficha = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarValidarFicha("5", true, out SituacoesFichaPreConta situacao);
            Assert.True(ficha != null, string.Join("|", posto.Operador.Mensagens));
            Melnorel.RenlaZa.Business.PDV.AtribuirAtendente(atendente);
            Melnorel.RenlaZa.Business.PDV.FichaEmEdicao = ficha;
            Melnorel.RenlaZa.Business.PDV.QtdItensValidosPreContaAntesEdicao = Melnorel.RenlaZa.Business.FichaPreConta.ObterQuantidadeItensValidosPreConta(ficha);

            // Two items sold into the tab.
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            Assert.True(Melnorel.RenlaZa.Business.PDV.AbrirCupom(TiposVenda.VendaComum, TiposOrigemVenda.PDV, Sistema.UltimoCaixa), string.Join("|", posto.Operador.Mensagens));
            Data.Venda venda = Melnorel.RenlaZa.Business.PDV.VendaAtual;
            Melnorel.RenlaZa.Business.Venda.AdicionarItem(venda, new ItemVenda { Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(2), NumeroItem = 1, Quantidade = 2, PrecoUnitario = 3.5, ValorTotal = 7, Situacao = SituacoesItemVenda.Valido, Atendente = atendente }, null);
            Melnorel.RenlaZa.Business.Venda.AdicionarItem(venda, new ItemVenda { Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(1), NumeroItem = 2, Quantidade = 1, PrecoUnitario = 30, ValorTotal = 30, Situacao = SituacoesItemVenda.Valido, Atendente = atendente }, null);

            // finalizarAlteracoesPreConta: the production order sent, the card released with its tab.
            var comandos = new System.Collections.Generic.List<ComandoBD>();
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnviarOrdemProducao) == "s")
                FilaProducao.EnviarOrdemProducao(Melnorel.RenlaZa.Business.PDV.FichaEmEdicao, ref comandos);
            Melnorel.RenlaZa.Business.PDV.FichaEmEdicao.Situacao = SituacoesFichaPreConta.Liberada;
            Melnorel.RenlaZa.Business.PDV.FichaEmEdicao.NumeroTerminalEditando = 0;
            comandos.Add(new ComandoBD(Melnorel.RenlaZa.Business.PDV.FichaEmEdicao, TipoComandoBD.Atualizar));
            Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandos);
            Melnorel.RenlaZa.Business.PDV.FichaEmEdicao = null;
            Melnorel.RenlaZa.Business.PDV.QtdItensValidosPreContaAntesEdicao = 0;

            Sistema.Sessao.Clear();
            Data.PreConta preConta = Sistema.Sessao.QueryOver<Data.PreConta>().List().Single();
            Assert.Equal(2, preConta.Itens.Count);
            Assert.Equal(preConta.Id, Sistema.Sessao.Get<Data.FichaPreConta>(5).PreConta.Id);
            // One production order holding both items, its print task queued for the kitchen (029 prints it).
            OrdemProducao ordem = Sistema.Sessao.QueryOver<OrdemProducao>().List().Single();
            Assert.All(preConta.Itens, i => Assert.Equal(ordem.Id, i.OrdemProducao.Id));
            Assert.Equal(SituacoesTarefa.Pendente, ordem.Tarefa.Situacao);
            Assert.Equal(TiposTarefa.Impressao, ordem.Tarefa.TipoTarefa);
            Assert.Equal(1, ordem.Tarefa.IdentificadorFila);
            Assert.Contains("AGUA", ordem.Tarefa.Conteudo);

            // The tab reopened on the till window (PDV.PainelPreConta_RecuperarFicha): its values checked against the
            // sale's and copied into the sale it goes on as; then the card given back as it was found.
            ficha = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarValidarFicha("5", true, out situacao);
            Melnorel.RenlaZa.Business.PreConta.ValidarEquivalenciaPropriedadesPreContaVenda();
            venda = Melnorel.RenlaZa.Business.Venda.RecuperarVendaFromPreConta(ficha);
            Assert.Equal(37, venda.Itens.Sum(i => i.ValorTotal));
            Melnorel.RenlaZa.Business.PreConta.RetornarSituacaoFicha(ficha, situacao);

            // Back to the till mode, a new sale: the card read into it, paid in cash and finished.
            ComunicacaoECF.ReativarECF();
            CacheDados.ExecutandoAplicativoPDA = false;
            CacheDados.ExecutandoAplicativoPDV = true;
            Util.DefinirNomesModuloPDV();
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            ficha = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarValidarFicha("5", true, out situacao);
            Assert.True(ficha != null && ficha.PreConta != null, string.Join("|", posto.Operador.Mensagens));
            Assert.True(Melnorel.RenlaZa.Business.PreConta.EfetivarVendaPreConta(ficha, out string mensagem, out bool solicitarCliente), mensagem + "|" + string.Join("|", posto.Operador.Mensagens));
            venda = Melnorel.RenlaZa.Business.PDV.VendaAtual;
            Assert.Equal(37, venda.ValorTotalLiquido);
            Assert.True(Melnorel.RenlaZa.Business.PDV.RealizarPagamento(Sistema.Sessao.Get<Data.FormaPagamento>(1), null, null, 40, true, null, null, 1), string.Join("|", posto.Operador.Mensagens));
            Melnorel.RenlaZa.Business.Venda.Finalizar(venda);

            Sistema.Sessao.Clear();
            Data.Venda vendida = Sistema.Sessao.Get<Data.Venda>(venda.Id);
            Assert.Equal(SituacoesVenda.Finalizada, vendida.Situacao);
            Assert.Equal(2, vendida.Itens.Count(i => i.Situacao == SituacoesItemVenda.Valido));
            Assert.Equal(SituacoesFichaPreConta.Livre, Sistema.Sessao.Get<Data.FichaPreConta>(5).Situacao);
            // The turnstile told the paid card is released: its file for the card holds the event L.
            var evento = System.Xml.Linq.XDocument.Load(Path.Combine(pastaCatraca, "5.xml")).Descendants("ROW").Single();
            Assert.Equal("5", (string)evento.Attribute("ID_COMANDA"));
            Assert.Equal("L", (string)evento.Attribute("EVENTO"));
        });
    }
}
