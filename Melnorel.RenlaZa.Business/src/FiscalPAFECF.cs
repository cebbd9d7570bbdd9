/*
 * Computes integrity codes for persisted objects and keeps, per table, an encrypted running count
 * and sum of the ids of rows that were inserted or removed. GerarHashCodePAFECF reads the
 * properties named in a type's control info and turns each value into text. It joins those values
 * with pipes and hashes the result, caching the chosen properties per type. During a transaction,
 * AdicionarOperacao... records ids per thread under a key of table, date and ECF;
 * AtualizarControleAlteracaoDados then folds them into the stored "count|sum", saves the result
 * through the session and clears the thread's records. The version checks decide whether stored
 * codes must be rebuilt, and TratarPreenchimento... registers this terminal as the one rebuilding,
 * runs the rebuild, records the version and then releases the registration.
 */
using NHibernate;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
	public partial class Fiscal
	{
		// Métodos públicos
		public static int GerarHashCodePAFECF(object obj)
		{
			// When CacheDados.UFAdotaPAFECF is false, every object gets 0, the same value returned
			// for a type with no configured properties.
			if (!CacheDados.UFAdotaPAFECF)
				return 0;
			Type tipo;
			List<PropertyInfo> propertiesHashCode = null;
			// A proxy's runtime type is a generated subclass, so the persistent class is read from
			// its lazy initializer; this keeps the cache key and the control-info lookup the same
			// for proxied and fully loaded instances.
			if (obj is NHibernate.Proxy.INHibernateProxy)
			{
				var proxy = (NHibernate.Proxy.INHibernateProxy)obj;
				var initializer = proxy.HibernateLazyInitializer;
				tipo = initializer.PersistentClass;
			}
			else
				tipo = obj.GetType();
			if (listaPropriedadesUsadasHashCodePorTipoDado == null)
				listaPropriedadesUsadasHashCodePorTipoDado = new Dictionary<Type, IEnumerable<PropertyInfo>>();
			// A type without control info is never added to the cache, so its control info is
			// looked up again on every call.
			if (listaPropriedadesUsadasHashCodePorTipoDado.ContainsKey(tipo))
				propertiesHashCode = listaPropriedadesUsadasHashCodePorTipoDado[tipo].ToList();
			else
			{
				var infoCADT = ObterInformacoesControleAlteracaoDadosTabela(tipo);
				if (infoCADT == null || infoCADT.NomesPropriedadesUsadasCalculoHashCodeLinhaTabela.IsNullOrEmpty())
					return 0;
				var allProperties = tipo.GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>();
				propertiesHashCode = new List<PropertyInfo>();
				// Properties are kept in the order the names are listed, not in reflection order,
				// so that list's order fixes the joined text and the hash; names with no public
				// instance property are dropped without notice.
				foreach (var propertyName in infoCADT.NomesPropriedadesUsadasCalculoHashCodeLinhaTabela)
					foreach (var property in allProperties)
						if (property.Name == propertyName)
						{
							propertiesHashCode.Add(property);
							break;
						}
				listaPropriedadesUsadasHashCodePorTipoDado.Add(tipo, propertiesHashCode);
			}
			// A type whose names matched nothing is cached with an empty list and from then on
			// always hashes to 0.
			if (propertiesHashCode.IsNullOrEmpty())
				return 0;
			string infoHashCode = string.Empty;
			object[] valoresPropertiesHashCode = new object[propertiesHashCode.Count()];
			int nProperty = 0;
			foreach (var propertyInfo in propertiesHashCode)
			{
				var propertyInfoType = propertyInfo.PropertyType;
				bool isStringType = (propertyInfoType == typeof(string));
				// Collections other than string are skipped and take no slot, so the format
				// placeholders stay contiguous.
				if (!isStringType && !propertyInfoType.IsPrimitive &&
					(typeof(IEnumerable).IsAssignableFrom(propertyInfoType)))
					continue;
				object vProperty = null;
				// A reference-type property other than string contributes the value of its own Id
				// property, so a related entity is represented by its key; a null reference or one
				// with no Id ends up as #NULL#.
				if (!isStringType && propertyInfoType.IsClass)
				{
					var objProperty = propertyInfo.GetValue(obj, null);
					if (objProperty != null)
					{
						var inntIdProperty = objProperty.GetType().GetProperty("Id");
						if (inntIdProperty != null)
							vProperty = inntIdProperty.GetValue(objProperty, null);
					}
				}
				else
				{
					vProperty = propertyInfo.GetValue(obj, null);
					if (vProperty != null)
					{
						// Nullable<T> is unwrapped so that nullable enums, dates and numbers get
						// the same formatting as the plain types.
						if (propertyInfoType.IsGenericType &&
							propertyInfoType.GetGenericTypeDefinition() == typeof(Nullable<>))
							propertyInfoType = propertyInfoType.GetGenericArguments()[0];
						if (propertyInfoType.IsEnum)
						{
							// An enum is stored as its int value rather than its name.
							var nEnum = (int)vProperty;
							vProperty = nEnum;
						}
						else if (propertyInfoType == typeof(DateTime))
						{
							// Dates are written day-month-year with seconds, so milliseconds don't
							// change the hash.
							vProperty = ((DateTime)vProperty).ToString("dd/MM/yyyy HH:mm:ss");
						}
						else if (propertyInfoType == typeof(double))
						{
							// The value is rounded to three decimals, formatted with three decimal
							// places and passed through ObterApenasNumeros; 12.3456 becomes 12.346
							// before that call.
							vProperty = Math.Round((double)vProperty, 3).ToString("0.000").ObterApenasNumeros();
						}
						else if (propertyInfoType == typeof(decimal))
						{
							vProperty = Math.Round((decimal)vProperty, 3).ToString("0.000").ObterApenasNumeros();
						}
					}
				}
				// Builds a composite format such as "{0}|{1}|{2}|", one slot per kept property;
				// values 5, null and "ABC" give "5|#NULL#|ABC|".
				infoHashCode += "{" + nProperty + "}|";
				// The marker keeps a null apart from an empty string in the joined text.
				valoresPropertiesHashCode[nProperty] = vProperty ?? "#NULL#";
				nProperty++;
			}
			var stringHashCode = string.Format(infoHashCode, valoresPropertiesHashCode);
			// The returned code is the .NET string hash of the joined text.
			var hashCode = stringHashCode.GetHashCode();
			if (Sistema.GerarLogsAdicionais)
			{
				var inntId = obj.GetType().GetProperty("Id");
				int nId = 0;
				if (inntId != null)
					nId = (inntId.GetValue(obj, null) ?? "").ToString().ToInt32();
				if (Sistema.AtualizandoHashCodeObjeto)
					Util.GerarLog(TiposLog.Normal, "Atualizando Hash Obj " + obj.GetType().ToString() + " Id: " + nId + " = " + stringHashCode + " => " +
						hashCode);
				else
					Util.GerarLog(TiposLog.Normal, "Calculando Hash Obj " + obj.GetType().ToString() + " Id: " + nId + " = " + stringHashCode + " => " +
						hashCode);
			}
			return hashCode;
		}
		// Métodos privados
		private static ControleAlteracaoDados RecuperarControleAlteracaoDados(ISession sessao, Type tipo)
		{
			// Uses DateTime.MinValue and no ECF, so the date filter, if the table has one, matches
			// MinValue and the ECF filter matches the row without an ECF.
			return RecuperarControleAlteracaoDados(sessao, tipo, DateTime.MinValue, null);
		}
		/// <summary>
		/// Filters by table id, and by date and ECF only when the table's control info defines
		/// those properties; with no ECF or ECF Id 0 it matches rows whose ECF is null or has Id 0.
		/// </summary>
		private static ControleAlteracaoDados RecuperarControleAlteracaoDados(ISession sessao, Type tipo, DateTime data, Data.ECF ecf)
		{
			var infoCADT = ObterInformacoesControleAlteracaoDadosTabela(tipo);
			if (infoCADT == null)
				return null;
			var criteria = sessao.CreateCriteria<ControleAlteracaoDados>()
				.Add(NHibernate.Criterion.Restrictions.Eq("TabelaId", infoCADT.IdTabela));
			// The date must match exactly, so callers pass only the date part.
			if (infoCADT.PropriedadeData != null)
				criteria.Add(NHibernate.Criterion.Restrictions.Eq("Data", data));
			if (infoCADT.PropriedadeECF != null)
			{
				if (ecf != null && ecf.Id > 0)
					criteria.Add(NHibernate.Criterion.Restrictions.Eq("ECF.Id", ecf.Id));
				else
					criteria.Add(NHibernate.Criterion.Restrictions.Or(NHibernate.Criterion.Restrictions.IsNull("ECF"),
						NHibernate.Criterion.Restrictions.Eq("ECF.Id", 0)));
			}
			// Limiting to one row keeps UniqueResult from throwing when duplicate control rows
			// exist.
			criteria.SetMaxResults(1);
			return criteria.UniqueResult<ControleAlteracaoDados>();
		}
		/// <summary>
		/// Applies the same matching rules as the query to a list already in memory and returns the
		/// first match, or null for an empty list or no match.
		/// </summary>
		private static ControleAlteracaoDados encontrarControleAlteracaoDadosEmLista(List<ControleAlteracaoDados> controlesAlteracaoDados, Type tipo, DateTime data, Data.ECF ecf = null)
		{
			if (controlesAlteracaoDados.IsNullOrEmpty())
				return null;
			var infoCADT = ObterInformacoesControleAlteracaoDadosTabela(tipo);
			if (infoCADT == null)
				return null;
			var lRetorno = controlesAlteracaoDados.Where(c => c.TabelaId == infoCADT.IdTabela);
			if (infoCADT.PropriedadeData != null)
				lRetorno = lRetorno.Where(c => c.Data == data);
			if (infoCADT.PropriedadeECF != null)
			{
				if (ecf != null && ecf.Id > 0)
					lRetorno = lRetorno.Where(c => c.ECF != null && c.ECF.Id == ecf.Id);
				else
					lRetorno = lRetorno.Where(c => c.ECF == null || c.ECF.Id == 0);
			}
            if (lRetorno.IsNullOrEmpty()) return null;
			return lRetorno.First();
		}
		// Métodos para Controlar Inclusões e Exclusões em transação
		private static readonly object bloqueioInclusoesExclusoesNaTransacaoPorThread = new object();
		public static void AdicionarOperacaoAControleInclusoesExclusoesNaTransacaoPorThread(Type tipoDado, int idTabela, DateTime data, Data.ECF ecf,
			TiposControleAlteracaoDados tipoOperacao, int id)
		{
			lock (bloqueioInclusoesExclusoesNaTransacaoPorThread)
			{
				// Records are kept per managed thread id, then per table|date|ECF key, so concurrent
				// transactions on different threads don't mix their ids; the shared dictionary is
				// written under a lock.
				if (listaInclusoesExclusoesNaTransacaoPorThread == null)
					listaInclusoesExclusoesNaTransacaoPorThread = new Dictionary<int, Dictionary<string, ControleInclusoesExclusoesTransacao>>();
				var thisThreadManagedId = System.Threading.Thread.CurrentThread.ManagedThreadId;
				if (!listaInclusoesExclusoesNaTransacaoPorThread.ContainsKey(thisThreadManagedId))
					listaInclusoesExclusoesNaTransacaoPorThread.Add(thisThreadManagedId, new Dictionary<string, ControleInclusoesExclusoesTransacao>());
				// For table 7 and ECF 3, the key is "7|" plus the date with its time dropped plus
				// "|3", so all operations of one day share an entry; without an ECF the last part is
				// 0.
				var ref_ = String.Format("{0}|{1:dd/MM/yyyy}|{2}", idTabela, data.Date, (ecf != null ? ecf.Id : 0));
				if (!listaInclusoesExclusoesNaTransacaoPorThread[thisThreadManagedId].ContainsKey(ref_))
					listaInclusoesExclusoesNaTransacaoPorThread[thisThreadManagedId].Add(ref_, new ControleInclusoesExclusoesTransacao()
					{
						TipoDado = tipoDado,
						IdTabela = idTabela,
						Data = data.Date,
						ECF = ecf
					});
				// Operation types other than insertion and exclusion add no id, but the entry created
				// above stays.
				if (tipoOperacao == TiposControleAlteracaoDados.Insercao)
					listaInclusoesExclusoesNaTransacaoPorThread[thisThreadManagedId][ref_].IdsIncluidos.Add(id);
				else if (tipoOperacao == TiposControleAlteracaoDados.Exclusao)
					listaInclusoesExclusoesNaTransacaoPorThread[thisThreadManagedId][ref_].IdsExcluidos.Add(id);
			}
		}
		/// <summary>
		/// Empties only the current thread's entries and keeps its inner dictionary for reuse.
		/// </summary>
		public static void LimparControleInclusoesExclusoesNaTransacaoPorThread()
		{
			if (listaInclusoesExclusoesNaTransacaoPorThread == null)
				return;
			var thisThreadManagedId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			lock (bloqueioInclusoesExclusoesNaTransacaoPorThread)
				if (listaInclusoesExclusoesNaTransacaoPorThread.ContainsKey(thisThreadManagedId))
					listaInclusoesExclusoesNaTransacaoPorThread[thisThreadManagedId].Clear();
		}
		public static void AtualizarControleAlteracaoDados(ISession sessao)
		{
			if (!CacheDados.UFAdotaPAFECF)
				return;
			var thisThreadManagedId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			Dictionary<string, ControleInclusoesExclusoesTransacao> controlesThread;
			lock (bloqueioInclusoesExclusoesNaTransacaoPorThread)
				if (listaInclusoesExclusoesNaTransacaoPorThread == null ||
					!listaInclusoesExclusoesNaTransacaoPorThread.TryGetValue(thisThreadManagedId, out controlesThread))
					return;
			foreach (var cis in controlesThread.Values)
			{
				// The lookup uses the date part and the ECF, and the query filters on them only
				// when the table defines those properties.
				var controleAlteracaoDados = RecuperarControleAlteracaoDados(sessao, cis.TipoDado, cis.Data.Date, cis.ECF);
				long total = 0, soma = 0;
				if (controleAlteracaoDados == null)
				{
					// With no stored row and no insertions there is nothing to store, so
					// exclusions alone never create a row.
					if (cis.IdsIncluidos.Count <= 0)
						continue;
					controleAlteracaoDados = new ControleAlteracaoDados();
					controleAlteracaoDados.TabelaId = cis.IdTabela;
					// DateTime.MinValue means the table has no date, so Data is left unset.
					if (cis.Data != DateTime.MinValue)
						controleAlteracaoDados.Data = cis.Data.Date;
					if (cis.ECF != null && cis.ECF.Id > 0)
						controleAlteracaoDados.ECF = cis.ECF;
				}
				else
				{
					string infoHashCodeDescriptografado = string.Empty;
					if (!controleAlteracaoDados.HashCodeConteudoTabela.IsNullOrTrimEmpty())
					{
						// The decrypted text has the form "total|soma"; any other shape leaves
						// both at 0, so the totals restart from this transaction's changes.
						infoHashCodeDescriptografado = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, controleAlteracaoDados.HashCodeConteudoTabela);
						var indSplit = infoHashCodeDescriptografado.IndexOf('|');
						if (indSplit > -1)
						{
							var valores = infoHashCodeDescriptografado.Split('|');
							if (valores.Length == 2)
							{
								total = valores[0].ToInt64();
								soma = valores[1].ToInt64();
							}
						}
					}
				}
				// With stored "10|550", inserted ids 20 and 21 and excluded id 5: total = 10+2-1 =
				// 11 and soma = 550+41-5 = 586, saved encrypted as "11|586".
				total += cis.IdsIncluidos.Count;
				total -= cis.IdsExcluidos.Count;
				// The ids are widened to long before summing, so the sum of many int ids doesn't
				// overflow int.
				soma += cis.IdsIncluidos.ConvertAll(new Converter<int, long>(i => i)).Sum();
				soma -= cis.IdsExcluidos.ConvertAll(new Converter<int, long>(i => i)).Sum();
				var infoHashCodeDescriptografadoAtualizado = String.Format("{0}|{1}", total, soma);
				controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, infoHashCodeDescriptografadoAtualizado);
				sessao.SaveOrUpdate(controleAlteracaoDados);
			}
			// Records are cleared only after every entry is saved; if SaveOrUpdate throws, this
			// thread keeps them.
			LimparControleInclusoesExclusoesNaTransacaoPorThread();
		}
		public static bool VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes tipoAtualizacao)
		{
			List<int> idsTabelaAtualizacaoHashCodeTotalNecessaria;
			return VerificarNecessidadeAtualizarHashCodesPAFECF(tipoAtualizacao, out idsTabelaAtualizacaoHashCodeTotalNecessaria);
		}
		public static bool VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes tipoAtualizacao, out List<int> idsTabelaAtualizacaoHashCodeTotalNecessaria)
		{
			idsTabelaAtualizacaoHashCodeTotalNecessaria = new List<int>();
			// On PDA or when the flag is off, the result is false with an empty list.
			if (!CacheDados.UFAdotaPAFECF || CacheDados.ExecutandoAplicativoPDA)
				return false;
			string infoVersaoAtualizacaoHashCodes;
			Version versaoMinima;
			if (tipoAtualizacao == TiposAtualizacaoHashCodes.HashCodePAFECF)
			{
				infoVersaoAtualizacaoHashCodes = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.Versao_AtualizacaoHashCodesPAFECF);
				versaoMinima = new Version("4.4.0.3");
			}
			else
			{
				infoVersaoAtualizacaoHashCodes = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.Versao_AtualizacaoHashCodesTotaisTabelasPAFECF);
				versaoMinima = new Version("6.20.0.0");
			}
			if (!infoVersaoAtualizacaoHashCodes.IsNullOrTrimEmpty())
			{
				if (infoVersaoAtualizacaoHashCodes.IndexOf(".") > -1)
				{
					var versaoAtualizacaoHashCodes = new Version(infoVersaoAtualizacaoHashCodes);
					if (versaoAtualizacaoHashCodes >= versaoMinima)
					{
						if (tipoAtualizacao == TiposAtualizacaoHashCodes.HashCodePAFECF)
						{
							if (versaoAtualizacaoHashCodes < new Version("6.2.1.60"))
								idsTabelaAtualizacaoHashCodeTotalNecessaria.Add(23);
							if (versaoAtualizacaoHashCodes < new Version("6.20.0.0"))
								idsTabelaAtualizacaoHashCodeTotalNecessaria.Add(34);
							if (!idsTabelaAtualizacaoHashCodeTotalNecessaria.IsNullOrEmpty())
								return true;
						}
						// Otherwise the stored version is current enough and no rebuild is needed.
						return false;
					}
				}
			}
			// An empty list with true tells the caller to rebuild everything.
			return true;
		}
		/// <summary>
		/// Returns true, after showing a message, only when a positive terminal number other than
		/// this terminal's is registered; an empty value, zero or this terminal's own number gives
		/// false.
		/// </summary>
		public static bool VerificarOutraEstacaoProcessandoAtualizacaoHashCodesTotaisTabelasPAFECF()
		{
			var NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF =
				Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF).ToInt16();
			if (NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF > 0 &&
				NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF != Sistema.NumeroTerminal)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format(
					"O banco de dados está sendo atualizado pelo PDV {0}.\r\n\r\n" +
					"Para usar o sistema, é necessário aguardar o término dessa atualização.",
					NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF));
				return true;
			}
			return false;
		}
		/// <summary>
		/// The order matters: check, register this terminal so that others wait through
		/// VerificarOutraEstacao..., rebuild, record the version, then release the registration.
		/// </summary>
		public static void TratarPreenchimentoHashCodesTotaisTabelasPAFECF()
		{
			List<int> idsTabelaAtualizacaoHashCodeTotalNecessaria;
			if (!VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodePAFECF, out idsTabelaAtualizacaoHashCodeTotalNecessaria))
				return;
			// Registra que esta ECF está atualizando a tabela ControleAlteracaoDados.
			Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF, Sistema.NumeroTerminal.ToString());
			try
			{
				// An empty list passes 0 as idAfiliacao once; otherwise each listed table id is passed
				// in turn.
				if (idsTabelaAtualizacaoHashCodeTotalNecessaria.IsNullOrEmpty())
				{
					int nRegistrosAtualizados = 0;
					bool cancelar;
					int idAfiliacao = 0;
					AtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodePAFECF, true, ref idAfiliacao, 0, ref nRegistrosAtualizados, out cancelar);
					// The shared session is cleared after each run, so objects loaded during the
					// rebuild are not carried forward.
					Sistema.Sessao.Clear();
				}
				else
				{
					foreach (var idTabela in idsTabelaAtualizacaoHashCodeTotalNecessaria)
					{
						int nRegistrosAtualizados = 0;
						bool cancelar;
						int idAfiliacao = idTabela;
						AtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodePAFECF, true, ref idAfiliacao, 0, ref nRegistrosAtualizados, out cancelar);
						Sistema.Sessao.Clear();
					}
				}
				// Registra a versão até a qual foi executado a atualização dos hash codes de acordo com a versão deste terminal
				Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.Versao_AtualizacaoHashCodesPAFECF, Sistema.Versao.ToString(4));
			}
			finally
			{
				// The registration is released even when the rebuild fails, so other terminals do not wait on it.
				Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF, string.Empty);
			}
		}
	}
}
