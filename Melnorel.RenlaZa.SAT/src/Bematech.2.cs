/*
 * Adapts the BEMATECH bindings to ISAT: each SAT operation passes its arguments unchanged to the
 * matching BEMATECH call and turns the returned pointer into a managed string. Nothing is kept
 * between calls, so the caller supplies the session number and activation code every time, and
 * AjustarEncoding is the one method that makes no device call.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Melnorel.RenlaZa.SAT.API;


namespace Melnorel.RenlaZa.SAT
{
    class Bematech : ISAT
    {
        public string EnviarDadosVenda(Int32 numeroSessao, string codigoAtivacao, string dadosVenda)
        {
            var retorno = BEMATECH.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);
            // PtrToStringAnsi reads up to the first null byte in the system ANSI code page and
            // returns null for IntPtr.Zero, so a null result can reach callers.
            return Marshal.PtrToStringAnsi(retorno);
        }

        public string CancelarUltimaVenda(Int32 numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento)
        {
            var retorno = BEMATECH.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);
            return Marshal.PtrToStringAnsi(retorno);
        }

        public string TesteFimAFim(Int32 numeroSessao, string codigoAtivacao, string dadosVenda)
        {
            var retorno = BEMATECH.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);
            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarStatusOperacional(Int32 numeroSessao, string codigoAtivacao)
        {
            var retorno = BEMATECH.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
            return Marshal.PtrToStringAnsi(retorno);
        }

        public string ConsultarNumeroSessao(Int32 numeroSessao, string codigoAtivacao, Int32 numeroSessaoConsultar)
        {
            var retorno = BEMATECH.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar);
            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AssociarAssinatura(Int32 numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs)
        {
            var retorno = BEMATECH.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);
            return Marshal.PtrToStringAnsi(retorno);
        }

        public string AjustarEncoding(string texto)
        {
            // On .NET Core and later, GetEncoding(1252) throws unless CodePagesEncodingProvider
            // has been registered first.
            return Util.ToEncoding(texto, Encoding.GetEncoding(1252), Encoding.UTF8);
        }
    }
}
