using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.IO;
using System.Globalization;
using Melnorel.RenlaZa.ECF.API;
using System.Threading;

namespace Melnorel.RenlaZa.ECF
{
    /// <summary>
    /// Classe que implementa a funcionalidade de comunicação com
    /// ECFs produzidos pela Epson.
    /// </summary>
    public class Epson : IECF
    {
        #region Propriedades

        #region NecessitaCadastroFormasPagamento
        /// <summary>
        /// Propriedade que verifica se o equipamento ECF necessita que formas
        /// de pagamento devem ser previamente cadastradas no equipamento.
        /// </summary>
        public bool NecessitaCadastroFormasPagamento
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region Variáveis

        private string pastaGeracaoArquivos = Util.PastaArquivosFiscais;
        private string nomeArquivoMFD = "MFD.bin";
        private string nomeArquivoMF = "MF.bin";
        private TimeSpan diferencaEntreRelogiosCPUeECF = TimeSpan.MinValue;
        private DateTime dataHoraCPUUltimaAberturaDocumento = DateTime.MinValue;
        private Dictionary<int, string> formasPagamento;
        private List<TotalizadorNaoFiscal> totalizadoresNaoFiscais = null;
        private List<TipoRelatorioGerencial> tiposRelatoriosGerenciais = null;
        #endregion

        #region LimiteQuantidadeTotalizadoresNaoFiscais
        /// <summary>
        /// Propriedade que verifica a quantidade máxima de totalizadores não fiscais
        /// que o ECF suporta.
        /// </summary>
        public int LimiteQuantidadeTotalizadoresNaoFiscais
        {
            get
            {
                return 20;
            }
        }
        #endregion

        #region LimiteQuantidadeTiposRelatoriosGerenciais
        /// <summary>
        /// Propriedade que armazena a quantidade máxima de tipos de relatórios
        /// gerenciais suportados pela ECF.
        /// </summary>
        public int LimiteQuantidadeTiposRelatoriosGerenciais
        {
            get
            {
                return 20;
            }
        }
        #endregion
        #endregion

        #region VerificarEstadoImpressora
        /// <summary>
        /// Método que verifica o estado atual da impressora.
        /// </summary>
        public void VerificarEstadoImpressora(VerificacaoEstadoImpressora dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(0);
        }
        #endregion

        #region VerificarDocumentoAberto
        /// <summary>
        /// Método que verifica qual tipo de documento está aberto no ECF.
        /// </summary>
        public TipoDocumentoECF? VerificarDocumentoAberto()
        {
            //Inicializando com um valor que ve o que se retornará por padrão
            TipoDocumentoECF? retVerificarDocumentoAberto = TipoDocumentoECF.Nenhum;
            //Criando um campo que será liberado para a função
            string erro_EstadoCumpom = new string(' ', 56);

            //Chamando a função que preenche o campo criado
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Estado_Cupom(ref erro_EstadoCumpom));
            //Declarando um valor numérico que será usado no switch
            int switchVerificarDocumentoAberto = 0;
            Int32.TryParse(erro_EstadoCumpom.Substring(0, 2), out switchVerificarDocumentoAberto);

            switch (switchVerificarDocumentoAberto)
            {
                //Se o valor for 1, indica que o documento é um CupomFiscal.
                case 1:
                    retVerificarDocumentoAberto = TipoDocumentoECF.CupomFiscal;
                    break;
                //Se o valor for 2, indica que o documento é um Comprovante de Credito ou Debito.
                case 2:
                    retVerificarDocumentoAberto = TipoDocumentoECF.ComprovanteCreditoDebito;
                    break;
                //Se o valor for 4, indica que o documento é um Relatório Gerencial.
                case 4:
                    retVerificarDocumentoAberto = TipoDocumentoECF.RelatorioGerencial;
                    break;
                //Se o valor for 5, indica que o documento é um Comprovante de Operações não Fiscais.
                case 5:
                    retVerificarDocumentoAberto = TipoDocumentoECF.ComprovanteOperacaoNaoFiscal;
                    break;
                //Em caso padrão, limpa o valor dentro da variável e retorna Nenhum Elemento.
                default:
                    retVerificarDocumentoAberto = TipoDocumentoECF.Nenhum;
                    break;
            }
            return retVerificarDocumentoAberto;
        }
        #endregion

        #region LerDadosUltimaReducaoZ
        /// <summary>
        /// Método para leitura dos dados da última redução Z.
        /// </summary>
        public ReducaoZ LerDadosUltimaReducaoZ()
        {
            // The DLL fills this buffer in place, so it is pre-sized to 1167 characters. Every
            // Substring offset below assumes that full length; the last field read starts at 1159
            // and takes 8 characters, which ends exactly at 1167.
            string dadosRZ = new string(' ', 1167);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Dados_Ultima_RZ(ref dadosRZ));
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                return null;

            Util.GerarLog(TiposLog.ECF,
                "Dados da Redução Z: " + dadosRZ);

            ReducaoZ rzObtida = new ReducaoZ();

            // The Z counter sits at characters 26 to 31. Zero or less means no Z report is
            // recorded, so an empty ReducaoZ with default values is returned and nothing else is
            // parsed.
            Int16 contadorReducaoZ = Util.ToInt16(dadosRZ.Substring(26, 6));
            if (contadorReducaoZ <= 0)
                return rzObtida;

            rzObtida.ContadorReducaoZ = contadorReducaoZ;

            // Emission date is at characters 0 to 7 (ddMMyyyy) and time at 8 to 13 (HHmmss). The
            // helper falls back to the CPU clock when they don't parse.
            rzObtida.DataHoraEmissao = this.ObterDataHoraUltimaReducaoZ(dadosRZ.Substring(0, 8), dadosRZ.Substring(8, 6));
            rzObtida.ContadorReinicioOperacao = Util.ToInt16(dadosRZ.Substring(32, 6));
            rzObtida.ContadorOrdemOperacao = Util.ToInt32(dadosRZ.Substring(20, 6));
            rzObtida.ContadorCupomFiscal = Util.ToInt32(dadosRZ.Substring(62, 6));
            // Amounts in this buffer are integer cents as text. Dividing by 100 and rounding gives
            // reais, e.g. "000000000000012345" becomes 123.45.
            rzObtida.TotalGeral = Math.Round(Util.ToDouble(dadosRZ.Substring(86, 18)) / 100, 2);

            DateTime dtMovimento;
            // Movement date is at characters 1159 to 1166. When it doesn't parse, the emission
            // date is used and the raw text is logged.
            if (!DateTime.TryParseExact(
                    dadosRZ.Substring(1159, 8),
                    "ddMMyyyy",
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.NoCurrentDateDefault,
                    out dtMovimento))
            {
                dtMovimento = rzObtida.DataHoraEmissao.Date;
                Util.GerarLog(TiposLog.ECF,
                    "Assumindo data de emissão da RZ como data de movimento. Data Mov. retornada pelo ECF: " + dadosRZ.Substring(1159, 8));
            }
            rzObtida.DataMovimento = dtMovimento;

            double valorTotalizadorNaoFiscalGerado = 0;

            //Totalizadores NAO fiscais e contadores não fiscais
            string totalizadoresNaoFiscaisESeusRespectivosContadores = dadosRZ.Substring(817, 340);
            string valoresTotalizadoresNaoFiscais = string.Empty;
            string contadoresTotalizadoresNaoFiscais = string.Empty;
            // The groups are split into two concatenated strings, so the totalizer with ECF index
            // n is found at (n-1)*13 in the values and at (n-1)*4 in the counters. For index 3
            // that means value offset 26 and counter offset 8.
            for (int i = 0; i <= 19; i++)
            {
                string grupoDadosTotalizadorNaoFiscal = totalizadoresNaoFiscaisESeusRespectivosContadores.Substring(0, 17);
                totalizadoresNaoFiscaisESeusRespectivosContadores = totalizadoresNaoFiscaisESeusRespectivosContadores.Remove(0, 17);

                valoresTotalizadoresNaoFiscais += grupoDadosTotalizadorNaoFiscal.Substring(0, 13);
                grupoDadosTotalizadorNaoFiscal = grupoDadosTotalizadorNaoFiscal.Remove(0, 13);
                contadoresTotalizadoresNaoFiscais += grupoDadosTotalizadorNaoFiscal;
            }

            // Turning zeros into spaces and trimming leaves text only if some digit is nonzero.
            // When every value is zero, the extra table read from the printer is skipped.
            if (valoresTotalizadoresNaoFiscais.Replace('0', ' ').Trim().Length > 0)
            {
                List<TotalizadorNFReducaoZ> totalizadoresNaoFiscaisComDescricao = this.LerTotalizadoresNaoFiscais();

                // If the non-fiscal table can't be read, the whole Z reading is abandoned and null
                // is returned.
                if (totalizadoresNaoFiscaisComDescricao == null)
                    return null;

                foreach (TotalizadorNFReducaoZ totalizadorNaoFiscal in totalizadoresNaoFiscaisComDescricao)
                {
                    // IndiceECF is 1-based and positional, so it lines up with the group order in
                    // the Z buffer.
                    int posicao = (totalizadorNaoFiscal.IndiceECF - 1) * 13;
                    if (valoresTotalizadoresNaoFiscais.Length >= (posicao + 13))
                    {
                        totalizadorNaoFiscal.TotalOperacoes = Math.Round(Util.ToDouble(
                            valoresTotalizadoresNaoFiscais.Substring(posicao, 13)) / 100, 2);

                        // Only totalizers with a nonzero amount get a counter, are linked to the Z
                        // report and count toward the non-fiscal sum.
                        if (totalizadorNaoFiscal.TotalOperacoes != 0)
                        {
                            posicao = (totalizadorNaoFiscal.IndiceECF - 1) * 4;
                            if (contadoresTotalizadoresNaoFiscais.Length >= (posicao + 4))
                            {
                                totalizadorNaoFiscal.ContadorOperacoes = Util.ToInt32
                                    (contadoresTotalizadoresNaoFiscais.Substring(posicao, 4));
                                totalizadorNaoFiscal.ReducaoZ = rzObtida;
                                rzObtida.TotalizadoresNF.Add(totalizadorNaoFiscal);

                                // The running sum is rounded at every step so it stays at two
                                // decimals.
                                valorTotalizadorNaoFiscalGerado = Math.Round(valorTotalizadorNaoFiscalGerado + totalizadorNaoFiscal.TotalOperacoes, 2);
                            }
                        }
                    }
                }
            }

            #region Totalizadores parciais fiscais (antes do número de usuário)
            //Todos os códigos dos totalizadores parciais que podem ser retornados nesta função:
            //  I1 a I7, F1 a F7, N1 a N6, X, .
            string codigosDosTotalizadoresParciaisComPercentual = dadosRZ.Substring(257, 120);

            List<string> totalizadoresParciaisTributadosEIsentos = new List<string>();
            int quantidadeTotalizadoresParciaisFiscaisTributadosTipoImposto = 0;
            double valorTemp;
            for (int i = 0; i <= 23; i++)
            {
                if (codigosDosTotalizadoresParciaisComPercentual.Length >= 5)
                {
                    string grupo = codigosDosTotalizadoresParciaisComPercentual.Substring(0, 5);
                    if (!Util.IsNullOrEmpty(grupo.Trim()))
                        totalizadoresParciaisTributadosEIsentos.Add(grupo);

                    codigosDosTotalizadoresParciaisComPercentual = codigosDosTotalizadoresParciaisComPercentual.Remove(0, 5);

                    // Groups starting with T or S, in either case, each have one 17-character
                    // field in the block at offset 383. This count is used to skip past those
                    // fields.
                    if (grupo.ToLower().StartsWith("t") || grupo.ToLower().StartsWith("s"))
                        quantidadeTotalizadoresParciaisFiscaisTributadosTipoImposto++;
                }
            }

            // Each fixed field below is 17 digits of cents at a known offset. A field is added
            // only when its value is greater than zero.
            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(206, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosICMS,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(223, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalCancelamentosISSQN,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(104, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosICMS,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(121, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalDescontosISSQN,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(155, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosICMS,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(172, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalAcrescimosISSQN,
                    ValorTotalizador = valorTemp
                });
            #endregion

            // The F, I, N, FS, IS and NS fields come after one 17-character field per taxed group.
            // For example, with 2 taxed groups they start at 383 + 34 = 417 and span 6 x 17 = 102
            // characters.
            string totalizadoresFiscaisTributados = dadosRZ.Substring(383 + (quantidadeTotalizadoresParciaisFiscaisTributadosTipoImposto * 17), 102);

            //Totalizadores fiscais: F, I, N, FS, IS e NS
            valorTemp = Math.Round(Util.ToDouble(totalizadoresFiscaisTributados.Substring(0, 17)) / 100, 2);
            // Each Remove drops the field just read, so the next Substring(0, 17) reaches the
            // following totalizer in the order F, I, N, FS, IS, NS.
            string tattsI = totalizadoresFiscaisTributados.Remove(0, 17);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS,
                    ValorTotalizador = valorTemp
                });
            valorTemp = Math.Round(Util.ToDouble(tattsI.Substring(0, 17)) / 100, 2);
            string tattsN = tattsI.Remove(0, 17);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoICMS,
                    ValorTotalizador = valorTemp
                });
            valorTemp = Math.Round(Util.ToDouble(tattsN.Substring(0, 17)) / 100, 2);
            string tattsFS = tattsN.Remove(0, 17);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS,
                    ValorTotalizador = valorTemp
                });
            valorTemp = Math.Round(Util.ToDouble(tattsFS.Substring(0, 17)) / 100, 2);
            string tattsIS = tattsFS.Remove(0, 17);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaISSQN,
                    ValorTotalizador = valorTemp
                });
            valorTemp = Math.Round(Util.ToDouble(tattsIS.Substring(0, 17)) / 100, 2);
            string tattsNS = tattsIS.Remove(0, 17);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoISSQN,
                    ValorTotalizador = valorTemp
                });
            valorTemp = Math.Round(Util.ToDouble(tattsNS.Substring(0, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteISSQN,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(138, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.ValoresCancelamentoItemInternoICMS,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(189, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.ValoresDescontoItemInternoICMS,
                    ValorTotalizador = valorTemp
                });

            valorTemp = Math.Round(Util.ToDouble(dadosRZ.Substring(240, 17)) / 100, 2);
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.ValoresAcrescimoItemInternoICMS,
                    ValorTotalizador = valorTemp
                });

            //Valor total das operações não fiscais:
            valorTemp = valorTotalizadorNaoFiscalGerado;
            if (valorTemp > 0)
                rzObtida.TotalizadoresParciais.Add(new TotalizadorParcialReducaoZ()
                {
                    ReducaoZ = rzObtida,
                    TipoTotalizador = TiposTotalizadorParcialReducaoZ.TotalOperacoesNaoFiscais,
                    ValorTotalizador = valorTemp
                });


            #region Totalizadores Parciais Fiscais Tributados
            // This reads 24 fields of 17 characters from offset 383, which is 408 characters in
            // total. They are in the same order as the codes collected above.
            string totalizadoresFiscaisTributadosAposUsuario = dadosRZ.Substring(383, 17 * 24);

            List<string> totalizadoresFiscaisTributados2 = new List<string>();
            for (int j = 0; j <= 23; j++)
            {
                // The trimmed-length check ends the split once only blanks remain, so the list can
                // hold fewer than 24 entries.
                if (totalizadoresFiscaisTributadosAposUsuario.Trim().Length >= 17)
                {
                    string valorFiscalTributado = totalizadoresFiscaisTributadosAposUsuario.Substring(0, 17);
                    totalizadoresFiscaisTributados2.Add(valorFiscalTributado);
                    totalizadoresFiscaisTributadosAposUsuario = totalizadoresFiscaisTributadosAposUsuario.Remove(0, 17);
                }
            }

            //Pega os Totalizadores Parciais Fiscais Tributados que vieram antes do campo número do usuário e seu valor.
            int contTotFiscal = 0;
            foreach (string codigoTotalizadorTributado in totalizadoresParciaisTributadosEIsentos)
            {
                // Codes and values are paired by position. The code list holds only non-blank
                // groups, so its count also drives how many values are consumed.
                double valorDoTotalizadorFiscal = Util.ToDouble(totalizadoresFiscaisTributados2[contTotFiscal]) / 100;
                contTotFiscal++;
                if (valorDoTotalizadorFiscal > 0)
                {
                    TotalizadorParcialReducaoZ totalizadorTributado = new TotalizadorParcialReducaoZ();
                    // Characters 1 to 4 of the code are the rate in hundredths, e.g. "T1800" gives
                    // 18.00.
                    totalizadorTributado.Percentual = Util.ToDouble(codigoTotalizadorTributado.Substring(1, 4)) / 100;
                    // The index is taken after the increment, so it is 1-based.
                    totalizadorTributado.IndiceECF = (short)(contTotFiscal);

                    totalizadorTributado.ReducaoZ = rzObtida;
                    totalizadorTributado.BaseCalculo = valorDoTotalizadorFiscal;
                    // The tax is the base times the rate, truncated to whole cents. For example,
                    // base 10.05 at 18.00 gives 180.9, which truncates to 180 and becomes 1.80.
                    totalizadorTributado.ValorTotalizador = Math.Truncate((valorDoTotalizadorFiscal * totalizadorTributado.Percentual)) / 100;

                    // Only S (ISS) and T (ICMS) codes become tax totalizers. Any other letter is
                    // skipped without being added.
                    if (codigoTotalizadorTributado.ToUpper().StartsWith("S"))
                        totalizadorTributado.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoISSQN;
                    else
                        if (codigoTotalizadorTributado.ToUpper().StartsWith("T"))
                            totalizadorTributado.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoICMS;
                        else
                            continue;

                    totalizadorTributado.ReducaoZ = rzObtida;
                    rzObtida.TotalizadoresParciais.Add(totalizadorTributado);
                }
            }
            #endregion

            //Preenche as propriedades do objeto de redução Z geradas pela DLL:
            rzObtida.NumeroECF = ControleECF.DadosECF.NumeroECF;
            rzObtida.VersaoFirmwareECF = ControleECF.DadosECF.VersaoFirmware;
            rzObtida.DataHoraGravacaoFirmware = ControleECF.DadosECF.DataHoraGravacaoFirmware;
            rzObtida.DataHoraGravacaoUsuario = ControleECF.DadosECF.DataHoraGravacaoUsuario;
            rzObtida.ECF = ControleECF.DadosECF;
            rzObtida.NumeroUsuarioECF = ControleECF.DadosECF.NumeroUsuario;
            rzObtida.DadosLeituraECF = dadosRZ;

            // Recording dates are read from the printer only while the cached value is still
            // MinValue. The result is stored back into ControleECF.DadosECF so later readings
            // reuse it.
            if (ControleECF.DadosECF.DataHoraGravacaoUsuario == DateTime.MinValue)
            {
                LeituraDataHoraGravacaoUsuario leituraDHGU = new LeituraDataHoraGravacaoUsuario();
                if (ControleECF.Realizar(leituraDHGU).SucessoComando)
                    ControleECF.DadosECF.DataHoraGravacaoUsuario = leituraDHGU.Resultado != null ? (DateTime)leituraDHGU.Resultado : DateTime.MinValue;
            }

            if (ControleECF.DadosECF.DataHoraGravacaoFirmware == DateTime.MinValue)
            {
                LeituraDataHoraGravacaoFirmware leituraDHGF = new LeituraDataHoraGravacaoFirmware();
                if (ControleECF.Realizar(leituraDHGF).SucessoComando)
                    ControleECF.DadosECF.DataHoraGravacaoFirmware = leituraDHGF.Resultado != null ? (DateTime)leituraDHGF.Resultado : DateTime.MinValue;
            }

            // These are copied again because the reads above may have just filled dates that were
            // MinValue when first assigned.
            rzObtida.DataHoraGravacaoUsuario = ControleECF.DadosECF.DataHoraGravacaoUsuario;
            rzObtida.DataHoraGravacaoFirmware = ControleECF.DadosECF.DataHoraGravacaoFirmware;

            #region Número de redução Z restantes:
            // The journey data is a 67-character buffer. The count of remaining Z reports is at
            // characters 46 to 51.
            string dadosJornada = new string(' ', 67);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Dados_Jornada(ref dadosJornada));

            if (!ControleECF.UltimoRetornoECF.SucessoComando)
            {
                Util.GerarLog(TiposLog.ECF, "ERRO na leitura de dados da jornada: " + (ControleECF.UltimoRetornoECF.RetornoDetalhadoECF ?? "NULL"));
                // A failed journey read discards the Z data already parsed and returns null.
                return null;
            }

            // The length check keeps Substring(46, 6) from throwing if the DLL shortened the
            // buffer.
            if (dadosJornada.Length >= 51)
                rzObtida.NumeroReducoesRestantes = Util.ToInt16(dadosJornada.Substring(46, 6));
            #endregion

            return rzObtida;
        }

        List<TotalizadorNFReducaoZ> LerTotalizadoresNaoFiscais()
        {
            // The non-fiscal table is 681 characters in 34-character records, which makes 20 full
            // records (680 characters).
            string auxiliarImpressora = new string(' ', 681);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Tabela_NaoFiscais(ref auxiliarImpressora));

            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                return null;

            int indiceTotalizador = 0;
            int countLace = auxiliarImpressora.Length / 34;

            List<string> vetorPseudoMatrix = new List<string>();
            // The loop runs one extra time, and the length guard stops it from reading a partial
            // record.
            for (int i = 0; i <= countLace; i++)
            {
                if (auxiliarImpressora.Length >= 34)
                {
                    vetorPseudoMatrix.Add(auxiliarImpressora.Substring(0, 34));
                    auxiliarImpressora = auxiliarImpressora.Remove(0, 34);
                }
            }

            List<TotalizadorNFReducaoZ> totalizadoresNaoFiscais = new List<TotalizadorNFReducaoZ>();
            foreach (string dado in vetorPseudoMatrix)
            {
                // Indices are assigned by position, blank rows included, so they match the
                // printer's totalizer numbering used by the Z buffer.
                indiceTotalizador++;
                TotalizadorNFReducaoZ totalizadorNaoFiscal = new TotalizadorNFReducaoZ();
                totalizadorNaoFiscal.IndiceECF = indiceTotalizador;
                // The description is characters 2 to 16 of each record.
                totalizadorNaoFiscal.Descricao = dado.Substring(2, 15).Trim();
                totalizadoresNaoFiscais.Add(totalizadorNaoFiscal);
            }

            return totalizadoresNaoFiscais;
        }

        #region ObterDataHoraUltimaReducaoZ
        /// <summary>
        /// Returns the CPU's current time when the printer's date and time don't parse, so the
        /// caller always gets a usable value.
        /// </summary>
        DateTime ObterDataHoraUltimaReducaoZ(string data, string hora)
        {
            DateTime retObterDataHoraUltimaReducaoZ = DateTime.Now;

            if (!DateTime.TryParseExact(data + hora, "ddMMyyyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out retObterDataHoraUltimaReducaoZ))
                retObterDataHoraUltimaReducaoZ = DateTime.Now;
            return retObterDataHoraUltimaReducaoZ;
        }
        #endregion

        #region LerTotalizadoresParciaisTributados
        /// <summary>
        /// Método para leitura dos totalizadores parciais tributados.
        /// </summary>
        public List<TotalizadorParcialReducaoZ> LerTotalizadoresParciaisTributados()
        {
            try
            {
                List<TotalizadorParcialReducaoZ> retLerTotalizadoresParciaisTributados = new List<TotalizadorParcialReducaoZ>();
                // The rate table comes as 23-character records: a 2-character code, 4 digits of
                // rate and 17 digits of cents.
                string erro_TabelaAliquotasCupom = new string(' ', 553);
                string erro_TotalICMSCupom = new string(' ', 18);
                string erro_TotalISSCupom = new string(' ', 18);
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Obter_Tabela_Aliquotas_Cupom(ref erro_TabelaAliquotasCupom, ref erro_TotalICMSCupom, ref erro_TotalISSCupom));
                Util.GerarLog(TiposLog.ECF, "Tributos cupom..: " + erro_TabelaAliquotasCupom);
                Util.GerarLog(TiposLog.ECF, "Total ICMS cupom: " + erro_TotalICMSCupom);
                Util.GerarLog(TiposLog.ECF, "Total ISS cupom.: " + erro_TotalISSCupom);
                
                // On failure an empty list is returned instead of null, after the raw buffers have
                // been logged.
                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return new List<TotalizadorParcialReducaoZ>();

                // NUL characters from the DLL are turned into spaces before trimming so they don't
                // count toward the record length.
                erro_TabelaAliquotasCupom = erro_TabelaAliquotasCupom.Replace('\0', ' ').Trim();

                //Valores tributados
                int countLace = erro_TabelaAliquotasCupom.Length / 23;
                for (int i = 0; i < countLace; i++)
                {
                    string campoAuxiliar = erro_TabelaAliquotasCupom.Substring(0, 23);
                    erro_TabelaAliquotasCupom = erro_TabelaAliquotasCupom.Remove(0, 23);

                    // Blank records are skipped, but the loop counter still advances, so ECF
                    // indices stay positional.
                    if (Util.IsNullOrEmpty(campoAuxiliar.Trim()))
                        continue;

                    string tipoAliquota = campoAuxiliar.Substring(0, 2);        //se for número é t seguido pela aliquota, se não for número é isento ou não incidente ou substituição
                    double valorTributado = Math.Round(Util.ToDouble(campoAuxiliar.Substring(6, 17)) / 100, 2);
                    TotalizadorParcialReducaoZ totalizadorEpson = new TotalizadorParcialReducaoZ();
                    totalizadorEpson.BaseCalculo = valorTributado;
                    // Two-letter codes are matched after trimming, so "I " and "I" are both
                    // treated as exempt ICMS.
                    switch (tipoAliquota.ToUpper().Trim())
                    {
                        case "I":
                            totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoICMS;
                            break;
                        case "F":
                            totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaICMS;
                            break;
                        case "N":
                            totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteICMS;
                            break;
                        case "FS":
                            totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.SubstituicaoTributariaISSQN;
                            break;
                        case "IS":
                            totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.IsentoISSQN;
                            break;
                        case "NS":
                            totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.NaoIncidenteISSQN;
                            break;
                        // Anything not listed is a taxed rate. A leading S means ISS and any other
                        // letter means ICMS.
                        default:
                            double percentualAliquota = Math.Round(Util.ToDouble(campoAuxiliar.Substring(2, 4)) / 100, 2);
                            // The index is the 1-based record position, blank records included.
                            totalizadorEpson.IndiceECF = (short)(i + 1);
                            totalizadorEpson.Percentual = percentualAliquota;
                            if (tipoAliquota.Substring(0, 1).ToUpper().Trim() == "S") //se for preenche como ISS, senão ICMS
                                totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoISSQN;
                            else
                                totalizadorEpson.TipoTotalizador = TiposTotalizadorParcialReducaoZ.TributadoICMS;
                            break;
                    }
                    retLerTotalizadoresParciaisTributados.Add(totalizadorEpson);
                }

                return retLerTotalizadoresParciaisTributados;
            }
            catch (Exception ex)
            {
                throw new ECFException<LeituraAliquotas>(ex.Message, ex);
            }
        }
        #endregion
        #endregion

        #region AbrirCupom
        /// <summary>
        /// Método que executa abertura de cupom.
        /// </summary>
        public void AbrirCupom(AberturaCupom dados)
        {
            // This stays MinValue when an exception is thrown before the call, which keeps the
            // last opening time from being overwritten.
            DateTime dataHoraCPUAntesAbertura = DateTime.MinValue;

            try
            {
                string cpfCliente = dados.CPFCliente;
                string nomeCliente = dados.NomeCliente;
                string enderecoCompleto = string.Empty;
                string enderecoComplementarCliente = string.Empty;

                // Addresses longer than 40 characters are split. The first 40 go in the first
                // address field, and the rest, capped at 39, go in the complement.
                if (dados.EnderecoCliente != null && dados.EnderecoCliente.Length > 40)
                {
                    enderecoCompleto = dados.EnderecoCliente.SubstringEx(40);
                    enderecoComplementarCliente = dados.EnderecoCliente.Substring(40);

                    if (enderecoComplementarCliente.Length > 39)
                        enderecoComplementarCliente = enderecoComplementarCliente.Substring(0, 39);
                }
                else
                    enderecoCompleto = dados.EnderecoCliente;

                // Without a CPF no customer data is sent at all, even if a name or address was
                // given.
                if (cpfCliente.IsNullOrTrimEmpty())
                {
                    cpfCliente = string.Empty;
                    nomeCliente = string.Empty;
                    enderecoCompleto = string.Empty;
                    enderecoComplementarCliente = string.Empty;
                }
                else
                {
                    // The DLL receives empty strings instead of null for missing fields.
                    if (nomeCliente == null)
                        nomeCliente = string.Empty;
                    if (enderecoCompleto == null)
                        enderecoCompleto = string.Empty;
                    if (enderecoComplementarCliente == null)
                        enderecoComplementarCliente = string.Empty;
                }

                // CPF is cut to 20 characters and name to 30.
                int retornoAbertura = API.EPSON.EPSON_Fiscal_Abrir_Cupom(
                    cpfCliente.SubstringEx(20),
                    nomeCliente.SubstringEx(30),
                    enderecoCompleto, enderecoComplementarCliente, 2);
                // The CPU time is captured right after the call returns. It is later combined with
                // the clock difference to estimate the printer's opening time.
                dataHoraCPUAntesAbertura = DateTime.Now;
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(retornoAbertura);

                // A failed return may still leave a receipt open, e.g. when one was already open.
                // In that case the command is treated as successful.
                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                {
                    // VerificarDocumentoAberto replaces UltimoRetornoECF, so the original failure
                    // is saved here and put back when no receipt is open.
                    RetornoECF retAux = ControleECF.UltimoRetornoECF;

                    if (VerificarDocumentoAberto() == TipoDocumentoECF.CupomFiscal)
                        ControleECF.UltimoRetornoECF.SucessoComando = true;
                    else
                        ControleECF.UltimoRetornoECF = retAux;
                }
            }
            catch (Exception ex)
            {
                throw new ECFException<AberturaCupom>(ex.Message, ex);
            }

            // The opening time is recorded only on success, so a failed attempt keeps the previous
            // value.
            if (ControleECF.UltimoRetornoECF.SucessoComando && dataHoraCPUAntesAbertura > DateTime.MinValue)
            {
                this.dataHoraCPUUltimaAberturaDocumento = dataHoraCPUAntesAbertura;
            }
        }
        #endregion

        #region CodigosCaracteresEspeciaisUsadosFormatacaoTexto
        /// <summary>
        /// Lista dos códigos de caracteres especiais que são usados para
        /// o controle de formatação de texto.
        /// </summary>
        public List<int> CodigosCaracteresEspeciaisUsadosFormatacaoTexto
        {
            get
            {
                return new List<int>();
            }
        }
        #endregion

        #region CancelarCupom
        /// <summary>
        /// Método que executa cancelamento de cupom.
        /// O Cupom que será cancelado é o último cupom que foi aberto no ECF.
        /// </summary>
        public void CancelarCupom(CancelamentoCupom dados)
        {
            try
            {
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Fiscal_Cancelar_Cupom());
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoCupom>(ex.Message, ex);
            }
        }
        #endregion

        #region VenderItem
        /// <summary>
        /// Método que executa venda de item. Essa operação é executada
        /// com o cupom fiscal aberto.
        /// </summary>
        public void VenderItem(VendaItem dados)
        {
            try
            {
                // Used when TipoTributacao matches none of the cases below.
                string tributacao = "II";   //por padrão código será tratado como isento
                switch (dados.TipoTributacao)
                {
                    case TipoTributacaoECF.Tributado:
                        tributacao = ObterTributacaoItem(dados.TipoImposto, dados.PercentualAliquota);
                        break;
                    case TipoTributacaoECF.Isento:
                        // Non-taxed codes differ by tax: I, N and F for ICMS; IS, NS and FS for
                        // ISS.
                        tributacao = dados.TipoImposto == TipoImpostoECF.ICMS ? "I" : "IS";
                        break;
                    case TipoTributacaoECF.NaoIncidente:
                        tributacao = dados.TipoImposto == TipoImpostoECF.ICMS ? "N" : "NS";
                        break;
                    case TipoTributacaoECF.SubstituicaoTributaria:
                        tributacao = dados.TipoImposto == TipoImpostoECF.ICMS ? "F" : "FS";
                        break;
                    default:
                        //Não precisa de tratativa
                        break;
                }

                // Price and quantity are sent with 3 implied decimals, e.g. a quantity of 2.5
                // becomes "2500".
                string valorUnitario = (dados.ValorUnitario * 1000).ToString(); //milésimo... 
                string quantidade = (dados.Quantidade * 1000).ToString();   //milésimo... 
                // The discount or surcharge is sent in cents with 2 implied decimals, e.g. 1.5
                // becomes "150".
                string valorAcresDesc = (dados.DescontoAcrescimo * 100).ToString(); //centésimo
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Fiscal_Vender_Item(
                    dados.Codigo.ToString(),       //código
                    dados.Descricao,     //descrição
                    quantidade,        //Quantidade
                    3,          //Número de casas da quantidade
                    dados.UnidadeMedida.PadRight(3),     //Unidade de medida
                    valorUnitario,     //Valor Unitário
                    3,     //Número de casas do valor
                    tributacao,      //Código de tributação
                    1));
                // The item discount is applied only after the sale succeeded and only when there
                // is a value. Its result replaces the sale's result.
                if (ControleECF.UltimoRetornoECF.SucessoComando && dados.DescontoAcrescimo != 0)
                {
                    ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Fiscal_Desconto_Acrescimo_Item(
                        valorAcresDesc, //Valor Desconto Acréscimo
                        2,      //Número decimais desconto
                        dados.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? true : false, //Tipo da operação (Desconto / Acréscimo
                        false));        //TRUE = Mensagem Promocional FALSE = Outro tipo
                }
            }
            catch (Exception ex)
            {
                throw new ECFException<VendaItem>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the code from T (ICMS) or S (ISS) plus a lowercase letter for the rate's 1-based
        /// position among rates of the same tax, ordered by ECF index. Position 2 of ICMS gives "T"
        /// followed by the letter for 2.
        /// </summary>
        string ObterTributacaoItem(TipoImpostoECF tipoImposto, double percentualImposto)
        {
            List<AliquotaECF> aliquotasTipoInformado = ObterAliquotas().Where(a => a.TipoAliquota == tipoImposto).OrderBy(a => a.IndiceECF).ToList();
            int indiceAliquotaInformadaComTipo = 0;
            bool aliquotaEncontrada = false;
            foreach (AliquotaECF aliquota in aliquotasTipoInformado)
            {
                indiceAliquotaInformadaComTipo++;
                // Rates are compared rounded to hundredths, the precision the printer stores.
                if (Math.Round(aliquota.Percentual, 2) == Math.Round(percentualImposto, 2))
                {
                    aliquotaEncontrada = true;
                    break;
                }
            }
            if (!aliquotaEncontrada)
                throw new Exception("Alíquota não programada no ECF: " + percentualImposto.ToString());
            return
                (tipoImposto == TipoImpostoECF.ICMS ? "T" : "S")
            + Util.ConverterCodigoAsciiEmLetraAlfabeto(indiceAliquotaInformadaComTipo).ToLower();
        }
        #endregion
        #region CancelarItem
        /// <summary>
        /// Método que executa cancelamento de item no cupom fiscal aberto.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void CancelarItem(CancelamentoItem dados)
        {
            try
            {
                // The item number is padded to 3 digits, e.g. 7 becomes "007".
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Fiscal_Cancelar_Item(dados.Numero.ToString("000")));
            }
            catch (Exception ex)
            {
                throw new ECFException<CancelamentoItem>(ex.Message, ex);
            }
        }
        #endregion

        #region EmitirLeituraX
        /// <summary>
        /// Método que realiza a emissão da Leitura X.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void EmitirLeituraX()
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_RelatorioFiscal_LeituraX());
        }
        #endregion

        #region EmitirLeituraXSerial
        /// <summary>
        /// Método que salva a Leitura X em arquivo e retorna o caminho do arquivo gerado.
        /// Caso o arquivo não seja gerado, retorna vazio.
        /// </summary>
        public string EmitirLeituraXSerial()
        {
            string pathRetorno = Path.Combine(pastaGeracaoArquivos, "Retorno.txt");

            // The old file is deleted first, so its existence after the call shows this command
            // produced it. Delete errors are ignored.
            if (File.Exists(pathRetorno))
                try { File.Delete(pathRetorno); }
                catch { }

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_RelatorioFiscal_Salvar_LeituraX(pathRetorno));

            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(pathRetorno))
                return pathRetorno;
            else
                return string.Empty;
        }
        #endregion

        #region EmitirReducaoZ
        /// <summary>
        /// Método que realiza a emissão de Redução Z.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void EmitirReducaoZ(EmissaoReducaoZ dados)
        {
            string data = string.Empty;
            string hora = string.Empty;
            // A 4-character buffer that the DLL fills with the day's gross sales. Its value is not
            // used here.
            string auxiliar = new string(' ', 4);
            // With no date given, empty date and time strings are sent.
            if (dados.Data != DateTime.MinValue)
            {
                data = dados.Data.ToString("ddMMyyyy");
                hora = dados.Data.ToString("HHmmss");
            }

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_RelatorioFiscal_RZ(
                data,         //Data requerida no formato DDMMAAAA
                hora,          //Horário requerido no formato HHMMSS
                2,                    //Modo de Impressão: (0 - Sem Impressão / 1 - Impressão Normal) (2 - Somente imprime RZ não imprime RX)
                ref auxiliar    //Ponteiro para a variável que receberá o valor da venda bruta diária
                ));
        }
        #endregion

        #region EmitirLeituraMemoriaFiscal
        /// <summary>
        /// The mode is the emission type plus a print flag. Here it is 1 for complete or 3 for
        /// simplified by date, plus 4 for printing, e.g. complete gives 5.
        /// </summary>
        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorData dados)
        {
            int modoEmissao = dados.Completa ? 1 : 3;
            int modoImpressao = 4;
            string buffer = new string(' ', 1024);
            int tamanhoBuffer = 1024;
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_RelatorioFiscal_Leitura_MF(dados.Inicio.ToString("ddMMyyyy"), dados.Fim.ToString("ddMMyyyy"),
                modoEmissao + modoImpressao, buffer, string.Empty, ref buffer, ref tamanhoBuffer));
        }

        /// <summary>
        /// Same as the date version, but by Z counter: 0 for complete and 2 for simplified, plus 4
        /// for printing. The counters are sent as plain ToString text.
        /// </summary>
        public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ dados)
        {
            int modoEmissao = dados.Completa ? 0 : 2;
            int modoImpressao = 4;
            string buffer = new string(' ', 1024);
            int tamanhoBuffer = 1024;
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_RelatorioFiscal_Leitura_MF(dados.Inicio.ToString(), dados.Fim.ToString(),
                modoEmissao + modoImpressao, buffer, string.Empty, ref buffer, ref tamanhoBuffer));
        }

        /// <summary>
        /// Same as the printed date version with flag 16, which writes to the Retorno.txt file
        /// instead. Complete gives 1 + 16 = 17.
        /// </summary>
        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados)
        {
            string pathRetorno = Path.Combine(pastaGeracaoArquivos, "Retorno.txt");
            // Any old file is deleted first, so the path is returned only when this call created
            // it.
            if (File.Exists(pathRetorno))
                try { File.Delete(pathRetorno); }
                catch { }
            int modoEmissao = dados.Completa ? 1 : 3;
            int modoImpressao = 16;
            string buffer = new string(' ', 1024);
            int tamanhoBuffer = 1024;
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_RelatorioFiscal_Leitura_MF(dados.Inicio.ToString("ddMMyyyy"), dados.Fim.ToString("ddMMyyyy"),
                modoEmissao + modoImpressao, buffer, pathRetorno, ref buffer, ref tamanhoBuffer));
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(pathRetorno))
                return pathRetorno;
            return string.Empty;
        }

        /// <summary>
        /// By Z counter to file: 0 or 2 plus 16. ObterTotalVendaBrutaReducaoZ reads the file this
        /// produces.
        /// </summary>
        public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados)
        {
            string pathRetorno = Path.Combine(pastaGeracaoArquivos, "Retorno.txt");
            if (File.Exists(pathRetorno))
                try { File.Delete(pathRetorno); }
                catch { }
            int modoEmissao = dados.Completa ? 0 : 2;
            int modoImpressao = 16;
            string buffer = new string(' ', 1024);
            int tamanhoBuffer = 1024;
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_RelatorioFiscal_Leitura_MF(dados.Inicio.ToString(), dados.Fim.ToString(),
                modoEmissao + modoImpressao, buffer, pathRetorno, ref buffer, ref tamanhoBuffer));
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(pathRetorno))
                return pathRetorno;
            return string.Empty;
        }
        #endregion

        #region EmitirSuprimento
        /// <summary>
        /// Método que realiza a emissão de suprimento.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void EmitirSuprimento(EmissaoSuprimento dados)
        {
            // The value is sent in cents with 2 implied decimals, e.g. 50.25 becomes "5025".
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Fundo_Troco(
                (dados.Valor * 100).ToString(), 2));
        }
        #endregion

        #region EmitirSangria
        /// <summary>
        /// Método que realiza a emissão de sangria.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void EmitirSangria(EmissaoSangria dados)
        {
            // Same cents scaling as the supply amount above.
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Sangria(
                (dados.Valor * 100).ToString(), 2));
        }
        #endregion

        #region AbrirRelatorioGerencial

        /// <summary>
        /// Método para a abertura de Relatório Gerencial.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void AbrirRelatorioGerencial(AberturaRelatorioGerencial dados)
        {
            int returnAbrirRelatorioGerencial = API.EPSON.EPSON_NaoFiscal_Abrir_Relatorio_Gerencial(dados.IndiceTipoRelatorioGerencial.ToString());
            // The time is taken after the call, as in AbrirCupom, to estimate the report's opening
            // time later.
            DateTime dataHoraCPUAntesAbertura = DateTime.Now;
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(returnAbrirRelatorioGerencial);

            // A report that is already open counts as success. Otherwise the original failure is
            // restored, because the check overwrote UltimoRetornoECF.
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
            {
                RetornoECF retAux = ControleECF.UltimoRetornoECF;

                if (VerificarDocumentoAberto() == TipoDocumentoECF.RelatorioGerencial)
                    ControleECF.UltimoRetornoECF.SucessoComando = true;
                else
                    ControleECF.UltimoRetornoECF = retAux;
            }

            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                this.dataHoraCPUUltimaAberturaDocumento = dataHoraCPUAntesAbertura;
            }
        }
        #endregion

        #region ImprimirEmRelatorioGerencial
        /// <summary>
        /// Método para impressão de uma linha de texto em um relatório gerencial previamente aberto.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void ImprimirEmRelatorioGerencial(ImpressaoEmRelatorioGerencial dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Imprimir_LinhaEX(dados.Texto));
        }
        #endregion


        #region ImprimirEmComprovanteCreditoDebito
        /// <summary>
        /// Método para impressão em um comprovante de crédito ou débito aberto.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void ImprimirEmComprovanteCreditoDebito(ImpressaoComprovanteCreditoDebito dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Imprimir_LinhaEX(dados.Texto));
        }
        #endregion

        #region AbrirComprovanteCreditoDebito
        /// <summary>
        /// Método para abertura de Comprovante de Crédito ou Débito.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dados)
        {
            // The amount is sent in cents, e.g. 10.00 becomes "1000".
            string valorOp = (dados.Valor * 100).ToString();
            int returnAbrirCCD = API.EPSON.EPSON_NaoFiscal_Abrir_CCD(
                dados.DescricaoFormaPagamento,  //Descrição da forma de pagamento que está sendo efetuado
                valorOp,    //Valor total em centavos da forma de pagamento que está sendo efetuado
                2,          //Número de decimais da forma de pagamento
                "1"         //Tipo de OnerUnit das formas do sistema 1- Padrão, 2- Nao Sujeitas, Outras 3 - Arredondamento
            );

            DateTime dataHoraCPUAntesAbertura = DateTime.Now;

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(returnAbrirCCD);

            // As with the other openings, an already-open CCD counts as success and the original
            // failure is restored otherwise.
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
            {
                RetornoECF retAux = ControleECF.UltimoRetornoECF;

                if (VerificarDocumentoAberto() == TipoDocumentoECF.ComprovanteCreditoDebito)
                    ControleECF.UltimoRetornoECF.SucessoComando = true;
                else
                    ControleECF.UltimoRetornoECF = retAux;
            }

            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                this.dataHoraCPUUltimaAberturaDocumento = dataHoraCPUAntesAbertura;
            }
        }
        #endregion

        #region FecharComprovanteCreditoDebito
        /// <summary>
        /// Método para fechamento do comprovante de crédito ou débito aberto.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void FecharComprovanteCreditoDebito(FechamentoComprovanteCreditoDebito dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_NaoFiscal_Fechar_CCD(true));
        }
        #endregion

        #region EstornarUltimoComprovanteCreditoDebito
        /// <summary>
        /// Método que executa estorno de um comprovante de crédito ou débito.
        /// Nota: O método somente funciona caso este comprovante esteja aberto e
        ///       ainda não tenha sido fechado.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void EstornarUltimoComprovanteCreditoDebito(EstornoUltimoComprovanteCreditoDebito dados)
        {
            //Este método não serve para cancelar o último CCD e sim o último ITEM de CCD. Na prática, será necessário cancelar o único item do comprovante.
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Cancelar_CCD(string.Empty, string.Empty, 0,
                string.Empty, dados.CooComprovanteCreditoDebito.ToString("000000")));

            // The CCD is closed only when the item cancel succeeded. The close result replaces the
            // cancel result.
            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Fechar_CCD(true));
            }
        }
        #endregion

        #region EstornarComprovanteCreditoDebitoEspecifico
        /// <summary>
        /// Método que executa estorno de um comprovante de crédito ou débito específico.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void EstornarComprovanteCreditoDebitoEspecifico(EstornoComprovanteCreditoDebitoEspecifico dados)
        {
            // The COO is padded to 6 digits, e.g. 42 becomes "000042".
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Cancelar_CCD(
                string.Empty, string.Empty, 0, string.Empty, dados.CooComprovanteCreditoDebito.ToString("000000")));
            // The close runs only after a successful cancel.
            if (ControleECF.UltimoRetornoECF.SucessoComando)
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Fechar_CCD(true));
        }
        #endregion

        #region FecharRelatorioGerencial
        /// <summary>
        /// Método para fechamento do relatório gerencial aberto.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void FecharRelatorioGerencial(FechamentoRelatorioGerencial dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_NaoFiscal_Fechar_Relatorio_Gerencial(true));
        }
        #endregion

        #region ObterAliquotas
        /// <summary>
        /// Método que obtém as alíquotas cadastradas no ECF.
        /// </summary>
        public List<AliquotaECF> ObterAliquotas()
        {
            try
            {
                List<AliquotaECF> retObterAliquotas = new List<AliquotaECF>();
                // The rate table is 553 characters, which holds 24 records of 23 characters (552).
                string auxTabelaAliquotasImpressora = new string(' ', 553);
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Tabela_Aliquotas(ref auxTabelaAliquotasImpressora));
                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return new List<AliquotaECF>();
                int countLace = auxTabelaAliquotasImpressora.Length / 23;
                for (int i = 0; i < countLace; i++)
                {
                    string campoAuxiliar = auxTabelaAliquotasImpressora.Substring(0, 23);
                    auxTabelaAliquotasImpressora = auxTabelaAliquotasImpressora.Remove(0, 23);

                    // Blank records are skipped, but i still advances, so IndiceECF is the
                    // record's position in the printer table.
                    if (Util.IsNullOrEmpty(campoAuxiliar.Trim()))
                        continue;
                    string tipoAliquota = campoAuxiliar.Substring(0, 1);
                    double percentual = Util.ToDouble(campoAuxiliar.Substring(2, 4)) / 100;
                    // Rates of zero or less are left out, so the list holds only programmed rates.
                    if (percentual <= 0)
                        continue;
                    retObterAliquotas.Add(new AliquotaECF()
                    {
                        IndiceECF = (short)(i + 1),
                        Percentual = percentual,
                        TipoAliquota = tipoAliquota == "T" ? TipoImpostoECF.ICMS : TipoImpostoECF.ISS
                    });
                }
                return retObterAliquotas;
            }
            catch (Exception ex)
            {
                throw new ECFException<LeituraAliquotas>(ex.Message, ex);
            }
        }
        #endregion

        #region AjustarHorarioVerao
        /// <summary>
        /// Método que ativa/desativa o horário de verão
        /// </summary>
        public void AjustarHorarioVerao(AjusteHorarioVerao dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Config_Horario_Verao());
        }
        #endregion

        /// <summary>
        /// Método que obtém as formas de pagamento cadastradas no ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public Dictionary<int, string> ObterFormasPagamento()
        {
            // The cached dictionary is returned without reading the printer again, and the shared
            // return is marked successful so callers checking it carry on.
            if (formasPagamento != null)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return formasPagamento;
            }

            string auxPagamentos = new string(' ', 881);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Tabela_Pagamentos(ref auxPagamentos));

            // A failed read is not cached, so the next call reads the printer again.
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                return new Dictionary<int, string>();

            // The cache holds whatever was parsed, possibly nothing.
            formasPagamento = new Dictionary<int, string>();

            if (ControleECF.UltimoRetornoECF.SucessoComando && !auxPagamentos.IsNullOrTrimEmpty())
            {
                int indice = 0;
                // The payment table is in 44-character records with the description at characters
                // 2 to 16.
                int countLace = auxPagamentos.Length / 44;
                for (int i = 0; i <= countLace; i++)
                {
                    if (auxPagamentos.Length >= 44)
                    {
                        string dados = auxPagamentos.Substring(0, 44);
                        dados = dados.Substring(2, 15);
                        auxPagamentos = auxPagamentos.Remove(0, 44);
                        if (!Util.IsNullOrEmpty(dados.Trim()))
                        {
                            // Keys are 1-based and count only non-blank descriptions.
                            formasPagamento.Add(++indice, dados.Trim());
                        }
                    }
                }
            }

            return formasPagamento;
        }

        /// <summary>
        /// Método que cadastra formas de pagamento no ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void CadastrarFormasPagamento(List<string> nomesFormasPagamento)
        {
            Dictionary<int, string> formasPagamento = this.ObterFormasPagamento();

            // Nothing is registered when the table can't be read or is empty.
            if (!ControleECF.UltimoRetornoECF.SucessoComando || Util.IsNullOrEmpty(formasPagamento))
                return;

            foreach (string nomeForma in nomesFormasPagamento)
            {
                bool formaJaCadastrada = false;

                foreach (string dados in formasPagamento.Values)
                {
                    // Names are compared case-insensitively after trimming, so "Cartao" and "
                    // cartao" count as the same.
                    if (dados.Trim().ToLower() == nomeForma.Trim().ToLower())
                    {
                        formaJaCadastrada = true;
                        break;
                    }
                }

                if (!formaJaCadastrada)
                {
                    string nomeFormaAux = nomeForma.Trim();

                    // The printer takes at most 15 characters, so longer names are cut and
                    // retrimmed.
                    if (nomeFormaAux.Length > 15)
                        nomeFormaAux = nomeFormaAux.Substring(0, 15).Trim();

                    ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Config_Forma_PagamentoEX(
                        true, nomeFormaAux));

                    // Registration stops at the first failure, and earlier additions stay
                    // registered.
                    if (!ControleECF.UltimoRetornoECF.SucessoComando)
                        return;

                    if (this.formasPagamento == null)
                        this.formasPagamento = new Dictionary<int, string>();

                    // The new form gets the next key after the highest one, keeping the cache in
                    // step with the printer without a reread. The cache stores the untrimmed name.
                    this.formasPagamento.Add(this.formasPagamento.Keys.Max() + 1, nomeForma);
                }
            }
        }

        /// <summary>
        /// Método que informa pagamento para o ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void InformarPagamento(InformacaoPagamento dados)
        {
            try
            {
                // The payment is sent in cents with 2 implied decimals.
                string valorPagamento = (dados.Valor * 100).ToString();
                //Já está no sistema a transformação da forma de pagamento no índice informado nas configurações
                //Sendo assim aqui não tem que botar nenhuma transformação, simplesmente traz do cumulativo...
                //Pegando apenas o índice que está configurado no parâmetro no sistema.
                
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Fiscal_Pagamento(
                    dados.IdentificacaoFormaPagamento,  //Descrição da forma de pagamento que está sendo efetuado
                    //Valor total em centavos da forma de pagamento que está sendo efetuado 
                    valorPagamento,       
                    2,    //Número de decimais da forma de pagamento
                    dados.InformacaoAdicional ?? "",
                    ""                                      //Nonde da imagem
                    ));
            }
            catch (Exception ex)
            {
                throw new ECFException<InformacaoPagamento>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Método que inicia processo de fechamento do cupom fiscal aberto.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void IniciarFechamento(InicioFechamento dados)
        {
            try
            {
                //Aplica subtotal somente caso ocorra acréscimo/desconto
                if (dados.ValorAcresDesc == 0)
                    return;

                bool percentual = false;
                bool tipoOperacao = false;
                //Desconto
                if (dados.TipoOperacao == TipoOperacao.Desconto)
                    tipoOperacao = true;

                //Valor
                if (dados.TipoAcrescimoDesconto == TipoAcrescimoDesconto.Valor)
                    percentual = true;

                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Fiscal_Desconto_Acrescimo_Subtotal(
                    (dados.ValorAcresDesc * 100).ToString(),    //Currency Value (Formato bcd)	  Valor em Centavos
                    2,                  //Decimals    Int 2 bytes      Decimal TOTAL
                    tipoOperacao,      //Type of operation	Logic 01 byte      true=DESCONTO false=ACRESCIMO
                    percentual));           //Type of application	Logic 01 byte false=ACRÉS./DESC. SOBRE SUBTOTAL 
                //true =ACRÉS./DESC. DOS ITENS NO SUBTOTAL
            }
            catch (Exception ex)
            {
                throw new ECFException<InicioFechamento>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Método que termina o fechamento do cupom fiscal.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void TerminarFechamento(TerminoFechamento dados)
        {
            // The text is split and wrapped before the try block, so errors here are not wrapped
            // in ECFException.
            List<string> textoComplementarCupom = tratarTextoComplementarCupom(dados.TextoComplementarCupom);

            try
            {
                bool imprimiuMensagem = true;
                if (!Util.IsNullOrEmpty(textoComplementarCupom))
                {
                    // The DLL takes exactly 8 lines. Missing lines are sent as empty strings.
                    string auxMsg1 = textoComplementarCupom.Count >= 1 ? textoComplementarCupom[0] : string.Empty;
                    string auxMsg2 = textoComplementarCupom.Count >= 2 ? textoComplementarCupom[1] : string.Empty;
                    string auxMsg3 = textoComplementarCupom.Count >= 3 ? textoComplementarCupom[2] : string.Empty;
                    string auxMsg4 = textoComplementarCupom.Count >= 4 ? textoComplementarCupom[3] : string.Empty;
                    string auxMsg5 = textoComplementarCupom.Count >= 5 ? textoComplementarCupom[4] : string.Empty;
                    string auxMsg6 = textoComplementarCupom.Count >= 6 ? textoComplementarCupom[5] : string.Empty;
                    string auxMsg7 = textoComplementarCupom.Count >= 7 ? textoComplementarCupom[6] : string.Empty;
                    string auxMsg8 = textoComplementarCupom.Count >= 8 ? textoComplementarCupom[7] : string.Empty;
                    ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Fiscal_Imprimir_Mensagem(
                                                                                                    auxMsg1,
                        auxMsg2, auxMsg3, auxMsg4, auxMsg5, auxMsg6, auxMsg7,
                        auxMsg8));

                    imprimiuMensagem = ControleECF.UltimoRetornoECF.SucessoComando;
                }

                // The receipt is closed only if the message printed or there was no message.
                if (imprimiuMensagem)
                    ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Fiscal_Fechar_Cupom(
                                                                                         true,    //Imprime ou não cabecalho solicitado pelo cliente do mesmo.
                                                                                         false)); //Habilita a venda de item com código
            }
            catch (Exception ex)
            {
                throw new ECFException<TerminoFechamento>(ex.Message, ex);
            }
        }

        /// <summary>
        /// Splits on line breaks, wraps each line at the print width and keeps the first 8 lines.
        /// For example, a 120-character line at 56 columns gives lines of 56, 56 and 8.
        /// </summary>
        private List<string> tratarTextoComplementarCupom(string texto)
        {
            List<string> retTratarTextoComplementarCupom = new List<string>();
            //máximo de 8 linhas
            if (!texto.IsNullOrTrimEmpty())
            {
                int numColunasImpressora = ObterNumeroColunasImpressao();

                foreach (string pedacoTexto in texto.Replace("\r\n", "\n").Split('\n'))
                {
                    string currentText = pedacoTexto;
                    // An empty line is still added as an empty entry, so blank lines in the text
                    // are kept.
                    while (currentText.Length > numColunasImpressora)
                    {
                        retTratarTextoComplementarCupom.Add(currentText.Substring(0, numColunasImpressora));
                        currentText = currentText.Substring(numColunasImpressora);
                    }
                    retTratarTextoComplementarCupom.Add(currentText);
                }

                if (retTratarTextoComplementarCupom.Count > 8)
                    retTratarTextoComplementarCupom = retTratarTextoComplementarCupom.GetRange(0, 8);
            }
            return retTratarTextoComplementarCupom;
        }

        #region ObterDataHora
        /// <summary>
        /// Método que obtém a data e a hora informados no relógio interno do ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public DateTime ObterDataHora()
        {
            string strDataHora = new string(' ', 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Hora_Relogio(ref strDataHora));

            // ParseExact throws if the DLL left the buffer blank or badly formatted.
            DateTime dtRetObterDataHora = DateTime.ParseExact(strDataHora, "ddMMyyyyHHmmss", null);
            // The difference is CPU time minus printer time. VerificarDataHoraUltimoDocumentoMFD
            // subtracts it from CPU opening times to get printer times.
            this.diferencaEntreRelogiosCPUeECF = DateTime.Now.Subtract(dtRetObterDataHora);
            Util.GerarLog(TiposLog.ECF, "Diferença entre relógios do CPU e do ECF: " + diferencaEntreRelogiosCPUeECF.ToString());

            return dtRetObterDataHora;
        }
        #endregion

        #region Inicializar
        /// <summary>
        /// Método que realiza a inicialização do equipamento ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public ResultadoMetodo Inicializar()
        {
            bool requerReinicializacaoSistema;
            return this.Inicializar(out requerReinicializacaoSistema);
        }

        /// <summary>
        /// Método que realiza a inicialização do equipamento ECF.
        /// O parâmetro requerReinicializacaoSistema diz ao sistema principal, se esse método exige que eles se reinicie para funcionar (Somente para esta impressora).
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema)
        {
            requerReinicializacaoSistema = false;
            int retInicializarImpressora = 0;                
            // The files are copied before the port is opened, but a copy failure only skips the
            // configuration step further down.
            ResultadoMetodo retorno = this.copiarArquivosNecessarios();
            Util.GerarLog(TiposLog.ECF, "Configurando geração de logs da DLL: " + (CacheDados.GerarLogsAdicionais ? "Ativada" : "Desativada"));
            if (CacheDados.GerarLogsAdicionais)
            {
                API.EPSON.EPSON_Sys_Log(Util.PastaArquivosFiscais, 1);
            }
            else
            {
                API.EPSON.EPSON_Sys_Log(Util.PastaArquivosFiscais, 0);
            }

            string portaConfigurada = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECF_PORTA_ECF);
            // Profile "0" means serial, with the port read from another profile, and "1" means
            // USB. Any other value is used as the port name.
            if (portaConfigurada == "0")
                portaConfigurada = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECF_PORTA_ECF_EPSON_COM); //Com Serial
            else if (portaConfigurada == "1")
                portaConfigurada = "USB"; //USB

            if (CacheDados.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.ECF, "Porta Aberta Anteriormente: " + ControleECF.PortaECFAbertaAnteriormente);
                Util.GerarLog(TiposLog.ECF, "Porta ECF Configurada.....: " + portaConfigurada);
            }

            // The port is reopened only when the configured one changed, so repeated calls don't
            // reset the link.
            if (ControleECF.PortaECFAbertaAnteriormente != portaConfigurada)
            {
                if (CacheDados.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.ECF, "Nova porta configurada");
                }              

                // A previously open port is closed first, and the pause gives the DLL time before
                // the new port is opened.
                if (!Util.IsNullOrTrimEmpty(ControleECF.PortaECFAbertaAnteriormente))
                {
                    this.Finalizar();
                    Thread.Sleep(500);
                }

                if (CacheDados.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.ECF, "Vai tentar abrir porta");
                }

                retInicializarImpressora = API.EPSON.EPSON_Serial_Abrir_PortaEx();

                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(retInicializarImpressora);

                if (CacheDados.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.ECF, "Tentou abrir porta");
                }

                // The port is not recorded on failure, so the next call tries to open it again.
                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return new Data.ResultadoMetodo(false, "Não foi possível estabelecer comunicação com o ECF.\r\n\r\nDetalhes:\r\n" + ControleECF.UltimoRetornoECF.Mensagem);

                // The port is remembered only after a successful open.
                ControleECF.PortaECFAbertaAnteriormente = portaConfigurada;
            }

            if (retorno.Sucesso)
            {
                retorno = this.editarConfiguracoes();

                //obtém as informações do aplicativo para configuração na DLL do fabricante
                if (Data.CacheDados.InformacoesAplicativo != null)
                {
                    Util.GerarLog(TiposLog.ECF, string.Format("Dados do aplicativo enviados para a Epson: CNPJ:{0} - IE:{1} - IM:{2} - Razão Social:{3} - Nome Sistema:{4} - Versão:{5} - MD5:{6} - Versão PAF:{7}",
                        Data.CacheDados.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.IE_SoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.IM_SoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF,
                        Data.CacheDados.VersaoSistema.ToString(3),
                        Data.CacheDados.CodigoMD5ListaArquivosAutenticados,
                        Data.CacheDados.VersaoEspecificacaoRequisitosPAFECF));

                    retInicializarImpressora = API.EPSON.EPSON_Config_Dados_PAFECF(Data.CacheDados.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.IE_SoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.IM_SoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.RazaoSocialSoftwareHouse_PAFECF,
                        Data.CacheDados.InformacoesAplicativo.NomeSistemaCertificacaoPAFECF,
                        Data.CacheDados.VersaoSistema.ToString(3),
                        Data.CacheDados.CodigoMD5ListaArquivosAutenticados,
                        Data.CacheDados.VersaoEspecificacaoRequisitosPAFECF);

                    Util.GerarLog(TiposLog.ECF, "Retorno da DLL Epson: " + retInicializarImpressora.ToString());
                }
                else
                {
                    Util.GerarLog(TiposLog.ECF, "Dados do aplicativo NÃO enviados para a Epson");
                }

                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(retInicializarImpressora);

                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return new Data.ResultadoMetodo(false, "Não foi possível configurar os dados do aplicativo na DLL Epson.\r\n\r\nDetalhes:\r\n" + ControleECF.UltimoRetornoECF.Mensagem);
            }

            return retorno;
        }

        private ResultadoMetodo editarConfiguracoes()
        {
            return new Data.ResultadoMetodo(true);
        }

        /// <summary>
        /// Método que realiza a cópia de arquivos necessários para o funcionamento da DLL do ECF
        /// </summary>
        private ResultadoMetodo copiarArquivosNecessarios()
        {
            // The source folder is relative to the current working directory, while the
            // destination is the application folder.
            string pastaOrigem = @"..\Config";
            string pastaDestino = System.AppDomain.CurrentDomain.BaseDirectory;
            List<string> arquivosNecessarios = new List<string>();
            arquivosNecessarios.Add("InterfaceEpson.dll");
            arquivosNecessarios.Add("poscheque.dat");

            foreach (string nomeArquivo in arquivosNecessarios)
            {
                // Fails only when a file is in neither folder. A copy already in the destination
                // is enough.
                if (!File.Exists(pastaOrigem + @"\" + nomeArquivo) && !File.Exists(pastaDestino + @"\" + nomeArquivo))
                    return new Data.ResultadoMetodo(false, "O arquivo '" + nomeArquivo.ToUpper() + "', necessário para o funcionamento correto do ECF, não foi encontrado");

                try
                {
                    string caminhoDestinoCopia = pastaDestino + @"\" + nomeArquivo;
                    // Attributes are reset so a read-only destination can be overwritten.
                    if (File.Exists(caminhoDestinoCopia))
                        File.SetAttributes(caminhoDestinoCopia, FileAttributes.Archive | FileAttributes.Normal);
                    File.Copy(pastaOrigem + @"\" + nomeArquivo, caminhoDestinoCopia, true);
                }
                catch { }
            }
            return new Data.ResultadoMetodo(true);
        }
        #endregion

        #region DefinirMensagemAplicativo
        /// <summary>
        /// Método que define as mensagens da aplicação.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void DefinirMensagemAplicativo(DefinicaoMensagemAplicativo dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Config_Mensagem_Aplicacao_Auto(dados.MensagemAplicativo1, dados.MensagemAplicativo2));
        }
        #endregion

        #region VerificarEstadoGaveta
        /// <summary>
        /// Método que verifica o estado da gaveta de dinheiro.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.        
        /// </summary>     
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            TiposStatusGaveta retVerificarEstadoGaveta = TiposStatusGaveta.Indeterminado;

            string auxModelo, auxSerial, auxVersaoSWBasico, auxCupomAberto;

            auxModelo = new string(' ', 16);
            auxSerial = new string(' ', 16);
            auxVersaoSWBasico = new string(' ', 4);
            auxCupomAberto = new string(' ', 100);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Estado_ImpressoraEX(ref auxModelo, ref auxSerial, ref auxVersaoSWBasico, ref auxCupomAberto));

            if (auxModelo.Length >= 4)
            {
                // The drawer state is the fourth character of the model buffer: 0 is open, 1 is
                // closed, anything else is indeterminate.
                string estadoGaveta = auxModelo.Substring(3, 1);
                if (CacheDados.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.ECF, "Estado gaveta: " + estadoGaveta);
                // When this profile is "1", the meanings of 0 and 1 are swapped for drawers that
                // report them the other way round. Other values are left as they are.
                if( Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECF_GAVETA_IGNORAR_CORRETAMENTE_STATUS_DA_GAVETA) ?? string.Empty).ToString() == "1")
                {
                    if (estadoGaveta == "0" || estadoGaveta == "1")
                        if (estadoGaveta == "0")
                            estadoGaveta = "1";
                        else
                            estadoGaveta = "0";
                }

                switch (estadoGaveta)
                {
                        //Aberta
                    case "0":
                        retVerificarEstadoGaveta = TiposStatusGaveta.Aberta;
                        break;
                        //Fechada
                    case "1":
                        retVerificarEstadoGaveta = TiposStatusGaveta.Fechada;
                        break;
                    default:
                        retVerificarEstadoGaveta = TiposStatusGaveta.Indeterminado;
                        break;
                }
            }
            return retVerificarEstadoGaveta;
        }
        #endregion

        #region AcionarGaveta
        /// <summary>
        /// Método que realiza o acionamento da gaveta de dinheiro.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public void AcionarGaveta()
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Impressora_Abrir_Gaveta());
        }
        #endregion

        #region AbrirRecebimentoNaoFiscal
        public void AbrirRecebimentoNaoFiscal(AberturaRecebimentoNaoFiscal dados)
        {
            string cpfCliente = dados.CPFCliente;
            string nomeCliente = dados.NomeCliente;
            string enderecoCompleto = string.Empty;
            string enderecoComplementarCliente = string.Empty;

            // The address split matches AbrirCupom, but the complement here is not capped at 39
            // characters.
            if (dados.EnderecoCliente != null && dados.EnderecoCliente.Length > 40)
            {
                enderecoCompleto = dados.EnderecoCliente.SubstringEx(40);
                enderecoComplementarCliente = dados.EnderecoCliente.Substring(40);
            }
            else
                enderecoCompleto = dados.EnderecoCliente;

            if (cpfCliente.IsNullOrTrimEmpty())
            {
                cpfCliente = string.Empty;
                nomeCliente = string.Empty;
                enderecoCompleto = string.Empty;
                enderecoComplementarCliente = string.Empty;
            }
            else
            {
                if (nomeCliente == null)
                    nomeCliente = string.Empty;
                if (enderecoCompleto == null)
                    enderecoCompleto = string.Empty;
                if (enderecoComplementarCliente == null)
                    enderecoComplementarCliente = string.Empty;
            }
            int retornoAbertura = API.EPSON.EPSON_NaoFiscal_Abrir_Comprovante(

                            cpfCliente.SubstringEx(20),/*CPF do cliente na forma 00000000000-00*/
                            nomeCliente.SubstringEx(30),/*Nome do cliente*/
                            enderecoCompleto,
                            enderecoComplementarCliente,
                            2);

            DateTime dataHoraCPUAntesAbertura = DateTime.Now;

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(retornoAbertura);



            if (!ControleECF.UltimoRetornoECF.SucessoComando)
            {
                RetornoECF retAux = ControleECF.UltimoRetornoECF;

                // An already-open non-fiscal receipt counts as success. Otherwise the original
                // failure is restored.
                if (VerificarDocumentoAberto() == TipoDocumentoECF.ComprovanteOperacaoNaoFiscal)
                    ControleECF.UltimoRetornoECF.SucessoComando = true;
                else
                    ControleECF.UltimoRetornoECF = retAux;
            }

            if (ControleECF.UltimoRetornoECF.SucessoComando)
            {
                this.dataHoraCPUUltimaAberturaDocumento = dataHoraCPUAntesAbertura;
            }
        }
        #endregion

        #region RegistrarRecebimentoNaoFiscal
        public void RegistrarRecebimentoNaoFiscal(RegistroItemRecebimentoNaoFiscal dados)
        {
            // The amount is sent in cents. The totalizer index is padded to 2 digits, e.g. 3
            // becomes "03".
            string valor = (dados.Valor * 100).ToString();

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Vender_Item(
                dados.IndiceTotalizador.ToString("00"), //Número do Comprovante Não Fiscal
                valor,  //Valor unitário
                2         //Número de casas
                ));
        }
        #endregion

        #region IniciarFechamentoRecebimentoNaoFiscal
        /// <summary>
        /// No printer command is sent. Success is reported so callers can go through the same steps
        /// as with other printers.
        /// </summary>
        public void IniciarFechamentoRecebimentoNaoFiscal(InicioFechamentoRecebimentoNaoFiscal dados)
        {
            ControleECF.UltimoRetornoECF = new RetornoECF()
            {
                SucessoComando = true
            };
        }
        #endregion

        #region SubtotalizarRecebimentoNaoFiscal
        public void SubtotalizarRecebimentoNaoFiscal()
        {
            ControleECF.UltimoRetornoECF = new RetornoECF()
            {
                SucessoComando = true
            };
        }
        #endregion

        #region TotalizarRecebimentoNaoFiscal
        public void TotalizarRecebimentoNaoFiscal()
        {
            ControleECF.UltimoRetornoECF = new RetornoECF()
            {
                SucessoComando = true
            };
        }
        #endregion

        #region TerminarFechamentoRecebimentoNaoFiscal
        public void TerminarFechamentoRecebimentoNaoFiscal(TerminoFechamentoRecebimentoNaoFiscal dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Fechar_Comprovante(true));
        }
        #endregion

        #region CancelarRecebimentoNaoFiscal
        public void CancelarRecebimentoNaoFiscal(CancelamentoRecebimentoNaoFiscal dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_NaoFiscal_Cancelar_Comprovante());
        }
        #endregion

        #region AcionarGuilhotina
        /// <summary>
        /// Método que executa o comando para corte da impressora.
        /// Se ocorrer um erro, lança um ECFException contendo a mensagem espelhada na impressora e a mensagem de exceção aninhada.
        /// O parâmetro total diz se o corte será total (true) ou parcial (false);
        /// </summary>
        public void AcionarGuilhotina(bool total)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Impressora_Cortar_Papel());
        }
        #endregion

        #region GerarEspelhoMFD
        public void GerarEspelhoMFD(string CaminhoArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada)
        {
            // The DLL adds ".txt" itself, so the extension is removed here and added back when
            // checking the result.
            CaminhoArquivo = CaminhoArquivo.Replace(".txt", string.Empty);

            if (File.Exists(CaminhoArquivo))
                try { File.Delete(CaminhoArquivo); }
                catch { }

            // "C" means a range of counters passed as plain text. Any other value means dates
            // formatted ddMMyyyy; a non-DateTime gives the default date.
            string dadoIni = TipoDownload == "C" ?
                               DadoInicial.ToString() :
                               (DadoInicial as DateTime?).GetValueOrDefault().ToString("ddMMyyyy");
            string dadoFin = TipoDownload == "C" ?
                               DadoFinal.ToString() :
                               (DadoFinal as DateTime?).GetValueOrDefault().ToString("ddMMyyyy");
            // Entry type 2 is for counter ranges and 0 is for dates.
            int tipoEntrada = TipoDownload == "C" ? 2 : 0;

            // The result is reported only through ArquivoGerado, and only when the ".txt" file
            // exists.
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Dados_MF_MFD(dadoIni, dadoFin, tipoEntrada, 0xFF, 0, 0, CaminhoArquivo));
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(CaminhoArquivo + ".txt"))
                ControleECF.UltimoRetornoECF.ArquivoGerado = CaminhoArquivo + ".txt";
        }
        #endregion

        #region GerarArquivoMFD
        public void GerarArquivoMFD(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
        {
            string caminhoArquivo = Path.Combine(Util.PastaArquivosFiscais, TipoDownload == "C" ? "ATO_MFD_COO" : "ATO_MFD_DATA");


            string caminhoArquivoMFD;
            string caminhoArquivoMF;
            string dadoInicialStr;
            string dadoFinalStr;
            int tipoEntrada;
            // This deletes any old output and builds the parameters. It must run before the binary
            // dump so the later existence check refers to new files.
            this.prepararParametrosGerarMFDeMF(DadoInicial, DadoFinal, TipoDownload,
                caminhoArquivo, out caminhoArquivoMFD, out caminhoArquivoMF,
                out dadoInicialStr, out dadoFinalStr, out tipoEntrada);

            Util.GerarLog(TiposLog.ECF, "Iniciando EPSON_Obter_Arquivos_Binarios(\"" + dadoInicialStr + "\", \"" + dadoInicialStr + "\", \"" + tipoEntrada +
                                        "\", \"Vazio para MF\", \"" + caminhoArquivoMFD + "\" )");

            //Retorna o ponteiro do caminho aonde deve ser gerado o arquivo.
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Obter_Arquivos_Binarios(
                    dadoInicialStr,                 //Data inicial
                    dadoFinalStr,                   //Data final
                    tipoEntrada,        //Tipo da entrada (0 - Data / 2 - GNE)
                    "",                 //Referencia de venda bruta mensal
                    caminhoArquivoMFD   //Caminho do arquivo binário a ser gerado contendo os dados da MFD
                    ));

            Util.GerarLog(TiposLog.ECF, "Fim EPSON_Obter_Arquivo_Binario_MFD Resultado:" + (File.Exists(caminhoArquivoMFD) ? caminhoArquivoMFD : "Nenhum arquivo gerado") +
                                        " Sucesso:" + ControleECF.UltimoRetornoECF.SucessoComando.ToString() +
                                        " RetornoDetalhadoECF:" + ControleECF.UltimoRetornoECF.RetornoDetalhadoECF +
                                        " Mensagem:" + ControleECF.UltimoRetornoECF.Mensagem);

            // The binary path is recorded before the decode step replaces UltimoRetornoECF, so the
            // decode's result doesn't hide it.
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArquivoMFD))
                ControleECF.UltimoRetornoECF.ArquivoBinarioGerado = caminhoArquivoMFD;

            Util.GerarLog(TiposLog.ECF, "Iniciando EPSON_Obter_Dados_Arquivos_MF_MFD(\"" + dadoInicialStr + "\",\"" + dadoFinalStr + "\",\"" + tipoEntrada +
                                        "\",0,2,0,\"" + caminhoArquivo + "\",\"\",\"" + caminhoArquivoMFD + "\" ) ");
            //Decodifica o arquivo de MFD gerado pela função EPSON_Obter_Arquivos_Binarios()
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Dados_Arquivos_MF_MFD(
                dadoInicialStr, //Data inicial
                dadoFinalStr,                   //Data final
                tipoEntrada,  //Tipo da entrada (0 - Data / 2 - GNE)
                0,          //COO inicial deve ser 0 se for uma impressora MFD
                2,          //Tipo de arquivo a ser gerado (0 - Binário MF / 1 - Texto MF / 2 - Texto MFD)
                0,          //Indicador de arquivo único (1 - Único / 0 -4 arquivos)
                caminhoArquivo,                 //Caminho e Nome do arquivo a ser gerado
                string.Empty,                   //Caminho e arquivo da MF de origem
                caminhoArquivoMFD               //Caminho e arquivo da MFD de origem
                ));

            Util.GerarLog(TiposLog.ECF, "Fim EPSON_Obter_Arquivo_Binario_MFD Resultado:" + (File.Exists(caminhoArquivo + ".txt") ? caminhoArquivo + ".txt" : "Nenhum arquivo gerado") +
                                        " Sucesso:" + ControleECF.UltimoRetornoECF.SucessoComando.ToString() +
                                        " RetornoDetalhadoECF:" + ControleECF.UltimoRetornoECF.RetornoDetalhadoECF +
                                        " Mensagem:" + ControleECF.UltimoRetornoECF.Mensagem);

            // The decoder writes to the given path with ".txt" added, so the suffix is added
            // before the existence check.
            caminhoArquivo += ".txt";
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArquivo))
                ControleECF.UltimoRetornoECF.ArquivoGerado = caminhoArquivo;
        }
        #endregion

        #region GerarArquivoMF
        public void GerarArquivoMF(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
        {
            string caminhoArquivo = TipoDownload == "C" ? Path.Combine(Util.PastaArquivosFiscais, "ATO_MF_COO") : Path.Combine(Util.PastaArquivosFiscais, "ATO_MF_DATA");
            string caminhoArquivoMFD;
            string caminhoArquivoMF;
            string dadoInicialStr;
            string dadoFinalStr;
            int tipoEntrada;

            this.prepararParametrosGerarMFDeMF(DadoInicial, DadoFinal, TipoDownload,
                caminhoArquivo, out caminhoArquivoMFD, out caminhoArquivoMF,
                out dadoInicialStr, out dadoFinalStr, out tipoEntrada);

            //Retorna o ponteiro do caminho aonde deve ser gerado o arquivo.
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Obter_Arquivo_Binario_MF(
                    caminhoArquivoMF   //Caminho do arquivo binário a ser gerado contendo os dados da MF
                    ));

            //Decodifica o arquivo de MF gerado pela função EPSON_Obter_Arquivo_Binario_MF()
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Dados_Arquivos_MF_MFD(
                dadoInicialStr, //Data inicial
                dadoFinalStr,                   //Data final
                tipoEntrada,  //Tipo da entrada (0 - Data / 2 - GNE)
                0,          //COO inicial deve ser 0 se for uma impressora MFD
                1,          //Tipo de arquivo a ser gerado (0 - Binário MF / 1 - Texto MF / 2 - Texto MFD)
                0,          //Indicador de arquivo único (1 - Único / 0 - Não é)
                caminhoArquivo,                 //Caminho e Nome do arquivo a ser gerado
                caminhoArquivoMF,               //Caminho e arquivo da MF de origem
                string.Empty                    //Caminho e arquivo da MFD de origem
                ));

            caminhoArquivo += ".txt";
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(caminhoArquivo))
                ControleECF.UltimoRetornoECF.ArquivoGerado = caminhoArquivo;
        }

        private void prepararParametrosGerarMFDeMF(object DadoInicial, object DadoFinal, string TipoDownload, string caminhoArquivo, out string caminhoArquivoMFD, out string caminhoArquivoMF, out string dadoInicialStr, out string dadoFinalStr, out int tipoEntrada)
        {

            caminhoArquivoMFD = Path.Combine(Util.PastaArquivosFiscais, nomeArquivoMFD);
            caminhoArquivoMF = Path.Combine(Util.PastaArquivosFiscais, nomeArquivoMF);

            if (File.Exists(caminhoArquivo))
                try { File.Delete(caminhoArquivo); }
                catch { }

            dadoInicialStr = TipoDownload == "C" ?
                               DadoInicial.ToString() :
                               (DadoInicial as DateTime?).GetValueOrDefault().ToString("ddMMyyyy");
            dadoFinalStr = TipoDownload == "C" ?
                               DadoFinal.ToString() :
                               (DadoFinal as DateTime?).GetValueOrDefault().ToString("ddMMyyyy");
            tipoEntrada = TipoDownload == "C" ? 2 : 0;

            //Download da MFD
            RealizarDownloadMFD(string.Empty, TipoDownload, dadoInicialStr, dadoFinalStr, string.Empty);

        }

        public void RealizarDownloadMFD(string Arquivo, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
        }
        #endregion

        #region ProgramarTotalizadorNaoFiscal
        /// <summary>
        /// Método que programa o totalizador não fiscal solicitado.
        /// Caso o indice seja nulo, o mesmo será inserido no próximo indice de totalizador não fiscal disponível; 
        /// Verificar os limites de totalizadores não fiscais suportados pelo ECF
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// Retorna o índice do totalizador não fiscal no ECF.
        /// </summary>
        public int ProgramarTotalizadorNaoFiscal(int? indice, string nome)
        {
            int retProgramarTotalizadorNaoFiscal = 0;

            // With no index, a totalizer whose description equals or starts with the name is
            // reused. Otherwise the next number after the highest one in use is taken.
            if (indice == null || indice <= 0)
            {
                List<TotalizadorNaoFiscal> totsNaoFiscais = ObterTotalizadoresNaoFiscais();

                // A failed read returns 0, which callers can treat as no totalizer.
                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return retProgramarTotalizadorNaoFiscal;

                int encontrouMesmoNome = 0;
                foreach (TotalizadorNaoFiscal totalziadorNaoFiscal in totsNaoFiscais)
                {
                    if (totalziadorNaoFiscal.Descricao.ToLower().Trim() == nome.ToLower().Trim())
                    {
                        encontrouMesmoNome = totalziadorNaoFiscal.Indice;
                        break;
                    }
                    else
                        if (totalziadorNaoFiscal.Descricao.ToLower().Trim().StartsWith(nome.ToLower().Trim()))
                        {
                            encontrouMesmoNome = totalziadorNaoFiscal.Indice;
                            break;
                        }

                    if (totalziadorNaoFiscal.Indice > retProgramarTotalizadorNaoFiscal)
                        retProgramarTotalizadorNaoFiscal = totalziadorNaoFiscal.Indice;
                }

                if (encontrouMesmoNome > 0)
                    return encontrouMesmoNome;

                retProgramarTotalizadorNaoFiscal++;
            }
            else
                retProgramarTotalizadorNaoFiscal = indice.GetValueOrDefault();

            // Numbers above 20 are refused without calling the printer, and the error is written
            // into the shared return.
            if (retProgramarTotalizadorNaoFiscal > this.LimiteQuantidadeTotalizadoresNaoFiscais)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = false;
                ControleECF.UltimoRetornoECF.Mensagem = "O número máximo de totalizadores não fiscais foi atingido no ECF";
                ControleECF.UltimoRetornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
            }
            else
            {
                // The printer takes at most 15 characters of description.
                string descricaoAux = nome.SubstringEx(15);
                int retAux = 0;
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Config_Totalizador_NaoFiscal(descricaoAux, ref retAux));

                if (ControleECF.UltimoRetornoECF.SucessoComando && this.totalizadoresNaoFiscais != null)
                {
                    // On success a cache already read gets the new entry, so the next lookup sees
                    // it without reading the printer.
                    this.totalizadoresNaoFiscais.Add(new TotalizadorNaoFiscal()
                    {
                        Indice = retProgramarTotalizadorNaoFiscal,
                        Descricao = descricaoAux
                    });
                }
            }
            return retProgramarTotalizadorNaoFiscal;
        }
        #endregion

        #region ObterTotalizadoresNaoFiscais
        /// <summary>
        /// Método que obtém todos os totalizadores não fiscais cadastrados no ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public List<TotalizadorNaoFiscal> ObterTotalizadoresNaoFiscais()
        {
            // Returns the cached list without a reread and marks the shared return successful.
            if (totalizadoresNaoFiscais != null)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return totalizadoresNaoFiscais;
            }
            string auxiliarImpressora = new string(' ', 681);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Tabela_NaoFiscais(ref auxiliarImpressora));

            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                return null;

            this.totalizadoresNaoFiscais = new List<TotalizadorNaoFiscal>();

            int indiceTotalizador = 0;
            int countLace = auxiliarImpressora.Length / 34;

            List<string> vetorPseudoMatrix = new List<string>();
            for (int i = 0; i <= countLace; i++)
            {
                if (auxiliarImpressora.Length >= 34)
                {
                    vetorPseudoMatrix.Add(auxiliarImpressora.Substring(0, 34));
                    auxiliarImpressora = auxiliarImpressora.Remove(0, 34);
                }
            }

            foreach (string dados in vetorPseudoMatrix)
            {
                // Blank rows are skipped, and the index counts only non-blank rows.
                if (Util.IsNullOrEmpty(dados))
                    continue;
                else
                    if (dados.Length < 34)
                        continue;
                    else
                        if (Util.IsNullOrEmpty(dados.Substring(2, 15).Trim()))
                            continue;

                string descricao = dados.Substring(2, 15).Trim();
                indiceTotalizador++;
                TotalizadorNaoFiscal totalizadorNaoFiscal = new TotalizadorNaoFiscal();
                totalizadorNaoFiscal.Indice = indiceTotalizador;
                totalizadorNaoFiscal.Descricao = descricao;
                this.totalizadoresNaoFiscais.Add(totalizadorNaoFiscal);
            }

            return this.totalizadoresNaoFiscais;
        }
        #endregion

        #region ProgramarTipoRelatorioGerencial
        public int ProgramarTipoRelatorioGerencial(int? indice, string nome)
        {
            int retProgramarTipoRelatorioGerencial = 0;

            if (indice == null || indice <= 0)
            {
                // The cached list is used unless it is still empty, so names added in this session
                // are found.
                List<TipoRelatorioGerencial> tiposRelatoriosGerenciais = ObterTiposRelatoriosGerenciais(false);

                if (!ControleECF.UltimoRetornoECF.SucessoComando)
                    return retProgramarTipoRelatorioGerencial;

                int encontrouMesmoNome = 0;
                foreach (TipoRelatorioGerencial tipoRelatorioGerencial in tiposRelatoriosGerenciais)
                {
                    if (tipoRelatorioGerencial.Descricao.ToLower().Trim() == nome.ToLower().Trim())
                    {
                        encontrouMesmoNome = tipoRelatorioGerencial.Indice;
                        break;
                    }
                    else
                        if (tipoRelatorioGerencial.Descricao.ToLower().Trim().StartsWith(nome.ToLower().Trim()))
                        {
                            encontrouMesmoNome = tipoRelatorioGerencial.Indice;
                            break;
                        }

                    if (tipoRelatorioGerencial.Indice > retProgramarTipoRelatorioGerencial)
                        retProgramarTipoRelatorioGerencial = tipoRelatorioGerencial.Indice;
                }

                if (encontrouMesmoNome > 0)
                    return encontrouMesmoNome;

                retProgramarTipoRelatorioGerencial++;
            }
            else
                retProgramarTipoRelatorioGerencial = indice.GetValueOrDefault();

            // Report types above 20 are refused without calling the printer. The message is
            // logged.
            if (retProgramarTipoRelatorioGerencial > this.LimiteQuantidadeTiposRelatoriosGerenciais)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = false;
                ControleECF.UltimoRetornoECF.Mensagem = "O número máximo de tipos de relatórios gerenciais foi atingido no ECF";
                ControleECF.UltimoRetornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
                Util.GerarLog(TiposLog.ECF, ControleECF.UltimoRetornoECF.Mensagem);
            }
            else
            {
                string descricaoAux = nome.SubstringEx(15);
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Config_Relatorio_Gerencial(
                    descricaoAux));

                if (ControleECF.UltimoRetornoECF.SucessoComando)
                {
                    if (this.tiposRelatoriosGerenciais == null)
                        this.tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();

                    this.tiposRelatoriosGerenciais.Add(new TipoRelatorioGerencial()
                    {
                        Indice = retProgramarTipoRelatorioGerencial,
                        Descricao = descricaoAux
                    });
                }
            }
            return retProgramarTipoRelatorioGerencial;
        }
        #endregion

        #region ObterTiposRelatoriosGerenciais
        /// <summary>
        /// Métoodo para retorno de todos os tipos de relatórios gerenciais cadastrados no ECF.
        /// </summary>
        public List<TipoRelatorioGerencial> ObterTiposRelatoriosGerenciais(bool atualizarCER)
        {
            // atualizarCER forces a fresh read from the printer even when the list is cached.
            if (this.tiposRelatoriosGerenciais != null && !atualizarCER)
            {
                ControleECF.UltimoRetornoECF.SucessoComando = true;
                return this.tiposRelatoriosGerenciais;
            }

            string plRetDados = new string(' ', 421);

            int retTipoRelatorioGerencial = API.EPSON.EPSON_Obter_Tabela_Relatorios_Gerenciais(ref plRetDados);

            Util.GerarLog(TiposLog.ECF, "Tipos RG: " + (plRetDados ?? "NULO"));

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(retTipoRelatorioGerencial);

            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                return null;

            this.tiposRelatoriosGerenciais = new List<TipoRelatorioGerencial>();

            List<string> vetorPseudoMatrix = new List<string>();
            // Records are 21 characters: a 2-digit index, a 15-character description and a 4-digit
            // count of reports issued.
            int countLace = plRetDados.Length / 21;
            for (int i = 0; i <= countLace; i++)
            {
                if (plRetDados.Length >= 21)
                {
                    vetorPseudoMatrix.Add(plRetDados.Substring(0, 21));
                    plRetDados = plRetDados.Remove(0, 21);
                }
            }

            foreach (string dados in vetorPseudoMatrix)
            {
                if (Util.IsNullOrEmpty(dados))
                    continue;
                else
                    if (dados.Length < 21)
                        continue;
                    else
                        if (Util.IsNullOrEmpty(dados.Substring(2, 15).Trim()))
                            continue;

                string descricao = dados.Substring(2, 15).Trim();

                TipoRelatorioGerencial tipoRelatorioGerencial = new TipoRelatorioGerencial();
                // Unlike the non-fiscal table, the index comes from the record itself, not from
                // its position.
                tipoRelatorioGerencial.Indice = Util.ToInt32(dados.Substring(0, 2));
                tipoRelatorioGerencial.Descricao = descricao;
                tipoRelatorioGerencial.QuantidadeRelatoriosEmitidos = Util.ToInt32(dados.Substring(17, 4));


                this.tiposRelatoriosGerenciais.Add(tipoRelatorioGerencial);

            }

            return this.tiposRelatoriosGerenciais;
        }
        #endregion

        #region VerificarSituacaoCupomFiscal
        public string VerificarSituacaoCupomFiscal()
        {
            try
            {
                string EstadoCupom = new string(' ', 56);

                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Obter_Estado_Cupom(ref EstadoCupom));
                // Characters 54 to 55 of the receipt state: 0 or 1 is reported as open, and
                // anything else as subtotaled.
                int padraoMopsaTotalizador = Util.ToInt32(EstadoCupom.Substring(54, 2));
                string retExecutarComando = string.Empty;
                switch (padraoMopsaTotalizador)
                {
                    case 0:
                        retExecutarComando += "|ABERTO|";
                        break;
                    case 1:
                        retExecutarComando += "|ABERTO|";
                        break;
                    default:
                        retExecutarComando += "|SUBTOTALIZADO|";
                        break;
                }

                return retExecutarComando;
            }
            catch (Exception ex)
            {
                throw new ECFException<VerificacaoSituacaoCupomFiscal>(ex.Message, ex);
            }
        }
        #endregion

        #region VerificarSituacaoReducaoZ
        /// <summary>
        /// Método que verifica a situação da redução Z.
        /// Caso ocorra um erro na leitura, é lançada uma exceção.
        /// Retorna os detalhes da situação da Redução Z e do movimento aberto.
        /// </summary>
        public DetalhesSituacaoReducaoZ VerificarSituacaoReducaoZ()
        {
            string strErro = "Erro na verificação da situação da Redução Z";

            string pseudoDadosJornada = new string(' ', 67);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Dados_Jornada(ref pseudoDadosJornada));

            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                throw new Exception(strErro);

            // Reading the clock also updates the CPU and printer clock difference used for opening
            // times.
            DateTime dataHoraRelogio = ObterDataHora();

            
            if (!ControleECF.UltimoRetornoECF.SucessoComando)
                throw new Exception(strErro);

            // From the journey buffer: the movement date is at 0 to 7, and the status flags are at
            // 64 (receipt), 65 (Z issued) and 66 (reduction pending).
            string strDtMovimentoAberto = pseudoDadosJornada.Substring(0, 8);
            string statusReducaoZ = pseudoDadosJornada.Substring(65, 1);
            string statusCupomFiscal = pseudoDadosJornada.Substring(64, 1);
            string statusReducaoRealizada = pseudoDadosJornada.Substring(66, 1);

           

            DateTime dtMovimentoAberto = DateTime.MinValue;
            if (!DateTime.TryParseExact(strDtMovimentoAberto, "ddMMyyyy", null,
                                        DateTimeStyles.NoCurrentDateDefault,
                                        out dtMovimentoAberto))
                dtMovimentoAberto = DateTime.MinValue;

            DetalhesSituacaoReducaoZ detalhesSituacaoReducaoZ = new DetalhesSituacaoReducaoZ();
            detalhesSituacaoReducaoZ.DataHoraRelogioECF = dataHoraRelogio;
            detalhesSituacaoReducaoZ.DiaMovimentoAberto = dtMovimentoAberto;
            detalhesSituacaoReducaoZ.MovimentoAbertoDiaAnterior = false;
            // A movement date at or before the fixed cutoff is ignored. Otherwise a printer date
            // later than the movement date marks the movement as left open from a previous day.
            if (dtMovimentoAberto > new DateTime(2013, 1, 1))
                if (dataHoraRelogio.Date.Subtract(dtMovimentoAberto.Date).Days > 0)
                    detalhesSituacaoReducaoZ.MovimentoAbertoDiaAnterior = true;

            // A Z report already issued is checked first and returned with no other situation.
            if (statusReducaoZ.Trim() == "1")
            {
                detalhesSituacaoReducaoZ.Situacao = SituacoesReducaoZ.ReducaoZEmitida;
                return detalhesSituacaoReducaoZ;
            }

            if(statusReducaoZ.Trim() == "0")
            {
                // Operations are allowed only when both the receipt flag and the pending-reduction
                // flag are 0.
                if( statusCupomFiscal.Trim() == "0" && statusReducaoRealizada.Trim() == "0")
                    detalhesSituacaoReducaoZ.Situacao = SituacoesReducaoZ.OperacoesPermitidas;
                else
                    detalhesSituacaoReducaoZ.Situacao = SituacoesReducaoZ.EmitirReducaoZ;
                return detalhesSituacaoReducaoZ;
            }

            // Unknown status values return the details with Situacao left at its default.
            return detalhesSituacaoReducaoZ;
        }
        #endregion

        #region ObterNumeroSerie
        /// <summary>
        /// Método que retorna o número de série do equipamento ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public string ObterNumeroSerie()
        {
            string auxiliarImpressora = new string(' ', 108);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
            API.EPSON.EPSON_Obter_Dados_Impressora(ref auxiliarImpressora));

            // The serial number is the first 20 characters. NULs are turned into spaces before
            // trimming.
            auxiliarImpressora = auxiliarImpressora.Substring(0, 20);
            auxiliarImpressora = auxiliarImpressora.Replace('\0', ' ');

            return auxiliarImpressora.Trim();
        }
        #endregion

        #region ObterNumeroCaixa
        /// <summary>
        /// Método que retorna a numeração de caixa do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public short ObterNumeroCaixa()
        {
            try
            {
                string stringRetorno = new string(' ', 7);

                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Obter_Numero_ECF_Loja(ref stringRetorno));

                // The ECF number is the first 3 characters of the 7-character result.
                stringRetorno = stringRetorno.Substring(0, 3);

                return Util.ToInt16(stringRetorno);
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }
        #endregion

        #region ObterCNPJ
        public string ObterCNPJ()
        {
            string pseudoDadosUsuario = new string(' ', 48);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Dados_Usuario(ref pseudoDadosUsuario));

            pseudoDadosUsuario = pseudoDadosUsuario.Substring(0, 18);
            return pseudoDadosUsuario.Trim();
        }
        #endregion

        #region ObterModeloImpressora
        /// <summary>
        /// Método que retorna o modelo do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public string ObterModeloImpressora()
        {
            string auxiliarImpressora = new string(' ', 108);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
            API.EPSON.EPSON_Obter_Dados_Impressora(ref auxiliarImpressora));

            // The model is characters 60 to 79 of the 108-character printer data.
            auxiliarImpressora = auxiliarImpressora.Substring(60, 20);
            return auxiliarImpressora.Trim();
        }
        #endregion

        #region ObterNomeFabricanteImpressoraTabelaNacionalECF
        public string ObterNomeFabricanteImpressoraTabelaNacionalECF()
        {
            return "Epson";
        }
        #endregion

        #region ObterIdFabricanteImpressoraTabelaNacionalECF
        public Int16 ObterIdFabricanteImpressoraTabelaNacionalECF()
        {
            return 15;
        }
        #endregion

        #region ObterCOO
        /// <summary>
        /// Método que retorna o número do COO (Contador de Ordem de Operação) do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public int ObterCOO()
        {
            // The counters buffer is 14 fields of 6 digits. COO is at 0, CRZ at 6, CRO at 12, CCD
            // at 24, CONF at 30, CRG at 36 and CCF at 42.
            string buff = new string(' ', 6 * 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Contadores(ref buff));

            return Util.ToInt32(buff.Substring(0, 6));
        }
        #endregion

        #region ObterCCF
        /// <summary>
        /// Método que retorna o número do CCF (Contador de Cupom Fiscal) do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public int ObterCCF()
        {
            string buff = new string(' ', 6 * 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Contadores(ref buff));

            return Util.ToInt32(buff.Substring(42, 6));
        }
        #endregion

        #region ObterCRG
        /// <summary>
        /// Método que retorna o número do CRG (Contador de Relatório Gerencial) do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public int ObterCRG()
        {
            string buff = new string(' ', 6 * 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Contadores(ref buff));

            return Util.ToInt32(buff.Substring(36, 6));
        }
        #endregion

        #region ObterContadorCCD
        /// <summary>
        /// Método que retorna o contador sequencial de CCD (Crédito e Débito) do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public int ObterContadorCCD()
        {
            string buff = new string(' ', 6 * 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Contadores(ref buff));

            return Util.ToInt32(buff.Substring(24, 6));
        }
        #endregion

        #region ObterCONF
        /// <summary>
        /// Método que retorna o número do CONF (Contador de Ordem de Não Fiscal) do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public int ObterCONF()
        {
            string buff = new string(' ', 6 * 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Contadores(ref buff));

            return Util.ToInt32(buff.Substring(30, 6));
        }
        #endregion

        #region ObterCRZ
        /// <summary>
        /// Método que retorna o número do CRZ (Contador de Redução Z) do ECF.
        /// Se ocorrer algum problema, retornará uma exceção.
        /// </summary>
        public short ObterCRZ()
        {
            string buff = new string(' ', 6 * 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Contadores(ref buff));

            return Util.ToInt16(buff.Substring(6, 6));
        }
        #endregion

        #region ObterCRO
        public short ObterCRO()
        {
            string buff = new string(' ', 6 * 14);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Contadores(ref buff));

            return Util.ToInt16(buff.Substring(12, 6));
        }
        #endregion

        #region ObterVersaoFirmware
        /// <summary>
        /// Método que retorna a versão do firmware do ECF.
        /// Se ocorrer algum problema, retornará nulo.
        /// </summary>
        public string ObterVersaoFirmware()
        {
            string erro_RetornoVersaoFirmware = new string(' ', 8);
            string auxdata = new string(' ', 8);
            string auxhora = new string(' ', 6);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Versao_SWBasicoEX(
                ref erro_RetornoVersaoFirmware,
                ref auxdata,
                ref auxhora));

            return erro_RetornoVersaoFirmware.Trim();
        }
        #endregion

        #region ObterTotalVendaBrutaReducaoZ
        public double ObterTotalVendaBrutaReducaoZ(short crz, int coo)
        {
            // Windows paths are case-insensitive, so this is the same Retorno.txt file that the
            // serial memory reading writes.
            string arquivoRetorno = Util.PastaArquivosFiscais + @"\retorno.txt";
            if (File.Exists(arquivoRetorno))
                File.Delete(arquivoRetorno);
            // Reads a complete memory dump for the single Z counter into the file, then searches
            // it.
            this.EmitirLeituraMemoriaFiscal(new EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(crz, crz, true, false));
            // Returns -1 when the file was not produced, and 0 when no line matched.
            if (!File.Exists(arquivoRetorno))
                return -1;
            string[] conteudoArquivo = File.ReadAllLines(arquivoRetorno);
            double valor = 0;
            foreach (string linha in conteudoArquivo)
                if (linha.IndexOf(crz.ToString("0000")) > -1 && linha.IndexOf(coo.ToString("000000")) > -1)
                {
                    // The value is taken from the last 10 characters of the matching line.
                    valor = Util.ToDouble(linha.Substring(linha.Length - 10).Trim());
                    break;
                }

            return valor;
        }
        #endregion

        #region ObterVersaoDLL
        /// <summary>
        /// Método que retorna a identificação da DLL que provê acesso ao ECF.
        /// </summary>
        public string ObterVersaoDLL()
        {
            string retVersao = new string(' ', 10);

            int retObterVersaoDLL = API.EPSON.EPSON_Obter_Versao_DLL(ref retVersao);

            retVersao = retVersao.Replace('\0', ' ').Trim();
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(retObterVersaoDLL);

            return retVersao;
        }
        #endregion

        #region ObterDataHoraGravacaoUsuario
        public DateTime ObterDataHoraGravacaoUsuario()
        {
            return DateTime.MinValue;
        }
        #endregion

        #region ObterDataHoraGravacaoFirmware
        public DateTime ObterDataHoraGravacaoFirmware()
        {
            string erro_RetornoVersaoFirmware = new string(' ', 8);
            string auxdata = new string(' ', 8);
            string auxhora = new string(' ', 6);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Versao_SWBasicoEX(
                ref erro_RetornoVersaoFirmware,
                ref auxdata,
                ref auxhora));
            // The printer's date (ddMMyyyy) and time (HHmmss) are joined for parsing. If that
            // fails, MinValue is returned.
            string retorno = auxdata.Trim() + auxhora.Trim();
            DateTime dataHora = DateTime.MinValue;

            DateTime.TryParseExact(retorno.Trim(), "ddMMyyyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out dataHora);
            return dataHora;
        }
        #endregion

        #region ObterIndicadorMFAdicional
        public string ObterIndicadorMFAdicional()
        {
            return " ";
        }
        #endregion

        #region ObterNumeroUsuario
        public short ObterNumeroUsuario()
        {
            string retorno = new string(' ', 2);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Numero_Usuario(ref retorno));

            return Util.ToInt16(retorno);
        }
        #endregion

        #region VerificarDataUltimoMovimento
        public DateTime VerificarDataUltimoMovimento()
        {

            string retorno = new string(' ', 14);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF( API.EPSON.EPSON_Obter_Data_Hora_Jornada(ref retorno));
            // Only the first 8 characters, the date, are used. The time part is dropped.
            retorno = retorno.SubstringEx( 8);
            DateTime horario = DateTime.MinValue;
            if (!DateTime.TryParseExact(retorno.Trim(), "ddMMyyyy", null, DateTimeStyles.NoCurrentDateDefault, out horario))
                horario = DateTime.MinValue;
            return horario;
        }
        #endregion

        #region VerificarDataHoraUltimoDocumentoMFD
        public DateTime VerificarDataHoraUltimoDocumentoMFD(LeituraDataHoraUltimoDocumentoMFD dados)
        {
            // Here the opening time is estimated from the CPU time at opening minus the clock
            // difference. For example, opening at 10:00:05 on a CPU that is 30 seconds ahead gives
            // 09:59:35.
            if (dados.HoraAberturaDocumento)
            {
                //Na Epson, este método deve usar diretamente a data do ECF, porém os protocolos antigos precisam da hora exata da emissão de multiplos cupons fiscais.
                DateTime retorno = DateTime.MinValue;

                // Returns MinValue until both a successful opening and a clock reading have
                // happened.
                if (dataHoraCPUUltimaAberturaDocumento > DateTime.MinValue && diferencaEntreRelogiosCPUeECF > TimeSpan.MinValue)
                    retorno = dataHoraCPUUltimaAberturaDocumento.Subtract(diferencaEntreRelogiosCPUeECF);

                Util.GerarLog(TiposLog.ECF, "Retornando data/hora de abertura do último doc. calculada: " + retorno.ToString("dd/MM/yyyy HH:mm:ss"));
                return retorno;
            }
            string auxDadosDoc = new string(' ', 30);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Informacao_Ultimo_Documento(ref auxDadosDoc));
            Util.GerarLog(TiposLog.ECF, "Retorno leitura data/hora de abertura do último doc: " + (auxDadosDoc ?? "NULO"));
            // The date and time of the last document are characters 2 to 15. If they don't parse,
            // the CPU's current time is used.
            auxDadosDoc = auxDadosDoc.Substring(2, 14);
            DateTime retObterDataHoraUltimoDocumento = DateTime.MinValue;

            if (!DateTime.TryParseExact(auxDadosDoc.Trim(), "ddMMyyyyHHmmss", null, DateTimeStyles.NoCurrentDateDefault, out retObterDataHoraUltimoDocumento))
                retObterDataHoraUltimoDocumento = DateTime.Now;

            return retObterDataHoraUltimoDocumento;
        }
        #endregion

        #region ObterGT
        /// <summary>
        /// Método que retorna o Valor do atual do Grande Total.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public double ObterGT()
        {
            string buffer = new string(' ', 18);

            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_GT(ref buffer));

            // The grand total is in cents and is rounded to two decimals.
            return Math.Round(Util.ToDouble(buffer) / 100, 2);
        }
        #endregion

        #region ObterSubtotalCupomAberto
        /// <summary>
        /// Método que retorna o Valor do subtotal de um cupom fiscal aberto.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// </summary>
        public double ObterSubtotalCupomAberto()
        {
            string erro_Retorno = new string(' ', 13);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Fiscal_Obter_SubTotal(ref erro_Retorno));

            // The subtotal is in cents. It is divided but not rounded.
            return Util.ToDouble(erro_Retorno) / 100;
        }
        #endregion

        #region RealizarRecebimentoNaoFiscal
        public void InformarPagamentoNaoFiscal(InformacaoPagamento dados)
        {
            try
            {
                // The payment is sent in cents with 2 implied decimals, as in InformarPagamento.
                string valor = (dados.Valor * 100).ToString();

                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_NaoFiscal_Pagamento(
                    dados.IdentificacaoFormaPagamento,  //Descrição da forma de pagamento que está sendo efetuado
                    valor,    //Valor total em centavos da forma de pagamento que está sendo efetuado
                    2,    //Número de decimais da forma de pagamento
                    dados.InformacaoAdicional ?? "",
                    ""                                      //Nonde da imagem
                    ));
            }
            catch (Exception ex)
            {
                throw new ECFException<InformacaoPagamento>(ex.Message, ex);
            }
        }
        #endregion

        #region ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto
        /// <summary>
        /// Método que converte as tags da impressora Control Fiscal padrão Win para
        /// as instruções contidas no texto para a respectiva DLL de integração com a impressora.
        /// </summary>
        public string ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto)
        {
            #region Caracteres especiais
            string StrON = "<AN>";
            string StrOFF = "<DN>";
            // Italic has no printer tag, so its tags are removed from the text.
            string StrON_ITALIC = "";
            string StrOFF_ITALIC = "";
            string StrON_EXPANDED = "<AL>";
            string StrOFF_EXPANDED = "<DL>";
            string charQuebraLinha = "\n";
            #endregion

            #region Converte codificação
            texto = texto.Replace(Util.TagAtivarFormatacaoNegrito, StrON);
            texto = texto.Replace(Util.TagDesativarFormatacaoNegrito, StrOFF);
            texto = texto.Replace(Util.TagAtivarFormatacaoItalico, StrON_ITALIC);
            texto = texto.Replace(Util.TagDesativarFormatacaoItalico, StrOFF_ITALIC);
            texto = texto.Replace(Util.TagAtivarFormatacaoExpandido, StrON_EXPANDED);
            texto = texto.Replace(Util.TagDesativarFormatacaoExpandido, StrOFF_EXPANDED);
            // Line-break tags become "\n", which the line printing call receives as part of the
            // text.
            texto = texto.Replace(Util.TagQuebraLinha, charQuebraLinha);
            #endregion

            return texto;
        }
        #endregion

        #region Finalizar
        /// <summary>
        /// Método que finaliza o equipamento ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// Retorna sucesso.
        /// </summary>
        public ResultadoMetodo Finalizar()
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Serial_Fechar_Porta());
            return new ResultadoMetodo(ControleECF.UltimoRetornoECF.SucessoComando);
        }
        #endregion

        #region ObterNumeroColunasImpressao
        /// <summary>
        /// Método que retorna o número de colunas de impressão da impressora ECF.
        /// </summary>
        public int ObterNumeroColunasImpressao()
        {
            //BUG MANTIS 0011560: [ECF_EPSON] Redução da quantidade de colunas do ECF Epson.
            return 56;
        }
        #endregion

        #region VerificarHorarioVerao
        /// <summary>
        /// Método que verifica se o horário de verão está ativo na ECF.
        /// Caso ocorra um erro, é lançado um ECFException contendo a mensagem devolvida pelo ECF
        /// e a exceção interna aninhada, se houver.
        /// Retorna true caso horário de verão esteja ativo.
        /// </summary>
        public bool VerificarHorarioVerao()
        {
            try
            {
                short retorno = 0;
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Obter_Estado_Horario_Verao(ref retorno));

                // Any nonzero value means daylight saving time is on.
                return (retorno == 0 ? false : true);
            }
            catch (Exception ex)
            {
                throw new ECFException(ex.Message, ex);
            }
        }
        #endregion

        #region GerarArquivoMFBinario
        public void GerarArquivoMFBinario(GeracaoArquivoMFBinario geracaoArquivoMFBinario)
        {
            //Retorna o ponteiro do caminho aonde deve ser gerado o arquivo.
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Arquivo_Binario_MF(
                geracaoArquivoMFBinario.ArquivoDestino   //Caminho do arquivo binário a ser gerado contendo os dados da MF
                ));
        }
        #endregion

        #region GerarArquivoMFTexto
        public void GerarArquivoMFTexto(GeracaoArquivoMFTexto geracaoArquivoMFTexto)
        {
            string arquivoOrigem = geracaoArquivoMFTexto.ArquivoBinarioOrigem;
            string dadoInicial = geracaoArquivoMFTexto.DataInicial.ToString(("ddMMyyyy"));
            string dadoFinal = geracaoArquivoMFTexto.DataFinal.ToString(("ddMMyyyy"));

            //Decodifica o arquivo binário de MF
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                API.EPSON.EPSON_Obter_Dados_Arquivos_MF_MFD(
                dadoInicial, //Data inicial
                dadoFinal,                   //Data final
                0,  //Tipo da entrada (0 - Data / 2 - GNE)
                0,          //COO inicial deve ser 0 se for uma impressora MFD
                1,          //Tipo de arquivo a ser gerado (0 - Binário MF / 1 - Texto MF / 2 - Texto MFD)
                0,          //Indicador de arquivo único (1 - Único / 0 - Não é)
                string.Empty,                 //Caminho e Nome do arquivo a ser gerado
                arquivoOrigem,               //Caminho e arquivo da MF de origem
                string.Empty                    //Caminho e arquivo da MFD de origem
                ));
        }
        #endregion

        #region GerarArquivoMFDBinario
        public void GerarArquivoMFDBinario(GeracaoArquivoMFDBinario geracaoArquivoMFDBinario)
        {
            string caminhoArquivoMFD = geracaoArquivoMFDBinario.ArquivoDestino;
            string dadoInicial = geracaoArquivoMFDBinario.DataInicial.ToString(("ddMMyyyy"));
            string dadoFinal = geracaoArquivoMFDBinario.DataFinal.ToString(("ddMMyyyy"));

            //Retorna o ponteiro do caminho aonde deve ser gerado o arquivo.
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(
                    API.EPSON.EPSON_Obter_Arquivos_Binarios(
                    dadoInicial,                   //Data inicial
                    dadoFinal,                   //Data final
                    0,//Tipo da entrada (0 - Data / 2 - GNE)
                    "",                 //Referencia de venda bruta mensal
                    caminhoArquivoMFD   //Caminho do arquivo binário a ser gerado contendo os dados da MFD
                    ));
        }
        #endregion

        #region GerarArquivoMFDTexto
        public void GerarArquivoMFDTexto(GeracaoArquivoMFDTexto geracaoArquivoMFDTexto)
        {
            string arquivoOrigem = geracaoArquivoMFDTexto.ArquivoBinarioOrigem;
            string dadoInicial = geracaoArquivoMFDTexto.DataInicial.ToString(("ddMMyyyy"));
            string dadoFinal = geracaoArquivoMFDTexto.DataFinal.ToString(("ddMMyyyy"));

            //Decodifica o arquivo binário de MFD
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Dados_Arquivos_MF_MFD(
                dadoInicial, //Data inicial
                dadoFinal,                   //Data final
                0,  //Tipo da entrada (0 - Data / 2 - GNE)
                0,          //COO inicial deve ser 0 se for uma impressora MFD
                2,          //Tipo de arquivo a ser gerado (0 - Binário MF / 1 - Texto MF / 2 - Texto MFD)
                0,          //Indicador de arquivo único (1 - Único / 0 - Não é)
                string.Empty,                 //Caminho e Nome do arquivo a ser gerado
                string.Empty,               //Caminho e arquivo da MF de origem
                arquivoOrigem                    //Caminho e arquivo da MFD de origem
                ));
        }
        #endregion

        #region GerarArquivoAtoCotepe1704
        public void GerarArquivoAtoCotepe1704(string arquivoOrigem, string arquivoDestino, string dadoInicial, string dadoFinal, String tipoDownload, string usuario, TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
        {
            // Stays 0 for additional memory, which is then sent as is.
            int modoEmissao = 0;
            int tipoPagina = -1;

            switch (tipoArquivo)
            {
                case Data.Enum.TipoArquivoFiscal.MF:
                    modoEmissao = 2;
                    break;
                case Data.Enum.TipoArquivoFiscal.MFD:
                    modoEmissao = 3;
                    break;
                case Data.Enum.TipoArquivoFiscal.MFAdicional:
                    //não existe no epson.
                    break;
            }

            switch (tipoDownload)
            {
                //GNE padrão CAT52
                case "C":
                    tipoPagina = 2;
                    break;
                //Data
                case "D":
                    tipoPagina = 0;
                    // Slashes are removed so dates like dd/MM/yyyy reach the DLL as ddMMyyyy.
                    dadoInicial = dadoInicial.Replace("/", "");
                    dadoFinal = dadoFinal.Replace("/", "");
                    break;
            }

            //Modifica o arquivo original e salva como arquivo compatível com a ATO/CAT52
            if (tipoDownload == "C")
            {
                ControleECF.UltimoRetornoECF = new RetornoECF()
                {
                    TipoMensagem = TiposMensagemRetornoECF.Erro,
                    SucessoComando = false,
                    RetornoDetalhadoECF = "\r\n\r\nA impressora Epson não permite a geração desse arquivo por intervalo de cupons.\n\r Por favor, solicite a geração por intervalo de datas.",
                    Mensagem = "A impressora Epson não permite a geração desse arquivo por intervalo de cupons.\n\rPor favor, solicite a geração por intervalo de datas."
                };
            }
            else
            {
                ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Dados_MF_MFD(
                                                                            dadoInicial,
                dadoFinal,
                tipoPagina,
                0,
                modoEmissao,
                0,
                arquivoDestino
                ));
            }

            //Bug Mantis: 0006428
            if (ControleECF.UltimoRetornoECF.SucessoComando && File.Exists(arquivoDestino + "_CTP.txt"))
                File.Move(arquivoDestino + "_CTP.txt", arquivoDestino);

        }

        #endregion

        #region MFD, inscrições e contadores

        /// <summary>
        /// A Epson gera a MFD pelo intervalo (EPSON_Obter_Arquivos_Binarios); não há download avulso.
        /// </summary>
        public void EfetuarDownloadMFD(DownloadMFDData dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Arquivos_Binarios(
                dados.Inicial.ToString("ddMMyyyy"), dados.Final.ToString("ddMMyyyy"), 0, "", dados.Path));
        }

        public void EfetuarDownloadMFD(DownloadMFDCOO dados)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Arquivos_Binarios(
                dados.Inicial.ToString(), dados.Final.ToString(), 2, "", dados.Path));
        }

        /// <summary>
        /// Texto da MFD a partir do binário em ArquivoOrigem, como GerarArquivoMFDTexto.
        /// </summary>
        public void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
        {
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Dados_Arquivos_MF_MFD(
                DadoInicial, DadoFinal, TipoDownload == "C" ? 2 : 0, 0, 2, 0, ArquivoDestino, string.Empty, ArquivoOrigem));
        }

        /// <summary>
        /// Dados do usuário: CNPJ (18), inscrição estadual (15) e inscrição municipal (15).
        /// </summary>
        private string lerDadoUsuario(int inicio, int tamanho)
        {
            string dadosUsuario = new string(' ', 48);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Dados_Usuario(ref dadosUsuario));
            return dadosUsuario.PadRight(48).Substring(inicio, tamanho).Replace('\0', ' ').Trim();
        }

        public string ObterInscricaoEstadual()
        {
            return lerDadoUsuario(18, 15);
        }

        public string ObterInscricaoMunicipal()
        {
            return lerDadoUsuario(33, 15);
        }

        /// <summary>
        /// Número do ECF (3 dígitos) seguido do número da loja (4 dígitos).
        /// </summary>
        public short ObterNumeroLoja()
        {
            string dados = new string(' ', 7);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Numero_ECF_Loja(ref dados));
            return Util.ToInt16(dados.PadRight(7).Substring(3, 4));
        }

        /// <summary>
        /// Reduções restantes nos caracteres 46 a 51 dos dados da jornada; -1 se a leitura falhar.
        /// </summary>
        public short ObterNumeroReducoesRestantes()
        {
            string dadosJornada = new string(' ', 67);
            ControleECF.UltimoRetornoECF = API.EPSON.AnalisarRetornoECF(API.EPSON.EPSON_Obter_Dados_Jornada(ref dadosJornada));
            if (!ControleECF.UltimoRetornoECF.SucessoComando || dadosJornada.Length < 52) return -1;
            return Util.ToInt16(dadosJornada.Substring(46, 6));
        }

        public List<int> ObterCOOsInicialFinalDia()
        {
            ControleECF.UltimoRetornoECF = new RetornoECF() { SucessoComando = false, TipoMensagem = TiposMensagemRetornoECF.ErroFatal, Mensagem = "A impressora Epson não informa os COOs inicial e final do dia." };
            return null;
        }

        #endregion
    }
}
