/*
 * TEF dedicado (023) against the device stand-ins stubs/native/CliSiTef32I and stubs/native/DPOSDRV
 * (the latter loaded through stubs/native/kernel32), with the calls in the order Business makes
 * them: CliSiTef configured as TEF.ComprovantesGerenciadoresDiscado.cs inicializarCliSiTef does, the transaction run as
 * TEF.TransacaoDTEF.cs RealizarTransacaoSiTef does and confirmed as the pending transaction is finished;
 * DTEF started as TEF.InicializacaoGerenciadores.cs InicializarDTEF does, the credit payment run and confirmed as TEF.TransacaoDTEF.cs
 * RealizarTransacaoDTEF and TEF.ConfirmacaoCancelamento.cs FinalizarConjuntoTransacoesDTEF do. The cashier answers
 * through ComunicacaoUsuarioTEF. The administrative cancellation undoes the sale's payment in a
 * fresh database as the till's Administr. TEF (014 PDV.ConsultasTEFDedicado.cs) does.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.TEFDedicado;
using System;
using System.IO;
using Xunit;

namespace Melnorel.RenlaZa.Tests.TEFDedicado
{
  /// <summary>
  /// The stand-ins read their refusal switch from the environment and DTEF runs in the current
  /// directory, both process-wide, so these tests run alone.
  /// </summary>
  [CollectionDefinition("TEFDedicado", DisableParallelization = true)]
  public class ColecaoTEFDedicado : ICollectionFixture<AmbienteDTEF> { }

  /// <summary>
  /// The D-TEF installation DTEF.Inicializar looks for: dpos.ini (under Mono the Windows folder is
  /// the current directory) naming the receipt folder, and the runtime library it requires
  /// (an empty msvcr100.dll beside the program). Started once, as the program does.
  /// </summary>
  public class AmbienteDTEF : IDisposable
  {
    public readonly string Raiz = Path.Combine(Path.GetTempPath(), "tefdedicado_" + Guid.NewGuid().ToString("N"));
    public readonly ResultadoMetodo Inicializacao;
    private readonly string diretorioAnterior = Environment.CurrentDirectory;
    private readonly string bibliotecaExecucao = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msvcr100.dll");
    private readonly bool criouBibliotecaExecucao;

    public AmbienteDTEF()
    {
      Directory.CreateDirectory(Path.Combine(Raiz, "Cupons"));
      File.WriteAllText(Path.Combine(Raiz, "dpos.ini"), "[DIRETORIOS]\r\nCUPONS=" + Path.Combine(Raiz, "Cupons") + "\r\n[Equipamento]\r\nNumero PDV=3\r\n");
      criouBibliotecaExecucao = !File.Exists(bibliotecaExecucao);
      if (criouBibliotecaExecucao)
        File.WriteAllBytes(bibliotecaExecucao, new byte[0]);
      Environment.CurrentDirectory = Raiz;
      CacheDados.VersaoSistema = new Version(1, 0, 0, 0);
      Inicializacao = DTEF.Inicializar(1);
    }

    public void Dispose()
    {
      DTEF.Finalizar();
      Environment.CurrentDirectory = diretorioAnterior;
      if (criouBibliotecaExecucao)
        File.Delete(bibliotecaExecucao);
      Directory.Delete(Raiz, true);
    }
  }

  [Collection("TEFDedicado")]
  public class TEFDedicadoTestes : IDisposable
  {
    private readonly AmbienteDTEF ambiente;
    private readonly ComunicacaoUsuarioTEF operador = new ComunicacaoUsuarioTEF();

    public TEFDedicadoTestes(AmbienteDTEF ambiente)
    {
      this.ambiente = ambiente;
      CacheDados.ComunicacaoUsuario = operador.Instancia;
      operador.Respostas["numero do cartao"] = "4111111111111111";
      operador.Respostas["vencimento"] = "1230";
      operador.Respostas["seguranca"] = "123";
      operador.Respostas["parcelas"] = "3";
    }

    public void Dispose()
    {
      Environment.SetEnvironmentVariable("CLISITEF_STANDIN_RECUSA", null);
      Environment.SetEnvironmentVariable("DPOS_STANDIN_RECUSA", null);
      Environment.SetEnvironmentVariable("CLISITEF_STANDIN_CAMPO", null);
      CacheDados.ComunicacaoUsuario = null;
    }

    private TransacaoCliSiTef RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef conjunto, double valor)
    {
      Assert.True(CliSiTef.Configurar("localhost", "00000000", "PV000001", "[[ParmsClient=1=11222333000181;2=44555666000172]]").Sucesso);
      TransacaoCliSiTef transacao = CliSiTef.IniciarTransacao(conjunto, 0, valor, 7, string.Empty);
      Assert.NotNull(transacao);
      return CliSiTef.ContinuarTransacao(conjunto, transacao, null, null, FuncoesTEF.AbrirMenuTransacoesFinanceiras) ? transacao : null;
    }

    [Fact]
    public void CliSiTef_VendaCreditoAprovadaEConfirmada()
    {
      operador.OpcoesEscolhidas.Add("Credito");
      ConjuntoTransacoesCliSiTef conjunto = CliSiTef.IniciarConjuntoTransacoes(4321, new DateTime(2024, 3, 5, 18, 21, 42));

      TransacaoCliSiTef transacao = RealizarTransacaoSiTef(conjunto, 57.9);

      Assert.NotNull(transacao);
      Assert.Same(transacao, Assert.Single(conjunto.Transacoes));
      Assert.Contains(operador.Perguntas, p => p.Contains("57,90"));
      Assert.Equal(411111, transacao.BinCartao);
      Assert.Equal(TiposPagamentoTEF.Credito, transacao.TipoPagamentoTEF);
      Assert.Equal(3, transacao.NumeroParcelas);
      Assert.Matches("^[0-9]{6}$", transacao.NSUSitef);
      Assert.Matches("^[0-9]{6}$", transacao.CodigoAutorizacao);
      Assert.Contains("************1111", transacao.ComprovanteVia1);
      // The client gets the hour of the day.
      Assert.Contains("DATA 20240305 HORA 182142", transacao.ComprovanteVia1);
      Assert.Contains("AUTORIZACAO " + transacao.CodigoAutorizacao, transacao.ComprovanteVia2);
      Assert.True(CliSiTef.FinalizarTransacao(conjunto, true));
    }

    // Administr. TEF (014 PDV.ConsultasTEFDedicado.cs iniciarTransacaoAdministrativaClisitef): TEF.RealizarTransacaoSiTef with no amount and
    // the debit|credit|financed functions starts the client's function 0 without an amount.
    private TransacaoCliSiTef RealizarTransacaoAdministrativa(ConjuntoTransacoesCliSiTef conjunto)
    {
      TransacaoCliSiTef transacao = CliSiTef.IniciarTransacao(conjunto, 0, 0, 7, string.Empty);
      Assert.NotNull(transacao);
      return CliSiTef.ContinuarTransacao(conjunto, transacao, null, null, FuncoesTEF.RealizarTransacaoTEFDebito | FuncoesTEF.RealizarTransacaoTEFCredito | FuncoesTEF.Financiado) ? transacao : null;
    }

    [Fact]
    public void CliSiTef_AdministrativaCancelaAVendaConfirmada()
    {
      var banco = BancoTeste.CriarBanco("i33_clisitefadm");
      Melnorel.RenlaZa.Business.Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "i33_clisitefadm", DadosConexao = banco.DadosConexao, Senha = banco.Senha });
      operador.OpcoesEscolhidas.Add("Credito");
      ConjuntoTransacoesCliSiTef conjuntoVenda = CliSiTef.IniciarConjuntoTransacoes(4323, new DateTime(2024, 3, 5, 11, 0, 0));
      TransacaoCliSiTef venda = RealizarTransacaoSiTef(conjuntoVenda, 42.5);
      Assert.True(CliSiTef.FinalizarTransacao(conjuntoVenda, true));
      // The sale's card payment, as the payment step records it.
      var pagamento = new DetalhePagamentoCartao(venda, null, TiposTEF.CliSiTef, null);
      Melnorel.RenlaZa.Business.DAO.Salvar(pagamento);
      Melnorel.RenlaZa.Business.Sistema.Sessao.Clear();

      // In the client's administrative menu the operator picks the cancellation and types the sale's NSU.
      operador.OpcoesEscolhidas.Add("Cancelamento");
      operador.Respostas["a cancelar"] = venda.NSUSitef;
      ConjuntoTransacoesCliSiTef conjuntoAdministrativo = CliSiTef.IniciarConjuntoTransacoes(4324, new DateTime(2024, 3, 5, 11, 5, 0));
      TransacaoCliSiTef cancelamento = RealizarTransacaoAdministrativa(conjuntoAdministrativo);

      Assert.NotNull(cancelamento);
      Assert.Equal(42.5, cancelamento.Valor);
      Assert.Contains("NSU CANCELADO " + venda.NSUSitef, cancelamento.ComprovanteVia1);
      Assert.True(CliSiTef.FinalizarTransacao(conjuntoAdministrativo, true));

      // Then the till (014 PDV.ConsultasTEFDedicado.cs) finds the payment to undo for a transaction of the kind it takes, by the
      // cancellation's card BIN and authorisation.
      Assert.Equal(TiposTransacaoCliSiTef.SaqueViaEstabelecimento, cancelamento.TipoTransacao);
      DetalhePagamentoCartao desfeito = Melnorel.RenlaZa.Business.Cartao.RecuperarPagamentoCartao(cancelamento.BinCartao, cancelamento.CodigoAutorizacao, TiposTEF.CliSiTef);
      Assert.Equal(pagamento.Id, desfeito?.Id);
    }

    [Fact]
    public void CliSiTef_TransacaoNegadaPeloSiTef()
    {
      Environment.SetEnvironmentVariable("CLISITEF_STANDIN_RECUSA", "-40");
      operador.OpcoesEscolhidas.Add("Debito");
      ConjuntoTransacoesCliSiTef conjunto = CliSiTef.IniciarConjuntoTransacoes(4322, DateTime.Now);

      Assert.Null(RealizarTransacaoSiTef(conjunto, 20));

      Assert.Empty(conjunto.Transacoes);
      Assert.Contains("Transação negada pelo SiTef", operador.Mensagens);
    }

    // A card payment outside a sale (a receipt, a settlement) whose client asks for the plate: the operator types it.
    [Fact]
    public void CliSiTef_PlacaPedidaForaDaVendaPerguntadaAoOperador()
    {
      Environment.SetEnvironmentVariable("CLISITEF_STANDIN_CAMPO", "1111:7:7:Placa do veiculo");
      operador.OpcoesEscolhidas.Add("Credito");
      operador.Respostas["placa"] = "ABC1234";
      ConjuntoTransacoesCliSiTef conjunto = CliSiTef.IniciarConjuntoTransacoes(4325, DateTime.Now);

      Assert.NotNull(RealizarTransacaoSiTef(conjunto, 30));

      Assert.Contains("Placa do veiculo", operador.Perguntas);
      Assert.True(CliSiTef.FinalizarTransacao(conjunto, true));
    }

    // The Ticket Car product list (field 1115) goes in pieces of at most the field's maximum, cut after a "<#>":
    // no maximum (0) takes it whole; a maximum shorter than its first product cancels the transaction.
    [Theory]
    [InlineData(0, true)]
    [InlineData(20, false)]
    public void CliSiTef_ListaProdutosTicketAlemDoTamanhoMaximo(int tamanhoMaximo, bool aprovada)
    {
      Environment.SetEnvironmentVariable("CLISITEF_STANDIN_CAMPO", "1115:0:" + tamanhoMaximo + ":Produtos");
      operador.OpcoesEscolhidas.Add("Credito");
      Assert.True(CliSiTef.Configurar("localhost", "00000000", "PV000001", string.Empty).Sucesso);
      ConjuntoTransacoesCliSiTef conjunto = CliSiTef.IniciarConjuntoTransacoes(4326 + tamanhoMaximo, DateTime.Now);
      TransacaoCliSiTef transacao = CliSiTef.IniciarTransacao(conjunto, 0, 40, 7, string.Empty);

      Assert.Equal(aprovada, CliSiTef.ContinuarTransacao(conjunto, transacao, null, () => "Id=00000001,d=GASOLINA COMUM,IdHost=00001,VU=5899<#>", FuncoesTEF.AbrirMenuTransacoesFinanceiras));

      CliSiTef.FinalizarTransacao(conjunto, true);
    }

    [Fact]
    public void DTEF_CreditoParceladoAprovadoEConfirmado()
    {
      Assert.True(ambiente.Inicializacao.Sucesso, ambiente.Inicializacao.Mensagem);
      Assert.Equal(new Version(8, 23, 1, 0), DTEF.ObterVersaoDPOSInstalado());
      operador.OpcoesEscolhidas.Add("PARCELADO LOJA");
      ConjuntoTransacoesDTEF conjunto = DTEF.IniciarConjuntoTransacoes(5555, DateTime.Now);
      int numeroControle = 0;

      DTEF.DefinirRedeTransacaoDTEF(CartaoFrota.Nenhum);
      Assert.True(DTEF.RealizarTransacaoCartaoCredito(120.5, conjunto.IdentificacaoOperacao, ref numeroControle));
      TransacaoDTEF transacao = DTEF.ObterDadosUltimaTransacao(numeroControle);
      conjunto.Transacoes.Add(transacao);

      Assert.True(numeroControle > 0);
      Assert.Equal(numeroControle.ToString(), transacao.NSU_DTEF);
      Assert.Equal(120.5, transacao.Valor);
      Assert.Equal(411111, transacao.BinCartao);
      Assert.Equal("1111", transacao.UltimosQuatroDigitosCartao);
      Assert.Equal(TiposPagamentoTEF.Credito, transacao.TipoPagamentoTEF);
      Assert.Equal(CondicoesPagamentoTEF.ParceladoEstabelecimento, transacao.CondicaoPagamentoTEF);
      Assert.Equal(3, transacao.NumeroParcelas);
      Assert.Contains("VIA ESTABELECIMENTO", transacao.ComprovanteVia1);
      Assert.Contains("VIA CLIENTE", transacao.ComprovanteVia2);
      Assert.Equal(FuncoesEspecificasTEF.Credito, transacao.FuncaoTEFUsada);
      Assert.True(DTEF.FinalizarConjuntoTransacoes(conjunto, true));
    }

    // A toll-tag card payment outside a sale (TEF.TransacaoDTEF.cs RealizarTransacaoDTEF with the Veloe manager and no
    // sale): the plate is asked with no default; the operator leaves it, so nothing is paid and no pending record stays.
    [Fact]
    public void DTEF_VeloeForaDaVendaPedeAPlaca()
    {
      var banco = BancoTeste.CriarBanco("i55_dtefveloe");
      Melnorel.RenlaZa.Business.Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "i55_dtefveloe", DadosConexao = banco.DadosConexao, Senha = banco.Senha });
      Melnorel.RenlaZa.Business.PDV.VendaAtual = new Venda();
      ConjuntoTransacoesDTEF conjunto = DTEF.IniciarConjuntoTransacoes(5557, DateTime.Now);
      TransacaoDTEF transacao = null;

      Assert.False(Melnorel.RenlaZa.Business.TEF.RealizarTransacaoDTEF(conjunto, 25, FuncoesTEF.CartaoGenerico, ref transacao, null, 0, new GerenciadorTEF { Id = Melnorel.RenlaZa.Business.Veloe.IdGerenciadorTefIntegracaoVeloe }));

      Assert.Contains("Informe a placa", operador.Perguntas);
      Assert.Equal(0, Melnorel.RenlaZa.Business.Sistema.Sessao.QueryOver<PendenciaTEF>().RowCount());
      Melnorel.RenlaZa.Business.PDV.VendaAtual = null;
    }

    [Fact]
    public void DTEF_TransacaoNegadaPelaRede()
    {
      Assert.True(ambiente.Inicializacao.Sucesso, ambiente.Inicializacao.Mensagem);
      Environment.SetEnvironmentVariable("DPOS_STANDIN_RECUSA", "1");
      operador.OpcoesEscolhidas.Add("A VISTA");
      int numeroControle = 0;

      Assert.False(DTEF.RealizarTransacaoCartaoCredito(30, 5556, ref numeroControle));

      Assert.Equal(0, numeroControle);
      Assert.Contains("TRANSACAO NEGADA PELA REDE", operador.Mensagens);
    }
  }
}
