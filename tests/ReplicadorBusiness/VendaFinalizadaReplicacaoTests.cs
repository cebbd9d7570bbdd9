/*
 * Finishes one sale on a fresh till database and checks that the till side of the replicator reads
 * exactly that sale back out for the back office. The replicator is initialized against a
 * back-office database first, and then the till session is configured. Caixa.Sessao is given the
 * same session that DAO saves through, so the sale written by Venda.Finalizar is visible to the
 * read. A hand-built VENDA insert task keyed by the sale's Id then goes through ObterInstrucoes
 * and ObterDados.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;

namespace Melnorel.RenlaZa.Tests.ReplicadorBusiness
{
    public class VendaFinalizadaReplicacaoTests
    {
        [Fact]
        public void VendaFinalizadaNoCaixaESelecionadaParaARetaguarda()
        {
            var bdCaixa = BancoTeste.CriarBanco("e2_replicador_venda");
            // The assertion message is MensagemReplicador, so a failed initialization reports the
            // replicator's own reason.
            Assert.True(ServicoReplicador.Inicializar(false, new Melnorel.RenlaZa.Business.ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = "/var/lib/renlaza/e2_retaguarda.fdb" }), ServicoReplicador.MensagemReplicador);
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "CAIXA", DadosConexao = bdCaixa.DadosConexao, Senha = "masterkey" });
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;

            var terminal = new Data.PDV { Id = 1, Descricao = "PDV 1", Ativo = true };
            // The terminal and the cash register are saved before the sale that points at them.
            Melnorel.RenlaZa.Business.DAO.Salvar(terminal);
            var caixa = new Data.Caixa { PDV = terminal, DataMovimento = DateTime.Today, Turno = 1, Status = TiposStatusCaixa.Aberto, DataHoraAberturaCPU = DateTime.Now };
            Melnorel.RenlaZa.Business.DAO.Salvar(caixa);
            PDV.VendaAtual = new Data.Venda { Caixa = caixa, DataHoraInicioOperacaoCPU = DateTime.Now, ValorTotalLiquido = 30 };
            Melnorel.RenlaZa.Business.Venda.Finalizar(PDV.VendaAtual);

            // The pass C->R turns the sale's pending task into the query that reads what goes to the back office.
            var tarefas = new List<Data.TarefaReplicacao> { new Data.TarefaReplicacao { Id = 1, Tabela = "VENDA", Operacao = "I", ChavePrimaria = PDV.VendaAtual.Id.ToString() } };
            // ChavePrimaria is the Id the sale carries after Finalizar, so the instructions select
            // that one VENDA row.
            var dados = ServicoReplicador.Caixa.ObterDados(ServicoReplicador.Caixa.ObterInstrucoes(tarefas));

            // Single throws unless exactly one entry is for VENDA, and Cast throws if its Objetos
            // hold anything other than Data.Venda.
            var vendas = dados.Single(d => d.NomeTabela == "VENDA").Objetos.Cast<Data.Venda>().ToList();
            // Assert.Single also fails when no sale or more than one sale comes back.
            Assert.Equal(PDV.VendaAtual.Id, Assert.Single(vendas).Id);
        }
    }
}
