/*
 * Drives a Bematech fiscal printer (ECF) through the BEMATECH wrapper. Each IECF operation becomes
 * one or more DLL calls, with numbers sent as formatted strings, text cut to field lengths, and
 * replies read into fixed-size space-filled buffers passed by ref. Most commands store their
 * analyzed result in ControleECF.UltimoRetornoECF, which is the shared channel for success, and
 * many methods return a value even after a failed command. Payment forms, non-fiscal totalizers,
 * report types and recording dates are cached per instance and updated when new ones are
 * programmed. LerDadosUltimaReducaoZ splits the last Z reduction into comma fields and combines
 * them with totalizer names, the reduction date and counters to build a ReducaoZ. Serial readings
 * write Retorno.txt in the fiscal files folder, which is deleted before each reading and parsed
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF.API;

namespace Melnorel.RenlaZa.ECF
{
    /// <summary>
    /// ECF Bematech (MFD), através da BemaFi32.dll (API.BEMATECH). Cada comando guarda em
    /// ControleECF.UltimoRetornoECF o retorno analisado pela BEMATECH.AnalisarRetornoECF.
    /// </summary>
    public class Bematech : IECF
    {
        #region Propriedades e variáveis

        /// <summary>
        /// Recording data kept as text. Each stays null until lerDadosGravacao runs, and each
        /// getter starts a read when its own value is null or empty, so one device call fills all
        /// three.
        /// </summary>
        private string dataHoraGravacaoUsuario;
        private string dataHoraGravacaoFirmware;
        private string mfAdicionalImpressora;

        /// <summary>
        /// Per-instance caches, where null means not yet read from the ECF. The Obter methods fill
        /// them, the programming methods append to them after a successful command, and
        /// CadastrarFormasPagamento resets the payment forms cache.
        /// </summary>
        private List<TotalizadorNaoFiscal> totalizadoresNaoFiscais = null;
        private Dictionary<int, string> formasPagamento = null;
        private List<TipoRelatorioGerencial> tiposRelatoriosGerenciais = null;

        public bool NecessitaCadastroFormasPagamento
        {
            // Reports true, so callers treat payment forms as something to register through
            // CadastrarFormasPagamento before naming them in InformarPagamento.
            get { return true; }
        }

        public int LimiteQuantidadeTotalizadoresNaoFiscais
        {
            // ProgramarTotalizadorNaoFiscal checks this bound before naming a totalizer; the fixed
            // sangria and suprimento indices 29 and 30 in LerTotalizadoresNaoFiscais fall inside
            // it.
            get { return 30; }
        }

        public int LimiteQuantidadeTiposRelatoriosGerenciais
        {
            // ProgramarTipoRelatorioGerencial checks this bound, and AbrirRelatorioGerencial
            // replaces any index outside 1 to this value with 1.
            get { return 30; }
        }

        public List<int> CodigosCaracteresEspeciaisUsadosFormatacaoTexto
        {
            // Character codes of the escape sequences produced by
            // ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto: 27 is ESC, and the rest are the
            // ASCII codes of '4', '5', 'E', 'F', 'W', the byte 1 and '0'. A new list is built on
            // every read.
            get { return new List<int> { 27, 52, 53, 69, 70, 87, 1, 48 }; }
        }

        #endregion

        #region Estado da impressora

        public void VerificarEstadoImpressora(VerificacaoEstadoImpressora dados)
        {
            // The wrapper's result is stored as is, without AnalisarRetornoECF, and the dados
            // argument is not used.
            ControleECF.UltimoRetornoECF = BEMATECH.VerificarEstadoImpressora();
        }

        /// <summary>
        /// Cupom fiscal aberto pelo bit 2 do ST1; comprovantes não fiscais pelo status estendido
        /// (1 = CNF, 2 = CCD, 4 = RG). Null quando o ECF não responde.
        /// </summary>
        public TipoDocumentoECF? VerificarDocumentoAberto()
        {
            // The result of this first query is not stored in UltimoRetornoECF. When it fails (a
            // return other than 1) or the bit is clear, control falls through to the extended
            // status, so only that second call can report a communication failure.
            int ack = 0, st1 = 0, st2 = 0, st3 = 0;
            if (BEMATECH.Bematech_FI_VerificaEstadoImpressoraMFD(ref ack, ref st1, ref st2, ref st3) == 1 && (st1 & 2) == 2)
                return TipoDocumentoECF.CupomFiscal;

            int doctoAberto = 0;
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_StatusEstendidoMFD(ref doctoAberto));
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                return null;

            // The bits are tested in order, so if several were set, CNF would win over CCD and CCD
            // over RG. A value of 0 gives Nenhum.
            if ((doctoAberto & 1) == 1) return TipoDocumentoECF.ComprovanteOperacaoNaoFiscal;
            if ((doctoAberto & 2) == 2) return TipoDocumentoECF.ComprovanteCreditoDebito;
            if ((doctoAberto & 4) == 4) return TipoDocumentoECF.RelatorioGerencial;
            return TipoDocumentoECF.Nenhum;
        }

        public string VerificarSituacaoCupomFiscal()
        {
            int flag = 0;
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_FlagsFiscais(ref flag));
            // A failed command returns the same empty string as a coupon with no flags, so callers
            // tell the two apart through UltimoRetornoECF. Both markers can appear together: flag
            // 3 gives "|ABERTO||SUBTOTALIZADO|", which callers can test with Contains.
            string retorno = String.Empty;
            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                if ((flag & 1) == 1) retorno += "|ABERTO|";
                if ((flag & 2) == 2) retorno += "|SUBTOTALIZADO|";
            }
            return retorno;
        }

        /// <summary>
        /// ST3 66 indica redução Z pendente; senão a data de movimento da última RZ igual à data do
        /// ECF indica RZ já emitida no dia, e outra data indica movimento corrente.
        /// </summary>
        public DetalhesSituacaoReducaoZ VerificarSituacaoReducaoZ()
        {
            string mensagem = "Erro na verificação da situação da Redução Z";
            // MovimentoAbertoDiaAnterior is always false here. Only Situacao, DataHoraRelogioECF
            // and, in the Corrente case, DiaMovimentoAberto are filled.
            DetalhesSituacaoReducaoZ detSitReducaoZ = new DetalhesSituacaoReducaoZ() { MovimentoAbertoDiaAnterior = false };

            int ack = 0, st1 = 0, st2 = 0, st3 = 0;
            // A communication failure throws instead of returning a situation. This status query's
            // result is not stored in UltimoRetornoECF.
            if (BEMATECH.Bematech_FI_VerificaEstadoImpressoraMFD(ref ack, ref st1, ref st2, ref st3) != 1) throw new Exception(mensagem);
            // The pending case returns before the clock is read, so DataHoraRelogioECF keeps its
            // default value.
            if (st3 == 66)
            {
                detSitReducaoZ.Situacao = SituacoesReducaoZ.Pendente;
                return detSitReducaoZ;
            }

            // ObterDataHora uses DateTime.ParseExact, so a clock reply that isn't ddMMyyHHmmss
            // throws FormatException from here.
            detSitReducaoZ.DataHoraRelogioECF = ObterDataHora();

            string retData = new string(' ', 6);
            if (BEMATECH.Bematech_FI_DataMovimentoUltimaReducaoMFD(ref retData) != 1) throw new Exception(mensagem);
            DateTime dtMovimento;
            // An unparsable date becomes MinValue, which never equals the clock's date, so the
            // result falls to Corrente. A movement date on the clock's day gives Processada; the
            // previous day gives Corrente.
            if (!DateTime.TryParseExact(retData.Trim(), "ddMMyy", null, DateTimeStyles.None, out dtMovimento))
                dtMovimento = DateTime.MinValue;

            if (dtMovimento.Date == detSitReducaoZ.DataHoraRelogioECF.Date)
            {
                detSitReducaoZ.Situacao = SituacoesReducaoZ.Processada;
            }
            else
            {
                // VerificarDataUltimoMovimento falls back to DateTime.Now when the ECF's movement
                // date can't be parsed.
                detSitReducaoZ.DiaMovimentoAberto = VerificarDataUltimoMovimento();
                detSitReducaoZ.Situacao = SituacoesReducaoZ.Corrente;
            }
            return detSitReducaoZ;
        }

        #endregion

        #region Redução Z e totalizadores

        /// <summary>
        /// Campos da última RZ separados por vírgula, no mesmo leiaute lido pela Sweda.
        /// </summary>
        public ReducaoZ LerDadosUltimaReducaoZ()
        {
            string dadosRetorno = new string(' ', 1278);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DadosUltimaReducaoMFD(ref dadosRetorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;
            // The raw reply is logged before any parsing, so the log still holds it when a later
            // step returns null.
            Util.GerarLog(TiposLog.ECF, "Dados da Redução Z: " + dadosRetorno);

            // Trailing NULs and padding spaces are removed before splitting; the untrimmed buffer
            // is kept later in DadosLeituraECF.
            string[] dados = dadosRetorno.TrimEnd('\0', ' ').Split(',');
            ReducaoZ reducaoZ = new ReducaoZ();
            // Field 2 is the CRZ. Zero or less means no reduction is recorded, and an empty
            // ReducaoZ (not null) is returned before the field count is checked.
            short crz = Util.ToInt16(dados[2]);
            if (crz <= 0) return reducaoZ;
            // 69 fields are needed because the ISS markers are read up to dados[68] (38 plus index
            // 30).
            if (dados.Length < 69)
            {
                Util.GerarLog(TiposLog.ECF, "Os dados da RZ não foram recebidos completos (recebidos " + dados.Length.ToString() + " campos)");
                return null;
            }

            DateTime dh = DateTime.Now;
            string data = new string(' ', 6);
            string hora = new string(' ', 6);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DataHoraReducao(ref data, ref hora));
            // A failed command and an unparsable reply both fall back to the current time. The
            // call overwrites UltimoRetornoECF, but its failure does not abandon the reading.
            if (!ControleECF.UltimoRetornoECF.SucessoComando || !DateTime.TryParseExact(data.Trim() + hora.Trim(), "ddMMyyHHmmss", null, DateTimeStyles.None, out dh))
                dh = DateTime.Now;

            reducaoZ.ContadorReducaoZ = crz;
            reducaoZ.DataHoraEmissao = dh;
            reducaoZ.ContadorReinicioOperacao = Util.ToInt16(dados[1]);
            reducaoZ.ContadorOrdemOperacao = Util.ToInt32(dados[3]);
            reducaoZ.ContadorCupomFiscal = Util.ToInt32(dados[5]);
            // The ECF returns amounts in cents: 12345 becomes 123.45.
            reducaoZ.TotalGeral = Util.ToDouble(dados[15]) / 100;

            DateTime dtMov;
            // Movement date in ddMMyy, falling back to the day of the reduction's date and time.
            if (!DateTime.TryParseExact(dados[36], "ddMMyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out dtMov))
                dtMov = dh.Date;
            reducaoZ.DataMovimento = dtMov;

            // Totalizadores não fiscais: valores de 14 dígitos (campos 29 a 31) e contadores de 4
            // dígitos (campo 10), na posição do índice de cada totalizador.
            double totalizadorAcumulado = 0;
            // Fields 29 to 31 are joined into one string, so each totalizer's 14-digit slot is
            // reached by a single offset.
            string valoresNaoFiscais = dados[29] + dados[30] + dados[31];
            List<TotalizadorNFReducaoZ> listaTotalizadoresNaoFiscais = LerTotalizadoresNaoFiscais();
            // If the names can't be read, the whole reduction is dropped with null, and
            // UltimoRetornoECF holds that failure.
            if (listaTotalizadoresNaoFiscais == null) return null;
            foreach (var totalizadorNf in listaTotalizadoresNaoFiscais)
            {
                // IndiceECF 3 gives the value at offset 28 (chars 28 to 41) and the counter at
                // offset 8 of field 10. Sangria, index 29, gives offsets 392 and 112.
                int posicaoValor = (totalizadorNf.IndiceECF - 1) * 14;
                int posicaoContador = (totalizadorNf.IndiceECF - 1) * 4;
                // Slots past the end of the received data are skipped instead of raising.
                if (valoresNaoFiscais.Length < posicaoValor + 14 || dados[10].Length < posicaoContador + 4) continue;
                totalizadorNf.TotalOperacoes = Util.ToDouble(valoresNaoFiscais.Substring(posicaoValor, 14)) / 100;
                // Zero totals are left out. Only non-zero totals get their counter read and are
                // linked to the reduction.
                if (totalizadorNf.TotalOperacoes == 0) continue;
                totalizadorNf.ContadorOperacoes = Util.ToInt32(dados[10].Substring(posicaoContador, 4));
                totalizadorNf.ReducaoZ = reducaoZ;
                reducaoZ.TotalizadoresNF.Add(totalizadorNf);
                // The running sum is rounded to cents at each step and becomes the
                // TotalOperacoesNaoFiscais entry below.
                totalizadorAcumulado = Math.Round(totalizadorAcumulado + totalizadorNf.TotalOperacoes, 2);
            }

            // Maps a field number to a totalizer type. 25 and 26 both map to
            // TotalCancelamentosICMS, and 17 and 32 both to IsentoICMS. Each positive field
            // becomes its own entry, so a type can appear twice.
            var camposTotalizadores = new Dictionary<int, TiposTotalizadorParcialReducaoZ>
            {
                { 25, TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS },
                { 26, TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS },
                { 27, TiposTotalizadorParcialReducaoZ.TotalDescontosICMS },
                { 28, TiposTotalizadorParcialReducaoZ.TotalDescontosISSQN },
                { 23, TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS },
                { 24, TiposTotalizadorParcialReducaoZ.DT1703Nao_Tributado },
                { 17, TiposTotalizadorParcialReducaoZ.IsentoICMS },
                { 20, TiposTotalizadorParcialReducaoZ.TotalIOF },
                { 18, TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS },
                { 21, TiposTotalizadorParcialReducaoZ.DT1710ArredondamentoDeISS },
                { 19, TiposTotalizadorParcialReducaoZ.DT1706Diferenca_IDEnt_ISS },
                { 22, TiposTotalizadorParcialReducaoZ.DT1707Servicos },
                { 32, TiposTotalizadorParcialReducaoZ.IsentoICMS },
                { 33, TiposTotalizadorParcialReducaoZ.TotalCancelamentosISSQN },
                { 34, TiposTotalizadorParcialReducaoZ.IsentoISSQN },
            };
            foreach (var campo in camposTotalizadores)
            {
                // Cents are converted to reais and rounded. Zero or negative fields add no entry.
                double totalizador = Math.Round(Util.ToDouble(dados[campo.Key]) / 100, 2);
                if (totalizador > 0)
                    reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = campo.Value, ValorTotalizador = totalizador });
            }
            // Added only when the loop above found at least one non-zero non-fiscal totalizer.
            if (totalizadorAcumulado > 0)
                reducaoZ.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ() { ReducaoZ = reducaoZ, TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalOperacoesNaoFiscais, ValorTotalizador = totalizadorAcumulado });

            // Bases de cálculo (14 dígitos, campo 16) e alíquotas (4 dígitos, campo 35) por índice;
            // os campos 39 a 68 dizem se o índice é de ISS ("1") ou ICMS.
            string aliquotas = dados[35].Trim();
            // Bases and rates are consumed from the front in step: each pass reads 14 base digits
            // and 4 rate digits and then drops them. The loop ends when either string runs short,
            // so the shorter one bounds the number of indices.
            string basesCalculo = dados[16].Trim();
            for (short indiceEcf = 1; basesCalculo.Length >= 14 && aliquotas.Length >= 4; indiceEcf++)
            {
                // Base "00000000012345" is 123.45. With rate "1800" (18), the tax is
                // Truncate(123.45 × 18) / 100 = Truncate(2222.1) / 100 = 22.22, so the value is
                // cut to cents, not rounded.
                double baseCalculo = Util.ToDouble(basesCalculo.Substring(0, 14)) / 100;
                if (baseCalculo > 0)
                {
                    TotalizadorParcialReducaoZ totalizadorParcial = new TotalizadorParcialReducaoZ();
                    totalizadorParcial.Percentual = Util.ToDouble(aliquotas.Substring(0, 4)) / 100;
                    totalizadorParcial.IndiceECF = indiceEcf;
                    totalizadorParcial.ReducaoZ = reducaoZ;
                    totalizadorParcial.BaseCalculo = baseCalculo;
                    totalizadorParcial.ValorTotalizador = Math.Truncate(baseCalculo * totalizadorParcial.Percentual) / 100;
                    // Index n reads marker field 38 + n, so index 1 uses dados[39] and index 30
                    // uses dados[68]. Indices above 30 have no marker and are always ICMS.
                    totalizadorParcial.TipoTotalizador = indiceEcf <= 30 && dados[38 + indiceEcf].StartsWith("1") ? TiposTotalizadorParcialReducaoZ.TributadoISSQN : TiposTotalizadorParcialReducaoZ.TributadoICMS;
                    reducaoZ.TotalizadoresParciais.Add(totalizadorParcial);
                }
                basesCalculo = basesCalculo.Substring(14);
                aliquotas = aliquotas.Substring(4);
            }

            // A negative count, meaning the read failed, discards the whole reduction.
            short numeroReducoesRestantes = ObterNumeroReducoesRestantes();
            if (numeroReducoesRestantes < 0) return null;
            reducaoZ.NumeroReducoesRestantes = numeroReducoesRestantes;

            // ECF identity is copied only when ControleECF.DadosECF is loaded. Recording dates
            // still at MinValue are read once from the printer and written back into the shared
            // DadosECF, so later reductions reuse them.
            if (ControleECF.DadosECF != null)
            {
                reducaoZ.NumeroECF = ControleECF.DadosECF.NumeroECF;
                reducaoZ.VersaoFirmwareECF = ControleECF.DadosECF.VersaoFirmware;
                if (ControleECF.DadosECF.DataHoraGravacaoUsuario == DateTime.MinValue)
                    ControleECF.DadosECF.DataHoraGravacaoUsuario = ObterDataHoraGravacaoUsuario();
                if (ControleECF.DadosECF.DataHoraGravacaoFirmware == DateTime.MinValue)
                    ControleECF.DadosECF.DataHoraGravacaoFirmware = ObterDataHoraGravacaoFirmware();
                reducaoZ.DataHoraGravacaoFirmware = ControleECF.DadosECF.DataHoraGravacaoFirmware;
                reducaoZ.DataHoraGravacaoUsuario = ControleECF.DadosECF.DataHoraGravacaoUsuario;
                reducaoZ.ECF = ControleECF.DadosECF;
                reducaoZ.NumeroUsuarioECF = ControleECF.DadosECF.NumeroUsuario;
            }
            reducaoZ.DadosLeituraECF = dadosRetorno;

            var cooInicialFinalDia = ObterCOOsInicialFinalDia();
            // Success is judged from UltimoRetornoECF, which ObterCOOsInicialFinalDia has just
            // set. That method always returns two items, so a failed read shows only through the
            // stored result.
            if (!ControleECF.UltimoRetornoECF.SucessoComando || cooInicialFinalDia == null || cooInicialFinalDia.Count != 2) return null;
            reducaoZ.COOInicial = cooInicialFinalDia[0];
            reducaoZ.COOFinal = cooInicialFinalDia[1];

            return reducaoZ;
        }

        /// <summary>
        /// Totalizadores não fiscais numerados na ordem do ECF; sangria e suprimento ficam fixos
        /// nos índices 29 e 30.
        /// </summary>
        private List<TotalizadorNFReducaoZ> LerTotalizadoresNaoFiscais()
        {
            string retorno = new string(' ', 599);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaTotalizadoresNaoFiscaisMFD(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;

            List<TotalizadorNFReducaoZ> lista = new List<TotalizadorNFReducaoZ>();
            int i = 0;
            // Only non-empty names other than sangria and suprimento (case-insensitive) are
            // numbered, so they get consecutive indices from 1 whatever the blanks. Reply
            // "Conta,,Sangria,Taxa" gives Conta 1, Taxa 2, then Sangria 29 and Suprimento 30.
            foreach (string linha in retorno.Replace('\0', ' ').Trim().Split(','))
            {
                string descricao = linha.Trim();
                if (descricao.Length == 0 || descricao.ToLower() == "sangria" || descricao.ToLower() == "suprimento") continue;
                lista.Add(new TotalizadorNFReducaoZ { IndiceECF = ++i, Descricao = descricao });
            }
            // Added whether or not the ECF listed them, so their slots in the reduction are always
            // checked.
            lista.Add(new TotalizadorNFReducaoZ { IndiceECF = 29, Descricao = "Sangria" });
            lista.Add(new TotalizadorNFReducaoZ { IndiceECF = 30, Descricao = "Suprimento" });
            return lista;
        }

        /// <summary>
        /// Campo 0: bases das alíquotas (14 dígitos cada); campos 1 a 16: totalizadores fixos.
        /// </summary>
        public List<TotalizadorParcialReducaoZ> LerTotalizadoresParciaisTributados()
        {
            string retorno = new string(' ', 889);
            string indiceAliquotasIss = new string(' ', 48);
            // Two reads; either failure returns null, leaving the failing result in
            // UltimoRetornoECF.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaTotalizadoresParciaisMFD(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaIndiceAliquotasIss(ref indiceAliquotasIss));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;

            // ISS indices come as two-digit strings, such as "02,05", and are matched against
            // IndiceECF.ToString("00").
            List<string> aliquotasIss = indiceAliquotasIss.Replace('\0', ' ').Trim().Split(',').ToList();
            // Position in this array matches field position in the reply. Fields 1 to 16 take the
            // type at their own position, while field 0 is split per rate below and its entry here
            // is not used. Fields beyond the array's 17 entries are ignored.
            TiposTotalizadorParcialReducaoZ[] tipos = {
                TiposTotalizadorParcialReducaoZ.TributadoICMS,
                TiposTotalizadorParcialReducaoZ.IsentoICMS, TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS,
                TiposTotalizadorParcialReducaoZ.DT1706Diferenca_IDEnt_ISS, TiposTotalizadorParcialReducaoZ.DT1707Servicos,
                TiposTotalizadorParcialReducaoZ.DT1710ArredondamentoDeISS, TiposTotalizadorParcialReducaoZ.DT1707Servicos,
                TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS, TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS,
                TiposTotalizadorParcialReducaoZ.TotalDescontosICMS, TiposTotalizadorParcialReducaoZ.DT1703Nao_Tributado,
                TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS, TiposTotalizadorParcialReducaoZ.TotalDescontosISSQN,
                TiposTotalizadorParcialReducaoZ.TotalOperacoesNaoFiscais, TiposTotalizadorParcialReducaoZ.TotalCancelamentosISSQN,
                TiposTotalizadorParcialReducaoZ.IsentoISSQN, TiposTotalizadorParcialReducaoZ.IsentoICMS };

            var lista = new List<TotalizadorParcialReducaoZ>();
            string[] campos = retorno.Replace('\0', ' ').Trim().Split(',');
            for (int i = 0; i < campos.Length && i < tipos.Length; i++)
            {
                // A field whose whole value is not positive is skipped; for field 0 this skips
                // every rate at once.
                if (Util.ToDouble(campos[i]) <= 0) continue;
                if (i > 0)
                {
                    // Fixed totalizers get no index or rate; their amount is stored only as
                    // BaseCalculo, in reais.
                    lista.Add(new TotalizadorParcialReducaoZ() { TipoTotalizador = tipos[i], BaseCalculo = Util.ToDouble(campos[i]) / 100 });
                    continue;
                }
                // Field 0 holds consecutive 14-digit bases, one per rate index: j = 0 is index 1
                // at chars 0 to 13, j = 1 is index 2 at chars 14 to 27. A tail shorter than 14 is
                // ignored.
                for (int j = 0; (j + 1) * 14 <= campos[0].Length; j++)
                {
                    double baseCalculo = Util.ToDouble(campos[0].Substring(j * 14, 14)) / 100;
                    if (baseCalculo <= 0) continue;
                    var totalizador = new TotalizadorParcialReducaoZ() { IndiceECF = (short)(j + 1), BaseCalculo = baseCalculo };
                    // The percentage comes from the rates cached in ControleECF.Aliquotas, not
                    // from the ECF. With no match, Percentual keeps its default.
                    var aliquota = (ControleECF.Aliquotas ?? new List<AliquotaECF>()).FirstOrDefault(a => a.IndiceECF == totalizador.IndiceECF);
                    if (aliquota != null) totalizador.Percentual = aliquota.Percentual;
                    totalizador.TipoTotalizador = aliquotasIss.Contains(totalizador.IndiceECF.ToString("00")) ? TiposTotalizadorParcialReducaoZ.TributadoISSQN : TiposTotalizadorParcialReducaoZ.TributadoICMS;
                    lista.Add(totalizador);
                }
            }
            return lista;
        }

        public double ObterTotalVendaBrutaReducaoZ(Int16 crz, int coo)
        {
            // Any previous file is removed first, and executarLeituraSerial removes it again. The
            // serial reading asked for covers only reduction crz.
            string arquivoRetorno = Path.Combine(Util.PastaArquivosFiscais, "Retorno.txt");
            if (File.Exists(arquivoRetorno)) File.Delete(arquivoRetorno);

            EmitirLeituraMemoriaFiscal(new EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(crz, crz, true, false));
            // -1 means no file was produced, which callers can tell apart from the 0 returned when
            // no line matches.
            if (!File.Exists(arquivoRetorno)) return -1;

            bool proxLinha = false;
            // Finds the line that holds both the CRZ as 4 digits and the COO as 6 digits (crz 12
            // and coo 345 look for "0012" and "000345"). The next line is parsed after removing
            // "R$" and dots. If the match is the last line, the loop ends and 0 is returned.
            foreach (var linha in File.ReadAllLines(arquivoRetorno))
            {
                if (proxLinha)
                    return Util.ToDouble(linha.Replace("R$", "").Trim().Replace(".", ""));
                if (linha.IndexOf(crz.ToString("0000")) > -1 && linha.IndexOf(coo.ToString("000000")) > -1)
                    proxLinha = true;
            }
            return 0;
        }

        #endregion

        #region Cupom fiscal

        public void AbrirCupom(AberturaCupom dados)
        {
            // Exceptions from the DLL call are wrapped in an ECFException typed with the request,
            // keeping the original as inner exception. A refusal by the ECF does not throw and
            // only shows in UltimoRetornoECF. The other coupon methods follow the same pattern.
            try
            {
                // Null customer fields are sent as empty strings, each cut to 29, 30 and 79
                // characters.
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_AbreCupomMFD(
                    Util.SubstringEx(dados.CPFCliente ?? string.Empty, 29),
                    Util.SubstringEx(dados.NomeCliente ?? string.Empty, 30),
                    Util.SubstringEx(dados.EnderecoCliente ?? string.Empty, 79)));
            }
            catch (Exception ex)
            {
                throw new ECFException<AberturaCupom>(ex.Message, ex);
            }
        }

        public void CancelarCupom(CancelamentoCupom dados)
        {
            try
            {
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_CancelaCupom());
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoCupom>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Alíquota pelo índice do ECF quando informado; senão pelo percentual ("1800" = 18%).
        /// Isento, não incidente e substituição: II/NN/FF (ICMS) e SI/SN/SF (ISS).
        /// </summary>
        public void VenderItem(VendaItem dados)
        {
            try
            {
                // Any tax type other than ISS, including an unset one, is treated as ICMS.
                bool icms = dados.TipoImposto != TipoImpostoECF.ISS;
                string aliquota;
                switch (dados.TipoTributacao)
                {
                    case TipoTributacaoECF.Isento: aliquota = icms ? "II" : "SI"; break;
                    case TipoTributacaoECF.NaoIncidente: aliquota = icms ? "NN" : "SN"; break;
                    case TipoTributacaoECF.SubstituicaoTributaria: aliquota = icms ? "FF" : "SF"; break;
                    default:
                        // A positive index wins: 3 becomes "03". Otherwise the percentage times
                        // 100 is sent as four digits: 18 becomes "1800" and 7.5 becomes "0750".
                        aliquota = dados.IndiceAliquotaECF > 0 ? dados.IndiceAliquotaECF.ToString("00") : (dados.PercentualAliquota * 100).ToString("0000");
                        break;
                }

                // One formatted value goes in the surcharge or the discount slot, depending on the
                // type, and the other slot gets "0,00". With neither type, both slots get "0,00".
                string valor = dados.DescontoAcrescimo.ToString("0.00");
                // Price and quantity are sent with three decimals, the department is fixed at
                // "01", and the unit is cut to 2 characters.
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VendeItemDepartamento(
                    dados.Codigo, dados.Descricao, aliquota, dados.ValorUnitario.ToString("0.000"), dados.Quantidade.ToString("0.000"),
                    dados.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo ? valor : "0,00",
                    dados.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? valor : "0,00",
                    "01", Util.SubstringEx(dados.UnidadeMedida ?? string.Empty, 2)));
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
                // The item number is sent as three digits: 7 becomes "007".
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_CancelaItemGenerico(dados.Numero.ToString("000")));
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoItem>(ex.Message, ex);
            }
        }

        public void IniciarFechamento(InicioFechamento dados)
        {
            try
            {
                // Any operation other than Desconto is sent as a surcharge ("A"), and any kind
                // other than Percentual as an amount ("$").
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_IniciaFechamentoCupom(
                    dados.TipoOperacao == TipoOperacao.Desconto ? "D" : "A",
                    dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual ? "%" : "$",
                    dados.ValorAcresDesc.ToString("0.00")));
            }
            catch (Exception ex)
            {
                throw new ECFException<InicioFechamento>(ex.Message, ex);
            }
        }

        public void InformarPagamento(InformacaoPagamento dados)
        {
            try
            {
                // The form name is cut to 16 characters, the same length CadastrarFormasPagamento
                // uses to register and compare forms, so the names match.
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_EfetuaFormaPagamentoMFD(
                    Util.SubstringEx(dados.IdentificacaoFormaPagamento ?? string.Empty, 16), dados.Valor.ToString("0.00"), "1", dados.InformacaoAdicional ?? string.Empty));
            }
            catch (Exception ex)
            {
                throw new ECFException<InformacaoPagamento>(ex.Message, ex);
            }
        }

        public void InformarPagamentoNaoFiscal(InformacaoPagamento dados)
        {
            // Non-fiscal receipts use the same DLL payment command as fiscal coupons.
            InformarPagamento(dados);
        }

        public void TerminarFechamento(TerminoFechamento dados)
        {
            try
            {
                // The text goes through Sweda's helper, and a null result becomes an empty string.
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_TerminaFechamentoCupom(Sweda.tratarTextoComplementarCupom(dados.TextoComplementarCupom) ?? string.Empty));
            }
            catch (Exception ex)
            {
                throw new ECFException<TerminoFechamento>(ex.Message, ex);
            }
        }

        public double ObterSubtotalCupomAberto()
        {
            string ret = new string(' ', 14);
            // The reply is 14 characters in cents, so 12345 gives 123.45. A value is returned even
            // after a failed command, so check UltimoRetornoECF.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_SubTotal(ref ret));
            return Util.ToDouble(ret) / 100;
        }

        #endregion

        #region Relatórios e leituras

        public void EmitirLeituraX()
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_LeituraX());
        }

        /// <summary>
        /// As leituras pela serial gravam Retorno.txt na pasta dos arquivos fiscais; o arquivo antigo
        /// é excluído antes, para que sua presença prove que este comando o gerou.
        /// </summary>
        private string executarLeituraSerial(Func<int> comando)
        {
            string caminhoArq = Path.Combine(Util.PastaArquivosFiscais, "Retorno.txt");
            // A failed delete is swallowed so the reading still runs.
            if (File.Exists(caminhoArq))
                try { File.Delete(caminhoArq); }
                catch { }

            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(comando());
            // The path is returned only when the command succeeded and the file exists; otherwise
            // an empty string is returned.
            return ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArq) ? caminhoArq : String.Empty;
        }

        public string EmitirLeituraXSerial()
        {
            return executarLeituraSerial(BEMATECH.Bematech_FI_LeituraXSerial);
        }

        public void EmitirReducaoZ(EmissaoReducaoZ dados)
        {
            string data = string.Empty;
            string hora = string.Empty;
            // MinValue means no date was given, and empty date and time strings are sent.
            // Otherwise the formats are dd/MM/yyyy and HH:mm:ss.
            if (dados.Data != DateTime.MinValue)
            {
                data = dados.Data.ToString("dd/MM/yyyy");
                hora = dados.Data.ToString("HH:mm:ss");
            }
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ReducaoZ(data, hora));
        }

        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorData dados)
        {
            // Dates use two-digit years. Completa sends "c", anything else "s".
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_LeituraMemoriaFiscalDataMFD(dados.Inicio.ToString("dd/MM/yy"), dados.Fim.ToString("dd/MM/yy"), dados.Completa ? "c" : "s"));
        }

        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ dados)
        {
            // Reduction counters are sent as four digits: 5 becomes "0005".
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_LeituraMemoriaFiscalReducaoMFD(dados.Inicio.ToString("0000"), dados.Fim.ToString("0000"), dados.Completa ? "c" : "s"));
        }

        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados)
        {
            return executarLeituraSerial(() => BEMATECH.Bematech_FI_LeituraMemoriaFiscalSerialDataMFD(dados.Inicio.ToString("dd/MM/yy"), dados.Fim.ToString("dd/MM/yy"), dados.Completa ? "c" : "s"));
        }

        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados)
        {
            return executarLeituraSerial(() => BEMATECH.Bematech_FI_LeituraMemoriaFiscalSerialReducaoMFD(dados.Inicio.ToString("0000"), dados.Fim.ToString("0000"), dados.Completa ? "c" : "s"));
        }

        public void EmitirSuprimento(EmissaoSuprimento dados)
        {
            // The value is formatted with two decimals, and the payment form name is passed as
            // given.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_Suprimento(Util.ToString(dados.Valor, "0.00", true), dados.FormaPagamento));
        }

        public void EmitirSangria(EmissaoSangria dados)
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_Sangria(Util.ToString(dados.Valor, "0.00", true)));
        }

        public void AbrirRelatorioGerencial(AberturaRelatorioGerencial dados)
        {
            int indice = dados.IndiceTipoRelatorioGerencial;
            // Indices outside 1 to LimiteQuantidadeTiposRelatoriosGerenciais become 1, so 0 or 31
            // opens report "01".
            if (indice < 1 || indice > LimiteQuantidadeTiposRelatoriosGerenciais) indice = 1;
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_AbreRelatorioGerencialMFD(indice.ToString("00")));
        }

        /// <summary>
        /// O texto vai em blocos de até 618 caracteres; para no primeiro bloco recusado.
        /// </summary>
        private void imprimirEmBlocos(string texto, Func<string, int> comando)
        {
            // Blocks are sent in order. On the first refusal, UltimoRetornoECF keeps that block's
            // result and later blocks are not sent.
            foreach (string bloco in Util.DividirTextoEmBlocosParaImpressaoEmECF(texto, 618))
            {
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(comando(bloco));
                if (!ControleECF.UltimoRetornoECF.SucessoComando) break;
            }
        }

        public void ImprimirEmRelatorioGerencial(ImpressaoEmRelatorioGerencial dados)
        {
            imprimirEmBlocos(dados.Texto, BEMATECH.Bematech_FI_UsaRelatorioGerencialMFD);
        }

        public void FecharRelatorioGerencial(FechamentoRelatorioGerencial dados)
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_FechaRelatorioGerencial());
        }

        public void AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dados)
        {
            // The COO of the linked fiscal coupon is sent as six digits.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_AbreComprovanteNaoFiscalVinculado(dados.DescricaoFormaPagamento, dados.Valor.ToString("0.00"), dados.Coo.ToString("000000")));
        }

        public void ImprimirEmComprovanteCreditoDebito(ImpressaoComprovanteCreditoDebito dados)
        {
            imprimirEmBlocos(dados.Texto, BEMATECH.Bematech_FI_UsaComprovanteNaoFiscalVinculado);
        }

        public void FecharComprovanteCreditoDebito(FechamentoComprovanteCreditoDebito dados)
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_FechaComprovanteNaoFiscalVinculado());
        }

        public void EstornarUltimoComprovanteCreditoDebito(EstornoUltimoComprovanteCreditoDebito dados)
        {
            // The three optional fields are sent empty.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_EstornoNaoFiscalVinculadoMFD(String.Empty, String.Empty, String.Empty));
            // On success the receipt is closed, which replaces UltimoRetornoECF with the close's
            // result. Passing null is fine because FecharComprovanteCreditoDebito ignores its
            // argument.
            if (ControleECF.UltimoRetornoECF.SucessoComando) FecharComprovanteCreditoDebito(null);
        }

        public void EstornarComprovanteCreditoDebitoEspecifico(EstornoComprovanteCreditoDebitoEspecifico dados)
        {
            // Both the fiscal coupon's COO and the receipt's COO are sent as six digits.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_EstornoNaoFiscalVinculadoPosteriorMFD(dados.DescricaoFormaPagamento, dados.Valor.ToString("0.00"),
                dados.CooCupomFiscal.ToString("000000"), dados.CooComprovanteCreditoDebito.ToString("000000"), String.Empty, String.Empty, String.Empty));
            if (ControleECF.UltimoRetornoECF.SucessoComando) FecharComprovanteCreditoDebito(null);
        }

        #endregion

        #region Recebimento não fiscal

        public void AbrirRecebimentoNaoFiscal(AberturaRecebimentoNaoFiscal dados)
        {
            // These field lengths (20, 30, 80) differ from AbrirCupom's (29, 30, 79).
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_AbreRecebimentoNaoFiscalMFD(
                Util.SubstringEx(dados.CPFCliente ?? string.Empty, 20), Util.SubstringEx(dados.NomeCliente ?? string.Empty, 30), Util.SubstringEx(dados.EnderecoCliente ?? string.Empty, 80)));
        }

        public void RegistrarRecebimentoNaoFiscal(RegistroItemRecebimentoNaoFiscal dados)
        {
            // The totalizer index is sent as two digits (4 becomes "04"), matching the indices
            // from ObterTotalizadoresNaoFiscais and ProgramarTotalizadorNaoFiscal.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_EfetuaRecebimentoNaoFiscalMFD(dados.IndiceTotalizador.ToString("00"), dados.Valor.ToString("0.00")));
        }

        public void IniciarFechamentoRecebimentoNaoFiscal(InicioFechamentoRecebimentoNaoFiscal dados)
        {
            string operacao = dados.TipoOperacao == TipoOperacao.Desconto ? "D" : "A";
            string valor = dados.ValorAcresDesc.ToString("0.00");
            // The formatted value goes only in the slot of the chosen operation, and the other
            // slot gets "0,00". Any operation other than Desconto counts as a surcharge.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_IniciaFechamentoRecebimentoNaoFiscalMFD(operacao,
                dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual ? "%" : "$", operacao == "A" ? valor : "0,00", operacao == "D" ? valor : "0,00"));
        }

        public void SubtotalizarRecebimentoNaoFiscal()
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_SubTotalizaRecebimentoMFD());
        }

        public void TotalizarRecebimentoNaoFiscal()
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_TotalizaRecebimentoMFD());
        }

        public void TerminarFechamentoRecebimentoNaoFiscal(TerminoFechamentoRecebimentoNaoFiscal dados)
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_FechaRecebimentoNaoFiscalMFD(Sweda.tratarTextoComplementarCupom(dados.TextoComplementarCupom) ?? string.Empty));
        }

        public void CancelarRecebimentoNaoFiscal(CancelamentoRecebimentoNaoFiscal dados)
        {
            // Customer fields are cut to the same lengths used when the receipt was opened.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_CancelaRecebimentoNaoFiscalMFD(
                Util.SubstringEx(dados.CpfCliente ?? string.Empty, 20), Util.SubstringEx(dados.NomeCliente ?? string.Empty, 30), Util.SubstringEx(dados.EnderecoCliente ?? string.Empty, 80)));
        }

        #endregion

        #region Alíquotas, formas de pagamento, totalizadores e relatórios gerenciais

        /// <summary>
        /// Percentuais de 4 dígitos separados por vírgula, na ordem dos índices; os índices de ISS
        /// vêm à parte ("03,04").
        /// </summary>
        public List<AliquotaECF> ObterAliquotas()
        {
            try
            {
                string retorno = new string(' ', 79);
                string indicesIss = new string(' ', 48);
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_RetornoAliquotas(ref retorno));
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaIndiceAliquotasIss(ref indicesIss));
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return null;

                List<string> iss = indicesIss.Replace('\0', ' ').Trim().Split(',').ToList();
                List<AliquotaECF> aliquotas = new List<AliquotaECF>();
                string[] percentuais = retorno.Replace('\0', ' ').Trim().Split(',');
                // Position gives the index: i = 0 is index 1. Reply "1800,0700,0000,0500" with ISS
                // "02" gives index 1 at 18% ICMS, index 2 at 7% ISS, skips index 3 (zero) and
                // gives index 4 at 5% ICMS, so zeros leave gaps instead of renumbering.
                for (short i = 0; i < percentuais.Length; i++)
                {
                    double percentual = Util.ToDouble(percentuais[i].Trim()) / 100;
                    if (percentual <= 0) continue;
                    short indice = (short)(i + 1);
                    aliquotas.Add(new AliquotaECF() { IndiceECF = indice, Percentual = percentual, TipoAliquota = iss.Contains(indice.ToString("00")) ? TipoImpostoECF.ISS : TipoImpostoECF.ICMS });
                }
                return aliquotas;
            }
            catch (Exception ex)
            {
                throw new ECFException<LeituraAliquotas>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Lidas uma vez por instância; cada forma tem 16 caracteres de descrição seguidos dos
        /// valores acumulados.
        /// </summary>
        public Dictionary<int, string> ObterFormasPagamento()
        {
            // The cached path does not query the ECF. It sets SucessoComando to true on the
            // current shared result object, so callers that test it, such as
            // CadastrarFormasPagamento, go on.
            if (formasPagamento != null)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return formasPagamento;
            }

            string retorno = new string(' ', 3016);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaFormasPagamentoMFD(ref retorno));
            // On failure an empty dictionary is returned and the cache stays null, so the next
            // call tries again.
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return new Dictionary<int, string>();
            formasPagamento = new Dictionary<int, string>();
            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                int i = 0;
                // Each entry starts with a 16-character name. Only non-empty names are numbered,
                // so keys run from 1 to n without gaps.
                foreach (var linha in retorno.Replace('\0', ' ').Trim().Split(','))
                {
                    var formaPag = Util.SubstringEx(linha, 16).Trim();
                    if (formaPag.Length > 0) formasPagamento.Add(++i, formaPag);
                }
            }
            return formasPagamento;
        }

        public void CadastrarFormasPagamento(List<string> nomesFormasPagamento)
        {
            var formasPagNaImpressora = ObterFormasPagamento();
            // A failed read stops registration before any form is programmed.
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return;

            bool foiCadastrado = false;
            foreach (string forma in nomesFormasPagamento)
            {
                // The first 16 characters are compared trimmed and case-insensitive, so "Cartao"
                // and "CARTAO" count as the same form and are not programmed again.
                if (formasPagNaImpressora.Values.Any(f => f.Trim().ToUpper() == Util.SubstringEx(forma, 16).Trim().ToUpper())) continue;

                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ProgramaFormaPagamentoMFD(Util.SubstringEx(forma, 16), "1"));
                // Stops at the first refusal; forms programmed before it stay registered.
                if (!ControleECF.UltimoRetornoECF.SucessoComando) break;
                foiCadastrado = true;
            }

            // The cache is cleared and read again only when something was programmed, so later
            // lookups see the new forms. This read also replaces UltimoRetornoECF.
            if (foiCadastrado)
            {
                formasPagamento = null;
                ObterFormasPagamento();
            }
        }

        /// <summary>
        /// Cada totalizador: 19 caracteres de descrição seguidos do contador e do valor acumulado.
        /// </summary>
        public List<TotalizadorNaoFiscal> ObterTotalizadoresNaoFiscais()
        {
            // Cached path, with the same success marking as ObterFormasPagamento.
            if (totalizadoresNaoFiscais != null)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return totalizadoresNaoFiscais;
            }

            string retorno = new string(' ', 1077);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaRecebimentoNaoFiscalMFD(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return new List<TotalizadorNaoFiscal>();

            totalizadoresNaoFiscais = new List<TotalizadorNaoFiscal>();
            int i = 0;
            // The counter advances for every entry, blanks included, so Indice is the ECF
            // position: reply ",Taxa" gives Taxa index 2.
            foreach (var linha in retorno.Replace('\0', ' ').Trim().Split(','))
            {
                ++i;
                var descricao = Util.SubstringEx(linha, 19).Trim();
                if (descricao.Length > 0) totalizadoresNaoFiscais.Add(new TotalizadorNaoFiscal() { Indice = i, Descricao = descricao });
            }
            return totalizadoresNaoFiscais;
        }

        /// <summary>
        /// Sem índice, reaproveita o totalizador de mesmo nome ou usa o primeiro índice livre.
        /// </summary>
        public int ProgramarTotalizadorNaoFiscal(int? indice, string nome)
        {
            // The name is cut to 19 characters before both the search and the programming.
            nome = Util.SubstringEx(nome, 19);
            int indiceProg = indice.GetValueOrDefault();
            // A null or non-positive index means look up by name first, and otherwise use the
            // first free index.
            if (indiceProg <= 0)
            {
                var lista = ObterTotalizadoresNaoFiscais();
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return 0;
                // Match is trimmed and case-insensitive. An existing index is returned without
                // programming anything.
                var existente = lista.FirstOrDefault(t => t.Descricao.Trim().ToLower() == nome.Trim().ToLower());
                if (existente != null) return existente.Indice;
                indiceProg = obterPrimeiroIndiceLivre(lista.Select(t => t.Indice));
            }

            // Past the limit, a failure result is set and the index is still returned without
            // calling the ECF, so callers must read UltimoRetornoECF. With indices 1 to 30 in use,
            // this case is reached with 31.
            if (indiceProg > LimiteQuantidadeTotalizadoresNaoFiscais)
            {
                ControleECF.UltimoRetornoECF = new RetornoECF() { SucessoComando = false, TipoMensagem = TiposMensagemRetornoECF.ErroFatal, Mensagem = "O número máximo de totalizadores não fiscais foi atingido no ECF" };
                return indiceProg;
            }

            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_NomeiaTotalizadorNaoSujeitoIcms(indiceProg, nome));
            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                // The new totalizer is appended only when the cache is loaded; otherwise the next
                // read fetches it from the ECF.
                if (totalizadoresNaoFiscais != null) totalizadoresNaoFiscais.Add(new TotalizadorNaoFiscal() { Indice = indiceProg, Descricao = nome });
            }
            return indiceProg;
        }

        /// <summary>
        /// Primeiro intervalo livre entre os índices, ou o maior + 1: {1,2,4} dá 3.
        /// </summary>
        private static int obterPrimeiroIndiceLivre(IEnumerable<int> indices)
        {
            // Indices are sorted and the first gap stops the scan. An empty list gives 1, {1,2,3}
            // gives 4, {2,3} gives 1, and {1,1,3} gives 2.
            int anterior = 0;
            foreach (int indice in indices.OrderBy(i => i))
            {
                if (indice - anterior >= 2) break;
                anterior = indice;
            }
            return anterior + 1;
        }

        /// <summary>
        /// Cada tipo: 4 dígitos de relatórios emitidos seguidos de 17 caracteres de descrição.
        /// </summary>
        public List<TipoRelatorioGerencial> ObterTiposRelatoriosGerenciais(bool atualizarCER)
        {
            // atualizarCER forces a new read even when the list is cached.
            if (tiposRelatoriosGerenciais != null && !atualizarCER)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return tiposRelatoriosGerenciais;
            }

            string retorno = new string(' ', 659);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaRelatorioGerencialMFD(ref retorno));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return new List<TipoRelatorioGerencial>();

            tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();
            int i = 0;
            // The counter advances for every entry, as with totalizers. In each entry, chars 0 to
            // 3 are the emitted count and chars 4 to 20 the description.
            foreach (var linha in retorno.Replace('\0', ' ').Trim().Split(','))
            {
                ++i;
                var descricao = Util.SubstringEx(linha, 4, 17).Trim();
                if (descricao.Length > 0)
                    tiposRelatoriosGerenciais.Add(new TipoRelatorioGerencial() { Indice = i, Descricao = descricao, QuantidadeRelatoriosEmitidos = Util.ToInt32(Util.SubstringEx(linha, 4)) });
            }
            return tiposRelatoriosGerenciais;
        }

        public int ProgramarTipoRelatorioGerencial(int? indice, string nome)
        {
            nome = Util.SubstringEx(nome, 17);
            int codRG = indice.GetValueOrDefault();
            // An index of 0, 1 or null triggers the name lookup, so an explicit 1 is handled as if
            // no index were given.
            if (codRG <= 1)
            {
                var lista = ObterTiposRelatoriosGerenciais(false);
                if (!ControleECF.UltimoRetornoECF.SucessoComando) return 0;
                var existente = lista.FirstOrDefault(t => t.Descricao.Trim().ToLower() == nome.Trim().ToLower());
                if (existente != null) return existente.Indice;
                codRG = obterPrimeiroIndiceLivre(lista.Select(t => t.Indice));
            }

            // Unlike the totalizer version, 0 is returned here.
            if (codRG > LimiteQuantidadeTiposRelatoriosGerenciais)
            {
                ControleECF.UltimoRetornoECF = new RetornoECF() { SucessoComando = false, TipoMensagem = TiposMensagemRetornoECF.ErroFatal, Mensagem = String.Format("O número máximo de tipos de Relatórios Gerenciais foi atingido no ECF ({0})", LimiteQuantidadeTiposRelatoriosGerenciais) };
                return 0;
            }

            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_NomeiaRelatorioGerencialMFD(codRG.ToString("00"), nome));
            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                // A null cache is created with only this entry, so a later
                // ObterTiposRelatoriosGerenciais(false) returns that partial list instead of
                // reading the ECF. New entries have QuantidadeRelatoriosEmitidos 0.
                if (tiposRelatoriosGerenciais == null) tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();
                tiposRelatoriosGerenciais.Add(new TipoRelatorioGerencial() { Indice = codRG, Descricao = nome });
            }
            return codRG;
        }

        #endregion

        #region Gaveta e guilhotina

        /// <summary>
        /// 0 = aberta, 1 = fechada; o perfil de inversão lógica troca os dois.
        /// </summary>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            short estado;
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VerificaEstadoGaveta(out estado));
            if (!ControleECF.UltimoRetornoECF.SucessoComando) return TiposStatusGaveta.Indeterminado;

            // The inversion applies only when the profile value parses as 1, and only 0 and 1 are
            // swapped. Other states fall to Indeterminado.
            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Gaveta_Inversao_Logica) ?? string.Empty) == 1 && (estado == 0 || estado == 1))
                estado = (short)(1 - estado);

            switch (estado)
            {
                case 0: return TiposStatusGaveta.Aberta;
                case 1: return TiposStatusGaveta.Fechada;
                default: return TiposStatusGaveta.Indeterminado;
            }
        }

        public void AcionarGaveta()
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_AcionaGaveta());
        }

        public void AcionarGuilhotina(bool total)
        {
            // A total cut sends 1, a partial cut sends 0.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_AcionaGuilhotinaMFD(total ? 1 : 0));
        }

        #endregion

        #region Dados e contadores do ECF

        public DateTime ObterDataHora()
        {
            string data = new string(' ', 6);
            string hora = new string(' ', 6);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DataHoraImpressora(ref data, ref hora));
            // Two 6-character replies are joined and parsed exactly as ddMMyyHHmmss. Any other
            // text throws instead of falling back.
            return DateTime.ParseExact(data.Trim() + hora.Trim(), "ddMMyyHHmmss", null);
        }

        public string ObterInscricaoEstadual()
        {
            string ret = new string(' ', 18);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_InscricaoEstadualMFD(ref ret));
            // NULs are turned into spaces before trimming, so the DLL's padding is removed. The
            // other text readers do the same.
            return ret.Replace('\0', ' ').Trim();
        }

        public string ObterInscricaoMunicipal()
        {
            string ret = new string(' ', 18);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_InscricaoMunicipalMFD(ref ret));
            return ret.Replace('\0', ' ').Trim();
        }

        public string ObterNumeroSerie()
        {
            string ret = new string(' ', 20);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_NumeroSerieMFD(ref ret));
            return ret.Replace('\0', ' ').Trim();
        }

        public Int16 ObterNumeroCaixa()
        {
            string ret = new string(' ', 4);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_NumeroCaixa(ref ret));
            // A 4-character reply converted with Util.ToInt16; the command result is not checked
            // here.
            return Util.ToInt16(ret.Trim());
        }

        public Int16 ObterNumeroLoja()
        {
            string ret = new string(' ', 4);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_NumeroLoja(ref ret));
            return Util.ToInt16(ret.Trim());
        }

        public string ObterCNPJ()
        {
            string ret = new string(' ', 20);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_CNPJMFD(ref ret));
            return ret.Replace('\0', ' ').Trim();
        }

        public string ObterModeloImpressora()
        {
            string marca = new string(' ', 15);
            string modelo = new string(' ', 20);
            string tipo = new string(' ', 7);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_MarcaModeloTipoImpressoraMFD(ref marca, ref modelo, ref tipo));
            // Brand and type are read but not returned; only the model is returned.
            return modelo.Replace('\0', ' ').Trim();
        }

        public string ObterNomeFabricanteImpressoraTabelaNacionalECF()
        {
            return "Bematech";
        }

        public Int16 ObterIdFabricanteImpressoraTabelaNacionalECF()
        {
            // Código da marca na tabela nacional de códigos de ECF
            return 3;
        }

        /// <summary>
        /// Shared reader for numeric counters. The buffer size is the counter's digit count, and a
        /// number is returned even when the command failed.
        /// </summary>
        private int lerContador(BEMATECH_LeituraTexto comando, int tamanho)
        {
            string ret = new string(' ', tamanho);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(comando(ref ret));
            return Util.ToInt32(ret.Replace('\0', ' ').Trim());
        }

        private delegate int BEMATECH_LeituraTexto(ref string retorno);

        public int ObterCOO()
        {
            return lerContador(BEMATECH.Bematech_FI_NumeroCupom, 6);
        }

        public int ObterCCF()
        {
            return lerContador(BEMATECH.Bematech_FI_ContadorCupomFiscalMFD, 6);
        }

        public int ObterCRG()
        {
            return lerContador(BEMATECH.Bematech_FI_ContadorRelatoriosGerenciaisMFD, 6);
        }

        public int ObterContadorCCD()
        {
            return lerContador(BEMATECH.Bematech_FI_ContadorComprovantesCreditoMFD, 4);
        }

        public int ObterCONF()
        {
            return lerContador(BEMATECH.Bematech_FI_NumeroOperacoesNaoFiscais, 6);
        }

        public Int16 ObterCRZ()
        {
            // Four-digit counters fit in Int16, whose maximum is above 9999.
            return (short)lerContador(BEMATECH.Bematech_FI_NumeroReducoes, 4);
        }

        public Int16 ObterCRO()
        {
            return (short)lerContador(BEMATECH.Bematech_FI_NumeroIntervencoes, 4);
        }

        public Int16 ObterNumeroUsuario()
        {
            return (short)lerContador(BEMATECH.Bematech_FI_NumeroSubstituicoesProprietario, 4);
        }

        /// <summary>
        /// -1 quando a leitura falha, o que LerDadosUltimaReducaoZ trata como erro.
        /// </summary>
        public Int16 ObterNumeroReducoesRestantes()
        {
            string ret = new string(' ', 4);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ReducoesRestantesMFD(ref ret));
            return Util.ToInt16(ret.Replace('\0', ' ').Trim(), -1);
        }

        public string ObterVersaoFirmware()
        {
            string ret = new string(' ', 6);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VersaoFirmwareMFD(ref ret));
            return ret.Replace('\0', ' ').Trim();
        }

        public string ObterVersaoDLL()
        {
            string ret = new string(' ', 9);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_VersaoDll(ref ret));
            // Commas in the DLL version text become dots.
            return ret.Replace('\0', ' ').Trim().Replace(',', '.');
        }

        /// <summary>
        /// Uma leitura preenche as três informações de gravação ("dd/MM/yyyy HH:mm:ss").
        /// </summary>
        private void lerDadosGravacao()
        {
            // All three buffers (20, 20 and 5 characters) are refilled together, even when only
            // one value was missing.
            dataHoraGravacaoUsuario = new string(' ', 20);
            dataHoraGravacaoFirmware = new string(' ', 20);
            mfAdicionalImpressora = new string(' ', 5);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DataHoraGravacaoUsuarioSWBasicoMFAdicional(ref dataHoraGravacaoUsuario, ref dataHoraGravacaoFirmware, ref mfAdicionalImpressora));
            dataHoraGravacaoUsuario = dataHoraGravacaoUsuario.Trim('\0', ' ');
            dataHoraGravacaoFirmware = dataHoraGravacaoFirmware.Trim('\0', ' ');
            mfAdicionalImpressora = mfAdicionalImpressora.Trim('\0', ' ');
        }

        private static DateTime converterDataHoraGravacao(string valor)
        {
            DateTime dh;
            // TryParseExact leaves default(DateTime), which equals MinValue, on failure;
            // LerDadosUltimaReducaoZ reads that as not yet read.
            DateTime.TryParseExact(valor ?? string.Empty, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dh);
            return dh;
        }

        public DateTime ObterDataHoraGravacaoUsuario()
        {
            // If the device returns an empty value, every later call reads again.
            if (Util.IsNullOrEmpty(dataHoraGravacaoUsuario)) lerDadosGravacao();
            return converterDataHoraGravacao(dataHoraGravacaoUsuario);
        }

        public DateTime ObterDataHoraGravacaoFirmware()
        {
            if (Util.IsNullOrEmpty(dataHoraGravacaoFirmware)) lerDadosGravacao();
            return converterDataHoraGravacao(dataHoraGravacaoFirmware);
        }

        public string ObterIndicadorMFAdicional()
        {
            if (Util.IsNullOrEmpty(mfAdicionalImpressora)) lerDadosGravacao();
            return mfAdicionalImpressora;
        }

        public DateTime VerificarDataUltimoMovimento()
        {
            string ret = new string(' ', 6);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DataMovimento(ref ret));
            DateTime dt;
            // An unparsable ddMMyy reply falls back to the current date and time.
            if (!DateTime.TryParseExact(ret.Trim(), "ddMMyy", null, DateTimeStyles.None, out dt))
                dt = DateTime.Now;
            return dt;
        }

        public DateTime VerificarDataHoraUltimoDocumentoMFD(LeituraDataHoraUltimoDocumentoMFD dados)
        {
            string ret = new string(' ', 12);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DataHoraUltimoDocumentoMFD(ref ret));
            DateTime dt;
            // Same fallback for the 12-character ddMMyyHHmmss reply.
            if (!DateTime.TryParseExact(ret.Trim(), "ddMMyyHHmmss", null, DateTimeStyles.None, out dt))
                dt = DateTime.Now;
            return dt;
        }

        public double ObterGT()
        {
            string gt = new string(' ', 18);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_GrandeTotal(ref gt));
            // An 18-character reply in cents.
            return Util.ToDouble(gt.Replace('\0', ' ').Trim()) / 100;
        }

        public List<int> ObterCOOsInicialFinalDia()
        {
            string cooInicio = new string(' ', 6);
            string cooFim = new string(' ', 6);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_InicioFimCOOsMFD(ref cooInicio, ref cooFim));
            // Always two elements, parsed from the buffers even when the command failed.
            return new List<int>() { Util.ToInt32(cooInicio.Trim()), Util.ToInt32(cooFim.Trim()) };
        }

        public int ObterNumeroColunasImpressao()
        {
            // Same line width that DefinirMensagemAplicativo uses to lay out its two messages.
            return 48;
        }

        #endregion

        #region Configuração e comunicação

        public ResultadoMetodo Inicializar()
        {
            bool requerReinicializacaoSistema;
            // The out flag is discarded; the other overload never sets it to true.
            return Inicializar(out requerReinicializacaoSistema);
        }

        /// <summary>
        /// Abre a porta configurada no BemaFI32.ini. Falha quando a DLL não se comunica (retorno
        /// diferente de 1, sem indicadores) ou quando os indicadores impedem a inicialização; uma
        /// RZ pendente, por exemplo, não impede.
        /// </summary>
        public ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema)
        {
            requerReinicializacaoSistema = false;
            RetornoECF retorno = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_AbrePortaSerial());
            ControleECF.UltimoRetornoECF = retorno;
            // A failed open is tolerated when there are return codes and none of them blocks
            // startup.
            if (!retorno.SucessoComando && (retorno.ErroImpedeInicializacao || retorno.CodigosRetornoECF == null))
                return new ResultadoMetodo(false, retorno.Mensagem);
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo Finalizar()
        {
            // The close result is ignored, so success is always returned.
            BEMATECH.Bematech_FI_FechaPortaSerial();
            return new ResultadoMetodo(true);
        }

        public void DefinirMensagemAplicativo(DefinicaoMensagemAplicativo dados)
        {
            // The first message is padded to 37 characters (48 minus the 11 of "Aplicativo:") and
            // the second is appended: "PDV" and "Loja" give "PDV", 34 spaces, then "Loja".
            // PadRight never shortens, so a longer first message pushes the second one along.
            string mensagem = (dados.MensagemAplicativo1 ?? string.Empty).PadRight(48 - "Aplicativo:".Length) + (dados.MensagemAplicativo2 ?? string.Empty);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ProgramaIdAplicativoMFD(mensagem));
        }

        /// <summary>
        /// Negrito ESC E/F, itálico ESC 4/5, expandido ESC W 1/0.
        /// </summary>
        public string ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto)
        {
            if (texto == null) return null;
            // Each tag is replaced everywhere in the order shown, and the line-break tag becomes
            // "\n".
            return texto.Replace(Util.TagAtivarFormatacaoNegrito, "\u001bE").Replace(Util.TagDesativarFormatacaoNegrito, "\u001bF")
                .Replace(Util.TagAtivarFormatacaoItalico, "\u001b4").Replace(Util.TagDesativarFormatacaoItalico, "\u001b5")
                .Replace(Util.TagAtivarFormatacaoExpandido, "\u001bW\u0001").Replace(Util.TagDesativarFormatacaoExpandido, "\u001bW0")
                .Replace(Util.TagQuebraLinha, "\n");
        }

        /// <summary>
        /// Bit 4 dos flags fiscais: horário de verão selecionado.
        /// </summary>
        public bool VerificarHorarioVerao()
        {
            int flag = 0;
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_FlagsFiscais(ref flag));
            // The flag is tested even when the command failed; AjustarHorarioVerao checks
            // UltimoRetornoECF before relying on it.
            return (flag & 4) == 4;
        }

        /// <summary>
        /// O ECF alterna o horário de verão a cada comando; só envia quando o estado difere do pedido.
        /// </summary>
        public void AjustarHorarioVerao(AjusteHorarioVerao dados)
        {
            bool horarioVerao = VerificarHorarioVerao();
            // Sends the command only when the read succeeded and the state differs from the one
            // asked for, so repeating a request does not flip the state back.
            if (ControleECF.UltimoRetornoECF.SucessoComando && horarioVerao != dados.HorarioVerao)
                ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ProgramaHorarioVerao());
        }

        #endregion

        #region Arquivos fiscais (MF / MFD)

        private static void prepararIntervalo(object dadoInicial, object dadoFinal, string tipoDownload, out string inicio, out string fim)
        {
            // With "C", counters are sent as six digits (123 becomes "000123"). Otherwise the
            // values must be boxed DateTime, and anything else becomes the default date,
            // 01/01/0001.
            inicio = tipoDownload == "C" ? Util.ToInt32(dadoInicial.ToString()).ToString("000000") : (dadoInicial as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy");
            fim = tipoDownload == "C" ? Util.ToInt32(dadoFinal.ToString()).ToString("000000") : (dadoFinal as DateTime?).GetValueOrDefault().ToString("dd/MM/yyyy");
        }

        public void GerarEspelhoMFD(string CaminhoArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada)
        {
            string inicio, fim;
            prepararIntervalo(DadoInicial, DadoFinal, TipoDownload, out inicio, out fim);
            // Keys and user are forwarded unchanged with the prepared range.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_EspelhoMFD(CaminhoArquivo, inicio, fim, TipoDownload, Usuario, ChavePublica, ChavePrivada));
        }

        public void GerarArquivoMFD(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
        {
            string inicio, fim;
            prepararIntervalo(DadoInicial, DadoFinal, TipoDownload, out inicio, out fim);
            // The file type code is 2 here and 1 in GerarArquivoMF, the same codes
            // GerarArquivoAtoCotepe1704 uses for MFD and MF.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ArquivoMFD(NomeArquivo, inicio, fim, TipoDownload, Usuario, 2, ChavePublica, ChavePrivada, UnicoArquivo ? 1 : 0));
        }

        public void GerarArquivoMF(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
        {
            string inicio, fim;
            prepararIntervalo(DadoInicial, DadoFinal, TipoDownload, out inicio, out fim);
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ArquivoMFD(NomeArquivo, inicio, fim, TipoDownload, Usuario, 1, ChavePublica, ChavePrivada, UnicoArquivo ? 1 : 0));
        }

        public void GerarArquivoAtoCotepe1704(string arquivoOrigem, string arquivoDestino, string dadoInicial, string dadoFinal, string tipoDownload, string usuario, TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
        {
            // MF maps to 1 and any other type to 2; the single-file flag becomes 1 or 0.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_ArquivoMFDPath(arquivoOrigem, arquivoDestino, dadoInicial, dadoFinal, tipoDownload, usuario,
                tipoArquivo == TipoArquivoFiscal.MF ? 1 : 2, chavePublica, chavePrivada, unicoArquivo ? 1 : 0));
        }

        public void GerarArquivoMFBinario(GeracaoArquivoMFBinario geracaoArquivoMFBinario)
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DownloadMF(geracaoArquivoMFBinario.ArquivoDestino));
        }

        public void GerarArquivoMFTexto(GeracaoArquivoMFTexto geracaoArquivoMFTexto)
        {
            // The destination is the source path with a .txt extension (mf.bin becomes mf.txt),
            // with download type "D", dates and user "1".
            GerarArquivoAtoCotepe1704(geracaoArquivoMFTexto.ArquivoBinarioOrigem, Path.ChangeExtension(geracaoArquivoMFTexto.ArquivoBinarioOrigem, ".txt"),
                geracaoArquivoMFTexto.DataInicial.ToString("dd/MM/yyyy"), geracaoArquivoMFTexto.DataFinal.ToString("dd/MM/yyyy"), "D", "1",
                TipoArquivoFiscal.MF, geracaoArquivoMFTexto.ChavePublica, geracaoArquivoMFTexto.ChavePrivada, geracaoArquivoMFTexto.ArquivoUnico);
        }

        public void GerarArquivoMFDBinario(GeracaoArquivoMFDBinario geracaoArquivoMFDBinario)
        {
            // Type "1" selects a date range, sent as dd/MM/yyyy.
            RealizarDownloadMFD(geracaoArquivoMFDBinario.ArquivoDestino, "1", geracaoArquivoMFDBinario.DataInicial.ToString("dd/MM/yyyy"),
                geracaoArquivoMFDBinario.DataFinal.ToString("dd/MM/yyyy"), geracaoArquivoMFDBinario.NumeroUsuarioECF.ToString());
        }

        public void GerarArquivoMFDTexto(GeracaoArquivoMFDTexto geracaoArquivoMFDTexto)
        {
            // Same conversion as GerarArquivoMFTexto, with the MFD type and the ECF user number
            // taken from the request.
            GerarArquivoAtoCotepe1704(geracaoArquivoMFDTexto.ArquivoBinarioOrigem, Path.ChangeExtension(geracaoArquivoMFDTexto.ArquivoBinarioOrigem, ".txt"),
                geracaoArquivoMFDTexto.DataInicial.ToString("dd/MM/yyyy"), geracaoArquivoMFDTexto.DataFinal.ToString("dd/MM/yyyy"), "D", geracaoArquivoMFDTexto.NumeroUsuarioECF.ToString(),
                TipoArquivoFiscal.MFD, geracaoArquivoMFDTexto.ChavePublica, geracaoArquivoMFDTexto.ChavePrivada, geracaoArquivoMFDTexto.ArquivoUnico);
        }

        /// <summary>
        /// Tipo de download "1" = intervalo de datas, "2" = intervalo de COO.
        /// </summary>
        public void RealizarDownloadMFD(string Arquivo, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_DownloadMFD(Arquivo, TipoDownload, DadoInicial, DadoFinal, Usuario));
        }

        public void EfetuarDownloadMFD(DownloadMFDData dados)
        {
            // Date range, sent as dd/MM/yyyy.
            RealizarDownloadMFD(dados.Path, "1", dados.Inicial.ToString("dd/MM/yyyy"), dados.Final.ToString("dd/MM/yyyy"), dados.Usuario.ToString());
        }

        public void EfetuarDownloadMFD(DownloadMFDCOO dados)
        {
            // COO range, sent as six digits each.
            RealizarDownloadMFD(dados.Path, "2", dados.Inicial.ToString("000000"), dados.Final.ToString("000000"), dados.Usuario.ToString());
        }

        public void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            // All arguments are forwarded unchanged to the DLL's formatting command.
            ControleECF.UltimoRetornoECF = BEMATECH.AnalisarRetornoECF(BEMATECH.Bematech_FI_FormatoDadosMFD(ArquivoOrigem, ArquivoDestino, FormatoDados, TipoDownload, DadoInicial, DadoFinal, Usuario));
        }

        #endregion
    }
}
