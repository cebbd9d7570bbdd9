/*
 * Adapts ISAT to one vendor's native driver. Each method passes its arguments straight to the
 * static entry point of the same name in the matching binding class of the API namespace, then
 * turns the returned pointer into a managed string. The wrapper holds no state of its own, so one
 * instance can serve every call. Replies go back to the caller as raw text, with no parsing here.
 */
using System;
using System.Runtime.InteropServices;

using Melnorel.RenlaZa;
using Melnorel.RenlaZa.SAT.API;

namespace Melnorel.RenlaZa.SAT {
    internal class Bematech : ISAT {
        #region Métodos

        public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = BEMATECH.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);

            // Marshal.PtrToStringAnsi copies the bytes up to the first null into a new string and
            // yields null when the driver returns IntPtr.Zero, so callers should allow for a null
            // reply.
            return Marshal.PtrToStringAnsi(retorno);

        }

        public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento) {

            IntPtr retorno = BEMATECH.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = BEMATECH.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);

            return Marshal.PtrToStringAnsi(retorno);

        }

        public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = BEMATECH.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string numeroSessaoConsultar) {

            // The interface carries the session to look up as a string, but the native entry point
            // takes an int, so Util.ToInt32 converts it before the call.
            IntPtr retorno = BEMATECH.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs) {

            IntPtr retorno = BEMATECH.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = BEMATECH.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AjustarEncoding(string texto) {
            // Hands code page 1252 (Windows-1252) and UTF-8 to Util.ToEncoding; this is the only
            // member that never reaches the device.
            return Util.ToEncoding(texto, System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8);
        }

        #endregion
    }
}
