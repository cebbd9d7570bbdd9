/*
 * ECF fiscal printer (017), Bematech driver over the stand-in of BemaFi32 (stubs/native/BemaFi32,
 * libBemaFi32.so). Started as 001 ComunicacaoECF starts it (DefinirFabricanteECF, Inicializar,
 * AtualizarInformacoes) and driven with the actions Business sends through ControleECF.Realizar:
 * the printed Leitura X of ComunicacaoECF.EmitirLeituraX, the coupon of PDV (AberturaCupom,
 * VendaItem, InicioFechamento, InformacaoPagamento, TerminoFechamento) and the printer switched off
 * (BEMAFI32_DESLIGADA). Each test has its own printer: a temporary folder in BEMAFI32_PASTA holds
 * its state and its paper (BemaFi32_Bobina.txt).
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Xunit;

namespace Melnorel.RenlaZa.Tests.ECF
{
    /// <summary>
    /// The operator's answers: every yes/no question is answered no and recorded; other calls do nothing.
    /// </summary>
    public class RespostasUsuario : RealProxy
    {
        /// <summary>
        /// Question texts in call order. Each call to ApresentarMensagemSimNao adds the first
        /// string argument it was given, so a test can count how often the operator was asked.
        /// </summary>
        public readonly List<string> Perguntas = new List<string>();

        /// <summary>
        /// The proxy is typed to IComunicacaoUsuario, so every member of that interface is routed
        /// through Invoke.
        /// </summary>
        public RespostasUsuario() : base(typeof(IComunicacaoUsuario)) { }

        /// <summary>
        /// This is the object handed to CacheDados, so the driver's dialogs reach Invoke instead of
        /// a screen.
        /// </summary>
        public IComunicacaoUsuario Comunicacao => (IComunicacaoUsuario)GetTransparentProxy();

        /// <summary>
        /// Answers each intercepted call with the default of its return type: false for a yes/no
        /// question (the "no"), zero for numbers, and null for reference types and void. No out or
        /// ref arguments are filled in.
        /// </summary>
        public override IMessage Invoke(IMessage mensagem)
        {
            var chamada = (IMethodCallMessage)mensagem;
            var metodo = (MethodInfo)chamada.MethodBase;
            if (metodo.Name == "ApresentarMensagemSimNao")
                Perguntas.Add(chamada.Args.OfType<string>().First());
            // Activator.CreateInstance on a value type gives its default value, for example false
            // for bool. Void is excluded because it cannot be instantiated.
            object retorno = metodo.ReturnType.IsValueType && metodo.ReturnType != typeof(void) ? Activator.CreateInstance(metodo.ReturnType) : null;
            // A ReturnMessage with zero out arguments and the caller's call context completes the
            // call as if the interface method had returned retorno.
            return new ReturnMessage(retorno, null, 0, chamada.LogicalCallContext, chamada);
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each fact, so the constructor and Dispose bracket every
    /// test with a fresh printer folder.
    /// </summary>
    public class ECFTestes : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format gives a folder name unique to this instance, so the state and paper
        /// of one test never reach another.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "bemafi32_" + Guid.NewGuid().ToString("N"));
        private readonly RespostasUsuario respostas = new RespostasUsuario();

        public ECFTestes()
        {
            // This must be set before Inicializar so the printer keeps its state in this folder.
            // The switch-off variable is cleared in case an earlier test left it set.
            Environment.SetEnvironmentVariable("BEMAFI32_PASTA", pasta);
            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", null);
            // Routes the driver's operator dialogs to the proxy before anything can ask a
            // question.
            CacheDados.ComunicacaoUsuario = respostas.Comunicacao;

            // The order matters: the manufacturer is chosen first, then the driver is initialised,
            // then its information is loaded. CupomFiscal relies on that information through
            // ControleECF.Aliquotas.
            Assert.True(ControleECF.DefinirFabricanteECF(FabricantesECF.Bematech));
            ResultadoMetodo inicializacao = ControleECF.Inicializar();
            Assert.True(inicializacao.Sucesso, inicializacao.Mensagem);
            RetornoECF atualizacao = ControleECF.AtualizarInformacoes(false, null);
            Assert.True(atualizacao.SucessoComando, atualizacao.Mensagem);
        }

        /// <summary>
        /// Restores the process-wide environment and cache that the constructor changed, then
        /// removes the printer folder with its paper.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", null);
            Environment.SetEnvironmentVariable("BEMAFI32_PASTA", null);
            CacheDados.ComunicacaoUsuario = null;
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
        }

        /// <summary>
        /// All the paper printed so far, or empty when nothing has been printed yet, so Contains
        /// and DoesNotContain checks still work.
        /// </summary>
        private string bobina
        {
            get
            {
                string arquivo = Path.Combine(pasta, "BemaFi32_Bobina.txt");
                return File.Exists(arquivo) ? File.ReadAllText(arquivo) : string.Empty;
            }
        }

        /// <summary>
        /// Runs an action through ControleECF with the second argument true. It fails the test when
        /// the command did not succeed, naming the action type and the driver's message.
        /// </summary>
        private static RetornoECF realizar(AcaoECF acao)
        {
            RetornoECF retorno = ControleECF.Realizar(acao, true);
            Assert.True(retorno.SucessoComando, acao.GetType().Name + ": " + retorno.Mensagem);
            return retorno;
        }

        private static double ler(AcaoECF acao)
        {
            realizar(acao);
            return Util.ToDouble(acao.Resultado.ToString());
        }

        [Fact]
        public void LeituraX_ImpressaComNovoCOO()
        {
            // The starting COO is read instead of assumed, since it depends on what the
            // constructor's calls did.
            double coo = ler(new LeituraCOO());

            realizar(new EmissaoLeituraX());

            Assert.Equal(coo + 1, ler(new LeituraCOO()));
            // The paper is cut from the line with the new COO padded to six digits (41 becomes
            // "COO:000041"), so only the printout from that point on is searched.
            string leitura = bobina.Substring(bobina.IndexOf("COO:" + (coo + 1).ToString("000000") + "\n"));
            Assert.Contains("LEITURA X", leitura);
            Assert.Contains("COO:" + (coo + 1).ToString("000000") + " CCF:", leitura);
        }

        [Fact]
        public void CupomFiscal_VendaPagamentoEFechamento()
        {
            double gt = ler(new LeituraGT());
            double ccf = ler(new LeituraCCF());

            // Opening the coupon advances COO and CCF, so COO is read after opening to find this
            // coupon on the paper.
            realizar(new AberturaCupom("", "", ""));
            int coo = (int)ler(new LeituraCOO());
            Assert.Equal(ccf + 1, ler(new LeituraCCF()));

            // The index is looked up among the aliquots loaded in the constructor. First throws if
            // no 18% ICMS aliquot is present.
            short indiceAliquota = ControleECF.Aliquotas.First(a => a.TipoAliquota == TipoImpostoECF.ICMS && a.Percentual == 18).IndiceECF;
            realizar(new VendaItem
            {
                Codigo = "1",
                Descricao = "GASOLINA COMUM",
                PercentualAliquota = 18,
                IndiceAliquotaECF = indiceAliquota,
                Quantidade = 10.5,
                ValorUnitario = 5.899,
                TipoImposto = TipoImpostoECF.ICMS,
                TipoTributacao = TipoTributacaoECF.Tributado,
                UnidadeMedida = "LT"
            });
            // 10.5 × 5.899 = 61.9395, which the printer carries as 61.94 in the subtotal.
            Assert.Equal(61.94, ler(new LeituraSubtotalCupomAberto()));

            realizar(new InicioFechamento());
            // Paying 70 against 61.94 leaves 8.06 in change, which is checked below on the printed
            // coupon.
            realizar(new InformacaoPagamento() { IdentificacaoFormaPagamento = "Dinheiro", Valor = 70 });
            realizar(new TerminoFechamento("Volte sempre"));

            // After TerminoFechamento no document should remain open. The result is cast to
            // TipoDocumentoECF for the comparison.
            var documentoAberto = new VerificacaoDocumentoAberto();
            realizar(documentoAberto);
            Assert.Equal(TipoDocumentoECF.Nenhum, (TipoDocumentoECF)documentoAberto.Resultado);
            // The grand total grows by exactly the sale. It is compared to two decimal places to
            // absorb floating-point rounding.
            Assert.Equal(gt + 61.94, ler(new LeituraGT()), 2);
            string cupom = bobina.Substring(bobina.IndexOf("COO:" + coo.ToString("000000") + "\n"));
            Assert.Contains("GASOLINA COMUM", cupom);
            Assert.Contains("TROCO R$ 8,06", cupom);
        }

        [Fact]
        public void ECFDesligado_LeituraXFalhaSemComunicacao()
        {
            double coo = ler(new LeituraCOO());
            // This is set after the first COO read, so only the Leitura X meets the switched-off
            // printer.
            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", "1");

            // Called directly rather than through realizar, because failure is the expected
            // result.
            RetornoECF retorno = ControleECF.Realizar(new EmissaoLeituraX(), true);

            Assert.False(retorno.SucessoComando);
            Assert.True(retorno.SemComunicacao);
            Assert.Equal("Não foi possível estabelecer comunicação com a impressora fiscal.", retorno.Mensagem);
            // Asked once whether to try again, on the last attempt, and answered no.
            Assert.Single(respostas.Perguntas);
            // With the printer back on, the COO is unchanged and the paper has no Leitura X, so
            // the failed command printed nothing.
            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", null);
            Assert.Equal(coo, ler(new LeituraCOO()));
            Assert.DoesNotContain("LEITURA X", bobina);
        }
    }
}
