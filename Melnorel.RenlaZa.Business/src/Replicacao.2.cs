using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Enum;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System;
using System.Threading;
using System.Text;
using NHibernate.Transform;
using Melnorel.RenlaZa.Business;
using System.Data.Common;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class Replicacao
    {
        #region Atributos

        /// <summary>
        /// These fields are static, so the last-seen timestamps and the throttle are shared by
        /// every caller in the process.
        /// </summary>
        private static DateTime dataHoraInicioUltimaReplicacao = DateTime.MinValue;
        private static DateTime dataHoraConclusaoUltimaReplicacao = DateTime.MinValue;

        private static DateTime dataHoraUltimaVerificacaoReplicacaoAtiva = DateTime.MinValue;
        #endregion

        #region Metodos 
        /// <summary>
        /// Consulta a situação atual da replicação.
        /// </summary>
        /// <returns>Situação atual da replicação.</returns>
        public static ReplicacaoStatus ConsultarSituacaoAtual()
        {
            ReplicacaoStatus result = obterCriteriaPesquisaSimples()
                                            .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ReplicacaoStatus)))
                                            .SetMaxResults(1)
                                            .UniqueResult<ReplicacaoStatus>();
            // Under lazy loading the projected result is detached from the session. Changes a
            // caller makes to it are then never flushed by that session.
            if (DAO.LazyLoad && result != null)
            {
                Sistema.Sessao.Evict(result);
            }
            return result;
        }

        /// <summary>
        /// Verifica se a situação da replicação está em 1, caso esteja, espera 1 segundo para consultar novamente, 
        /// até completar 5 consultas. Caso ao final do processo a situação da replicação estiver em 1, retorna false.
        /// </summary>
        public static bool AguardarTerminoExecucaoReplicacao()
        {
            // The status is read at most 5 times with a 1-second pause after each of the first 4,
            // so the wait lasts about 4 seconds at most. The method returns true as soon as the
            // status is not "1", and false if it is still "1" on the fifth read.
            bool aguardarConclusaoReplicacao = false;
            int i = 0;
            bool isReplicacao = false;
            do
            {
                aguardarConclusaoReplicacao = false;
                i++;
                ReplicacaoStatus replicacaoStatusAtual = obterCriteriaPesquisaSimples()
                   .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ReplicacaoStatus))).SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
                string status = replicacaoStatusAtual != null ? replicacaoStatusAtual.Status : null;

                if (status == "1")
                {
                    if (i < 5)
                    {
                        aguardarConclusaoReplicacao = true;
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        isReplicacao = true;
                    }
                }
            } while (aguardarConclusaoReplicacao);

            return !isReplicacao;
        }

        /// <summary>
        /// Retorna o criteria de pesquisa da situação da replicação vigente. 
        /// </summary>
        /// <returns>ICriteria.</returns>
        private static ICriteria obterCriteriaPesquisaSimples()
        {
            // The aliases must match ReplicacaoStatus property names, so the alias-to-bean
            // transformer can fill the result from the projection.
            List<global::NHibernate.Criterion.IProjection> properties = new List<global::NHibernate.Criterion.IProjection>();
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.Id"));
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.Status"));
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.DataHoraInicioUltimaReplicacao"));
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.DataHoraConclusaoUltimaReplicacao"));
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.UltimoIdVendaReplicacaoCompleta"));
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.UltimoIdReplicadoOrigemPF"));
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.UltimoIdReplicadoOrigemCF"));
            properties.Add(Melnorel.RenlaZa.Data.Extensions.SetAlias("this.MensagemErro"));
            return Sistema.Sessao.CreateCriteria<ReplicacaoStatus>().SetProjection(properties.ToArray());
        }
        #region AtualizarUltimoIdReplicado
        /// <summary>
        /// Atualiza o ultima ID replicado de acordo com o sentido da replicação CF para PF e PF para CF.
        /// </summary>
        public static void AtualizarUltimoIdReplicado(ISession sessao, ReplicacaoStatus replicacaoStatus, SentidosReplicacao sentidosReplicacao, int ultimoIdReplicado)
        {
            // Any direction other than CFToPF updates the PF-origin counter.
            if (sentidosReplicacao == SentidosReplicacao.CFToPF)
            {
                replicacaoStatus.UltimoIdReplicadoOrigemCF = ultimoIdReplicado;
            }
            else
            {
                replicacaoStatus.UltimoIdReplicadoOrigemPF = ultimoIdReplicado;
            }
            DAO.Salvar(sessao, replicacaoStatus);
        }
        #endregion
        /// <summary>
        /// Verifica se a replicação de registros está ativa analisando a situação do status da replicação, caso seja encontrado 
        /// a situação da replicação não mudar e a mensagem de erro estiver preenchida por mais de 30 minutos, retorna a mensagem.
        /// </summary>
        /// <param name="mensagem">Mensagem da verificação da replicação.</param>
        public static void VerificarAtividadeReplicacao(out string mensagem)
        {
            mensagem = string.Empty;
            // Se a ultima verificação da replicação ativa foi a menos de 30 minutos,
            // retorna sem verificar se está ativa.
            if (DateTime.Now.Subtract(dataHoraUltimaVerificacaoReplicacaoAtiva).TotalMinutes < 30)
            {
                return;
            }
            ReplicacaoStatus replicacaoStatus = ConsultarSituacaoAtual();
            if (replicacaoStatus == null)
            {
                return;
            }
            // A stall is reported when an error message is present. It is also reported when both
            // the start and finish timestamps are set and match the values seen on the previous
            // check, meaning no new run happened in between. On the first check the stored values
            // are MinValue, so only an error message can report a stall.
            if (!replicacaoStatus.MensagemErro.IsNullOrEmpty()
                || (replicacaoStatus.DataHoraInicioUltimaReplicacao != DateTime.MinValue
                    && dataHoraInicioUltimaReplicacao == replicacaoStatus.DataHoraInicioUltimaReplicacao
                    && replicacaoStatus.DataHoraConclusaoUltimaReplicacao != DateTime.MinValue
                    && dataHoraConclusaoUltimaReplicacao == replicacaoStatus.DataHoraConclusaoUltimaReplicacao))
            {
                mensagem = "ATENÇÃO: A replicação de dados está parada!";

                // Only a non-blank error message is appended. Whitespace alone passes the first
                // test but adds no text.
                if (!replicacaoStatus.MensagemErro.IsNullOrTrimEmpty())
                {
                    mensagem = mensagem + "\r\n" + replicacaoStatus.MensagemErro;
                }
            }
            else
            {
                dataHoraUltimaVerificacaoReplicacaoAtiva = DateTime.Now;
            }

            // The seen timestamps are kept on every checked call, whether it was healthy or
            // stalled. The next comparison is always against the most recent read.
            dataHoraInicioUltimaReplicacao = replicacaoStatus.DataHoraInicioUltimaReplicacao;
            dataHoraConclusaoUltimaReplicacao = replicacaoStatus.DataHoraConclusaoUltimaReplicacao;
        }
        #region Arquivos TXT

        /// <summary>
        /// Pega a string da linha do arquivo da memória e divide em duas lista: campos e valores
        /// </summary>
        /// <param name="linhaArquivoNaMemoria">Linha do arquivo da memória</param>
        /// <param name="listaCampos">Lista de campos</param>
        /// <param name="listaValores">Lista de valores</param>
        public static void ObterListasStringParaReplicar(string linhaArquivoNaMemoria, out List<string> listaCampos, out List<string> listaValores)
        {
            listaCampos = new List<string>();
            listaValores = new List<string>();

            string[] row = Regex.Split(linhaArquivoNaMemoria, "<DIVISOR';'>");
            // The loop stops one short of the split length because every segment written by
            // ObterStringRow ends with the ';' divider, so the last split element is the empty
            // remainder after it. For example, "Inserir<DIVISOR';'>ID<DIVISOR':'>5<DIVISOR';'>"
            // splits into ["Inserir", "ID<DIVISOR':'>5", ""]. That yields fields [TipoOpercao, ID]
            // and values [Inserir, 5]. A line with no trailing divider loses its last pair, and an
            // empty line yields two empty lists.
            for (int i = 0; i < row.Length - 1; i++)
            {
                string[] campoEValor = Regex.Split(row[i], "<DIVISOR':'>");
                // The first segment is the operation name alone, with no ':' divider, so only
                // element 0 exists. It is stored under the fixed field name "TipoOpercao". Every
                // later segment must contain the ':' divider, or reading element 1 throws.
                if (i == 0)
                {
                    listaCampos.Add("TipoOpercao");
                    listaValores.Add(campoEValor[0]);
                }
                else
                {
                    listaCampos.Add(campoEValor[0]);
                    listaValores.Add(campoEValor[1]);
                }
            }
        }

        /// <summary>
        /// Pega a string da linha de exclusão do arquivo da memória e divide em duas lista: campos e valores
        /// </summary>
        /// <param name="linhaArquivoNaMemoria">Linha do arquivo da memória</param>
        /// <param name="listaCampos">Lista de campos</param>
        /// <param name="listaValores">Lista de valores</param>
        public static void ObterListasExclusaoStringParaReplicar(string linhaArquivoNaMemoria, out List<string> listaCampos, out List<string> listaValores)
        {
            listaCampos = new List<string>();
            listaValores = new List<string>();

            string[] row = Regex.Split(linhaArquivoNaMemoria, "<DIVISOR';'>");
            // This follows the same layout as ObterListasStringParaReplicar, with the trailing
            // empty element skipped. Here the first segment is the table name written by
            // ObterStringRowExclusao.
            for (int i = 0; i < row.Length - 1; i++)
            {
                string[] campoEValor = Regex.Split(row[i], "<DIVISOR':'>");
                if (i == 0)
                {
                    listaCampos.Add("Tabela");
                    listaValores.Add(campoEValor[0]);
                }
                else
                {
                    listaCampos.Add(campoEValor[0]);
                    listaValores.Add(campoEValor[1]);
                }
            }
        }

        /// <summary>
        /// Obtém a lista de string do arquivo TXT
        /// </summary>
        /// <param name="tabela">Tabela da qual o arquivo pertence</param>
        /// <param name="caminhoArquivo">Caminho do aruqivo</param>
        /// <returns>Uma lista com a string correspondente ao arquivo TXT</returns>
        public static List<string> ObterListStringDoArquivoTXT(string tabela, string caminhoArquivo)
        {
            string[] arquivoNaMemoria = null;

            //Verificano se tem primeiro o arquivo correspondente, caso não ache, adiciona mais para pegar o que estiver o conteúdo mais atualizado, temp ou o original
            string caminhoArquivoCompleto = Path.Combine(caminhoArquivo, tabela + ".txt");
            // The main file is preferred. The _TEMP file is read only when the main file is
            // missing, which is the state left between the delete and the move in
            // ReplicarRegistroParaArquivoTXT.
            if (!File.Exists(caminhoArquivoCompleto))
            {
                caminhoArquivoCompleto = Path.Combine(caminhoArquivo, tabela + "_TEMP.txt");
            }

            if (System.IO.File.Exists(caminhoArquivoCompleto))
            {
                string conteudoArquivoNaMemoria = System.IO.File.ReadAllText(caminhoArquivoCompleto);
                if (!conteudoArquivoNaMemoria.IsNullOrTrimEmpty())
                {
                    try
                    {
                        // Lines are joined with '\n' when written, so splitting on '\n' restores
                        // the same list. An empty list is written as an empty string, so empty
                        // entries are dropped.
                        arquivoNaMemoria = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, conteudoArquivoNaMemoria).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    catch (Exception err)
                    {
                        // A file that cannot be decrypted is deleted and recreated empty. Its
                        // pending changes are discarded, and the caller receives an empty list.
                        Util.GerarLog(TiposLog.Erro, "Houve erro ao descriptografar o '" + caminhoArquivoCompleto + "'. O arquivo foi deletado. Exception do Erro: " + Util.GetExceptionDetails(err));
                        System.IO.File.Delete(Path.Combine(caminhoArquivoCompleto));
                        StreamWriter sw = new StreamWriter(caminhoArquivoCompleto, true);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }

            // A missing file, a blank file and a file that failed to decrypt all return an empty
            // list, never null.
            if (arquivoNaMemoria == null)
            {
                return new List<string>();
            }

            return arquivoNaMemoria.ToList();
        }

        /// <summary>
        /// Replica o registro para o arquivo em TXT
        /// </summary>
        /// <param name="registro">Registro da tabela</param>
        /// <param name="caminhoArquivo">Localização do arquivo TXT</param>
        /// <param name="tipoOperacao">Tipo de operação (Inserir, Atualizar ou Excluir)</param>
        /// <param name="idDestino">ID do registro de destino</param>
        /// <param name="arquivoNaMemoria">Conteúdo do arquivo do TXT em uma variável para manipulá-la</param>
        /// <param name="tabela">A tabela da qual o registro pertence</param>
        /// <param name="arquivoExclusaoNaMemoria">Conteúdo do arquivo de exclusão do TXT em uma variável para manipulá-la</param>
        public static void ReplicarRegistroParaArquivoTXT(DataRow registro, string caminhoArquivo, TiposOperacaoReplicacao tipoOperacao, string idDestino, List<string> arquivoNaMemoria, string tabela, List<string> arquivoExclusaoNaMemoria)
        {
            //Obtém a posição do registro no arquivo na memória e informações sobre o tipo de operação
            //desse registro no arquivo na memória, se encontrado.
            int posicao = 0;
            string tipoOperacaoRegistroNoArquivoNaMemoria = "";
            bool registroEncontradoNoArquivoNaMemoria = false;
            //Iterando sobre cada linha do arquivo da memória 
            foreach (var stringRow in arquivoNaMemoria)
            {
                //Dividindo a linha em campo e valor
                List<string> listaCampos, listaValores;
                ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                //Obtendo algumas informações que serão necessárias mais para frente
                tipoOperacaoRegistroNoArquivoNaMemoria = listaValores[0].ToUpper();

                //Percorrendo a lista de campos em busca de um campo ID, quando o encontra, confere se o seu valor é equivalente ao do registro procurado. Se for, foi encontrado.
                for (int i = 0; i < listaCampos.Count; i++)
                {
                    // Only the first field named "ID" is checked. ObterStringRow always writes it
                    // second, before the row's own columns. The table file holds one table only,
                    // so the ID alone identifies the record.
                    if (listaCampos[i] == "ID")
                    {
                        registroEncontradoNoArquivoNaMemoria = listaValores[i] == idDestino;
                        break;
                    }
                }

                // On a match, posicao and tipoOperacaoRegistroNoArquivoNaMemoria both describe the
                // matching line. When nothing matches, posicao ends equal to the list count and is
                // not used.
                if (registroEncontradoNoArquivoNaMemoria)
                {
                    break;
                }
                posicao++;
            }

            int posicaoExclusao = 0;
            bool registroEncontradoNoArquivoDeExclusaoNaMemoria = false;
            //Iterando sobre cada linha do arquivo de exclusão da memória 
            foreach (var stringRow in arquivoExclusaoNaMemoria)
            {
                //Dividindo a linha em campo e valor
                List<string> listaCampos, listaValores;
                ObterListasExclusaoStringParaReplicar(stringRow, out listaCampos, out listaValores);

                //Guardando a tabela da qual pertence o registro
                string tabelaBanoDeDados = listaValores[0].ToUpper();

                //Percorrendo a lista de campos em busca de um campo ID, quando o encontra, confere se o seu valor é equivalente ao do registro procurado. Se for, foi encontrado.
                for (int i = 0; i < listaCampos.Count; i++)
                {
                    if (listaCampos[i] == "ID")
                    {
                        // The exclusion file is shared by all tables, so a match needs both the ID
                        // and the table name. The table name is compared in upper case, so the
                        // tabela argument must already be upper case to match.
                        registroEncontradoNoArquivoDeExclusaoNaMemoria = listaValores[i] == idDestino && tabelaBanoDeDados == tabela;
                        break;
                    }
                }

                if (registroEncontradoNoArquivoDeExclusaoNaMemoria)
                {
                    break;
                }
                posicaoExclusao++;
            }

            // The pending-change rules keep each record to at most one line across the table file
            // and the exclusion file. An insert of a record already pending deletion becomes an
            // update, because the record still exists at the destination. An update of a pending
            // insert stays an insert, so the processor still creates it. Deleting a pending insert
            // just drops it. Deleting a pending update drops it and queues a deletion, because the
            // record already exists at the destination.
            if (registroEncontradoNoArquivoNaMemoria || registroEncontradoNoArquivoDeExclusaoNaMemoria)
            {
                if (tipoOperacao == TiposOperacaoReplicacao.Inserir)
                {
                    // An insert of a record already present in the table file changes nothing. The
                    // existing line is kept as it is.
                    if (registroEncontradoNoArquivoDeExclusaoNaMemoria)
                    {
                        arquivoExclusaoNaMemoria.RemoveAt(posicaoExclusao);
                        arquivoNaMemoria.Add(ObterStringRow(registro, TiposOperacaoReplicacao.Atualizar, idDestino).ToString());
                    }
                }
                else if (tipoOperacao == TiposOperacaoReplicacao.Atualizar)
                {
                    if (registroEncontradoNoArquivoNaMemoria)
                    {
                        // The operation name is compared in upper case because listaValores[0] was
                        // upper-cased when it was read at the top of the loop above.
                        if (tipoOperacaoRegistroNoArquivoNaMemoria == TiposOperacaoReplicacao.Inserir.ToString().ToUpper())
                        {
                            arquivoNaMemoria[posicao] = ObterStringRow(registro, TiposOperacaoReplicacao.Inserir, idDestino).ToString();
                        }
                        else
                        {
                            arquivoNaMemoria[posicao] = ObterStringRow(registro, tipoOperacao, idDestino).ToString();
                        }
                    }
                }
                else if (tipoOperacao == TiposOperacaoReplicacao.Excluir)
                {
                    if (registroEncontradoNoArquivoNaMemoria)
                    {
                        arquivoNaMemoria.RemoveAt(posicao);

                        // This only runs for a pending update. A removed pending insert needs no
                        // deletion, because that record never reached the destination.
                        if (tipoOperacaoRegistroNoArquivoNaMemoria == TiposOperacaoReplicacao.Atualizar.ToString().ToUpper())
                        {
                            arquivoExclusaoNaMemoria.Add(ObterStringRowExclusao(tabela, idDestino).ToString());
                        }
                    }
                }
            }
            else
            {
                // A record not pending anywhere gets a fresh line. A deletion goes to the shared
                // exclusion file, and anything else goes to the table file with the requested
                // operation.
                if (tipoOperacao == TiposOperacaoReplicacao.Excluir)
                {
                    arquivoExclusaoNaMemoria.Add(ObterStringRowExclusao(tabela, idDestino).ToString());
                }
                else
                {
                    arquivoNaMemoria.Add(ObterStringRow(registro, tipoOperacao, idDestino).ToString());
                }
            }

            //Agora gravando todas alterações no arquivo
            System.IO.File.WriteAllText(Path.Combine(caminhoArquivo, tabela + "_TEMP.txt"), Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Join("\n", arquivoNaMemoria)));
            System.IO.File.Delete(Path.Combine(caminhoArquivo, tabela + ".txt"));
            System.IO.File.Move(Path.Combine(caminhoArquivo, tabela + "_TEMP.txt"), Path.Combine(caminhoArquivo, tabela + ".txt"));

            // The exclusion file is rewritten even when only the table file changed. The caller's
            // list must therefore already hold the full current exclusion contents, or pending
            // deletions are lost.
            System.IO.File.WriteAllText(Path.Combine(caminhoArquivo, "EXCLUSAO_TEMP.txt"), Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Join("\n", arquivoExclusaoNaMemoria)));
            System.IO.File.Delete(Path.Combine(caminhoArquivo, "EXCLUSAO.txt"));
            System.IO.File.Move(Path.Combine(caminhoArquivo, "EXCLUSAO_TEMP.txt"), Path.Combine(caminhoArquivo, "EXCLUSAO.txt"));
        }

        /// <summary>
        /// Cria uma string com base em um registro para ser usado em um arquivo TXT
        /// </summary>
        /// <param name="registro">Registro da tabela</param>
        /// <param name="tipoOperacao">Tipo de operação (Inserir, Atualizar ou Excluir)</param>
        /// <param name="idDestino">ID do registro de destino</param>
        /// <returns>StringBuilder da string</returns>
        public static StringBuilder ObterStringRow(DataRow registro, TiposOperacaoReplicacao tipoOperacao, string idDestino)
        {
            StringBuilder builderStringRow = new StringBuilder();
            // The line layout is the operation name, then "ID" with idDestino, then one name/value
            // pair per column. Readers take listaValores[0] as the operation or table, and
            // listaValores[1] as the ID.
            builderStringRow.Append(tipoOperacao.ToString() + "<DIVISOR';'>");//Adicionando o tipo de operação no archive
            builderStringRow.Append("ID<DIVISOR':'>" + idDestino + "<DIVISOR';'>");
            if (registro != null)
            {
                foreach (DataColumn campo in registro.Table.Columns)
                {
                    // A DBNull in the row is read as null through Field<object>. This is how such
                    // values reach the "null" branch below.
                    object valor = registro.Field<object>(campo);
                    if (valor != null)
                    {
                        builderStringRow.Append(campo.ColumnName + "<DIVISOR':'>" + valor.ToString() + "<DIVISOR';'>");
                    }
                    else
                    {
                        // A DB null is written as the literal text "null". The processors treat
                        // that text as a null value, so a real column value spelled "null" cannot
                        // be told apart from a null.
                        builderStringRow.Append(campo.ColumnName + "<DIVISOR':'>null<DIVISOR';'>");
                    }
                }
            }

            return builderStringRow;
        }

        /// <summary>
        /// Cria uma string com base em uma exclusão para ser usado em um arquivo TXT
        /// </summary>
        /// <param name="tabela">Tabela do banco de dados</param>
        /// <param name="idDestino">ID do registro de destino</param>
        /// <returns>StringBuilder da string</returns>
        public static StringBuilder ObterStringRowExclusao(string tabela, string idDestino)
        {
            StringBuilder builderStringRow = new StringBuilder();
            // The exclusion line layout is the table name, then "ID" with idDestino. It is read
            // back with the same splitting rules as a table line.
            builderStringRow.Append(tabela + "<DIVISOR';'>");//Adicionando a tabela no archive
            builderStringRow.Append("ID<DIVISOR':'>" + idDestino + "<DIVISOR';'>");
            return builderStringRow;
        }

        /// <summary>
        /// Processa a linha de registro do arquivo TXT da tabela BICO
        /// </summary>
        /// <param name="tipoOperacao">Tipo de operação da linha do arquivo TXT</param>
        /// <param name="listaCampos">Campos da tabela</param>
        /// <param name="listaValores">Valores da tabela</param>
        public static void ProcessarLinhaBicoTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria queryExistencia = Sistema.Sessao.CreateCriteria<Data.Bico>();
            // The ID comes from position 1, which ObterStringRow always fills with idDestino.
            queryExistencia.Add(Restrictions.IdEq(listaValores[1].ToInt32()));
            Data.Bico bico = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Bico>(Sistema.Sessao, queryExistencia, 2);

            //É inserido se não for encontrado, se for encontrado atualiza ou deleta dependendo do tipo de operação
            bool encontrado = bico != null;
            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Excluir.ToString().ToUpper())
            {
                if(encontrado)
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(bico, TipoComandoBD.Excluir));
            }
            else
            {
                bico = bico ?? new Data.Bico();
                //Iterando sobre as listas de campos e valores
                for (int i = 0; i < listaValores.Count; i++)
                {
                    //Definindo os campos que podem aceitar valores nulos
                    if (listaValores[i] == "null")
                    {
                        List<string> camposQuePodemSerNulos = new List<string>() { "ATM_POSICAO_ABASTECIMENTO", "BOMBA_ID", "DAT_MOVIMENTO_EXCL", "TURNO_ID_EXCL" };
                        bool podeSerNulo = false;
                        foreach (string campoQuePodeSerNulo in camposQuePodemSerNulos)
                        {
                            if (listaCampos[i] == campoQuePodeSerNulo)
                            {
                                podeSerNulo = true;
                                break;
                            }
                        }

                        if (!podeSerNulo)
                        {
                            continue;
                        }
                    }

                    //Definindo qual campo e valor serão passados pro objeto
                    switch (listaCampos[i])
                    {
                        case "BICO_ID":
                            bico.Id = Util.ToInt32(listaValores[i]);
                            break;
                        case "TANQUE_ID":
                            // Only the ID is set on the referenced tank. The stub stands for the
                            // foreign key and is not loaded.
                            bico.Tanque = new Tanque() { Id = Util.ToInt32(listaValores[i]) };
                            break;
                        case "ENC_ABERTURA_LTS":
                            bico.EncerranteAberturaLitros = Util.ToDouble(listaValores[i]);
                            break;
                        case "ENC_ABERTURA_VAL":
                            bico.EncerranteAberturaValor = Util.ToDouble(listaValores[i]);
                            break;
                        case "PRECISAO_ENC":
                            bico.PrecisaoEncerrante = listaValores[i];
                            break;
                        case "ATM_PULSOS":
                            bico.AutomacaoPulsos = Util.ToDouble(listaValores[i]);
                            break;
                        case "ATM_PONTO":
                            bico.AutomacaoPonto = listaValores[i];
                            break;
                        case "ATM_BICO":
                            bico.AutomacaoBico = Util.ToInt32(listaValores[i]);
                            break;
                        case "ATM_BOMBA":
                            bico.AutomacaoBomba = listaValores[i];
                            break;
                        case "ATM_POSICAO_ABASTECIMENTO":
                            // The column is allowed to be null, so a "null" value reaches this
                            // line and is stored as 0.
                            bico.AutomacaoPosicaoAbastecimento = listaValores[i] == "null" ? 0 : Util.ToInt32(listaValores[i]);
                            break;
                        case "ATM_COD_LEITOR":
                            bico.AutomacaoCodigoLeitor = listaValores[i];
                            break;
                        case "SN_BICO_FORA":
                            bico.BicoFora = listaValores[i] == "S";
                            break;
                        case "SN_MUDANCA_PRECO":
                            bico.MudancaPreco = listaValores[i] == "S";
                            break;
                        case "CASAS_CONVERSAO_LTS":
                            bico.CasasConversaoLitros = Util.ToInt32(listaValores[i]);
                            break;
                        case "BOMBA_ID":
                            var idBomba = (listaValores[i] == "null") ? 0 : listaValores[i].ToInt32();
                            // A missing or non-positive pump ID clears the reference. An unchanged
                            // ID keeps the loaded Bomba instance instead of replacing it with a
                            // new stub.
                            if (idBomba <= 0)
                            {
                                bico.Bomba = null;
                            }
                            else if (!(bico.Bomba != null && bico.Bomba.Id == idBomba))
                            {
                                bico.Bomba = new Data.Bomba() { Id = idBomba };
                            }
                            break;
                        case "DAT_MOVIMENTO_EXCL":
                            // A null or MinValue date clears the deactivation date.
                            var data = listaValores[i] == "null" ? DateTime.MinValue : listaValores[i].ToDateTime();
                            if (data != DateTime.MinValue)
                            {
                                bico.DataMovimentoDesativacao = data;
                            }
                            else
                            {
                                bico.DataMovimentoDesativacao = null;
                            }
                            break;
                        case "TURNO_ID_EXCL":
                            var idTurno = (listaValores[i] == "null") ? 0 : listaValores[i].ToInt16();
                            // A null or zero shift becomes shift 1. The check after the loop nulls
                            // it again when there is no deactivation date.
                            if (idTurno == 0)
                            {
                                idTurno = 1; // Turno 1
                            }
                            bico.TurnoDesativacao = (short)idTurno;
                            break;
                        case "TIPO_VENDA_ID":
                            bico.TipoVenda = Util.ToInt32(listaValores[i]);
                            break;
                        case "COBERTURA_ID":
                            bico.Cobertura = new Cobertura() { Id = Util.ToInt32(listaValores[i]) };
                            break;
                    }
                }

                //Caso a data da desativação for nula, define o turno também como nulo
                if (!bico.DataMovimentoDesativacao.HasValue)
                {
                    bico.TurnoDesativacao = null;
                }

                if (!encontrado)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(bico, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(bico, TipoComandoBD.Atualizar));
                }
            }

            // Flushing after each line sends the change to the database right away. A later line
            // or table in the same run then sees this row when it checks for existence.
            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Processa a linha de registro do arquivo de exclusão
        /// </summary>
        /// <param name="arquivoListString">Lista de string do arquivo de exclusão</param>
        public static void ProcessarExclusaoTXT(List<string> arquivoListString)
        {
            //Processando a exclusão tendo em cosideração as FK
            //Tabela Bico
            foreach (var stringRow in arquivoListString)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                // The table-line parser is used here, so the table name ends up in
                // listaValores[0], labelled TipoOpercao, and the ID ends up in listaValores[1].
                ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                if (listaValores[0] == "BICO")
                {
                    ProcessarLinhaBicoTXT(TiposOperacaoReplicacao.Excluir.ToString(), listaCampos, listaValores);
                }
            }

            //Tabela Bomba
            foreach (var stringRow in arquivoListString)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                if (listaValores[0] == "BOMBA")
                {
                    ProcessarLinhaBombaTXT(TiposOperacaoReplicacao.Excluir.ToString(), listaCampos, listaValores);
                }
            }

            //Tabela Tanque
            foreach (var stringRow in arquivoListString)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                if (listaValores[0] == "TANQUE")
                {
                    ProcessarLinhaTanqueTXT(TiposOperacaoReplicacao.Excluir.ToString(), listaCampos, listaValores);
                }
            }

            //Tabela Combustivel
            foreach (var stringRow in arquivoListString)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                if (listaValores[0] == "COMBUSTIVEL")
                {
                    ProcessarLinhaCombustivelTXT(TiposOperacaoReplicacao.Excluir.ToString(), listaCampos, listaValores);
                }
            }
        }

        /// <summary>
        /// Processa a linha do arquivo TXT da tabela TANQUE
        /// </summary>
        /// <param name="tipoOperacao">Tipo de operação</param>
        /// <param name="listaCampos">Lista de campos</param>
        /// <param name="listaValores">Lista de valores</param>
        public static void ProcessarLinhaTanqueTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria queryExistencia = Sistema.Sessao.CreateCriteria<Tanque>();
            queryExistencia.Add(Restrictions.IdEq(listaValores[1]));
            Tanque tanque = queryExistencia.UniqueResult<Tanque>();

            //É inserido se não for encontrado, se for encontrado atualiza ou deleta dependendo do tipo de operação
            bool encontrado = tanque != null;
            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Excluir.ToString().ToUpper())
            {
                // Tanque and Bomba are deleted and saved straight through the session. Bico and
                // Combustivel go through DAO.ExecutarComandoComTratamentoHashCodesPAFECF.
                if(encontrado)
                Sistema.Sessao.Delete(tanque);
            }
            else
            {
                tanque = tanque ?? new Tanque();
                //Iterando sobre as listas de campos e valores
                for (int i = 0; i < listaValores.Count; i++)
                {
                    //Definindo os campos que podem aceitar valores nulos
                    if (listaValores[i] == "null")
                    {
                        // These are the only Tanque columns whose "null" text is applied. Dates
                        // become MinValue and shifts become 0 rather than null.
                        List<string> camposQuePodemSerNulos = new List<string>() { "SN_LEITURA_ESPECIFICA", "DAT_MOVIMENTO_VIG", "TURNO_ID_VIG", "DAT_MOVIMENTO_EXCL", "TURNO_ID_EXCL" };
                        bool podeSerNulo = false;
                        foreach (string campoQuePodeSerNulo in camposQuePodemSerNulos)
                        {
                            if (listaCampos[i] == campoQuePodeSerNulo)
                            {
                                podeSerNulo = true;
                                break;
                            }
                        }

                        if (!podeSerNulo)
                        {
                            continue;
                        }
                    }

                    //Definindo qual campo e valor serão passados pro objeto
                    switch (listaCampos[i])
                    {
                        case "TANQUE_ID":
                            tanque.Id = Util.ToInt32(listaValores[i]);
                            break;
                        case "TIPO_TANQUE_ID":
                            tanque.Tipo = new TipoTanque() { Id = Util.ToInt32(listaValores[i]) };
                            break;
                        case "COMBUSTIVEL_ID":
                            tanque.Combustivel = new Data.Combustivel() { Id = Util.ToInt32(listaValores[i]) };
                            break;
                        case "DAT_MOVIMENTO_VIG":
                            tanque.DataInstalacao = listaValores[i] == "null" ? DateTime.MinValue : listaValores[i].ToDateTime();
                            break;
                        case "TURNO_ID_VIG":
                            tanque.TurnoInstalacao = listaValores[i] == "null" ? 0 : listaValores[i].ToInt32();
                            break;
                        case "DAT_MOVIMENTO_EXCL":
                            tanque.DataDesativacao = listaValores[i] == "null" ? DateTime.MinValue : listaValores[i].ToDateTime();
                            break;
                        case "TURNO_ID_EXCL":
                            tanque.TurnoDesativacao = listaValores[i] == "null" ? 0 : listaValores[i].ToInt32();
                            break;

                    }
                }


                if (!encontrado)
                {
                    Sistema.Sessao.Save(tanque);
                }
                else
                {
                    Sistema.Sessao.Update(tanque);
                }
            }

            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Processa a linha do arquivo TXT da tabela Combustivel
        /// </summary>
        /// <param name="tipoOperacao">Tipo de operação</param>
        /// <param name="listaCampos">Lista de campos</param>
        /// <param name="listaValores">Lista de valores</param>
        public static void ProcessarLinhaCombustivelTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria queryExistencia = Sistema.Sessao.CreateCriteria<Data.Combustivel>();
            queryExistencia.Add(Restrictions.IdEq(listaValores[1]));
            Data.Combustivel combustivel = queryExistencia.UniqueResult<Data.Combustivel>();

            //É inserido se não for encontrado, se for encontrado atualiza ou deleta dependendo do tipo de operação
            bool encontrado = combustivel != null;
            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Excluir.ToString().ToUpper())
            {
                if(encontrado)
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(combustivel, TipoComandoBD.Excluir));
            }
            else
            {
                combustivel = combustivel ?? new Data.Combustivel();
                //Iterando sobre as listas de campos e valores
                for (int i = 0; i < listaValores.Count; i++)
                {
                    //Definindo os campos que podem aceitar valores nulos
                    if (listaValores[i] == "null")
                    {
                        // These are the only Combustivel columns whose "null" text is applied.
                        // Every other null column keeps its current value.
                        List<string> camposQuePodemSerNulos = new List<string>() { "SN_LMC", "COD_TICKET_TEF" };
                        bool podeSerNulo = false;
                        foreach (string campoQuePodeSerNulo in camposQuePodemSerNulos)
                        {
                            if (listaCampos[i] == campoQuePodeSerNulo)
                            {
                                podeSerNulo = true;
                                break;
                            }
                        }

                        if (!podeSerNulo)
                        {
                            continue;
                        }
                    }

                    //Definindo qual campo e valor serão passados pro objeto
                    switch (listaCampos[i])
                    {
                        case "COMBUSTIVEL_ID":
                            combustivel.Id = Util.ToInt32(listaValores[i]);
                            break;
                        case "DESCRICAO":
                            combustivel.Descricao = listaValores[i];
                            break;
                        case "ABREVIACAO":
                            combustivel.Abreviacao = listaValores[i];
                            break;
                        case "CODNOME":
                            combustivel.Codinome = listaValores[i];
                            break;
                        case "ORDEM":
                            combustivel.Ordem = Util.ToInt32(listaValores[i]);
                            break;
                        case "SN_LMC":
                            // Only the value 1 turns LMC on.
                            combustivel.LMC = ((listaValores[i] == null) ? 0 : Util.ToInt32(listaValores[i])) == 1;
                            break;
                        case "SECRETARIA_FAZENDA":
                            combustivel.SecretariaFazenda = Util.ToInt32(listaValores[i]);
                            break;
                        case "COD_TICKETCAR":
                            combustivel.CodigoTicketTefDiscado = Util.ToInt32(listaValores[i]);
                            break;
                        case "FOLHAMATIC_EFISCAL_CI":
                            combustivel.FolhamaticEFiscalCI = listaValores[i];
                            break;
                        case "CT":
                            combustivel.CT = Util.ToInt32(listaValores[i]);
                            break;
                        case "CTO":
                            combustivel.CTO = Util.ToInt32(listaValores[i]);
                            break;
                        case "TIPO_COMBUSTIVEL_ID":
                            combustivel.Tipo = new TipoCombustivel() { Id = Util.ToInt32(listaValores[i]) };
                            break;
                        case "COD_TICKET_TEF":
                            combustivel.CodigoTicketTefDedicado = listaValores[i] == null ? 0 : Util.ToInt32(listaValores[i]);
                            break;
                        case "CODIGO_ANP":
                            combustivel.CodigoANP = listaValores[i];
                            break;
                        case "CODIGO_NCM":
                            combustivel.CodigoNCM = listaValores[i];
                            break;
                        case "CODIGO_CEST":
                            combustivel.CodigoCEST = listaValores[i];
                            break;
                    }
                }

                if (!encontrado)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(combustivel, TipoComandoBD.Inserir));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(combustivel, TipoComandoBD.Atualizar));
                }
            }

            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Processa a linha do arquivo TXT da tabela Bomba
        /// </summary>
        /// <param name="tipoOperacao">Tipo de operação</param>
        /// <param name="listaCampos">Lista de campos</param>
        /// <param name="listaValores">Lista de valores</param>
        public static void ProcessarLinhaBombaTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria queryExistencia = Sistema.Sessao.CreateCriteria<Data.Bomba>();
            queryExistencia.Add(Restrictions.IdEq(listaValores[1]));
            Data.Bomba bomba = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Bomba>(Sistema.Sessao, queryExistencia, 1);

            //É inserido se não for encontrado, se for encontrado atualiza ou deleta dependendo do tipo de operação
            bool encontrado = bomba != null;
            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Excluir.ToString().ToUpper())
            {
                //Exclui o registro, caso encontrado.
                if (!encontrado)
                {
                    return;
                }
                Sistema.Sessao.Delete(bomba);
            }
            else
            {
                bomba = bomba ?? new Data.Bomba();
                //Iterando sobre as listas de campos e valores
                for (int i = 0; i < listaValores.Count; i++)
                {
                    //Definindo os campos que podem aceitar valores nulos
                    if (listaValores[i] == "null")
                    {
                        List<string> camposQuePodemSerNulos = new List<string>() { "TIPO_MEDICAO", "SN_ATIVO"  };
                        bool podeSerNulo = false;
                        foreach (string campoQuePodeSerNulo in camposQuePodemSerNulos)
                        {
                            if (listaCampos[i] == campoQuePodeSerNulo)
                            {
                                podeSerNulo = true;
                                break;
                            }
                        }

                        if (!podeSerNulo)
                        {
                            continue;
                        }
                    }

                    //Definindo qual campo e valor serão passados pro objeto
                    switch (listaCampos[i])
                    {
                        case "BOMBA_ID":
                            bomba.Id = Util.ToInt32(listaValores[i]);
                            break;
                        case "NUM_SERIE":
                            // Text is cut to 50 characters here, 60 for the manufacturer and 30
                            // for the model. For example, a 72-character serial keeps its first
                            // 50.
                            bomba.NumeroSerie = listaValores[i].Substring(0, listaValores[i].Length > 50 ? 50 : listaValores[i].Length);
                            break;
                        case "NOME_FABRICANTE":
                            bomba.NomeFabricante = listaValores[i].Substring(0, listaValores[i].Length > 60 ? 60 : listaValores[i].Length);
                            break;
                        case "MODELO":
                            bomba.Modelo = listaValores[i].Substring(0, listaValores[i].Length > 30 ? 30 : listaValores[i].Length);
                            break;
                        case "TIPO_MEDICAO":
                            int tipoMedicao = (listaValores[i] == null) ? 0 : Util.ToInt32(listaValores[i]);
                            // Only the value 1 means litres. Every other value, including 0, means
                            // value.
                            bomba.TipoMedicao = tipoMedicao == 1 ? TiposMedicaoBomba.Litros : TiposMedicaoBomba.Valor;
                            break;
                        case "SN_ATIVO":
                            // Only "S", after trimming and upper-casing, makes the pump active.
                            // "null" and any other text make it inactive.
                            bomba.Ativa = listaValores[i] != "null" ? listaValores[i].ToUpper().Trim() == "S" : false;
                            break;
                    }
                }

                if (!encontrado)
                {
                    Sistema.Sessao.Save(bomba);
                }
                else
                {
                    Sistema.Sessao.Update(bomba);
                }
            }

            Sistema.Sessao.Flush();
        }

        #endregion

        /// <summary>
        /// Processa as alterações armazenadas nos arquivos TXT
        /// </summary>
        public static void ProcessarAlteracoesArmazenadasArquivosTXT()
        {
            // Tables are applied parents first, so foreign keys exist before child rows reference
            // them: Combustivel, Tanque, Bomba, then Bico. Deletions run last, in the reverse
            // order, inside ProcessarExclusaoTXT.
            string diretorioExecutavel = Util.PastaExecutavel;
            #region Processamento dos arquivos

            //Trayer Tabela Combustivel
            List<string> arquivoListaCombustiveis = Business.Replicacao.ObterListStringDoArquivoTXT("COMBUSTIVEL", diretorioExecutavel);
            foreach (var stringRow in arquivoListaCombustiveis)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                Business.Replicacao.ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                Business.Replicacao.ProcessarLinhaCombustivelTXT(listaValores[0], listaCampos, listaValores);
            }
            // Each file pair is deleted only after all its lines are applied. If a line throws,
            // the method stops and the files of that table and later tables stay on disk for the
            // next run.
            File.Delete(Path.Combine(diretorioExecutavel, "COMBUSTIVEL.txt"));
            File.Delete(Path.Combine(diretorioExecutavel, "COMBUSTIVEL_TEMP.txt"));

            //Trayer Tabela Tanque
            List<string> arquivoListaTanques = Business.Replicacao.ObterListStringDoArquivoTXT("TANQUE", diretorioExecutavel);
            foreach (var stringRow in arquivoListaTanques)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                Business.Replicacao.ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                Business.Replicacao.ProcessarLinhaTanqueTXT(listaValores[0], listaCampos, listaValores);
            }
            File.Delete(Path.Combine(diretorioExecutavel, "TANQUE.txt"));
            File.Delete(Path.Combine(diretorioExecutavel, "TANQUE_TEMP.txt"));

            //Trayer Tabela Bomba
            List<string> arquivoListaBombas = Business.Replicacao.ObterListStringDoArquivoTXT("BOMBA", diretorioExecutavel);
            foreach (var stringRow in arquivoListaBombas)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                Business.Replicacao.ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                Business.Replicacao.ProcessarLinhaBombaTXT(listaValores[0], listaCampos, listaValores);
            }
            File.Delete(Path.Combine(diretorioExecutavel, "BOMBA.txt"));
            File.Delete(Path.Combine(diretorioExecutavel, "BOMBA_TEMP.txt"));

            //Trayer Tabela Bico
            List<string> arquivoListaBicos = Business.Replicacao.ObterListStringDoArquivoTXT("BICO", diretorioExecutavel);
            foreach (var stringRow in arquivoListaBicos)
            {
                //Dividindo a linha em campos e valores
                List<string> listaCampos, listaValores;
                Business.Replicacao.ObterListasStringParaReplicar(stringRow, out listaCampos, out listaValores);

                Business.Replicacao.ProcessarLinhaBicoTXT(listaValores[0], listaCampos, listaValores);
            }
            File.Delete(Path.Combine(diretorioExecutavel, "BICO.txt"));
            File.Delete(Path.Combine(diretorioExecutavel, "BICO_TEMP.txt"));

            //Trayer Tabela Exclusão
            List<string> arquivoListaExclusao = Business.Replicacao.ObterListStringDoArquivoTXT("EXCLUSAO", diretorioExecutavel);
            // Deletions run after all inserts and updates. A record moved between tables is then
            // never removed before its replacement is written.
            Business.Replicacao.ProcessarExclusaoTXT(arquivoListaExclusao);
            File.Delete(Path.Combine(diretorioExecutavel, "EXCLUSAO.txt"));
            File.Delete(Path.Combine(diretorioExecutavel, "EXCLUSAO_TEMP.txt"));

            #endregion
        }

        #region Replicação por Fila

        /// <summary>
        /// Adiciona uma tarefa para ser replicada com base em um registro de uma tabela.
        /// </summary>
        /// <param name="chavePrimaria">Chave primária do registro</param>
        /// <param name="nomeTabela">Nome da tabela que o registro pertence</param>
        /// <param name="salvarTarefa">Informa se deseja salvar a tarefa no banco de dados</param>
        /// <param name="tarefaReplicacao">Retorna a tarefa criada</param>
        public static void AdicionarTarefaFilaReplicacao(string chavePrimaria, string nomeTabela, bool salvarTarefa, out Data.TarefaReplicacao tarefaReplicacao)
        {
            // The task is only built here. It reaches the database only when salvarTarefa is true.
            tarefaReplicacao = new Data.TarefaReplicacao();
            tarefaReplicacao.ChavePrimaria = chavePrimaria;
            tarefaReplicacao.DataHoraInclusao = DateTime.Now;
            tarefaReplicacao.Operacao = "U";// sempre update pois o banco realiza o insert automaticamente
            tarefaReplicacao.Tabela = nomeTabela;

            if (salvarTarefa)
            {
                DAO.Salvar(tarefaReplicacao);
            }
        }

        /// <summary>
        /// Cria uma tarefa já salvando ela no banico sem retornar a tarefa
        /// </summary>
        /// <param name="chavePrimaria">Chave primária do registro</param>
        /// <param name="nomeTabela">Nome da tabela que o registro pertence</param>
        public static void AdicionarTarefaFilaReplicacao(string chavePrimaria, string nomeTabela)
        {
            Data.TarefaReplicacao tarefaReplicacao;
            // The caller gets no handle to the task. It is always saved.
            Replicacao.AdicionarTarefaFilaReplicacao(chavePrimaria, nomeTabela, true, out tarefaReplicacao);
        }

        #endregion
        #endregion
    }
}
