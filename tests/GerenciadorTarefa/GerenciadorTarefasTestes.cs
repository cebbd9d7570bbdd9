/*
 * Task-queue manager (029) as its host runs it: Operacao.IniciarOperacoes with the database connections
 * and the queue routings (what GerenciadorTarefas.LerConfiguracoes gives from GerenciadorTarefas.ini),
 * one MonitorFilaTarefas thread per queue, Operacao.EncerrarOperacoes to stop them. The tasks are the
 * Tarefa rows the PDV queues: a print task written as GerenciadorTarefas.CriarTarefaImpressaoDocumento
 * writes it, a SAT sale through GerenciadorTarefas.CriarTarefaSAT itself. The devices are the stand-ins:
 * the Sweda SI-300 printer (stubs/native/SI300.DLL, paper in SI300_SAIDA) and the Tanca SAT
 * (stubs/native/SAT).
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.GerenciadorTarefas.Business;
using Melnorel.RenlaZa.SAT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Melnorel.RenlaZa.Tests.GerenciadorTarefa
{
    using ConexaoBancoDados = Melnorel.RenlaZa.Business.ConexaoBancoDados;
    using DAO = Melnorel.RenlaZa.Business.DAO;
    using GerenciadorTarefas = Melnorel.RenlaZa.Business.GerenciadorTarefas;

    /// <summary>One fresh database for the class; each test has its own queue in it.</summary>
    public class BancoGerenciadorTarefas
    {
        public readonly Melnorel.RenlaZa.DAO.ConexaoBancoDados Banco = BancoTeste.CriarBanco("gt029");
    }

    public class GerenciadorTarefasTestes : IDisposable, IClassFixture<BancoGerenciadorTarefas>
    {
        // Files the printer and SAT code copy or write into the program folder (removed afterwards if new).
        private static readonly string[] arquivosPastaPrograma = { "iconv.dll", "libxml2.dll", "msvcp100.dll", "msvcr100.dll", "SI300.dll", "zlib1.dll", "Conversor.ini", "ConfigTextFile.tmp", "SAT_Tanca.dll", "SAT.dll", "RegCliente.sys", "cfwin_paf.bin", "Melnorel.RenlaZa.Business.dll" };

        // Operacao's events are static and raised without a null check: the test subscribes once.
        private static readonly List<string> errosMonitoramento = new List<string>();
        private static readonly ManualResetEventSlim encerrado = new ManualResetEventSlim(false);

        static GerenciadorTarefasTestes()
        {
            Operacao.EventoAvisoMonitoramento += (fila, msg, erro) => { if (erro) lock (errosMonitoramento) errosMonitoramento.Add(msg); };
            Operacao.EventoAvisoEncerramento += () => encerrado.Set();
        }

        private readonly string raiz = Path.Combine(Path.GetTempPath(), "gt029_" + Guid.NewGuid().ToString("N"));
        private readonly string pastaAnterior = Directory.GetCurrentDirectory();
        private readonly string[] existiamNaPastaPrograma;
        private readonly string saida;
        private bool monitorando;

        private readonly Melnorel.RenlaZa.DAO.ConexaoBancoDados banco;

        public GerenciadorTarefasTestes(BancoGerenciadorTarefas fixture)
        {
            banco = fixture.Banco;
            existiamNaPastaPrograma = arquivosPastaPrograma.Where(a => File.Exists(Path.Combine(Util.PastaExecutavel, a))).ToArray();

            // The installation's Config folder the Sweda code copies its driver files from (..\Config of the current folder).
            Directory.CreateDirectory(Path.Combine(raiz, "Config"));
            Directory.CreateDirectory(Path.Combine(raiz, "Exec"));
            foreach (string arquivo in arquivosPastaPrograma.Take(6))
                File.WriteAllText(Path.Combine(raiz, "Config", arquivo), arquivo);
            File.WriteAllText(Path.Combine(raiz, "Config", "Conversor.ini"), "[SI300]\r\nPORTA=NULL\r\nVELOCIDADE=NULL\r\nMETODO_DE_COMUNICACAO=NULL\r\nIP_E_PORTA=NULL\r\n[SISTEMA]\r\nLOG=0\r\n");
            Directory.SetCurrentDirectory(Path.Combine(raiz, "Exec"));
            // The SAT maker's library and the Business assembly (whose version Fiscal reads) as the installation leaves them beside the program.
            if (!File.Exists(Path.Combine(Util.PastaExecutavel, "SAT_Tanca.dll")))
                File.WriteAllBytes(Path.Combine(Util.PastaExecutavel, "SAT_Tanca.dll"), new byte[0]);
            if (!File.Exists(Path.Combine(Util.PastaExecutavel, "Melnorel.RenlaZa.Business.dll")))
                File.Copy(typeof(Sistema).Assembly.Location, Path.Combine(Util.PastaExecutavel, "Melnorel.RenlaZa.Business.dll"));

            saida = Path.Combine(raiz, "papel.txt");
            Environment.SetEnvironmentVariable("SI300_CONVERSOR", Path.Combine(Util.PastaExecutavel, "Conversor.ini"));
            Environment.SetEnvironmentVariable("SI300_SAIDA", saida);
            Environment.SetEnvironmentVariable("SI300_STATUS", null);
            Environment.SetEnvironmentVariable("SAT_DESCONECTADO", null);

            // What the manager's host sets before starting the queues.
            CacheDados.ExecutandoAplicativoGerenciadorTarefas = true;
            lock (errosMonitoramento) errosMonitoramento.Clear();
            encerrado.Reset();
        }

        public void Dispose()
        {
            if (monitorando)
                encerrar();
            CacheDados.ExecutandoAplicativoGerenciadorTarefas = false;
            Melnorel.RenlaZa.ImpressoraNaoFiscal.ImpressoraNaoFiscal.UtilizarInstanciasDiferentesImpressoraPorThread = false;
            ComunicacaoSAT.UsarFilaSAT = false;
            ComunicacaoSAT.FilaSAT = null;
            ComunicacaoSAT.DadosEquipamentoSAT = null;
            Directory.SetCurrentDirectory(pastaAnterior);
            foreach (string arquivo in arquivosPastaPrograma.Except(existiamNaPastaPrograma))
                File.Delete(Path.Combine(Util.PastaExecutavel, arquivo));
            Directory.Delete(raiz, true);
        }

        /// <summary>The database opened as the PDV's session, with the test's queue; returns the connection the manager is configured with.</summary>
        private ConexaoBancoDados prepararBanco(object fila)
        {
            Sistema.ConfigurarSessao(new ConexaoBancoDados { Apelido = "PDV", DadosConexao = banco.DadosConexao, Senha = banco.Senha });
            using (var transacao = Sistema.Sessao.BeginTransaction())
            {
                Sistema.Sessao.Save(fila);
                transacao.Commit();
            }
            return new ConexaoBancoDados { Apelido = "Loja", DadosConexao = banco.DadosConexao, Senha = banco.Senha };
        }

        /// <summary>A print task as GerenciadorTarefas.CriarTarefaImpressaoDocumento queues it (without waiting).</summary>
        private static Tarefa enfileirarImpressao(FilaImpressao fila, string texto)
        {
            Tarefa tarefa = new Tarefa()
            {
                Conteudo = texto,
                DataHora = DateTime.Now,
                IdentificadorFila = fila.Id,
                Situacao = SituacoesTarefa.AguardandoExecucao,
                TipoTarefa = TiposTarefa.Impressao,
                AguardarDecisaoAposOcorrenciaErro = false
            };
            DAO.Salvar(tarefa);
            return tarefa;
        }

        private static RoteamentoFilaImpressao roteamentoSI300(FilaImpressao fila)
        {
            return new RoteamentoFilaImpressao { IdFila = fila.Id, TipoImpressora = (int)FabricanteImpressoraNaoFiscal.Sweda, EnderecoImpressora = "COM3", VelocidadePortaComunicacao = 115200,
                NumeroColunasImpressao = 48, NumeroLinhasPuladasParaCorteGuilhotina = 3, TipoCorteGuilhotina = TiposCorteGuilhotina.Parcial, ConfiguracaoConfirmada = true };
        }

        private void iniciar(ConexaoBancoDados conexao, List<RoteamentoFilaImpressao> filasImpressao, RoteamentoFilaSAT filaSAT)
        {
            Operacao.IniciarOperacoes(new List<ConexaoBancoDados> { conexao }, filasImpressao, filaSAT);
            monitorando = true;
        }

        private void encerrar()
        {
            Operacao.EncerrarOperacoes();
            Assert.True(encerrado.Wait(TimeSpan.FromSeconds(20)), "O gerenciador não encerrou o monitoramento");
            monitorando = false;
        }

        private static T lerDoBanco<T>(int id) where T : class
        {
            Sistema.Sessao.Clear();
            return DAO.RecuperarUnico<T>(id);
        }

        private static Tarefa aguardarTarefa(int id, Func<Tarefa, bool> condicao)
        {
            DateTime limite = DateTime.Now.AddSeconds(40);
            Tarefa tarefa;
            while (!condicao(tarefa = lerDoBanco<Tarefa>(id)) && DateTime.Now < limite)
                Thread.Sleep(250);
            return tarefa;
        }

        [Fact]
        public void TarefaImpressao_ImpressaNaSI300EConcluida()
        {
            var fila = new FilaImpressao { Id = 1, Descricao = "Documentos PDV 1", NumeroColunasImpressao = 48, Ativa = true, TipoFila = TiposFilaImpressao.Documentos };
            var conexao = prepararBanco(fila);
            string texto = Util.TagAtivarFormatacaoNegrito + Util.CentralizarTexto("SANGRIA", 48) + Util.TagDesativarFormatacaoNegrito + "\r\n"
                + "Operação: R$ 150,00\r\n" + new string('-', 48) + "\r\n" + Util.TagAcionarGuilhotinaCorteParcial;
            Tarefa tarefa = enfileirarImpressao(fila, texto);

            iniciar(conexao, new List<RoteamentoFilaImpressao> { roteamentoSI300(fila) }, null);
            tarefa = aguardarTarefa(tarefa.Id, t => t.Situacao == SituacoesTarefa.Concluida);
            encerrar();

            Assert.Equal(SituacoesTarefa.Concluida, tarefa.Situacao);
            Assert.False(tarefa.ErroExecucao, tarefa.MensagemResultadoExecucao);
            // The text as the printer puts it on paper, accents included, then the routing's 3 lines fed and
            // its partial cut (the cut tag the task ends with is dropped: the routing decides the cut).
            string papel = File.ReadAllText(saida, Encoding.Default);
            Assert.EndsWith(Util.CentralizarTexto("SANGRIA", 48) + "\nOperação: R$ 150,00\n" + new string('-', 48) + "\n\n\n\n\n[CORTE PARCIAL]\n", papel);
            Assert.Empty(errosMonitoramento);
        }

        [Fact]
        public void TarefaImpressao_FilaSemGuilhotina_NaoCorta()
        {
            // A queue configured with no cut (the combo's first item, Nenhum) prints without cutting.
            var fila = new FilaImpressao { Id = 3, Descricao = "Documentos PDV 3", NumeroColunasImpressao = 48, Ativa = true, TipoFila = TiposFilaImpressao.Documentos };
            var conexao = prepararBanco(fila);
            Tarefa tarefa = enfileirarImpressao(fila, "VALE\r\n" + Util.TagAcionarGuilhotinaCorteParcial);
            RoteamentoFilaImpressao roteamento = roteamentoSI300(fila);
            roteamento.TipoCorteGuilhotina = TiposCorteGuilhotina.Nenhum;

            iniciar(conexao, new List<RoteamentoFilaImpressao> { roteamento }, null);
            tarefa = aguardarTarefa(tarefa.Id, t => t.Situacao == SituacoesTarefa.Concluida);
            encerrar();

            Assert.Equal(SituacoesTarefa.Concluida, tarefa.Situacao);
            string papel = File.ReadAllText(saida, Encoding.Default);
            Assert.Contains("VALE", papel);
            Assert.DoesNotContain("[CORTE", papel);
        }

        [Fact]
        public void TarefaSAT_VendaEnviadaAoSATERespostaGravadaNaTarefa()
        {
            var fila = new FilaSAT { Id = 1, Descricao = "SAT caixa 1", MonitoramentoAtivo = true };
            var conexao = prepararBanco(fila);
            // The PDV side: SAT through the queue, and the wait limit (seconds) CriarTarefaSAT reads from the profile.
            ComunicacaoSAT.UsarFilaSAT = true;
            ComunicacaoSAT.FilaSAT = fila;
            LeituraPerfis.CarregarPerfis(new List<PerfilGenerico> { new PerfilGenerico { Id = (int)PerfisLogicos.ValorTempoLimiteEsperaExecucaoFilaSAT, TipoDado = "I",
                ValorMinimo = 1, ValorMaximo = 999, ValorPadrao = "30", Valores = new Iesi.Collections.Generic.HashedSet<ValorPerfil>() } },
                new List<PerfilCombustivel>(), new List<PerfilBico>());

            iniciar(conexao, new List<RoteamentoFilaImpressao>(), new RoteamentoFilaSAT { IdFila = 1, DescricaoFila = "SAT caixa 1", FabricanteSAT = FabricanteSAT.Tanca, CodigoAtivacao = "12345678", MonitoramentoAtivo = true });
            RetornoSAT retorno = GerenciadorTarefas.CriarTarefaSAT(new TarefaSAT { OperacaoSAT = OperacaoSAT.EnviarDadosVenda, XmlVenda = xmlVenda(), ValorTotalVenda = 117.80 });
            Sistema.Sessao.Clear();
            List<Tarefa> tarefas = DAO.Query<Tarefa>(Sistema.Sessao).Where(t => t.IdentificadorFila == fila.Id && t.TipoTarefaNumerica == (short)TiposTarefa.ComandosSAT).ToList();
            encerrar();

            Assert.True(retorno.SucessoOperacao, retorno.DescricaoRetorno);
            Assert.Equal("06000", retorno.CodigoRetorno);
            Assert.Matches(@"^CFe\d{44}$", retorno.ChaveAcessoCFe);
            Assert.Equal(117.80, retorno.ValorTotalCFe, 2);
            // The device's answer is on the task the queue executed.
            Tarefa tarefa = Assert.Single(tarefas);
            Assert.Equal(TiposTarefa.ComandosSAT, tarefa.TipoTarefa);
            Assert.Equal(SituacoesTarefa.Concluida, tarefa.Situacao);
            Assert.False(tarefa.ErroExecucao);
            Assert.Equal(retorno.ChaveAcessoCFe, Util.ToObjectFromJson<RetornoSAT>(tarefa.Resposta).ChaveAcessoCFe);
        }

        [Fact]
        public void TarefaImpressao_ImpressoraRecusaDocumento_TarefaComErroEFilaComAviso()
        {
            var fila = new FilaImpressao { Id = 2, Descricao = "Documentos PDV 2", NumeroColunasImpressao = 48, Ativa = true, TipoFila = TiposFilaImpressao.Documentos };
            var conexao = prepararBanco(fila);
            // A document with an image the printer cannot find (the file is gone): the SI-300 refuses it.
            string imagem = Path.Combine(raiz, "rodape.bmp");
            Tarefa tarefa = enfileirarImpressao(fila, "COMPROVANTE\r\n" + Util.TagAtivarImpressaoImagem + imagem + Util.TagDesativarImpressaoImagem + "\r\n");

            iniciar(conexao, new List<RoteamentoFilaImpressao> { roteamentoSI300(fila) }, null);
            DateTime limite = DateTime.Now.AddSeconds(40);
            while (!encerrado.IsSet && errosMonitoramento.Count == 0 && DateTime.Now < limite)
                Thread.Sleep(250);
            encerrar();

            // Tried twice (the second time after reopening the port), then marked and left waiting.
            tarefa = lerDoBanco<Tarefa>(tarefa.Id);
            Assert.True(tarefa.ErroExecucao);
            Assert.Equal("Não foi possível localizar a imagem", tarefa.MensagemResultadoExecucao);
            Assert.Equal(SituacoesTarefa.AguardandoExecucao, tarefa.Situacao);
            // The queue shows the failure to the operator, and nothing reached the paper.
            Assert.Contains("Falha na impressão\r\nNão foi possível localizar a imagem", lerDoBanco<FilaImpressao>(fila.Id).MensagemAvisoErro);
            Assert.False(File.Exists(saida) && File.ReadAllText(saida, Encoding.Default).Contains("COMPROVANTE"));
        }

        [Fact]
        public void TarefaImpressao_RepetirUmaVezFalhaDeNovo_PerguntaAoOperadorOutraVez()
        {
            // The PDV waits on the task and the operator chose to repeat it; the printer refuses it again.
            var fila = new FilaImpressao { Id = 5, Descricao = "Documentos PDV 5", NumeroColunasImpressao = 48, Ativa = true, TipoFila = TiposFilaImpressao.Documentos };
            var conexao = prepararBanco(fila);
            Tarefa tarefa = enfileirarImpressao(fila, "COMPROVANTE\r\n" + Util.TagAtivarImpressaoImagem + Path.Combine(raiz, "rodape.bmp") + Util.TagDesativarImpressaoImagem + "\r\n");
            tarefa.AguardarDecisaoAposOcorrenciaErro = true;
            tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.Repetir;
            DAO.Salvar(tarefa);

            iniciar(conexao, new List<RoteamentoFilaImpressao> { roteamentoSI300(fila) }, null);
            // After the one repeat the queue waits for the operator's choice again, and takes it.
            tarefa = aguardarTarefa(tarefa.Id, t => t.TipoTratamentoErroExecucaoTarefa == TiposTratamentoErroExecucaoTarefa.AguardandoDecisaoUsuario);
            Assert.Equal(TiposTratamentoErroExecucaoTarefa.AguardandoDecisaoUsuario, tarefa.TipoTratamentoErroExecucaoTarefa);
            tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.Abortar;
            DAO.Salvar(tarefa);
            tarefa = aguardarTarefa(tarefa.Id, t => t.Situacao == SituacoesTarefa.Concluida);
            encerrar();

            Assert.Equal(SituacoesTarefa.Concluida, tarefa.Situacao);
        }

        [Fact]
        public void TarefaImpressao_ImpressoraDesligadaNoInicio_FilaReiniciadaImprimeEEncerra()
        {
            // The printer is off when the queue starts: its monitor fails and is started again 10 seconds
            // later, the printer on by then, and prints the task; closing the manager ends that monitor.
            var fila = new FilaImpressao { Id = 4, Descricao = "Documentos PDV 4", NumeroColunasImpressao = 48, Ativa = true, TipoFila = TiposFilaImpressao.Documentos };
            var conexao = prepararBanco(fila);
            Tarefa tarefa = enfileirarImpressao(fila, "VALE\r\n");
            Environment.SetEnvironmentVariable("SI300_STATUS", "desligada");
            // The program starts its monitors once a process, with the shutdown flag clear (an earlier test set it).
            typeof(Operacao).GetField("encerramentoSolicitado", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

            iniciar(conexao, new List<RoteamentoFilaImpressao> { roteamentoSI300(fila) }, null);
            DateTime limite = DateTime.Now.AddSeconds(40);
            while (errosMonitoramento.Count == 0 && DateTime.Now < limite)
                Thread.Sleep(250);
            Environment.SetEnvironmentVariable("SI300_STATUS", null);
            tarefa = aguardarTarefa(tarefa.Id, t => t.Situacao == SituacoesTarefa.Concluida);
            encerrar();

            Assert.Single(errosMonitoramento);
            Assert.Equal(SituacoesTarefa.Concluida, tarefa.Situacao);
            Assert.Contains("VALE", File.ReadAllText(saida, Encoding.Default));
        }

        private static string xmlVenda()
        {
            return new XElement("CFe", new XElement("infCFe", new XAttribute("versaoDadosEnt", "0.07"),
                new XElement("ide", new XElement("CNPJ", "16716114000172"), new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"), new XElement("numeroCaixa", "001")),
                new XElement("emit", new XElement("CNPJ", "08723218000186"), new XElement("IE", "149626224113"), new XElement("indRatISSQN", "N")),
                new XElement("dest"),
                new XElement("det", new XAttribute("nItem", 1),
                    new XElement("prod", new XElement("cProd", "1"), new XElement("xProd", "GASOLINA COMUM"), new XElement("NCM", "27101259"), new XElement("CFOP", "5656"),
                        new XElement("uCom", "L"), new XElement("qCom", "20.0000"), new XElement("vUnCom", "5.890"), new XElement("indRegra", "A")),
                    new XElement("imposto", new XElement("ICMS", new XElement("ICMS40", new XElement("Orig", "0"), new XElement("CST", "60"))))),
                new XElement("total"),
                new XElement("pgto", new XElement("MP", new XElement("cMP", "01"), new XElement("vMP", "120.00"))))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
