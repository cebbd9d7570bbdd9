/*
 * Forwards calls from the business layer to the integration Operacoes class. The sales-history
 * query unwraps a ResultadoMetodo: on failure it can show the message to the user and returns
 * null, and otherwise it casts the payload. The NF-e, connection-closing and XML-signing calls
 * pass their arguments through unchanged, and signing also adds the current company's Id.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.IntegracaoPFSOA;

namespace Melnorel.RenlaZa.Business
{
    public static class ComunicacaoPFSOA
    {
        internal static List<Data.HistoricoVendasVeiculo> ConsultarHistoricoVendasVeiculo(long idEmpresa, string placa, DateTime dataInicial, DateTime dataFinal, bool mostrarMensagemErro)
        {
            Data.ResultadoMetodo resultado = Melnorel.RenlaZa.IntegracaoPFSOA.Operacoes.ConsultarHistoricoVendasVeiculo(idEmpresa, placa, dataInicial, dataFinal);

            if (!resultado.Sucesso)
            {
                // The message is shown as a warning only when the caller asks for it and it is not
                // blank. Null is returned either way.
                if (mostrarMensagemErro && !Util.IsNullOrTrimEmpty(resultado.Mensagem))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, Data.Enum.TiposMensagem.Atencao);
                }

                return null;
            }

            // The as cast yields null when the payload is not this list type, so a null result
            // covers both failure and an unexpected payload.
            return resultado.Resultado as List<Data.HistoricoVendasVeiculo>;
        }

        internal static string EnviarNfe(string xmlNFe)
        {
            return Melnorel.RenlaZa.IntegracaoPFSOA.Operacoes.EnviarNfe(xmlNFe); 
        }

        internal static string RealizarOperacaoNfe(string xmlNFe, string parametro)
        {
            return Melnorel.RenlaZa.IntegracaoPFSOA.Operacoes.RealizarOperacaoNfe(xmlNFe, parametro); 
        }

        internal static void EncerrarConexaoPFSOA()
        {
            Melnorel.RenlaZa.IntegracaoPFSOA.Operacoes.EncerrarConexaoPFSOA();
        }

        internal static string AssinarArquivoXml(string arquivoXml, string tagAssinar, string tagDestino)
        {
            return Melnorel.RenlaZa.IntegracaoPFSOA.Operacoes.AssinarArquivoXml(Sistema.Empresa.Id, arquivoXml, tagAssinar, tagDestino);
        }
    }
}
