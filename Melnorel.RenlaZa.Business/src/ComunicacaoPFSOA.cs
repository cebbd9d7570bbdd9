/*
 * Thin pass-through to the Operacoes calls of the PFSOA integration, used for vehicle sales
 * history and for sending, operating on and signing electronic invoice XML. Only the history query
 * inspects the outcome: a failed ResultadoMetodo becomes null, optionally after its message is
 * shown to the user as an error through CacheDados.ComunicacaoUsuario. The invoice methods return
 * the service's string unchanged, and signing always uses the id of the current Sistema.Empresa.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.IntegracaoPFSOA;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    public static class ComunicacaoPFSOA
    {
        #region Metodos

        internal static List<HistoricoVendasVeiculo> ConsultarHistoricoVendasVeiculo(long idEmpresa, string placa, DateTime dataInicial, DateTime dataFinal, bool mostrarMensagemErro)
        {
            ResultadoMetodo resultado = Operacoes.ConsultarHistoricoVendasVeiculo(idEmpresa, placa, dataInicial, dataFinal);

            if (!resultado.Sucesso)
            {
                // The message is shown only when the caller asks for it and it holds more than
                // whitespace; either way the failure reaches the caller as null.
                if (mostrarMensagemErro && !resultado.Mensagem.IsNullOrTrimEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Erro);
                }

                return null;
            }

            // The as cast also gives null if Resultado is not a List of HistoricoVendasVeiculo, so
            // a null return alone cannot tell a failed query from an unexpected result type.
            return resultado.Resultado as List<HistoricoVendasVeiculo>;
        }

        internal static string EnviarNfe(string xmlNFe)
        {            
            string resultado = Operacoes.EnviarNfe(xmlNFe);            
                       

            return resultado;
        }

        /// <summary>
        /// Realizar uma operacao na Nfe
        /// </summary>
        /// <param name="xmlNFe">
        /// Xml que será assinado pelo CAIXA Fácil Online Web Services
        /// </param>
        /// <param name="parametro">
        /// Serviço que será executado:
        /// CANCNFE 
        /// INUTNFE
        /// CARTCCE
        /// </param>        
        /// <returns></returns>
        internal static string RealizarOperacaoNfe(string xmlNFe, string parametro, int timeout = 0)
        {
            // The timeout, 0 when omitted, is handed to Operacoes unchanged.
            string resultado = Operacoes.RealizarOperacaoNfe(xmlNFe, parametro, timeout);


            return resultado;
        }

        internal static void EncerrarConexaoPFSOA()
        {
            Operacoes.EncerrarConexaoPFSOA();
        }

        internal static string AssinarArquivoXml(string arquivoXml, string tagAssinar, string tagDestino)
        {
            // The company id is read from Sistema.Empresa, so Sistema.Empresa must be set before
            // any signing call.
            return Operacoes.AssinarArquivoXml(Sistema.Empresa.Id, arquivoXml, tagAssinar, tagDestino);
        }
        #endregion

    }
}
