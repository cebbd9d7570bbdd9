/*
 * Routes every ISAT operation to a further vendor's native driver and returns the driver's reply
 * as a managed string. The binding is referenced as API.Elgin because, inside this namespace, the
 * bare name Elgin would resolve to this wrapper class itself. The wrapper keeps no state, and
 * every method reads the reply with Marshal.PtrToStringAnsi. AjustarEncoding is the only member
 * that does not call native code.
 */
using System;
using System.Runtime.InteropServices;

using Melnorel.RenlaZa;
using Melnorel.RenlaZa.SAT.API;

namespace Melnorel.RenlaZa.SAT {
    internal class Elgin : ISAT {
        #region Métodos

        public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            // The full qualification API.Elgin is required here; without it the call would bind to
            // this class, which has no static EnviarDadosVenda.
            IntPtr retorno = API.Elgin.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);

            // A zero pointer from the driver becomes null; otherwise the bytes up to the null
            // terminator are read as ANSI.
            return Marshal.PtrToStringAnsi(retorno);

        }

        public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento) {

            IntPtr retorno = API.Elgin.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = API.Elgin.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = API.Elgin.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string numeroSessaoConsultar) {

            // ISAT passes the target session as a string, so Util.ToInt32 converts it to the int
            // that the binding expects.
            IntPtr retorno = API.Elgin.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs) {

            IntPtr retorno = API.Elgin.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = API.Elgin.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AjustarEncoding(string texto) {
            // This uses the same Windows-1252 and UTF-8 pair that the other device wrappers pass
            // to Util.ToEncoding.
            return Util.ToEncoding(texto, System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8);
        }

        #endregion
    }
}
