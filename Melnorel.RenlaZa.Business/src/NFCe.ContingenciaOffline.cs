/*
 * Handles NFC-e events issued in offline contingency. Queued cancellation files are sorted by
 * whether their note has been authorized, each event is sent through the native API_NFCe calls,
 * and the outcome decides which folder the contingency files go to and which statuses are saved on
 * the note. Files move between the awaiting-send folder, a folder of cancellations waiting on
 * their note's authorization, an error folder, a postponed-send folder and a folder of sent files
 * left behind. Notes are looked up by number and series, so series strings are stripped of leading
 * zeros first. AtualizarControleNotasContingencia keeps shared in-memory collections of notes
 * under contingency handling in step with each note's status.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using NHibernate;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        #region Métodos de tratamento de arquivos de contingência

        /// <summary>
        /// Reports through the two out flags whether the generation file and the cancellation file
        /// for the note exist in the given folder; it only checks existence and moves nothing.
        /// </summary>
        private static void verificarExistenciaArquivosContingencia(DadosBasicosNFCe notaDadosBasicos, string pasta, out bool existeArqGeracao, out bool existeArquivoCanc)
        {
            // The generation file is named by the access key plus ".ctg", while the cancellation
            // file name is built from number and series, because cancellation files are named
            // without the key.
            existeArqGeracao = File.Exists(Path.Combine(pasta, notaDadosBasicos.ChaveAcesso + ".ctg"));
            existeArquivoCanc = File.Exists(Path.Combine(pasta, obterNomeArquivoContingenciaCancelamentoNota(notaDadosBasicos.Numero, notaDadosBasicos.Serie)));
        }

        /// <summary>
        /// Sorts each queued cancellation file by the state of its note: malformed names go to the
        /// error folder, notes still awaiting authorization park the file in the waiting folder,
        /// and rejected notes send it to the error folder and mark the cancellation rejected. Files
        /// whose note is not found, or whose note is in any other state, stay in the queue to be
        /// sent.
        /// </summary>
        private static void tratarArquivosContingenciaCancelamentoOffline()
        {
            DirectoryInfo diretorio = new DirectoryInfo(pastaArquivosContingenciaOfflineAguardandoEnvio);

            // Only cancellation files are matched here; generation files (".ctg") are left for the
            // send loop.
            var arquivos = diretorio.GetFiles("*.ctgCanc");

            if (Util.IsNullOrEmpty(arquivos))
                return;

            //Ordena os arquivos por data last write time
            arquivos = arquivos.OrderBy(a => a.LastWriteTime).ToArray();

            foreach (FileInfo fi in arquivos)
            {
                // 35 is the full length of a name built by
                // obterNomeArquivoContingenciaCancelamentoNota: 14 digits, "_", 3-digit series,
                // 9-digit number and ".ctgCanc". Shorter names cannot hold the fields parsed
                // below.
                if (fi.Name.Length < 35)
                {
                    //Erro, o arquivo não está no padrão
                    if (!Directory.Exists(pastaArquivosErroContingenciaOffline))
                        Directory.CreateDirectory(pastaArquivosErroContingenciaOffline);

                    moverArquivoComTratamentoErro(fi.FullName, Path.Combine(pastaArquivosErroContingenciaOffline, fi.Name));

                    Util.GerarLog(TiposLog.LogDFW, string.Format("Moveu arquivo {0} para a pasta de arquivos 'com erros', pois o nome dele está fora do padrão!", fi.Name));
                }
                else
                {
                    // The number sits at offset 18 and the series at offset 15. For
                    // "00000000000123_001000000042.ctgCanc" this gives number 42 and series "001".
                    long numeroNota = Util.ToInt64(fi.Name.Substring(18, 9));
                    // Going through Int32 drops the leading zeros ("001" becomes "1"), because
                    // recuperarNota compares the series as a plain string.
                    string serieNota = Util.ToInt32(fi.Name.Substring(15, 3)).ToString();

                    Melnorel.RenlaZa.Data.NFCe nota = recuperarNota(numeroNota, serieNota);

                    if (nota != null)
                    {
                        if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.AguardandoAutorizacao)
                        {
                            //A nota ainda não foi processada pela sefaz, então enviar o cancelamento mais tarde
                            if (!Directory.Exists(pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas))
                                Directory.CreateDirectory(pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas);

                            moverArquivoComTratamentoErro(fi.FullName, Path.Combine(pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas, fi.Name));

                            Util.GerarLog(TiposLog.LogDFW, string.Format("Moveu arquivo {0} para a pasta de cancelamentos que serão enviados posteriormente, pois a nota ainda não foi processada pela Sefaz", fi.Name));
                        }
                        else if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.NaoAutorizada)
                        {
                            //A nota foi rejeitada pela sefaz
                            if (!Directory.Exists(pastaArquivosErroContingenciaOffline))
                                Directory.CreateDirectory(pastaArquivosErroContingenciaOffline);

                            moverArquivoComTratamentoErro(fi.FullName, Path.Combine(pastaArquivosErroContingenciaOffline, fi.Name));

                            Util.GerarLog(TiposLog.LogDFW, string.Format("Moveu arquivo {0} para a pasta de arquivos 'com erros', pois a nota foi rejeitada pela Sefaz e portanto não poderá ser cancelada", fi.Name));

                            // Both the send and authorization statuses of the cancellation are set
                            // to rejected and saved, since a note refused by Sefaz cannot be
                            // cancelled.
                            nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Rejeitado;
                            nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.CancelamentoRejeitado;

                            salvarNFCe(nota);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that builds the cancellation file name from the note's own number
        /// and series.
        /// </summary>
        private static string obterNomeArquivoContingenciaCancelamentoNota(Melnorel.RenlaZa.Data.NFCe nota)
        {
            return obterNomeArquivoContingenciaCancelamentoNota(nota.Numero, nota.Serie);
        }

        /// <summary>
        /// Builds "&lt;terminal serial digits padded to 14&gt;_&lt;series padded to 3&gt;&lt;number
        /// padded to 9&gt;.ctgCanc". PadLeft only pads, so the parsing offsets in
        /// tratarArquivosContingenciaCancelamentoOffline hold only while the serial has at most 14
        /// digits. Example: series "1", number 42 and serial digits "123" give
        /// "00000000000000123"-style padding, i.e. "00000000000123_001000000042.ctgCanc".
        /// </summary>
        private static string obterNomeArquivoContingenciaCancelamentoNota(long numero, string serie)
        {
            return string.Format("{0}_{1}{2}.ctgCanc",
                                 Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv).PadLeft(14, '0'),
                                 serie.PadLeft(3, '0'),
                                 numero.ToString().PadLeft(9, '0'));
        }

        /// <summary>
        /// Releases a parked cancellation once its note has a final generation result: authorized
        /// notes return the file to the send queue, rejected notes send it to the error folder. The
        /// cancellation statuses are changed on the object only; no save happens here. While the
        /// note is still awaiting authorization, the file stays parked.
        /// </summary>
        private static void tratarArquivoContingenciaCancelamentoOffline_AguardandoAutorizacaoNota(ref Melnorel.RenlaZa.Data.NFCe nota)
        {
            string nome = obterNomeArquivoContingenciaCancelamentoNota(nota);
            string arquivoAguardandoAutorizarGeracaoNota = Path.Combine(pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas, nome);
            // Does nothing when no cancellation was parked for this note.
            if (File.Exists(arquivoAguardandoAutorizarGeracaoNota))
            {
                if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada)
                {
                    //A nota foi autorizada, então o arquivo de cancelamento pode ser enviado agora
                    if (!Directory.Exists(pastaArquivosContingenciaOfflineAguardandoEnvio))
                        Directory.CreateDirectory(pastaArquivosContingenciaOfflineAguardandoEnvio);

                    moverArquivoComTratamentoErro(arquivoAguardandoAutorizarGeracaoNota, Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, nome));

                    Util.GerarLog(TiposLog.LogDFW, string.Format("Moveu arquivo {0} para a pasta de fila de envios, pois a nota foi autorizada pela Sefaz e portanto já pode ser cancelada", arquivoAguardandoAutorizarGeracaoNota));
                }
                else if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.NaoAutorizada)
                {
                    //A nota foi rejeitada, então o arquivo de cancelamento deve ser movido para a pasta de arquivos com erro
                    if (!Directory.Exists(pastaArquivosErroContingenciaOffline))
                        Directory.CreateDirectory(pastaArquivosErroContingenciaOffline);

                    moverArquivoComTratamentoErro(arquivoAguardandoAutorizarGeracaoNota, Path.Combine(pastaArquivosErroContingenciaOffline, nome));

                    Util.GerarLog(TiposLog.LogDFW, string.Format("Moveu arquivo {0} para a pasta de cancelamentos que causaram erros, pois a nota foi rejeitada pela Sefaz", nome));

                    nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.CancelamentoRejeitado;
                    nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Rejeitado;
                }
            }
        }

        #endregion

        #region Métodos de controle de envio de arquivos de contingência / Conversa junto à DLL

        /// <summary>
        /// Informa que o tratamento de contingências teve erros
        /// </summary>
        public static void InformarErroTratamentoEventosContingencia()
        {
            // Clears the flag that marks contingency handling as running, so a later run is not
            // blocked by the failed one.
            executandoTratamentoContingencias = false;
        }

        /// <summary>
        /// Asks the native library for the web service status and returns the result of
        /// API_NFCe.TratarRetorno as the connectivity verdict. The request and response are logged
        /// as a pair of scopes.
        /// </summary>
        private static bool testarComunicacaoComInvoicy()
        {
            Util.GerarLog(TiposLog.LogDFW, "Verificando conectividade com o servidor (InvoiCy)", TiposLogComunicacao.RequestScope);

            // The raw return code is kept for the log line, while the boolean decision comes from
            // TratarRetorno.
            int ret = API_NFCe.rStatusWS_NFCe_Daruma();

            string msg;
            bool conexaoEstabelecida = API_NFCe.TratarRetorno(ret, out msg);

            Util.GerarLog(TiposLog.LogDFW, string.Format("Ret:{0},Msg:{1}", ret, msg ?? "Nenhuma"), TiposLogComunicacao.ResponseScope);

            return conexaoEstabelecida;
        }

        /// <summary>
        /// Sends the next queued contingency event (cancellation or generation) through the native
        /// library, which fills in which note it sent and the Sefaz situation code. The note's
        /// statuses are then updated and its files moved according to the outcome. Returns true
        /// when the event was sent, was taken as authorized, or its files were moved away because
        /// the note was not found. Returns false when the note was found but no situation came
        /// back; that case counts an error and postpones or abandons the note.
        /// </summary>
        private static bool enviarEventoContingenciaOffline(bool cancelamento)
        {
            int ret;

            // Each buffer is pre-filled with spaces at the fixed width the native call writes into
            // (14, 3, 9, 40, 44, 3). The values are passed by ref so the library can return the
            // CNPJ, series, number, protocol, access key and situation.
            string cnpj = new string(' ', 14);
            string serieNF = new string(' ', 3);
            string numeroNF = new string(' ', 9);
            string protocolo = new string(' ', 40);
            string chaveAcesso = new string(' ', 44);
            string situacao = new string(' ', 3);

            if (cancelamento)
            {
                Util.GerarLog(TiposLog.LogDFW, "Enviando cancelamento feito em ctg off-line");
                ret = API_NFCe.tEnvioUnitContingenciaCancOffline_NFCe_Daruma(ref cnpj, ref serieNF, ref numeroNF, ref protocolo, ref chaveAcesso, ref situacao);
            }
            else
            {
                Util.GerarLog(TiposLog.LogDFW, "Enviando nota emitida em ctg off-line");
                ret = API_NFCe.tEnvioUnitContingenciaOffline_NFCe_Daruma(ref cnpj, ref serieNF, ref numeroNF, ref protocolo, ref chaveAcesso, ref situacao);
            }

            // The returned buffers are padded with NULs or spaces, so both are trimmed. The null
            // coalescing covers a buffer that comes back null from the call.
            cnpj = (cnpj ?? string.Empty).TrimEnd('\0', ' ');
            serieNF = (serieNF ?? string.Empty).TrimEnd('\0', ' ');
            // Parsing and reformatting drops the leading zeros of the fixed-width number, e.g.
            // "000000042" becomes "42".
            numeroNF = Util.ToInt64((numeroNF ?? string.Empty).TrimEnd('\0', ' ')).ToString();
            chaveAcesso = (chaveAcesso ?? string.Empty).TrimEnd('\0', ' ');

            if (!cancelamento)
                protocolo = protocolo.TrimEnd('\0', ' ');
            else
                protocolo = null;

            situacao = (situacao ?? string.Empty).TrimEnd('\0', ' ');

            string msg;
            API_NFCe.TratarRetorno(ret, out msg);

            Util.GerarLog(TiposLog.LogDFW, string.Format("Ret:{0},Msg:{1}", ret, msg ?? "Nenhuma"), TiposLogComunicacao.ResponseScope);

            string msgErro = null;
            int codigoRetornoSefaz;
            // Reads the error message and the Sefaz return code of the call just made. Both are
            // used only on the failure path, to record why the note was not sent.
            obterAvisoErro(out msgErro, out codigoRetornoSefaz);

            if (msgErro != null)
                msgErro = msgErro.TrimEnd('\r', '\n', '\0', ' ');

            bool notaEncontradaNoBanco = false;
            bool envioRealizado = false;

            // A positive number and a non-blank series are the minimum needed to find the note;
            // without them the file can only be treated as unidentifiable further down.
            if (Util.ToInt64(numeroNF) > 0 && !Util.IsNullOrTrimEmpty(serieNF))
            {
                if (Util.ObterApenasNumeros(serieNF) == serieNF) //Para remover os zeros à esquerda devido à validação de tamanho da Serie, que é informada no formato fiscal (000)
                    serieNF = Util.ToInt32(serieNF).ToString();

                Util.GerarLog(TiposLog.LogDFW, string.Format("Envio {0} em ctg off-line número {1} série {2} - situação: {3}", cancelamento ? "do cancelamento feito" : "da nota emitida", numeroNF, serieNF, situacao), TiposLogComunicacao.BloquearValoresLog);

                // A non-empty situation code means Sefaz answered, whether it authorized or
                // rejected the event; only an empty code counts as a failed send.
                envioRealizado = !Util.IsNullOrTrimEmpty(situacao);

                Melnorel.RenlaZa.Data.NFCe nota = recuperarNota(Util.ToInt64(numeroNF), serieNF);
                if (nota != null)
                {
                    notaEncontradaNoBanco = true;

                    bool movimentarArquivos = false;

                    // Rejection 204 reports that the same note is already on file, so for
                    // generation it is recorded as situation 100. Cancellations are never remapped
                    // this way.
                    if (!cancelamento && Util.ToInt32(situacao) == 204) //Verifica se é duplicidade de nota (rejeição 204)
                    {
                        Util.GerarLog(TiposLog.LogDFW, "Considerando a nota autorizada, devido ao código 204 recebido da Sefaz"); //Válido nesta situação
                        situacao = "100";
                        envioRealizado = true;
                    }

                    if (envioRealizado)
                    {
                        nota.DataHoraProximaTentativaEnvioContingencia = null;
                        // Clearing the next-try time takes the note out of the postponed schedule
                        // before its status is updated from the Sefaz situation.
                        nota = atualizarSituacaoNota(nota, situacao, msgErro, null, protocolo, DateTime.MinValue, cancelamento ? MotivosAtualizacaoSituacaoNota.Cancelamento : MotivosAtualizacaoSituacaoNota.Geracao, true);

                        // Once a send is done, the files are moved: a rejected event's files go to
                        // the rejected folder, and any others left behind by the library go to the
                        // folder of sent files. When no send was done, this stays false and the
                        // error path below runs.
                        movimentarArquivos = true;
                    }

                    if (movimentarArquivos)
                    {
                        // Reads the statuses as just updated by atualizarSituacaoNota to decide
                        // between the rejected folder and the folder of sent files left behind.
                        if (cancelamento && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.CancelamentoRejeitado
                            || !cancelamento && nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.NaoAutorizada)
                        {
                            moverArquivosContingenciaRejeitados(nota); //Mover para arquivos rejeitados (o método se encarrega de verificar se é geração ou cancelamento automaticamento)
                        }
                        else
                        {
                            if (cancelamento)
                                moverArquivoCancelamentoContingenciaNaoExcluidoPeloDFW(nota);
                            else
                                moverArquivosGeracaoContingenciaNaoExcluidosPeloDFW(nota);
                        }
                    }
                    else
                    {
                        // Failure path: the error count, message and Sefaz code are stored on the
                        // side of the event that failed, generation or cancellation.
                        nota.QtdErrosEnvioContingencia++;
                        nota.DescricaoMotivoRejeicao = msgErro;

                        if (cancelamento)
                            nota.CodigoRetornoSefazCancelamento = codigoRetornoSefaz;
                        else
                            nota.CodigoRetornoSefazGeracao = codigoRetornoSefaz;

                        // At 30 errors the note stops being retried. It is first checked against a
                        // status query on the remote server, and the event is recorded as rejected
                        // only if that query fails or finds no authorized event.
                        if (nota.QtdErrosEnvioContingencia >= 30)
                        {
                            //Se nota a nota tiver 30 ou mais erros, então apaga os arquivos e "pára de tentar"

                            bool atualizadaPorConsultaInvoicy = false;

                            bool sucesso;
                            string erro;

                            nota = atualizarSituacaoNotaAtravesConsultaInvoicy(nota, false, out sucesso, out erro);

                            // The query result is accepted only when it both succeeded and shows
                            // the event being sent as authorized; any other answer falls through
                            // to marking it rejected.
                            if (sucesso && ((cancelamento && nota.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.Autorizado)
                                || (!cancelamento && nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.Autorizado)))
                            {
                                atualizadaPorConsultaInvoicy = true;
                            }
                            else
                            {
                                //Se não conseguiu atualizar a situação da nota através da consulta nota InvoiCy ou
                                //não foi encontrado evento de Geração/Cancelamento de Autorizado
                                if (cancelamento)
                                {
                                    nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Rejeitado;
                                    nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.CancelamentoRejeitado;
                                }
                                else
                                {
                                    nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Rejeitado;
                                    nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.NaoAutorizada;
                                }
                            }

                            nota.DataHoraProximaTentativaEnvioContingencia = null;
                            // Saved before the files are moved, so the stored status already
                            // reflects the outcome when the files leave the queue.
                            salvarNFCe(nota, null, null, true);
                            moverArquivosContingenciaErro(nota);

                            Util.GerarLog(TiposLog.LogDFW, string.Format("Os arquivos de contingência referentes à nota {0} série {1} foram movidos para a pasta 'Erros', pois ocorreu erro em {2} tentativas de envio. {3}.", nota.Numero, nota.Serie, nota.QtdErrosEnvioContingencia, atualizadaPorConsultaInvoicy ? "A situação da nota foi atualizada através de consulta ao InvoiCy" : "O evento (geração ou cancelamento da nota) foi gravado como 'Rejeitado'"));
                        }
                        else
                        {
                            // Below 30 errors the note is postponed: 30 minutes for errors 1 to 9,
                            // 60 minutes from the 10th on. The 10th error, for example, schedules
                            // the next try an hour from now.
                            double minutosTentarNovamente = 30;

                            if (nota.QtdErrosEnvioContingencia >= 10)
                                minutosTentarNovamente = 60;

                            nota.DataHoraProximaTentativaEnvioContingencia = DateTime.Now.AddMinutes(minutosTentarNovamente);
                            salvarNFCe(nota);
                            // The files leave the send queue, so the next queued event is not held
                            // up behind this one.
                            moverArquivoContingenciaEnvioAdiado(nota);

                            Util.GerarLog(TiposLog.LogDFW, string.Format("Os arquivos de contingência referentes à nota {0} série {1} foram movidos para a pasta 'EnvioAdiado', pois ocorreu erro no envio. Isso foi feito para não 'travar' a fila de envio. Os arquivos serão recuperados após {2} minutos para que seja feita uma nova tentativa de envio. Qtd erros acumulados: {3}", nota.Numero, nota.Serie, minutosTentarNovamente, nota.QtdErrosEnvioContingencia));
                        }
                    }
                }
                else
                    Util.GerarLog(TiposLog.LogDFW, string.Format("ERRO: Não encontrou a nota {0} série {1}, portanto vai mover o arquivo de contingência para a pasta de arquivos que geraram erros", Util.ToInt64(numeroNF), serieNF));
            }
            else
                Util.GerarLog(TiposLog.LogDFW, string.Format("ERRO: Informações incompletas! Não foi possível encontrar a nota no banco de dados (chave de acesso: {0})! Vai tentar mover o arquivo de contingência para a pasta de arquivos que geraram erros", chaveAcesso ?? "nula"));

            // Whether the lookup failed or the data was incomplete, the file is moved out of the
            // queue so it is not picked up again. envioRealizado is then forced to true so the
            // caller moves on.
            if (!notaEncontradaNoBanco)
            {
                if (Util.ToInt64(numeroNF) > 0)
                    moverArquivosContingenciaErro(new Melnorel.RenlaZa.Data.NFCe() { NumeroTerminalEmissor = Sistema.NumeroTerminal, Numero = Util.ToInt64(numeroNF), Serie = serieNF, ChaveAcesso = chaveAcesso });
                else
                    tratarArquivoCtgConteudoNulo();

                envioRealizado = true;
            }

            // After any generation attempt that identified a note, leftover generation files with
            // this series and number are swept from the queue to the error folder.
            if (!cancelamento && Util.ToInt64(numeroNF) > 0 && !Util.IsNullOrTrimEmpty(serieNF))
                removerArquivosGeracaoContingenciaPersistentes(Util.ToInt64(numeroNF), serieNF);

            return envioRealizado;
        }

        /// <summary>
        /// Moves the most recently created entry of the send queue, and its ".ctgParam" companion,
        /// to the error folder when its text is empty once NUL characters are trimmed. Any other
        /// content leaves it in place.
        /// </summary>
        private static void tratarArquivoCtgConteudoNulo()
        {
            FileSystemInfo fsInfo = new DirectoryInfo(pastaArquivosContingenciaOfflineAguardandoEnvio).GetFileSystemInfos().OrderByDescending(fi => fi.CreationTime).First();

            if (Util.IsNullOrTrimEmpty(File.ReadAllText(fsInfo.FullName).Trim('\0')))
            {
                Util.GerarLog(TiposLog.LogDFW, "Vai tentar mover o arquivo " + fsInfo.Name + " para a pasta 'Erros', pois o seu conteúdo está nulo!!");

                moverArquivoComTratamentoErro(fsInfo.FullName, Path.Combine(pastaArquivosErroContingenciaOffline, fsInfo.Name));

                // Success is logged only when the file is found at the destination, so a failed
                // move leaves no false log line.
                if (File.Exists(Path.Combine(pastaArquivosErroContingenciaOffline, fsInfo.Name)))
                    Util.GerarLog(TiposLog.LogDFW, "Moveu o arquivo " + fsInfo.Name + " para a pasta 'Erros', pois o seu conteúdo está nulo!!");

                // The parameter file shares the name of the generation file, with ".ctgParam" in
                // place of ".ctg".
                string arquivoParametrosGeracao = fsInfo.FullName.Replace(".ctg", ".ctgParam");
                string nArquivoParametrosGeracao = fsInfo.Name.Replace(".ctg", ".ctgParam");

                if (File.Exists(arquivoParametrosGeracao))
                {
                    Util.GerarLog(TiposLog.LogDFW, "Vai tentar mover o arquivo " + nArquivoParametrosGeracao + " para a pasta 'Erros', pois o seu conteúdo está nulo!!");

                    moverArquivoComTratamentoErro(arquivoParametrosGeracao, Path.Combine(pastaArquivosErroContingenciaOffline, nArquivoParametrosGeracao));

                    if (File.Exists(Path.Combine(pastaArquivosErroContingenciaOffline, nArquivoParametrosGeracao)))
                        Util.GerarLog(TiposLog.LogDFW, "Moveu o arquivo " + nArquivoParametrosGeracao + " para a pasta 'Erros', pois o seu conteúdo está nulo!!");
                }
            }
        }

        /// <summary>
        /// Moves every queued generation or parameter file for the given series and number to the
        /// error folder.
        /// </summary>
        private static void removerArquivosGeracaoContingenciaPersistentes(long numeroNF, string serieNF)
        {
            // Builds a wildcard name with 22 "?" marks, the 3-digit series, the 9-digit number and
            // 10 more "?" marks before ".ctg*". These are the positions series and number hold in
            // the 44-digit access key that names generation files. Series "1" and number 42 give
            // 22 marks, "001000000042", 10 marks and ".ctg*". The ".ctg*" ending covers both
            // ".ctg" and ".ctgParam".
            string padraoArquivosCTGOuCTGParamGeracao = string.Format("{0}{1:000}{2:000000000}{3}.ctg*", new string('?', 22), Util.ToInt32(serieNF), numeroNF, new string('?', 10));
            string[] arquivosCTGOuCTGParamGeracao = Directory.GetFiles(pastaArquivosContingenciaOfflineAguardandoEnvio, padraoArquivosCTGOuCTGParamGeracao);

            if (!Util.IsNullOrEmpty(arquivosCTGOuCTGParamGeracao))
            {
                foreach (var arq in arquivosCTGOuCTGParamGeracao)
                {
                    //Contêm o path, então precisa separar apenas o nome do mesmo
                    string nomeArquivo = new FileInfo(arq).Name;

                    moverArquivoComTratamentoErro(arq, Path.Combine(pastaArquivosErroContingenciaOffline, nomeArquivo));
                }
            }
        }

        /// <summary>
        /// Moves each generation file named from the access key from the send queue to the folder
        /// of sent files left behind. Nothing happens without a key, since the names are derived
        /// from it.
        /// </summary>
        private static void moverArquivosGeracaoContingenciaNaoExcluidosPeloDFW(Melnorel.RenlaZa.Data.NFCe nota)
        {
            if (Util.IsNullOrTrimEmpty(nota.ChaveAcesso))
                return;

            var nomeArquivosGeracao = obterNomesArquivosContingenciaGeracaoNota(nota.ChaveAcesso);

            foreach (var nomeArquivoGeracao in nomeArquivosGeracao)
            {
                moverArquivoComTratamentoErro(Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, nomeArquivoGeracao), Path.Combine(pastaArquivosEnviadosNaoExcluidosPeloDFW, nomeArquivoGeracao));
            }
        }

        /// <summary>
        /// Moves the note's cancellation file from the send queue to the folder of sent files left
        /// behind. It returns early without a positive number and a series, because the file name
        /// is built from both.
        /// </summary>
        private static void moverArquivoCancelamentoContingenciaNaoExcluidoPeloDFW(Melnorel.RenlaZa.Data.NFCe nota)
        {
            if (nota.Numero <= 0 || Util.IsNullOrTrimEmpty(nota.Serie))
                return;

            string nomeArquivo = obterNomeArquivoContingenciaCancelamentoNota(nota);

            moverArquivoComTratamentoErro(Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, nomeArquivo), Path.Combine(pastaArquivosEnviadosNaoExcluidosPeloDFW, nomeArquivo));
        }
        #endregion

        #region Métodos privados - Internos NFe

        /// <summary>
        /// Places a note in at most one of four in-memory collections: offline contingency, online
        /// contingency, rejected event, or discarded number. The tests run in that order, and each
        /// is tried only when the earlier ones failed. The note is added or refreshed in the
        /// matching collection and removed from the other three, all keyed by nota.Id.
        /// </summary>
        internal static void AtualizarControleNotasContingencia(Melnorel.RenlaZa.Data.NFCe nota, SituacoesVenda? situacaoVendaReferenteNotaRejeitada)
        {
            var contingenciaOffline = false;
            var contingenciaOnline = false;
            var eventoContingenciaRejeitado = false;
            var numeroDescartado = false;

            //Só entra em contingência se os registros são de um periodo mais recente que PeriodoDiasTratamentoDocumentosContingencia dias
            if ((DateTime.Now - nota.DataHoraCPUEncerramento).TotalDays < Sistema.PeriodoDiasTratamentoDocumentosContingencia)
            {
                //Verificar se a nota está em Contingência Off-line (em envio)
                if (nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AutorizadoOffline || nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.Autorizado
                    || nota.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.Autorizado)
                {
                    contingenciaOffline = true;
                }

                if (!contingenciaOffline)
                {
                    //Verificar se a nota está em Contingência On-line (em envio)
                    if (nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.ProcessandoOnLine || nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AguardandoRespostaOnLine
                        || nota.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.ProcessandoOnLine)
                    {
                        contingenciaOnline = true;
                    }
                }

                if (!contingenciaOffline && !contingenciaOnline)
                {
                    //Verificar se a nota é eventos de Geração com situação rejeitada / Cancelamento em qualquer situação (em envio)
                    if (nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.NaoAutorizada && situacaoVendaReferenteNotaRejeitada.HasValue && situacaoVendaReferenteNotaRejeitada.Value == SituacoesVenda.Finalizada
                        || nota.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.CancelamentoRejeitado && situacaoVendaReferenteNotaRejeitada.HasValue && situacaoVendaReferenteNotaRejeitada.Value == SituacoesVenda.Cancelada)
                    {
                        eventoContingenciaRejeitado = true;
                    }
                }

                if (!contingenciaOffline && !contingenciaOnline && !eventoContingenciaRejeitado)
                {
                    //Notas que possuem arquivos CTGNCF (são notas internas) mas que possuem situação incompatível com a situação da venda
                    numeroDescartado = nota.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NumeroDescartado;
                }
            }

            if (contingenciaOffline)
            {
                // An existing entry is refreshed from the note in place rather than replaced.
                if (notasContingenciaOffline.ContainsKey(nota.Id))
                {
                    notasContingenciaOffline[nota.Id].AtualizarDados(nota);
                }
                else
                {
                    notasContingenciaOffline.Add(nota.Id, new DadosBasicosNFCe(nota));
                }
            }
            else
            {
                if (notasContingenciaOffline.ContainsKey(nota.Id))
                {
                    notasContingenciaOffline.Remove(nota.Id);
                }
            }

            if (contingenciaOnline)
            {
                if (notasContingenciaOnline.ContainsKey(nota.Id))
                {
                    notasContingenciaOnline[nota.Id].AtualizarDados(nota);
                }
                else
                {
                    notasContingenciaOnline.Add(nota.Id, new DadosBasicosNFCe(nota));
                }
            }
            else
            {
                if (notasContingenciaOnline.ContainsKey(nota.Id))
                {
                    notasContingenciaOnline.Remove(nota.Id);
                }
            }

            if (eventoContingenciaRejeitado)
            {
                if (!idsNotasEventosContingenciaRejeitados.Contains(nota.Id))
                {
                    idsNotasEventosContingenciaRejeitados.Add(nota.Id);
                }
            }
            else
            {
                if (idsNotasEventosContingenciaRejeitados.Contains(nota.Id))
                {
                    idsNotasEventosContingenciaRejeitados.Remove(nota.Id);
                }
            }

            if (numeroDescartado)
            {
                if (notasAguardandoTratamentoNumeroDescartado.ContainsKey(nota.Id))
                {
                    notasAguardandoTratamentoNumeroDescartado[nota.Id].AtualizarDados(nota);
                }
                else
                {
                    notasAguardandoTratamentoNumeroDescartado.Add(nota.Id, new DadosBasicosNFCe(nota));
                }
            }
            else
            {
                if (notasAguardandoTratamentoNumeroDescartado.ContainsKey(nota.Id))
                {
                    notasAguardandoTratamentoNumeroDescartado.Remove(nota.Id);
                }
            }
        }

        #endregion

        #region Métodos privados - NFCe

        /// <summary>
        /// Recuperar notas pelo número e série (útil para quando não conhece a chave de acesso - normalmente para cancelamento por contingência off-line, para localizar a nota original da nfce)
        /// </summary>
        /// <param name="numero"></param>
        /// <param name="serie"></param>
        /// <returns></returns>
        private static Melnorel.RenlaZa.Data.NFCe recuperarNota(long numero, string serie)
        {
            // Returns the note with the highest Id among those with this number and series, or
            // null when none match. The series is compared as an exact string, so "001" will not
            // find a note stored with series "1".
            return DAO.Query<Melnorel.RenlaZa.Data.NFCe>(Sistema.Sessao).OrderByDescending(n => n.Id).FirstOrDefault(n => n.Numero == numero && n.Serie == serie);
        }

        /// <summary>
        /// Verifica existência de notas que possuam o mesmo número e série, independente da chave de acesso
        /// </summary>
        /// <param name="numero"></param>
        /// <param name="serie"></param>
        /// <returns></returns>
        private static bool verificarExistenciaNota(long numero, string serie)
        {
            // Projects only the Id of the first match. A missing row yields null, and the lifted
            // comparison null > 0 is false, so no match returns false.
            int? idNota = Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.NFCe>().Where(n => n.Numero == numero && n.Serie == serie).Select(n => n.Id).Take(1).SingleOrDefault<int?>();

            return idNota > 0;
        }

        #endregion
    }
}
