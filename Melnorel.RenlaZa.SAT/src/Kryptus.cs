/*
 * Exposes yet another vendor's native sealing-device library through ISAT. Because the wrapper
 * shares its simple name with its binding, every call is written as API.Kryptus so that it
 * resolves to the native class rather than to this one. Each method forwards its arguments
 * unchanged, apart from the session number being queried, and returns the reply pointer as ANSI
 * text. The class keeps no state between calls.
 */
using System;
using System.Runtime.InteropServices;

using Melnorel.RenlaZa;
using Melnorel.RenlaZa.SAT.API;

namespace Melnorel.RenlaZa.SAT {
    internal class Kryptus : ISAT {
        #region Métodos

        public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            // The API.Kryptus prefix is needed here; a bare Kryptus would refer to this wrapper,
            // which is an instance class with no such static method.
            IntPtr retorno = API.Kryptus.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);

            // Marshal.PtrToStringAnsi returns null for IntPtr.Zero, so a missing reply reaches
            // callers as null, not as an empty string.
            return Marshal.PtrToStringAnsi(retorno);

        }

        public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento) {

            IntPtr retorno = API.Kryptus.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            IntPtr retorno = API.Kryptus.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = API.Kryptus.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string numeroSessaoConsultar) {

            // The queried session number is converted from text to int with Util.ToInt32, because
            // the native signature takes an integer.
            IntPtr retorno = API.Kryptus.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs) {

            IntPtr retorno = API.Kryptus.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao) {

            IntPtr retorno = API.Kryptus.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);

            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AjustarEncoding(string texto) {
            // Delegates to Util.ToEncoding with code page 1252 and UTF-8; there is no interop in
            // this member.
            return Util.ToEncoding(texto, System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8);
        }

        #endregion
    }
}
