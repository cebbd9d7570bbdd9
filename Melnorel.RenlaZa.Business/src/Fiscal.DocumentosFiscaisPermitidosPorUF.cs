/*
 * Assembles an in-memory table of fiscal-document rules, with one entry per state code and a final
 * "Padrao" entry, by building each DefinicaoDocumentosFiscaisPermitidosPorUF record by hand, one
 * after another. Each state's identification threshold and level come from a list of
 * ValorIdentificacaoObrigatoriaNFCE records. That list is obtained first, either from
 * NFCe.VerificarValorIdentificacaoObrigatoriaNFCe or from an embedded JSON fallback, so it must
 * exist before any entry is built. Two runtime conditions change the result.
 * Sistema.ModoDesenvolvimento turns on a config-file read and sets PR's contingency identification
 * flag. CacheDados.ModoDesenvolvimento or CacheDados.PafEcfGeral patch the SP entry after it is
 * built.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Melnorel.RenlaZa.Business
{
	public partial class Fiscal
	{
		/// <summary>
		/// Builds a new list on every call, and nothing here keeps it, so each call repeats the
		/// identification lookup and, in development mode, the config read. Entries are appended in
		/// a fixed order with "Padrao" always last; within this method the order of the state
		/// entries has no other effect.
		/// </summary>
		private static List<DefinicaoDocumentosFiscaisPermitidosPorUF> criarControleDocumentosFiscaisPermitidosPorUF()
		{
			List<ValorIdentificacaoObrigatoriaNFCE> valoresIdentificacaoObrigatoria = NFCe.VerificarValorIdentificacaoObrigatoriaNFCe() ?? "[{\"UF\":\"AL\",\"Valor\":\"500,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ_Nome_Endereco\"},{\"UF\":\"BA\",\"Valor\":\"500,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ\"},{\"UF\":\"CE\",\"Valor\":\"200,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ\"},{\"UF\":\"MA\",\"Valor\":\"5000,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ_Nome\"},{\"UF\":\"MG\",\"Valor\":\"100,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ_Nome\"},{\"UF\":\"PB\",\"Valor\":\"200,00\",\"IdentificacaoObrigatoria\":\"CPF_CNP_NOME_Endereco\"},{\"UF\":\"PE\",\"Valor\":\"5000,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ\"},{\"UF\":\"TO\",\"Valor\":\"2000,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ_Nome_Endereco\"},{\"UF\":\"RJ\",\"Valor\":\"2000,00\",\"IdentificacaoObrigatoria\":\"CPF_CNPJ\"}]".ToObjectFromJson<List<ValorIdentificacaoObrigatoriaNFCE>>();
			// Collects the rule records; each Add below contributes one state.
			List<DefinicaoDocumentosFiscaisPermitidosPorUF> definicoesPorUF = new List<DefinicaoDocumentosFiscaisPermitidosPorUF>();
			// Sets the pattern most states share: SAT_CF_e and NFC_e as principal documents, NFC_e
			// offline as the only contingency option, NFC_e as the default, and DANFE printing not
			// mandatory. The threshold expression finds the state with FirstOrDefault and, only if
			// a record exists, runs the same search again to read Valor. The fallback JSON has no
			// AC record, so the threshold here is 0.0. NivelIdentificacao receives the state code,
			// the same list and a per-state level as its last argument.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "AC",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AC") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AC").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("AC", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// Has the same shape as AC, plus ExigirIdentificacaoConsumidorEmissaoNFCeContingencia
			// hard-coded to true, which happens for only two states. When the fallback JSON is in
			// use, the AL record exists and the threshold comes from "500,00".
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "AL",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ExigirIdentificacaoConsumidorEmissaoNFCeContingencia = true,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AL") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AL").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("AL", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// Passes CPFouCNPJ_NomeRazao_Endereco to NivelIdentificacao instead of
			// DadosConsumidorQueExigemDestinatario, and that argument is the only difference from
			// the AC block. With no AM record in the fallback JSON, the threshold is 0.0.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "AM",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AM") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AM").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("AM", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_NomeRazao_Endereco)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "AP",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AP") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "AP").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("AP", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// The fallback record for BA gives "500,00" with level CPF_CNPJ, while this entry
			// passes CPFouCNPJ_NomeRazao_Endereco; NivelIdentificacao receives both the list
			// holding that record and this argument.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "BA",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "BA") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "BA").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("BA", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_NomeRazao_Endereco)
			});
			// Departs from the common pattern: SAT_CF_e_Contingencia is both a principal document
			// and the default, and the contingency list is empty, so this state offers no NFC_e
			// offline option. Its fallback threshold is read from the "200,00" record.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "CE",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.SAT_CF_e_Contingencia,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>(),
				DocumentoFiscalPadrao = TiposDocumentoFiscal.SAT_CF_e_Contingencia,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "CE") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "CE").Valor.ToDouble() : 0.0),
				ImpressaoDanfeNFCeObrigatoria = false,
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("CE", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_NomeRazao_Endereco)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "ES",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "ES") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "ES").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("ES", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "GO",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "GO") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "GO").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("GO", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_NomeRazao_Endereco)
			});
			// The MA fallback record gives "5000,00", the highest amount in the embedded JSON,
			// equal to PE's.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "MA",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MA") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MA").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("MA", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// Passes CPFouCNPJ_Nome as the level argument. The MG fallback threshold is "100,00",
			// the lowest amount in the embedded JSON.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "MG",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MG") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MG").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("MG", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_Nome)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "MT",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MT") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MT").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("MT", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// Keeps the common document lists but makes SAT_CF_e, not NFC_e, the default document.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "MS",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.SAT_CF_e,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MS") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "MS").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("MS", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "PA",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PA") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PA").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("PA", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// Is the second state with ExigirIdentificacaoConsumidorEmissaoNFCeContingencia
			// hard-coded to true. With the fallback JSON, its threshold comes from the "200,00"
			// record.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "PB",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PB") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PB").Valor.ToDouble() : 0.0),
				ExigirIdentificacaoConsumidorEmissaoNFCeContingencia = true,
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("PB", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_NomeRazao_Endereco)
			});
			// The PE fallback record gives "5000,00", so a sale must exceed that amount before the
			// identification rule for this state comes into play.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "PE",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PE") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PE").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("PE", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_NomeRazao_Endereco)
			});
			// Starts at 0 and changes only inside the development-mode branch; outside that mode
			// it stays 0 and nothing is logged.
			int nivel = 0;
			if (Sistema.ModoDesenvolvimento)
			{
				// Reads the "Nivel Identificacao Consumidor NFCe" key from cfwin.cfg in the
				// executable's folder and trims it, so a value of only spaces counts as blank in
				// the next test.
				string nivelConfigurado = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Nivel Identificacao Consumidor NFCe").Trim();
				if (Util.IsNullOrTrimEmpty(nivelConfigurado))
				{
					// Defaults to level 1 when the setting is missing or blank.
					nivel = 1;
				}
				else
				{
					// Accepts only integers from 0 through 2 and replaces anything else with 1;
					// for example, "5" or "-1" both become 1. Util.ToInt32 runs up to three times
					// on the same text: once for each bound check and once more for the value.
					nivel = ((Util.ToInt32(nivelConfigurado) >= 0 && Util.ToInt32(nivelConfigurado) <= 2) ? Util.ToInt32(nivelConfigurado) : 1);
				}
				// Writes the resulting level to the DEBUG log; a blank setting, for example,
				// produces "Nivel identificação consumidor = 1".
				Util.GerarLog(TiposLog.Debug, "Nivel identificação consumidor = " + nivel);
			}
			// Ties ExigirIdentificacaoConsumidorEmissaoNFCeContingencia to
			// Sistema.ModoDesenvolvimento, so the flag is true only in development mode, and
			// passes CPFouCNPJ_Nome as the level argument outside development mode, or the
			// configured level inside it (0 CPF_CNPJ, 1 CPF_CNPJ_Nome, 2 CPF_CNPJ_Nome_Endereco).
			// With no PR record in the fallback JSON, the threshold is 0.0.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "PR",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PR") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "PR").Valor.ToDouble() : 0.0),
				ExigirIdentificacaoConsumidorEmissaoNFCeContingencia = Sistema.ModoDesenvolvimento,
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("PR", valoresIdentificacaoObrigatoria, Sistema.ModoDesenvolvimento ? new[] { NivelIdentificacaoConsumidor.CPF_CNPJ, NivelIdentificacaoConsumidor.CPF_CNPJ_Nome, NivelIdentificacaoConsumidor.CPF_CNPJ_Nome_Endereco }[nivel] : NivelIdentificacaoConsumidor.CPFouCNPJ_Nome)
			});
			// The RJ record in the fallback JSON gives "2000,00", read here through the same
			// double lookup used by every state.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "RJ",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RJ") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RJ").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("RJ", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_NomeRazao_Endereco)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "RN",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RN") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RN").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("RN", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "RO",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RO") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RO").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("RO", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "RR",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RR") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RR").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("RR", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// Passes CPFouCNPJ_Nome as the level argument, like MG and PR. With no RS record in
			// the fallback JSON, the threshold is 0.0.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "RS",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>
				{
					TiposDocumentoFiscalContingencia.NFC_e_OFF_LINE
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RS") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "RS").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("RS", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_Nome)
			});
			// Matches CE in its principal documents and its SAT_CF_e_Contingencia default. This
			// initializer does not assign DocumentosFiscaisPermitidos_Contingencia, so that
			// property keeps whatever the type sets by default.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "SP",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.SAT_CF_e_Contingencia,
					TiposDocumentoFiscal.NFCe
				},
				DocumentoFiscalPadrao = TiposDocumentoFiscal.SAT_CF_e_Contingencia,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "SP") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "SP").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("SP", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.CPFouCNPJ_Nome)
			});
			// Keeps NFC_e as the default but has an empty contingency list. Its fallback threshold
			// is the "2000,00" record.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "TO",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e,
					TiposDocumentoFiscal.NFCe
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>(),
				DocumentoFiscalPadrao = TiposDocumentoFiscal.NFCe,
				ImpressaoDanfeNFCeObrigatoria = false,
				ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ = ((valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "TO") != null) ? valoresIdentificacaoObrigatoria.FirstOrDefault((ValorIdentificacaoObrigatoriaNFCE d) => d.UF == "TO").Valor.ToDouble() : 0.0),
				NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario = Fiscal.NivelIdentificacao("TO", valoresIdentificacaoObrigatoria, NivelIdentificacaoConsumidor.DadosConsumidorQueExigemDestinatario)
			});
			// Tests the CacheDados flags rather than the Sistema.ModoDesenvolvimento flag checked
			// earlier; either development mode or PafEcfGeral triggers the SP adjustment below.
			if (CacheDados.ModoDesenvolvimento || CacheDados.PafEcfGeral)
			{
				// Changes the SP entry already stored in definicoesPorUF in place: this line appends NFC_e
				// to its principal list, and the next line sets its printing flag to false. First
				// cannot throw here because SP was added unconditionally above, but the search
				// runs once for each statement.
				definicoesPorUF.First((DefinicaoDocumentosFiscaisPermitidosPorUF x) => x.UF == "SP").DocumentosFiscaisPermitidos_Principal.Add(TiposDocumentoFiscal.NFCe);
				definicoesPorUF.First((DefinicaoDocumentosFiscaisPermitidosPorUF x) => x.UF == "SP").ImpressaoDanfeNFCeObrigatoria = false;
			}
			// Is appended last, after every state and after the SP adjustment. The "Padrao" entry
			// allows only SAT_CF_e, has an empty contingency list and uses SAT_CF_e as its
			// default. It leaves the printing, contingency-identification, threshold and level
			// properties unassigned, so NivelIdentificacao is never called for it.
			definicoesPorUF.Add(new DefinicaoDocumentosFiscaisPermitidosPorUF
			{
				UF = "Padrao",
				DocumentosFiscaisPermitidos_Principal = new List<TiposDocumentoFiscal>
				{
					TiposDocumentoFiscal.SAT_CF_e
				},
				DocumentosFiscaisPermitidos_Contingencia = new List<TiposDocumentoFiscalContingencia>(),
				DocumentoFiscalPadrao = TiposDocumentoFiscal.SAT_CF_e
			});
			// Returns the list just built; since no field holds it, each caller gets its own
			// instance and can change it without affecting later calls.
			return definicoesPorUF;
		}


        public static TiposDocumentoFiscal ObterTipoDocumentoFiscalPadraoUF()
        {
            // The default document depends on the UF registered in Sistema.Registro.
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            // The default is accepted only if it is NFC-e, SAT CF-e or NF-e. Any other value, or
            // no definition, yields NFC-e. The default is not checked against
            // DocumentosFiscaisPermitidos_Principal.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null ||
                definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.NFCe && definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.SAT_CF_e && definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao != TiposDocumentoFiscal.NFe)
                return TiposDocumentoFiscal.NFCe;

            return definicaoDocumentosFiscaisPermitidosPorUF.DocumentoFiscalPadrao;
        }


        /// <summary>
        /// RN 376 - Impressão do DANFE para NFC-e 
        /// Obsevação: A obrigatoriedade da impressão do DANFE em papel nas UF abaixo tem validade limitada, devendo ser revista em ato específico da
        /// UF até o prazo indicado em parênteses: AM (31/12/2016), CE (31/12/2017), PR (29/02/2017), RJ (31/12/2017) e TO (31/12/2016)
        /// </summary>
        public static bool VerificarObrigatoriedadeImpressaoDanfeNFCe()
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            // With no definition, printing is taken as required, which is the stricter choice.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null)
                return true;

            return definicaoDocumentosFiscaisPermitidosPorUF.ImpressaoDanfeNFCeObrigatoria;
        }


        public static bool VerificarPAFECFObrigatorioUF(string uf)
        {
            // The UF must appear in UFs_PAFECF before anything else is checked, and that test is
            // an exact match, unlike the trimmed, case-insensitive lookup.
            if (Sistema.InformacoesAplicativo == null || Sistema.InformacoesAplicativo.UFs_PAFECF.IsNullOrEmpty() || !Sistema.InformacoesAplicativo.UFs_PAFECF.Contains(uf))
                return false;

            // This passes the given uf, and obterDocumentosFiscaisPermitidosPorUF resolves the
            // definition for that UF.
            DefinicaoDocumentosFiscaisPermitidosPorUF DefinicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(uf);

            // When no definition or no principal list exists for a listed UF, PAF-ECF is taken as
            // required.
            if (DefinicaoDocumentosFiscaisPermitidosPorUF == null || DefinicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal.IsNullOrEmpty())
                return true;

            // PAF-ECF is required only when every principal document is NFC-e. For example, {NFCe}
            // gives true and {NFCe, NFe} gives false.
            return !DefinicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal.Any(d => d != TiposDocumentoFiscal.NFCe);
        }


        public static bool VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            // Uses the registered UF of the installation, so the permission follows where the
            // system is registered.
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            // With no definition or no principal list, every document type is refused.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null || definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal == null)
                return false;

            return definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Principal.Contains(tipoDocumentoFiscal);
        }


        public static bool VerificarPermissaoGeracaoDocumentoFiscalContingencia(TiposDocumentoFiscalContingencia tipoDocumentoFiscalContingencia)
        {
            DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);

            // With no definition or no contingency list, every contingency type is refused. An
            // empty list, as in CE, SP and TO, also refuses them all.
            if (definicaoDocumentosFiscaisPermitidosPorUF == null || definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Contingencia == null)
                return false;

            return definicaoDocumentosFiscaisPermitidosPorUF.DocumentosFiscaisPermitidos_Contingencia.Contains(tipoDocumentoFiscalContingencia);
        }
	}
}
