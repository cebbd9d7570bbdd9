/*
 * Saves a start-of-day stock snapshot when the first fiscal document of a new day is issued. A
 * static date cache decides whether work is needed; it is backed by a stored control string whose
 * first ten characters are a dd/MM/yyyy date. When work is needed, tank stock records are summed
 * per fuel into EstoqueCombustivelInicioDia, and each product's current stock is copied into
 * EstoqueProdutoInicioDia. Both are written in transactional batches of 50. Afterwards a month
 * change may trigger the monthly stock XML, a new control string is stored and queued for
 * replication, and the cache moves to the document's date, so later calls that day do nothing.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using NHibernate;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Classe para registro dos estoques de início do dia do PAF-ECF
	/// </summary>
	public class EstoqueInicioDia
	{
		#region CAMPOS


		//guarda a data que foi recuperada do XML de referência do atributo que armazena a data do último registro feito com os estoques de início do dia
		private static DateTime dataUltimoRegistroEstoquesIniciaisDia = DateTime.MinValue;
		#endregion

		#region METODOS

		/// <summary>
		/// Registra os estoques de início do dia (produtos e combustíveis) com base na data do documento ECF passado como parametro.
		/// </summary>
		public static void RegistrarEstoquesInicioDia(DateTime dataHoraEmissaoDocumentoECF, Data.ECF ecf)
		{

			// VERIFICA SE O VALOR PRECISA SER GRAVADO

			bool precisaGravar = true;

			//verifica se o valor da variável estática para última atualização do estoque inicial é maior ou igual a data do documento em questão
			//essa variável é carregada quando o sistema é aberto e quando a data do documento ECF é menor que o maior data dos registro EstoqueProdutoInicioDia
			//ou menor que a data de hoje
			if (dataUltimoRegistroEstoquesIniciaisDia > DateTime.MinValue && dataUltimoRegistroEstoquesIniciaisDia >= dataHoraEmissaoDocumentoECF.Date) precisaGravar = false;
			//se a data da variável estática ainda não estiver carregada ou o valor dela for menor que a data do documento em questão é necessário buscar
			else
			{
				//busca o valor gravado na informação geral do sistema
				String valorInformacaoGeral = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.IdentificacaoDataPrimeiroDocECFDiaXMLReferencia);
				// The length check guards the Substring below; the stored value is built by
				// MontarStringControleDadosReferenciaEstoqueInicialDia, so its first ten
				// characters are the date part of "dd/MM/yyyy HH:mm:ss|...".
				if (!Util.IsNullOrTrimEmpty(valorInformacaoGeral) && valorInformacaoGeral.Length >= 10)
				{
					// If the value is missing, too short or fails to parse, the cache keeps its
					// old value and precisaGravar stays true, so the snapshot is written.
					DateTime dataUltimaGravacao;
					//busca na informação geral a data do último registro feio com os estoques do dia. Esse valor está com um texto antes e depois da data
					if (DateTime.TryParseExact(valorInformacaoGeral.Substring(0, 10), "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dataUltimaGravacao))
					{
						// Caching the stored date lets later calls with a document on or before
						// that day return at the first check without reading the general
						// information again.
						dataUltimoRegistroEstoquesIniciaisDia = dataUltimaGravacao.Date;
						// A document dated on or before the last recorded day means that day's
						// snapshot already exists, so nothing is written.
						if (dataUltimoRegistroEstoquesIniciaisDia >= dataHoraEmissaoDocumentoECF.Date) precisaGravar = false;
					}
				}
			}

			//verifica se precisa registrar os estoques com base na data do documento ECF
			if (precisaGravar)
			{
				// The status message stays visible until it is hidden at the end of this block.
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando estoques");

				//força a geração dos registros de estoque de combustível (registros EstoqueTanqueCombustivel) da data do documento ECF fiscal
				EstoqueTanqueCombustivel.ForcarReplicacaoAtualizacaoEstoqueCombustiveis();

				//monta uma lista com os registros de estoque dos tanques que compões os registros de estoque de combustível (soma em cada registro EstoqueCombustivelInicioDia).
				//busca todos os registros de estoque dos tanques(EstoqueTanqueCombustivel) do dia do documento fiscal em questão, agrupa por combustível e gera listas.
				//cada registro dessa lista representa os registros da mesma data e de tanques de combustíveis diferentes.	
				IEnumerable<List<Data.EstoqueTanqueCombustivel>> estoquesTanquesCombustivelEmLotes = EstoqueTanqueCombustivel.RecuperarEstoqueTanquesCombustiveis().GroupBy(estoque => new { estoque.IdCombustivel }).Select(estoquesAgrupados => estoquesAgrupados.ToList());
				// Materialized once so the grouping is not re-run; each inner list holds all tank
				// records of one fuel and is never empty, so First() below is safe to call.
				List<List<Data.EstoqueTanqueCombustivel>> estoquesTanquesCombustivelEmLotesLista = estoquesTanquesCombustivelEmLotes.ToList();

				//recupera todos os registros de estoque (registros EstoqueProduto)
				List<EstoqueProduto> estoquesProdutosLista = Sistema.Sessao.QueryOver<EstoqueProduto>().List().ToList();

				//lista de comandos da transação(registros de estoque de combustíveis) para serem executados no BD de uma só vez
				List<ComandoBD> comandosBDParaExecutarComandosTransacionados = new List<ComandoBD>();

				//busca os estoques para os combustíveis para os quais ainda não foi efetuado o estoque inicial do dia em questão - registro dos estoques inicias do dia - EstoqueCombustivelInicioDia
				IEnumerable<EstoqueCombustivelInicioDia> estoquesCombustivelInicioDia = RecuperarTodosEstoquesCombustiveisInicioDia();

				//for cada lista de registros de estoque que representam os registros da mesma data e de tanques de combustíveis diferentes
				foreach (List<Data.EstoqueTanqueCombustivel> estoquesTanqueCombustivel in estoquesTanquesCombustivelEmLotesLista)
				{
					//recuperar o registro de início do dia EstoqueCombustivelInicioDia referente ao combustível, caso já exista, para todos os registros de estoques referentes ao mesmo combustível dentro da lista montada
					EstoqueCombustivelInicioDia estoqueCombustivelInicioDiaRegistrado = estoquesCombustivelInicioDia.FirstOrDefault(e => e.Combustivel.Id == estoquesTanqueCombustivel.First().IdCombustivel);

					//caso esses registros ainda não foram registrados
					if (estoqueCombustivelInicioDiaRegistrado == null)
					{
						//com base nos registros de estoque dos tanques, cria um registro para os estoques de combustíveis do início do dia - EstoqueCombustivelInicioDia
						estoqueCombustivelInicioDiaRegistrado = new EstoqueCombustivelInicioDia();
						// Only the Id is set, giving the new record a reference to the fuel
						// without loading it.
						estoqueCombustivelInicioDiaRegistrado.Combustivel = new Data.Combustivel { Id = estoquesTanqueCombustivel.First().IdCombustivel };
					}
					else if (estoqueCombustivelInicioDiaRegistrado.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dataHoraEmissaoDocumentoECF.Date
						//caso já exista, verifico se a data é a mesma do documento atual E se a data do registro é menor que do documento atual.
						&& estoqueCombustivelInicioDiaRegistrado.DataHoraPrimeiroDocumentoECFEstabelecimento < dataHoraEmissaoDocumentoECF)
						continue;

					//salva no registro para os estoques de combustíveis do início do dia - EstoqueCombustivelInicioDia a datahora do documento em questão (data da emissão do primeiro do dia - E104)
					estoqueCombustivelInicioDiaRegistrado.DataHoraPrimeiroDocumentoECFEstabelecimento = dataHoraEmissaoDocumentoECF;
					//salva no registro para os estoques de combustíveis do início do dia - EstoqueCombustivelInicioDia a quantidade dos estoques identificados na lista montada (soma a quantidade de estoque de cada tanque)
					estoqueCombustivelInicioDiaRegistrado.Quantidade = Math.Round(estoquesTanqueCombustivel.Sum(e => e.Quantidade), 3);

					// The stored quantity is the tank sum rounded to 3 decimals, for example tanks
					// of 1000.1234 and 500.2 give 1500.323; the flag marks the record for
					// replication.
					estoqueCombustivelInicioDiaRegistrado.ReplicarParaPFWin = true;

					//adiciona o registro na lista de comandos dos estoques dos registros de início do dia - EstoqueCombustivelInicioDia
					comandosBDParaExecutarComandosTransacionados.Add(new ComandoBD(estoqueCombustivelInicioDiaRegistrado, TipoComandoBD.Insert));

					//se a lista de ComandoBD alcançou 50 comandos é feita uma execução no BD - os comandos inseridos dentro dele são executados (Estoque Nos Tanques de Combustivel)
					if (comandosBDParaExecutarComandosTransacionados.Count >= 50)
					{
						//executa os comandos da lista de ComandoBD - atualizando o BD para os estoques dos registros de início do dia - EstoqueCombustivelInicioDia (Estoque Nos Tanques de Combustivel)
						DAO.ExecutarComandosTransacionados(comandosBDParaExecutarComandosTransacionados);

						//limpa a lista de ComandoBD (Estoque Nos Tanques de Combustivel)
						comandosBDParaExecutarComandosTransacionados.Clear();
					}
				}

				//caso a lista de registros de estoques de combustíveis no de início do dia (EstoqueCombustivelInicioDia) não tenha alcançado o limite para execução no BD execulta os comandos. Pode ocorrer que a lista não seja atualizada mas já tenham registros na mesma.
				if (comandosBDParaExecutarComandosTransacionados.Count > 0)
				{
					//executa os comandos da lista 
					DAO.ExecutarComandosTransacionados(comandosBDParaExecutarComandosTransacionados);

					//limpa a lista
					comandosBDParaExecutarComandosTransacionados.Clear();
				}

				//recupera todos os registros de estoque de início do dia 
				IEnumerable<EstoqueProdutoInicioDia> estoquesProdutosInicioDia = RecuperarTodosEstoquesProdutosInicioDia();
				// Reuses the command list, which the fuel flush above left empty; quantities are
				// those read before any fuel records were written.
				foreach (EstoqueProduto estoqueProduto in estoquesProdutosLista)
				{
					//verifica se o registro de estoque em questão não tem produto associado ou não tem id associado (não é válido, provavelmente é algo deletado)
					if (estoqueProduto.Produto == null || estoqueProduto.Produto.Id <= 0) continue;

					//busca o EstoqueProdutoInicioDia (início do dia do registro EstoqueProduto) de acordo com o id do registro de estoque
					EstoqueProdutoInicioDia estoqueProdutoInicioDia = estoquesProdutosInicioDia.FirstOrDefault(e => e.Produto.Id == estoqueProduto.Produto.Id);
					// Records from earlier days are overwritten; a same-day record is kept only
					// when it is earlier than this document, so a 09:00 record is replaced by an
					// 08:30 document but kept for a 10:00 one, leaving the earliest time of the
					// day.
					if (estoqueProdutoInicioDia == null)
					{
						//cria um registro EstoqueProdutoInicioDia(dados do registro do início do dia) com base no registro do EstoqueProduto (registro de estoque)
						estoqueProdutoInicioDia = new EstoqueProdutoInicioDia();
						// Uses the loaded Produto entity itself, unlike the fuel branch, which
						// builds a reference with only an Id.
						estoqueProdutoInicioDia.Produto = estoqueProduto.Produto;
					}
					else
					{
						//verifica se o registro de estoques tem data do documento igual a data do registro passada como parametro e se a data do internas menor que a passada como parametro
						//e caso a validação seja verdadeira passa para o próximo registro
						if (estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dataHoraEmissaoDocumentoECF.Date && estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento < dataHoraEmissaoDocumentoECF) continue;
					}

					//salvar equestão dos dias, qtd em estoque, e controle de replicacao
					estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento = dataHoraEmissaoDocumentoECF;
					// The product quantity is copied as is, without the 3-decimal rounding applied
					// to fuels.
					estoqueProdutoInicioDia.Quantidade = estoqueProduto.Quantidade;
					estoqueProdutoInicioDia.ReplicarParaPFWin = true;

					// Existing and new records both go through the same INSERT command type.
					comandosBDParaExecutarComandosTransacionados.Add(new ComandoBD(estoqueProdutoInicioDia, TipoComandoBD.Insert));
					// Same batching as for fuels: with 120 products needing a write, two calls of
					// 50 run here and the remaining 20 run in the flush below.
					if (comandosBDParaExecutarComandosTransacionados.Count >= 50)
					{
						DAO.ExecutarComandosTransacionados(comandosBDParaExecutarComandosTransacionados);
						comandosBDParaExecutarComandosTransacionados.Clear();
					}
				}
				// Sends the last partial batch, which holds fewer than 50 commands.
				if (comandosBDParaExecutarComandosTransacionados.Count > 0)
				{
					DAO.ExecutarComandosTransacionados(comandosBDParaExecutarComandosTransacionados);
					comandosBDParaExecutarComandosTransacionados.Clear();
				}

				// Devido ao atributo que contém a data do último registro de estoques do dia ser substituído pela data do documento em questão
				// não existe uma forma de verificar se o estoque deve ou não ser atualizado se a data do documento em questão for menor que o último documento com registro de estoque
				// que pode ser acessado no PFWin através dos relatórios e ser incluído em um novo XML de estoque mensal (PAF-ECF)
				// ROTINA - INÍCIO ==========================================================================================
				if ((dataUltimoRegistroEstoquesIniciaisDia.Month != dataHoraEmissaoDocumentoECF.Month || dataUltimoRegistroEstoquesIniciaisDia.Year != dataHoraEmissaoDocumentoECF.Year) && Fiscal.ER0204PAFECF)
				{
					// The cache still holds the previous recorded date here because it is updated
					// only at the end, so this compares the last recorded month with the
					// document's month; a MinValue cache (year 1) always counts as a change, and
					// nothing runs unless Fiscal.ER0204PAFECF is set.
					try
					{
						// Any exception is caught and logged below, so a failure here does not
						// stop the control string or the cache update that follow.
						Fiscal.GerarXMLEstoqueMensal_PAFECF();
					}
					catch (Exception ex)
					{
						// The error is only logged; the snapshot written above stays in place.
						Util.GerarLog(TiposLog.Erro, "ERRO ao gerar o XML do estoque mensal (PAF-ECF): " + Util.GetExceptionDetails(ex));
					}
				}
				// ROTINA - FIM ==============================================================================================

				//caso a data do último registro seja MinValue (nunca foi atualizado) ou seja menor que a data do documento atual (nunca atualizado) OU 
				//caso a data do último registro seja igual a data do documento atual mas a data do último registro seja maior que a data do documento atual (regra para conseguir emitir esse tipo de documento no mesmo dia)
				if (dataUltimoRegistroEstoquesIniciaisDia == DateTime.MinValue || dataUltimoRegistroEstoquesIniciaisDia.Date < dataHoraEmissaoDocumentoECF.Date
					 || (dataUltimoRegistroEstoquesIniciaisDia.Date == dataHoraEmissaoDocumentoECF.Date && dataUltimoRegistroEstoquesIniciaisDia > dataHoraEmissaoDocumentoECF))
				{
					// The model text defaults to the ECF's own Modelo and is replaced by the
					// national table's description only when an entry is found for CodigoNacional
					// and its description is not blank.
					String modeloECF = ecf.Modelo;
					Data.TabelaNacionalCodigosECF dados = TabelaNacionalCodigosECF.ObterDadosTabelaNacionalECFs(ecf.CodigoNacional);
					if (dados != null && !Util.IsNullOrTrimEmpty(dados.DescricaoModeloTabela))
						modeloECF = dados.DescricaoModeloTabela;

					//monta a string que será salvada na tabela de informacoes gerais 
					String informacoesGeraisRegistrarAtualizacao = MontarStringControleDadosReferenciaEstoqueInicialDia(dataHoraEmissaoDocumentoECF, Util.SubstringEx(ecf.NumeroSerie, 20), ecf.IndicadorMFAdicional, ecf.Tipo, ecf.NomeFabricante, modeloECF);

					//atualiza a informacao na tabela de Informacoes Gerais e faz a replicação para o pdv server
					Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.IdentificacaoDataPrimeiroDocECFDiaXMLReferencia, informacoesGeraisRegistrarAtualizacao);
					// Queues replication under the enum's integer value as text, with
					// "PRIMEIRO_DOC_ECF_DIA" as the task tag.
					Replicacao.AdicionarTarefaFilaReplicacao(((int)InformacoesGeraisSistema.IdentificacaoDataPrimeiroDocECFDiaXMLReferencia).ToString(), "PRIMEIRO_DOC_ECF_DIA");
				}



				// After hiding the status, the cache is set to the document's date without a time,
				// so further calls with a document that day return at the first check.
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

				//anteriormente a variável recebia DateTime.Now (atualiza a data de hoje)
				dataUltimoRegistroEstoquesIniciaisDia = dataHoraEmissaoDocumentoECF.Date;
			}
		}

		/// <summary>
		/// Builds the pipe-separated control string whose leading ten characters are read back as
		/// the last recorded date; fields in order are date-time, serial number (cut to 20
		/// characters by the caller), MF indicator, type, manufacturer and model.
		/// </summary>
		public static String MontarStringControleDadosReferenciaEstoqueInicialDia(DateTime dataHoraPrimeiraEmissaoDocumentoECF, String numeroSerieECF, String indicadorMFAdicionalECF, String tipoECF, String nomeFabricanteECF, String modeloECF)
		{
			// String.Format writes null arguments as empty fields; the "/" in the format is the
			// current culture's date separator, the same one the parse with a null provider
			// expects.
			return String.Format("{0:dd/MM/yyyy HH:mm:ss}|{1}|{2}|{3}|{4}|{5}", dataHoraPrimeiraEmissaoDocumentoECF, numeroSerieECF, indicadorMFAdicionalECF, tipoECF, nomeFabricanteECF, modeloECF);
		}

		//Método de serviço
		public static List<EstoqueProdutoInicioDia> RecuperarTodosEstoquesProdutosInicioDia()
		{
			// Loads every EstoqueProdutoInicioDia row with no date filter; the caller matches rows
			// to products by Produto.Id.
			NHibernate.ICriteria c = Sistema.Sessao.CreateCriteria<EstoqueProdutoInicioDia>();
			// CreateAlias joins Produto with an inner join by default, so rows without a product
			// are not returned.
			c.CreateAlias("this.Produto", "p");
			// The caller searches this list with FirstOrDefault once per product, so each lookup
			// is linear in the number of rows.
			List<EstoqueProdutoInicioDia> listaModelo = c.List<EstoqueProdutoInicioDia>().ToList();
			return listaModelo;
		}

		//Método de serviço
		public static List<EstoqueCombustivelInicioDia> RecuperarTodosEstoquesCombustiveisInicioDia()
		{
			// Loads every EstoqueCombustivelInicioDia row with no date filter; the caller matches
			// rows to fuels by Combustivel.Id.
			NHibernate.ICriteria c = Sistema.Sessao.CreateCriteria<EstoqueCombustivelInicioDia>();
			// The default inner join on Combustivel leaves out rows without a fuel.
			c.CreateAlias("this.Combustivel", "c");
			List<EstoqueCombustivelInicioDia> listaModelo = c.List<EstoqueCombustivelInicioDia>().ToList();
			return listaModelo;
		}

		#endregion METODOS
	}
}
