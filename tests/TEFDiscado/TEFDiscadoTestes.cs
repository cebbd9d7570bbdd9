/*
 * TEF discado (024) against the TEF manager stand-in (stubs/GerenciadorTEFDiscado), run as its own
 * program on temporary request and response folders. The manager is set up as Business builds it
 * from the GerenciadorTEF settings (TEF.InicializacaoGerenciadores.cs), and the calls follow Business: activation check
 * (TEF.ComprovantesGerenciadoresDiscado.cs VerificarAtivacaoGerenciador), card transaction (PDV.PagamentoTEFPreSelecionado.cs), then, once the receipt is
 * printed, the pending transaction confirmed (TEF.ComprovantesGerenciadoresDiscado.cs tratarImpressaoComprovantesTEFDiscado).
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.TEFDiscado;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Melnorel.RenlaZa.Tests.TEFDiscado
{
  public class TEFDiscadoTestes : IDisposable
  {
    private static readonly string pastaTestes = Path.GetDirectoryName(typeof(TEFDiscadoTestes).Assembly.Location);
    private readonly string raiz = Path.Combine(Path.GetTempPath(), "tefdiscado_" + Guid.NewGuid().ToString("N"));
    private readonly GerenciadorTEFDiscado gerenciador;
    private Process processoGerenciador;

    public TEFDiscadoTestes()
    {
      GerenciadorTEF gerenciadorTEFReal = new GerenciadorTEF
      {
        Id = 3,
        NomeApresentacao = "TEF Discado",
        TipoComunicacaoTEF = TiposComunicacaoTEF.RedeDiscado,
        PastaRequisicao = Path.Combine(raiz, "Req"),
        PastaResposta = Path.Combine(raiz, "Resp"),
        Executavel = Path.Combine(pastaTestes, "GerenciadorTEFDiscado.exe")
      };
      // As TEF.InicializacaoGerenciadores.cs fills it (the pending/confirmed folders under the temporary root instead of the program folder).
      gerenciador = new GerenciadorTEFDiscado();
      gerenciador.CodigoInterno = gerenciadorTEFReal.Id;
      gerenciador.Nome = gerenciadorTEFReal.NomeTela;
      gerenciador.PastaRequisicao = gerenciadorTEFReal.PastaRequisicao;
      gerenciador.PastaResposta = gerenciadorTEFReal.PastaResposta;
      gerenciador.Executavel = gerenciadorTEFReal.Executavel;
      gerenciador.PastaTransacoesConfirmadas = Path.Combine(raiz, "TEF", "Confirmadas", "GerenciadorTEF" + gerenciadorTEFReal.Id);
      gerenciador.PastaBackupTransacaoPendente = Path.Combine(raiz, "TEF", "Backup", "GerenciadorTEF" + gerenciadorTEFReal.Id);
      gerenciador.PastaTransacoesPendentesAnteriores = Path.Combine(raiz, "TEF", "PendentesAnteriores", "GerenciadorTEF" + gerenciadorTEFReal.Id);
      Directory.CreateDirectory(raiz);
    }

    [Fact]
    public void CompraCartao_AutorizadaEConfirmada()
    {
      IniciarGerenciador(false);
      bool reiniciarManualmente = false;
      Assert.True(Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente));

      TransacaoTEFDiscado transacao = Limitado(() => Funcoes.RealizarTransacaoCompraCartao(gerenciador, 57.9, 1234, null, null));

      Assert.True(transacao.Autorizada);
      Assert.Equal(57.9, transacao.Valor);
      Assert.Equal(1234, transacao.IdentificacaoOperacao);
      Assert.False(string.IsNullOrEmpty(transacao.NSUTransacao));
      Assert.True(Funcoes.VerificarExistenciaComprovanteAImprimir(transacao));
      Assert.Contains(transacao.LinhasComprovanteViaUnica, l => l.Contains("NSU " + transacao.NSUTransacao + " AUT " + transacao.CodigoAutorizacao));
      Assert.Equal(transacao.NSUTransacao, Funcoes.ObterTransacaoPendente(gerenciador).NSUTransacao);

      // Receipt printed: Business confirms the pending transaction.
      Limitado(() => { Funcoes.TratarPendencia(gerenciador, true, false); return 0; });

      Assert.Contains(File.ReadAllLines(Path.Combine(raiz, "gerenciador.jnl")), l => l.EndsWith("CNF " + transacao.IDTransacao + " NSU " + transacao.NSUTransacao));
      Assert.Null(Funcoes.ObterTransacaoPendente(gerenciador));
    }

    [Fact]
    public void CompraCartao_RecusadaNaoFicaPendente()
    {
      IniciarGerenciador(true);
      bool reiniciarManualmente = false;
      Assert.True(Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente));

      TransacaoTEFDiscado transacao = Limitado(() => Funcoes.RealizarTransacaoCompraCartao(gerenciador, 20.0, 1235, null, null));

      Assert.True(transacao.ArquivoValido);
      Assert.False(transacao.Autorizada);
      Assert.Equal("TRANSACAO NEGADA", transacao.MensagemOperador);
      Assert.Null(Funcoes.ObterTransacaoPendente(gerenciador));
    }

    [Fact]
    public void OpcoesAdministrativas_CancelamentoDaVendaConfirmada()
    {
      IniciarGerenciador(false);
      bool reiniciarManualmente = false;
      Assert.True(Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente));
      TransacaoTEFDiscado venda = Limitado(() => Funcoes.RealizarTransacaoCompraCartao(gerenciador, 57.9, 1234, null, null));
      Limitado(() => { Funcoes.TratarPendencia(gerenciador, true, false); return 0; });

      // In the manager's window the operator picks the cancellation and types the sale's NSU.
      processoGerenciador.StandardInput.WriteLine("1");
      processoGerenciador.StandardInput.WriteLine(venda.NSUTransacao);
      TransacaoTEFDiscado cancelamento = Limitado(() => Funcoes.AbrirOpcoesAdministrativas(gerenciador));

      Assert.True(cancelamento.Autorizada);
      Assert.Equal(venda.NSUTransacao, cancelamento.NSUTransacaoCancelada);
      Assert.Equal(57.9, cancelamento.Valor);
      Assert.Contains(cancelamento.LinhasComprovanteViaUnica, l => l.Contains("CANCELAMENTO DE VENDA"));
      // Its receipt printed, Business confirms it as it confirms a sale.
      Limitado(() => { Funcoes.TratarPendencia(gerenciador, true, false); return 0; });
      Assert.Contains(File.ReadAllLines(Path.Combine(raiz, "gerenciador.jnl")), l => l.EndsWith("CNF " + cancelamento.IDTransacao + " NSU " + cancelamento.NSUTransacao));
    }

    [Fact]
    public void CompraCartao_GerenciadorDeMultiplasPendenciasAntesDeSuaPrimeiraPendenciaAnterior()
    {
      // The manager that defers confirmations (code 15); its folder of earlier pending
      // transactions is made only when it defers the first one.
      gerenciador.CodigoInterno = 15;
      IniciarGerenciador(false);
      bool reiniciarManualmente = false;
      Assert.True(Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente));

      TransacaoTEFDiscado transacao = Limitado(() => Funcoes.RealizarTransacaoCompraCartao(gerenciador, 57.9, 1234, null, null));

      Assert.True(transacao.Autorizada);
    }

    [Fact]
    public void CompraCartao_TicketCarSemSeuProgramaInstaladoNaoEAutorizada()
    {
      // Ticket Car (code 6) is run for its reply; its program is not installed here.
      gerenciador.CodigoInterno = 6;
      gerenciador.Executavel = Path.Combine(raiz, "TicketCar.exe");
      Receita receita = new Receita { Valor = 25, TipoReceita = new TipoReceita { Id = 1, Descricao = "Receita" } };

      TransacaoTEFDiscado transacao = Funcoes.RealizarTransacaoCompraCartao(gerenciador, 25, 1236, null, receita);

      Assert.False(transacao.Autorizada);
    }

    [Fact]
    public void CompraCartao_TicketCarServicoNaoEEnviadoComoReceita()
    {
      gerenciador.CodigoInterno = 6;
      gerenciador.Executavel = Path.Combine(raiz, "TicketCar.exe");
      Venda venda = new Venda { Iniciada = true };
      venda.Itens.Add(new ItemVenda { Venda = venda, Servico = new Servico { Id = 4, Descricao = "LAVAGEM" }, Quantidade = 1, PrecoUnitario = 30, ValorTotal = 30, Situacao = SituacoesItemVenda.Ativo });

      Funcoes.RealizarTransacaoCompraCartao(gerenciador, 30, 1237, venda, null);

      // 518-000: 0 for a product, fuel or service, 1 for a distributor's receita.
      Assert.Contains("518-000 = 0", File.ReadAllLines(Path.Combine(gerenciador.PastaRequisicao, "inttcs.001")));
    }

    private void IniciarGerenciador(bool recusar)
    {
      var inicio = new ProcessStartInfo("mono", "\"" + gerenciador.Executavel + "\" \"" + gerenciador.PastaRequisicao + "\" \"" + gerenciador.PastaResposta + "\"")
      {
        UseShellExecute = false,
        // The manager's window: its administrative menu is answered on its input.
        RedirectStandardInput = true,
        WorkingDirectory = raiz
      };
      if (recusar)
        inicio.EnvironmentVariables["GERENCIADOR_TEF_RECUSAR"] = "1";
      processoGerenciador = Process.Start(inicio);
    }

    // The wait for the manager's response has no time limit of its own.
    private static T Limitado<T>(Func<T> funcao)
    {
      Task<T> tarefa = Task.Run(funcao);
      Assert.True(tarefa.Wait(30000), "O gerenciador TEF não respondeu");
      return tarefa.Result;
    }

    public void Dispose()
    {
      if (processoGerenciador != null && !processoGerenciador.HasExited)
        processoGerenciador.Kill();
      try { Directory.Delete(raiz, true); } catch { }
    }
  }
}
