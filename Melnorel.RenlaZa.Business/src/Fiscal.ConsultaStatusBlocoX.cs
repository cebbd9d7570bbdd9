/*
 * Polls the tax authority for fiscal register files already sent and records whether each was
 * approved or rejected. TratarConsultaStatusXMLsBlocoX picks one due file, asks for its status,
 * and interprets the XML answer with interpretarRetornoProcessamentoBlocoX. It then stores the new
 * state and the next time to ask again. The validarHashCodeIdsTabela overloads check stored
 * encrypted count/sum hashes of protected tables, per day and per ECF. The other methods build tax
 * codes and item values, and fixed-width J1/J2 lines for alternative fiscal documents. The shared
 * static dataHoraUltimaConsultaStatusXMLsBlocoX throttles how often the polling runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using NHibernate;
using NHibernate.Criterion;

using Melnorel.RenlaZa.Business.ArquivosFiscais;

using Identifier = System.Int32;

using DataImpl = Melnorel.RenlaZa.Data;
using DataEnum = Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
	public partial class Fiscal
	{
		/// <summary>
		/// Handles at most one file per call, the one sent longest ago whose
		/// DataHoraProximaConsulta is due. It does nothing if the last run was less than 10 minutes
		/// ago.
		/// </summary>
		public static void TratarConsultaStatusXMLsBlocoX()
		{
			// Minutes since the last run, held in a static field that is shared by every caller in
			// the process.
			double tempoDecorridoDesdeUltimaConsulta = DateTime.Now.Subtract(Fiscal.dataHoraUltimaConsultaStatusXMLsBlocoX).TotalMinutes;
			// A negative value, such as after the clock moved back, or a gap of exactly 0 does not
			// throttle, so the query runs again.
			if (tempoDecorridoDesdeUltimaConsulta > 0 && tempoDecorridoDesdeUltimaConsulta < 10)
				return;

			// Stamped before querying, so a failing query or an empty result still makes the next
			// 10 minutes skip.
			Fiscal.dataHoraUltimaConsultaStatusXMLsBlocoX = DateTime.Now;

			// Only files still in the Enviado state with a due time are eligible. Take(1) means a
			// backlog drains one file per run, oldest due time first.
			List<DataImpl.ArquivoBlocoXPAFECF> arquivos = Sistema.Sessao
				.QueryOver<DataImpl.ArquivoBlocoXPAFECF>()
				.Where(a => a.SituacaoNumerica == (int)DataEnum.SituacoesArquivoBlocoXPAFECF.Enviado && a.DataHoraProximaConsulta <= DateTime.Now)
				.OrderBy(a => a.DataHoraProximaConsulta).Asc
				.Take(1)
				.List()
				.ToList();

			if (Util.IsNullOrEmpty(arquivos))
				return;

			foreach (DataImpl.ArquivoBlocoXPAFECF arquivo in arquivos)
			{
				// Set only when the first try fails, so the fallback postponement runs outside
				// that block.
				bool tratarErro = false;
				string retCSTAT = null;
				try
				{
					retCSTAT = Fiscal.consultarSituacaoProcessamentoXML_PAFECF(arquivo.GuidRecibo);

					Guid guidRecibo;
					bool arquivoEnviado, arquivoRejeitado, arquivoAprovado;
					// guidRecibo and arquivoEnviado are read but not used below. Only the approved
					// and rejected flags decide the outcome.
					Fiscal.interpretarRetornoProcessamentoBlocoX(retCSTAT, out guidRecibo, out arquivoEnviado, out arquivoRejeitado, out arquivoAprovado);

					// The raw answer is kept even when it is still pending or unreadable.
					arquivo.RetornoSefaz = retCSTAT;
					if (arquivoAprovado)
					{
						arquivo.Situacao = DataEnum.SituacoesArquivoBlocoXPAFECF.Processado;
						// MinValue marks that no further query is due. Together with the
						// Processado state, this keeps the file out of the query above for good.
						arquivo.DataHoraProximaConsulta = DateTime.MinValue;
					}
					else if (arquivoRejeitado)
					{
						arquivo.Situacao = DataEnum.SituacoesArquivoBlocoXPAFECF.Rejeitado;
						arquivo.DataHoraProximaConsulta = DateTime.MinValue;
					}
					else
					{
						// A still pending file is asked again 30 minutes later. This also covers
						// an empty or unparsable answer, because both leave every flag false.
						arquivo.DataHoraProximaConsulta = DateTime.Now.AddMinutes(30);
					}
					DAO.Salvar(arquivo);
				}
				catch (Exception ex)
				{
					// Any failure comes here, in the remote call, the interpretation or the save.
					// If the save failed, fields already changed on the object stay changed and
					// are saved again below along with the new time.
					tratarErro = true;
					Util.GerarLog(TiposLog.Erro, "Erro ao consultar situação de processamento do arquivo enviado do Bloco X - PAF-ECF: " + Util.GetExceptionDetails(ex) + "\r\nArquivo ID: " + arquivo.Id);
				}

				if (tratarErro)
				{
					try
					{
						// After an error the file waits 3 hours, not 30 minutes, before it is
						// retried.
						arquivo.DataHoraProximaConsulta = DateTime.Now.AddHours(3);
						DAO.Salvar(arquivo);
					}
					catch (Exception _ex)
					{
						// If even the postponement cannot be saved, the file keeps its old due
						// time and is picked again on the next run after the 10-minute throttle.
						Util.GerarLog(TiposLog.Erro, "Erro ao tentar adiar a consulta de status de XML (Bloco X) após erro: " + Util.GetExceptionDetails(_ex) + "\r\nArquivo ID: " + arquivo.Id);
					}
				}
			}
		}

		/// <summary>
		/// Maps the XML reply to flags. It never throws: parse errors are logged and leave all
		/// outputs at their defaults.
		/// </summary>
		private static void interpretarRetornoProcessamentoBlocoX(string respostaSefaz, out Guid guidRecibo, out bool arquivoEnviado, out bool arquivoRejeitado, out bool arquivoAprovado)
		{
			arquivoEnviado = false;
			arquivoRejeitado = false;
			arquivoAprovado = false;
			guidRecibo = Guid.Empty;

			// A null or blank reply returns with every flag false. The caller treats that as still
			// pending.
			if (Util.IsNullOrTrimEmpty(respostaSefaz))
				return;

			try
			{
				// Descendants searches the whole tree by local name without a namespace, and
				// FirstOrDefault takes the first match only.
				XDocument doc = XDocument.Parse(respostaSefaz);

				XElement elementRecibo = doc.Descendants("Recibo").FirstOrDefault();
				// Without a readable receipt GUID the status code is ignored. guidRecibo then
				// stays Guid.Empty, because TryParse writes Empty on failure.
				if (elementRecibo != null && !Util.IsNullOrTrimEmpty(elementRecibo.Value) && Guid.TryParse(elementRecibo.Value, out guidRecibo))
				{
					XElement elementSituacaoProcessamentoCodigo = doc.Descendants("SituacaoProcessamentoCodigo").FirstOrDefault();
					if (elementSituacaoProcessamentoCodigo != null)
					{
						// Code "1" means sent and approved, "0" means sent but not yet processed,
						// and "2" means rejected. Any other code leaves all flags false, so the
						// file is treated as pending.
						if (elementSituacaoProcessamentoCodigo.Value == "1")
						{
							arquivoEnviado = true;
							arquivoAprovado = true;
						}
						else if (elementSituacaoProcessamentoCodigo.Value == "0")
						{
							arquivoEnviado = true;
						}
						else if (elementSituacaoProcessamentoCodigo.Value == "2")
						{
							arquivoRejeitado = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Util.GerarLog(TiposLog.Erro, "Erro ao interpretar resultado do processamento do arquivo enviado do Bloco X - PAF-ECF: " + Util.GetExceptionDetails(ex) +
					"\r\nResposta: " + respostaSefaz);
			}
		}

		/// <summary>
		/// Splits an item's discount or surcharge for the report, adding the share of the subtotal
		/// adjustment spread onto the item. Example: surcharge 2.00 plus a spread share of 1.50
		/// gives acrescimoItem 3.50 and a total raised by 1.50. Discount 2.00 with a share of -1.00
		/// gives descontoItem 3.00 and a total lowered by 1.00.
		/// </summary>
		private static void obterValoresItemParaArquivoPAFECF(DataImpl.ItemVenda iv, out double descontoItem, out double acrescimoItem, out double valorTotalItem)
		{
			descontoItem = 0;
			acrescimoItem = 0;
			valorTotalItem = iv.ValorTotal;

			// With no spread share, the item's own value goes to whichever side its type names.
			// The total is left as stored.
			if (iv.ValorRateadoDescontoAcrescimoSubtotal != 0)
			{
				if (iv.TipoDescontoAcrescimo == DataEnum.TiposDescontoAcrescimo.Acrescimo)
					acrescimoItem = Math.Round(iv.ValorDescontoAcrescimo + iv.ValorRateadoDescontoAcrescimoSubtotal, 2);
				else
					descontoItem = Math.Round(iv.ValorDescontoAcrescimo - iv.ValorRateadoDescontoAcrescimoSubtotal, 2);

				valorTotalItem = Math.Round(valorTotalItem + iv.ValorRateadoDescontoAcrescimoSubtotal, 2);
			}
			else
			{
				descontoItem = iv.TipoDescontoAcrescimo == DataEnum.TiposDescontoAcrescimo.Desconto ? iv.ValorDescontoAcrescimo : 0;
				acrescimoItem = iv.TipoDescontoAcrescimo == DataEnum.TiposDescontoAcrescimo.Acrescimo ? iv.ValorDescontoAcrescimo : 0;
			}
		}

		/// <summary>
		/// Builds the code of a partial totalizer. Example: IndiceECF 2 and Percentual 18 give
		/// "02T1800", and 7.5 gives "02T0750". A type not listed returns an empty string.
		/// </summary>
		public static string ObterCodigoFiscalTotalizadorParcialRZ(DataImpl.TotalizadorParcialReducaoZ totParcRZ)
		{
			string codigoFiscal = string.Empty;
			switch (totParcRZ.TipoTotalizador)
			{
				case DataImpl.TiposTotalizadorParcialReducaoZ.ICMS:
					// Percentual*100 is a double. The "0000" format rounds it to a whole number,
					// and values of 10000 or more print with five digits.
					codigoFiscal = string.Format("{0:00}T{1:0000}", totParcRZ.IndiceECF, totParcRZ.Percentual * 100);
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.ISS:
					codigoFiscal = string.Format("{0:00}S{1:0000}", totParcRZ.IndiceECF, totParcRZ.Percentual * 100);
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.FF:
					codigoFiscal = "F1";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.FS:
					codigoFiscal = "FS1";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.II:
					codigoFiscal = "I1";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.IS:
					codigoFiscal = "IS1";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.NN:
					codigoFiscal = "N1";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.NS:
					codigoFiscal = "NS1";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Nao_Fiscal_Nominal:
					codigoFiscal = "OPNF";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Desconto_ICMS:
					codigoFiscal = "DT";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Desconto_ISS:
					codigoFiscal = "DS";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Desconto_ND:
					codigoFiscal = "DO";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Acrescimo_ICMS:
					codigoFiscal = "AT";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Acrescimo_ISS:
					codigoFiscal = "AS";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Acrescimo_ND:
					codigoFiscal = "AO";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Cancelamento_ICMS:
					codigoFiscal = "Can-T";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Cancelamento_ISS:
					codigoFiscal = "Can-S";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.Cancelamento_ND:
					codigoFiscal = "Can-O";
					break;
				case DataImpl.TiposTotalizadorParcialReducaoZ.IOF:
					codigoFiscal = "IOF";
					break;
			}

			return codigoFiscal;
		}

		/// <summary>
		/// Same code scheme as ObterCodigoFiscalTotalizadorParcialRZ for item taxation. Types not
		/// listed give an empty string.
		/// </summary>
		private static string obterCodigoTributacaoFisco(DataEnum.TiposTributacaoItemVenda tipoTributacaoItemVenda, short indiceAliquotaECF, double percentualImposto)
		{
			string codigoTributacaoFisco = string.Empty;

			// A negative index is clamped to 0, so "{0:00}" yields "00" rather than a minus sign.
			// Example: -1 with ICMS at 12 gives "00T1200".
			if (indiceAliquotaECF < 0) indiceAliquotaECF = 0;

			switch (tipoTributacaoItemVenda)
			{
				case DataEnum.TiposTributacaoItemVenda.ICMS:
					codigoTributacaoFisco = string.Format("{0:00}T{1:0000}", indiceAliquotaECF, percentualImposto * 100);
					break;
				case DataEnum.TiposTributacaoItemVenda.II:
					codigoTributacaoFisco = "I1";
					break;
				case DataEnum.TiposTributacaoItemVenda.NN:
					codigoTributacaoFisco = "N1";
					break;
				case DataEnum.TiposTributacaoItemVenda.FF:
					codigoTributacaoFisco = "F1";
					break;
				case DataEnum.TiposTributacaoItemVenda.ISS:
					codigoTributacaoFisco = string.Format("{0:00}S{1:0000}", indiceAliquotaECF, percentualImposto * 100);
					break;
				case DataEnum.TiposTributacaoItemVenda.IS:
					codigoTributacaoFisco = "IS1";
					break;
				case DataEnum.TiposTributacaoItemVenda.NS:
					codigoTributacaoFisco = "NS1";
					break;
				case DataEnum.TiposTributacaoItemVenda.FS:
					codigoTributacaoFisco = "FS1";
					break;
			}

			return codigoTributacaoFisco;
		}

		/// <summary>
		/// Checks a table that has no per-day or per-ECF split, using DateTime.MinValue and a null
		/// ECF as the lookup key.
		/// </summary>
		private static bool validarHashCodeIdsTabela(Type tipo, List<Identifier> ids)
		{
			return Fiscal.validarHashCodeIdsTabela(tipo, DateTime.MinValue, null, ids);
		}

		/// <summary>
		/// Returns true without checking when the state does not adopt PAF-ECF or the type has no
		/// change-control info.
		/// </summary>
		private static bool validarHashCodeIdsTabela(Type tipo, DateTime data, DataImpl.ECF ecf, List<Identifier> ids)
		{
			if (!DataImpl.CacheDados.UFAdotaPAFECF)
				return true;

			InfoControleAlteracaoDadosTabela infoTabela = ObterInformacoesControleAlteracaoDadosTabela(tipo);
			if (infoTabela == null)
				return true;

			DataImpl.ControleAlteracaoDados cntrlAlteracaoDados = RecuperarControleAlteracaoDados(Sistema.Sessao, tipo, data, ecf);
			if (cntrlAlteracaoDados == null)
			{
				// With no control record, the table is valid only if it has no ids.
				return Util.IsNullOrEmpty(ids);
			}
			else
			{
				// The clear hash is the count and the sum of ids, e.g. ids 5, 7, 9 give "3|21".
				// Widening to long keeps large ids from overflowing the sum, and the order of ids
				// does not matter.
				string hashCode = string.Format("{0}|{1}", ids.Count, ids.ConvertAll(id => (long)id).Sum());
				// The freshly encrypted text is compared with the stored one, so the encryption
				// must give the same output for the same input.
				string hashCodeCriptografado = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, hashCode);
				if (cntrlAlteracaoDados.HashCodeConteudoTabela == hashCodeCriptografado)
					return true;

				// The stored value is decrypted only to log both hashes side by side.
				string hashCodeCriptografadoDescriptografado = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, cntrlAlteracaoDados.HashCodeConteudoTabela);

				Util.GerarLog(TiposLog.Erro, string.Format("HashCode inválido na faixa: Tabela {0} - Data {1:dd/MM/yyyy} - ECF {2}. Calculado: {3} - Gravado: {4}",
					infoTabela.NomeTabela, data, ecf != null ? ecf.Id : 0, hashCode, hashCodeCriptografadoDescriptografado));

				return false;
			}
		}

		/// <summary>
		/// Validates every calendar day from dataInicial to dataFinal, grouping the given objects
		/// by the day of their date property. It stops at the first bad day. An inverted range
		/// skips the loop and returns true.
		/// </summary>
		private static bool validarHashCodeIdsTabela(Type tipo, DateTime dataInicial, DateTime dataFinal, DataImpl.ECF ecf, List<object> objetos)
		{
			InfoControleAlteracaoDadosTabela infoTabela = ObterInformacoesControleAlteracaoDadosTabela(tipo);
			if (infoTabela == null)
				return true;

			Dictionary<DateTime, List<Identifier>> dicIdsPor_disData = new Dictionary<DateTime, List<Identifier>>();
			foreach (object objeto in objetos)
			{
				// Reflection reads the date and id properties. A null date becomes
				// DateTime.MinValue and a null id becomes 0, and both still count toward the hash.
				DateTime data = ((DateTime?)infoTabela.PropriedadeData.GetValue(objeto, null)).GetValueOrDefault();
				Identifier id = ((Identifier?)infoTabela.PropriedadeId.GetValue(objeto, null)).GetValueOrDefault();

				if (!dicIdsPor_disData.ContainsKey(data.Date))
					dicIdsPor_disData.Add(data.Date, new List<Identifier>());

				dicIdsPor_disData[data.Date].Add(id);
			}

			DateTime dataAux = dataInicial.Date;
			bool validou = true;
			while (dataAux <= dataFinal.Date)
			{
				// A day with no objects is checked with an empty list. It passes only if no
				// control record exists or the stored hash encrypts "0|0".
				if (dicIdsPor_disData.ContainsKey(dataAux))
					validou = Fiscal.validarHashCodeIdsTabela(tipo, dataAux, ecf, dicIdsPor_disData[dataAux]);
				else
					validou = Fiscal.validarHashCodeIdsTabela(tipo, dataAux, ecf, new List<Identifier>());

				if (!validou)
				{
					Util.GerarLog(TiposLog.Erro, string.Format("HashCode inválido na faixa: Tabela {0} - Data {1:dd/MM/yyyy} - ECF {2}",
						infoTabela.NomeTabela, dataAux, ecf != null ? ecf.Id : 0));
					break;
				}

				dataAux = dataAux.AddDays(1);
			}

			return validou;
		}
		
		/// <summary>
		/// Builds a J1 line for an alternative fiscal document as a list of typed fixed-width
		/// fields. Field order and widths follow the layout written here and must not be reordered.
		/// </summary>
		private static LinhaArquivoFiscal gerarLinhaRegistroJ1(string cnpjEmitente, DateTime dataEmissao, double subtotal, double descontoSobreSubtotal, bool descontoSobreSubtotalPercentual, double acrescimoSobreSubtotal, bool acrescimoSobreSubtotalPercentual, double valorTotalLiquido, bool documentoCancelado, double valorCancelamentoAcrescimoSobreSubtotal, bool descontoAplicadoAntesAcrescimoSobreSubtotal, string nomeDestinatario, string cpfCnpjDestinatario, long numeroDocumento, string serieDocumento, string chaveAcessoDocumento, TiposDocumentosFiscaisAlternativosPAFECF tipoDocumento)
		{
			LinhaArquivoFiscal linha = new LinhaArquivoFiscal();
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "J1"));
			// Punctuation is stripped so only the digits of the CNPJ fill the 14-digit numeric
			// field. The same is done for the recipient's document below.
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(cnpjEmitente)));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataEmissao));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, subtotal));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, descontoSobreSubtotal));
			// Single-letter flags: P or V marks a percentage or value adjustment, S or N marks a
			// cancelled document, and D or A marks whether the discount came before the surcharge.
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, descontoSobreSubtotalPercentual ? "P" : "V"));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, acrescimoSobreSubtotal));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, acrescimoSobreSubtotalPercentual ? "P" : "V"));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, valorTotalLiquido));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, documentoCancelado ? "S" : "N"));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, valorCancelamentoAcrescimoSobreSubtotal));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, descontoAplicadoAntesAcrescimoSobreSubtotal ? "D" : "A"));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, nomeDestinatario));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(cpfCnpjDestinatario)));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 10, numeroDocumento));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, serieDocumento));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 44, chaveAcessoDocumento));
			int tipoDocumentoAlternativoId;
			// Manual invoice maps to 1, NFe to 2, and any other document type to 3.
			if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.NotaFiscalManual)
				tipoDocumentoAlternativoId = 1;
			else if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.NFe)
				tipoDocumentoAlternativoId = 2;
			else
				tipoDocumentoAlternativoId = 3;
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, tipoDocumentoAlternativoId));
			return linha;
		}

		/// <summary>
		/// Builds a J2 item line for the same documents, keyed by issuer, date, number, series and
		/// access key like J1. This lets items be matched to their J1 header.
		/// </summary>
		private static LinhaArquivoFiscal gerarLinhaRegistroJ2(string cnpjEmitente, DateTime dataEmissao, short numeroItem, string codigoProdutoServico, string descricaoProdutoServico, double quantidade, string siglaUnidadeMedida, double precoUnitario, double descontoSobreItem, double acrescimoSobreItem, double valorTotalItem, string codigoTotalizadorParcial, short qtdCasasDecimaisCampoQuantidade, short qtdCasasDecimaisCampoPrecoUnitario, long numeroDocumento, string serieDocumento, string chaveAcessoDocumento, TiposDocumentosFiscaisAlternativosPAFECF tipoDocumento)
		{
			LinhaArquivoFiscal linha = new LinhaArquivoFiscal();
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "J2"));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(cnpjEmitente)));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataEmissao));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, numeroItem));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, codigoProdutoServico));
			// The description is passed through Util.SubstringEx with 100, matching the
			// 100-character field.
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, Util.SubstringEx(descricaoProdutoServico, 100)));
			// The quantity is sent scaled by 1000, e.g. 1.5 becomes 1500. The number of decimals
			// given further down tells the reader how to scale it back.
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, Math.Round(quantidade * 1000, 3)));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, siglaUnidadeMedida));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(precoUnitario * 1000, 3)));
			// Money is scaled to cents and rounded to a whole number, e.g. a discount of 3.456
			// becomes 346.
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(descontoSobreItem * 100, 0)));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(acrescimoSobreItem * 100, 0)));
			// The total is scaled by 100 but rounded to 2 decimals, not to 0 like the discount and
			// surcharge. A value with more than two decimals therefore keeps a fraction here.
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(valorTotalItem * 100, 2)));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, codigoTotalizadorParcial));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, qtdCasasDecimaisCampoQuantidade));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, qtdCasasDecimaisCampoPrecoUnitario));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 10, numeroDocumento));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, serieDocumento));
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 44, chaveAcessoDocumento));
			int tipoDocumentoAlternativoId;
			// Same mapping as in J1: manual invoice 1, NFe 2, anything else 3.
			if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.NotaFiscalManual)
				tipoDocumentoAlternativoId = 1;
			else if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.NFe)
				tipoDocumentoAlternativoId = 2;
			else
				tipoDocumentoAlternativoId = 3;
			linha.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, tipoDocumentoAlternativoId));
			return linha;
		}
	}
}
