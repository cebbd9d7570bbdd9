/*
 * A cash supply and withdrawal and a fuel price change made on the till reach the back office through the
 * queue: the till (tests/Business/PostoTeste) records them as its windows do, its triggers queue them in
 * REPLICACAO_FILA, and the pass Replicador.replicarDeCaixaParaRetaguarda (from the point after the till's
 * registration check, with the company that check loads) writes them into the back office with the PFWin
 * stand-in schema (stubs/RetaguardaPFWin).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Tests.Business;
using Xunit;
using ServicoReplicador = Melnorel.RenlaZa.Replicador.Business.Replicador;
using ConexaoBancoDados = Melnorel.RenlaZa.Business.ConexaoBancoDados;
using TarefaReplicacaoNegocio = Melnorel.RenlaZa.Business.TarefaReplicacao;

namespace Melnorel.RenlaZa.Tests.ReplicadorBusiness
{
    public class MovimentosRetaguardaTests
    {
        private static object consultar(string banco, string sql)
        {
            using (var conexao = new FbConnection(banco))
            {
                conexao.Open();
                return new FbCommand(sql, conexao).ExecuteScalar();
            }
        }

        [Fact]
        public void SuprimentoSangriaEPrecoDeCombustivelDoCaixaChegamARetaguarda() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("r3b_replic_caixa_movimentos");
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            var funcionario = (Data.Funcionario)Melnorel.RenlaZa.Business.Pessoa.Recuperar("1", ClassesPessoa.Funcionario);

            // PDV.suprimento and PDV.sangria (the MovimentoCaixa window), as CaixaTestes makes them.
            Melnorel.RenlaZa.Business.Caixa.SalvarMovimentoCaixa(new Suprimento { ContaCorrente = Melnorel.RenlaZa.Business.ContaCorrente.RecuperarPorId(1), DataHoraCPU = DateTime.Now, Valor = 100, Caixa = Sistema.UltimoCaixa, Observacao = "TROCO", Funcionario = funcionario }, true);
            Melnorel.RenlaZa.Business.Caixa.SalvarMovimentoCaixa(new Sangria { TipoRetirada = Melnorel.RenlaZa.Business.Caixa.RecuperarTipoRetiradaPorId(1), ContaCorrente = Melnorel.RenlaZa.Business.ContaCorrente.RecuperarPrimeiraContaTipoCaixa(), DataHoraCPU = DateTime.Now, Valor = 30, Caixa = Sistema.UltimoCaixa, Funcionario = funcionario }, true);

            // TelaPrecoCombustivel.buttonGravar_Click: a new price of gasoline from today's second shift.
            var gasolina = Sistema.Sessao.Get<Data.Combustivel>(1);
            var preco = Melnorel.RenlaZa.Business.Combustivel.RecuperarPrecoCombustivel(gasolina, DateTime.Today, 2) ?? new PrecoCombustivel();
            preco.Combustivel = gasolina;
            preco.DataMovimento = DateTime.Today;
            preco.Turno = 2;
            preco.PrecoCusto = 5.1;
            preco.PrecoVendaVista = 6.29;
            preco.PrecoVendaPrazo = 6.49;
            preco.PercentualICMS = 18;
            preco.CadastradoPDV = true;
            preco.ImpedirReplicacao = false;
            Melnorel.RenlaZa.Business.Combustivel.SalvarPrecoCombustivel(new List<PrecoCombustivel> { preco });

            // The replicator of this till, with the back office and the company its registration check loads.
            string arquivoRetaguarda = "/var/lib/renlaza/r3b_replic_retaguarda_movimentos.fdb";
            string retaguarda = BancoRetaguardaTeste.CriarBanco(arquivoRetaguarda);
            File.WriteAllLines(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + cifrado("SYSDBA"), "SenhaUsuarioAdmBD=" + cifrado("masterkey") });
            Assert.True(ServicoReplicador.Inicializar(false, new ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = arquivoRetaguarda }), ServicoReplicador.MensagemReplicador);
            typeof(ServicoReplicador).GetField("registroConexaoAtual", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Registro { IdEmpresa = 1, UF = "SP", IdEmpresaClientes = 1, IdEmpresaContasCorrentes = 1 });
            ServicoReplicador.Caixa.Sessao = Sistema.Sessao;
            Melnorel.RenlaZa.Business.DAO.Salvar(new ReplicacaoStatus { Id = 1, Status = "0" });
            Sistema.Sessao.Clear();

            // replicarDeCaixaParaRetaguarda after the check.
            ReplicacaoStatus situacao = Sistema.Sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
            List<Data.TarefaReplicacao> tarefas = TarefaReplicacaoNegocio.RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(Sistema.Sessao, situacao.UltimoIdReplicadoOrigemCF);
            ServicoReplicador.Retaguarda.Processar(ServicoReplicador.Caixa.ObterDados(ServicoReplicador.Caixa.ObterInstrucoes(tarefas)), tarefas, situacao);

            Assert.Equal("1|100.00|TROCO;2|30.00|", consultar(retaguarda, "SELECT LIST(TIPO_MOVIMENTO_CAIXA || '|' || VALOR || '|' || COALESCE(OBSERVACAO, ''), ';') FROM (SELECT * FROM MOVIMENTO_CAIXA WHERE EMPRESA_ID = 1 AND PDV_ID = 1 AND TURNO_ID = 1 ORDER BY TIPO_MOVIMENTO_CAIXA)"));
            Assert.Equal("6.2900|6.4900|18.0000", consultar(retaguarda, string.Format("SELECT PRC_VEN_VISTA || '|' || PRC_VEN_PRAZO || '|' || PER_ICMS FROM PRECO_COMB WHERE EMPRESA_ID = 1 AND COMBUSTIVEL_ID = 1 AND DAT_MOVIMENTO = '{0:yyyy-MM-dd}' AND TURNO_ID = 2", DateTime.Today)));
        });

        private static string cifrado(string valor)
        {
            return Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, valor));
        }
    }
}
