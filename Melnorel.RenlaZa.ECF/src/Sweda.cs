/*
 * Drives a Sweda fiscal printer by turning each IECF operation into calls on the native API.SWEDA
 * functions, and parses the text those functions write back. Values come back in space-filled
 * string buffers passed by reference. The methods strip NUL padding and then split comma-separated
 * fields or cut fixed-width slices, with money mostly in hundredths. Methods store the interpreted
 * result of their native call in the shared ControleECF.UltimoRetornoECF, and callers read its
 * SucessoComando; some methods also return null, an empty collection or a sentinel when a call
 * fails. Payment methods, non-fiscal totalizers, managerial report types and the recording dates
 * are cached in fields after their first successful read, and the programming methods look in
 * those caches before choosing a free index. Inicializar copies the driver libraries, opens the
 * connection and sets the registry path, and Finalizar closes the serial port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.ECF
{
    public class Sweda : IECF
    {
        #region Propriedades e variáveis

        /// <summary>
        /// Buffers filled together by ObterModeloImpressora; only the model is returned, and the
        /// brand and type stay in these fields afterwards.
        /// </summary>
        private string marcaImpressora;
        private string tipoImpressora;
        private string modeloImpressora;

        /// <summary>
        /// Text of the user and firmware recording date-times and the additional-MF indicator. One
        /// native call fills all three from any of the three methods that read them, and a
        /// non-empty value makes later calls reuse it instead of asking the printer again.
        /// </summary>
        private string dataHoraGravacaoUsuario;
        private string dataHoraGravacaoFirmware;
        private string mfAdicionalImpressora;

        /// <summary>
        /// Cache for ObterTotalizadoresNaoFiscais; null means not read yet.
        /// ProgramarTotalizadorNaoFiscal appends to it only when it already exists.
        /// </summary>
        private List<TotalizadorNaoFiscal> totalizadoresNaoFiscais = null;
        /// <summary>
        /// Cache for ObterFormasPagamento, keyed from 1 in the order the non-blank names were read;
        /// CadastrarFormasPagamento sets it back to null after programming new methods.
        /// </summary>
        private Dictionary<int, string> formasPagamento = null;
        /// <summary>
        /// Cache for ObterTiposRelatoriosGerenciais; ProgramarTipoRelatorioGerencial creates it
        /// when null and appends each type it programs successfully.
        /// </summary>
        private List<TipoRelatorioGerencial> tiposRelatoriosGerenciais = null;

        /// <summary>
        /// Limite definido pela QT (Quantidade de Tipos Rel Gerencial) no MFD.ini
        /// Este valor é definido nas configurações do MFD.ini, não necessariamente representa a quantidade que a impressora permite programar nativamente
        /// </summary>
        public int LimiteQuantidadeTiposRelatoriosGerenciais
        {
            get
            {
                // Upper bound for managerial report type indexes: AbrirRelatorioGerencial falls
                // back to 1 above it, and ProgramarTipoRelatorioGerencial refuses indexes beyond
                // it.
                return 30;
            }
        }

        /// <summary>
        /// Limite definido pela QT (Quantidade de Totalizadores Não Fiscais) no MFD.ini
        /// Este valor é definido nas configurações do MFD.ini, não necessariamente representa a quantidade que a impressora permite programar nativamente
        /// </summary>
        public int LimiteQuantidadeTotalizadoresNaoFiscais
        {
            get 
            { 
                // Upper bound checked by ProgramarTotalizadorNaoFiscal; indexes 29 and 30, just
                // above it, are used for sangria and suprimento in LerTotalizadoresNaoFiscais.
                return 28; 
            }
        }

        /// <summary>
        /// Constant true for this printer; CadastrarFormasPagamento is the method that puts missing
        /// payment names on it.
        /// </summary>
        public bool NecessitaCadastroFormasPagamento
        {
            get { return true; }
        }

        #endregion

        #region Verificar estado da impressora

        /// <summary>
        /// The value of API.SWEDA.VerificarEstadoImpressora is stored directly as the last return,
        /// without going through AnalisarRetornoECF as the other commands do.
        /// </summary>
        public void VerificarEstadoImpressora(VerificacaoEstadoImpressora dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.VerificarEstadoImpressora();
        }

        #endregion

        #region Verificar documento aberto

        /// <summary>
        /// Asks the printer in turn whether a fiscal receipt, a non-fiscal receipt, a linked
        /// credit/debit receipt or a managerial report is open, and returns the first that answers
        /// "1". The order matters: when a fiscal receipt is open the later queries are not made.
        /// Any failed query throws with a generic message, and Nenhum is returned when all four
        /// answer something other than "1".
        /// </summary>
        public TipoDocumentoECF? VerificarDocumentoAberto()
        {
            string msgErro = "Erro na verificação de documentos em aberto";
            // Two-space buffer that the native status calls write into by reference.
            string retorno = new string(' ', 2);

            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_StatusCupomFiscal(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) throw new Exception(msgErro);
            // NULs written by the native side become spaces so that Trim removes them along with
            // the padding.
            retorno = retorno.Replace('\0', ' ').Trim();
            if (retorno.ToString().Trim() == "1") return TipoDocumentoECF.CupomFiscal;

            // Reached only when no fiscal receipt is open.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_StatusComprovanteNaoFiscalNaoVinculado(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) throw new Exception(msgErro);
            retorno = retorno.Replace('\0', ' ').Trim();
            if (retorno.ToString().Trim() == "1") return TipoDocumentoECF.ComprovanteOperacaoNaoFiscal;

            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_StatusComprovanteNaoFiscalVinculado(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) throw new Exception(msgErro);
            retorno = retorno.Replace('\0', ' ').Trim();
            if (retorno.ToString().Trim() == "1") return TipoDocumentoECF.ComprovanteCreditoDebito;

            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_StatusRelatorioGerencial(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) throw new Exception(msgErro);
            retorno = retorno.Replace('\0', ' ').Trim();
            if (retorno.ToString().Trim() == "1") return TipoDocumentoECF.RelatorioGerencial;
            
            // All four queries succeeded and none reported an open document.
            return TipoDocumentoECF.Nenhum;
        }

        #endregion

        #region Ler informações da impressora

        /// <summary>
        /// Builds a ReducaoZ from the comma-separated record of the last Z reduction, then adds the
        /// reduction date-time, the non-fiscal totals, the partial totalizers, the remaining
        /// reduction count, the recording dates and the day's first and last COO from further
        /// queries. Returns null when the record query fails, the record is short, or the
        /// totalizer, remaining-count or COO queries fail. Returns an almost empty ReducaoZ when
        /// the reduction counter in field 2 is zero or less.
        /// </summary>
        public Data.ReducaoZ LerDadosUltimaReducaoZ()
        {
            // The 2000-character buffer starts with "COMPLETO" and is padded with spaces; the
            // native call fills it with the record.
            string dadosRetorno = "COMPLETO".PadRight(2000);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DadosUltimaReducaoMFD(ref dadosRetorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;
            // Logged before the NULs are trimmed, so the log holds the buffer as the printer
            // returned it.
            Util.GerarLog(TiposLog.ECF, "Dados da Redução Z: " + dadosRetorno);
            dadosRetorno = dadosRetorno.TrimEnd(new char[] { '\0' });

            Data.ReducaoZ reducaoZ = new Data.ReducaoZ();
            // Fields are addressed by fixed position in this split, from index 1 up to index 68.
            string[] dados = dadosRetorno.Split(new char[] { ',' });
            // Field 2 is the reduction counter stored in ContadorReducaoZ below.
            short crz = Util.ToInt16(dados[2]);
            // Every field read below this point relies on the record having at least 37 fields.
            // A short record is refused right after this return, before any of those reads.
            if (crz <= 0) return reducaoZ;
            // The tax-type loop further down reads fields 39 to 68, so a record with fewer than 69
            // fields is logged and refused.
            if (dados.Length < 69)
            {
                Util.GerarLog(TiposLog.ECF, "Os dados da RZ não foram recebidos completos (recebidos " + dados.Length.ToString() + "campos)");
                return null;
            }

            // The emission time starts as the current time and is replaced only when the reduction
            // date-time query succeeds and its day-month-year and hour-minute-second digits parse;
            // otherwise the current time is kept.
            DateTime dh = DateTime.Now;
            string data = new string(' ', 6);
            string hora = new string(' ', 6);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DataHoraReducao(ref data, ref hora));
            // The two six-digit buffers are joined and parsed as ddMMyyHHmmss; a failed parse puts
            // the current time back, since TryParseExact leaves MinValue on failure.
            if (ControleECF.UltimoRetornoECF.SucessoComando)
                if (!DateTime.TryParseExact(data + hora, "ddMMyyHHmmss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dh)) dh = DateTime.Now;

            reducaoZ.ContadorReducaoZ = crz;
            reducaoZ.DataHoraEmissao = dh;
            // Fields 1, 3 and 5 give the remaining counters.
            reducaoZ.ContadorReinicioOperacao = Util.ToInt16(dados[1]);
            reducaoZ.ContadorOrdemOperacao = Util.ToInt32(dados[3]);
            reducaoZ.ContadorCupomFiscal = Util.ToInt32(dados[5]);
            // Money fields are in hundredths: a field of "12345" becomes 123.45.
            reducaoZ.TotalGeral = Util.ToDouble(dados[15]) / 100;

            DateTime dtMov;
            // Field 36 is the movement date as ddMMyy; when it does not parse, the date part of
            // the emission time is used and the raw field is logged.
            if (!DateTime.TryParseExact(dados[36], "ddMMyy", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dtMov))
            {
                dtMov = dh.Date;
                Util.GerarLog(TiposLog.ECF, "Assumindo data de emissão da RZ como data de movimento. Data Mov. retornada pelo ECF: " + dados[36]);
            }

            reducaoZ.DataMovimento = dtMov;

            double totalizador;
            // Running sum of the non-fiscal totals kept below; it becomes a
            // TotalOperacoesNaoFiscais partial totalizer when greater than zero.
            double totalizadorAcumulado = 0;

            //Validando o totalizador de não fiscal
            var totalizadorVirgula = dados[29] + dados[30] + dados[31];
            // Fields 29, 30 and 31 are joined into one string of 14-digit values, one per
            // non-fiscal totalizer in printer order. Turning zeros into spaces and trimming leaves
            // an empty string only when every digit is zero, and then the totalizer list is not
            // read at all.
            if (!String.IsNullOrEmpty(totalizadorVirgula.Replace(Convert.ToChar("0"), Convert.ToChar(" ")).Trim()))
            {
                // Field 10 holds a 4-digit operation counter for each non-fiscal totalizer, in the
                // same order as the 14-digit totals.
                var ali = dados[10];
                // Names come from a separate printer query; sangria and suprimento are always
                // added at indexes 29 and 30 by LerTotalizadoresNaoFiscais.
                var listaTotalizadoresNaoFiscais = this.LerTotalizadoresNaoFiscais();
                // A failed names query makes the whole reading return null, not a partial
                // ReducaoZ.
                if (listaTotalizadoresNaoFiscais == null)
                {
                    return null;
                }

                foreach (var totalizadorNf in listaTotalizadoresNaoFiscais)
                {
                    // Totalizer index n starts at character (n-1)*14: index 3 reads characters 28
                    // to 41, and index 29 reads characters 392 to 405.
                    var totalizadorNfValorIndice = (totalizadorNf.IndiceECF - 1) * 14;
                    // Totalizers whose slot lies past the end of the joined string are skipped, as
                    // are those whose total is zero.
                    if (totalizadorVirgula.Length >= totalizadorNfValorIndice + 14)
                    {
                        totalizadorNf.TotalOperacoes = Util.ToDouble(totalizadorVirgula.Substring(totalizadorNfValorIndice, 14)) / 100;
                        if (totalizadorNf.TotalOperacoes != 0)
                        {
                            // The counter for index n starts at character (n-1)*4 of field 10:
                            // index 3 reads characters 8 to 11. A totalizer is added only when its
                            // counter slot exists as well.
                            var totalizadorNfIndiceIndice = (totalizadorNf.IndiceECF - 1) * 4;
                            if (ali.Length >= totalizadorNfIndiceIndice + 4)
                            {
                                totalizadorNf.ContadorOperacoes = Util.ToInt32(ali.Substring(totalizadorNfIndiceIndice, 4)); //CONTADOR DE OPERAÇÕES NÃO FISCAIS
                                totalizadorNf.ReducaoZ = reducaoZ;
                                reducaoZ.TotalizadoresNF.Add(totalizadorNf);
                                // Rounded to two decimals at every step so that the sum does not
                                // pick up floating-point residue.
                                totalizadorAcumulado = Math.Round(totalizadorAcumulado + totalizadorNf.TotalOperacoes, 2);
                            }
                        }
                    }
                }
            }

            // Each single-value field below is in hundredths, rounded to two decimals, and becomes
            // a partial totalizer of the stated type only when above zero; a zero field adds
            // nothing.
            totalizador = Math.Round(Util.ToDouble(dados[25]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS, ValorTotalizador = totalizador });

            // Field 26 is also recorded as TotalCancelamentosICMS, so a reduction can carry two
            // entries of that type, one from field 25 and one from field 26.
            totalizador = Math.Round(Util.ToDouble(dados[26]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[27]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.TotalDescontosICMS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[28]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.TotalDescontosISSQN, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[23]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[24]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.DT1703Nao_Tributado, ValorTotalizador = totalizador });

            // Field 17 and field 32 further down are both recorded as IsentoICMS.
            totalizador = Math.Round(Util.ToDouble(dados[17]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.IsentoICMS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[20]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.TotalIOF, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[18]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[21]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.DT1710ArredondamentoDeISS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[19]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.DT1706Diferenca_IDEnt_ISS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[22]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.DT1707Servicos, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[32]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.IsentoICMS, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[33]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.TotalCancelamentosISSQN, ValorTotalizador = totalizador });

            totalizador = Math.Round(Util.ToDouble(dados[34]) / 100, 2);
            if (totalizador > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.IsentoISSQN, ValorTotalizador = totalizador });

            // Uses the sum built in the non-fiscal loop above; nothing is added when that loop was
            // skipped or found no non-zero totals.
            if (totalizadorAcumulado > 0)
                reducaoZ.TotalizadoresParciais.Add(new Data.TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = Melnorel.RenlaZa.Data.TiposTotalizadorParcialReducaoZ.TotalOperacoesNaoFiscais, ValorTotalizador = totalizadorAcumulado });

            // Field 35 holds 4-digit rates and field 16 holds 14-digit bases, paired by position:
            // the first rate goes with the first base.
            string totalizadoresICMS = dados[35].Trim();
            string basesCalculoICMS = dados[16].Trim();

            // One tax type per slot, taken from fields 39 to 68 (30 slots); list position k
            // describes printer slot k+1.
            List<Data.TiposTotalizadorParcialReducaoZ> tiposIssIcms = new List<Data.TiposTotalizadorParcialReducaoZ>();
            for (int i = 39; i <= 68; i++)
            {
                // A flag starting with "1" marks the slot as ISSQN, and any other value marks it
                // as ICMS.
                if (dados[i].StartsWith("1"))
                    tiposIssIcms.Add(Data.TiposTotalizadorParcialReducaoZ.TributadoISSQN);
                else
                    tiposIssIcms.Add(Data.TiposTotalizadorParcialReducaoZ.TributadoICMS);
            }

            // Slot number starting at 1; it advances for every 14-digit base, including zero
            // bases, so it matches the printer's slot position.
            short indiceEcf = 0;
            // Each pass consumes 14 characters of bases and 4 of rates. A tail of fewer than 14
            // characters ends the loop without being read.
            while (basesCalculoICMS.Length >= 14)
            {
                indiceEcf++;
                // Bases in hundredths: "00000000010000" becomes 100.00.
                double baseCalculo = Util.ToDouble(basesCalculoICMS.Substring(0, 14)) / 100;
                if (baseCalculo > 0)
                {
                    Data.TotalizadorParcialReducaoZ totalizadorParcial = new Data.TotalizadorParcialReducaoZ();
                    // Rate in hundredths of a percent: "1800" becomes 18.00.
                    totalizadorParcial.Percentual = (Util.ToDouble(totalizadoresICMS.Substring(0, 4)) / 100);
                    totalizadorParcial.IndiceECF = indiceEcf;
                    totalizadorParcial.ReducaoZ = reducaoZ;
                    totalizadorParcial.BaseCalculo = baseCalculo;
                    // Tax is base times rate, truncated to whole cents and then divided by 100. A
                    // base of 33.33 at 18.00 gives 599.94, which truncates to 599 and becomes
                    // 5.99, so fractions of a cent are dropped, not rounded.
                    totalizadorParcial.ValorTotalizador = (Math.Truncate(baseCalculo * totalizadorParcial.Percentual)) / 100;
                    // Slots beyond the 30 tax flags default to ICMS.
                    if (tiposIssIcms.Count >= indiceEcf)
                        totalizadorParcial.TipoTotalizador = tiposIssIcms[indiceEcf - 1];
                    else
                        totalizadorParcial.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TributadoICMS;
                    totalizadorParcial.ReducaoZ = reducaoZ;
                    reducaoZ.TotalizadoresParciais.Add(totalizadorParcial);
                }
                // Cutting the front off both strings keeps each base aligned with its rate for the
                // next pass.
                basesCalculoICMS = basesCalculoICMS.Substring(14);
                totalizadoresICMS = totalizadoresICMS.Substring(4);
            }

            short numeroReducoesRestantes = 0;
            // Overwrites ControleECF.UltimoRetornoECF with the result of the remaining-reductions
            // query.
            numeroReducoesRestantes = ObterNumeroReducoesRestantes();
            // A negative count aborts the reading with null.
            if (numeroReducoesRestantes < 0) return null;

            reducaoZ.NumeroReducoesRestantes = numeroReducoesRestantes;

            // Printer identity comes from the shared ControleECF.DadosECF, not from this record.
            reducaoZ.NumeroECF = ControleECF.DadosECF.NumeroECF;
            reducaoZ.VersaoFirmwareECF = ControleECF.DadosECF.VersaoFirmware;
            // Each recording date is fetched through a ControleECF action only while it is still
            // DateTime.MinValue, and the result is saved on the shared DadosECF. A null result or
            // a failed action leaves MinValue, so a later reading tries again.
            if (ControleECF.DadosECF.DataHoraGravacaoUsuario == DateTime.MinValue)
            {
                var acao = new LeituraDataHoraGravacaoUsuario();
                if (ControleECF.Realizar(acao).SucessoComando)
                    ControleECF.DadosECF.DataHoraGravacaoUsuario = acao.Resultado != null ? (DateTime)acao.Resultado : DateTime.MinValue;
            }
            if (ControleECF.DadosECF.DataHoraGravacaoFirmware == DateTime.MinValue)
            {
                var acao = new LeituraDataHoraGravacaoFirmware();
                if (ControleECF.Realizar(acao).SucessoComando)
                    ControleECF.DadosECF.DataHoraGravacaoFirmware = acao.Resultado != null ? (DateTime)acao.Resultado : DateTime.MinValue;
            }

            reducaoZ.DataHoraGravacaoFirmware = ControleECF.DadosECF.DataHoraGravacaoFirmware;
            reducaoZ.DataHoraGravacaoUsuario = ControleECF.DadosECF.DataHoraGravacaoUsuario;
            reducaoZ.ECF = ControleECF.DadosECF;
            reducaoZ.NumeroUsuarioECF = ControleECF.DadosECF.NumeroUsuario;
            // Keeps the record text with its trailing NULs already removed, but with the padding
            // spaces that PadRight added.
            reducaoZ.DadosLeituraECF = dadosRetorno.ToString();

            // This is the last printer call, so the success flag checked on the next line is the
            // flag from the COO query.
            var cooInicialFinalDia = ObterCOOsInicialFinalDia();
            // Both the COO query's success and a list of exactly two values are required; either
            // failing makes the whole reading null.
            if (!ControleECF.UltimoRetornoECF.SucessoComando || cooInicialFinalDia == null || cooInicialFinalDia.Count != 2) return null;
            reducaoZ.COOInicial = cooInicialFinalDia[0];
            reducaoZ.COOFinal = cooInicialFinalDia[1];

            return reducaoZ;
        }

        /// <summary>
        /// Reads the non-fiscal totalizer names from a 599-character buffer. Each comma-separated
        /// name gets the index of its position, empty names still take a position, and sangria and
        /// suprimento are left out of the numbering. The two are then appended with fixed indexes
        /// 29 and 30, so their totals can be found at those slots of the Z record. Returns null
        /// when the query fails.
        /// </summary>
        private List<Data.TotalizadorNFReducaoZ> LerTotalizadoresNaoFiscais()
        {
            string retorno = new string(' ', 599);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VerificaTotalizadoresNaoFiscaisMFD(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;
            string dados = retorno.ToString();
            Util.GerarLog(TiposLog.ECF, "Tot NF: " + dados);
            // NULs become spaces so that the trim also removes the native padding.
            dados = dados.Replace('\0', ' ').Trim();

            List<Data.TotalizadorNFReducaoZ> listaRet = new List<Data.TotalizadorNFReducaoZ>();

            int i = 0;
            foreach (var linha in dados.Split(new char[] { ',' }))
            {
                var totalizador = linha.Trim();
                if (totalizador.Length == 0) { i++; continue; }

                //ignorando os totalizadores de sangria e suprimento
                if (totalizador.ToLower() == "sangria" || totalizador.ToLower() == "suprimento") continue;

                // The index skips drop and supply entries. An empty or blank name still advances
                // it, so indexes keep their printer positions.
                i++;

                Data.TotalizadorNFReducaoZ t = new Data.TotalizadorNFReducaoZ();
                // Index 1 is the first non-empty, non-sangria, non-suprimento name, unless empty
                // names came before it.
                t.IndiceECF = i;
                t.Descricao = totalizador;
                listaRet.Add(t);
            }

            // Appended whether or not the printer listed them, so LerDadosUltimaReducaoZ always
            // looks up slots 29 and 30.
            listaRet.AddRange(new List<Data.TotalizadorNFReducaoZ>{
                new Data.TotalizadorNFReducaoZ { IndiceECF = 29, Descricao = "Sangria" },
                new Data.TotalizadorNFReducaoZ { IndiceECF = 30, Descricao = "Suprimento" }
            });

            return listaRet;
        }

        /// <summary>
        /// Reads the partial totalizers and the list of ISS rate indexes, and returns null if
        /// either query fails. Field 0 holds up to 14 rate bases of 14 digits each, which become
        /// one entry per non-zero base. Fields 1 to 16 each map to one fixed type by position, and
        /// zero fields are skipped. The loop stops at the first non-zero field after 16.
        /// </summary>
        public List<Data.TotalizadorParcialReducaoZ> LerTotalizadoresParciaisTributados()
        {
            // 889-character buffer for the comma-separated partial totalizers.
            string retorno = new string(' ', 889);
            // 48-character buffer for the ISS rate indexes, which are matched below as two-digit
            // strings such as "03".
            string indiceAliquotasIss = new string(' ', 48);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VerificaTotalizadoresParciaisMFD(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VerificaIndiceAliquotasIss(ref indiceAliquotasIss));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;

            retorno = retorno.Replace('\0', ' ').Trim();
            indiceAliquotasIss = indiceAliquotasIss.Replace('\0', ' ').Trim();

            var listaRet = new List<Data.TotalizadorParcialReducaoZ>();

            // Position in this split decides the totalizer type in the switch below.
            string[] dados1 = retorno.Split(new char[] { ',' });
            List<string> aliquotasIss = (indiceAliquotasIss ?? string.Empty).Split(new char[] { ',' }).ToList();
            // Starts at -1 so that the first increment gives position 0.
            int i = -1;
            foreach (string linha in dados1)
            {
                i++;
                // The zero test comes before the bound test, so zero fields after 16 are passed
                // over and only a non-zero one ends the loop. Field 0 is skipped as a whole when
                // its joined text converts to zero.
                if (Util.ToDouble(linha) <= 0) continue;
                if (i > 16) break; //ignorar os itens acima de 16

                Data.TotalizadorParcialReducaoZ totalizador = new Data.TotalizadorParcialReducaoZ();
                bool sair = false;
                switch (i)
                {
                    //Alíquotas de ICMS/ISS
                    case 0:
                        // Slot j covers characters j*14 to j*14+13 and becomes IndiceECF j+1: j =
                        // 2 reads characters 28 to 41 as index 3.
                        for (int j = 0; j < 14; j++)
                        {
                            // Despite the variable name, the value kept is the base in hundredths,
                            // and it is stored as BaseCalculo.
                            var aliquotaIcmsIss = Util.ToDouble(linha.Substring(j * 14, 14)) / 100;
                            if (aliquotaIcmsIss <= 0) continue;

                            totalizador = new Data.TotalizadorParcialReducaoZ();
                            totalizador.IndiceECF = ((short)(j + 1));
                            totalizador.BaseCalculo = aliquotaIcmsIss;
                            // The rate comes from the ControleECF.Aliquotas entry with the same
                            // index; without a match Percentual keeps its default.
                            if (!Util.IsNullOrEmpty(ControleECF.Aliquotas))
                            {
                                foreach (var aliq in ControleECF.Aliquotas)
                                {
                                    if (aliq.IndiceECF == totalizador.IndiceECF)
                                    {
                                        totalizador.Percentual = aliq.Percentual;
                                        break;
                                    }
                                }
                            }

                            // The index formatted with two digits is looked up in the ISS list:
                            // index 3 matches "03".
                            if (aliquotasIss.Contains(totalizador.IndiceECF.ToString("00")))
                                totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TributadoISSQN;
                            else
                                totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TributadoICMS;
                            listaRet.Add(totalizador);
                        }
                        // Field 0 has added its own entries, so the shared totalizador built
                        // before the switch must not be added as well.
                        sair = true;
                        break;
                    // Fields 1 to 16 map to fixed types; fields 8 and 11 both become
                    // TotalCancelamentosICMS, and fields 1 and 16 both become IsentoICMS.
                    case 1:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.IsentoICMS;
                        break;
                    case 2:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS;
                        break;
                    case 3:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.DT1706Diferenca_IDEnt_ISS;
                        break;
                    case 4:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TotalIOF;
                        break;
                    case 5:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.DT1710ArredondamentoDeISS;
                        break;
                    case 6:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.DT1707Servicos;
                        break;
                    case 7:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS;
                        break;
                    case 8:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS;
                        break;
                    case 9:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TotalDescontosICMS;
                        break;
                    case 10:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.DT1703Nao_Tributado;
                        break;
                    case 11:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS;
                        break;
                    case 12:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TotalDescontosISSQN;
                        break;
                    case 13:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TotalOperacoesNaoFiscais;
                        break;
                    case 14:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.TotalCancelamentosISSQN;
                        break;
                    case 15:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.IsentoISSQN;
                        break;
                    case 16:
                        totalizador.TipoTotalizador = Data.TiposTotalizadorParcialReducaoZ.IsentoICMS;
                        break;
                }
                
                if (!sair)
                {
                    // Single-value fields are in hundredths, like the Z record.
                    totalizador.BaseCalculo = Util.ToDouble(linha) / 100;
                    listaRet.Add(totalizador);
                }
            }

            return listaRet;
        }

        #endregion

        /// <summary>
        /// Opens a fiscal receipt with the customer's CPF, name and address passed through
        /// Util.SubstringEx with lengths 29, 30 and 79. A printer refusal lands in
        /// ControleECF.UltimoRetornoECF; only exceptions from the call are rethrown as
        /// ECFException&lt;AberturaCupom&gt;, with the original as inner exception.
        /// </summary>
        public void AbrirCupom(AberturaCupom dados)
        {
            const int maxQtDadosCupom = 79;

            try
            {
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_AbreCupomMFD(
                        Util.SubstringEx(dados.CPFCliente, 29),
                        Util.SubstringEx(dados.NomeCliente, 30),
                        Util.SubstringEx(dados.EnderecoCliente, maxQtDadosCupom)
                        ));
            }
            catch (Exception ex)
            {
                throw new ECFException<AberturaCupom>(ex.Message, ex);
            }
        }

        /// <summary>
        /// A failed cancellation is reported through UltimoRetornoECF; only exceptions are wrapped
        /// in ECFException&lt;CancelamentoCupom&gt;.
        /// </summary>
        public void CancelarCupom(CancelamentoCupom dados)
        {
            try
            {
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_CancelaCupom());
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoCupom>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Sells one item. The tax code is built from the taxation and tax kinds, and the discount
        /// or surcharge is sent in the matching slot with "0,00" in the other.
        /// </summary>
        public void VenderItem(VendaItem dados)
        {
            try
            {
                // Default tax code used when TipoTributacao matches none of the four cases.
                string aliquota = "II";
                switch (dados.TipoTributacao)
                {
                    case TipoTributacaoECF.Tributado:
                        // Taxed items send "T" for ICMS or "S" otherwise, followed by the rate
                        // times 100 in four digits: 18 ICMS gives "T1800" and 5 ISS gives "S0500".
                        aliquota = (dados.TipoImposto == TipoImpostoECF.ICMS ? "T" : "S") + ((dados.PercentualAliquota * 100).ToString("0000"));
                        break;
                    case TipoTributacaoECF.Isento:
                        aliquota = (dados.TipoImposto == TipoImpostoECF.ICMS ? "II" : "SI");
                        break;
                    case TipoTributacaoECF.NaoIncidente:
                        aliquota = (dados.TipoImposto == TipoImpostoECF.ICMS ? "NN" : "SN");
                        break;
                    case TipoTributacaoECF.SubstituicaoTributaria:
                        aliquota = (dados.TipoImposto == TipoImpostoECF.ICMS ? "FF" : "SF");
                        break;
                }

                // Unit price and quantity use three decimals and the discount two. These use the
                // current culture's decimal separator, while the unused slot gets the literal
                // "0,00".
                string valorUnitario = dados.ValorUnitario.ToString("0.000");
                string quantidade = dados.Quantidade.ToString("0.000");
                string valorDesconto = dados.DescontoAcrescimo.ToString("0.00");
                
                // The same value goes in the discount slot when TipoDescontoAcrescimo is Desconto,
                // in the surcharge slot when it is Acrescimo, and in neither otherwise.
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VendeItemDepartamento(dados.Codigo, dados.Descricao, aliquota, valorUnitario, quantidade, (dados.TipoDescontoAcrescimo == Melnorel.RenlaZa.Data.Enum.TiposDescontoAcrescimo.Desconto ? valorDesconto : "0,00"), (dados.TipoDescontoAcrescimo == Melnorel.RenlaZa.Data.Enum.TiposDescontoAcrescimo.Acrescimo ? valorDesconto : "0,00"), string.Empty, dados.UnidadeMedida));
            }
            catch (Exception ex)
            {
                throw new ECFException<VendaItem>(ex.Message, ex);
            }
        }

        public void CancelarItem(CancelamentoItem dados)
        {
            try
            {
                // Item numbers are sent with three digits: item 7 becomes "007".
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_CancelaItemGenerico(dados.Numero.ToString("000")));
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoItem>(ex.Message, ex);
            }
        }

        #region Emitir Relatórios

        public void EmitirLeituraX()
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_LeituraX());
        }

        /// <summary>
        /// Sends the X reading to the serial output, which this code expects to appear as
        /// Retorno.txt in the fiscal files folder. Returns that path only when the command
        /// succeeded and the file exists, and an empty string otherwise.
        /// </summary>
        public string EmitirLeituraXSerial()
        {
            // Same file name as the serial fiscal memory readings and
            // ObterTotalVendaBrutaReducaoZ, so these calls overwrite each other's output.
            string caminhoArq = Path.Combine(Util.PastaArquivosFiscais, "Retorno.txt");

            //Caso o arquivo já exista, exclui antes de executar o comando
            if (File.Exists(caminhoArq))
                try { File.Delete(caminhoArq); }
                catch { }

            // The file is deleted first so that finding it afterwards shows this command produced
            // it; a failed delete is ignored.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_LeituraXSerial());
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArq))
                return caminhoArq;
            return String.Empty;
        }

        /// <summary>
        /// Issues a Z reduction with an optional date and time. When it fails and the last-document
        /// query reports an open document, the method cancels an open fiscal receipt or non-fiscal
        /// receipt and retries the reduction once. In any other case it returns and leaves the
        /// failed reduction as the last return.
        /// </summary>
        public void EmitirReducaoZ(EmissaoReducaoZ dados)
        {
            string data = string.Empty;
            string hora = string.Empty;
            // An empty date and time are passed when no date was supplied.
            if (dados.Data != DateTime.MinValue)
            {
                data = dados.Data.ToString("dd/MM/yyyy");
                hora = dados.Data.ToString("HH:mm:ss");
            }

            // Date goes as dd/MM/yyyy and time as HH:mm:ss, with the current culture's separators.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ReducaoZ(data, hora));
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
            {
                // Buffers for the last-document query, sized 2, 3, 2 and 7, the same sizes
                // VerificarSituacaoCupomFiscal uses.
                string text = new string(' ', 2);
                string sz = new string(' ', 3);
                string tz = new string(' ', 2);
                string vz = new string(' ', 7);

                // The raw return is tested against 1 directly and not stored, so UltimoRetornoECF
                // still holds the failed reduction unless the retry below runs.
                int ecf_PermitirZPendente = Melnorel.RenlaZa.ECF.API.SWEDA.ECF_UltimoDocumento(ref text, ref sz, ref tz, ref vz);
                text = text.Replace('\0', ' ').Trim();
                sz = sz.Replace('\0', ' ').Trim();
                tz = tz.Replace('\0', ' ').Trim();
                vz = vz.Replace('\0', ' ').Trim();

                // Requires both a successful query and a first field equal to 2; the second field
                // then picks which document to cancel.
                if (ecf_PermitirZPendente == 1 && Util.ToInt32(text) == 2)
                {
                    // A second field of 2 cancels the fiscal receipt, 3 cancels the non-fiscal
                    // receipt, and any other value returns without retrying.
                    if (Util.ToInt32(sz) == 2)
                        this.CancelarCupom(new CancelamentoCupom());
                    else if (Util.ToInt32(sz) == 3)
                        this.CancelarRecebimentoNaoFiscal(new CancelamentoRecebimentoNaoFiscal());
                    else return;

                    //Tenta emitir a Z depois que cancelar o movimento do dia
                    ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ReducaoZ(data, hora));
                }
            }
        }

        /// <summary>
        /// Dates go as dd/MM/yy; "C" requests the complete reading and "S" the other form.
        /// </summary>
        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorData dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_LeituraMemoriaFiscalDataMFD(dados.Inicio.ToString("dd/MM/yy"), dados.Fim.ToString("dd/MM/yy"), dados.Completa ? "C" : "S"));
        }

        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ dados)
        {
            // Reduction numbers are sent unpadded here, while the serial variant pads them to four
            // digits.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_LeituraMemoriaFiscalReducaoMFD(dados.Inicio.ToString(), dados.Fim.ToString(), dados.Completa ? "C" : "S"));
        }

        /// <summary>
        /// Serial fiscal memory reading by dates; it returns the Retorno.txt path only on success
        /// with the file present, as EmitirLeituraXSerial does.
        /// </summary>
        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados)
        {
            string caminhoArq = Path.Combine(Util.PastaArquivosFiscais, "Retorno.txt");

            //Caso o arquivo já exista, exclui antes de executar o comando
            if (File.Exists(caminhoArq))
                try { File.Delete(caminhoArq); }
                catch { }

            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_LeituraMemoriaFiscalSerialDataMFD(dados.Inicio.ToString("dd/MM/yy"), dados.Fim.ToString("dd/MM/yy"), dados.Completa ? "C" : "S"));
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArq))
                return caminhoArq;
            return String.Empty;
        }

        /// <summary>
        /// Serial fiscal memory reading by reduction numbers, padded to four digits: 12 becomes
        /// "0012". ObterTotalVendaBrutaReducaoZ relies on the file this produces.
        /// </summary>
        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados)
        {
            string caminhoArq = Path.Combine(Util.PastaArquivosFiscais, "Retorno.txt");

            //Caso o arquivo já exista, exclui antes de executar o comando
            if (File.Exists(caminhoArq))
                try { File.Delete(caminhoArq); }
                catch { }

            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_LeituraMemoriaFiscalSerialReducaoMFD(dados.Inicio.ToString("0000"), dados.Fim.ToString("0000"), dados.Completa ? "C" : "S"));
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArq))
                return caminhoArq;
            return String.Empty;
        }

        public void EmitirSuprimento(EmissaoSuprimento dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_Suprimento(Util.ToString(dados.Valor, "0.00", true), dados.FormaPagamento));
        }

        public void EmitirSangria(EmissaoSangria dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_Sangria(Util.ToString(dados.Valor, "0.00", true)));
        }

        /// <summary>
        /// Indexes outside 1 to LimiteQuantidadeTiposRelatoriosGerenciais fall back to 1; the index
        /// goes as two digits, so 5 becomes "05".
        /// </summary>
        public void AbrirRelatorioGerencial(AberturaRelatorioGerencial dados)
        {
            int indice = dados.IndiceTipoRelatorioGerencial;
            if (dados.IndiceTipoRelatorioGerencial < 1 || dados.IndiceTipoRelatorioGerencial > this.LimiteQuantidadeTiposRelatoriosGerenciais) indice = 1;
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_AbreRelatorioGerencialMFD(indice.ToString("00")));
        }

        /// <summary>
        /// Prints text into an open managerial report in blocks produced by
        /// Util.DividirTextoEmBlocosParaImpressaoEmECF with 1024 as its size argument. Printing
        /// stops at the first block the printer refuses, and later blocks are not sent.
        /// </summary>
        public void ImprimirEmRelatorioGerencial(ImpressaoEmRelatorioGerencial dados)
        {
            List<string> blocos = Util.DividirTextoEmBlocosParaImpressaoEmECF(dados.Texto, 1024);

            bool primeiroBloco = true;
            foreach (string bloco in blocos)
            {
                // From the second block on, a leading space is replaced by ".": " total" becomes
                // ".total" and a lone " " becomes ".".
                string txt = bloco;
                //NOTA: Valido o espaço em branco inicial apenas para a segunda linha em diante, visto que a primeira linha sempre vai ser Fotter/Header
                if (!primeiroBloco && txt.StartsWith(" ")) txt = "." + (txt.Length > 1 ? txt.Substring(1) : String.Empty);

                // A raw return of 1 only sets SucessoComando on the existing UltimoRetornoECF
                // object, so its message fields still belong to the previous command; any other
                // value is interpreted through AnalisarRetornoECF.
                int r = API.SWEDA.ECF_RelatorioGerencial(txt);
                if (r == 1) ControleECF.UltimoRetornoECF.SucessoComando = true;
                else ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(r);

                if (!ControleECF.UltimoRetornoECF.SucessoComando) break;
                primeiroBloco = false;
            }
        }

        /// <summary>
        /// Same block printing as ImprimirEmRelatorioGerencial, but into an open linked
        /// credit/debit receipt.
        /// </summary>
        public void ImprimirEmComprovanteCreditoDebito(ImpressaoComprovanteCreditoDebito dados)
        {
            List<string> blocos = Util.DividirTextoEmBlocosParaImpressaoEmECF(dados.Texto, 1024);

            bool primeiroBloco = true;
            foreach (string bloco in blocos)
            {
                string txt = bloco;
                //NOTA: Valido o espaço em branco inicial apenas para a segunda linha em diante, visto que a primeira linha sempre vai ser Fotter/Header
                if (!primeiroBloco && txt.StartsWith(" ")) txt = "." + (txt.Length > 1 ? txt.Substring(1) : String.Empty);

                int r = API.SWEDA.ECF_UsaComprovanteNaoFiscalVinculado(txt);
                if (r == 1) ControleECF.UltimoRetornoECF.SucessoComando = true;
                else ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(r);

                if (!ControleECF.UltimoRetornoECF.SucessoComando) break;
                primeiroBloco = false;
            }
        }

        public void AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dados)
        {
            // The value goes with two decimals and the COO with six digits, so 123 becomes
            // "000123"; the three remaining parameters are passed empty.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_AbreComprovanteNaoFiscalVinculadoMFD(dados.DescricaoFormaPagamento, dados.Valor.ToString("0.00"), dados.Coo.ToString("000000"), String.Empty, String.Empty, String.Empty));
        }

        public void FecharComprovanteCreditoDebito(FechamentoComprovanteCreditoDebito dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_FechaComprovanteNaoFiscalVinculado());
        }

        public void FecharRelatorioGerencial(FechamentoRelatorioGerencial dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_FechaRelatorioGerencial());
        }

        #endregion

        #region Dados da impressora

        /// <summary>
        /// Reads the printer's rate table from a 300-character comma-separated buffer. Entries
        /// whose trimmed length is not 6, or whose rate is zero, are skipped, but IndiceECF is
        /// still the 1-based position in the list. Exceptions are wrapped in
        /// ECFException&lt;LeituraAliquotas&gt;.
        /// </summary>
        public List<AliquotaECF> ObterAliquotas()
        {
            try
            {
                List<AliquotaECF> tabelaTotalizadores = new List<AliquotaECF>();
                
                string retorno = new string(' ', 300);
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_LerAliquotasComIndice(ref retorno));
                
                // The call's success flag is not checked before parsing, so the buffer is split
                // whatever the return.
                string[] aliquotas = (retorno.ToString() ?? string.Empty).Split(new char[] { ',' });
                for (short i = 0; i < aliquotas.Length; i++)
                {
                    if (aliquotas[i].Trim().Length != 6) continue;
                    // Character 0 is the tax code and characters 2 to 5 are the rate in
                    // hundredths; character 1 is not read. A rate of "1800" gives 18.00.
                    string codigo = aliquotas[i].Substring(0, 1);
                    double aliquota = Util.ToDouble(aliquotas[i].Substring(2, 4)) / 100;
                    if (aliquota <= 0) continue;
                    // Code "T" gives ICMS and any other code gives ISS.
                    tabelaTotalizadores.Add(new AliquotaECF() { IndiceECF = (short)(i + 1), Percentual = aliquota, TipoAliquota = (codigo == "T" ? TipoImpostoECF.ICMS : TipoImpostoECF.ISS) });
                }

                return tabelaTotalizadores;
            }
            catch (Exception ex)
            {
                throw new ECFException<LeituraAliquotas>(ex.Message, ex);
            }
        }

        /// <summary>
        /// No printer call is made, and UltimoRetornoECF is left as it was.
        /// </summary>
        public void AjustarHorarioVerao(AjusteHorarioVerao dados)
        {
            //Não existe! Nada a fazer
        }

        /// <summary>
        /// Returns the payment methods, read once and then served from formasPagamento. A cached
        /// answer sets SucessoComando on the existing last-return object without calling the
        /// printer.
        /// </summary>
        public Dictionary<int, string> ObterFormasPagamento()
        {
            if (formasPagamento != null)
            {
                //Foi definido que as informações das formas de pagamento da impressora vão ser armazenadas até que o sistema seja reiniciado. Não terá refresh.
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return formasPagamento;
            }
            else
            {
                Util.GerarLog(TiposLog.ECF, "Vai ler as formas de pagamento", TiposLogComunicacao.Solicitacao);
                // 919-character buffer; names are separated by either ',' or ';'.
                string retorno = new string(' ', 919);
                int resultado = API.SWEDA.ECF_VerificaFormasPagamentoMFD(ref retorno);
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(resultado);
                Util.GerarLog(TiposLog.ECF, string.Format("Retorno da leitura das formas de pagamento: Result:{0}, Ret:{1}", resultado, retorno), TiposLogComunicacao.Retorno);
                // A failed read returns a fresh empty dictionary and leaves the cache null, so the
                // next call asks the printer again.
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return new Dictionary<int, string>();
                // The cache is created only after a successful read, even when the response turns
                // out blank and the dictionary stays empty.
                formasPagamento = new Dictionary<int, string>();
                if (ControleECF.UltimoRetornoECF.SucessoComando && !Util.IsNullOrTrimEmpty(retorno.ToString()))
                {
                    int i = 0;
                    foreach (var linha in retorno.ToString().Split(new char[] { ',', ';' }))
                    {
                        // Each piece's name is its first 16 characters, trimmed.
                        var formaPag = linha.Substring(0, 16).Trim();
                        // Keys count only non-empty names, so a blank slot on the printer does not
                        // leave a gap in the numbering.
                        if (formaPag.Length > 0) formasPagamento.Add(++i, formaPag);
                    }
                }
            }
            return formasPagamento;
        }

        /// <summary>
        /// Programs the payment names in dados that the printer does not have yet. Names are
        /// compared trimmed and without regard to case. Nothing is programmed when the read fails
        /// or the printer has no methods at all. Programming stops at the first refusal, and when
        /// at least one name was added the cache is cleared and read again so the new entries
        /// appear.
        /// </summary>
        public void CadastrarFormasPagamento(List<string> dados)
        {
            var formasPagNaImpressora = ObterFormasPagamento();
            // A printer with no payment methods returns here as well as a failed read.
            if (!ControleECF.UltimoRetornoECF.SucessoComando || Util.IsNullOrEmpty(formasPagNaImpressora)) return;

            bool foiCadastrado = false;
            foreach (string forma in dados)
            {
                bool cadastrarForma = true;
                foreach (var formaCad in formasPagNaImpressora.Values)
                {
                    if (formaCad.Trim().ToUpper() == forma.Trim().ToUpper())
                    {
                        cadastrarForma = false;
                        break;
                    }
                }

                if (cadastrarForma)
                {
                    // Each missing name is programmed with "1" as the second argument.
                    ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ProgramaFormaPagamentoMFD(forma, "1"));
                    if (!ControleECF.UltimoRetornoECF.SucessoComando)
                        break;
                    else
                        foiCadastrado = true;
                }
            }

            // The cache holds the old list, so it is dropped and read again only when something
            // was added.
            if (foiCadastrado)
            {
                //Limpar a lista no controle para que a consulta seja refeita
                formasPagamento = null;
                
                //Fazer a consulta para reconhecer os itens programados agora
                this.ObterFormasPagamento();
            }
        }

        #endregion

        #region Métodos Cupom fiscal

        /// <summary>
        /// The value is sent with two decimals using the current culture's separator.
        /// </summary>
        public void InformarPagamento(InformacaoPagamento dados)
        {
            try
            {
                //No documento consta que o sweda aceita somente 2 casas decimais, para remover a formatação da Moeda no texto
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_EfetuaFormaPagamento(dados.IdentificacaoFormaPagamento, dados.Valor.ToString("0.00")));
            }
            catch (Exception ex)
            {
                throw new ECFException<InformacaoPagamento>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Starts closing the receipt: "A" for a surcharge or "D" for a discount, "$" for an amount
        /// or "%" for a percentage, and the value with two decimals.
        /// </summary>
        public void IniciarFechamento(InicioFechamento dados)
        {
            try
            {
                string acrescimoDesconto = "$";
                string operacao = "A"; //Acréscimo
                if (dados.TipoOperacao == TipoOperacao.Desconto) operacao = "D"; //Desconto
                if (dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual) acrescimoDesconto = "%";
                string valor = dados.ValorAcresDesc.ToString("0.00");
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_IniciaFechamentoCupom(operacao, acrescimoDesconto, valor));
            }
            catch (Exception ex)
            {
                throw new ECFException<InicioFechamento>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Exceptions are wrapped in ECFException&lt;TerminoFechamento&gt;; printer refusals stay
        /// in UltimoRetornoECF.
        /// </summary>
        public void TerminarFechamento(TerminoFechamento dados)
        {
            try
            {
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_TerminaFechamentoCupom(dados.TextoComplementarCupom));
            }
            catch (Exception ex)
            {
                throw new ECFException<TerminoFechamento>(ex.Message, ex);
            }
        }

        #endregion

        #region Leitura de status do ECF

        /// <summary>
        /// Joins the two six-digit buffers from the printer clock and parses them as ddMMyyHHmmss.
        /// ParseExact throws FormatException when the joined text does not match that pattern.
        /// </summary>
        public DateTime ObterDataHora()
        {
            string data = new string(' ', 6);
            string hora = new string(' ', 6);
            int result = API.SWEDA.ECF_DataHoraImpressora(ref data, ref hora);
            // The buffers are trimmed before the join, so any padding left by the printer does not
            // reach the parser.
            string dataHora = data.ToString().Trim() + hora.ToString().Trim();
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(result);
            return DateTime.ParseExact(dataHora, "ddMMyyHHmmss", null);
        }

        #endregion

        #region Métodos de Desempenho

        
        /// <summary>
        /// Makes sure Convecf.dll and Swmfd.dll are present by copying each from ..\Config into
        /// both the application folder and the system folder. It fails only when a file is in
        /// neither ..\Config nor the system folder, and copy errors are ignored. So a file that
        /// exists only in the system folder still gives success without being copied.
        /// </summary>
        private Data.ResultadoMetodo copiarArquivosNecessarios()
        {
            // The relative path is resolved against the process's current directory, not the
            // application folder.
            string caminhoOrigem = @"..\Config";
            string caminhoSistema = Environment.SystemDirectory;
            string caminhoAplicacao = AppDomain.CurrentDomain.BaseDirectory;
            var listaArquivos = new List<string>();
            listaArquivos.Add("Convecf.dll");
            listaArquivos.Add("Swmfd.dll");
            foreach (string nomeArquivo in listaArquivos)
            {
                // Returns at the first missing file, so the later files in the list are not
                // checked.
                if (!File.Exists(caminhoOrigem + "\\" + nomeArquivo) && !File.Exists(caminhoSistema + "\\" + nomeArquivo))
                    return new Data.ResultadoMetodo(false, "O arquivo '" + nomeArquivo.ToUpper() + "', necessário para o funcionamento correto do ECF, não foi encontrado");

                try
                {
                    string fileCaminhoAplicacao = caminhoAplicacao + "\\" + nomeArquivo;
                    // Existing targets get their attributes reset before the overwrite, so a
                    // read-only copy does not block File.Copy.
                    if (File.Exists(fileCaminhoAplicacao))
                        File.SetAttributes(fileCaminhoAplicacao, FileAttributes.Archive | FileAttributes.Normal);
                    File.Copy(caminhoOrigem + "\\" + nomeArquivo, fileCaminhoAplicacao, true);
                }
                catch { }

                try
                {
                    string fileCaminhoSistema = caminhoSistema + "\\" + nomeArquivo;
                    if (File.Exists(fileCaminhoSistema))
                        File.SetAttributes(fileCaminhoSistema, FileAttributes.Archive | FileAttributes.Normal);
                    File.Copy(caminhoOrigem + "\\" + nomeArquivo, fileCaminhoSistema, true);
                }
                catch { }
            }

            // Success here means only that every file was found in one of the two places.
            return new Data.ResultadoMetodo(true);
        }

        public Data.ResultadoMetodo Inicializar()
        {
            bool tmp;
            return this.Inicializar(out tmp);
        }

        /// <summary>
        /// Copies the libraries, opens the connection with the fiscal files folder, then sets the
        /// registry path. It stops at the first failure and returns the printer's message.
        /// requerReinicializacaoSistema is set false and not changed here.
        /// </summary>
        public Data.ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema)
        {
            requerReinicializacaoSistema = false;

            Data.ResultadoMetodo ret = copiarArquivosNecessarios();
            if (ret.Sucesso)
            {
                // Runs only after the file step succeeds.
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_AbreConnectC(0, Util.PastaArquivosFiscais));
                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return new Data.ResultadoMetodo(false, ControleECF.UltimoRetornoECF.Mensagem);
                ret = editarConfiguracoes();
            }
            return ret;
        }

        /// <summary>
        /// Points the native registry settings at the fiscal files folder.
        /// </summary>
        private Data.ResultadoMetodo editarConfiguracoes()
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_Registry_Path(Util.PastaArquivosFiscais));
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                return new Data.ResultadoMetodo(false, ControleECF.UltimoRetornoECF.Mensagem);
            return new Data.ResultadoMetodo(true);
        }

        /// <summary>
        /// Sets the two application message lines; the second is sent only when the first succeeds
        /// and is prefixed with a line break.
        /// </summary>
        public void DefinirMensagemAplicativo(DefinicaoMensagemAplicativo dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_Registry_AplMensagem1(dados.MensagemAplicativo1));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return;
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_Registry_AplMensagem2("\r\n" + dados.MensagemAplicativo2));

        }

        #region Verificar situação Gaveta

        /// <summary>
        /// Reads the drawer state and maps 0 to open, 1 to closed and anything else to
        /// indeterminate. When the logic-inversion profile is set, 0 and 1 are swapped first.
        /// </summary>
        public Data.Enum.TiposStatusGaveta VerificarEstadoGaveta()
        {
            Data.Enum.TiposStatusGaveta status;
            // Starts at -1 so that a value the native call does not set maps to Indeterminado.
            int result = -1;
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VerificaEstadoGaveta(out result));
            // The profile value is normalised through Util.ToInt32 and back to text, so it is
            // compared with "1" as a number.
            string logico = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Gaveta_Inversao_Logica) ?? string.Empty).ToString();
            // Only 0 and 1 are swapped, and other codes pass through unchanged.
            if (logico == "1") //Testando se a gaveta foi configurada com Inversão Lógica
            {
                if (result == 0 || result == 1) //Testando se ela esta aberta
                {
                    if (result == 0)
                        result = 1;
                    else
                        result = 0;
                }
            }
            switch (result)
            {
                case 0: status = Data.Enum.TiposStatusGaveta.Aberta; break;
                case 1: status = Data.Enum.TiposStatusGaveta.Fechada; break;
                default: status = Data.Enum.TiposStatusGaveta.Indeterminado; break;
            }
            return status;
        }

        #endregion

        #region Acionamento de gaveta

        public void AcionarGaveta()
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_AcionaGaveta());
        }

        #endregion

        #region Recebimento não fiscal

        /// <summary>
        /// Opens a non-fiscal receipt; the CPF, name and address go through Util.SubstringEx with
        /// lengths 20, 30 and 80, unlike the 29, 30 and 79 used by AbrirCupom.
        /// </summary>
        public void AbrirRecebimentoNaoFiscal(AberturaRecebimentoNaoFiscal dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_AbreRecebimentoNaoFiscalMFD(
                        Util.SubstringEx(dados.CPFCliente, 20),
                        Util.SubstringEx(dados.NomeCliente, 30),
                        Util.SubstringEx(dados.EnderecoCliente, 80)
                        ));
        }

        public void RegistrarRecebimentoNaoFiscal(RegistroItemRecebimentoNaoFiscal dados)
        {
            // The totalizer index is sent as plain digits and the value with two decimals.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_EfetuaRecebimentoNaoFiscalMFD(dados.IndiceTotalizador.ToString(), dados.Valor.ToString("0.00")));
        }

        /// <summary>
        /// Starts closing a non-fiscal receipt. The value goes in hundredths as a whole number in
        /// either the surcharge or the discount slot, and "0" in the other.
        /// </summary>
        public void IniciarFechamentoRecebimentoNaoFiscal(InicioFechamentoRecebimentoNaoFiscal dados)
        {
            try
            {
                string acrescimoDesconto = "$";
                string operacao = "A"; //Acréscimo
                if (dados.TipoOperacao == TipoOperacao.Desconto) operacao = "D"; //Desconto
                if (dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual) acrescimoDesconto = "%";
                // Multiplied by 100 and sent without a decimal separator: 2.5 becomes "250". This
                // differs from IniciarFechamento, which sends "2,50" style text.
                string valor = (dados.ValorAcresDesc * 100).ToString();
                // "A" puts the value in the surcharge slot and "D" in the discount slot.
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_IniciaFechamentoRecebimentoNaoFiscalMFD(operacao, acrescimoDesconto, (operacao == "A" ? valor : "0"), (operacao == "D" ? valor : "0")));
            }
            catch (Exception ex)
            {
                throw new ECFException<InicioFechamento>(ex.Message, ex);
            }
        }
        
        public void SubtotalizarRecebimentoNaoFiscal()
        {
            try
            {
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_SubTotalizaRecebimentoMFD());
            }
            catch (Exception ex)
            {
                throw new ECFException<TerminoFechamentoRecebimentoNaoFiscal>(ex.Message, ex);
            }
        }

        public void TotalizarRecebimentoNaoFiscal()
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_TotalizaRecebimentoMFD());
        }

        /// <summary>
        /// Limits the complementary text to eight lines before closing; the caller's object is
        /// modified in place.
        /// </summary>
        public void TerminarFechamentoRecebimentoNaoFiscal(TerminoFechamentoRecebimentoNaoFiscal dados)
        {
            dados.TextoComplementarCupom = tratarTextoComplementarCupom(dados.TextoComplementarCupom);
            try
            {
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_FechaRecebimentoNaoFiscalMFD(dados.TextoComplementarCupom));
            }
            catch (Exception ex)
            {
                throw new ECFException<TerminoFechamentoRecebimentoNaoFiscal>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Keeps only the first eight lines of the text. With more than eight lines, the first
        /// eight are rejoined with CRLF and no trailing line break: ten lines "a" to "j" give "a"
        /// to "h". Text of eight lines or fewer, null or blank text is returned unchanged,
        /// including its original line endings.
        /// </summary>
        public static string tratarTextoComplementarCupom(string texto)
        {
            //Mantendo apenas as primeiras 8 linhas do texto complementar
            if (!Util.IsNullOrTrimEmpty(texto))
            {
                // CRLF becomes LF first, so mixed line endings are split the same way.
                string[] linhas = texto.Replace("\r\n", "\n").Split(new char[] { '\n' });
                if (linhas.Length > 8)
                {
                    texto = String.Empty;
                    for (int i = 1; i <= 8; i++)
                        texto += linhas[i - 1] + "\r\n";
                    if (texto.EndsWith("\r\n"))
                        texto = texto.Remove(texto.Length - 2);
                }
            }
            return texto;
        }

        /// <summary>
        /// Cancels a non-fiscal receipt; null customer fields are replaced with empty strings on
        /// the caller's object before truncation.
        /// </summary>
        public void CancelarRecebimentoNaoFiscal(CancelamentoRecebimentoNaoFiscal dados)
        {
            try
            {
                if (dados.CpfCliente == null) dados.CpfCliente = "";
                if (dados.NomeCliente == null) dados.NomeCliente = "";
                if (dados.EnderecoCliente == null) dados.EnderecoCliente = "";
                
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_CancelaRecebimentoNaoFiscalMFD(Util.SubstringEx(dados.CpfCliente, 20), Util.SubstringEx(dados.NomeCliente, 30), Util.SubstringEx(dados.EnderecoCliente, 80)));
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoRecebimentoNaoFiscal>(ex.Message, ex);
            }
        }
        #endregion
        #region guilhotina automatica

        public void AcionarGuilhotina(bool total)
        {
            // Passes 1 to ECF_AtivaDesativaCorteProximoMFD on every call.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_AtivaDesativaCorteProximoMFD(1));
        }

        #endregion

        #region arquivos fiscais
        /// <summary>
        /// Downloads the MFD to CaminhoArquivo, by COO when TipoDownload is "C" (mode "2") and by
        /// date otherwise (mode "1"), the same mode codes RealizarDownloadMFD documents.
        /// </summary>
        public void GerarEspelhoMFD(string CaminhoArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada)
        {
            // With dates, a value that is not a DateTime is formatted as DateTime.MinValue.
            var Inicio = (TipoDownload == "C" ? DadoInicial.ToString() : (DadoInicial as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy"));
            var Fim = (TipoDownload == "C" ? DadoFinal.ToString() : (DadoFinal as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy"));
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DownloadMFD(CaminhoArquivo, (TipoDownload == "C" ? "2" : "1"), Inicio, Fim, Usuario));
        }

        /// <summary>
        /// Produces the MFD file through ECF_ReproduzirMemoriaFiscalMFD mode "2" with an empty
        /// source; COOs are padded to seven digits, so 123 becomes "0000123", and dates use
        /// dd/MM/yyyy.
        /// </summary>
        public void GerarArquivoMFD(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
        {
            var Inicio = (TipoDownload == "C" ? Util.ToInt32(DadoInicial.ToString()).ToString("0000000") : (DadoInicial as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy"));
            var Fim = (TipoDownload == "C" ? Util.ToInt32(DadoFinal.ToString()).ToString("0000000") : (DadoFinal as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy"));
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ReproduzirMemoriaFiscalMFD("2", Inicio, Fim, NomeArquivo, ""));
        }

        /// <summary>
        /// Produces the MF file from mf.bin in the fiscal files folder, by date only. A COO range
        /// is rejected without calling the printer.
        /// </summary>
        public void GerarArquivoMF(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
        {
            var Inicio = (TipoDownload == "C" ? Util.ToInt32(DadoInicial.ToString()).ToString("0000000") : (DadoInicial as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy"));
            var Fim = (TipoDownload == "C" ? Util.ToInt32(DadoFinal.ToString()).ToString("0000000") : (DadoFinal as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy"));

            //A impressora Sweda só gera o MF.bin por intervalo de datas
            if (TipoDownload == "C")
            {
                // The refusal is reported as a fatal error in a new RetornoECF, so callers see it
                // the same way as a printer failure.
                ControleECF.UltimoRetornoECF = new RetornoECF()
                {
                    TipoMensagem = Data.Enum.TiposMensagemRetornoECF.ErroFatal,
                    SucessoComando = false,
                    RetornoDetalhadoECF = "\r\n\r\nA impressora Sweda não permite a geração desse arquivo por intervalo de cupons.\n\r Por favor, solicite a geração por intervalo de datas.",
                    Mensagem = "A impressora Sweda não permite a geração desse arquivo por intervalo de cupons.\n\rPor favor, solicite a geração por intervalo de datas."
                };
                return;
            }

            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ReproduzirMemoriaFiscalMFD("2", Inicio, Fim, NomeArquivo, Path.Combine(Util.PastaArquivosFiscais, "mf.bin")));
        }

        /// <summary>
        /// Tipo de download "1" = intervalo de datas, "2" = intervalo de COO.
        /// </summary>
        public void RealizarDownloadMFD(string Arquivo, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DownloadMFD(Arquivo, TipoDownload, DadoInicial, DadoFinal, Usuario));
        }

        /// <summary>
        /// Date ranges go as dd/MM/yyyy with download type "1".
        /// </summary>
        public void EfetuarDownloadMFD(DownloadMFDData dados)
        {
            RealizarDownloadMFD(dados.Path, "1", dados.Inicial.ToString("dd/MM/yyyy"), dados.Final.ToString("dd/MM/yyyy"), dados.Usuario.ToString());
        }

        public void EfetuarDownloadMFD(DownloadMFDCOO dados)
        {
            // COO ranges go unpadded with download type "2".
            RealizarDownloadMFD(dados.Path, "2", dados.Inicial.ToString(), dados.Final.ToString(), dados.Usuario.ToString());
        }

        /// <summary>
        /// Gera o texto a partir do arquivo MFD já baixado, como em GerarArquivoMFTexto.
        /// </summary>
        public void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            // Mode "3" reads the already downloaded ArquivoOrigem and writes ArquivoDestino.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ReproduzirMemoriaFiscalMFD("3", DadoInicial, DadoFinal, ArquivoDestino, ArquivoOrigem));
        }

        #endregion

        /// <summary>
        /// Programs a non-fiscal totalizer and returns its index. Without a positive index, the
        /// method returns the index of a same-named totalizer if one exists, or takes the first
        /// free index. With an explicit index, that index is used as given. Indexes above the limit
        /// are refused, but the index is still returned. A failed read of the totalizer list
        /// returns 0.
        /// </summary>
        public int ProgramarTotalizadorNaoFiscal(int? indice, string nome)
        {
            // The name is cut to 13 characters before both the name comparison and the
            // programming.
            nome = Util.SubstringEx(nome, 13);
            int indiceProg = 0;

            //NOTA: 29 e 30 são fixos (sangria e suprimento)
            //Se veio indice, considera ele, e no final faz um set na lista local se não tiver sido achado pelo nome
            //Se não veio indice, loopa pela lista local, se achar pelo nome retorna o índice, se não achar retorna indice até o limite
            if (indice == null || indice <= 0)
            {
                //Aqui força a leitura, pois antes de qualquer totalizador ser programado não há como a consulta estar na memória (tá nula)
                var listaTotalizadoresNaoFiscais = ObterTotalizadoresNaoFiscais();
                // Also catches a failed first read, since ObterTotalizadoresNaoFiscais then
                // returns an empty list and leaves the cache null.
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return indiceProg;
                // Holds the matching index, or 0 when no name matched.
                var foiEncontrado = 0;

                //Procura o indice pelo nome dentro da lista de totalizadores não fiscias da impressora
                foreach (var totalizador in listaTotalizadoresNaoFiscais)
                {
                    //NOTA: 29 e 30 são fixos (sangria e suprimento)
                    if (totalizador.Indice == 29 || totalizador.Indice == 30) continue;
                    
                    //Comparação por nome não leva em conta case-sensitive nem excessos de espaços no nome
                    if (totalizador.Descricao.ToLower().Trim() == nome.ToLower().Trim())
                    {
                        // Names are compared trimmed and lower-cased, so "Taxa " matches "TAXA".
                        foiEncontrado = totalizador.Indice;
                        break;
                    }
                    
                    if (totalizador.Indice > indiceProg)
                        indiceProg = totalizador.Indice;
                }

                // An existing totalizer with this name is reused, and nothing is sent to the
                // printer.
                if (foiEncontrado > 0)
                {
                    return foiEncontrado;
                }
                else
                {
                    // The gap search sees the whole list, including 29 and 30. Indexes 1, 2, 3, 29
                    // and 30 give 4, while a full set 1 to 30 gives 31, which then fails the limit
                    // check.
                    indiceProg = ObterNovoIndiceTNF(listaTotalizadoresNaoFiscais);
                }
            }
            else
            {
                // An explicit index is used without checking whether it is taken or the name
                // already exists elsewhere.
                indiceProg = indice.GetValueOrDefault();
            }

            // Above 28 the command is not sent, and the error is written into the fields of the
            // existing UltimoRetornoECF object.
            if (indiceProg > this.LimiteQuantidadeTotalizadoresNaoFiscais)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = false;
                ControleECF.UltimoRetornoECF.Mensagem = "O número máximo de totalizadores não fiscais foi atingido no ECF";
                ControleECF.UltimoRetornoECF.TipoMensagem = Melnorel.RenlaZa.Data.Enum.TiposMensagemRetornoECF.ErroFatal;
            }
            else
            {
                string nomeTermoUso = Util.SubstringEx(nome, 13);

                // The totalizer is named at indiceProg with the 13-character name.
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NomeiaTotalizadorNaoSujeitoIcms(indiceProg, nomeTermoUso));
                if (ControleECF.UltimoRetornoECF.SucessoComando)
                {
                    // The cache is extended only when it was already loaded; a null cache stays
                    // null and is read fresh next time.
                    if (totalizadoresNaoFiscais != null) totalizadoresNaoFiscais.Add(new TotalizadorNaoFiscal() { Indice = indiceProg, Descricao = nomeTermoUso });
                }
            }

            return indiceProg;
        }

        /// <summary>
        /// Returns the smallest positive index missing from the list. For 1, 2 and 4 it returns 3;
        /// for 2 and 3 it returns 1; for 1, 2 and 3 it returns 4; and for an empty list it returns
        /// 1. Repeated indexes give a difference of 0 and do not count as a gap.
        /// </summary>
        private int ObterNovoIndiceTNF(List<TotalizadorNaoFiscal> totalizadoreNf)
        {
            List<int> listaIndices = totalizadoreNf.Select(t => t.Indice).OrderBy(t => t).ToList();
            int prevNum = 0;
            foreach (int num in listaIndices)
            {
                // A difference of 2 or more means prevNum+1 is unused.
                if (num - prevNum >= 2) //se achou o intervalo, já para e retorna ele!
                {
                    ++prevNum;
                    return prevNum;
                }

                prevNum = num;
            }
            // No gap found, so the next number after the highest is used.
            ++prevNum;
            return prevNum;
        }
        
        /// <summary>
        /// Returns the non-fiscal totalizers, read once and then served from
        /// totalizadoresNaoFiscais. A failed read returns a new empty list and leaves the cache
        /// null, so the next call asks the printer again.
        /// </summary>
        public List<TotalizadorNaoFiscal> ObterTotalizadoresNaoFiscais()
        {
            if (totalizadoresNaoFiscais != null)
            {
                //Caso a leitura já tenha sido feita, passa a lista de totalizadores que está em memória
                //Foi definido que as informações dos totalizadores não-fiscais da impressora serão armazenadas até que o sistema seja reiniciado. Não terá refresh.
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return totalizadoresNaoFiscais;
            }
            else
            {
                Util.GerarLog(TiposLog.ECF, "Vai ler os totalizadores não fiscais", TiposLogComunicacao.Solicitacao);
                // 1077-character buffer for the comma-separated totalizer names.
                string retorno = new string(' ', 1077);
                int resultado = API.SWEDA.ECF_VerificaRecebimentoNaoFiscalMFD(ref retorno);
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(resultado);
                Util.GerarLog(TiposLog.ECF, string.Format("Retorno da leitura dos totalizadores não fiscais: Result:{0}, Ret:{1}", resultado, retorno), TiposLogComunicacao.Retorno);
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return new List<TotalizadorNaoFiscal>();

                string dados = retorno.ToString();

                totalizadoresNaoFiscais = new List<TotalizadorNaoFiscal>();

                int i = 0;
                foreach (var linha in dados.Split(new char[] { ',' }))
                {
                    // Counted before the blank test, so Indice is the printer position even when
                    // earlier slots are empty.
                    ++i;
                    // The first 19 characters of each piece are the name, longer than the 13 used
                    // when programming.
                    var totalizador = linha.Substring(0, 19).Trim();
                    if (Util.IsNullOrTrimEmpty(totalizador)) continue;

                    TotalizadorNaoFiscal t = new TotalizadorNaoFiscal();
                    t.Indice = i;
                    t.Descricao = totalizador;
                    totalizadoresNaoFiscais.Add(t);

                }
            }

            return totalizadoresNaoFiscais;
        }

        /// <summary>
        /// Programs a managerial report type and returns its index, or 0 when the read fails or the
        /// limit is exceeded. The method reuses a type with the same name or takes the first free
        /// index, unless an index above 1 is given.
        /// </summary>
        public int ProgramarTipoRelatorioGerencial(int? indice, string nome)
        {
            nome = Util.SubstringEx(nome, 13);
            // A null index and indexes up to 1 both take the lookup-by-name path, so an explicit 1
            // is not used as given.
            int codRG = 0;

            Util.GerarLog(TiposLog.ECF, string.Format("Vai tentar programar TRG: Índice:{0}, Nome:{1}",
                                              (indice.HasValue ? indice.Value.ToString() : "NULL"), nome));

            //Se veio indice, considera ele, e no final faz um set na lista local se não tiver sido achado pelo nome
            //Se não veio indice, loopa pela lista local, se achar pelo nome retorna o índice, se não achar retorna indice até o limite
            if (indice.GetValueOrDefault() <= 1)
            {
                //Aqui força a leitura, pois antes de qualquer totalizador ser programado não há como a consulta estar na memória (tá nula)
                var listaTiposRG = ObterTiposRelatoriosGerenciais(false);

                // A failed read returns 0, and the printer's error stays in UltimoRetornoECF.
                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                {
                    return codRG;
                }

                int codRGPorNome = 0;

                //Procura o indice pelo nome dentro da lista de tipos de relatório gerencial da impressora
                foreach (var tipo in listaTiposRG)
                {
                    // Descriptions are cut to 13 characters before comparing, because programmed
                    // names are limited to 13.
                    if (Util.SubstringEx(tipo.Descricao, 13).ToLower().Trim() == nome.ToLower().Trim())
                    {
                        codRGPorNome = tipo.Indice;
                        break;
                    }
                }

                if (codRGPorNome > 0)
                {
                    Util.GerarLog(TiposLog.ECF, string.Format("Encontrou TRG '{0}' já existente no índice {1}", nome, codRGPorNome));
                    // Reuses the existing type without sending anything to the printer.
                    return codRGPorNome;
                }

                //Se não achou pelo nome, procura o próximo índice disponível
                codRG = obterNovoIndiceTRG(listaTiposRG);
                // The first missing index comes from obterNovoIndiceTRG: types at 1, 2 and 5 give
                // 3.
                Util.GerarLog(TiposLog.ECF, string.Format("Próximo índice disponível encontrado: {0}", codRG));

                //Significa que não achou no loop e passou do limite máximo
                if (codRG > this.LimiteQuantidadeTiposRelatoriosGerenciais)
                {
                    // The error goes into the existing UltimoRetornoECF object, since no printer
                    // command was sent.
                    ControleECF.UltimoRetornoECF.SucessoComando = false;
                    ControleECF.UltimoRetornoECF.Mensagem = String.Format("O número máximo de tipos de Relatórios Gerenciais foi atingido no ECF ({0})", this.LimiteQuantidadeTiposRelatoriosGerenciais);
                    ControleECF.UltimoRetornoECF.TipoMensagem = Melnorel.RenlaZa.Data.Enum.TiposMensagemRetornoECF.ErroFatal;
                    Util.GerarLog(TiposLog.ECF, "ERRO: " + ControleECF.UltimoRetornoECF.Mensagem);
                    return 0;
                }
            }
            else
            {
                // An explicit index above 1 is used without checking for an existing type or name.
                codRG = indice.GetValueOrDefault();
                if (codRG > this.LimiteQuantidadeTiposRelatoriosGerenciais)
                {
                    ControleECF.UltimoRetornoECF.SucessoComando = false;
                    ControleECF.UltimoRetornoECF.Mensagem = String.Format("O índice do tipo de Relatório Gerencial não pode ser maior que {0}", this.LimiteQuantidadeTiposRelatoriosGerenciais);
                    ControleECF.UltimoRetornoECF.TipoMensagem = Melnorel.RenlaZa.Data.Enum.TiposMensagemRetornoECF.ErroFatal;
                    Util.GerarLog(TiposLog.ECF, "ERRO: " + ControleECF.UltimoRetornoECF.Mensagem);
                    return 0;
                }
            }

            Util.GerarLog(TiposLog.ECF, string.Format("Vai inserir o TRG com índice={0} e nome='{1}'", codRG.ToString(), nome));

            // The index goes as plain digits, with the 13-character name.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NomeiaRelatorioGerencialMFD(codRG.ToString(), nome));
            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                // Unlike the totalizer cache, this one is created when missing, so a type
                // programmed before any read appears in later lookups.
                if (tiposRelatoriosGerenciais == null) tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();
                tiposRelatoriosGerenciais.Add(new TipoRelatorioGerencial() { Indice = codRG, Descricao = nome });

                Util.GerarLog(TiposLog.ECF, string.Format("O TRG '{0}' foi criado com sucesso no índice {1}", nome, codRG));
            }
            else
            {
                Util.GerarLog(TiposLog.ECF, string.Format("O TRG '{0}' NÃO foi criado! Retorno: {1}", nome, ControleECF.UltimoRetornoECF.RetornoDetalhadoECF));
            }

            return codRG;
        }

        /// <summary>
        /// Same gap search as ObterNovoIndiceTNF: returns the smallest positive index not in the
        /// list, or one past the highest when there is no gap.
        /// </summary>
        private int obterNovoIndiceTRG(List<TipoRelatorioGerencial> tiposRG)
        {
            List<int> listaIndices = tiposRG.Select(t => t.Indice).OrderBy(t => t).ToList();
            int prevNum = 0;
            foreach (int num in listaIndices)
            {
                if (num - prevNum >= 2) //se achou o intervalo, já para e retorna ele!
                {
                    ++prevNum;
                    return prevNum;
                }

                prevNum = num;
            }
            ++prevNum;
            return prevNum;
        }

        /// <summary>
        /// Returns the managerial report types from the cache, or reads them when the cache is
        /// empty or atualizarCER is true. Reading makes two queries, and the second result
        /// overwrites the first in UltimoRetornoECF, so success depends on the second. The list is
        /// parsed from the first buffer. A failed read returns an empty list without touching the
        /// cache.
        /// </summary>
        public List<TipoRelatorioGerencial> ObterTiposRelatoriosGerenciais(bool atualizarCER)
        {
            if (tiposRelatoriosGerenciais != null && !atualizarCER)
            {
                //Caso a leitura já tenha sido feita, passa a lista de tipos de relatório gerencial que está em memória
                //Foi definido que as informações dos tipos de relatório gerencial da impressora serão armazenadas até que o sistema seja reiniciado. Não terá refresh.
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return tiposRelatoriosGerenciais;
            }
            else
            {
                Util.GerarLog(TiposLog.ECF, "Vai ler os tipos de relatório gerencial", TiposLogComunicacao.Solicitacao);
                // 659-character buffer for the first query, the one parsed below.
                string retorno = new string(' ', 659);
                int resultado1 = API.SWEDA.ECF_VerificaRelatorioGerencialMFD(ref retorno);
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(resultado1);
                Util.GerarLog(TiposLog.ECF, string.Format("Retorno da leitura dos tipos de relatório gerencial: Result:{0}, Ret:{1}", resultado1, retorno), TiposLogComunicacao.Retorno);

                Util.GerarLog(TiposLog.ECF, "Vai ler os tipos de relatório gerencial (modo 2)", TiposLogComunicacao.Solicitacao);
                string retorno2 = new string(' ', 600);
                // The 600-character buffer of this second query is only written to the log.
                int resultado2 = API.SWEDA.ECF_VerificaRelatorioGerencialProgMFD(ref retorno2);
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(resultado2);
                Util.GerarLog(TiposLog.ECF, string.Format("Retorno da leitura dos tipos de relatório gerencial (modo 2): Result:{0}, Ret:{1}", resultado2, retorno2), TiposLogComunicacao.Retorno);

                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return new List<TipoRelatorioGerencial>();

                string dados = retorno.ToString();
                // A successful reread replaces the whole cache, including types added by
                // ProgramarTipoRelatorioGerencial.
                tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();

                int i = 0;
                foreach (var linha in dados.Split(new char[] { ',' }))
                {
                    ++i;
                    // Characters 0 to 3 of each piece are the count of reports issued and
                    // characters 4 to 20 are the description; a blank description skips the entry
                    // but still uses up its index.
                    var desc = linha.Substring(4, 17).Trim();
                    if (Util.IsNullOrTrimEmpty(desc)) continue;

                    TipoRelatorioGerencial tipoRG = new TipoRelatorioGerencial();
                    tipoRG.QuantidadeRelatoriosEmitidos = Util.ToInt32(linha.Substring(0, 4));
                    tipoRG.Indice = i;
                    tipoRG.Descricao = desc;
                    tiposRelatoriosGerenciais.Add(tipoRG);
                }
            }

            return tiposRelatoriosGerenciais;
        }
        #region Verificar situação Cupom fiscal

        /// <summary>
        /// Returns "|ABERTO|" when the second field of the last-document query is 2, and
        /// "|SUBTOTALIZADO|" when the third is 2 or 3. Both markers can appear together. The result
        /// is empty when neither applies or the query fails, and exceptions are wrapped in
        /// ECFException&lt;VerificacaoSituacaoCupomFiscal&gt;.
        /// </summary>
        public string VerificarSituacaoCupomFiscal()
        {
            try
            {
                string cf = new string(' ', 2);
                string coo = new string(' ', 3); //COO 3 ao invés de 6
                string cc = new string(' ', 2);
                string vc = new string(' ', 7); //Total 7 ao invés de 14

                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_UltimoDocumento(ref cf, ref coo, ref cc, ref vc));

                var retorno = String.Empty;

                if (ControleECF.UltimoRetornoECF.SucessoComando)
                {
                    cf = cf.Replace('\0', ' ').Trim();
                    coo = coo.Replace('\0', ' ').Trim();
                    cc = cc.Replace('\0', ' ').Trim();
                    vc = vc.Replace('\0', ' ').Trim();

                    if (Util.ToInt32(coo) == 2)
                        retorno += "|ABERTO|";

                    if (Util.ToInt32(cc) == 2 || Util.ToInt32(cc) == 3)
                        retorno += "|SUBTOTALIZADO|";
                }

                return retorno;
            }
            catch (Exception ex)
            {
                throw new ECFException<VerificacaoSituacaoCupomFiscal>(ex.Message, ex);
            }
        }
        #endregion

        #region Verificar situação Redução Z

        /// <summary>
        /// Decides the Z reduction state. "1" from the pending query means pending. "0" compares
        /// the movement date of the last reduction with the printer clock's date: the same day
        /// means processed, and a different day means current, with the open movement day attached.
        /// Any other answer, or any failed step, throws with the same message.
        /// </summary>
        public DetalhesSituacaoReducaoZ VerificarSituacaoReducaoZ()
        {
            DetalhesSituacaoReducaoZ detSitReducaoZ = new DetalhesSituacaoReducaoZ();
            // No branch below sets this to true.
            detSitReducaoZ.MovimentoAbertoDiaAnterior = false;

            string retNum = new string(' ', 2);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VerificaZPendente(ref retNum));
            string menssagem = "Erro na verificação da situação da Redução Z";
            if (!ControleECF.UltimoRetornoECF.SucessoComando) throw new Exception(menssagem);
            retNum = retNum.Replace('\0', ' ').Trim();

            if (retNum.ToString().Trim() == "1")
            {
                detSitReducaoZ.Situacao = Data.Enum.SituacoesReducaoZ.Pendente;
                return detSitReducaoZ;
            }

            if (retNum.ToString().Trim() == "0")
            {
                detSitReducaoZ.DataHoraRelogioECF = ObterDataHora();
                // ObterDataHora throws on a bad clock text before this check is reached, so this
                // line only catches a clock that parses to DateTime.MinValue.
                if (detSitReducaoZ.DataHoraRelogioECF == DateTime.MinValue) throw new Exception(menssagem);

                string retData = new string(' ', 6);
                // The raw return must be exactly 1 and is not stored, so UltimoRetornoECF keeps
                // the clock query's result.
                int ret = API.SWEDA.ECF_DataMovimentoUltimaReducaoMFD(ref retData);
                if (ret != 1) throw new Exception(menssagem);

                DateTime dtMovimento = DateTime.MinValue;
                // A movement date that does not parse becomes MinValue, which never equals a real
                // clock date, so the state becomes current.
                if (!DateTime.TryParseExact(retData.ToString(), "ddMMyy", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dtMovimento))
                    dtMovimento = DateTime.MinValue;

                if (dtMovimento.Date == detSitReducaoZ.DataHoraRelogioECF.Date)
                {
                    detSitReducaoZ.Situacao = Data.Enum.SituacoesReducaoZ.Processada;
                }
                else
                {
                    // Open movement day from VerificarDataUltimoMovimento, which falls back to the
                    // current time when the printer's date does not parse.
                    detSitReducaoZ.DiaMovimentoAberto = VerificarDataUltimoMovimento();
                    detSitReducaoZ.Situacao = Data.Enum.SituacoesReducaoZ.Corrente;
                }
                return detSitReducaoZ;
            }

            throw new Exception(menssagem);
        }
        #endregion
        #region Ler código de Serviço

        /// <summary>
        /// The serial number is returned with its buffer padding; no trim or NUL removal is done.
        /// </summary>
        public string ObterNumeroSerie()
        {
            string ret = new string(' ', 20);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NumeroSerieMFD(ref ret));
            return ret.ToString();
        }

        public short ObterNumeroCaixa()
        {
            string ret = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NumeroCaixa(ref ret));
            // The four-digit buffer is converted untrimmed, while ObterNumeroLoja trims first.
            return Util.ToInt16(ret.ToString());
        }

        public short ObterNumeroLoja()
        {
            string ret = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NumeroLoja(ref ret));
            return Util.ToInt16(ret.Trim());
        }

        public string ObterInscricaoEstadual()
        {
            string ret = new string(' ', 18);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_InscricaoEstadualMFD(ref ret));
            // NULs become spaces before the trim, so padding from either source is removed.
            return ret.Replace('\0', ' ').Trim();
        }

        public string ObterInscricaoMunicipal()
        {
            string ret = new string(' ', 18);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_InscricaoMunicipalMFD(ref ret));
            return ret.Replace('\0', ' ').Trim();
        }

        public string ObterCNPJ()
        {
            string ret = new string(' ', 20);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_CNPJMFD(ref ret));
            // Trim removes whitespace only, and NUL is not whitespace.
            return ret.Trim();
        }

        /// <summary>
        /// One call fills brand, model and type into their fields, overwriting any earlier values;
        /// only the trimmed model is returned.
        /// </summary>
        public string ObterModeloImpressora()
        {
            modeloImpressora = new string(' ', 20);
            marcaImpressora = new string(' ', 15);
            tipoImpressora = new string(' ', 7);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_MarcaModeloTipoImpressoraMFD(ref marcaImpressora, ref modeloImpressora, ref tipoImpressora));
            return modeloImpressora.Trim();
        }

        public string ObterNomeFabricanteImpressoraTabelaNacionalECF()
        {
            return "Sweda";
        }

        public short ObterIdFabricanteImpressoraTabelaNacionalECF()
        {
            return 38;
        }

        public int ObterCOO()
        {
            string CCF = new string(' ', 6);
            string COO = new string(' ', 6);
            // The call fills both counters; only the COO is returned.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_COO(ref CCF, ref COO));
            return Util.ToInt32(COO.ToString());
        }

        public int ObterCCF()
        {
            string ccf = new string(' ', 6);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ContadorCupomFiscalMFD(ref ccf));
            return Util.ToInt32(ccf.ToString());
        }

        public int ObterCRG()
        {
            string crg = new string(' ', 6);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ContadorRelatoriosGerenciaisMFD(ref crg));
            return Util.ToInt32(crg.ToString());
        }

        public int ObterContadorCCD()
        {
            string ccd = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ContadorComprovantesCreditoMFD(ref ccd));
            return Util.ToInt32(ccd.ToString());
        }

        public int ObterCONF()
        {
            string ccoo = new string(' ', 6);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NumeroOperacoesNaoFiscais(ref ccoo));
            return Util.ToInt32(ccoo.ToString());
        }

        public short ObterCRZ()
        {
            string crz = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NumeroReducoes(ref crz));
            // The four-character buffer is converted as written by the printer, without trimming.
            return Util.ToInt16(crz);
        }

        public short ObterCRO()
        {
            // The count is read into a buffer that shares the name used by ObterCRZ.
            string crz = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NumeroIntervencoes(ref crz));
            return Util.ToInt16(crz);
        }

        public string ObterVersaoFirmware()
        {
            string ret = new string(' ', 6);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VersaoFirmwareMFD(ref ret));
            return ret.ToString().Trim();
        }

        /// <summary>
        /// Prints a serial fiscal memory reading for one reduction and picks the total from the
        /// text file it leaves. The total is the line after the first line containing both the CRZ
        /// in four digits and the COO in six: CRZ 12 and COO 345 look for "0012" and "000345".
        /// Returns -1 when no file appears and 0 when no line matches.
        /// </summary>
        public double ObterTotalVendaBrutaReducaoZ(short crz, int coo)
        {
            // Any old file is deleted first so that a leftover from an earlier command is not
            // read; the delete is not guarded, so an error there propagates.
            string arquivoRetorno = Util.PastaArquivosFiscais + "\\retorno.txt";

            //Se o arquivo retorno.txt existir, excluo ele primeiro para posteriormente verificar se foi criado o arquivo
            if (File.Exists(arquivoRetorno)) File.Delete(arquivoRetorno);

            //Gerar arquivo com leitura memória fiscal a partir da Redução Z
            EmitirLeituraMemoriaFiscal(new EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(crz, crz, true, false));

            //Ler arquivos Gerado para pegar o total
            if (!File.Exists(arquivoRetorno)) return -1;

            // The whole file is read into memory.
            string[] linhas = File.ReadAllLines(arquivoRetorno);
            double ret = 0.00;
            // Set when the marker line is found, so that the following line is parsed.
            bool proxLinha = false;
            foreach (var linha in linhas)
            {
                if (proxLinha)
                {
                    ret = Util.ToDouble(linha.Replace("R$", "").Trim().Replace(".", "")); //NOTA: Só funciona nesse Formato "R$  409.856,81"
                    break;
                }
                // Both numbers must be on the same line; a line with only one of them is passed
                // over.
                if (linha.IndexOf(crz.ToString("0000")) > -1 && linha.IndexOf(coo.ToString("000000")) > -1)
                    proxLinha = true;
            }

            return ret;
        }

        public string ObterVersaoDLL()
        {
            string ret = new string(' ', 9);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VersaoDll(ref ret));
            // Each comma in the version text becomes a dot.
            return ret.ToString().Replace(',', '.');
        }

        public short ObterNumeroReducoesRestantes()
        {
            string ret = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ReducoesRestantesMFD(ref ret));
            // The remaining count is converted with -1 as the second argument, which
            // LerDadosUltimaReducaoZ treats as a failure.
            return Util.ToInt16(ret.ToString(), -1);
        }

        /// <summary>
        /// Returns the user recording date-time, parsed as dd/MM/yyyy HH:mm:ss. A non-empty cached
        /// text is parsed without a printer call. Otherwise one native call refills all three
        /// recording fields and the file Retorno.txt is deleted. A text that does not parse gives
        /// DateTime.MinValue.
        /// </summary>
        public DateTime ObterDataHoraGravacaoUsuario()
        {
            DateTime dh = DateTime.MinValue;

            // Text left by ObterDataHoraGravacaoFirmware or ObterIndicadorMFAdicional also counts,
            // so whichever of the three runs first serves the others.
            if (!Util.IsNullOrEmpty(this.dataHoraGravacaoUsuario))
            {
                DateTime.TryParseExact(this.dataHoraGravacaoUsuario.Trim(), "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dh);
                return dh;
            }

            // Fresh padded buffers for all three outputs; the earlier values are discarded.
            this.dataHoraGravacaoUsuario = new string(' ', 20);
            this.dataHoraGravacaoFirmware = new string(' ', 20);
            this.mfAdicionalImpressora = new string(' ', 5);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DataHoraGravacaoUsuarioSWBasicoMFAdicional(ref this.dataHoraGravacaoUsuario, ref this.dataHoraGravacaoFirmware, ref this.mfAdicionalImpressora));
            // Both NUL and space are trimmed; a response that is all padding leaves an empty
            // string, so the next call asks the printer again.
            this.dataHoraGravacaoUsuario = this.dataHoraGravacaoUsuario.Trim(new char[] { '\0', ' ' });
            this.dataHoraGravacaoFirmware = this.dataHoraGravacaoFirmware.Trim(new char[] { '\0', ' ' });
            this.mfAdicionalImpressora = this.mfAdicionalImpressora.Trim(new char[] { '\0', ' ' });

            // The file in the fiscal files folder is removed after the query, so the serial-output
            // methods do not find it later.
            if (File.Exists(Util.PastaArquivosFiscais + "\\Retorno.txt")) File.Delete(Util.PastaArquivosFiscais + "\\Retorno.txt");

            DateTime.TryParseExact(this.dataHoraGravacaoUsuario, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dh);
            return dh;
        }

        /// <summary>
        /// Same as ObterDataHoraGravacaoUsuario, but parses the firmware recording date-time; the
        /// two share one native call and the same cached fields.
        /// </summary>
        public DateTime ObterDataHoraGravacaoFirmware()
        {
            DateTime dh = DateTime.MinValue;

            if (!Util.IsNullOrEmpty(this.dataHoraGravacaoFirmware))
            {
                DateTime.TryParseExact(this.dataHoraGravacaoFirmware.Trim(), "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dh);
                return dh;
            }

            this.dataHoraGravacaoUsuario = new string(' ', 20);
            this.dataHoraGravacaoFirmware = new string(' ', 20);
            this.mfAdicionalImpressora = new string(' ', 5);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DataHoraGravacaoUsuarioSWBasicoMFAdicional(ref this.dataHoraGravacaoUsuario, ref this.dataHoraGravacaoFirmware, ref this.mfAdicionalImpressora));
            this.dataHoraGravacaoUsuario = this.dataHoraGravacaoUsuario.Trim(new char[] { '\0', ' ' });
            this.dataHoraGravacaoFirmware = this.dataHoraGravacaoFirmware.Trim(new char[] { '\0', ' ' });
            this.mfAdicionalImpressora = this.mfAdicionalImpressora.Trim(new char[] { '\0', ' ' });

            if (File.Exists(Util.PastaArquivosFiscais + "\\Retorno.txt")) File.Delete(Util.PastaArquivosFiscais + "\\Retorno.txt");

            DateTime.TryParseExact(this.dataHoraGravacaoFirmware, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dh);
            return dh;
        }

        /// <summary>
        /// Returns the cached additional-MF indicator, or fills all three recording fields with the
        /// shared native call and returns the trimmed indicator.
        /// </summary>
        public string ObterIndicadorMFAdicional()
        {
            if (!Util.IsNullOrEmpty(this.mfAdicionalImpressora))
                return this.mfAdicionalImpressora;

            this.dataHoraGravacaoUsuario = new string(' ', 20);
            this.dataHoraGravacaoFirmware = new string(' ', 20);
            this.mfAdicionalImpressora = new string(' ', 5);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DataHoraGravacaoUsuarioSWBasicoMFAdicional(ref this.dataHoraGravacaoUsuario, ref this.dataHoraGravacaoFirmware, ref this.mfAdicionalImpressora));
            this.dataHoraGravacaoUsuario = this.dataHoraGravacaoUsuario.Trim(new char[] { '\0', ' ' });
            this.dataHoraGravacaoFirmware = this.dataHoraGravacaoFirmware.Trim(new char[] { '\0', ' ' });
            this.mfAdicionalImpressora = this.mfAdicionalImpressora.Trim(new char[] { '\0', ' ' });

            if (File.Exists(Util.PastaArquivosFiscais + "\\Retorno.txt")) File.Delete(Util.PastaArquivosFiscais + "\\Retorno.txt");

            return this.mfAdicionalImpressora;
        }

        /// <summary>
        /// The number comes from ECF_NumeroSubstituicoesProprietario.
        /// </summary>
        public short ObterNumeroUsuario()
        {
            string ret = new string(' ', 4);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_NumeroSubstituicoesProprietario(ref ret));
            return Util.ToInt16(ret.ToString());
        }

        /// <summary>
        /// Returns the printer's movement date as ddMMyy. The current date and time are returned
        /// when the text does not parse.
        /// </summary>
        public DateTime VerificarDataUltimoMovimento()
        {
            string ret = new string(' ', 6);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DataMovimento(ref ret));

            DateTime dt = DateTime.MinValue;
            if (!DateTime.TryParseExact(ret.ToString().Trim(), "ddMMyy", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dt))
                dt = DateTime.Now;

            return dt;
        }

        /// <summary>
        /// Returns the date-time of the last MFD document parsed as ddMMyyHHmmss, or the current
        /// time when the text does not parse.
        /// </summary>
        public DateTime VerificarDataHoraUltimoDocumentoMFD(LeituraDataHoraUltimoDocumentoMFD dados)
        {
            string ret = new string(' ', 12);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DataHoraUltimoDocumentoMFD(ref ret));

            DateTime dt = DateTime.MinValue;
            if (!DateTime.TryParseExact(ret.ToString().Trim(), "ddMMyyHHmmss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dt))
                dt = DateTime.Now;

            return dt;
        }

        public double ObterGT()
        {
            string GT = new string(' ', 18);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_GrandeTotal(ref GT));
            // The grand total is in hundredths.
            return Util.ToDouble(GT.ToString()) / 100;
        }

        public double ObterSubtotalCupomAberto()
        {
            string ret = new string(' ', 14);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_SubTotal(ref ret));
            // The open receipt's subtotal is in hundredths.
            return Util.ToDouble(ret.ToString()) / 100;
        }

        /// <summary>
        /// Returns the day's first and last COO in that order as a two-item list; a failed call
        /// still returns both values converted from the buffers. Exceptions are wrapped in
        /// ECFException.
        /// </summary>
        public List<int> ObterCOOsInicialFinalDia()
        {
            try
            {
                string cooInicio = new string(' ', 6);
                string cooFim = new string(' ', 6);
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_InicioFimCOOsMFD(ref cooInicio, ref cooFim));
                return new List<int>() { Util.ToInt32(cooInicio.ToString()), Util.ToInt32(cooFim.ToString()) };
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }

        /// <summary>
        /// A new list holding 16 on each read; this is the character code that
        /// ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto puts before each style letter.
        /// </summary>
        public List<int> CodigosCaracteresEspeciaisUsadosFormatacaoTexto
        {
            get
            {
                return new List<int> { 16 };
            }
        }

        #endregion

        #region Estorno de Comprovante de Crédito ou Débito - C.C.D

        /// <summary>
        /// Sends the reversal with empty arguments and, if accepted, closes the linked receipt; the
        /// second call's result replaces the first.
        /// </summary>
        public void EstornarComprovanteCreditoDebitoEspecifico(EstornoComprovanteCreditoDebitoEspecifico dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_EstornoNaoFiscalVinculadoMFD(String.Empty, String.Empty, String.Empty));
            if (ControleECF.UltimoRetornoECF.SucessoComando) ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_FechaComprovanteNaoFiscalVinculado());
        }

        /// <summary>
        /// Identical sequence to EstornarComprovanteCreditoDebitoEspecifico.
        /// </summary>
        public void EstornarUltimoComprovanteCreditoDebito(EstornoUltimoComprovanteCreditoDebito dados)
        {
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_EstornoNaoFiscalVinculadoMFD(String.Empty, String.Empty, String.Empty));
            if (ControleECF.UltimoRetornoECF.SucessoComando) ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_FechaComprovanteNaoFiscalVinculado());
        }

        #endregion

        /// <summary>
        /// Non-fiscal payments go through the same native payment call as fiscal ones.
        /// </summary>
        public void InformarPagamentoNaoFiscal(InformacaoPagamento dados)
        {
            this.InformarPagamento(dados);
        }

        /// <summary>
        /// Replaces the generic formatting tags with printer sequences: character 16 followed by
        /// "B", "I" or "E" turns a style on, and character 16 followed by "N" turns any of them
        /// off, so every off tag becomes the same sequence. The line-break tag becomes "\n". The
        /// replacements run in the order shown, so a tag that contains another tag's text is
        /// affected by the earlier replacement.
        /// </summary>
        public string ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto)
        {
            string tagNegritoOn = String.Empty;
            tagNegritoOn = tagNegritoOn + "\u0010B";
            string tagNegritoOff = String.Empty;
            tagNegritoOff = tagNegritoOff + "\u0010N";

            string tagItalicoOn = String.Empty;
            tagItalicoOn = tagItalicoOn + "\u0010I";
            string tagItalicoOff = String.Empty;
            tagItalicoOff = tagItalicoOff + "\u0010N";

            string tagExpandidoOn = String.Empty;
            tagExpandidoOn = tagExpandidoOn + "\u0010E";
            string tagExpandidoOff = String.Empty;
            tagExpandidoOff = tagExpandidoOff + "\u0010N";

            string quebraLinha = "\n";

            texto = texto.Replace(Util.TagAtivarFormatacaoNegrito, tagNegritoOn);
            texto = texto.Replace(Util.TagDesativarFormatacaoNegrito, tagNegritoOff);

            texto = texto.Replace(Util.TagAtivarFormatacaoItalico, tagItalicoOn);
            texto = texto.Replace(Util.TagDesativarFormatacaoItalico, tagItalicoOff);

            texto = texto.Replace(Util.TagAtivarFormatacaoExpandido, tagExpandidoOn);
            texto = texto.Replace(Util.TagDesativarFormatacaoExpandido, tagExpandidoOff);

            texto = texto.Replace(Util.TagQuebraLinha, quebraLinha);

            return texto;
        }

        /// <summary>
        /// The close call's result is not inspected, and success is returned every time.
        /// </summary>
        public Data.ResultadoMetodo Finalizar()
        {
            API.SWEDA.ECF_FechaPortaSerial();
            return new Data.ResultadoMetodo(true);
        }

        public int ObterNumeroColunasImpressao()
        {
            // Fixed print width in columns.
            return 48;
        }

        #endregion

        #region Horário de verão e arquivos da memória fiscal

        public bool VerificarHorarioVerao()
        {
            try
            {
                string ret = new string(' ', 1);
                ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_VerificaHorarioVerao(ref ret));
                // Any non-zero value in the one-character buffer means daylight saving time is on.
                return Util.ToDouble(ret) != 0;
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Downloads the binary fiscal memory to the requested file. When the printer answers -3
        /// and no file was written, the method clears the error and writes a text file saying there
        /// was no movement, so the caller always gets a file on that path.
        /// </summary>
        public void GerarArquivoMFBinario(GeracaoArquivoMFBinario geracaoArquivoMFBinario)
        {
            int resultado = API.SWEDA.ECF_DownloadMF(geracaoArquivoMFBinario.ArquivoDestino);
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(resultado);
            if (!ControleECF.UltimoRetornoECF.SucessoComando && resultado == -3 && !File.Exists(geracaoArquivoMFBinario.ArquivoDestino))
            {
                //Sem movimento no período: gera o arquivo informando a situação
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                ControleECF.UltimoRetornoECF.TipoMensagem = Data.Enum.TiposMensagemRetornoECF.Nenhuma;
                ControleECF.UltimoRetornoECF.Mensagem = string.Empty;
                // The placeholder is plain text, not a binary image.
                File.WriteAllText(geracaoArquivoMFBinario.ArquivoDestino, "Não há movimento no ECF no período");
            }
        }

        /// <summary>
        /// Converts the binary file at ArquivoBinarioOrigem over the date range using mode "2",
        /// passing an empty destination.
        /// </summary>
        public void GerarArquivoMFTexto(GeracaoArquivoMFTexto geracaoArquivoMFTexto)
        {
            string arquivoOrigem = geracaoArquivoMFTexto.ArquivoBinarioOrigem;
            string inicio = geracaoArquivoMFTexto.DataInicial.ToString("dd/MM/yyyy");
            string fim = geracaoArquivoMFTexto.DataFinal.ToString("dd/MM/yyyy");
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_ReproduzirMemoriaFiscalMFD("2", inicio, fim, "", arquivoOrigem));
        }

        /// <summary>
        /// Produces the MFD binary for a date range with mode "2" and an empty source. A -3 answer
        /// with no file is handled as in GerarArquivoMFBinario, with the date range written into
        /// the placeholder text.
        /// </summary>
        public void GerarArquivoMFDBinario(GeracaoArquivoMFDBinario geracaoArquivoMFDBinario)
        {
            string inicio = geracaoArquivoMFDBinario.DataInicial.ToString("dd/MM/yyyy");
            string fim = geracaoArquivoMFDBinario.DataFinal.ToString("dd/MM/yyyy");
            int resultado = API.SWEDA.ECF_ReproduzirMemoriaFiscalMFD("2", inicio, fim, geracaoArquivoMFDBinario.ArquivoDestino, "");
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(resultado);
            if (!ControleECF.UltimoRetornoECF.SucessoComando && resultado == -3 && !File.Exists(geracaoArquivoMFDBinario.ArquivoDestino))
            {
                //Sem movimento no período: gera o arquivo informando a situação
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                ControleECF.UltimoRetornoECF.TipoMensagem = Data.Enum.TiposMensagemRetornoECF.Nenhuma;
                ControleECF.UltimoRetornoECF.Mensagem = string.Empty;
                File.WriteAllText(geracaoArquivoMFDBinario.ArquivoDestino, string.Format("Não há movimento no ECF no período de {0:dd/MM/yyyy} a {1:dd/MM/yyyy}", geracaoArquivoMFDBinario.DataInicial, geracaoArquivoMFDBinario.DataFinal));
            }
        }

        public void GerarArquivoMFDTexto(GeracaoArquivoMFDTexto geracaoArquivoMFDTexto)
        {
            string inicio = geracaoArquivoMFDTexto.DataInicial.ToString("dd/MM/yyyy");
            string fim = geracaoArquivoMFDTexto.DataFinal.ToString("dd/MM/yyyy");
            // The user number goes as two digits: 1 becomes "01".
            string usuario = geracaoArquivoMFDTexto.NumeroUsuarioECF.ToString("00");
            // Date mode "1" with an empty destination path.
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(API.SWEDA.ECF_DownloadMFD("", "1", inicio, fim, usuario));
        }

        /// <summary>
        /// Generates the fiscal file through ECF_ReproduzirMemoriaFiscalMFD: MF uses mode "2" and
        /// MFD mode "3". Any other file type passes an empty mode.
        /// </summary>
        public void GerarArquivoAtoCotepe1704(string arquivoOrigem, string arquivoDestino, string dadoInicial, string dadoFinal, string tipoDownload, string usuario, Melnorel.RenlaZa.Data.Enum.TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
        {
            string tipo = "";
            switch (tipoArquivo)
            {
                case Melnorel.RenlaZa.Data.Enum.TipoArquivoFiscal.MF:
                    tipo = "2";
                    break;
                case Melnorel.RenlaZa.Data.Enum.TipoArquivoFiscal.MFD:
                    tipo = "3";
                    break;
            }

            //Intervalo por COO: completa com zeros à esquerda
            if (tipoDownload == "C")
            {
                // COO ranges are padded to seven digits: "345" becomes "0000345". Date ranges are
                // passed as given.
                dadoInicial = dadoInicial.PadLeft(7, '0');
                dadoFinal = dadoFinal.PadLeft(7, '0');
            }

            int resultado = API.SWEDA.ECF_ReproduzirMemoriaFiscalMFD(tipo, dadoInicial, dadoFinal, arquivoDestino, "");
            ControleECF.UltimoRetornoECF = API.SWEDA.AnalisarRetornoECF(resultado);
            // A -3 answer keeps the failure but replaces the detailed text with a no-movement
            // explanation.
            if (resultado == -3)
                ControleECF.UltimoRetornoECF.RetornoDetalhadoECF = "\r\n\r\nErro " + resultado.ToString() + ": Não existe movimento. Certifique-se de que há movimento no ECF para o intervalo selecionado.";
        }

        #endregion
    }
}
