/*
 * Keeps pending changes to Combustivel, Tanque, Bomba and Bico records in encrypted text files,
 * one per table plus an EXCLUSAO file for deletions, and later applies them to the database
 * through the shared Sistema.Sessao. ReplicarRegistroParaArquivoTXT merges one change into
 * in-memory copies of the files that ObterListStringDoArquivoTXT returns, then rewrites both
 * files. ProcessarAlteracoesArmazenadasArquivosTXT reads each file, sends every line to the
 * ProcessarLinha...TXT method for its table, and deletes the file. Each line is a run of items,
 * each ended by <DIVISOR';'>: first the operation (in EXCLUSAO, the table), then
 * NAME<DIVISOR':'>value pairs, so for lines built here index 1 of the parsed values is the ID.
 * Separately, static fields keep the ReplicacaoStatus timestamps between calls so
 * VerificarAtividadeReplicacao can tell when replication has stopped moving.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static helpers only; all state lives in the three static fields below, shared by every
    /// caller in the process.
    /// </summary>
    public class Replicacao
    {
        /// <summary>
        /// Start and conclusion timestamps seen at the previous activity check; they start at
        /// MinValue, so the first check can never find them unchanged.
        /// </summary>
        private static DateTime dataHoraInicioUltimaReplicacao = DateTime.MinValue;
        private static DateTime dataHoraConclusaoUltimaReplicacao = DateTime.MinValue;
        /// <summary>
        /// Time of the last check that found replication moving; MinValue makes the first call to
        /// VerificarAtividadeReplicacao query at once.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoReplicacaoAtiva = DateTime.MinValue;

        #region Métodos para Replicação de Dados
        /// <summary>
        /// Reads the replication status row, or returns null when the table has none.
        /// </summary>
        public static ReplicacaoStatus ConsultarSituacaoAtual()
        {
            // Projects only the listed properties and maps each alias back onto a ReplicacaoStatus
            // with FullAliasToBeanResultTransformer; SetMaxResults(1) keeps UniqueResult from
            // failing if several rows exist.
            var replicacaoStatus = obterCriteriaPesquisaSimples().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ReplicacaoStatus))).SetMaxResults(1).UniqueResult<ReplicacaoStatus>();

            // In lazy-load mode the shared session lives on, so the result is detached from it and
            // later reads still go to the database.
            if (DAO.LazyLoad && replicacaoStatus != null)
            {
                Sistema.Sessao.Evict(replicacaoStatus);
            }

            return replicacaoStatus;
        }

        /// <summary>
        /// Builds a criteria over ReplicacaoStatus whose projection aliases match the property
        /// names, so the result transformer can fill each property by name.
        /// </summary>
        private static ICriteria obterCriteriaPesquisaSimples()
        {
            var projeccoes = new List<IProjection>
            {
                Data.Extensions.SetAlias("this.Id"),
                Data.Extensions.SetAlias("this.Status"),
                Data.Extensions.SetAlias("this.DataHoraInicioUltimaReplicacao"),
                Data.Extensions.SetAlias("this.DataHoraConclusaoUltimaReplicacao"),
                Data.Extensions.SetAlias("this.UltimoIdVendaReplicacaoCompleta"),
                Data.Extensions.SetAlias("this.UltimoIdReplicadoOrigemPF"),
                Data.Extensions.SetAlias("this.UltimoIdReplicadoOrigemCF"),
                Data.Extensions.SetAlias("this.MensagemErro")
            };
            return Sistema.Sessao.CreateCriteria<ReplicacaoStatus>().SetProjection(projeccoes.ToArray());
        }

        /// <summary>
        /// Records the last replicated ID for one direction and saves it in the caller's session,
        /// so it is committed with the rest of that caller's work.
        /// </summary>
        public static void AtualizarUltimoIdReplicado(ISession sessao, ReplicacaoStatus replicacaoStatus, SentidosReplicacao sentidosReplicacao, int ultimoIdReplicado)
        {
            // ParaRenlaZa updates the CF-origin counter; every other direction updates the
            // PF-origin counter.
            if (sentidosReplicacao == SentidosReplicacao.ParaRenlaZa)
            {
                replicacaoStatus.UltimoIdReplicadoOrigemCF = ultimoIdReplicado;
            }
            else
            {
                replicacaoStatus.UltimoIdReplicadoOrigemPF = ultimoIdReplicado;
            }

            DAO.Salvar(sessao, replicacaoStatus);
        }

        /// <summary>
        /// Sets mensagem to a warning when replication looks stalled, and to an empty string
        /// otherwise or when no check is due.
        /// </summary>
        public static void VerificarAtividadeReplicacao(out string mensagem)
        {
            mensagem = String.Empty;
            // Runs at most once every 30 minutes while replication is healthy; after a stall is
            // found the timestamp is left alone, so every later call checks again until it
            // recovers.
            if ((DateTime.Now.Subtract(dataHoraUltimaVerificacaoReplicacaoAtiva).TotalMinutes >= 30))
            {
                 var replicacaoStatus = Replicacao.ConsultarSituacaoAtual();

                // No status row means nothing to judge, and the remembered timestamps stay as they
                // were.
                if (replicacaoStatus == null) return;

                // Stalled when an error message is stored, or when both timestamps are set and
                // equal to what the previous check saw. Example: check at 10:00 sees start 09:50
                // and end 09:55; if the 10:30 check still sees 09:50 and 09:55, the warning is
                // raised.
                if ((!Util.IsNullOrEmpty(replicacaoStatus.MensagemErro)) ||
                    ((replicacaoStatus.DataHoraInicioUltimaReplicacao != DateTime.MinValue && dataHoraInicioUltimaReplicacao == replicacaoStatus.DataHoraInicioUltimaReplicacao) &&
                    (replicacaoStatus.DataHoraConclusaoUltimaReplicacao != DateTime.MinValue && dataHoraConclusaoUltimaReplicacao == replicacaoStatus.DataHoraConclusaoUltimaReplicacao)))
                {
                    mensagem = "ATENÇÃO: A replicação de dados está parada!";
                    if (!Util.IsNullOrTrimEmpty(replicacaoStatus.MensagemErro))
                    {
                        mensagem = mensagem + "\r\n" +replicacaoStatus.MensagemErro;
                    }
                }
                else
                {
                    // Only a healthy result restarts the 30-minute wait.
                    dataHoraUltimaVerificacaoReplicacaoAtiva = DateTime.Now;
                }

                // Remembered after every check, stalled or not, so the next check compares against
                // the newest values.
                dataHoraInicioUltimaReplicacao = replicacaoStatus.DataHoraInicioUltimaReplicacao;
                dataHoraConclusaoUltimaReplicacao = replicacaoStatus.DataHoraConclusaoUltimaReplicacao;
            }
        }

        /// <summary>
        /// Parses a pending-change line into parallel lists. Example:
        /// "Update&lt;DIVISOR';'&gt;ID&lt;DIVISOR':'&gt;7&lt;DIVISOR';'&gt;DESCRICAO&lt;DIVISOR':'&gt;X&lt;DIVISOR';'&gt;"
        /// gives fields [TipoOpercao, ID, DESCRICAO] and values [Update, 7, X].
        /// </summary>
        public static void ObterListasStringParaReplicar(string linhaArquivoNaMemoria, out List<string> listaCampos, out List<string> listaValores)
        {
            listaCampos = new List<string>();
            listaValores = new List<string>();

            // The pattern has no regex metacharacters, so it splits on the literal marker; the
            // trailing marker leaves an empty last element.
            string[] camposValores = Regex.Split(linhaArquivoNaMemoria, "<DIVISOR';'>");

            // Length - 1 skips that trailing empty element; an empty line yields empty lists.
            for (int i = 0; i < (camposValores.Length - 1); i++)
            {
                string[] campoValor = Regex.Split(camposValores[i], "<DIVISOR\':\'>");
                if (i == 0)
                {
                    // The first item has no name part, so it is stored under a fixed field name;
                    // callers read it as listaValores[0].
                    listaCampos.Add("TipoOpercao");
                    listaValores.Add(campoValor[0]);
                }
                else
                {
                    listaCampos.Add(campoValor[0]);
                    listaValores.Add(campoValor[1]);
                }
            }
        }

        /// <summary>
        /// Same parsing as ObterListasStringParaReplicar, except the first item is stored as the
        /// table name; used for EXCLUSAO lines, which hold only the table and the ID.
        /// </summary>
        public static void ObterListasExclusaoStringParaReplicar(string linhaArquivoNaMemoria, out List<string> listaCampos, out List<string> listaValores)
        {
            listaCampos = new List<string>();
            listaValores = new List<string>();

            string[] camposValores = Regex.Split(linhaArquivoNaMemoria, "<DIVISOR';'>");

            for (int i = 0; i < (camposValores.Length - 1); i++)
            {
                string[] campoValor = Regex.Split(camposValores[i], "<DIVISOR\':\'>");
                if (i == 0) 
                {
                    listaCampos.Add("Tabela");
                    listaValores.Add(campoValor[0]);
                }
                else
                {
                    listaCampos.Add(campoValor[0]); 
                    listaValores.Add(campoValor[1]);
                }
            }
        }

        /// <summary>
        /// Returns the decrypted lines of the table's file, or an empty list when no file exists,
        /// the file is blank, or decryption fails.
        /// </summary>
        public static List<string> ObterListStringDoArquivoTXT(string tabela, string caminhoArquivo)
        {
            string[] arquivoNaMemoria = null;

            var caminhoCompletoArquivo = Path.Combine(caminhoArquivo, tabela + ".txt");
            // Falls back to the _TEMP file, which is the only copy left if
            // ReplicarRegistroParaArquivoTXT stopped between deleting the main file and renaming
            // the temp file.
            if (!File.Exists(caminhoCompletoArquivo))
                caminhoCompletoArquivo = Path.Combine(caminhoArquivo, tabela + "_TEMP.txt");

            if (File.Exists(caminhoCompletoArquivo))
            {
                var textoCriptografadoNoArquivo = File.ReadAllText(caminhoCompletoArquivo);
                if (!Util.IsNullOrTrimEmpty(textoCriptografadoNoArquivo))
                {
                    try
                    {                        
                        // Lines are separated by '\n', matching the String.Join used when the file
                        // is written.
                        arquivoNaMemoria = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, textoCriptografadoNoArquivo).Split('\n');

                    }
                    catch (Exception ex)
                    {
                        // An unreadable file is discarded and its pending changes are lost; the
                        // path is then recreated as an empty file, which later reads treat as
                        // having no lines.
                        Util.GerarLog(TiposLog.Alerta, "Houve erro ao descriptografar o '"+caminhoCompletoArquivo+"'. O arquivo foi deletado. Exception do Erro: " + Util.GetExceptionDetails(ex));
                        File.Delete(Path.Combine(caminhoCompletoArquivo));

                        StreamWriter sw = new StreamWriter(caminhoCompletoArquivo, true);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }

            if (arquivoNaMemoria == null) return new List<string>();
            else
            {
                return arquivoNaMemoria.ToList();
            }
        }

        /// <summary>
        /// Merges one change to record idDestino of table tabela into the pending-changes list and
        /// the deletions list, both changed in place, then writes both files. Callers can therefore
        /// reuse the same lists for the next record. tabela has to be uppercase to match the names
        /// stored in EXCLUSAO lines.
        /// </summary>
        public static void ReplicarRegistroParaArquivoTXT(DataRow registro, string caminhoArquivo, TiposOperacaoReplicacao tipoOperacao, String idDestino, List<string> arquivoNaMemoria, string tabela, List<string> arquivoExclusaoNaMemoria)
        {
            int index = 0;
            string tipoOperacaoNaMemoria = "";
            bool idEncontrado = false;
            // Finds the first pending line whose ID equals idDestino; when none matches, index
            // ends at the list's Count and idEncontrado stays false.
            foreach (var registroNaMemoria in arquivoNaMemoria)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;

                ObterListasStringParaReplicar(registroNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                // Holds the operation of the line last examined, which is the matching line
                // whenever idEncontrado is true.
                tipoOperacaoNaMemoria = listaValoresMemoria[0].ToUpper();

                for (int i = 0; i < listaCamposMemoria.Count; i++)
                {
                    if (listaCamposMemoria[i] == "ID")
                    {
                        idEncontrado = (listaValoresMemoria[i] == idDestino);
                        break;
                    }
                }

                if (idEncontrado)
                {
                    break;
                }
                index++;
            }

            // Same search over the deletions list, where a match also needs the table name, since
            // the list holds every table.
            int indexExclusao = 0;
            bool idExclusaoEncontrado = false;
            foreach (var registroExclusaoNaMemoria in arquivoExclusaoNaMemoria)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;

                ObterListasExclusaoStringParaReplicar(registroExclusaoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                string tabelaNaMemoria = listaValoresMemoria.Count > 0 ? listaValoresMemoria[0].ToUpper() : "";

                for (int i = 0; i < listaCamposMemoria.Count; i++)
                {
                    if (listaCamposMemoria[i] == "ID")
                    {
                        // Only the ID pair decides a match; the loop stops at it because later
                        // pairs can't change the result.
                        idExclusaoEncontrado = ((listaValoresMemoria[i] == idDestino) && (tabelaNaMemoria == tabela));
                        break;
                    }
                }

                if (idExclusaoEncontrado)
                {
                    break;
                }
                indexExclusao++;
            }

            // With an existing entry, the new change is folded into it instead of being added as a
            // second line.
            if (idEncontrado || idExclusaoEncontrado)
            {
                if (tipoOperacao == TiposOperacaoReplicacao.Insert)
                {
                    // A re-insert of a pending deletion cancels the deletion and is queued as an
                    // Update, so the row already present in the database is overwritten instead of
                    // inserted twice; an Insert that matches only a pending line changes nothing.
                    if (idExclusaoEncontrado)
                    {
                        arquivoExclusaoNaMemoria.RemoveAt(indexExclusao);
                        arquivoNaMemoria.Add(ObterStringRow(registro, TiposOperacaoReplicacao.Update, idDestino).ToString());
                    }
                }
                else
                if (tipoOperacao == TiposOperacaoReplicacao.Update)
                {
                    // An Update with only a pending deletion changes nothing, so the deletion
                    // still wins.
                    if (idEncontrado)
                    {
                        // A still-unapplied Insert keeps its Insert operation but takes the new
                        // values, so the record is still created as new.
                        if (tipoOperacaoNaMemoria == TiposOperacaoReplicacao.Insert.ToString().ToUpper())
                            arquivoNaMemoria[index] = ObterStringRow(registro, TiposOperacaoReplicacao.Insert, idDestino).ToString();
                        else  
                            arquivoNaMemoria[index] = ObterStringRow(registro, tipoOperacao, idDestino).ToString();                        
                    }
                }
                else
                if (tipoOperacao == TiposOperacaoReplicacao.Delete)
                {
                    // A Delete removes the pending line. If it was an Insert, the record never
                    // reached the database and nothing is queued; if it was an Update, a deletion
                    // is queued for the existing row.
                    if (idEncontrado)
                    {
                        arquivoNaMemoria.RemoveAt(index);
                        // Example: pending "Update ... ID 7" followed by Delete of 7 leaves no
                        // BICO line and adds "BICO<DIVISOR';'>ID<DIVISOR':'>7<DIVISOR';'>" to
                        // EXCLUSAO.
                        if (tipoOperacaoNaMemoria == TiposOperacaoReplicacao.Update.ToString().ToUpper())
                            arquivoExclusaoNaMemoria.Add(ObterStringRowExclusao(tabela, idDestino).ToString());
                    }
                }
            }
            else
            {
                // No earlier entry: deletions go to EXCLUSAO, inserts and updates become new lines
                // in the table's own list.
                if (tipoOperacao == TiposOperacaoReplicacao.Delete)
                    arquivoExclusaoNaMemoria.Add(ObterStringRowExclusao(tabela, idDestino).ToString());
                else
                    arquivoNaMemoria.Add(ObterStringRow(registro, tipoOperacao, idDestino).ToString());
            }

            // Written to _TEMP first, then the old file is deleted and the temp renamed, so a
            // complete copy exists at every step; ObterListStringDoArquivoTXT reads the temp name
            // when the main one is missing.
            File.WriteAllText(Path.Combine(caminhoArquivo, tabela + "_TEMP.txt"), Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, String.Join("\n", arquivoNaMemoria)));
            File.Delete(Path.Combine(caminhoArquivo, tabela + ".txt"));
            File.Move(Path.Combine(caminhoArquivo, tabela + "_TEMP.txt"), Path.Combine(caminhoArquivo, tabela + ".txt"));

            // EXCLUSAO is rewritten on every call, even when this change did not touch it.
            File.WriteAllText(Path.Combine(caminhoArquivo, "EXCLUSAO_TEMP.txt"), Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, String.Join("\n", arquivoExclusaoNaMemoria)));
            File.Delete(Path.Combine(caminhoArquivo, "EXCLUSAO.txt"));
            File.Move(Path.Combine(caminhoArquivo, "EXCLUSAO_TEMP.txt"), Path.Combine(caminhoArquivo, "EXCLUSAO.txt"));
        }


        /// <summary>
        /// Builds a pending-change line: operation, ID, then every column of the row in table
        /// order. A null registro gives a line with only the operation and ID.
        /// </summary>
        public static StringBuilder ObterStringRow(DataRow registro, TiposOperacaoReplicacao tipoOperacao, string idDestino)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(tipoOperacao.ToString() + "<DIVISOR';'>");
            sb.Append("ID<DIVISOR':'>" + idDestino + "<DIVISOR';'>");
            if (registro != null)
            {
                foreach (DataColumn c in registro.Table.Columns)
                {
                    // Field<object> gives null for DBNull, which is written as the text null; the
                    // ProcessarLinha methods skip that text except for the fields they allow to be
                    // null.
                    var valorCampo = registro.Field<object>(c);
                    if (valorCampo != null)
                        sb.Append(c.ColumnName + "<DIVISOR':'>" + valorCampo.ToString() + "<DIVISOR';'>");
                    else
                        sb.Append(c.ColumnName + "<DIVISOR':'>null<DIVISOR';'>");
                }
            }

            return sb;
        }

        /// <summary>
        /// Builds a deletion line with the table name in place of the operation, so the ID again
        /// parses to index 1.
        /// </summary>
        public static StringBuilder ObterStringRowExclusao(string tabela, string idDestino)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(tabela + "<DIVISOR';'>");
            sb.Append("ID<DIVISOR':'>" + idDestino + "<DIVISOR';'>");

            return sb;
        }

        /// <summary>
        /// Applies one line to the Bico with the ID in listaValores[1]: deletes it, or creates or
        /// updates it from the line's fields, then flushes.
        /// </summary>
        public static void ProcessarLinhaBicoTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria criteriaTanque = Sistema.Sessao.CreateCriteria<Bico>();
            // listaValores[1] is the ID because every line is built with the ID pair right after
            // the operation.
            criteriaTanque.Add(Restrictions.IdEq(Util.ToInt32(listaValores[1])));
            Bico tanque = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Bico>(Sistema.Sessao, criteriaTanque, 2);

            bool existe = (tanque != null);

            // The operation is compared case-insensitively; "DELETE" from ProcessarExclusaoTXT and
            // "Delete" from a stored line both match. Deleting a Bico that is absent does nothing.
            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Delete.ToString().ToUpper())
            {
                if (existe)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(tanque, TipoComandoBD.Delete));
            }
            else
            {
                if (tanque == null)
                    tanque = new Bico();

                for (int i = 0; i < listaValores.Count; i++)
                {
                    // The text null leaves the current value alone, except for the listed fields,
                    // where the switch below turns it into 0, no pump, no date or the default
                    // shift.
                    if (listaValores[i] == "null")
                    {
                        var lista = new List<string> { { "ATM_POSICAO_ABASTECIMENTO" }, { "BOMBA_ID" }, { "DAT_MOVIMENTO_EXCL" }, { "TURNO_ID_EXCL" }};
                        bool valorPodeSerNull = false;
                        foreach (var item in lista)
                        {
                            if (listaCampos[i] == item)
                            {
                                valorPodeSerNull = true;
                                break;
                            }
                        }
                        if (!valorPodeSerNull)
                            continue;
                    }

                    // Fields without a case here, such as TipoOpercao and ID, are ignored; the
                    // record's ID comes from the BICO_ID column.
                    switch (listaCampos[i])
                    {
                        
                        case "BICO_ID": tanque.Id = Util.ToInt32(listaValores[i]); break;
                        case "TANQUE_ID": tanque.Tanque = new Tanque() { Id = Util.ToInt32(listaValores[i]) }; break;
                        case "ENC_ABERTURA_LTS": tanque.EncerranteAberturaLitros = Util.ToDouble(listaValores[i]); break;
                        case "ENC_ABERTURA_VAL": tanque.EncerranteAberturaValor = Util.ToDouble(listaValores[i]); break;
                        case "PRECISAO_ENC": tanque.PrecisaoEncerrante = listaValores[i]; break;
                        case "ATM_PULSOS": tanque.AutomacaoPulsos = Util.ToDouble(listaValores[i]); break;
                        case "ATM_PONTO": tanque.AutomacaoPonto = listaValores[i]; break;
                        case "ATM_BICO": tanque.AutomacaoBico = Util.ToInt32(listaValores[i]); break;
                        case "ATM_BOMBA": tanque.AutomacaoBomba = listaValores[i]; break;
                        case "ATM_POSICAO_ABASTECIMENTO": tanque.AutomacaoPosicaoAbastecimento = (listaValores[i] == "null" ? 0 : Util.ToInt32(listaValores[i])); break;
                        case "ATM_COD_LEITOR": tanque.AutomacaoCodigoLeitor = listaValores[i]; break;
                        case "SN_BICO_FORA": tanque.BicoFora = (listaValores[i] == "S"); break;
                        case "SN_MUDANCA_PRECO": tanque.MudancaPreco = (listaValores[i] == "S"); break;
                        case "CASAS_CONVERSAO_LTS": tanque.CasasConversaoLitros = Util.ToInt32(listaValores[i]); break;
                        // A null or non-positive pump ID removes the pump link. Otherwise the link
                        // is replaced by an Id-only Bomba, but only when the ID changed, so an
                        // already loaded pump is kept.
                        case "BOMBA_ID":
                            int idBomba = (listaValores[i] == "null" ? 0 : Util.ToInt32(listaValores[i]));
                            if (idBomba <= 0) tanque.Bomba = null;
                            else
                            {
                                if ((tanque.Bomba == null) || (tanque.Bomba.Id != idBomba))
                                {
                                    tanque.Bomba = new Bomba() { Id = idBomba };
                                }
                            }
                            break;
                        case "DAT_MOVIMENTO_EXCL":
                            DateTime dataMovimentoDesativacao = (listaValores[i] == "null" ? DateTime.MinValue : Util.ToDateTime(listaValores[i]));
                            if (dataMovimentoDesativacao != DateTime.MinValue)
                            {
                                tanque.DataMovimentoDesativacao = dataMovimentoDesativacao;
                            }
                            else
                            {
                                tanque.DataMovimentoDesativacao = null;
                            }
                            break;
                        // A missing or zero shift becomes shift 1. Example:
                        // "TURNO_ID_EXCL<DIVISOR':'>null" with a deactivation date gives shift 1;
                        // without a date, the check after the loop clears it.
                        case "TURNO_ID_EXCL":
                            int turnoDesativacao = (listaValores[i] == "null" ? (int)0 : Util.ToInt16(listaValores[i]));
                            if (turnoDesativacao == 0) turnoDesativacao = 1;
                            tanque.TurnoDesativacao = (short)turnoDesativacao;
                            break;
                        case "TIPO_VENDA_ID": tanque.TipoVenda = Util.ToInt32(listaValores[i]); break;
                        case "COBERTURA_ID": tanque.Cobertura = new Cobertura() { Id = Util.ToInt32(listaValores[i]) }; break;
                    }
                }

                // A shift means nothing without a deactivation date, so it is cleared, including
                // the default 1 set above.
                if (!tanque.DataMovimentoDesativacao.HasValue)
                {
                    tanque.TurnoDesativacao = null;
                }

                // Save for a Bico not found, Update for a loaded one; both go through the DAO
                // command helper instead of the session directly.
                if (!existe)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(tanque, TipoComandoBD.Save));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(tanque, TipoComandoBD.Update));
            }

            // Flushes after every line so the next line, which may depend on this one, sees its
            // effect in the database.
            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Applies all deletions in four passes, children before parents: nozzles, then pumps,
        /// tanks and fuels. That way no row is deleted while another row still refers to it.
        /// </summary>
        public static void ProcessarExclusaoTXT(List<String> arquivoListString)
        {
            // The general parser is used, so listaValores[0] holds the table name and [1] the ID,
            // which is all a delete needs.
            foreach (var registroNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;

                ObterListasStringParaReplicar(registroNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                if (listaValoresMemoria.Count > 0 && listaValoresMemoria[0] == "BICO") ProcessarLinhaBicoTXT("DELETE", listaCamposMemoria, listaValoresMemoria);
            }

            // Every pass reads the whole list again and keeps only lines for its own table; lines
            // for other tables are ignored.
            foreach (var registroExclusaoNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;

                ObterListasStringParaReplicar(registroExclusaoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                if (listaValoresMemoria.Count > 0 && listaValoresMemoria[0] == "BOMBA") ProcessarLinhaBombaTXT("DELETE", listaCamposMemoria, listaValoresMemoria);
            }

            foreach (var registroExclusaoNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;

                ObterListasStringParaReplicar(registroExclusaoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                if (listaValoresMemoria.Count > 0 && listaValoresMemoria[0] == "TANQUE") ProcessarLinhaTanqueTXT("DELETE", listaCamposMemoria, listaValoresMemoria);
            }

            foreach (var registroExclusaoNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;

                ObterListasStringParaReplicar(registroExclusaoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                if (listaValoresMemoria.Count > 0 && listaValoresMemoria[0] == "COMBUSTIVEL") ProcessarLinhaCombustivelTXT("DELETE", listaCamposMemoria, listaValoresMemoria);
            }

        }

        /// <summary>
        /// Same pattern as the Bico method, but the Tanque is loaded with a plain UniqueResult and
        /// saved, updated or deleted directly through the session.
        /// </summary>
        public static void ProcessarLinhaTanqueTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria criteriaTanque = Sistema.Sessao.CreateCriteria<Tanque>();
            // The ID stays a string here, unlike the Bico lookup, which converts it with
            // Util.ToInt32.
            criteriaTanque.Add(Restrictions.IdEq(listaValores[1]));
            Tanque tanque = criteriaTanque.UniqueResult<Tanque>();

            bool existe = (tanque != null);

            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Delete.ToString().ToUpper())
            {
                if (existe)
                    Sistema.Sessao.Delete(tanque);
            }
            else
            {
                if (tanque == null)
                    tanque = new Tanque();

                // For the allowed fields, null becomes DateTime.MinValue for dates and 0 for
                // shifts instead of leaving the value unchanged.
                for (int i = 0; i < listaValores.Count; i++)
                {
                    if (listaValores[i] == "null")
                    {
                        var lista = new List<string> { { "SN_LEITURA_ESPECIFICA" }, { "DAT_MOVIMENTO_VIG" }, { "TURNO_ID_VIG" }, { "DAT_MOVIMENTO_EXCL" }, { "TURNO_ID_EXCL" }};
                        bool valorPodeSerNull = false;
                        foreach (var item in lista)
                        {
                            if (listaCampos[i] == item)
                            {
                                valorPodeSerNull = true;
                                break;
                            }
                        }
                        if (!valorPodeSerNull)
                            continue;
                    }

                    switch (listaCampos[i])
                    {
                        case "TANQUE_ID": tanque.Id = Util.ToInt32(listaValores[i]); break;
                        case "TIPO_TANQUE_ID": tanque.Tipo = new TipoTanque() { Id = Util.ToInt32(listaValores[i]) }; break;
                        case "COMBUSTIVEL_ID": tanque.Combustivel = new Combustivel() { Id = Util.ToInt32(listaValores[i]) }; break;
                        case "DAT_MOVIMENTO_VIG": tanque.DataInstalacao = (listaValores[i] == "null" ? DateTime.MinValue : Util.ToDateTime(listaValores[i])); break;
                        case "TURNO_ID_VIG": tanque.TurnoInstalacao = (listaValores[i] == "null" ? 0 : Util.ToInt32(listaValores[i])); break;
                        case "DAT_MOVIMENTO_EXCL": tanque.DataDesativacao = (listaValores[i] == "null" ? DateTime.MinValue : Util.ToDateTime(listaValores[i])); break;
                        case "TURNO_ID_EXCL": tanque.TurnoDesativacao = (listaValores[i] == "null" ? 0 : Util.ToInt32(listaValores[i])); break;
                    }
                }

                // A Tanque not found is saved as new with the ID set from TANQUE_ID; otherwise the
                // loaded one is updated.
                if (!existe)
                    Sistema.Sessao.Save(tanque);
                else
                    Sistema.Sessao.Update(tanque);
            }

            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Same pattern for Combustivel, with saves and deletes going through the DAO command
        /// helper as for Bico.
        /// </summary>
        public static void ProcessarLinhaCombustivelTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria criteriaCombustivel = Sistema.Sessao.CreateCriteria<Combustivel>();
            criteriaCombustivel.Add(Restrictions.IdEq(listaValores[1]));
            Combustivel combustivel = criteriaCombustivel.UniqueResult<Combustivel>();

            bool existe = (combustivel != null);

            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Delete.ToString().ToUpper())
            {
                if (existe)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(combustivel, TipoComandoBD.Delete));
            }
            else
            {
                if (combustivel == null)
                    combustivel = new Combustivel();

                for (int i = 0; i < listaValores.Count; i++)
                {
                    if (listaValores[i] == "null")
                    {
                        var lista = new List<string> { { "SN_LMC" }, { "COD_TICKET_TEF" } };
                        bool valorPodeSerNull = false;
                        foreach (var item in lista)
                        {
                            if (listaCampos[i] == item)
                            {
                                valorPodeSerNull = true;
                                break;
                            }
                        }
                        if (!valorPodeSerNull)
                            continue;
                    }

                    switch (listaCampos[i])
                    {
                        case "COMBUSTIVEL_ID": combustivel.Id = Util.ToInt32(listaValores[i]); break;
                        case "DESCRICAO": combustivel.Descricao = listaValores[i]; break;
                        case "ABREVIACAO": combustivel.Abreviacao = listaValores[i]; break;
                        case "CODNOME": combustivel.Codinome = listaValores[i]; break;
                        case "ORDEM": combustivel.Ordem = Util.ToInt32(listaValores[i]); break;
                        // LMC is true only when the value converts to 1; any other number gives
                        // false.
                        case "SN_LMC": combustivel.LMC = ((listaValores[i] == null ? 0 : Util.ToInt32(listaValores[i])) == 1); break;
                        case "SECRETARIA_FAZENDA":combustivel.SecretariaFazenda = Util.ToInt32(listaValores[i]); break;
                        case "COD_TICKETCAR": combustivel.CodigoTicketTefDiscado = Util.ToInt32(listaValores[i]); break;
                        case "FOLHAMATIC_EFISCAL_CI": combustivel.FolhamaticEFiscalCI = listaValores[i]; break;
                        case "CT": combustivel.CT = Util.ToInt32(listaValores[i]); break;
                        case "CTO": combustivel.CTO = Util.ToInt32(listaValores[i]); break;
                        case "TIPO_COMBUSTIVEL_ID": combustivel.Tipo = new TipoCombustivel() { Id = Util.ToInt32(listaValores[i]) }; break;
                        case "COD_TICKET_TEF": combustivel.CodigoTicketTefDedicado = listaValores[i] == null ? 0 : Util.ToInt32(listaValores[i]); break;
                        case "CODIGO_ANP": combustivel.CodigoANP = listaValores[i]; break;
                        case "CODIGO_NCM": combustivel.CodigoNCM = listaValores[i]; break;
                        case "CODIGO_CEST": combustivel.CodigoCEST = listaValores[i]; break;
                    }
                }

                if (!existe)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(combustivel, TipoComandoBD.Save));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sistema.Sessao, new ComandoBD(combustivel, TipoComandoBD.Update));
            }

            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Same pattern for Bomba; deletes and saves use the session directly, as for Tanque.
        /// </summary>
        public static void ProcessarLinhaBombaTXT(string tipoOperacao, List<string> listaCampos, List<string> listaValores)
        {
            ICriteria criteriaBomba = Sistema.Sessao.CreateCriteria<Bomba>();
            criteriaBomba.Add(Restrictions.IdEq(listaValores[1]));
            Bomba bomba = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Bomba>(Sistema.Sessao, criteriaBomba, 1);

            bool existe = (bomba != null);

            if (tipoOperacao.ToUpper() == TiposOperacaoReplicacao.Delete.ToString().ToUpper())
            {
                // Deleting a pump that is absent returns early, without the final flush.
                if (!existe)
                    return;
                Sistema.Sessao.Delete(bomba);
            }
            else
            {
                if (bomba == null)
                    bomba = new Bomba();

                for (int i = 0; i < listaValores.Count; i++)
                {
                    if (listaValores[i] == "null")
                    {
                        var lista = new List<string> { { "TIPO_MEDICAO" }, { "SN_ATIVO" } };
                        bool valorPodeSerNull = false;
                        foreach (var item in lista)
                        {
                            if (listaCampos[i] == item)
                            {
                                valorPodeSerNull = true;
                                break;
                            }
                        }
                        if (!valorPodeSerNull)
                            continue;
                    }

                    switch (listaCampos[i])
                    {
                        case "BOMBA_ID": bomba.Id = Util.ToInt32(listaValores[i]); break;
                        // NUM_SERIE, NOME_FABRICANTE and MODELO are cut to 50, 60 and 30
                        // characters; shorter values are kept whole.
                        case "NUM_SERIE": bomba.NumeroSerie = listaValores[i].Substring(0, listaValores[i].Length > 50 ? 50 : listaValores[i].Length); break;
                        case "NOME_FABRICANTE": bomba.NomeFabricante = listaValores[i].Substring(0, listaValores[i].Length > 60 ? 60 : listaValores[i].Length); break;
                        case "MODELO": bomba.Modelo = listaValores[i].Substring(0, listaValores[i].Length > 30 ? 30 : listaValores[i].Length); break;
                        case "TIPO_MEDICAO":
                            int tipoBomba = (listaValores[i] == null ? 0 : Util.ToInt32(listaValores[i]));
                            // Only 1 means electronic; every other value gives mechanical.
                            bomba.TipoMedicao = (tipoBomba == 1 ? TiposMedicaoBomba.Eletronica : TiposMedicaoBomba.Mecanica);
                            break;
                        // Active only for "S", ignoring case and surrounding spaces; the text null
                        // gives inactive.
                        case "SN_ATIVO": bomba.Ativa = (listaValores[i] != "null" ? listaValores[i].ToUpper().Trim() == "S" : false); break;

                    }
                }

                if (!existe)
                    Sistema.Sessao.Save(bomba);
                else
                    Sistema.Sessao.Update(bomba);
            }

            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Replays every stored change into the database, in the order fuels, tanks, pumps,
        /// nozzles, then deletions, so that rows referenced by Id-only links already exist when the
        /// rows that use them are saved.
        /// </summary>
        public static void ProcessarAlteracoesArmazenadasArquivosTXT()
        {
            // Files are read from and deleted in the executable's folder, the folder the caller is
            // expected to have used when writing them.
            string caminhoArquivo = Util.PastaExecutavel;

            // COMBUSTIVEL

            var arquivoListString = ObterListStringDoArquivoTXT("COMBUSTIVEL", caminhoArquivo);

            // listaValoresMemoria[0] is the stored operation, passed on so each line is inserted,
            // updated or deleted as recorded.
            foreach (var registroArquivoNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;
                ObterListasStringParaReplicar(registroArquivoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                ProcessarLinhaCombustivelTXT(listaValoresMemoria[0], listaCamposMemoria, listaValoresMemoria);
            }

            // Both names are deleted only after every line has been applied; if a line throws, the
            // files stay and the whole table is replayed next time.
            File.Delete(Path.Combine(caminhoArquivo, "COMBUSTIVEL.txt"));
            File.Delete(Path.Combine(caminhoArquivo, "COMBUSTIVEL_TEMP.txt"));

            // TANQUE

            arquivoListString = ObterListStringDoArquivoTXT("TANQUE", caminhoArquivo);

            foreach (var registroArquivoNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;
                ObterListasStringParaReplicar(registroArquivoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                ProcessarLinhaTanqueTXT(listaValoresMemoria[0], listaCamposMemoria, listaValoresMemoria);
            }

            File.Delete(Path.Combine(caminhoArquivo, "TANQUE.txt"));
            File.Delete(Path.Combine(caminhoArquivo, "TANQUE_TEMP.txt"));


            // BOMBA

            arquivoListString = ObterListStringDoArquivoTXT("BOMBA", caminhoArquivo);

            foreach (var registroArquivoNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;
                ObterListasStringParaReplicar(registroArquivoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                ProcessarLinhaBombaTXT(listaValoresMemoria[0], listaCamposMemoria, listaValoresMemoria);
            }


            File.Delete(Path.Combine(caminhoArquivo, "BOMBA.txt"));
            File.Delete(Path.Combine(caminhoArquivo, "BOMBA_TEMP.txt"));


            // BICO

            arquivoListString = ObterListStringDoArquivoTXT("BICO", caminhoArquivo);

            foreach (var registroArquivoNaMemoria in arquivoListString)
            {
                List<string> listaCamposMemoria;
                List<string> listaValoresMemoria;
                ObterListasStringParaReplicar(registroArquivoNaMemoria, out listaCamposMemoria, out listaValoresMemoria);
                ProcessarLinhaBicoTXT(listaValoresMemoria[0], listaCamposMemoria, listaValoresMemoria);
            }
                       
            File.Delete(Path.Combine(caminhoArquivo, "BICO.txt"));
            File.Delete(Path.Combine(caminhoArquivo, "BICO_TEMP.txt"));

            // EXCLUSAO

            arquivoListString = ObterListStringDoArquivoTXT("EXCLUSAO", caminhoArquivo);

            // Deletions run last, after all inserts and updates of every table.
            ProcessarExclusaoTXT(arquivoListString);
                         
            File.Delete(Path.Combine(caminhoArquivo, "EXCLUSAO.txt"));
            File.Delete(Path.Combine(caminhoArquivo, "EXCLUSAO_TEMP.txt"));
        }

        /// <summary>
        /// Builds a replication task marked "U" for the given key and table, stamped with the
        /// current time. The task comes back through tarefaReplicacao whether or not it was saved,
        /// so callers that pass false can save it in their own transaction.
        /// </summary>
        public static void AdicionarTarefaFilaReplicacao(string chavePrimaria, string nomeTabela, bool salvarTarefa, out TarefaReplicacao tarefaReplicacao)
        {
            tarefaReplicacao = new TarefaReplicacao();
            tarefaReplicacao.ChavePrimaria = chavePrimaria;
            tarefaReplicacao.DataHoraInclusao = DateTime.Now;
            tarefaReplicacao.Operacao = "U";
            tarefaReplicacao.Tabela = nomeTabela;
            // This save uses the DAO overload without a session argument, unlike
            // AtualizarUltimoIdReplicado.
            if (salvarTarefa)
                DAO.Salvar(tarefaReplicacao);
        }
        /// <summary>
        /// Shortcut that always saves the task and discards the created object.
        /// </summary>
        public static void AdicionarTarefaFilaReplicacao(string chavePrimaria, string nomeTabela)
        {
            TarefaReplicacao tarefaReplicacao;
            AdicionarTarefaFilaReplicacao(chavePrimaria, nomeTabela, true, out tarefaReplicacao);
        }
        #endregion
    }
}
