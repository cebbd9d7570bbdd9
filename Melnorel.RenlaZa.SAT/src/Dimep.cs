/*
 * Wraps another vendor's sealing-device driver behind ISAT so that callers can switch hardware
 * without changing their code. Each method is a thin pass-through: it invokes the driver function
 * of the same name in the API binding class and converts the resulting IntPtr with
 * Marshal.PtrToStringAnsi. No validation or retry happens here, so driver failures surface only as
 * the reply text or a null string. The class keeps no fields, so calls need no set order on this
 * side.
 */
using System;
using System.Runtime.InteropServices;

using Melnorel.RenlaZa;
using Melnorel.RenlaZa.SAT.API;

namespace Melnorel.RenlaZa.SAT {
    internal class Dimep : ISAT {
        #region Métodos

        public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = DIMEP.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);

            // PtrToStringAnsi reads the unmanaged buffer up to the first zero byte and returns
            // null for IntPtr.Zero.
            return Marshal.PtrToStringAnsi(retorno);

        }

        public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento) {

            IntPtr retorno = DIMEP.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = DIMEP.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = DIMEP.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string numeroSessaoConsultar) {

            // The session to query arrives as text through ISAT and must become an int via
            // Util.ToInt32 before crossing into native code.
            IntPtr retorno = DIMEP.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs) {

            IntPtr retorno = DIMEP.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = DIMEP.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AjustarEncoding(string texto) {
            // Text conversion goes through Util.ToEncoding with Windows-1252 and UTF-8, and the
            // device is not involved.
            return Util.ToEncoding(texto, System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8);
        }

        #endregion
    }
}
