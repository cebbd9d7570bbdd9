/*
 * Drives a Daruma fiscal printer (ECF) through the IECF contract by calling functions of the
 * DARUMA wrapper class. Most methods follow one pattern. They format arguments as fixed-width
 * strings, pre-size a space-filled buffer for any text the call writes back, and pass the native
 * return code through DARUMA.AnalisarRetornoECF. The analysed result goes into the shared
 * ControleECF.UltimoRetornoECF, which callers inspect instead of a return value, and a later call
 * inside the same method overwrites an earlier result. Multi-field answers are split on the ';'
 * separator, which editarArquivoConfiguracao writes into the DLL configuration during Inicializar.
 * Payment forms, non-fiscal totalizers and management report types are cached per instance after a
 * successful read. Readings that look for their output in pastaGeracaoArquivos first delete the
 * old file, and report the new path only when the command succeeded and the file exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF.API;

namespace Melnorel.RenlaZa.ECF
{
	/// <summary>
	/// Every piece of state here (the three caches, the edited-configuration flag and the output
	/// folder) lives per instance. A new instance therefore reads the lists from the printer again,
	/// and its first Inicializar rewrites the configuration.
	/// </summary>
	public class Daruma : IECF
	{
		#region FIELDS

		/// <summary>
		/// Caracter separador dos dados retornados pela DLL.
		/// </summary>
		private char caracterSeparadorDadosRetornoDaruma = ';';

		/// <summary>
		/// Set to true only after editarArquivoConfiguracao reports success inside Inicializar.
		/// Later Inicializar calls on the same instance then skip rewriting the configuration but
		/// still copy the DLLs.
		/// </summary>
		private bool editouArquivoINI;

		/// <summary>
		/// Pasta onde serão gerados os arquivos do ECF (Espelho MFD, LeituraX, etc).
		/// </summary>
		private string pastaGeracaoArquivos = Util.PastaArquivosFiscais;

		/// <summary>
		/// Null means not loaded yet. ObterTotalizadoresNaoFiscais fills it on the first successful
		/// read. ProgramarTotalizadorNaoFiscal appends to it only when it is already loaded, so a
		/// later read does not hide a newly programmed entry.
		/// </summary>
		private List<TotalizadorNaoFiscal> totalizadoresNaoFiscais;
		/// <summary>
		/// Null means the descriptions have not been read. Once it is non-null,
		/// ObterTiposRelatoriosGerenciais only refreshes counts on it.
		/// ProgramarTipoRelatorioGerencial creates the list when it is null and appends each type
		/// it programs.
		/// </summary>
		private List<TipoRelatorioGerencial> tiposRelatoriosGerenciais;
		/// <summary>
		/// Payment forms keyed by their 1-based position in the printer's answer. Null means not
		/// loaded. CadastrarFormasPagamento resets it to null after registering new forms, which
		/// forces a fresh read.
		/// </summary>
		private Dictionary<int, string> formasPagamento;

		#endregion FIELDS


		#region PROPERTIES

		/// <summary>
		/// Constant for this printer: payment forms have to be registered on it, which is what
		/// CadastrarFormasPagamento does.
		/// </summary>
		public Boolean NecessitaCadastroFormasPagamento
		{
			get { return true; }
		}

		/// <summary>
		/// quantidade de totalizadores não fiscais que a impressora suporta.
		/// </summary>
		public int LimiteQuantidadeTotalizadoresNaoFiscais
		{
			// Upper bound checked by ProgramarTotalizadorNaoFiscal before it programs a new index.
			get { return 18; }
		}

		/// <summary>
		/// quantidade de tipos de relatórios gerenciais que a impressora suporta.
		/// </summary>
		public int LimiteQuantidadeTiposRelatoriosGerenciais
		{
			// Upper bound checked by ProgramarTipoRelatorioGerencial before it programs a new
			// index.
			get {  return 19; }
		}

		#endregion PROPERTIES


		#region METHODS

		#region STATUS

		/// <summary>
		/// The dados argument is not read. Only the analysed return code of the status query is
		/// kept in ControleECF.UltimoRetornoECF, and the status text written into the buffer is not
		/// examined here.
		/// </summary>
		public void VerificarEstadoImpressora(VerificacaoEstadoImpressora dados)
		{
			// Selects the "ECF" product in the DLL before the status query.
			DARUMA.eDefinirProduto_Daruma("ECF");
			string status = new string(' ', 14);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rStatusImpressora_ECF_Daruma(ref status));
		}

		/// <summary>
		/// Makes two queries. The integer status query with index 12 decides whether a document is
		/// open, and when one is, the single-character information "56" selects the document type.
		/// The second call overwrites UltimoRetornoECF, so the stored result reflects the type
		/// query.
		/// </summary>
		public TipoDocumentoECF? VerificarDocumentoAberto()
		{
			// Starts at 2, not 0, so a call that does not write the value falls through to the
			// type query instead of reporting no document.
			int documentoAberto = 2;
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rConsultaStatusImpressoraInt_ECF_Daruma(12, ref documentoAberto));

			// Zero returns Nenhum right away, with no second call to the printer.
			if (documentoAberto == 0)
				return TipoDocumentoECF.Nenhum;

			string tipoDocumento = new string(' ', 1);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("56", ref tipoDocumento));

			int codigoDocumento = 0;
			// TryParse leaves 0 when the character is not a digit, which lands in the default
			// branch and returns Nenhum. For example, "3" maps to ComprovanteCreditoDebito and "7"
			// maps to Nenhum.
			int.TryParse(tipoDocumento.Substring(0, 1), out codigoDocumento);

			switch (codigoDocumento)
			{
				case 1:
					return TipoDocumentoECF.CupomFiscal;
				case 2:
					return TipoDocumentoECF.ComprovanteOperacaoNaoFiscal;
				case 3:
					return TipoDocumentoECF.ComprovanteCreditoDebito;
				case 4:
					return TipoDocumentoECF.RelatorioGerencial;
				default:
					return TipoDocumentoECF.Nenhum;
			}
		}

		#endregion

		#region PRIVATE METHODS
		
		/// <summary>
		/// Obtém a data e hora da última Redução Z.
		/// </summary>
		/// <returns>Data e hora da última Redução Z</returns>
		private DateTime ObterDataHoraUltimaReducaoZ()
		{
			// The 14-character buffer matches the parse format length, 2+2+4+2+2+2 = 14 for
			// ddMMyyyyHHmmss.
			string sRetorno = new string(' ', 14); // data
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("154", ref sRetorno));

			DateTime dataUltimaRZ = DateTime.MinValue;

			// se aconteceu algum problema, assumir a data atual
			if (!DateTime.TryParseExact(sRetorno.Trim(), "ddMMyyyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataUltimaRZ))
				dataUltimaRZ = DateTime.Now;

			return dataUltimaRZ;
		}
		#endregion

		#region LEITURAS

		/// <summary>
		/// Reads the last Z reduction record into a 1209-character buffer, splits it on the
		/// separator and maps fixed field positions onto a ReducaoZ. It returns null when the
		/// record read fails or when reading the non-fiscal totalizer names fails. It returns an
		/// otherwise empty ReducaoZ when the Z counter in field 28 is zero or less. Money fields
		/// are integer cents, divided by 100 and rounded to two decimals.
		/// </summary>
		public ReducaoZ LerDadosUltimaReducaoZ()
		{
			string resultado = new string(' ', 1209);

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarDadosReducaoZ_ECF_Daruma(ref resultado));
			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				return null;
			// The whole raw record is logged on every successful read, under the Inconsistencia
			// log type.
			Util.GerarLog(TiposLog.Inconsistencia, "Dados da Redução Z: " + resultado);

			ReducaoZ reducaoZ = new ReducaoZ();
			// Fields up to index 44 are accessed below, so an answer with fewer fields throws
			// IndexOutOfRangeException instead of returning null.
			string[] sResultado = resultado.Split(caracterSeparadorDadosRetornoDaruma);

			// 27-02 - Contador de Reinicio da Operação
			// 28-4  - Contador de Redução Z
			// 29-4  - número de reduções restantes
			// 30-8  - Contador de Ordem de Operação
			// 31-4  - Quantidade de cupons emitidos com problema
			// 32-6  - Contador de Cupom Fiscal
			short contadorReducaoZ = Util.ToInt16(sResultado[28]);

			#region Dados Gerais

			// A zero or negative counter returns before any date, total or totalizer is filled in.
			if (contadorReducaoZ <= 0)
				return reducaoZ;

			reducaoZ.ContadorReducaoZ = contadorReducaoZ;

	        // This makes another printer call, which overwrites ControleECF.UltimoRetornoECF. If
	        // that read cannot be parsed, the emission time becomes the local clock.
	        reducaoZ.DataHoraEmissao = this.ObterDataHoraUltimaReducaoZ();

			reducaoZ.ContadorReinicioOperacao = Util.ToInt16(sResultado[27]);
			reducaoZ.ContadorOrdemOperacao = Util.ToInt32(sResultado[30]);
			reducaoZ.ContadorCupomFiscal = Util.ToInt32(sResultado[32]);
			
			// Cents to currency. For example, "000000012345" becomes 12345 / 100 = 123.45.
			reducaoZ.TotalGeral = Math.Round(Util.ToDouble(sResultado[1]) / 100.0,2);
			reducaoZ.NumeroReducoesRestantes = Util.ToInt16(sResultado[29]);

			DateTime dataLeitura;
			// se aconteceu algum problema, assumir a data de emissão da RZ
			if (!DateTime.TryParseExact(sResultado[0], "ddMMyyyy", CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out dataLeitura))
			{
				
				// The fallback takes the date part of the emission time, which may itself already
				// be the local clock.
				dataLeitura = reducaoZ.DataHoraEmissao.Date;

				Util.GerarLog(TiposLog.Inconsistencia, "Assumindo data de emissão da RZ como data de movimento. Data Mov. retornada pelo ECF: " + sResultado[0]);
			}
			reducaoZ.DataMovimento = dataLeitura;

			#endregion

			#region Totalizadores Não Fiscais


			double total = 0, totalOperacoes;
			// Field 22 holds one 14-digit cents amount per non-fiscal totalizer, concatenated in
			// printer order. Field 44 holds the matching 4-digit operation counts.
			var naoFiscais = sResultado[22];

			// Turning every '0' into a space and trimming leaves an empty string when the field
			// has only zeros or blanks. In that case the totalizer names are not read at all, and
			// no non-fiscal entries are added.
			if (naoFiscais.Replace('0', ' ').Trim().Length > 0)
			{
				var naoFiscaisQuantidade = sResultado[44];   //Contador Totalizadores Não Fiscais

				// This extra printer call overwrites ControleECF.UltimoRetornoECF. If it fails,
				// the whole method returns null even though the general data was already parsed.
				List<TotalizadorNFReducaoZ> totalizadoresNF = this.LerTotalizadoresNaoFiscais();

				if (totalizadoresNF == null)
					return null;

				foreach (TotalizadorNFReducaoZ totalizadorNF in totalizadoresNF)
				{
					// IndiceECF is 1-based, so totalizer 3 reads the amount at characters 28 to
					// 41. Inside the count block it reads characters 8 to 11.
					int indice = (totalizadorNF.IndiceECF - 1) * 14;
					// Totalizers whose slot lies beyond the end of the amount field are skipped
					// silently.
					if (naoFiscais.Length >= (indice + 14))
					{
						totalizadorNF.TotalOperacoes = Util.ToDouble(naoFiscais.Substring(indice, 14)) / 100;
						totalizadorNF.TotalOperacoes = Math.Round(totalizadorNF.TotalOperacoes, 2);

						// Totalizers with a zero amount are left out. An amount is kept only when
						// its 4-digit count slot also exists.
						if (totalizadorNF.TotalOperacoes != 0)
						{
							indice = (totalizadorNF.IndiceECF - 1) * 4;
							if (naoFiscaisQuantidade.Length >= (indice + 4))
							{
								totalizadorNF.ContadorOperacoes = Util.ToInt32(naoFiscaisQuantidade.Substring(indice, 4));
								totalizadorNF.ReducaoZ = reducaoZ;
								reducaoZ.TotalizadoresNF.Add(totalizadorNF);
								// Only the totalizers actually added go into total, which later
								// becomes the TotalOperacoesNaoFiscais entry.
								total = Math.Round(total + totalizadorNF.TotalOperacoes, 2);
							}
						}
					}
				}
			}
			#endregion
			#region Valores Fixos

			// Each fixed-position value below is added only when it is positive, so zero totals
			// never appear in TotalizadoresParciais.
			totalOperacoes = Math.Round(Util.ToDouble(sResultado[7]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosICMS, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[8]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosISSQN, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[5]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[6]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosISSQN, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[3]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosICMS, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[4]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosISSQN, ValorTotalizador = totalOperacoes });

			// These types combine two adjacent fields. Each field is rounded separately before
			// summing, for example 10.00 + 2.50 = 12.50 for one entry.
			totalOperacoes = Math.Round(Util.ToDouble(sResultado[12]) / 100.0, 2) + Math.Round(Util.ToDouble(sResultado[13]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoICMS, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[18]) / 100.0, 2) + Math.Round(Util.ToDouble(sResultado[19]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoISSQN, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[14]) / 100.0, 2) + Math.Round(Util.ToDouble(sResultado[15]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[20]) / 100.0, 2) + Math.Round(Util.ToDouble(sResultado[21]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteISSQN, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[10]) / 100.0, 2) + Math.Round(Util.ToDouble(sResultado[11]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[16]) / 100.0, 2) + Math.Round(Util.ToDouble(sResultado[17]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaISSQN, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[24]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosOperacoesNaoFiscais, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[23]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosOperacoesNaoFiscais, ValorTotalizador = totalOperacoes });

			totalOperacoes = Math.Round(Util.ToDouble(sResultado[25]) / 100.0, 2);
			if (totalOperacoes > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosOperacoesNaoFiscais, ValorTotalizador = totalOperacoes });

			// Uses the sum of the non-fiscal totalizers accepted above, not a field of the record.
			if (total > 0)
				reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalOperacoesNaoFiscais, ValorTotalizador = total });

			#endregion

			#region Aliquotas

			// Field 26 lists the tax rates as 5-character entries, a type letter followed by four
			// digits. Field 9 lists the matching 14-digit cents base amounts in the same order.
			// The loop consumes 14 characters from the amounts and 5 from the rates per step.
			string tiposAliquota = sResultado[26].Trim(), aliquota = sResultado[9].Trim();
			short numero = 0;
			while (aliquota.Length >= 14)
			{
				// The counter advances even for zero amounts, so IndiceECF keeps the printer's
				// position for the entries that are added.
				numero++;
				double valorTotalizador = Util.ToDouble(aliquota.Substring(0, 14)) / 100;
				if (valorTotalizador > 0)
				{
					var totalAliq = new TotalizadorParcialReducaoZ();
					// Needs at least 5 characters left in the rate list. If the amounts outlast
					// the rates, Substring throws.
					totalAliq.Percentual = Util.ToDouble(tiposAliquota.Substring(1, 4)) / 100;
					totalAliq.IndiceECF = numero;
					totalAliq.ReducaoZ = reducaoZ;
					totalAliq.BaseCalculo = valorTotalizador;
					// Tax is truncated, not rounded. For example, base 12.35 at 18.00 gives 12.35
					// * 18.00 = 222.3, truncated to 222 and divided by 100, which is 2.22.
					totalAliq.ValorTotalizador = (Math.Truncate(valorTotalizador * totalAliq.Percentual) / 100);
					// A rate entry starting with "S" is booked as ISSQN. Any other letter is
					// booked as ICMS.
					if (tiposAliquota.StartsWith("S"))
						totalAliq.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoISSQN;
					else
						totalAliq.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoICMS;
					totalAliq.ReducaoZ = reducaoZ;
					reducaoZ.TotalizadoresParciais.Add(totalAliq);
				}
				aliquota = aliquota.Substring(14);
				tiposAliquota = tiposAliquota.Substring(5);
			}
			#endregion

			// Identification is copied from the shared ControleECF.DadosECF, so that object must
			// already be populated.
			reducaoZ.NumeroECF = ControleECF.DadosECF.NumeroECF;
			reducaoZ.VersaoFirmwareECF = ControleECF.DadosECF.VersaoFirmware;
			reducaoZ.DataHoraGravacaoFirmware = ControleECF.DadosECF.DataHoraGravacaoFirmware;
			reducaoZ.DataHoraGravacaoUsuario = ControleECF.DadosECF.DataHoraGravacaoUsuario;
			reducaoZ.ECF = ControleECF.DadosECF; 

			reducaoZ.NumeroUsuarioECF = ControleECF.DadosECF.NumeroUsuario;

			// Keeps the raw answer text alongside the parsed values.
			reducaoZ.DadosLeituraECF = resultado;

			#region data hora instalacao firmware / usuario

			// DateTime.MinValue means the recording date is not known yet. It is fetched once
			// through ControleECF.Realizar and stored back into the shared DadosECF, so later
			// reductions reuse it. If the command fails, the value stays MinValue.
			if (ControleECF.DadosECF.DataHoraGravacaoUsuario == DateTime.MinValue)
			{
				LeituraDataHoraGravacaoUsuario leituraDHGravacaoUsuario = new LeituraDataHoraGravacaoUsuario();
				if (ControleECF.Realizar(leituraDHGravacaoUsuario).SucessoComando)
                    ControleECF.DadosECF.DataHoraGravacaoUsuario = (leituraDHGravacaoUsuario.Resultado != null ? (DateTime)leituraDHGravacaoUsuario.Resultado : DateTime.MinValue);
			}

			if (ControleECF.DadosECF.DataHoraGravacaoFirmware == DateTime.MinValue)
			{
				LeituraDataHoraGravacaoFirmware leituraDHGravacaoFirmware = new LeituraDataHoraGravacaoFirmware();
				if (ControleECF.Realizar(leituraDHGravacaoFirmware).SucessoComando)
                    ControleECF.DadosECF.DataHoraGravacaoFirmware = (leituraDHGravacaoFirmware.Resultado != null ? (DateTime)leituraDHGravacaoFirmware.Resultado : DateTime.MinValue);
			}

			// Assigned again because the earlier copy was taken before the lazy fetch and may
			// still have been MinValue.
			reducaoZ.DataHoraGravacaoUsuario = ControleECF.DadosECF.DataHoraGravacaoUsuario;
			reducaoZ.DataHoraGravacaoFirmware = ControleECF.DadosECF.DataHoraGravacaoFirmware;

			#endregion

			return reducaoZ;
		}

		/// <summary>
		/// Reads the non-fiscal totalizer names into a 360-character buffer (24 * 15) and returns
		/// fresh objects on every call. Unlike ObterTotalizadoresNaoFiscais, it keeps no cache. It
		/// returns null when the read fails.
		/// </summary>
		public List<TotalizadorNFReducaoZ> LerTotalizadoresNaoFiscais()
		{
			string resultado = new string(' ', 24 * 15);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rLerCNF_ECF_Daruma(ref resultado));
			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				return null;
			var totalizadores = new List<TotalizadorNFReducaoZ>();

			int indice = 0;

			var auxiliar = resultado.Split(caracterSeparadorDadosRetornoDaruma);

			foreach (var totalizadorNF in auxiliar)
			{
				var descricao = totalizadorNF.Trim();
				// The index is the position in the split, so empty slots still use up a number.
				// For example, "A;;B" gives 1 = "A", 2 = "" and 3 = "B".
				indice++;
				var totalizador = new TotalizadorNFReducaoZ();
				totalizador.IndiceECF = indice;
				totalizador.Descricao = descricao;
				totalizadores.Add(totalizador);
			}
			return totalizadores;
		}

		/// <summary>
		/// Throws instead of returning null. The first query requests ten information items joined
		/// with '+' and needs at least ten separated fields back. Field 0 holds 28 consecutive
		/// 13-digit cents amounts: positions 1 to 16 become one entry per tax rate, and positions
		/// 17 to 28 are grouped by tax type. Fields 1 to 9 each add a single entry when positive.
		/// </summary>
		public List<TotalizadorParcialReducaoZ> LerTotalizadoresParciaisTributados()
		{
			string resultado = new string(' ', 491);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("3+11+12+13+14+15+16+17+18+19", ref resultado));

			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				throw new Exception("Não foi possível ler os totalizadores parciais tributados do ECF");
			var auxiliar = resultado.Split(caracterSeparadorDadosRetornoDaruma);

			// Indices 0 to 9 of this split are read below, so fewer than ten fields is rejected up
			// front.
			if (auxiliar.Length < 10)
				throw new Exception("Não foi possível ler os totalizadores parciais tributados do ECF (número de totalizadores inválido)");

			// The tax-rate table is read with a 150-character buffer (12 * 10 + 30), the same size
			// ObterAliquotas uses.
			resultado = new string(' ', 12 * 10 + 30);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rLerAliquotas_ECF_Daruma(ref resultado));

			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				throw new Exception("Não foi possível ler as alíquotas do ECF");

			string[] sAliquota = resultado.ToString().Split(caracterSeparadorDadosRetornoDaruma, ';');

			var totalizadores = new List<TotalizadorParcialReducaoZ>();
			string aux = auxiliar[0];

			var totais = new Dictionary<TiposTotalizadorParcialReducaoZ, TotalizadorParcialReducaoZ>();

			// Each position consumes 13 characters, so field 0 must be at least 28 * 13 = 364
			// characters long or Substring throws.
			for (int i = 1; i <= 28; i++)
			{
				string res = aux.Substring(0, 13);
				aux = aux.Substring(13);

				double base_calculo = Math.Round(Util.ToDouble(res) / 100.0, 2);
				// The 13 characters were already consumed, so skipping a zero amount keeps later
				// positions aligned.
				if (base_calculo <= 0)
					continue;

				if (i < 17)
				{
					TotalizadorParcialReducaoZ totZmain = new TotalizadorParcialReducaoZ();

					totZmain.IndiceECF = (short)i;
					totZmain.BaseCalculo = base_calculo;
					totZmain.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoICMS;

					// The rate for position i is at index i - 1, and this length check keeps that
					// index inside the rate list. A position without a rate keeps percentage 0 and
					// the ICMS type.
					if (sAliquota.Length >= i)
					{
						// Only the digits of the rate entry are used, divided by 100. For example,
						// digits 1800 give 18.00.
						totZmain.Percentual = Math.Round((Util.ToDouble(Util.ObterApenasNumeros(sAliquota[i - 1])) / 100.0), 2);

						// A rate starting with "S", in either case, turns the entry into ISSQN.
						if (!Util.IsNullOrTrimEmpty(sAliquota[i - 1]) && sAliquota[i - 1].ToUpper().StartsWith("S"))
							totZmain.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoISSQN;
					}

					totalizadores.Add(totZmain);
				}
				else
				{
					TiposTotalizadorParcialReducaoZ tipoTotalizador;
					// Positions 17 to 26 map two at a time onto one tax type. Positions 27 and 28
					// both map to NaoIncidenteISSQN, 28 through the default branch.
					switch (i)
					{
						case 17:
						case 18:
							tipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS;
							break;
						case 19:
						case 20:
							tipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoICMS;
							break;
						case 21:
						case 22:
							tipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS;
							break;
						case 23:
						case 24:
							tipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaISSQN;
							break;
						case 25:
						case 26:
							tipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoISSQN;
							break;
						case 27:
							tipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteISSQN;
							break;
						default:
							tipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteISSQN;
							break;
					}

					// The first positive amount of a type creates its entry, and later ones add to
					// its base. For example, position 17 at 10.00 and position 18 at 5.50 give one
					// SubstituicaoTributariaICMS entry with base 15.50. A type whose positions are
					// all zero is absent.
					if (!totais.ContainsKey(tipoTotalizador))
					{
						totais.Add(tipoTotalizador, new TotalizadorParcialReducaoZ());
						totais[tipoTotalizador].TipoTotalizador = tipoTotalizador;
					}

					totais[tipoTotalizador].BaseCalculo = Math.Round(totais[tipoTotalizador].BaseCalculo + base_calculo, 2);
				}
			}

			// The grouped totals are appended after all per-rate entries.
			totalizadores.AddRange(totais.Values);

			double total_nao_isencoes = Math.Round(Util.ToDouble(auxiliar[1]) / 100.0, 2);
			if (total_nao_isencoes > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosICMS, BaseCalculo = total_nao_isencoes });

			double total_isencoes = Math.Round(Util.ToDouble(auxiliar[2]) / 100.0, 2);
			if (total_isencoes > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosICMS, BaseCalculo = total_isencoes });

			double total_subst_tribut = Math.Round(Util.ToDouble(auxiliar[3]) / 100.0, 2);
			if (total_subst_tribut > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS, BaseCalculo = total_subst_tribut });

			double total_cancel = Math.Round(Util.ToDouble(auxiliar[4]) / 100.0, 2);
			if (total_cancel > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosISSQN, BaseCalculo = total_cancel });

			double total_descontos = Math.Round(Util.ToDouble(auxiliar[5]) / 100.0, 2);
			if (total_descontos > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosISSQN, BaseCalculo = total_descontos });

			double total_acrescimos = Math.Round(Util.ToDouble(auxiliar[6]) / 100.0, 2);
			if (total_acrescimos > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosISSQN, BaseCalculo = total_acrescimos });

			double total_trib_icms_iss = Math.Round(Util.ToDouble(auxiliar[7]) / 100.0, 2);
			if (total_trib_icms_iss > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosOperacoesNaoFiscais, BaseCalculo = total_trib_icms_iss });

			double total_subst_tributaria = Math.Round(Util.ToDouble(auxiliar[8]) / 100.0, 2);
			if (total_subst_tributaria > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosOperacoesNaoFiscais, BaseCalculo = total_subst_tributaria });

			double total_descontos0709 = Math.Round(Util.ToDouble(auxiliar[9]) / 100.0, 2);
			if (total_descontos0709 > 0)
				totalizadores.Add(new TotalizadorParcialReducaoZ { TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosOperacoesNaoFiscais, BaseCalculo = total_descontos0709 });

			return totalizadores;
		}
		#endregion

		#region VENDA

		/// <summary>
		/// Without a CPF, the name and address are blanked too, so customer data is sent only
		/// together with a CPF. With a CPF, a null name or address becomes empty. The fields are
		/// cut to 20, 30 and 79 characters by Util.SubstringEx. Exceptions are rewrapped as
		/// ECFException&lt;AberturaCupom&gt;, while a refusal by the printer shows only in
		/// UltimoRetornoECF.
		/// </summary>
		public void AbrirCupom(AberturaCupom dados)
		{
			try
			{
				string cpf = dados.CPFCliente;
				string nome = dados.NomeCliente;
				string endereco = dados.EnderecoCliente;

				if (Util.IsNullOrTrimEmpty(cpf))
				{
					//não checa a verificação da identificação do cliente.
					cpf = string.Empty;
					nome = string.Empty;
					endereco = string.Empty;
				}
				else
				{
					if (nome == null)
						nome = string.Empty;
					if (endereco == null)
						endereco = string.Empty;
				}

				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCFAbrir_ECF_Daruma(Util.SubstringEx(cpf,20), Util.SubstringEx(nome, 30), Util.SubstringEx(endereco, 79)));
			}

			catch (Exception e)
			{
				throw new ECFException<AberturaCupom>(e.Message, e);
			}
		}

		public void CancelarCupom(CancelamentoCupom dados)
		{
			try
			{
				// The dados argument is not read: the cancel command takes no parameters.
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCFCancelar_ECF_Daruma());
			}
			catch (Exception e)
			{
				throw new ECFException<CancelamentoCupom>(e.Message, e);
			}
		}

		/// <summary>
		/// Builds the tax code string, formats quantity, price and adjustment, and sends the item
		/// in a single sale call. Any exception, including a null unit of measure, is rewrapped as
		/// ECFException&lt;VendaItem&gt;.
		/// </summary>
		public void VenderItem(VendaItem dados)
		{
			try
			{
				#region imposto

				// Kept as the code when TipoTributacao matches none of the cases below.
				string imposto = "II";
				switch (dados.TipoTributacao)
				{
					case TipoTributacaoECF.Tributado:
						//se o índice da alíquota do ECF tiver sido informado, utiliza-lo
						if (dados.IndiceAliquotaECF > 0)
						{
							// A known printer rate index is sent as two digits, for example 3
							// becomes "03".
							imposto = dados.IndiceAliquotaECF.ToString("00");
						}
						else //senão informa o imposto na mão
						{
							// Without an index, the code is the type letter plus the percentage.
							// For example, ICMS at 18 gives "I18,00". The format uses the current
							// culture, and any '.' separator is replaced with ','.
							imposto = ((dados.TipoImposto == TipoImpostoECF.ICMS ? "I" : "S") + dados.PercentualAliquota.ToString("00.00").Replace('.', ','));
						}
						break;
					case TipoTributacaoECF.Isento:
						imposto = (dados.TipoImposto == TipoImpostoECF.ICMS ? "II" : "ISS");
						break;
					case TipoTributacaoECF.NaoIncidente:
						imposto = (dados.TipoImposto == TipoImpostoECF.ICMS ? "NN" : "NSS");
						break;
					case TipoTributacaoECF.SubstituicaoTributaria:
						imposto = (dados.TipoImposto == TipoImpostoECF.ICMS ? "FF" : "FSS");
						break;
				}

				#endregion

				// The three-decimal formats use the current culture's decimal separator, for
				// example "2,500" for 2.5 under pt-BR.
				string sValor = dados.ValorUnitario.ToString("0.000");
				string sQuantidade = dados.Quantidade.ToString("0.000");

				#region desconto acréscimo
				string valorAcrescimoDesconto = dados.DescontoAcrescimo.ToString("0.00");		//valor do desconto/acréscimo.

				// The adjustment is always sent as an absolute amount: "A$" for Acrescimo and "D$"
				// for every other type, including when the value is 0.00. PadRight(3) pads short
				// units but does not cut long ones.
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCFVender_ECF_Daruma(imposto, sQuantidade, sValor, (dados.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo ? "A$" : "D$"), valorAcrescimoDesconto, dados.Codigo.ToString(), dados.UnidadeMedida.PadRight(3), dados.Descricao));
				#endregion
			}
			catch (Exception e)
			{
				throw new ECFException<VendaItem>(e.Message, e);
			}
		}

		public void CancelarItem(CancelamentoItem dados)
		{
			try
			{
				// The item number is sent as three digits, for example 7 becomes "007".
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCFCancelarItem_ECF_Daruma(dados.Numero.ToString("000")));
			}
			catch (Exception e)
			{
				throw new ECFException<CancelamentoItem>(e.Message, e);
			}
		}
		#endregion

		#region LEITURAS

		public void EmitirLeituraX()
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iLeituraX_ECF_Daruma());
		}

		/// <summary>
		/// Asks for a custom X reading written to Retorno.txt in the output folder. The old file is
		/// deleted first, so a file that exists afterwards is taken as the new one. Failure to
		/// delete is ignored. The path is returned only when the command succeeded and the file
		/// exists; otherwise the result is empty.
		/// </summary>
		public string EmitirLeituraXSerial()
		{
			string pathCompleto = Path.Combine(pastaGeracaoArquivos, "Retorno.txt");

			//excluí o arquivo anterior.
			if (File.Exists(pathCompleto))
			{
				try
				{
					File.Delete(pathCompleto);
				}
				catch { }
			}

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rLeituraXCustomizada_ECF_Daruma(pathCompleto));

			if (ControleECF.UltimoRetornoECF.SucessoComando)
			{
				//se o arquivo for gerado, retorna o caminho completo.
				if (File.Exists(pathCompleto))
				{
					return pathCompleto;
				}
			}

			//se não chegar até aqui retornar um caminho vazio.
			return string.Empty;
		}

		/// <summary>
		/// DateTime.MinValue sends empty date and time strings. Any other value is split into
		/// six-digit ddMMyy and HHmmss strings.
		/// </summary>
		public void EmitirReducaoZ(EmissaoReducaoZ dados)
		{
			string sData = string.Empty;
			string sHora = string.Empty;

			if (dados.Data != DateTime.MinValue)
			{
				sData = dados.Data.ToString("ddMMyy");
				sHora = dados.Data.ToString("HHmmss");
			}

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iReducaoZ_ECF_Daruma(sData, sHora));
		}
		
		/// <summary>
		/// Emiti a leitura da memória fiscal da intervalo de datas informado.
		/// </summary>
		/// <param name="dados">os dados para realizar essa emissão.</param>
		public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorData dados)
		{
			// Both bounds are sent as six-digit ddMMyy dates.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iMFLer_ECF_Daruma(dados.Inicio.ToString("ddMMyy"), dados.Fim.ToString("ddMMyy")));
		}

		/// <summary>
		/// Emiti a leitura da memória fiscal do intervalo de reduções Z informado.
		/// </summary>
		/// <param name="dados">os dados para realizar essa emissão.</param>
		public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ dados)
		{
			// Reduction counters are zero-padded to six digits, for example 42 becomes "000042".
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iMFLer_ECF_Daruma(dados.Inicio.ToString().PadLeft(6, '0'), dados.Fim.ToString().PadLeft(6, '0')));
		}

		/// <summary>
		/// Serial memory reading by date that writes into Retorno.txt. It follows the same delete,
		/// check and return-path sequence as EmitirLeituraXSerial.
		/// </summary>
		public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados)
		{
			string pathCompleto = System.IO.Path.Combine(pastaGeracaoArquivos, "Retorno.txt");

			//excluí o arquivo anterior.
			if (System.IO.File.Exists(pathCompleto))
			{
				try
				{
					System.IO.File.Delete(pathCompleto);
				}
				catch { }
			}
			
			// LMFCompleta is written on every call, so each reading uses the mode requested in
			// dados. Its return code is not analysed, and UltimoRetornoECF reflects only the
			// reading.
			DARUMA.regAlterarValor_Daruma("LMFCompleta", dados.Completa ? "1" : "0");

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iMFLerSerial_ECF_Daruma(dados.Inicio.ToString("ddMMyy"), dados.Fim.ToString("ddMMyy")));

			if (ControleECF.UltimoRetornoECF.SucessoComando)
			{
				//se o arquivo for gerado, retorna o caminho completo.
				if (System.IO.File.Exists(pathCompleto))
				{
					return pathCompleto;
				}
			}

			//se não chegar até aqui retornar um caminho vazio.
			return string.Empty;
		}

		/// <summary>
		/// Same flow as the date-based serial reading, with six-digit zero-padded reduction
		/// counters as bounds.
		/// </summary>
		public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados)
		{
			string pathCompleto = System.IO.Path.Combine(pastaGeracaoArquivos, "Retorno.txt");

			//excluí o arquivo anterior.
			if (System.IO.File.Exists(pathCompleto))
			{
				try
				{
					System.IO.File.Delete(pathCompleto);
				}
				catch { }
			}

			DARUMA.regAlterarValor_Daruma("LMFCompleta", dados.Completa ? "1" : "0");

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iMFLerSerial_ECF_Daruma(dados.Inicio.ToString("000000"), dados.Fim.ToString("000000")));

			if (ControleECF.UltimoRetornoECF.SucessoComando)
			{
				//se o arquivo for gerado, retorna o caminho completo.
				if (System.IO.File.Exists(pathCompleto))
				{
					return pathCompleto;
				}
			}

			//se não chegar até aqui retornar um caminho vazio.
			return string.Empty;
		}
		#endregion

		#region MOVIMENTAÇÕES DE CAIXA

		public void EmitirSuprimento(EmissaoSuprimento dados)
		{
			// The value is formatted by Util.ToString with the "0.00" format. The second argument
			// is an empty string.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iSuprimento_ECF_Daruma(Util.ToString(dados.Valor, "0.00", true), string.Empty));
		}

		public void EmitirSangria(EmissaoSangria dados)
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iSangria_ECF_Daruma(Util.ToString(dados.Valor, "0.00", true), string.Empty));
		}

		public void AbrirRelatorioGerencial(AberturaRelatorioGerencial dados)
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iRGAbrirIndice_ECF_Daruma(dados.IndiceTipoRelatorioGerencial));
		}

		public void ImprimirEmRelatorioGerencial(ImpressaoEmRelatorioGerencial dados)
		{
			// The text is split into blocks by Util with size argument 619 and sent one at a time.
			// Printing stops at the first failed block, so UltimoRetornoECF holds that failure and
			// the remaining blocks are not sent.
			IEnumerable<string> chunks = Util.DividirTextoEmBlocosParaImpressaoEmECF(dados.Texto, 619);
			foreach (string chunk in chunks)
			{
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iRGImprimirTexto_ECF_Daruma(chunk));
				if (!ControleECF.UltimoRetornoECF.SucessoComando)
					break;
			}
		}

		public void ImprimirEmComprovanteCreditoDebito(ImpressaoComprovanteCreditoDebito dados)
		{
			// Same block-by-block printing and stop-on-failure rule as the management report.
			IEnumerable<string> chunks = Util.DividirTextoEmBlocosParaImpressaoEmECF(dados.Texto, 619);
			foreach (string chunk in chunks)
			{
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCCDImprimirTexto_ECF_Daruma(chunk));
				if (!ControleECF.UltimoRetornoECF.SucessoComando)
					break;
			}
		}

		public void AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dados)
		{
			// Sends the payment description, the constant "1", the COO as six digits and the value
			// with two decimals, followed by three empty strings.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCCDAbrir_ECF_Daruma(dados.DescricaoFormaPagamento, "1", dados.Coo.ToString("000000"), dados.Valor.ToString("0.00"), string.Empty, string.Empty, string.Empty));
		}

		public void FecharComprovanteCreditoDebito(FechamentoComprovanteCreditoDebito dados)
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCCDFechar_ECF_Daruma());
		}

		public void FecharRelatorioGerencial(FechamentoRelatorioGerencial dados)
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iRGFechar_ECF_Daruma());
		}
		#endregion
		
		#region INICIALIZAÇÃO

		/// <summary>
		/// Reads the tax-rate table into a 150-character buffer. Only entries exactly 5 characters
		/// long with a positive percentage are kept. IndiceECF is the entry's position plus one, so
		/// skipped entries do not shift the numbering. For example, "T1800" in the first slot gives
		/// index 1, 18.00 and ICMS, and "S0500" gives 5.00 and ISS.
		/// </summary>
		public List<AliquotaECF> ObterAliquotas()
		{
			try
			{
				List<AliquotaECF> aliquotas = new List<AliquotaECF>();
				string resultado = new string(' ', 12 * 10 + 30);
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rLerAliquotas_ECF_Daruma(ref resultado));
				string[] sResultado = (resultado.ToString() ?? string.Empty).Split(caracterSeparadorDadosRetornoDaruma);

				for (short i = 0; i < sResultado.Length; i++)
				{
					if (sResultado[i].Length == 5)
					{
						string tipoAliquota = sResultado[i].Substring(0, 1);
						double percentualAliquota = Util.ToDouble(sResultado[i].Substring(1, 4)) / 100;

						if (percentualAliquota > 0)
						{
							// Only "T" maps to ICMS. Any other type letter is reported as ISS.
							aliquotas.Add(new AliquotaECF { IndiceECF = (short)(i + 1), Percentual = percentualAliquota, TipoAliquota = (tipoAliquota == "T" ? TipoImpostoECF.ICMS : TipoImpostoECF.ISS) });
						}
					}
				}
				return aliquotas;
			}
			catch (Exception ex)
			{
				throw new ECFException<LeituraAliquotas>(ex.Message, ex);
			}
		}
		#endregion

		#region CONFIGURAÇÕES

		public void AjustarHorarioVerao(AjusteHorarioVerao dados)
		{
			int parametroAtivarDesativarHorarioVerao;

			if (dados.HorarioVerao)
				parametroAtivarDesativarHorarioVerao = DARUMA.confHabilitarHorarioVerao_ECF_Daruma();
			else
				parametroAtivarDesativarHorarioVerao = DARUMA.confDesabilitarHorarioVerao_ECF_Daruma();

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(parametroAtivarDesativarHorarioVerao);

		}

		/// <summary>
		/// Returns the cached dictionary when one exists. Otherwise it reads the payment forms into
		/// a 330-character buffer (110 * 3). A successful read is cached even when the answer is
		/// blank, in which case an empty dictionary is stored and later calls return it without
		/// asking the printer.
		/// </summary>
		public Dictionary<int, string> ObterFormasPagamento()
		{
			if (formasPagamento != null)
			{
				// On a cache hit, the existing UltimoRetornoECF object is marked successful, so
				// callers that check it after this call see success. It must not be null here.
				ControleECF.UltimoRetornoECF.SucessoComando = true;
				return formasPagamento;
			}

			string resultado = new string(' ', 110 * 3);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rLerMeiosPagto_ECF_Daruma(ref resultado));

			// A failed read is not cached, so the next call asks the printer again.
			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				return new Dictionary<int, string>();
			formasPagamento = new Dictionary<int, string>();

			if (ControleECF.UltimoRetornoECF.SucessoComando && !Util.IsNullOrTrimEmpty(resultado))
			{
				Util.GerarLog(TiposLog.Inconsistencia,"Formas de pgto existentes no ECF: '" + resultado + "'");

				int index = 0;
				// Splits on ',', ';' and the separator character. Every piece gets the next key
				// starting at 1, including empty ones. For example, "Dinheiro;Cheque" gives 1 =
				// "Dinheiro" and 2 = "Cheque".
				string[] formas = resultado.Split(',',';',caracterSeparadorDadosRetornoDaruma);
				foreach (string forma in formas)
					formasPagamento.Add(++index, forma.Trim());
			}

			return formasPagamento;
		}

		/// <summary>
		/// Registers every requested name that is not yet on the printer, comparing trimmed and
		/// case-insensitive. It returns without doing anything when the current list cannot be read
		/// or is empty. It stops at the first failed registration. When at least one form was
		/// added, the cache is cleared and read again.
		/// </summary>
		public void CadastrarFormasPagamento(List<string> nomesFormasPagamento)
		{
			Dictionary<int, string> formasCadastradasECF = ObterFormasPagamento();
			if (!ControleECF.UltimoRetornoECF.SucessoComando || Util.IsNullOrEmpty(formasCadastradasECF))
				return; // erro ao tentar ler as cadastradas no ECF

			bool alterouFormasPgto = false;
			foreach (string nomeFormasPagamento in nomesFormasPagamento)
			{
				bool encontrou = false;
				// The list compared against is not updated inside the loop, so a name repeated in
				// nomesFormasPagamento is sent once per occurrence.
				foreach (string formaCadastradaECF in formasCadastradasECF.Values)
				{
					if (formaCadastradaECF.Trim().ToLower() == nomeFormasPagamento.Trim().ToLower())
					{
						encontrou = true;
						break;
					}
				}
				if (!encontrou) // não cadastra se já estiver cadastrada
				{
					// The call registers the name only; the printer assigns its position. That is
					// why the cache is reloaded afterwards instead of being updated here.
					ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.confCadastrar_ECF_Daruma("FPGTO", nomeFormasPagamento, "|"));

					if(!ControleECF.UltimoRetornoECF.SucessoComando)
						break;

					alterouFormasPgto = true;
				}
			}

			if (alterouFormasPgto)
			{
				formasPagamento = null;
				ObterFormasPagamento(); // recarrega a lista do cache
			}
		}

		#endregion

		#region PAGAMENTO

		public void InformarPagamento(InformacaoPagamento dados)
		{
			try
			{
				// The payment form identification is cut to 20 characters and the extra
				// information to 84, with null treated as empty. The value is sent with two
				// decimals.
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCFEfetuarPagamento_ECF_Daruma(Util.SubstringEx(dados.IdentificacaoFormaPagamento, 20), dados.Valor.ToString("0.00"), Util.SubstringEx(dados.InformacaoAdicional ?? "", 84)));
			}
			catch (Exception ex)
			{
				throw new ECFException<InformacaoPagamento>(ex.Message, ex);
			}
		}
		#endregion

		#region fim do cupom

		/// <summary>
		/// Builds a two-character mode for the subtotal adjustment. The first character is "D" for
		/// Desconto and "A" for every other operation. The second is "%" for a percentage and "$"
		/// otherwise. For example, a percentage discount sends "D%".
		/// </summary>
		public void IniciarFechamento(InicioFechamento dados)
		{
			try
			{
				string acrescimoDesconto = "$";
				string descontoAcrescimo = "A";

				if (dados.TipoOperacao == TipoOperacao.Desconto)
					descontoAcrescimo = "D";

				if (dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual)
					acrescimoDesconto = "%";

				string valorAcrescimoDesconto = dados.ValorAcresDesc.ToString("0.00");
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCFTotalizarCupom_ECF_Daruma(descontoAcrescimo + acrescimoDesconto, valorAcrescimoDesconto));
			}
			catch (Exception ex)
			{
				throw new ECFException<InicioFechamento>(ex.Message, ex);
			}
		}

		/// <summary>
		/// dados.TextoComplementarCupom is replaced by the trimmed version before sending, so the
		/// caller sees the shortened text afterwards.
		/// </summary>
		public void TerminarFechamento(TerminoFechamento dados)
		{
			dados.TextoComplementarCupom = tratarTextoComplementarCupom(dados.TextoComplementarCupom);

			try
			{
				// The first argument is the constant "0"; only the complementary text varies.
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCFEncerrar_ECF_Daruma("0", dados.TextoComplementarCupom));
			}
			catch (Exception ex)
			{
				throw new ECFException<TerminoFechamento>(ex.Message, ex);
			}
		}

		private static string tratarTextoComplementarCupom(string texto)
		{
			#region Texto Complementar
			//Texto complementar:  máximo de 8 linhas.
			const int maxLinhas = 8;

			if (!Util.IsNullOrTrimEmpty(texto))
			{
				// CRLF is normalised to LF only to count and split the lines. The lines are joined
				// again with CRLF.
				string[] linhas = texto.Replace("\r\n", "\n").Split(new[] { '\n' });
				if (linhas.Length > maxLinhas)
				{
					texto = string.Empty;
					for (int i = 1; i <= maxLinhas; i++)
					{
						texto += linhas[i - 1] + "\r\n";
					}

					if (texto.EndsWith("\r\n"))
					{
						// Removes the line break appended after the eighth line.
						texto = texto.Remove(texto.Length - 2);
					}
				}
			}
			#endregion
			return texto;
		}
		#endregion

		#region INICIALIZAÇÃO

		/// <summary>
		/// Obtém a Data e Hora do ECF
		/// </summary>
		public DateTime ObterDataHora()
		{
			// The 8-character date and 6-character time buffers are concatenated into the
			// 14-character ddMMyyyyHHmmss form.
			string data = new string(' ', 8);
			string hora = new string(' ', 6);

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rDataHoraImpressora_ECF_Daruma(ref data, ref hora));

			// ParseExact throws FormatException on an unparseable answer, unlike the TryParseExact
			// fallbacks used elsewhere. VerificarSituacaoReducaoZ calls this as its fallback, so
			// the exception can surface there.
			return DateTime.ParseExact(data.Trim() + hora.Trim(), "ddMMyyyyHHmmss", null);
		}

		public ResultadoMetodo Inicializar()
		{
			Boolean requerReinicializacaoSistema;
			// The flag is discarded; this overload exists only for callers that do not need it.
			return this.Inicializar(out requerReinicializacaoSistema);
		}

		/// <summary>
		/// The flag is always false for this printer. The DLLs are copied on every call, but the
		/// configuration is written only until one write succeeds. While it still needs writing,
		/// the returned result is the configuration result.
		/// </summary>
		public ResultadoMetodo Inicializar(out Boolean requerReinicializacaoSistema)
		{
			requerReinicializacaoSistema = false;
			// The trailing backslash is added once, because this folder is also written into the
			// DLL configuration as the files location.
			if (!pastaGeracaoArquivos.EndsWith("\\"))
				pastaGeracaoArquivos += "\\";

			ResultadoMetodo retorno = copiarArquivosNecessarios();

			if (!editouArquivoINI)
			{
				retorno = editarArquivoConfiguracao();
				if (retorno.Sucesso)
					editouArquivoINI = true;
			}

			return retorno;
		}

		#endregion

		#region CONTROLE  BASICO

		public void DefinirMensagemAplicativo(DefinicaoMensagemAplicativo dados)
		{
			// Two configuration writes in a row. UltimoRetornoECF ends with the second result, so
			// only a failure of the second message shows.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.regAlterarValor_Daruma(@"ECF\MensagemApl1", dados.MensagemAplicativo1));
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.regAlterarValor_Daruma(@"ECF\MensagemApl2", dados.MensagemAplicativo2));
		}

		/// <summary>
		/// Obtém o estado da gaveta.
		/// Leitura 0 indica gaveta aberta e 1 gaveta fechada.
		/// </summary>
		/// <returns>Status da Gaveta</returns>
		public TiposStatusGaveta VerificarEstadoGaveta()
		{
			TiposStatusGaveta estadoGaveta;

			int statusGaveta = 0;
			// The raw return code is kept in a local so it can be logged before it is analysed.
			int retornoECF = DARUMA.rStatusGaveta_ECF_Daruma(ref statusGaveta);

			// The extra logs are written only when CacheDados.GerarLogsAdicionais is set.
			if (CacheDados.GerarLogsAdicionais)
				Util.GerarLog(TiposLog.Inconsistencia, "retornoECF: " + retornoECF + " - status gaveta: " + statusGaveta);

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(retornoECF);

			if (CacheDados.GerarLogsAdicionais)
			{
				Util.GerarLog(TiposLog.Inconsistencia, "mensagem: " + ControleECF.UltimoRetornoECF.Mensagem);
				Util.GerarLog(TiposLog.Inconsistencia, "detalhado: " + ControleECF.UltimoRetornoECF.RetornoDetalhadoECF);
				Util.GerarLog(TiposLog.Inconsistencia, "sucesso: " + ControleECF.UltimoRetornoECF.SucessoComando);
			}

			// The drawer state comes from the value the call wrote, independent of SucessoComando.
			// Values other than 0 and 1 give Indeterminado.
			switch (statusGaveta)
			{
				case 0:
					// quando 0 a gaveta está aberta
					estadoGaveta = TiposStatusGaveta.Aberta;
					break;
				case 1:
					estadoGaveta = TiposStatusGaveta.Fechada;
					break;
				default:
					estadoGaveta = TiposStatusGaveta.Indeterminado;
					break;
			}

			return estadoGaveta;
		}

		public void AcionarGaveta()
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.eAbrirGaveta_ECF_Daruma());
		}
		#endregion


		#region RECEBIMENTO NÃO FISCAL

		/// <summary>
		/// Same customer data rules as AbrirCupom: without a CPF, name and address are blanked, and
		/// fields are cut to 20, 30 and 79 characters. This method does not wrap exceptions.
		/// </summary>
		public void AbrirRecebimentoNaoFiscal(AberturaRecebimentoNaoFiscal dados)
		{
			string cpf = dados.CPFCliente;
			string nome = dados.NomeCliente;
			string endereco = dados.EnderecoCliente;

			if (Util.IsNullOrTrimEmpty(cpf))
			{
				//não checa a verificação da identificação do cliente.
				cpf = string.Empty;
				nome = string.Empty;
				endereco = string.Empty;
			}
			else
			{
				if (nome == null)
					nome = string.Empty;
				if (endereco == null)
					endereco = string.Empty;
			}

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCNFAbrir_ECF_Daruma(Util.SubstringEx(cpf,20), Util.SubstringEx(nome, 30), Util.SubstringEx(endereco, 79)));
		}

		public void RegistrarRecebimentoNaoFiscal(RegistroItemRecebimentoNaoFiscal dados)
		{
			// The totalizer index is sent as two digits and the value with two decimals. For
			// example, 3 and 10.5 become "03" and "10.50", with the current culture's separator.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCNFReceberSemDesc_ECF_Daruma(dados.IndiceTotalizador.ToString("00"), dados.Valor.ToString("0.00")));
		}

		public void IniciarFechamentoRecebimentoNaoFiscal(InicioFechamentoRecebimentoNaoFiscal dados)
		{
		}

		public void SubtotalizarRecebimentoNaoFiscal()
		{
		}

		public void TotalizarRecebimentoNaoFiscal()
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCNFTotalizarComprovantePadrao_ECF_Daruma());
		}

		public void TerminarFechamentoRecebimentoNaoFiscal(TerminoFechamentoRecebimentoNaoFiscal dados)
		{
			// Closes the receipt with an empty message.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCNFEncerrar_ECF_Daruma(""));
		}

		public void CancelarRecebimentoNaoFiscal(CancelamentoRecebimentoNaoFiscal dados)
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCNFCancelar_ECF_Daruma());
		}

		#endregion

		public void AcionarGuilhotina(bool total)
		{
			// A total cut sends "0" and a partial cut sends "1".
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.eAcionarGuilhotina_ECF_Daruma(total ? "0" : "1"));
		}

		/// <summary>
		/// Writes Espelho_MFD.txt in the output folder after deleting any previous copy. When the
		/// command succeeded and the file exists, its path is placed in
		/// UltimoRetornoECF.ArquivoGerado, which is how the caller gets the file.
		/// </summary>
		public void GerarEspelhoMFD(string CaminhoArquivo, object DadoInicial, object DadoFinal, string TipoDownload,
				string Usuario, string ChavePublica, string ChavePrivada)
		{
			string caminho = System.IO.Path.Combine(pastaGeracaoArquivos, "Espelho_MFD.txt");

			//excluí o arquivo anterior.
			if (System.IO.File.Exists(caminho))
			{
				try
				{
					System.IO.File.Delete(caminho);
				}
				catch { }
			}

			// For "C", the bounds are COO numbers padded to six digits. Otherwise they must be
			// DateTime values: anything else becomes DateTime.MinValue through the failed as-cast
			// and GetValueOrDefault. Dates use six-digit ddMMyy here.
			string dadoInicial = TipoDownload == "C" ? DadoInicial.ToString().PadLeft(6, '0') : (DadoInicial as DateTime?).GetValueOrDefault().ToString("ddMMyy");
			string dadoFinal = TipoDownload == "C" ? DadoFinal.ToString().PadLeft(6, '0') : (DadoFinal as DateTime?).GetValueOrDefault().ToString("ddMMyy");

			// Mode "2" is sent for a COO range and "1" for a date range.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rGerarEspelhoMFD_ECF_Daruma((TipoDownload == "C" ? "2" : "1"), dadoInicial, dadoFinal));
            if (ControleECF.UltimoRetornoECF.SucessoComando && System.IO.File.Exists(caminho))
				ControleECF.UltimoRetornoECF.ArquivoGerado = caminho;
		}

		#region Downloads da MFD

		/// <summary>
		/// Downloads the MFD binary into ATO_MFD_COO.MFD or ATO_MFD_DATA.MFD, then generates the
		/// text report from it. The download's return code is not analysed, so UltimoRetornoECF
		/// reflects only the report step. ArquivoGerado is set only when the expected TXT exists in
		/// the output folder.
		/// </summary>
		public void GerarArquivoMFD(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, Boolean UnicoArquivo)
		{
			string arquivoDestino, dadoInicial, dadoFinal;
			string arquivoDadosTextoDestino = TipoDownload == "C" ? "ATO_MFD_COO.MFD" : "ATO_MFD_DATA.MFD";

			prepararParametrosGerarAquivoMFeMFD(DadoInicial, DadoFinal, TipoDownload, out arquivoDestino,
				out dadoInicial, out dadoFinal, TipoDownload == "C" ? "ATO_MFD_COO.TXT" : "ATO_MFD_DATA.TXT");

			DARUMA.rEfetuarDownloadMFD_ECF_Daruma(TipoDownload == "C" ? "COO" : "DATAM", dadoInicial, dadoFinal, arquivoDadosTextoDestino);

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rGerarRelatorioOffline_ECF_Daruma("MFD", TipoDownload == "C" ? "COO" : "DATAM", dadoInicial, dadoFinal, "", arquivoDadosTextoDestino, ""));

			if (ControleECF.UltimoRetornoECF.SucessoComando && System.IO.File.Exists(arquivoDestino))
				ControleECF.UltimoRetornoECF.ArquivoGerado = arquivoDestino;
		}

		/// <summary>
		/// Only date ranges are supported. For "C", no printer call is made and an alert result
		/// with SucessoComando false is stored. For dates, the binary file is downloaded and the
		/// text report generated from its full path in the output folder. On success, ArquivoGerado
		/// holds the text path and the binary path separated by ';'.
		/// </summary>
		public void GerarArquivoMF(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, Boolean UnicoArquivo)
		{
			string arquivoDestino, dadoInicial, dadoFinal;
			const string arquivoDadosBinarioDestino = "ATO_MF_DATA.MF";

			prepararParametrosGerarAquivoMFeMFD(DadoInicial, DadoFinal, TipoDownload, out arquivoDestino,
				out dadoInicial, out dadoFinal, TipoDownload == "C" ? "ATO_MF_COO.TXT" : "ATO_MF_DATA.TXT");

            if (TipoDownload != "C") // Apenas se for para data
			{
				DARUMA.rEfetuarDownloadMF_ECF_Daruma(arquivoDadosBinarioDestino);
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rGerarRelatorioOffline_ECF_Daruma("MF", "DATAM", dadoInicial, dadoFinal, Path.Combine(pastaGeracaoArquivos, arquivoDadosBinarioDestino), "", ""));
			}
            else
				ControleECF.UltimoRetornoECF = new RetornoECF() { TipoMensagem = TiposMensagemRetornoECF.Alerta, SucessoComando = false, RetornoDetalhadoECF = "\r\n\r\nA impressora Daruma não permite a geração desse arquivo por intervalo de cupons.\n\r Por favor, solicite a geração por intervalo de datas.", Mensagem = "A impressora Daruma não permite a geração desse arquivo por intervalo de cupons.\n\rPor favor, solicite a geração por intervalo de datas." };
            
			if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(arquivoDestino))
				ControleECF.UltimoRetornoECF.ArquivoGerado = arquivoDestino + ";" + Path.Combine(pastaGeracaoArquivos, arquivoDadosBinarioDestino);
		}

		/// <summary>
		/// Deletes any previous copy of the target text file, ignoring errors, so its existence
		/// afterwards marks a new file. It then formats both bounds: six zero-padded digits for "C"
		/// and eight-digit ddMMyyyy dates otherwise, with non-DateTime values becoming
		/// DateTime.MinValue.
		/// </summary>
		private void prepararParametrosGerarAquivoMFeMFD(object DadoInicial, object DadoFinal, string TipoDownload, out string caminhoArquivo, out string dadoInicialStr, out string dadoFinalStr, string nomeDoArquivo)
		{
			caminhoArquivo = TipoDownload == "C" ? Path.Combine(pastaGeracaoArquivos, nomeDoArquivo) : Path.Combine(pastaGeracaoArquivos, nomeDoArquivo);

			//excluí o arquivo anterior.
			if (File.Exists(caminhoArquivo))
			{
				try
				{
					File.Delete(caminhoArquivo);
				}
				catch { }
			}

			dadoInicialStr = TipoDownload == "C" ? DadoInicial.ToString().PadLeft(6, '0') : (DadoInicial as DateTime?).GetValueOrDefault().ToString("ddMMyyyy");
			dadoFinalStr = TipoDownload == "C" ? DadoFinal.ToString().PadLeft(6, '0') : (DadoFinal as DateTime?).GetValueOrDefault().ToString("ddMMyyyy");
		}
		#endregion

		#region TOTALIZADORES NÃO FISCAIS

		/// <summary>
		/// When no index is given, the current totalizers are searched. An exact or prefix match,
		/// trimmed and case-insensitive, returns that index without programming anything. Otherwise
		/// the next index is the highest index seen plus one. An explicit index is only checked
		/// against the limit and recorded: the registration call sends just the description. It
		/// returns 0 when the list cannot be read.
		/// </summary>
		public int ProgramarTotalizadorNaoFiscal(int? indice, string nome)
		{
			int indiceProgramado = 0;
			if (indice == null || indice <= 0)
			{
				// The list includes slots with empty descriptions, so the next index is one past
				// the last slot the printer reported, not past the last named one. An empty nome
				// matches the first entry through StartsWith.
				var totalizadores = ObterTotalizadoresNaoFiscais();
				if (!ControleECF.UltimoRetornoECF.SucessoComando)
					return indiceProgramado;

				int indiceTotalizador = 0;
				foreach (var totalizador in totalizadores)
				{
					if (totalizador.Descricao.ToLower().Trim() == nome.ToLower().Trim())
					{
						indiceTotalizador = totalizador.Indice;
						break;
					}
					else if (totalizador.Descricao.ToLower().Trim().StartsWith(nome.ToLower().Trim()))
					{
						indiceTotalizador = totalizador.Indice;
						break;
					}
					else if (totalizador.Indice > indiceProgramado)
						indiceProgramado = totalizador.Indice;
				}

				if (indiceTotalizador > 0)
					return indiceTotalizador;
				else
					indiceProgramado++;
			}
			else
				indiceProgramado = (int)indice;

			// Over the limit, the existing UltimoRetornoECF is marked as a failed alert and the
			// index is returned anyway, so callers must check SucessoComando rather than the
			// returned value.
			if (indiceProgramado > this.LimiteQuantidadeTotalizadoresNaoFiscais)
			{
				ControleECF.UltimoRetornoECF.SucessoComando = false;
				ControleECF.UltimoRetornoECF.Mensagem = "O número máximo de totalizadores não fiscais foi atingido no ECF";
				ControleECF.UltimoRetornoECF.TipoMensagem = TiposMensagemRetornoECF.Alerta;
				return indiceProgramado;
			}

			string descricao = Util.SubstringEx(nome, 15); // máximo de 15 caracteres.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.confCadastrar_ECF_Daruma("TNF", descricao, "|"));

			if (ControleECF.UltimoRetornoECF.SucessoComando)
			{
				// The cache is extended only when it has already been loaded. Otherwise the next
				// ObterTotalizadoresNaoFiscais call reads the fresh list from the printer.
				if (totalizadoresNaoFiscais != null)
					totalizadoresNaoFiscais.Add(new TotalizadorNaoFiscal { Indice = indiceProgramado, Descricao = descricao });
			}


			return indiceProgramado;
		}
		
		/// <summary>
		/// A cache hit marks the existing UltimoRetornoECF as successful. A failed read returns
		/// null and leaves the cache empty, so the next call tries again. The answer is parsed as
		/// in LerTotalizadoresNaoFiscais: positions become 1-based indices, and empty names are
		/// kept.
		/// </summary>
		public List<TotalizadorNaoFiscal> ObterTotalizadoresNaoFiscais()
		{
			if (totalizadoresNaoFiscais != null)
			{
				ControleECF.UltimoRetornoECF.SucessoComando = true;
				return totalizadoresNaoFiscais;
			}

			string resultado = new string(' ', 24 * 15);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rLerCNF_ECF_Daruma(ref resultado));
			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				return null;

			totalizadoresNaoFiscais = new List<TotalizadorNaoFiscal>();

			int indice = 0;

			var auxiliar = resultado.Split(caracterSeparadorDadosRetornoDaruma);

			foreach (var totalizador in auxiliar)
			{
				var descricao = totalizador.Trim();
				indice++;
				var totalizadorNaoFiscal = new TotalizadorNaoFiscal();
				totalizadorNaoFiscal.Indice = indice;
				totalizadorNaoFiscal.Descricao = descricao;
				totalizadoresNaoFiscais.Add(totalizadorNaoFiscal);
			}
			return totalizadoresNaoFiscais;
		}
		#endregion

		#region Tipos de Relatórios Gerenciais

		/// <summary>
		/// Same lookup, next-index and limit rules as ProgramarTotalizadorNaoFiscal, with the limit
		/// of 19 and registration type "RG".
		/// </summary>
		public int ProgramarTipoRelatorioGerencial(int? indice, string nome)
		{
			int indiceProgramado = 0;
			if (indice == null || indice <= 0)
			{
				// This local hides the field only inside this block. The cache update below,
				// outside the block, works on the field.
				var tiposRelatoriosGerenciais = ObterTiposRelatoriosGerenciais(false);
				if (!ControleECF.UltimoRetornoECF.SucessoComando)
					return indiceProgramado;

				int indiceTipoRelatorioGerencial = 0;
				foreach (var tipoRelatorioGerencial in tiposRelatoriosGerenciais)
				{
					if (tipoRelatorioGerencial.Descricao.ToLower().Trim() == nome.ToLower().Trim())
					{
						indiceTipoRelatorioGerencial = tipoRelatorioGerencial.Indice;
						break;
					}
					else if (tipoRelatorioGerencial.Descricao.ToLower().Trim().StartsWith(nome.ToLower().Trim()))
					{
						indiceTipoRelatorioGerencial = tipoRelatorioGerencial.Indice;
						break;
					}
					else if (tipoRelatorioGerencial.Indice > indiceProgramado)
						indiceProgramado = tipoRelatorioGerencial.Indice;
				}

				if (indiceTipoRelatorioGerencial > 0)
					return indiceTipoRelatorioGerencial;
				else
					indiceProgramado++;
			}
			else
				indiceProgramado = (int)indice;

			if (indiceProgramado > this.LimiteQuantidadeTiposRelatoriosGerenciais)
			{
				ControleECF.UltimoRetornoECF.SucessoComando = false;
				ControleECF.UltimoRetornoECF.Mensagem = "O número máximo de tipos de relatórios gerenciais foi atingido no ECF";
				ControleECF.UltimoRetornoECF.TipoMensagem = TiposMensagemRetornoECF.Alerta;
				return indiceProgramado;
			}

			string descricao = Util.SubstringEx(nome, 15); // máximo de 15 caracteres.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.confCadastrar_ECF_Daruma("RG", descricao, "|"));

			if (ControleECF.UltimoRetornoECF.SucessoComando)
			{
				// Creating the list here makes it non-null, so later
				// ObterTiposRelatoriosGerenciais calls treat it as loaded and refresh only counts.
				if (tiposRelatoriosGerenciais == null)
					tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();
				tiposRelatoriosGerenciais.Add(new TipoRelatorioGerencial { Indice = indiceProgramado, Descricao = descricao });
			}


			return indiceProgramado;
		}

		/// <summary>
		/// Returns the cache unless a count refresh is requested. With no cache, it reads the
		/// descriptions and the counts and builds the list. With a cache, it reads only the counts
		/// and updates the existing entries in place. Either read failing returns null, and the
		/// cache is left as it was.
		/// </summary>
		public List<TipoRelatorioGerencial> ObterTiposRelatoriosGerenciais(Boolean atualizarCER)
		{
			if (tiposRelatoriosGerenciais != null && !atualizarCER)
			{
				ControleECF.UltimoRetornoECF.SucessoComando = true;
				return tiposRelatoriosGerenciais;
			}

			var leituraCompleta = tiposRelatoriosGerenciais == null;

            string[] auxiliar = null;
			if (leituraCompleta) //se for leitura completa, deve ler o RG e os CER, caso contrário apenas os CER
			{
				string resultado = new string(' ', 24 * 15);
				var retornoECF = DARUMA.rLerRG_ECF_Daruma(ref resultado);
				// The raw answer is logged before it is analysed, with "NULO" when null.
				Util.GerarLog(TiposLog.Inconsistencia, "Tipos RG: " + (resultado ?? "NULO"));
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(retornoECF);
				if (!ControleECF.UltimoRetornoECF.SucessoComando)
					return null;


				auxiliar = resultado.Split(caracterSeparadorDadosRetornoDaruma);
			}
			
			// Lê CER
			string retorno2 = new string(' ', 4 * 20);
			// The counts come back as 4-digit groups in an 80-character buffer (4 * 20), one group
			// per report type in index order.
			var retornoECF2 = DARUMA.rRetornarInformacao_ECF_Daruma("44", ref retorno2);
			Util.GerarLog(TiposLog.Inconsistencia, "CERs: " + (retorno2 ?? "NULO"));
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(retornoECF2);
			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				return null;

			var cers = new List<string>();
			
			if (!Util.IsNullOrTrimEmpty(retorno2))
			{
				// Splits into 4-character groups and drops any shorter remainder. For example,
				// "00030012" gives "0003" for type 1 and "0012" for type 2.
				while (retorno2.Length >= 4)
				{
					cers.Add(retorno2.Substring(0, 4));
					retorno2 = retorno2.Remove(0, 4);
				}
			}

			if (leituraCompleta)
			{
				tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();

				if (auxiliar != null)
				{
					int indice = 0;
					foreach (var tipoRG in auxiliar)
					{
						var descricao = tipoRG.Trim();
						indice++;
						var tipoRelatorioGerencial = new TipoRelatorioGerencial();
						tipoRelatorioGerencial.Indice = indice;
						tipoRelatorioGerencial.Descricao = descricao;
						// A type without a matching group keeps QuantidadeRelatoriosEmitidos at
						// its default.
						if (cers.Count >= indice)
							tipoRelatorioGerencial.QuantidadeRelatoriosEmitidos = Util.ToInt32(cers[indice - 1]);
						tiposRelatoriosGerenciais.Add(tipoRelatorioGerencial);
					}
				}
			}
			else
			{
				foreach (TipoRelatorioGerencial tipoRelatorioGerencial in tiposRelatoriosGerenciais)
				{
					// During a refresh, types beyond the end of the count list keep their previous
					// count.
					if (cers.Count >= tipoRelatorioGerencial.Indice)
						tipoRelatorioGerencial.QuantidadeRelatoriosEmitidos = Util.ToInt32(cers[tipoRelatorioGerencial.Indice - 1]);
				}
			}

			return tiposRelatoriosGerenciais;
		}
		#endregion

		/// <summary>
		/// Returns an empty string when no receipt is open or the query fails. It returns
		/// "|ABERTO|" for state 1, and "|ABERTO||SUBTOTALIZADO|" for any state above 1, since that
		/// also passes the first test.
		/// </summary>
		public string VerificarSituacaoCupomFiscal()
		{
			try
			{
				//6o DAT, página 25
				//cupom aberto;cupom subtotalizado
				int estadoCupom = 0;
				string estadoICMS = new string(' ', 2);

				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rCFVerificarStatus_ECF_Daruma(ref estadoICMS, ref estadoCupom));

				string situacaoCupom = string.Empty;
				if (ControleECF.UltimoRetornoECF.SucessoComando)
				{
					estadoICMS = estadoICMS.Replace('\0', ' ').Trim();
					if (estadoCupom > 0)
						situacaoCupom += "|ABERTO|";
					if (estadoCupom > 1)
						situacaoCupom += "|SUBTOTALIZADO|";
				}
				return situacaoCupom;
			}
			catch (Exception ex)
			{
				throw new ECFException<VerificacaoSituacaoCupomFiscal>(ex.Message, ex);
			}
		}

		/// <summary>
		/// Throws a plain Exception when either query fails, when fewer than three fields come
		/// back, or when the reduction flag is neither "1" nor "0". A required reduction is
		/// reported as Bloqueada. Otherwise the reduction is Disponivel only when a movement date
		/// was parsed and is later than the fixed cutoff date in the code, and NaoDisponivel when
		/// it was not.
		/// </summary>
		public DetalhesSituacaoReducaoZ VerificarSituacaoReducaoZ()
		{
			const string mensagemErro = "Erro na verificação da situação da Redução Z";

			string resultado = new string(' ', 30);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("66+70+71", ref resultado));

			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				throw new Exception(mensagemErro);

			string[] auxiliar = resultado.Split(caracterSeparadorDadosRetornoDaruma);

			if (auxiliar.Length < 3)
				throw new Exception(mensagemErro);

			//data hora
			DateTime dataHoraRelogioECF = DateTime.MinValue;
			// This field uses a space between date and time, unlike the other 14-digit readings.
			// If it cannot be parsed, ObterDataHora is called, which makes another printer call
			// and can throw.
			if (!DateTime.TryParseExact(auxiliar[0], "ddMMyyyy HHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataHoraRelogioECF))
				dataHoraRelogioECF = this.ObterDataHora();

			//70 - data do dia em aberto.
			DateTime dataDiaAberto = DateTime.MinValue;
			if (!DateTime.TryParseExact(auxiliar[1], "ddMMyyyy", null, DateTimeStyles.NoCurrentDateDefault, out dataDiaAberto))
				dataDiaAberto = DateTime.MinValue; //caso tenha ocorrido um erro a data é a padrão, esse dia ainda não foi fechado.


			//71 - data do movimento atual
			DateTime dataMovimento = DateTime.MinValue;
			if (!DateTime.TryParseExact(auxiliar[2], "ddMMyyyy", null, DateTimeStyles.NoCurrentDateDefault, out dataMovimento))
				dataMovimento = DateTime.MinValue; //caso tenha ocorrido um erro a data é a padrão, esse dia ainda não foi fechado.

			DetalhesSituacaoReducaoZ detalhesSituacaoReducaoZ = new DetalhesSituacaoReducaoZ();

			detalhesSituacaoReducaoZ.DataHoraRelogioECF = dataHoraRelogioECF;

			detalhesSituacaoReducaoZ.DiaMovimentoAberto = dataDiaAberto;
			detalhesSituacaoReducaoZ.MovimentoAbertoDiaAnterior = false;

			// The comparison is made only when the open day is later than the cutoff, so an
			// unparsed open day stays MinValue and never counts as a previous-day movement.
			if (dataDiaAberto > new DateTime(2013, 1, 1))
			{
				// The open day counts as a previous day only when the clock's date is strictly
				// later. For example, a difference of 1 day sets the flag and 0 days does not.
				if ((dataHoraRelogioECF.Date.Subtract(dataDiaAberto.Date).Days > 0))
					detalhesSituacaoReducaoZ.MovimentoAbertoDiaAnterior = true;
			}

			// 1 se necessário reducao, 0 caso contrário.
			string necessitaZ = new string(' ', 1);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rVerificarReducaoZ_ECF_Daruma(ref necessitaZ));
			if (!ControleECF.UltimoRetornoECF.SucessoComando)
				throw new Exception(mensagemErro);

			if (necessitaZ.Trim() == "1") //se necessita, é uma redução bloqueada
			{
				detalhesSituacaoReducaoZ.Situacao = SituacoesReducaoZ.Bloqueada;
				return detalhesSituacaoReducaoZ;
			}
			else if (necessitaZ.Trim() == "0")
			{
				if ((dataMovimento != DateTime.MinValue) && (dataMovimento > new DateTime(2013, 1, 1)))
				{
					detalhesSituacaoReducaoZ.Situacao = SituacoesReducaoZ.Disponivel;
				}
				else
				{
					detalhesSituacaoReducaoZ.Situacao = SituacoesReducaoZ.NaoDisponivel;
				}
				return detalhesSituacaoReducaoZ;
			}

			throw new Exception(mensagemErro);
		}

		public string ObterNumeroSerie()
		{
			string resultado = new string(' ', 21);
			// Same 21-character query that ObterIndicadorMFAdicional reads for its last character.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("78", ref resultado));

			// 20 primeiros caracteres sao o nº de serie
			return resultado.Trim();
		}

		/// <summary>
		/// Exceptions, for example from the conversion, are rewrapped as ECFException; the
		/// 3-character answer goes through Util.ToInt16.
		/// </summary>
		public short ObterNumeroCaixa()
		{
			try
			{
				string resultado = new string(' ', 3);
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("107", ref resultado));

				return Util.ToInt16(resultado);
			}
			catch (Exception ex)
			{
				throw new ECFException(ex.Message, ex);
			}
		}

		public string ObterCNPJ()
		{
			string resultado = new string(' ', 20);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("90", ref resultado));
			return resultado.Trim();
		}

		public string ObterModeloImpressora()
		{
            string retorno = new string(' ', 20);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("81", ref retorno));
			return retorno.Trim();
		}

		public int ObterCOO()
		{
			// The counter readers below differ only in information code and buffer width (6, 4 or
			// 3 characters). Each converts the padded answer through Util without checking
			// SucessoComando.
			string coo = new string(' ', 6);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("26", ref coo));

			return Util.ToInt32(coo);
		}

		public int ObterCCF()
		{
			string ccf = new string(' ', 6);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("30", ref ccf));

			return Util.ToInt32(ccf);
		}

		public int ObterCRG()
		{
			string crg = new string(' ', 6);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("33", ref crg));

			return Util.ToInt32(crg);
		}

		public int ObterContadorCCD()
		{
			string retorno = new string(' ', 4);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("45", ref retorno));

			return Util.ToInt32(retorno);
		}

		public int ObterCONF()
		{
			string conf = new string(' ', 6);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("28", ref conf));

			return Util.ToInt32(conf);
		}

		public short ObterCRZ()
		{
			string crz = new string(' ', 4);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("24", ref crz));

			return Util.ToInt16(crz);
		}

		public short ObterCRO()
		{
			string cro = new string(' ', 3);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("23", ref cro));

			return Util.ToInt16(cro);
		}

		public string ObterVersaoFirmware()
		{
			string versao = new string(' ', 6);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("83", ref versao));

			return versao.Trim();
		}

		/// <summary>
		/// Retorna a venda bruta acumulada de uma determinada Redução Z
		/// </summary>
		/// <param name="crz">CRZ da Redução Z</param>
		/// <param name="coo">Último COO da Redução Z</param>
		/// <returns>Venda Bruta da Redução Z</returns>
		public double ObterTotalVendaBrutaReducaoZ(short crz, int coo)
		{
			// Runs a detailed serial memory reading for the single reduction crz to crz. This
			// writes LMFCompleta and replaces Retorno.txt, the same file used by the other serial
			// readings.
			string arquivo = EmitirLeituraMemoriaFiscal(new EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(crz, crz, true/*detalhada*/, false));

			// A failed reading returns an empty path, for which File.Exists is false, giving -1.
			if (!File.Exists(arquivo))
				return -1;

			string[] linhas = File.ReadAllLines(arquivo);

			double vendaBruta = 0;
			foreach (string linha in linhas)
			{
				if (linha.IndexOf("Venda Bruta ( R$)") > -1)
				{
					vendaBruta = Util.ToDouble(linha.Substring(linha.IndexOf("Venda Bruta ( R$)") + "Venda Bruta ( R$)".Length));
					break;
				}
			}

			return vendaBruta;
		}

		public string ObterVersaoDLL()
		{
			string retorno = new string(' ', 10);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.eVerificarVersaoDLL_Daruma(ref retorno));

			// NUL characters are turned into spaces first, so both space and NUL padding are
			// trimmed.
			return retorno.Replace('\0', ' ').Trim();
		}

		public short ObterNumeroReducoesRestantes()
		{
			string retorno = new string(' ', 4);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("25", ref retorno));

			return Util.ToInt16(retorno);
		}

		public DateTime ObterDataHoraGravacaoUsuario()
		{
			string retorno = new string(' ', 21);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("93", ref retorno));

			// Only the first 14 of the 21 characters are parsed, as ddMMyyyyHHmmss. A failed parse
			// leaves DateTime.MinValue.
			string sData = retorno.Substring(0, 14);

			DateTime dataHora = DateTime.MinValue;
			DateTime.TryParseExact(sData.Trim(), "ddMMyyyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataHora);

			return dataHora;
		}

		public DateTime ObterDataHoraGravacaoFirmware()
		{
			string retorno = new string(' ', 14);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("85", ref retorno));

			// The buffer has exactly 14 characters, the full ddMMyyyyHHmmss length. A failed parse
			// leaves DateTime.MinValue.
			string sData = retorno.Substring(0, 14);

			DateTime dataHora = DateTime.MinValue;
			DateTime.TryParseExact(sData.Trim(), "ddMMyyyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataHora);

			return dataHora;
		}

		public string ObterIndicadorMFAdicional()
		{
			// Indice MFAdicional - caracter do número de série não utilizado (posição 20).
			string retorno = new string(' ', 21);
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("78", ref retorno));
			// Returns the 21st character of the answer, or a single space when the buffer length
			// is not 21.
			if (retorno.Length == 21)
				return retorno.Substring(20);

			return " ";
		}

		public short ObterNumeroUsuario()
		{
			// 151 - Operador com Vendedor e Número de Operações
			string retorno = new string(' ', 2);

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("151", ref retorno));

			// The 2-character answer is converted through Util.ToInt16.
			return Util.ToInt16(retorno);
		}
		/// <summary>
		/// Obtém data do último movimento fiscal.
		/// Caso a data seja diferente de DateTime.MinValue, indica que houve uma venda e o PAF
		/// impedirá a alteração dos dados do ECF. Caso seja DateTime.MinValue (ECF novo), não haverá
		/// bloqueio.
		/// </summary>
		/// <returns></returns>
		public DateTime VerificarDataUltimoMovimento()
		{
			string data = new string(' ', 8);
			// The 8-character answer is parsed as ddMMyyyy. Anything unparseable gives
			// DateTime.MinValue, which the summary above treats as a new ECF with no lock.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("70", ref data));
			DateTime dataUltimaVenda = DateTime.MinValue;
			if (!DateTime.TryParseExact(data.Trim(), "ddMMyyyy", null, DateTimeStyles.NoCurrentDateDefault,
										out dataUltimaVenda))
			{
				//caso tenha ocorrido um erro a data é a padrão, esse dia é o primeiro movimento
				dataUltimaVenda = DateTime.MinValue;
			}
			return dataUltimaVenda;
		}

		/// <summary>
		/// Both codes fill a 14-character ddMMyyyyHHmmss buffer. HoraAberturaDocumento selects
		/// which one is queried.
		/// </summary>
		public DateTime VerificarDataHoraUltimoDocumentoMFD(LeituraDataHoraUltimoDocumentoMFD dados)
		{
			string retorno = new string(' ', 14);
			// 72: horario último COO - 73: horário último LX
			if (dados.HoraAberturaDocumento)
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("72", ref retorno));
			else
				ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("73", ref retorno));

			DateTime data = DateTime.MinValue;

			// se aconteceu algum problema, assumir a data atual
			if (!DateTime.TryParseExact(retorno.Trim(), "ddMMyyyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out data))
				data = DateTime.Now;

			return data;
		}

		public double ObterGT()
		{
			string retorno = new string(' ', 18);

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("1", ref retorno));

			// The 18-digit cents total is divided by 100 and rounded to two decimals.
			return Math.Round(Util.ToDouble(retorno) / 100, 2);
		}

		/// <summary>
		/// Retorna a soma dos valores dos itens do CF e do CCD corrente, desconsiderando os valores de
		/// Acréscimo, Desconto, Cancelamento e Desconto do Subtotal
		/// </summary>
		/// <returns>Soma dos valores dos itens do cupom corrente</returns>
		public double ObterSubtotalCupomAberto()
		{
			string retorno = new string(' ', 12);

			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rRetornarInformacao_ECF_Daruma("47", ref retorno));

			// Cents divided by 100 without rounding, unlike ObterGT.
			return Util.ToDouble(retorno) / 100;
		}

		/// <summary>
		/// For each of the three DLLs, the method fails when the file is in neither the Config
		/// folder one level above the current working directory nor the application base directory.
		/// Otherwise it tries to copy the Config version over the one in the base directory. Any
		/// copy error, including a missing Config copy, is ignored and the existing DLL is kept.
		/// </summary>
		private ResultadoMetodo copiarArquivosNecessarios()
		{
			// A relative path, so it is resolved against the process's current directory, not the
			// application base directory.
			string pathPasta1 = @"..\" + "Config";
			string pathPasta2 = AppDomain.CurrentDomain.BaseDirectory;

			var arquivos = new List<string>();
			arquivos.Add("DarumaFrameWork.dll");
			arquivos.Add("lebin.dll");
			arquivos.Add("LeituraMFDBin.dll");

			foreach (string arq in arquivos)
			{
				if (!(System.IO.File.Exists(pathPasta1 + @"\" + arq) || System.IO.File.Exists(pathPasta2 + @"\" + arq)))
				{
					return new ResultadoMetodo(false, "O arquivo '" + arq.ToUpper() + "', necessário para o funcionamento correto do ECF, não foi encontrado");
				}

				try
				{
					string fileToReplace = pathPasta2 + @"\" + arq;

					if (System.IO.File.Exists(fileToReplace))
					{
						// Replaces the attributes of the existing copy, which clears ReadOnly so
						// File.Copy can overwrite it.
						System.IO.File.SetAttributes(fileToReplace, System.IO.FileAttributes.Archive | System.IO.FileAttributes.Normal);
					}

					System.IO.File.Copy(pathPasta1 + @"\" + arq, fileToReplace, true);

				}
				catch
				{
					//caso dê algum erro, assume a dll já existente.
				}
			}

			return new ResultadoMetodo(true);
		}

		/// <summary>
		/// Writes the DLL settings this class depends on. The return code of each write is ignored
		/// and success is always reported, so Inicializar marks the configuration as done even if a
		/// write failed.
		/// </summary>
		private ResultadoMetodo editarArquivoConfiguracao()
		{
			//SETA O TIMEOUT DAS FUNCTIONS BITMAP.
			DARUMA.regAlterarValor_Daruma(@"ECF\AguardarBitmapRZ", "1");
			DARUMA.regAlterarValor_Daruma(@"ECF\AguardarImpressao", "1");

			// COM1 | COM2| USB | TCP/IP
			DARUMA.regAlterarValor_Daruma(@"ECF\PortaSerial", "COM" + LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaSerialDaruma));

			// Both file locations point at pastaGeracaoArquivos, the folder where the
			// file-producing readings look for their output.
			DARUMA.regAlterarValor_Daruma(@"START\LocalArquivos", pastaGeracaoArquivos);

			DARUMA.regAlterarValor_Daruma(@"START\LocalArquivosRelatorios", pastaGeracaoArquivos);

			//para funcionar com a função nova RetornarInformacao, os parametros devem ser delimitados por 
			//ponto e vírgula. Necessário para a melhoria da validação dos comandos da DLL.
			//setar parâmetro CaracterSeparador
			DARUMA.regAlterarValor_Daruma(@"ECF\CaracterSeparador", caracterSeparadorDadosRetornoDaruma.ToString());

			DARUMA.regAlterarValor_Daruma(@"ECF\RetornarAvisoErro", "1"); //retorna caso a impressora tenha avisado algo antes do retorno da função

			DARUMA.regAlterarValor_Daruma(@"ECF\ReducaoZAutomatica", "0"); //desabilita nova redução z automática

			DARUMA.regAlterarValor_Daruma(@"ECF\ArredondarTruncar", "T");

			// The value follows ControleECF.ECFConvenio0909: "1" when set, "0" otherwise.
			DARUMA.regAlterarValor_Daruma(@"ECF\SCU\Habilitar", ControleECF.ECFConvenio0909 ? "1" : "0");

			//Habilitar arquivo de Log LEBIN.LOG
			DARUMA.regAlterarValor_Daruma(@"ECF\Auditoria", CacheDados.GerarLogsAdicionais ? "1" : "0");

			//PRIMARIO ANTIGO ABRE SÓ O CANAL 5, SECUNDARIO ABRE SEQUENCIALMENTE.
			string modoGaveta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoPortaGaveta) ?? string.Empty).ToString();
			DARUMA.regAlterarValor_Daruma(@"ECF\ModoGaveta", modoGaveta);// 1 canal / 0 sequencia 

			return new ResultadoMetodo(true);
		}

		public string ObterNomeFabricanteImpressoraTabelaNacionalECF()
		{
			return "Daruma";
		}

		/// <summary>
		/// Caracteres que podem ter conversão necessária
		/// (Ex: inicio negrito: converter <br><negrito>, formato do caracter: Hexa (1b45))
		/// </summary>
		public List<Int32> CodigosCaracteresEspeciaisUsadosFormatacaoTexto
		{
			get
			{
				// A new list is built on every get, so a caller changing it does not affect other
				// callers. The sequences built in
				// ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto use only values from this
				// list.
				return new List<Int32>
					{
						(int) 27,(int) 52,(int) 53,(int) 69,(int) 70,
						(int) 15,(int) 18,(int) 87,(int) 1,(int) 48,(int) 86
					};
			}
		}

		public short ObterIdFabricanteImpressoraTabelaNacionalECF()
		{
			//fonte: ACBr, NCMs>>Table
			const short id = 8;
			return id;
		}

		public void EstornarComprovanteCreditoDebitoEspecifico(EstornoComprovanteCreditoDebitoEspecifico dados)
		{
			// The COO of the voucher to reverse is sent as six digits, followed by three empty
			// strings.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCCDEstornar_ECF_Daruma(dados.CooComprovanteCreditoDebito.ToString("000000"), String.Empty, String.Empty, String.Empty));
		}

		public void EstornarUltimoComprovanteCreditoDebito(EstornoUltimoComprovanteCreditoDebito dados)
		{
			// Sends the same reversal call as the specific reversal, using the COO given in dados.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.iCCDEstornar_ECF_Daruma(dados.CooComprovanteCreditoDebito.ToString("000000"), String.Empty, String.Empty, String.Empty));
		}

		public void InformarPagamentoNaoFiscal(InformacaoPagamento dados)
		{
			// Delegates to InformarPagamento, so the same length limits apply and exceptions
			// surface as ECFException<InformacaoPagamento>.
			InformarPagamento(dados);
		}

		/// <summary>
		/// Replaces each generic formatting tag from Util with the printer's control sequence. Bold
		/// and italic become two-character sequences, expanded becomes three characters, and the
		/// line break tag becomes "\n". A null text throws.
		/// </summary>
		public string ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto)
		{
			String tagAtivarNegrito = String.Empty;
			tagAtivarNegrito += ((char)27);
			tagAtivarNegrito += (char)69;

			String tagDesativarNegrito = String.Empty;
			tagDesativarNegrito += ((char)27);
			tagDesativarNegrito += (char)70;

			String tagAtivarItalico = String.Empty;
			tagAtivarItalico += ((char)27);
			tagAtivarItalico += (char)52;

			String tagDesativarItalico = String.Empty;
			tagDesativarItalico += ((char)27);
			tagDesativarItalico += (char)53;

			String tagAtivarExpandido = String.Empty;
			tagAtivarExpandido += ((char)27);
			tagAtivarExpandido += (char)87;
			tagAtivarExpandido += (char)1;

			String tagDesativarExpandido = String.Empty;
			tagDesativarExpandido += ((char)27);
			tagDesativarExpandido += (char)87;
			tagDesativarExpandido += (char)48;

			String tagQuebraLinha = "\n";

			#region métodos de conversão

			texto = texto.Replace(Util.TagAtivarFormatacaoNegrito, tagAtivarNegrito);
			texto = texto.Replace(Util.TagDesativarFormatacaoNegrito, tagDesativarNegrito);
			texto = texto.Replace(Util.TagAtivarFormatacaoItalico, tagAtivarItalico);
			texto = texto.Replace(Util.TagDesativarFormatacaoItalico, tagDesativarItalico);
			texto = texto.Replace(Util.TagAtivarFormatacaoExpandido, tagAtivarExpandido);
			texto = texto.Replace(Util.TagDesativarFormatacaoExpandido, tagDesativarExpandido);
			texto = texto.Replace(Util.TagQuebraLinha, tagQuebraLinha);

			#endregion

			return texto;
		}

		public ResultadoMetodo Finalizar()
		{
			// Daruma não tem essa função.
			return new ResultadoMetodo(true);
		}

		public Int32 ObterNumeroColunasImpressao()
		{
			//texto sempre alinhado à esquerda. máximo de 48 caracteres.
			return 48;
		}

		#endregion



		public Boolean VerificarHorarioVerao()
		{
			try
			{
				string resultado = new string(' ', 1);

				// The return code is not analysed, so UltimoRetornoECF keeps the result of the
				// previous command.
				DARUMA.rRetornarInformacao_ECF_Daruma("108", ref resultado);

				// Any non-zero value counts as daylight saving time enabled.
				return Util.ToInt32(resultado) == 0 ? false : true;
				
			}
			catch (Exception ex)
			{
				throw new ECFException(ex.Message, ex);
			}
		}
	

		public void GerarArquivoMFBinario(GeracaoArquivoMFBinario geracaoArquivoMFBinario)
		{
			// Only the file name part of ArquivoDestino is passed; the directory part is dropped.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rEfetuarDownloadMF_ECF_Daruma(Path.GetFileName(geracaoArquivoMFBinario.ArquivoDestino)));
		}

		public void GerarArquivoMFTexto(GeracaoArquivoMFTexto geracaoArquivoMFTexto)
		{
			// Dates are sent as eight-digit ddMMyyyy, and the binary source is passed as a full
			// path.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rGerarRelatorioOffline_ECF_Daruma("MF", "DATAM", geracaoArquivoMFTexto.DataInicial.ToString("ddMMyyyy"), geracaoArquivoMFTexto.DataFinal.ToString("ddMMyyyy"), geracaoArquivoMFTexto.ArquivoBinarioOrigem, "", ""));
		}

		public void GerarArquivoMFDBinario(GeracaoArquivoMFDBinario geracaoArquivoMFDBinario)
		{
			// Downloads by date range with eight-digit ddMMyyyy dates, passing only the file name
			// of ArquivoDestino.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rEfetuarDownloadMFD_ECF_Daruma("DATAM", geracaoArquivoMFDBinario.DataInicial.ToString("ddMMyyyy"), geracaoArquivoMFDBinario.DataFinal.ToString("ddMMyyyy"), Path.GetFileName(geracaoArquivoMFDBinario.ArquivoDestino)));
		}

		public void GerarArquivoMFDTexto(GeracaoArquivoMFDTexto geracaoArquivoMFDTexto)
		{
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rGerarRelatorioOffline_ECF_Daruma("MFD", "DATAM", geracaoArquivoMFDTexto.DataInicial.ToString("ddMMyyyy"), geracaoArquivoMFDTexto.DataFinal.ToString("ddMMyyyy"), "", geracaoArquivoMFDTexto.ArquivoBinarioOrigem, ""));
		}

		/// <summary>
		/// Maps the file type to "MFD" or "TDM" and the download kind to "COO" or "DATAM", then
		/// asks for the report. On success, the report file expected in the destination's directory
		/// is renamed to arquivoDestino. File.Move throws if that expected file is missing or if
		/// arquivoDestino already exists.
		/// </summary>
		public void GerarArquivoAtoCotepe1704(string arquivoOrigem, string arquivoDestino, string dadoInicial, string dadoFinal, string tipoDownload, string usuario,
			TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
		{
		    var tipoArquivoAto = "";
		    var tipoDownloadAto = "";

            // The generated report is looked for next to arquivoDestino, under the fixed name
            // built below.
            string destinoFinal = Path.GetDirectoryName(arquivoDestino) + @"\";

		    switch (tipoArquivo)
		    {
                case TipoArquivoFiscal.MFD:
		                tipoArquivoAto = "MFD";
		                break;
                case TipoArquivoFiscal.TDM:
		                tipoArquivoAto = "TDM";
		                break;
		    }

		    switch (tipoDownload)
		    {
		            case "C":
		                tipoDownloadAto = "COO";
		                destinoFinal += String.Format("ATO_{0}_COO.TXT", tipoArquivoAto);
		                break;
                    case "D":
		                tipoDownloadAto = "DATAM";
		                destinoFinal += String.Format("ATO_{0}_DATA.TXT", tipoArquivoAto);
		                // Slashes are stripped from date bounds, so "dd/MM/yyyy" input becomes
		                // "ddMMyyyy".
		                dadoInicial = dadoInicial.Replace("/", "");
		                dadoFinal = dadoFinal.Replace("/", "");
		                break;
		    }

            ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rGerarRelatorio_ECF_Daruma(tipoArquivoAto, tipoDownloadAto, dadoInicial, dadoFinal));

		    if(ControleECF.UltimoRetornoECF.SucessoComando)
                File.Move(destinoFinal, arquivoDestino);
		}

		#region MFD, inscrições e contadores

		public void RealizarDownloadMFD(string Arquivo, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
		{
			// The type and bounds are passed through unchanged, and only the file name of Arquivo
			// is used.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rEfetuarDownloadMFD_ECF_Daruma(TipoDownload, DadoInicial, DadoFinal, Path.GetFileName(Arquivo)));
		}

		public void EfetuarDownloadMFD(DownloadMFDData dados)
		{
			// Date bounds are six-digit ddMMyy with type "D" here, whereas GerarArquivoMFDBinario
			// sends eight-digit dates with "DATAM".
			RealizarDownloadMFD(dados.Path, "D", dados.Inicial.ToString("ddMMyy"), dados.Final.ToString("ddMMyy"), dados.Usuario.ToString());
		}

		public void EfetuarDownloadMFD(DownloadMFDCOO dados)
		{
			// COO bounds are zero-padded to six digits with type "C".
			RealizarDownloadMFD(dados.Path, "C", dados.Inicial.ToString("000000"), dados.Final.ToString("000000"), dados.Usuario.ToString());
		}

		/// <summary>
		/// Gera o texto a partir da MFD já baixada em ArquivoOrigem, como GerarArquivoMFDTexto.
		/// </summary>
		public void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
		{
			// TipoDownload, DadoInicial and DadoFinal go to the report call unchanged, so the
			// caller must supply them already in the DLL's expected form.
			ControleECF.UltimoRetornoECF = DARUMA.AnalisarRetornoECF(DARUMA.rGerarRelatorioOffline_ECF_Daruma("MFD", TipoDownload, DadoInicial, DadoFinal, "", ArquivoOrigem, ""));
		}

		/// <summary>
		/// Informações que a DarumaFrameWork não fornece: o comando falha com a mensagem abaixo.
		/// </summary>
		private void informacaoIndisponivel(string informacao)
		{
			// Replaces UltimoRetornoECF with a new failed result of type ErroFatal, naming the
			// missing information in the message.
			ControleECF.UltimoRetornoECF = new RetornoECF() { SucessoComando = false, TipoMensagem = TiposMensagemRetornoECF.ErroFatal, Mensagem = "A impressora Daruma não informa " + informacao + "." };
		}

		public string ObterInscricaoEstadual()
		{
			informacaoIndisponivel("a inscrição estadual");
			return string.Empty;
		}

		public string ObterInscricaoMunicipal()
		{
			informacaoIndisponivel("a inscrição municipal");
			return string.Empty;
		}

		public short ObterNumeroLoja()
		{
			informacaoIndisponivel("o número da loja");
			return 0;
		}

		public List<int> ObterCOOsInicialFinalDia()
		{
			informacaoIndisponivel("os COOs inicial e final do dia");
			// Returns null rather than an empty list, alongside the failed UltimoRetornoECF.
			return null;
		}

		#endregion
    }
}
