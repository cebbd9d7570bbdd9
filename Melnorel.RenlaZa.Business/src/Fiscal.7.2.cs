/*
 * Computes a per-row hash for tax-audit (PAF-ECF) records and keeps a per-table control record
 * holding a row count and an ID sum. GerarHashCodePAFECF uses reflection to join a configured list
 * of property values into one text and hashes it, caching the property list for each type. During
 * a transaction, AdicionarOperacaoAControleInclusoesExclusoesNaTransacaoPorThread collects
 * inserted and deleted IDs per thread and per table/date/ECF key. AtualizarControleAlteracaoDados
 * then folds those IDs into the stored encrypted "count|sum" value and clears them. The remaining
 * methods use stored version numbers and a terminal mark to decide whether hashes need refreshing
 * and to keep other terminals waiting while one terminal does it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.ControleVersao.PAFECF;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Reflection;

using NHibernate;
using NHibernate.Proxy;
using System.Threading;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        //Informações importantes: https://www3.confaz.fazenda.gov.br/SINIEF/PafEcf/HistoricoPafEcfBR.htm

        #region Rotinas para controle AtoCotepe/PR 31/2023

        public static int GerarHashCodePAFECF(object obj)
        {
            // Outside PAF-ECF states every object hashes to 0, so callers get no hash at all.
            if (!CacheDados.UFAdotaPAFECF) return 0;

            //Antes de prosseguir, descubrir os tipo do objeto (evitando sempre fazer o proxy do Nibernate)
            Type tipoObjeto;
            // An NHibernate proxy's runtime type is a generated subclass, so the persistent class
            // is used instead, and the property cache and table lookup see the mapped entity type.
            if (obj is INHibernateProxy) tipoObjeto = ((INHibernateProxy)obj).HibernateLazyInitializer.PersistentClass;
            else tipoObjeto = obj.GetType();

            //Recuperar as propriedades usadas para o modelo
            if (listaPropriedadesUsadasHashCodePorTipoDado == null) listaPropriedadesUsadasHashCodePorTipoDado = new Dictionary<Type, IEnumerable<PropertyInfo>>();

            // The filtered list follows the order of the configured names, not the declaration
            // order, and that order decides the position of each value in the hashed text.
            List<PropertyInfo> listaPropriedadesFiltradas;
            // The cache is a static dictionary without a lock, and entries are only added, never
            // replaced.
            if (listaPropriedadesUsadasHashCodePorTipoDado.ContainsKey(tipoObjeto)) listaPropriedadesFiltradas = listaPropriedadesUsadasHashCodePorTipoDado[tipoObjeto].ToList();
            else
            {
                InfoControleAlteracaoDadosTabela infoCADT = ObterInformacoesControleAlteracaoDadosTabela(tipoObjeto);
                // A type with no control info or no configured names returns 0 and is not cached,
                // so the lookup is repeated on every call for that type.
                if (infoCADT == null || Util.IsNullOrEmpty(infoCADT.NomesPropriedadesUsadasCalculoHashCodeLinhaTabela)) return 0;

                // Only public instance properties can match; a configured name with no such
                // property is silently skipped.
                IEnumerable<PropertyInfo> listaPropriedades = tipoObjeto.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();
                listaPropriedadesFiltradas = new List<PropertyInfo>();
                foreach (string nomePropriedade in infoCADT.NomesPropriedadesUsadasCalculoHashCodeLinhaTabela)
                {
                    foreach (PropertyInfo pi in listaPropriedades)
                    {
                        if (pi.Name == nomePropriedade)
                        {
                            listaPropriedadesFiltradas.Add(pi);
                            break;
                        }
                    }
                }
                // The list is cached even when it is empty, so later calls for this type return 0
                // from the next check without searching again.
                listaPropriedadesUsadasHashCodePorTipoDado.Add(tipoObjeto, listaPropriedadesFiltradas);
            }

            // Reached with an empty list when none of the configured names matched a property.
            if (Util.IsNullOrEmpty(listaPropriedadesFiltradas)) return 0;

            //Montar as partes a serem gerados os códigos
            string strParaHashCode = string.Empty;
            // The array is sized for every property, but collection properties are skipped below
            // and leave trailing null slots that no placeholder refers to.
            object[] valoresParaHashCode = new object[listaPropriedadesFiltradas.Count()];
            int j = 0;
            foreach (PropertyInfo pi in listaPropriedadesFiltradas)
            {
                Type tipoPropriedade = pi.PropertyType;
                bool isTipoString = tipoPropriedade == typeof(string);
                // Strings, primitives and any type that is not IEnumerable are hashed; collection
                // properties add nothing and do not advance j.
                if (isTipoString || tipoPropriedade.IsPrimitive || !typeof(System.Collections.IEnumerable).IsAssignableFrom(tipoPropriedade))
                {
                    object valor = null;
                    // Reference-type properties other than string are represented by their Id, so
                    // a related entity changes the hash only when it points to a different row. If
                    // the related object has no Id property, it counts as null.
                    if (!isTipoString && tipoPropriedade.IsClass)
                    {
                        //Quando é Classe (como CFOP, CST, Icms, Finalidade, etc), usar o valor do campo Id da Classe como o valor que deve fica no texto para gerar o código.
                        object valorClasse = pi.GetValue(obj, null);
                        if (valorClasse != null)
                        {
                            // The Id is looked up on the runtime type of the related object, which
                            // may itself be an NHibernate proxy.
                            PropertyInfo piId = valorClasse.GetType().GetProperty("Id"); //Existem algumas classes que não possuem a propriedade Id, mas usam outras como Nome.
                            if (piId != null) valor = piId.GetValue(valorClasse, null);
                        }
                    }
                    else
                    {
                        //Se for um valor primitivo (int, bool, etc) ou uma string, usar o valor contido no campo para gerar o código.
                        valor = pi.GetValue(obj, null);

                        // Normalising values gives them a fixed text form. For example, a decimal
                        // 12.3456 is rounded to 12.346 and formatted as "12.346" before
                        // Util.ObterApenasNumeros is applied; a DateTime keeps whole seconds.
                        if (valor != null)
                        {
                            // For a Nullable<T> property the boxed value is the underlying T, so
                            // the checks below test T.
                            if (tipoPropriedade.IsGenericType && tipoPropriedade.GetGenericTypeDefinition() == typeof(Nullable<>)) tipoPropriedade = tipoPropriedade.GetGenericArguments()[0];
                            // Enums enter the text as their numeric value rather than their name.
                            if (tipoPropriedade.IsEnum) valor = (int)valor;
                            else if (tipoPropriedade == typeof(DateTime)) valor = ((DateTime)valor).ToString("dd/MM/yyyy HH:mm:ss");
                            else if (tipoPropriedade == typeof(double)) valor = Util.ObterApenasNumeros(Math.Round((double)valor, 3).ToString("0.000"));
                            else if (tipoPropriedade == typeof(decimal)) valor = Util.ObterApenasNumeros(Math.Round((decimal)valor, 3).ToString("0.000"));
                        }
                    }

                    // Builds placeholders such as "{0}|{1}|", so two properties yield text like
                    // "15|#NULL#|" with a trailing separator.
                    strParaHashCode += "{" + j + "}|";
                    // Nulls become the marker "#NULL#" so that a missing value still takes a
                    // position in the text.
                    valoresParaHashCode[j] = valor != null ? valor : "#NULL#";
                    j++;
                }
            }

            // Whatever string.Format produces for the remaining values, such as strings and ints,
            // follows the current culture.
            string valorParaGerarHashCode = string.Format(strParaHashCode, valoresParaHashCode);

            //Gerar o código
            int hashCode = valorParaGerarHashCode.GetHashCode(); //HashCode de 32 bits isso é 8 caracteres HEX

            // The extra log records the exact text that was hashed, so a hash mismatch can be
            // traced field by field.
            if (Sistema.GerarLogsAdicionais)
            {
                //Descobrir o código usado na tabela
                PropertyInfo piId = obj.GetType().GetProperty("Id");
                int idNaTabela = 0;
                if (piId != null)
                {
                    // A missing or non-numeric Id is logged as whatever Util.ToInt32 returns for
                    // that text.
                    idNaTabela = Util.ToInt32((piId.GetValue(obj, null) ?? "").ToString());
                }
                if (Sistema.AtualizandoHashCodeObjeto) Util.GerarLog(TiposLog.Log, "Atualizando Hash Obj " + obj.GetType().ToString() + " Id: " + idNaTabela + " = " + valorParaGerarHashCode + " => " + hashCode);
                else Util.GerarLog(TiposLog.Log, "Calculando Hash Obj " + obj.GetType().ToString() + " Id: " + idNaTabela + " = " + valorParaGerarHashCode + " => " + hashCode);
            }

            return hashCode;
        }

        /// <summary>
        /// Used for tables with no date or ECF dimension; MinValue and null select the record with
        /// no ECF when the table has those properties.
        /// </summary>
        private static ControleAlteracaoDados RecuperarControleAlteracaoDados(ISession sessao, Type tipo)
        {
            return RecuperarControleAlteracaoDados(sessao, tipo, DateTime.MinValue, null);
        }

        /// <summary>
        /// Loads the single control record of a table, narrowed by date and ECF only when the
        /// table's info declares those properties.
        /// </summary>
        private static ControleAlteracaoDados RecuperarControleAlteracaoDados(ISession sessao, Type tipo, DateTime data, ECF ecf)
        {
            InfoControleAlteracaoDadosTabela infoCADT = ObterInformacoesControleAlteracaoDadosTabela(tipo);
            if (infoCADT == null) return null;
            ICriteria criteria = sessao.CreateCriteria<ControleAlteracaoDados>().Add(Restrictions.Eq("TabelaId", infoCADT.IdTabela));
            // The date is compared exactly, so callers pass the date part to match records saved
            // with Data = date.
            if (infoCADT.PropriedadeData != null) criteria.Add(Restrictions.Eq("Data", data));
            if (infoCADT.PropriedadeECF != null)
            {
                // Without a real ECF (null or Id 0), the record must have no ECF or ECF Id 0; the
                // two cases never mix.
                if (ecf != null && ecf.Id > 0) criteria.Add(Restrictions.Eq("ECF.Id", ecf.Id));
                else criteria.Add(Restrictions.Or(Restrictions.IsNull("ECF"), Restrictions.Eq("ECF.Id", 0)));
            }
            // The limit keeps UniqueResult from throwing if several rows match; one of them is
            // returned.
            criteria.SetMaxResults(1);
            return criteria.UniqueResult<ControleAlteracaoDados>();
        }

        /// <summary>
        /// Applies the same filters as RecuperarControleAlteracaoDados to a list already in memory
        /// and returns the first match or null.
        /// </summary>
        private static ControleAlteracaoDados encontrarControleAlteracaoDadosEmLista(List<ControleAlteracaoDados> controlesAlteracaoDados, Type tipo, DateTime data, ECF ecf)
        {
            if (Util.IsNullOrEmpty(controlesAlteracaoDados)) return null;

            InfoControleAlteracaoDadosTabela infoCADT = ObterInformacoesControleAlteracaoDadosTabela(tipo);
            if (infoCADT == null) return null;

            IEnumerable<ControleAlteracaoDados> cads = controlesAlteracaoDados.Where(c => c.TabelaId == infoCADT.IdTabela);
            // Unlike the key built when recording operations, this compares the full DateTime, so
            // a value with a time of day matches only an identical one.
            if(infoCADT.PropriedadeData != null) cads = cads.Where(c => c.Data == data);
            if (infoCADT.PropriedadeECF != null)
            {
                if (ecf != null && ecf.Id > 0) cads = cads.Where(c => c.ECF != null && c.ECF.Id == ecf.Id);
                else cads = cads.Where(c => c.ECF == null || c.ECF.Id == 0);
            }

            if (Util.IsNullOrEmpty(cads)) return null;

            return cads.First();
        }

        /// <summary>
        /// Guards the static per-thread dictionaries; each of the three methods below takes this
        /// lock to read or change them.
        /// </summary>
        private static readonly object bloqueioInclusoesExclusoesNaTransacaoPorThread = new object();

        /// <summary>
        /// Records one inserted or deleted ID for the current thread, grouped by table, day and
        /// ECF, until AtualizarControleAlteracaoDados applies it or the list is cleared.
        /// </summary>
        public static void AdicionarOperacaoAControleInclusoesExclusoesNaTransacaoPorThread(Type tipoDado, int idTabela, DateTime data, ECF ecf, TiposControleAlteracaoDados tipoOperacao, int id)
        {
            lock (bloqueioInclusoesExclusoesNaTransacaoPorThread)
            {
                // The dictionaries are static and keyed by managed thread id, so each thread builds
                // its own pending set; they are created under a lock.
                if (listaInclusoesExclusoesNaTransacaoPorThread == null) listaInclusoesExclusoesNaTransacaoPorThread = new Dictionary<int, Dictionary<string, ControleInclusoesExclusoesTransacao>>();

                int idThreadAtual = Thread.CurrentThread.ManagedThreadId;
                if (!listaInclusoesExclusoesNaTransacaoPorThread.ContainsKey(idThreadAtual)) listaInclusoesExclusoesNaTransacaoPorThread.Add(idThreadAtual, new Dictionary<string, ControleInclusoesExclusoesTransacao>());

                // The key uses only the day and the ECF Id, so all operations on table 7 for ECF 3
                // on one day share one entry "7|<day>|3"; a null ECF and ECF Id 0 share one entry.
                string chaveControleInclusoesExclusoes = string.Format("{0}|{1:dd/MM/yyyy}|{2}", idTabela, data.Date, ecf != null ? ecf.Id : 0);
                if (!listaInclusoesExclusoesNaTransacaoPorThread[idThreadAtual].ContainsKey(chaveControleInclusoesExclusoes))
                {
                    // TipoDado and ECF come from the first call for a key; later calls with the
                    // same key only add IDs.
                    listaInclusoesExclusoesNaTransacaoPorThread[idThreadAtual].Add(chaveControleInclusoesExclusoes, new ControleInclusoesExclusoesTransacao()
                    {
                        TipoDado = tipoDado,
                        IdTabela = idTabela,
                        Data = data.Date,
                        ECF = ecf
                    });
                }

                // Operation types other than Inclusao and Exclusao create the entry but add no ID.
                // Repeated IDs are added again and counted again.
                if (tipoOperacao == TiposControleAlteracaoDados.Inclusao) listaInclusoesExclusoesNaTransacaoPorThread[idThreadAtual][chaveControleInclusoesExclusoes].IdsIncluidos.Add(id);
                else if (tipoOperacao == TiposControleAlteracaoDados.Exclusao) listaInclusoesExclusoesNaTransacaoPorThread[idThreadAtual][chaveControleInclusoesExclusoes].IdsExcluidos.Add(id);
            }
        }

        /// <summary>
        /// Empties the current thread's pending operations without applying them; the thread's
        /// entry stays in the outer dictionary.
        /// </summary>
        public static void LimparControleInclusoesExclusoesNaTransacaoPorThread()
        {
            // The null check runs outside the lock; the dictionary is only ever created, never set
            // back to null.
            if (listaInclusoesExclusoesNaTransacaoPorThread == null) return;

            int idThreadAtual = Thread.CurrentThread.ManagedThreadId;
            lock (bloqueioInclusoesExclusoesNaTransacaoPorThread)
                if (listaInclusoesExclusoesNaTransacaoPorThread.ContainsKey(idThreadAtual)) listaInclusoesExclusoesNaTransacaoPorThread[idThreadAtual].Clear();
        }

        /// <summary>
        /// Applies the current thread's pending operations to their control records through the
        /// given session and then empties them.
        /// </summary>
        public static void AtualizarControleAlteracaoDados(ISession sessao)
        {
            if (!CacheDados.UFAdotaPAFECF) return;

            int idThreadAtual = Thread.CurrentThread.ManagedThreadId;
            Dictionary<string, ControleInclusoesExclusoesTransacao> itensThreadAtual;
            // Only the lookup is locked. The thread's own inner dictionary is then read outside
            // the lock, while other threads use their own entries.
            lock (bloqueioInclusoesExclusoesNaTransacaoPorThread)
                if (listaInclusoesExclusoesNaTransacaoPorThread == null || !listaInclusoesExclusoesNaTransacaoPorThread.TryGetValue(idThreadAtual, out itensThreadAtual)) return;

            foreach (var itens in itensThreadAtual.Values)
            {
                // The date passed is the day already stored with the pending entry.
                ControleAlteracaoDados cad = RecuperarControleAlteracaoDados(sessao, itens.TipoDado, itens.Data.Date, itens.ECF);
                long qtde = 0;
                long hashCode = 0;

                if (cad == null)
                {
                    //Se a quantidade de itens incluídos for zero, não tem porque manter um controle de alterações.
                    if (itens.IdsIncluidos.Count <= 0) continue;

                    cad = new ControleAlteracaoDados();
                    cad.TabelaId = itens.IdTabela;
                    // A MinValue date leaves Data unset on the new record, and an ECF without a
                    // positive Id leaves ECF unset, which matches how these records are looked up.
                    if (itens.Data != DateTime.MinValue) cad.Data = itens.Data.Date;
                    if (itens.ECF != null && itens.ECF.Id > 0) cad.ECF = itens.ECF;
                }
                else
                {
                    string valorDesCriptografado = string.Empty;
                    if (!Util.IsNullOrTrimEmpty(cad.HashCodeConteudoTabela))
                    {
                        valorDesCriptografado = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, cad.HashCodeConteudoTabela);

                        // A decrypted value that is not exactly "count|sum" leaves both at 0, so
                        // the totals restart from this transaction's changes.
                        if (valorDesCriptografado.IndexOf('|') > -1)
                        {
                            string[] valores = valorDesCriptografado.Split('|');
                            if (valores.Length == 2)
                            {
                                qtde = Util.ToInt64(valores[0]);
                                hashCode = Util.ToInt64(valores[1]);
                            }
                        }
                    }
                }

                // Worked example: stored "10|500", inserted IDs 7 and 8, deleted ID 3 gives count
                // 10+2-1 = 11 and sum 500+15-3 = 512.
                qtde += itens.IdsIncluidos.Count;
                qtde -= itens.IdsExcluidos.Count;

                // IDs are widened to Int64 before summing, so a sum of many large int IDs does not
                // overflow int.
                hashCode += itens.IdsIncluidos.ConvertAll<Int64>(i => i).Sum();
                hashCode -= itens.IdsExcluidos.ConvertAll<Int64>(i => i).Sum();

                string valorCriptografar = string.Format("{0}|{1}", qtde, hashCode);
                cad.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, valorCriptografar);

                // SaveOrUpdate only schedules the record in the session; it is written to the
                // database when the session flushes.
                sessao.SaveOrUpdate(cad);
            }
            // If any step above throws, this is not reached and the pending operations remain for
            // the thread.
            LimparControleInclusoesExclusoesNaTransacaoPorThread();
        }

        public static bool VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes tipoAtualizacao)
        {
            int idTabelaAtualizacaoHashCodeTotalNecessaria;
            return VerificarNecessidadeAtualizarHashCodesPAFECF(tipoAtualizacao, out idTabelaAtualizacaoHashCodeTotalNecessaria);
        }
        
        public static bool VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes tipoAtualizacao, out int idTabelaAtualizacaoHashCodeTotalNecessaria)
        {
            idTabelaAtualizacaoHashCodeTotalNecessaria = 0;
            //Não realizar o tratamento em aplicativos que não são o Caixa Fácil em sua instalação normal.
            if (!CacheDados.UFAdotaPAFECF || CacheDados.ExecutandoAplicativoPDA) return false;

            //Verificar se o banco de dados está na última versão...
            string versaoAtualBanco;
            Version versaoBaseParaAtualizacao;
            if (tipoAtualizacao == TiposAtualizacaoHashCodes.HashCodeTotalTabelas)
            {
                versaoAtualBanco = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.VersaoComHashCodesHistoricoAtualizadasBancoDados);
                versaoBaseParaAtualizacao = new Version("4.4.0.3");
            }
            else
            {
                versaoAtualBanco = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.VersaoComHashCodesRegistrosAtualizadosBancoDados);
                versaoBaseParaAtualizacao = new Version("4.1.5.0");
            }
            if (!Util.IsNullOrTrimEmpty(versaoAtualBanco) && versaoAtualBanco.IndexOf(".") > -1)
            {
                // A value that contains a dot but is not a valid version makes the Version
                // constructor throw instead of returning.
                Version versaoBanco = new Version(versaoAtualBanco);
                if (versaoBanco >= versaoBaseParaAtualizacao)
                {
                    //Verificar se os hashcodes foram criados...
                    if (tipoAtualizacao == TiposAtualizacaoHashCodes.HashCodeTotalTabelas && versaoBanco < new Version("6.2.1.60"))
                    {
                        idTabelaAtualizacaoHashCodeTotalNecessaria = 23;
                        return true;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true and shows a message only when the stored terminal number is positive and
        /// differs from this terminal. Zero, empty or unparsable values, or this terminal's own
        /// mark, return false.
        /// </summary>
        public static bool VerificarOutraEstacaoProcessandoAtualizacaoHashCodesTotaisTabelasPAFECF()
        {
            short estacaoAtualizandoHashCodeTotalTabelas = Util.ToInt16(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.PersonalizarReducaoZCalcularHashCodePAFECFRegistrosTabelas));
            if (estacaoAtualizandoHashCodeTotalTabelas > 0 && estacaoAtualizandoHashCodeTotalTabelas != Sistema.NumeroTerminal)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O banco de dados está sendo atualizado pelo PDV {0}.\r\n\r\nPara usar o sistema, é necessário aguardar o término dessa atualização.", estacaoAtualizandoHashCodeTotalTabelas), TiposMensagem.InformacaoOK);
                return true;
            }
            return false;
        }

        //Processo criado para evitar que usuário tenha que ficar o dia inteiro para atualizar os códigos Totais de Tabelas...
        public static void TratarPreenchimentoHashCodesTotaisTabelasPAFECF()
        {
            // Runs the table-total hash update at most once per need: the check fails after the
            // version is recorded at the end, as long as Sistema.Versao is at least 6.2.1.60.
            int idTabelaAtualizacaoHashCodeTotalNecessaria = 0;
            if (!VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodeTotalTabelas, out idTabelaAtualizacaoHashCodeTotalNecessaria)) return;

            // Stores this terminal's number so that
            // VerificarOutraEstacaoProcessandoAtualizacaoHashCodesTotaisTabelasPAFECF returns true
            // on other terminals until the finally block clears it.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.PersonalizarReducaoZCalcularHashCodePAFECFRegistrosTabelas, Sistema.NumeroTerminal.ToString());

            try
            {
                int qtdeLinhasAtualizar = 0;
                bool retornoAtualizacao;
                // The table ID from the version check is passed by reference, so the update starts
                // from the table that check selected.
                AtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodeTotalTabelas, true, ref idTabelaAtualizacaoHashCodeTotalNecessaria, 0, ref qtdeLinhasAtualizar, out retornoAtualizacao);

                Sistema.Sessao.Clear();

                // Stores the running version with four components, which the next call to
                // VerificarNecessidadeAtualizarHashCodesPAFECF compares with the base versions.
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.VersaoComHashCodesHistoricoAtualizadasBancoDados, Sistema.Versao.ToString(4));
            }
            finally
            {
                // The version is recorded first and the terminal mark removed last; the mark is
                // removed even when the process fails, so other terminals do not keep waiting.
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.PersonalizarReducaoZCalcularHashCodePAFECFRegistrosTabelas, string.Empty);
            }
        }

        #endregion
    }
}
