/*
 * Implements ISAT over a second vendor's native library, reached through its binding class in the
 * API namespace. Every operation follows the same two steps: call the driver with the session
 * number, activation code and payload, then read the ANSI reply from the returned pointer. Nothing
 * is cached between calls, so each reply reflects only the call that produced it. Text handling
 * for the device is kept apart in AjustarEncoding, which does no interop.
 */
using System;
using System.Runtime.InteropServices;

using Melnorel.RenlaZa;
using Melnorel.RenlaZa.SAT.API;

namespace Melnorel.RenlaZa.SAT {
    internal class Daruma : ISAT {
        #region Métodos

        public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = DARUMA.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);

            // The reply is read as ANSI text up to its null terminator; a zero pointer gives null
            // rather than an empty string.
            return Marshal.PtrToStringAnsi(retorno);

        }

        public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento) {

            IntPtr retorno = DARUMA.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = DARUMA.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = DARUMA.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string numeroSessaoConsultar) {

            // Util.ToInt32 turns the textual session number into the int that the native signature
            // requires; the outer session number passes through as it is.
            IntPtr retorno = DARUMA.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs) {

            IntPtr retorno = DARUMA.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = DARUMA.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AjustarEncoding(string texto) {
            // Code page 1252 and UTF-8 are handed to Util.ToEncoding exactly as in the other
            // native wrappers.
            return Util.ToEncoding(texto, System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8);
        }

        #endregion
    }
}
