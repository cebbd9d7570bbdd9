using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        private static Data.NFCe atualizarSituacaoNota(Data.NFCe nota, string codigoSituacao, string descricaoSituacao, string chaveAcesso, string protocoloAutorizacaoGeracao, DateTime dataHoraEmissao,
                                                  MotivosAtualizacaoSituacaoNota motivo, bool salvarNota = true)
        {
            // The original generation state and number-handling result are captured before any
            // change, because the save step further down compares them with the final values to
            // decide the foiGerada flag.
            SituacoesAutorizacaoGeracaoNFCe situacaoAutorizacaoGeracaoOriginal = nota.SituacaoAutorizacaoGeracao;
            ResultadosTratamentoNumeroNFCe resultadoTratamentoNumeroOriginal = nota.ResultadoTratamentoNumero;

            //converter o código numérico da situação para a situação correspondente na nota
            int codigoSituacaoNum = codigoSituacao.ToInt32();

            // A non-numeric code is converted with ToInt32 and then falls into the default branch
            // like any other unknown code, so it can still reach the rejection path.
            switch (codigoSituacaoNum)
            {
                // Codes 217 and 999 leave the note untouched apart from the optional save; with no
                // usable answer there is nothing reliable to record.
                case 217: //NTF inexistente (muito provavelmente os dados da NFCe estão inválidos e não puderam ser processados pela SEFAZ)
                case 999: //Erro inesperado no serviço (através da Invoicy)

                    break;

                default:
                    // Two separate rule sets apply. When the number was not yet confirmed as
                    // generated, only cancellation, number-voiding and online-contingency codes
                    // are acted on, and any other code is ignored.
                    if (nota.ResultadoTratamentoNumero != ResultadosTratamentoNumeroNFCe.NumeroGerado)
                    {
                        // A cancellation code on a note whose number was never confirmed marks
                        // both generation and cancellation as done, but the number ends up denied
                        // rather than generated.
                        if (verificarCodigoSituacaoReferenteCancelamentoNotaAutorizado(codigoSituacaoNum))
                        {
                            //marcar todas as situações como Autorizada...
                            nota.CodigoRetornoSefazGeracao = codigoSituacaoNum;
                            nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Autorizada;
                            nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Enviada;
                            nota.CodigoRetornoSefazCancelamento = codigoSituacaoNum;
                            nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Cancelada;
                            nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;

                            //... mas o resultado do tratamento do número sempre será denegado
                            nota.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumeroDenegado;
                            // The rejection text is cleared here because the note reached a final
                            // state.
                            nota.DescricaoMotivoRejeicao = null;
                        }
                        else if (verificarCodigoSituacaoReferenteInutilizacaoNumeroAutorizada(codigoSituacaoNum))
                        {
                            //marcar o número como descartado
                            nota.CodigoRetornoSefazGeracao = codigoSituacaoNum;
                            // A voided number is recorded as a generation rejection with the
                            // number discarded, so it is never sent again.
                            nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.RejeitadaGeracao;
                            nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Enviada;
                            nota.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumeroDescartado;
                        }
                        else if (verificarCodigoSituacaoReferenteContingenciaOnline(codigoSituacaoNum))
                        {
                            //reverter a situação da geração para Contingência Online (por algum motivo a nota caiu nesse tratamento de descarte de número)
                            nota.CodigoRetornoSefazGeracao = codigoSituacaoNum;
                            // The note returns to waiting for online contingency and to waiting
                            // for discard handling, so the next check picks it up again.
                            nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.EmContigenciaOnline;
                            nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.AguardandoEnvioContingenciaOnline;
                            nota.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.AguardandoTratamentoDescarteNumero;
                        }
                    }
                    else
                    {
                        // Any earlier rejection text is cleared first; only the final else branch
                        // writes a new one.
                        nota.DescricaoMotivoRejeicao = null;

                        if (verificarCodigoSituacaoReferenteCancelamentoNotaAutorizado(codigoSituacaoNum))
                        {
                            //nota cancelada -> marcar como autorizada e enviada TANTO para o cancelamento QUANTO para a geração e reseta a descrição do motivo da rejeição (caso exista)
                            nota.CodigoRetornoSefazCancelamento = codigoSituacaoNum;
                            nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;
                            nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Cancelada;

                            // A generation code that is already stored is kept, so an
                            // authorization code is not overwritten by the cancellation code.
                            if (nota.CodigoRetornoSefazGeracao == 0) //caso não exista ainda o código de sucesso, atualizar com o código da cancelada
                                nota.CodigoRetornoSefazGeracao = codigoSituacaoNum;

                            nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Autorizada;
                            nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Enviada;
                        }
                        else if (verificarCodigoSituacaoReferenteGeracaoNotaAutorizada(codigoSituacaoNum))
                        {
                            //nota autorizada -> marcar como autorizada e enviada apenas para a geração caso o seu cancelamento não esteja aguardando envio em contingência on-line
                            if (nota.SituacaoEnvioCancelamento != SituacoesEnvioCancelamentoNFCe.AguardandoEnvioContingenciaOnline)
                            {
                                nota.CodigoRetornoSefazGeracao = codigoSituacaoNum;
                                nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Enviada;
                                nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Autorizada;
                            }
                        }
                        else if (verificarCodigoSituacaoReferenteContingenciaOnline(codigoSituacaoNum))
                        {
                            //nota em contingência on-line -> caso a nota tenha ficado autorizada com sucesso e esteja sendo cancelada, 
                            // deixar o cancelamento em contingência
                            // em caso contrário, deixar a geração em contingência
                            if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.AutorizadaCancelamento)
                            {
                                //a nota já estava autorizada com sucesso e está sendo cancelada em contingência on-line
                                nota.CodigoRetornoSefazCancelamento = codigoSituacaoNum;
                                nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.AguardandoEnvioContingenciaOnline;
                                nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.AutorizadaCancelamento;
                            }
                            else
                            {
                                //a nota está em contingência on-line
                                nota.CodigoRetornoSefazGeracao = codigoSituacaoNum;
                                nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.AguardandoEnvioContingenciaOnline;
                                nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.EmContigenciaOnline;
                            }
                        }
                        else
                        {
                            //invoicy não está com serviço disponível -> a pessoa deve ter acabado de preencher o motivo da indisponibilidade
                            if (motivo != MotivosAtualizacaoSituacaoNota.AtualizacaoSituacaoNotaAtravesConsultaInvoiCy && descricaoSituacao.IsNullOrTrimEmpty())
                                nota = atualizarSituacaoNotaAtravesConsultaInvoicy(nota, false, out bool erroConsulta, out string msgErroconsulta);

                            // Offline-contingency cancellation: when generation is still in online
                            // contingency, nothing is changed except the rejection text written
                            // below.
                            if (motivo == MotivosAtualizacaoSituacaoNota.EnviandoCancelamentoContingenciaOffline)
                            {
                                //cancelamento de nota em contigência offline se que ainda esteja aguardando envio para o servidor -> não houve comunicação, então atualizar só o código de retorno local (mantém o que estava nas colunas de envio do cancelamento)
                                if (nota.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.EmContigenciaOnline)
                                {
                                    //nota não estava em contingência -> então atualizar o cancelamento com a situação retornada
                                    nota.CodigoRetornoSefazCancelamento = (int)codigoSituacaoNum;
                                    nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;
                                    nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.FalhaComunicacao;

                                    // With no description the raw code is stored instead, so the
                                    // rejection text is never left empty.
                                    if (descricaoSituacao.IsNullOrTrimEmpty())
                                        descricaoSituacao = codigoSituacao; //a descrição ficará o código, mesmo porque o ideal é que sempre exista uma descrição ou que o motivo aqui enviado seja o código de retorno
                                }
                            }
                            else
                            {
                                // The integer cast compares the same enum values, so behaviour is
                                // the same as a direct comparison.
                                if ((int)nota.SituacaoAutorizacaoGeracao == (int)SituacoesAutorizacaoGeracaoNFCe.Autorizada && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.AutorizadaCancelamento)
                                {
                                    //nota autorizada, mas enquanto estava em processamento de cancelamento deu falha de comunicação -> então atualizar o cancelamento com a situação retornada
                                    nota.CodigoRetornoSefazCancelamento = (int)codigoSituacaoNum;
                                    nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;
                                    nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.FalhaComunicacao;
                                }
                                else
                                {
                                    //nota não estava autorizada -> então atualizar a geração com a situação retornada
                                    nota.CodigoRetornoSefazGeracao = (int)codigoSituacaoNum;
                                    nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Enviada;
                                    nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.RejeitadaGeracao;
                                }
                            }


                            // The text is cut to 300 characters, presumably to fit the column.
                            if (!descricaoSituacao.IsNullOrTrimEmpty())
                                nota.DescricaoMotivoRejeicao = descricaoSituacao.SubstringEx(300);
                        }
                    }

                    //processar chave de acesso e protocolo de autorização
                    if (nota.ChaveAcesso.IsNullOrTrimEmpty() && !chaveAcesso.IsNullOrTrimEmpty())
                        nota.ChaveAcesso = chaveAcesso;
                    // The access key and the protocol are filled in only when still empty, so
                    // values already stored are never replaced.
                    if (nota.ProtocoloAutorizacaoGeracao.IsNullOrTrimEmpty() && !protocoloAutorizacaoGeracao.IsNullOrTrimEmpty())
                        nota.ProtocoloAutorizacaoGeracao = protocoloAutorizacaoGeracao;

                    //atualizar a data de autenticação (caso ela seja maior que 01/01/2016)
                    if (dataHoraEmissao > new DateTime(2016, 1, 1))
                        nota.DataHoraAutenticacao = dataHoraEmissao;

                    //caso o cancelamento da nota esteja aguardando o tratamento de contingência, verificar o que fazer com o arquivo dessa contingência
                    if (nota.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.EmContigenciaOnline && nota.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.AguardandoEnvioContingenciaOffline)
                        tratarArquivoContingenciaCancelamentoOffline_AguardandoAutorizacaoNota(ref nota);

                    //caso o cancelamento da nota tenha sido abortado por qualquer motivo, marcar o cancelamento como falha (caso tenha sido enviado e não foi autorizado, isso ocorre)
                    if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.RejeitadaGeracao && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.AutorizadaCancelamento)
                    {
                        nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;
                        nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.FalhaComunicacao;
                    }

                    break;
            }

            if (salvarNota)
            {
                // Counts as "generated" only when the note leaves online contingency or leaves the
                // awaiting-discard state, and only if its number does not end up as
                // NumeroNaoGerado; a note that was already settled before this call never sets the
                // flag.
                bool foiGerada = ((situacaoAutorizacaoGeracaoOriginal == SituacoesAutorizacaoGeracaoNFCe.EmContigenciaOnline && nota.SituacaoAutorizacaoGeracao != situacaoAutorizacaoGeracaoOriginal) || (resultadoTratamentoNumeroOriginal == ResultadosTratamentoNumeroNFCe.AguardandoTratamentoDescarteNumero && nota.ResultadoTratamentoNumero != resultadoTratamentoNumeroOriginal)) && nota.ResultadoTratamentoNumero != ResultadosTratamentoNumeroNFCe.NumeroNaoGerado;

                Business.NFCe.salvarNFCe(nota, null, null, foiGerada);
            }

            return nota;
        }

        /// <summary>
        /// Public entry point; it always saves the note.
        /// </summary>
        public static Data.NFCe AtualizarSituacaoNotaAtravesConsultaInvoicy(Data.NFCe nota, out bool erroConsultaInvoicy, out string msgErro, bool atualizacaoAtravesTelaUltimosLancamentos = false)
        {
            // #5887: caso a consulta tenha sido acionada por uma tela de consulta (e não pelo agente de processamento de contingência), 
            // aguardar até que o processamento de contingência termine para não ter concorrência
            if (atualizacaoAtravesTelaUltimosLancamentos)
                aguardarInterrupcaoTratamentoContingencias();
            
            return atualizarSituacaoNotaAtravesConsultaInvoicy(nota, true, out erroConsultaInvoicy, out msgErro);
        }

        private static Data.NFCe atualizarSituacaoNotaAtravesConsultaInvoicy(Data.NFCe nota, bool salvarNota, out bool erroConsultaInvoicy, out string msgErro)
        {
            return atualizarSituacaoNotaAtravesConsultaInvoicy(nota, salvarNota, out erroConsultaInvoicy, out msgErro, out int codigoSituacaoNum);
        }

        private static Data.NFCe atualizarSituacaoNotaAtravesConsultaInvoicy(Data.NFCe nota, bool salvarNota, out bool erroConsultaInvoicy, out string msgErro, out int codigoSituacaoNum)
        {
            codigoSituacaoNum = 0;
            erroConsultaInvoicy = false;
            msgErro = null;

            // The buffer is filled with 550 spaces because the native call writes into this
            // preallocated string; the result is trimmed before use.
            string dadosConsultados = new string(' ', 550);

            Util.GerarLog(TiposLog.NFCe, string.Format("Consultando nota {0} série {1} (chave de acesso {2}) no InvoiCy", nota.Numero, nota.Serie, nota.ChaveAcesso), TiposLogComunicacao.Entrada);

            int rRetornarInformacao_NFCe_Daruma = 0;
            bool consultarPorNumero = false;
            if (nota.ChaveAcesso.IsNullOrTrimEmpty()) //caso não tenha chave de acesso, tentar a busca pelo número da nota e a série
            {
                consultarPorNumero = true;
            }
            else
            {
                // The index list is "1+2+4+16"; the number/series query adds 11 for the issue
                // date, which this key query does not request.
                const string indicesDadosDesejados = "1+2+4+16"; //1 - código da situação, 2 - descrição da situação, 4 - chave de acesso nova, 16 -  XML do arquivo de processamento NFCe localCST

                //consultar pela chave de acesso
                dadosConsultados = new string(' ', 550);
                // If the key query fails, the code falls back to a query by number and series.
                rRetornarInformacao_NFCe_Daruma = API_NFCe.rRetornarInformacao_NFCe_Daruma("CHAVE", string.Empty, string.Empty, string.Empty, nota.ChaveAcesso, indicesDadosDesejados, ref dadosConsultados);

                if (!API_NFCe.TratarRetorno(rRetornarInformacao_NFCe_Daruma, out msgErro))
                {
                    Util.GerarLog(TiposLog.NFCe, string.Format("Devido ao erro na consulta pela chave de acesso ({0}), vai tentar consultar por número/série ({1}-{2})", nota.ChaveAcesso, nota.Numero, nota.Serie));

                    consultarPorNumero = true;
                }
            }

            if (consultarPorNumero)
            {
                const string indicesDadosDesejados = "1+2+4+11+16"; //1 - código da situação, 2 - descrição da situação, 4 - chave de acesso nova, 11 - data de emissão NFCe, 16 -  XML do arquivo de processamento NFCe localCST

                //consultar pelo número/serie
                dadosConsultados = new string(' ', 550);
                rRetornarInformacao_NFCe_Daruma = API_NFCe.rRetornarInformacao_NFCe_Daruma("NUM", nota.Numero.ToString(), nota.Numero.ToString(), nota.Serie, string.Empty, indicesDadosDesejados, ref dadosConsultados);
            }

            // This checks the return of the last query made, whichever of the two it was.
            bool retornoConsultaOK = API_NFCe.TratarRetorno(rRetornarInformacao_NFCe_Daruma, out msgErro);
            Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", rRetornarInformacao_NFCe_Daruma, msgErro ?? "Nenhuma"), TiposLogComunicacao.Saida);
            if (retornoConsultaOK)
            {
                //ex:
                /* Ret:1,Msg:Nenhuma
                 * <DocCodigoRetorno>100</DocCodigoRetorno>
                 * <DocSitCodigo>101</DocSitCodigo>
                 * <DocSitDescricao>NFC-e cancelada</DocSitDescricao>
                 * <DocChaAcesso>(chave de acesso de 44 dígitos)</DocChaAcesso>
                 * <DocXMLNovo><![CDATA[ XML do documento processado no servidor do InvoiCy (serve para obter protocolo de autorização de geração e versão da NFC-e) - Use os dados do processamento NFC-e local na maioria das vezes/na verdade esse XML só serve para pegar a tag "infProt" (que contém o protocolo de autorização de geração e a versão de processamento da NFC-e)]]></DocXMLNovo>
                 * <infProt>
                 *    <tpAmb>2</tpAmb>
                 *    <verAplic>(versão do aplicativo)</verAplic>
                 *    <chNFe>(chave de acesso de 44 dígitos)</chNFe>
                 *    <dhRecbto>2016-06-10T14:58:39-03:00</dhRecbto>
                 *    <nProt>(protocolo)</nProt>
                 *    <digVal>(digest)</digVal>
                 *    <cStat>101</cStat>
                 *    <xMotivo>NFC-e Cancelada</xMotivo>
                 * </infProt>
                 * <DocProtocolo>(protocolo)</DocProtocolo>
                 * <DocDataEmissao>2016-06-10T14:01:07-03:00</DocDataEmissao>
                 * <VrfDadosTag1>CST</VrfDadosTag1>
                 * <DocXMLLocalCST><![CDATA[ XML da nota processado localmente (serve para obter dados originais enviados e por validar (assinatura)) ]]></DocXMLLocalCST>
                 */

                string dadosNFCe = dadosConsultados.Trim();

                //obter a situação da nota
                string chaveAcesso = Util.ObterValorTag(dadosNFCe, "DocChaAcesso");
                // A query by number that returns a different key means the number belongs to
                // another document, so the note is recorded with rejection code 539.
                if (consultarPorNumero && !nota.ChaveAcesso.IsNullOrTrimEmpty() && !chaveAcesso.IsNullOrTrimEmpty() && nota.ChaveAcesso != chaveAcesso)
                {
                    //marcar o motivo como rejeição
                    nota = atualizarSituacaoNota(nota, "539", string.Format("Esse número ({0}) já foi usado para outro documento", nota.Numero), null, null, DateTime.MinValue, MotivosAtualizacaoSituacaoNota.AtualizacaoSituacaoNotaAtravesConsultaInvoiCy, salvarNota);
                }
                else
                {
                    //nota consultada no Invoicy é a mesma que foi consultada (ou não tinha chave de acesso) ou não foi encontrado a chave de acesso -> atualizar a situação da nota com os dados da consulta realizada
                    string codigoSituacao = Util.ObterValorTag(dadosNFCe, "DocSitCodigo");
                    string descricaoSituacao = Util.ObterValorTag(dadosNFCe, "DocSitDescricao");
                    string protocoloAutorizacaoGeracao = Util.ObterValorTag(dadosNFCe, "DocProtocolo");
                    string dataEmissao = Util.ObterValorTag(dadosNFCe, "DocDataEmissao");
                    codigoSituacaoNum = codigoSituacao.ToInt32();

                    DateTime dataHoraEmissao = DateTime.MinValue;
                    if (!dataEmissao.IsNullOrTrimEmpty())
                    {
                        // Only the first 19 characters are kept, for example
                        // "2016-06-10T14:01:07"; the offset is dropped so the parse uses the local
                        // time. If the parse fails the date stays MinValue and is ignored.
                        dataEmissao = dataEmissao.SubstringEx(19); //desprezar o fuso horário para o TryParse não confundir com a TimeZone definida no Windows
                        DateTime.TryParseExact(dataEmissao, "s", null, DateTimeStyles.None, out dataHoraEmissao);
                    }

                    if (descricaoSituacao.IsNullOrTrimEmpty())
                        descricaoSituacao = "Não retornado pelo servidor";

                    // A protocol made only of zeros or spaces counts as missing, so it never fills
                    // the protocol field.
                    if (protocoloAutorizacaoGeracao?.TrimEnd('0', ' ').IsNullOrTrimEmpty() == true)
                        protocoloAutorizacaoGeracao = null;

                    nota = atualizarSituacaoNota(nota, codigoSituacao, descricaoSituacao, chaveAcesso, protocoloAutorizacaoGeracao, dataHoraEmissao, MotivosAtualizacaoSituacaoNota.AtualizacaoSituacaoNotaAtravesConsultaInvoiCy, salvarNota);
                }
            }
            else
            {
                // On failure the note is saved unchanged when saving is enabled; the status is
                // left as it was.
                erroConsultaInvoicy = true;

                if (msgErro.IsNullOrTrimEmpty())
                    msgErro = "Não foi possível consultar a situação do documento no servidor";

                if (salvarNota)
                    Business.NFCe.salvarNFCe(nota);
            }

            return nota;
        }

        /// <summary>
        /// Same fallback from access key to number and series as above, but returns the raw data
        /// without updating any note; the output is trimmed only when the query succeeds.
        /// </summary>
        private static bool consultarDadosNFCeInvoicy(string chaveAcesso, long numero, string serie, string indicesDadosDesejados, out string dadosConsultados)
        {
            bool consultarPorNumero = false;
            string msgErro = null;
            int rRetornarInformacao_NFCe_Daruma = 0;

            Util.GerarLog(TiposLog.NFCe, string.Format("Consultando nota {0} série {1} (chave de acesso {2}) no InvoiCy", numero, serie, chaveAcesso), TiposLogComunicacao.Entrada);

            dadosConsultados = new string(' ', 550);
            if (chaveAcesso.IsNullOrTrimEmpty()) //caso não tenha chave de acesso, tentar a busca pelo número da nota e a série
            {
                consultarPorNumero = true;
            }
            else
            {
                //consultar pela chave de acesso
                rRetornarInformacao_NFCe_Daruma = API_NFCe.rRetornarInformacao_NFCe_Daruma("CHAVE", string.Empty, string.Empty, string.Empty, chaveAcesso, indicesDadosDesejados, ref dadosConsultados);
                if (!API_NFCe.TratarRetorno(rRetornarInformacao_NFCe_Daruma, out msgErro))
                {
                    Util.GerarLog(TiposLog.NFCe, string.Format("Devido ao erro na consulta pela chave de acesso ({0}), vai tentar consultar por número/série ({1}/{2})", chaveAcesso, numero, serie));

                    consultarPorNumero = true;
                }
            }

            if (consultarPorNumero)
            {
                //consultar pelo número/serie...
                rRetornarInformacao_NFCe_Daruma = API_NFCe.rRetornarInformacao_NFCe_Daruma("NUM", numero.ToString(), numero.ToString(), serie, string.Empty, indicesDadosDesejados, ref dadosConsultados);
            }

            //verificar o resultado do retorno da operação...
            bool retornoConsultaOK = API_NFCe.TratarRetorno(rRetornarInformacao_NFCe_Daruma, out msgErro);
            Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", rRetornarInformacao_NFCe_Daruma, msgErro ?? "Nenhuma"), TiposLogComunicacao.Saida);
            if (retornoConsultaOK)
            {
                dadosConsultados = (dadosConsultados ?? string.Empty).Trim();

                Util.GerarLog(TiposLog.NFCe, string.Format("Dados consultados NFCe: {0}", dadosConsultados), TiposLogComunicacao.Saida);
            }

            return retornoConsultaOK;
        }

        public static string ObterMensagemAlertaContingencia()
        {
            // Priority order: offline contingency first, then rejected events, then delayed online
            // contingency; only one message is returned.
            verificarExistenciaSituacaoAlerta(out bool existemNotasEmSituacaoAlertaContingenciaOffline, out bool existemNotasEmSituacaoAlertaContingenciaOnline, out bool existemNotasContendoEventosEmContingenciaRejeitados);

            if (existemNotasEmSituacaoAlertaContingenciaOffline)
            {
                return "ATENÇÃO! Existem documentos emitidos em contingência off-line e ainda não enviados! Verifique a conexão com a Internet para evitar penalidades e multas!";
            }
            else if (existemNotasContendoEventosEmContingenciaRejeitados)
            {
                return "ATENÇÃO! Existem documentos rejeitados pela Sefaz!\r\nPressione Ctrl+F1 para regularizar os documentos e evitar penalidades e multas!";
            }
            else if (existemNotasEmSituacaoAlertaContingenciaOnline)
            {
                return string.Format("ATENÇÃO! Existem documentos emitidos há mais de {0} horas e ainda não processados pela Sefaz! Verifique o motivo do atraso para evitar penalidades e multas!", qtdHorasAlertaNFCeContingenciaOnline);
            }

            return string.Empty;
        }

        public static string ObterMensagemAlertaContingencia(Data.NFCe nota)
        {
            // The per-note check covers only offline and online contingency, not rejected events.
            if (notasContingenciaOffline.ContainsKey(nota.Id) && notasContingenciaOffline[nota.Id].SituacaoAlertaContingenciaOffline)
            {
                return "ATENÇÃO! Esse documento foi emitido em contingência off-line e ainda não foi enviado! Verifique a conexão com a Internet para evitar penalidades e multas!";
            }
            else if (notasContingenciaOnline.ContainsKey(nota.Id) && notasContingenciaOnline[nota.Id].SituacaoAlertaContingenciaOnline)
            {
                return string.Format("ATENÇÃO! Esse documento foi emitido há mais de {0} horas e ainda não foi processado pela Sefaz! Verifique o motivo do atraso para evitar penalidades e multas!", qtdHorasAlertaNFCeContingenciaOnline);
            }

            return string.Empty;
        }

        internal static List<int> ObterIDsNotasEmSituacaoAlerta()
        {
            List<int> idsEmSituacaoAlerta = new List<int>();

            if (notasContingenciaOffline != null)
                idsEmSituacaoAlerta.AddRange(notasContingenciaOffline.Values.Where(n => n.SituacaoAlertaContingenciaOffline).Select(n => n.Id));
            if (notasContingenciaOnline != null)
                idsEmSituacaoAlerta.AddRange(notasContingenciaOnline.Values.Where(n => n.SituacaoAlertaContingenciaOnline).Select(n => n.Id));
            if (!Util.IsNullOrEmpty(idsNotasEventosContingenciaRejeitados))
                idsEmSituacaoAlerta.AddRange(idsNotasEventosContingenciaRejeitados);

            idsEmSituacaoAlerta = idsEmSituacaoAlerta.Distinct().ToList();
            idsEmSituacaoAlerta.Sort();

            return idsEmSituacaoAlerta;
        }

        public static void AtualizarListaPublicaIDsNotasEmSituacaoAlerta()
        {
            CacheDados.IDsNotasEventosContingenciaRejeitados_NFCe = idsNotasEventosContingenciaRejeitados;

            CacheDados.IDsNotasAlertaTempoContingencia_NFCe = new List<int>();
            if (notasContingenciaOffline != null)
                CacheDados.IDsNotasAlertaTempoContingencia_NFCe.AddRange(notasContingenciaOffline.Values.Where(n => n.SituacaoAlertaContingenciaOffline).Select(n => n.Id));
            if (notasContingenciaOnline != null)
                CacheDados.IDsNotasAlertaTempoContingencia_NFCe.AddRange(notasContingenciaOnline.Values.Where(n => n.SituacaoAlertaContingenciaOnline).Select(n => n.Id));
        }

        private static void verificarExistenciaSituacaoAlerta(out bool existemNotasEmSituacaoAlertaContingenciaOffline, out bool existemNotasEmSituacaoAlertaContingenciaOnline, out bool existemNotasContendoEventosEmContingenciaRejeitados)
        {
            existemNotasEmSituacaoAlertaContingenciaOffline = notasContingenciaOffline.Values.Any(n => n.SituacaoAlertaContingenciaOffline);
            existemNotasEmSituacaoAlertaContingenciaOnline = notasContingenciaOnline.Values.Any(n => n.SituacaoAlertaContingenciaOnline);
            existemNotasContendoEventosEmContingenciaRejeitados = !idsNotasEventosContingenciaRejeitados.IsNullOrEmpty();
        }

        private static void tratarMigracaoSituacoesAutorizacaoCancelamento()
        {
            // Runs once: the "1" flag is written only after the UPDATE, so a failure in between
            // makes it run again next time. The UPDATE is not idempotent, since it adds 1 again on
            // every run.
            int verificacaoMigracaoJaExecutada = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.VerificacaoMigracao4_1_5_AcertoSituacoesNotasCanceladasDataHoraUltimaseConsultaSefazNulas).ToInt32();
            if (verificacaoMigracaoJaExecutada == 1)
                return;

            DAO.ExecutarSQL("UPDATE NFC_E N SET N.situacao_autorizacao_canc = (N.situacao_autorizacao_canc + 1) WHERE N.situacao_envio_canc > 0 and N.dat_hora_ult_consulta IS NULL");
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.VerificacaoMigracao4_1_5_AcertoSituacoesNotasCanceladasDataHoraUltimaseConsultaSefazNulas, "1");
        }

        private static void tratarMigracaoPastaArquivosContingencia()
        {
            int verificacaoMigracaoJaExecutada = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.VerificacaoMigracao4_2_6_TratarPastaArquivosContingenciaOnline).ToInt32();
            if (verificacaoMigracaoJaExecutada == 1)
                return;

            //copiar os arquivos de contingência off-line não enviados que foram colocados na pasta errada para o local correto e depois remover os arquivos na pasta errada
            var diretorioApp = new DirectoryInfo(Util.PastaExecutavel);
            // Files that cannot be moved are skipped without retry, because the flag is set
            // anyway; Copy fails if the target already exists.
            foreach (FileInfo arq in diretorioApp.GetFiles("*.*ctg*"))
            {
                try
                {
                    File.Copy(arq.FullName, Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, arq.Name));
                    File.Delete(arq.FullName);
                }
                catch
                {
                    //não foi possível mover o arquivo -> ignorar
                }
            }
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.VerificacaoMigracao4_2_6_TratarPastaArquivosContingenciaOnline, "1");
        }

        private static void tratarMigracaoDataHoraProximaConsultaSituacao()
        {
            int verificacaoMigracaoJaExecutada = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.VerificacaoMigracao4_2_6_TratarDatasHorasProximasConsultasNulas).ToInt32();
            if (verificacaoMigracaoJaExecutada == 1)
                return;

            //preencher as notas em contingência cuja data/hora de próxima consulta estão nulas
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.NFCe>();
            // Only notes in online contingency or with a pending cancellation get a next-check
            // time.
            criteria.Add(Restrictions.IsNull(nameof(Data.NFCe.DataHoraProximaConsultaSituacao)));
            criteria.Add(Restrictions.Or(Restrictions.Eq(nameof(Data.NFCe.SituacaoAutorizacaoGeracaoNumerica), (short)SituacoesAutorizacaoGeracaoNFCe.EmContigenciaOnline), Restrictions.Eq(nameof(Data.NFCe.SituacaoAutorizacaoCancelamentoNumerica), (short)SituacoesAutorizacaoCancelamentoNFCe.AutorizadaCancelamento)));
            criteria.AddOrder(new Order(nameof(Data.NFCe.Id), true));

            List<Data.NFCe> notasComDataHoraProximaConsultaSituacaoNula = criteria.List<Data.NFCe>().ToList();
            if (!notasComDataHoraProximaConsultaSituacaoNula.IsNullOrEmpty())
            {
                //gravar as notas em blocos de 50 para não dar estouro de sql
                List<ComandoBD> comandosBDAlteracoes = new List<ComandoBD>();
                foreach (var nota in notasComDataHoraProximaConsultaSituacaoNula)
                {
                    var notaComDataHora = nota;
                    preencherDataHoraProximaConsulta(ref notaComDataHora);

                    comandosBDAlteracoes.Add(new ComandoBD(notaComDataHora, TipoComandoBD.Atualizar));
                    // Batches of 50 changes per transaction; the last partial batch is flushed
                    // after the loop, and an empty one is also passed.
                    if (comandosBDAlteracoes.Count >= 50)
                    {
                        DAO.ExecutarComandosTransacionados(comandosBDAlteracoes);
                        comandosBDAlteracoes.Clear();
                    }
                }

                DAO.ExecutarComandosTransacionados(comandosBDAlteracoes);
            }

            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.VerificacaoMigracao4_2_6_TratarDatasHorasProximasConsultasNulas, "1");
        }

        private static List<Data.NFCe> recuperarNotasParaConsultaSituacao(int qtdMaximaNotas)
        {
            DateTime dataHoraAgora = DateTime.Now;
            DateTime dtDataMinima = new DateTime(2016, 1, 1);
            List<int> idsNotas = new List<int>();
            if ((!notasContingenciaOffline.IsNullOrEmpty() && !notasContingenciaOffline.Values.IsNullOrEmpty()))
            {
                // Dates on or before 2016-01-01, such as MinValue, mean not scheduled and are
                // skipped; only times that are already due are included.
                idsNotas.AddRange(notasContingenciaOffline.Values.Where(n => n.DataHoraProximaConsultaSituacao > dtDataMinima && n.DataHoraProximaConsultaSituacao <= dataHoraAgora).Select(n => n.Id));
            }
            if ((!notasContingenciaOnline.IsNullOrEmpty() && !notasContingenciaOnline.Keys.IsNullOrEmpty()))
            {
                idsNotas.AddRange(notasContingenciaOnline.Values.Where(n => n.DataHoraProximaConsultaSituacao > dtDataMinima && n.DataHoraProximaConsultaSituacao <= dataHoraAgora).Select(n => n.Id));
            }
            if ((!notasAguardandoTratamentoNumeroDescartado.IsNullOrEmpty() && !notasAguardandoTratamentoNumeroDescartado.Keys.IsNullOrEmpty()))
            {
                idsNotas.AddRange(notasAguardandoTratamentoNumeroDescartado.Values.Where(n => n.DataHoraProximaConsultaSituacao > dtDataMinima && n.DataHoraProximaConsultaSituacao <= dataHoraAgora).Select(n => n.Id));
            }

            if (idsNotas.IsNullOrEmpty())
                return new List<Data.NFCe>();

            // A note can appear in more than one list, so ids are deduplicated. The lowest ids
            // come first and the list is cut to qtdMaximaNotas, so older notes are checked first.
            idsNotas = idsNotas.Distinct().ToList();
            idsNotas.Sort();
            if (idsNotas.Count > qtdMaximaNotas)
                idsNotas = idsNotas.GetRange(0, qtdMaximaNotas);

            return Sistema.Sessao.CreateCriteria<Data.NFCe>()
                .Add(Restrictions.In(nameof(Data.NFCe.Id), idsNotas))
                .AddOrder(new Order(nameof(Data.NFCe.Id), true))
                .List<Data.NFCe>().ToList();
        }
    }
}
