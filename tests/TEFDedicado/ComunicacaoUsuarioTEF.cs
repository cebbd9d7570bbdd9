/*
 * The cashier of the TEF tests: an IComunicacaoUsuario that answers the prompts of the TEF
 * flows (typed data by prompt text, menus by option text, yes/no always yes) and keeps every
 * message shown. Built as a transparent proxy, so only the members the TEF flows call answer;
 * the till's other jobs (tests/Business/PostoTeste.cs) add theirs by name in Metodos; any
 * other member fails the test.
 */
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Melnorel.RenlaZa.Tests.TEFDedicado
{
  public class ComunicacaoUsuarioTEF : RealProxy
  {
    /// <summary>Typed answers by (part of) the prompt text.</summary>
    public readonly Dictionary<string, string> Respostas = new Dictionary<string, string>();
    /// <summary>Option chosen by (part of) its text, for any menu.</summary>
    public readonly List<string> OpcoesEscolhidas = new List<string>();
    public readonly List<string> Mensagens = new List<string>();
    public readonly List<string> Perguntas = new List<string>();
    /// <summary>Answers of other flows by member name (the till's jobs); tried before the TEF answers.</summary>
    public readonly Dictionary<string, Func<object[], object>> Metodos = new Dictionary<string, Func<object[], object>>();

    public ComunicacaoUsuarioTEF() : base(typeof(IComunicacaoUsuario)) { }

    public IComunicacaoUsuario Instancia => (IComunicacaoUsuario)GetTransparentProxy();

    public override IMessage Invoke(IMessage msg)
    {
      var chamada = (IMethodCallMessage)msg;
      return new ReturnMessage(Responder(chamada.MethodName, chamada.InArgs), null, 0, chamada.LogicalCallContext, chamada);
    }

    private object Responder(string metodo, object[] argumentos)
    {
      if (Metodos.TryGetValue(metodo, out var respostaOutroFluxo))
        return respostaOutroFluxo(argumentos);
      switch (metodo)
      {
        case "ExibirMensagemTela":
        case "ApresentarMensagemOK":
        case "ApresentarMensagemOKApenasESC":
        case "AguardarQualquerTeclaParaContinuar":
          Mensagens.Add((string)argumentos[0]);
          return null;
        case "LimparMensagemTela":
        case "ExibirStatusProcessamento":
        case "OcultarStatusProcessamento":
          return null;
        case "VerificarOpcaoCancelarEsperaRespostaPeriferico":
          return false;
        case "ApresentarMensagemSimNao":
          Perguntas.Add((string)argumentos[0]);
          return true;
        case "SolicitarEntradaDadoNumerico":
        case "SolicitarEntradaDadoAlfanumerico":
        case "SolicitarDigitacaoSenha":
          Perguntas.Add((string)argumentos[1]);
          var resposta = Respostas.FirstOrDefault(r => ((string)argumentos[1]).IndexOf(r.Key, StringComparison.OrdinalIgnoreCase) >= 0);
          return resposta.Key == null
            ? new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Cancelar, null)
            : new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmar, resposta.Value);
        case "ApresentarListaOpcoes":
          Perguntas.Add((string)argumentos[0]);
          var opcao = ((List<ItemListaOpcoes>)argumentos[1]).FirstOrDefault(o => OpcoesEscolhidas.Any(e => o.Descricao.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0));
          return opcao == null
            ? new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Cancelar, null)
            : new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmar, opcao);
        default:
          throw new NotSupportedException("Pergunta ao operador fora do fluxo TEF: " + metodo);
      }
    }
  }
}
