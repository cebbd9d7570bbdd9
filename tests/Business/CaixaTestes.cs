/*
 * Runs the till's shift through the business layer as its screens would. Each test runs inside
 * PostoTeste.NoPrograma with its own named database: it logs in as CAIXA, enters the PDV, opens
 * the till and then reads back what was saved. Sistema.UltimoCaixa and Sistema.Sessao are shared
 * across these calls. A test sets UltimoCaixa before AbrirCaixa to choose which shift the window
 * sees, and clears the session before its asserts so they read stored rows rather than cached
 * objects.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The till's shift (014 PDV, EntradaDadosAberturaCaixa, MovimentoCaixa, FechamentoCaixa): opening,
    /// supply and withdrawal, closing; on a database filled as the back office fills it, after the login.
    /// </summary>
    public class CaixaTestes
    {
        [Fact]
        public void AberturaDoCaixaESegundaEntradaNoCaixaAberto() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t1_abertura");
            posto.Iniciar();
            // Entrar yields null when the login passes, so any returned value fails the test and
            // shows what it said.
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            // The check an NFC-e or SAT till makes on entry (PDV.CamposConstrutor.xaml.cs): the system's version is 5.0.0 or above.
            Assert.True(Sistema.VerificarPFWinPreparadoNFCe_e_SAT(out bool falhaAcessoBanco));

            // The argument "1" is the same code used elsewhere to look up the Funcionario through
            // Pessoa.Recuperar, and the asserts below expect that employee as the shift's
            // responsible.
            Data.Caixa caixa = posto.AbrirCaixa("1");

            // Clearing the session makes RecuperarUltimoCaixa load the shift from the database
            // instead of returning the instance AbrirCaixa just built.
            Sistema.Sessao.Clear();
            Data.Caixa aberto = Melnorel.RenlaZa.Business.Caixa.RecuperarUltimoCaixa(Sistema.NumeroTerminal, false);
            Assert.Equal(caixa.Id, aberto.Id);
            Assert.Equal(TiposStatusCaixa.Aberto, aberto.Status);
            Assert.Equal(DateTime.Today, aberto.DataMovimento);
            Assert.Equal(1, aberto.Turno);
            Assert.Equal("JOAO FRENTISTA", aberto.ResponsavelAtual.Nome);

            // The till started again with its shift open: the window enters that shift, no second one is opened.
            Sistema.UltimoCaixa = aberto;
            // With UltimoCaixa pointing at the open shift, the window reuses it. The database
            // still holds a single Caixa, but its responsible list grows from one entry to two.
            posto.AbrirCaixa("1");
            Sistema.Sessao.Clear();
            Assert.Single(Sistema.Sessao.QueryOver<Data.Caixa>().List());
            Assert.Equal(2, Melnorel.RenlaZa.Business.Caixa.RecuperarUltimoCaixa(Sistema.NumeroTerminal, false).ResponsaveisCaixa.Count);
        });

        [Fact]
        public void SuprimentoESangriaAcertamODinheiroDoCaixa() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t1_movimentos");
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            posto.AbrirCaixa("1");
            // The same employee is set on both movements, standing for the responsible chosen in
            // the window.
            var funcionario = (Data.Funcionario)Melnorel.RenlaZa.Business.Pessoa.Recuperar("1", ClassesPessoa.Funcionario);

            // PDV.suprimento: the MovimentoCaixa window (account chosen by its code, value, responsible), the ECF, the save.
            var suprimento = new Suprimento { ContaCorrente = Melnorel.RenlaZa.Business.ContaCorrente.RecuperarPorId(1), DataMovimentoECF = ComunicacaoECF.ObterDataMovimento(), ECF = ComunicacaoECF.DadosECFAtual, DataHoraCPU = DateTime.Now, Valor = 100, Caixa = Sistema.UltimoCaixa, Observacao = "TROCO", Funcionario = funcionario };
            // The operator's messages are joined into the failure text, so a refused ECF emission
            // shows its reason.
            Assert.True(ComunicacaoECF.EmitirSuprimento(suprimento.Valor, "Dinheiro"), string.Join("|", posto.Operador.Mensagens));
            Melnorel.RenlaZa.Business.Caixa.SalvarMovimentoCaixa(suprimento, true);

            // PDV.sangria: the window takes the first cash account of the back office (MovimentoCaixa.Window_Loaded).
            var sangria = new Sangria { TipoRetirada = Melnorel.RenlaZa.Business.Caixa.RecuperarTipoRetiradaPorId(1), ContaCorrente = Melnorel.RenlaZa.Business.ContaCorrente.RecuperarPrimeiraContaTipoCaixa(), DataMovimentoECF = ComunicacaoECF.ObterDataMovimento(), ECF = ComunicacaoECF.DadosECFAtual, DataHoraCPU = DateTime.Now, Valor = 30, Caixa = Sistema.UltimoCaixa, Funcionario = funcionario };
            // A null here would mean the back office has no account of the cash type for the
            // withdrawal.
            Assert.NotNull(sangria.ContaCorrente);
            sangria.Id = 0;
            Assert.True(ComunicacaoECF.EmitirSangria(sangria.Valor), string.Join("|", posto.Operador.Mensagens));
            Melnorel.RenlaZa.Business.Caixa.SalvarMovimentoCaixa(sangria, true);
            // The drawer is opened after the save, as the withdrawal window does.
            Melnorel.RenlaZa.Business.PDV.AbrirGavetaSangria();

            Sistema.Sessao.Clear();
            Data.Caixa caixa = Melnorel.RenlaZa.Business.Caixa.RecuperarUltimoCaixa(Sistema.NumeroTerminal, false);
            // Worked number: the supply of 100 minus the withdrawal of 30 leaves 70 in accounting
            // cash.
            Assert.Equal(70, caixa.DinheiroContabil);
            var movimentos = Melnorel.RenlaZa.Business.Caixa.RecuperarMovimentosCaixa(caixa, true);
            // The movements are sorted by their CPU time, because the retrieval order is not
            // relied on; the supply was stamped first.
            Assert.Equal(new[] { 100d, 30d }, movimentos.OrderBy(m => m.DataHoraCPU).Select(m => m.Valor));
            // The withdrawal's account came from RecuperarPrimeiraContaTipoCaixa, which in this
            // database is the one described as CAIXA GERAL.
            Assert.Equal("CAIXA GERAL", movimentos.OfType<Sangria>().Single().ContaCorrente.Descricao);
        });

        [Fact]
        public void FechamentoDoCaixaComVendaEMovimentosGravaORelatorioEAbreOProximoComOTroco() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t1_fechamento");
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            Data.Caixa caixa = posto.AbrirCaixa("1");
            var funcionario = (Data.Funcionario)Melnorel.RenlaZa.Business.Pessoa.Recuperar("1", ClassesPessoa.Funcionario);
            // Here the movements are only saved, with no ECF fields and no emission, because this
            // test is about what the closing does with them.
            var suprimento = new Suprimento { ContaCorrente = Melnorel.RenlaZa.Business.ContaCorrente.RecuperarPorId(1), DataHoraCPU = DateTime.Now, Valor = 100, Caixa = Sistema.UltimoCaixa, Funcionario = funcionario };
            Melnorel.RenlaZa.Business.Caixa.SalvarMovimentoCaixa(suprimento, true);
            var sangria = new Sangria { TipoRetirada = Melnorel.RenlaZa.Business.Caixa.RecuperarTipoRetiradaPorId(1), ContaCorrente = Melnorel.RenlaZa.Business.ContaCorrente.RecuperarPrimeiraContaTipoCaixa(), DataHoraCPU = DateTime.Now, Valor = 30, Caixa = Sistema.UltimoCaixa, Funcionario = funcionario };
            Melnorel.RenlaZa.Business.Caixa.SalvarMovimentoCaixa(sangria, true);

            // A sale as the till records it: two bottles of water (7.00) paid in cash.
            Melnorel.RenlaZa.Business.PDV.VendaAtual = new Data.Venda();
            // AbrirCupom fills the VendaAtual set just above, and the sale is then read back from
            // PDV.VendaAtual.
            Assert.True(Melnorel.RenlaZa.Business.PDV.AbrirCupom(TiposVenda.VendaComum, TiposOrigemVenda.PDV, Sistema.UltimoCaixa));
            Data.Venda venda = Melnorel.RenlaZa.Business.PDV.VendaAtual;
            Melnorel.RenlaZa.Business.Venda.AdicionarItem(venda, new ItemVenda { Produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(2), NumeroItem = 1, Quantidade = 2, PrecoUnitario = 3.5, ValorTotal = 7, Situacao = SituacoesItemVenda.Valido, Atendente = funcionario }, null);
            Melnorel.RenlaZa.Business.Pagamento.AdicionarPagamento(venda, Sistema.Sessao.Get<Data.FormaPagamento>(1), null, 7, null, null, null);
            Melnorel.RenlaZa.Business.Venda.Finalizar(venda);
            // Worked number: 100 − 30 + 7 from the cash sale gives 77.
            Assert.Equal(77, Sistema.UltimoCaixa.DinheiroContabil);

            // FechamentoCaixa (PDV.solicitarFechamentoCaixa, full closing): the cashier counts the drawer,
            // 20.00 left as change for the next shift and 57.00 in cash, and confirms.
            posto.Operador.Metodos["SolicitarConferenciaCaixa"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmou, ((System.Collections.Generic.List<TipoModalidadeCaixa>)a[1])
                .Where(t => t.Id != 1).Select(t => new ModalidadeCaixa { TipoModalidadeCaixa = t, Valor = t.Id == 2 ? 20 : 57 }).ToList());
            // SolicitarFechamento asks the operator stub for the count, which skips modality 1 and
            // counts 20 for modality 2 and 57 for the rest. Those 20 + 57 equal the 77 of
            // accounting cash, so the count matches.
            Assert.True(Melnorel.RenlaZa.Business.Caixa.SolicitarFechamento(Sistema.UltimoCaixa, false, TiposSaidaRelatorioCaixa.Nenhuma), string.Join("|", posto.Operador.Mensagens));

            Sistema.Sessao.Clear();
            // The shift is read by its id after clearing the session, so the status and report
            // come from the saved row.
            Data.Caixa fechado = Sistema.Sessao.Get<Data.Caixa>(caixa.Id);
            Assert.Equal(TiposStatusCaixa.Fechado, fechado.Status);
            // Each pattern allows any run of spaces between a label and its value, because the
            // report pads its columns. Amounts use a decimal comma.
            foreach (string linha in new[] { @"Total de pessoas atendidas\s+1\r?\n", @"Ticket medio geral de vendas\s+R\$ 7,00", @"DINHEIRO\s+R\$\s+57,00", @"TROCO FINAL\s+R\$\s+20,00", @"SANGRIA DEPOSITO\s+R\$\s+30,00", @"SUPRIMENTO/REFORCO DH\s+R\$\s+100,00" })
                Assert.Matches(linha, fechado.RelatorioFechamento);
            // The counted cash leaves the drawer as the closing's withdrawal.
            Assert.Contains(Melnorel.RenlaZa.Business.Caixa.RecuperarMovimentosCaixa(fechado, true), m => m is Sangria && m.Valor == 57);

            // The next shift opens with the change left in the drawer.
            Sistema.UltimoCaixa = Melnorel.RenlaZa.Business.Caixa.RecuperarUltimoCaixa(Sistema.NumeroTerminal, false);
            // Before this line UltimoCaixa was reloaded with the closed shift, so AbrirCaixa opens
            // a new shift rather than reusing it.
            Data.Caixa proximo = posto.AbrirCaixa("1");
            Assert.NotEqual(caixa.Id, proximo.Id);
            // The new shift starts with only the 20 counted as change for the next shift.
            Assert.Equal(20, proximo.DinheiroContabil);
        });

        [Fact]
        public void EntradaNoPDVDeixaACargaDasAliquotasQueOutroPDVComecouHaMinutos() => PostoTeste.NoPrograma(() =>
        {
            var posto = new PostoTeste("t1_aliquotas");
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            // The back office (its stand-in database, its tax-rate tables restructured) through the replication's channel.
            BancoRetaguardaTeste.CriarBanco("/var/lib/renlaza/t1_aliquotas_retaguarda.fdb");
            // Writes cfwin.cfg in the executable's folder with the database admin user and
            // password, each encrypted with Constantes.ChaveCriptografiaDados and hex-encoded,
            // before the replicator connects directly to the Firebird file on localhost port 3050.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), new[] { "NomeUsuarioAdmBD=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, "SYSDBA")), "SenhaUsuarioAdmBD=" + Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, "masterkey")) });
            Melnorel.RenlaZa.Replicador.Business.Replicador.Inicializar(false, new Melnorel.RenlaZa.Business.ConexaoBancoDados { ModoComunicacao = ModoComunicacaoPostoFacil.ConexaoDireta, Servidor = "localhost", Porta = "3050", Banco = "/var/lib/renlaza/t1_aliquotas_retaguarda.fdb" });

            // PDV 99 entering its window (PDV.EventosTelaVenda.verificarRetaguardaPreparadaDeOlhoNoImposto) starts the
            // reload of the rates, still running (here it fails and keeps its lock); this till enters its window minutes later.
            Data.PDV pdv = Sistema.PDV;
            // Registering PDV 99 with the same Cobertura makes the first restructuring run as that
            // other till. Its callback returns false, and the lock stays behind.
            Sistema.RegistrarPDV(new Data.PDV { Id = 99, Cobertura = pdv.Cobertura });
            AliquotasImpostoTotal.ReestruturarDadosLeiDeOlhoNoImposto(() => false);
            // Registering this till's own PDV back means the second call runs as this till.
            Sistema.RegistrarPDV(pdv);
            bool recarregou = false;
            AliquotasImpostoTotal.ReestruturarDadosLeiDeOlhoNoImposto(() => recarregou = true);
            // The callback never ran, so this till left the reload to the run PDV 99 holds.
            Assert.False(recarregou);
            // The stored general information still starts with PDV 99's marker, which shows its
            // lock was kept.
            Assert.StartsWith("2|99|", Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.Desabilitar_Preenchimento_InformacoesLeiOlhoImposto));
        });

        [Fact]
        public void AutoatendimentoAbreOProximoTurnoDoDiaSemMudarOTurnoDoCaixaAnterior() => PostoTeste.NoPrograma(() =>
        {
            // The installation with lazy loading (LazyLoad.cfg in the program's folder): the session is not cleared before each save.
            string lazyLoad = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LazyLoad.cfg");
            // Only the file's presence matters, so it is written empty. The finally block deletes
            // it so later tests run without lazy loading.
            System.IO.File.WriteAllText(lazyLoad, "");
            try
            {
                // This till is set up with NUMERO_INSTANCIA_VENDA at "0" on top of the usual
                // profiles.
                var posto = new PostoTeste("t1_proximoturno", (PerfisLogicos.NUMERO_INSTANCIA_VENDA, "0"));
                // The AUTOATENDIMENTO employee is saved before Iniciar. It is later found by name
                // and by the Funcionario class to act as the self-service user.
                Melnorel.RenlaZa.Business.DAO.Salvar(new Data.Funcionario { Id = 2, Codigo = 2, Nome = "AUTOATENDIMENTO", TipoPessoa = "F", Ativo = true });
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                posto.EntrarNoPDV();
                Data.Caixa caixa = posto.AbrirCaixa("1");
                // The count is confirmed with an empty list, so the shift closes with nothing
                // counted.
                posto.Operador.Metodos["SolicitarConferenciaCaixa"] = a => new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmou, new System.Collections.Generic.List<ModalidadeCaixa>());
                Assert.True(Melnorel.RenlaZa.Business.Caixa.SolicitarFechamento(Sistema.UltimoCaixa, false, TiposSaidaRelatorioCaixa.Nenhuma), string.Join("|", posto.Operador.Mensagens));

                // The self-service terminal with its base till's shift closed opens the day's next turn (PAA.ValidaTurno).
                int numero = VendaAuto.RetornaNumeroPdv();
                Data.Pessoa pessoa = Sistema.Sessao.QueryOver<Data.Pessoa>().Where(p => p.Nome == "AUTOATENDIMENTO" && p.Classe == (int)ClassesPessoa.Funcionario).Take(1).SingleOrDefault();
                Data.Funcionario usuario = Sistema.Sessao.QueryOver<Data.Funcionario>().Where(f => f.Id == pessoa.Id).SingleOrDefault();
                // The previous shift is passed along with today's date, so the new caixa follows
                // it on the same day.
                Data.Caixa proximo = Melnorel.RenlaZa.Business.Caixa.AbrirProximoTurno((short)numero, DateTime.Now.Date, usuario, Sistema.UltimoCaixa, true);

                Sistema.Sessao.Clear();
                // The closed shift keeps turn 1, and only the new caixa gets turn 2.
                Assert.Equal(1, Sistema.Sessao.Get<Data.Caixa>(caixa.Id).Turno);
                Assert.Equal(2, Sistema.Sessao.Get<Data.Caixa>(proximo.Id).Turno);
            }
            finally
            {
                System.IO.File.Delete(lazyLoad);
            }
        });
    }
}
