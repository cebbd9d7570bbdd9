/*
 * Impressora não fiscal Elgin (i7/i9) pela biblioteca HprtPrinter.dll (API.ELGIN). A biblioteca trabalha com
 * um handle: AbrirPorta cria o handle e abre a porta nele, FecharPorta fecha a porta e destrói o handle. O
 * texto com as tags do CFWin é dividido em trechos (TextoCFWin) e cada trecho vai pela função que o imprime.
 * As funções da biblioteca devolvem 0 em caso de sucesso.
 */
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.API;
using System;
using System.IO;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    internal class Elgin : IImpressoraNaoFiscal
    {
        #region Variáveis

        /// <summary>
        /// Modelo informado ao criar o handle: "4" (demais impressoras).
        /// </summary>
        private const string modeloImpressora = "4";

        /// <summary>
        /// Atributos de texto de PrtPrintTextW: sublinhado e comprimido; tamanho do texto expandido
        /// (largura e altura dupla).
        /// </summary>
        private const int atributoSublinhado = 0x01;
        private const int atributoComprimido = 0x80;
        private const int tamanhoTextoExpandido = 0x11;

        /// <summary>
        /// Tipos de código de PrtPrintBarCodeW / PrtPrintSymbolW.
        /// </summary>
        private const int tipoCodeBar128 = 73;
        private const int tipoQRCode = 0x03;

        private IntPtr handle = IntPtr.Zero;
        private int ret;
        private int numeroColunas = 48;
        private bool definiuLogotipo = false;

        #endregion

        #region Métodos privados

        private RetornoImpressoraNaoFiscal retornarFalha(int codigo)
        {
            return new RetornoImpressoraNaoFiscal(false, codigo, "Falha de comunicação com a impressora (" + codigo + ")");
        }

        /// <summary>
        /// Configuração de porta da biblioteca: rede (IP), serial com a velocidade, ou o nome da porta (ex.: USB).
        /// </summary>
        private string montarConfiguracaoPorta(string porta, string velocidadePorta)
        {
            if (porta.Contains(".")) return "NET," + porta;
            if (porta.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) return porta + ",BAUDRATE_" + velocidadePorta;
            return porta;
        }

        #endregion

        #region Métodos públicos

        public RetornoImpressoraNaoFiscal AbrirPorta(string porta, string velocidadePorta, int numeroColunasImpressao)
        {
            numeroColunas = numeroColunasImpressao;

            //Número da porta serial sem o prefixo (ex.: 1 = COM1)
            if (porta.Length < 3) porta = "COM" + porta;

            if (handle == IntPtr.Zero)
            {
                ret = ELGIN.PrtPrinterCreatorW(ref handle, modeloImpressora);
                if (ret != 0 || handle == IntPtr.Zero)
                {
                    handle = IntPtr.Zero;
                    return retornarFalha(ret);
                }
            }

            ret = ELGIN.PrtPortOpenW(handle, montarConfiguracaoPorta(porta, velocidadePorta));
            Util.GerarLog(TiposLog.Impressora, "Elgin - abrindo porta " + porta + ", retorno: " + ret);
            if (ret != 0) return retornarFalha(ret);

            ELGIN.PrtPrinterInitialize(handle);

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            foreach (TrechoImpressao trecho in TextoCFWin.Interpretar(texto, numeroColunas))
            {
                switch (trecho.Tipo)
                {
                    case TiposTrechoImpressao.Texto:
                        ELGIN.PrtSetTextBold(handle, trecho.Letra.HasFlag(TipoLetra.Negrito) ? 1 : 0);
                        ret = ELGIN.PrtPrintTextW(handle, trecho.Conteudo, (int)trecho.Alinhamento,
                                                  (trecho.Letra.HasFlag(TipoLetra.Sublinhado) ? atributoSublinhado : 0) | (trecho.Letra.HasFlag(TipoLetra.Comprimido) ? atributoComprimido : 0),
                                                  trecho.Letra.HasFlag(TipoLetra.Expandido) ? tamanhoTextoExpandido : 0);
                        break;
                    case TiposTrechoImpressao.QRCode:
                        ret = ELGIN.PrtPrintSymbolW(handle, tipoQRCode, trecho.Conteudo, 1, 6, 0, (int)Alinhamento.Centro);
                        break;
                    case TiposTrechoImpressao.CodeBar128:
                        //Conjunto de caracteres B do CODE128
                        ret = ELGIN.PrtPrintBarCodeW(handle, tipoCodeBar128, "{B" + trecho.Conteudo, 2, 50, (int)Alinhamento.Centro, 0);
                        break;
                    case TiposTrechoImpressao.SaltoLinhas:
                        if (Util.ToInt32(trecho.Conteudo) <= 0) continue;
                        ret = ELGIN.PrtFeedLine(handle, Util.ToInt32(trecho.Conteudo));
                        break;
                    case TiposTrechoImpressao.CorteParcial:
                    case TiposTrechoImpressao.CorteTotal:
                        ret = ELGIN.PrtCutPaper(handle, trecho.Tipo == TiposTrechoImpressao.CorteTotal ? 0 : 2, 0);
                        break;
                    case TiposTrechoImpressao.Logotipo:
                        //Só imprime o logotipo gravado na memória da impressora
                        if (!definiuLogotipo) continue;
                        ret = ELGIN.PrtPrintNVImageCompatible(handle, 1, 0);
                        break;
                    case TiposTrechoImpressao.Imagem:
                        if (trecho.Conteudo.IsNullOrTrimEmpty()) continue;
                        ret = ELGIN.PrtPrintImage(handle, trecho.Conteudo, 0);
                        break;
                }

                //Interrompe no primeiro trecho que falhar
                if (ret != 0)
                {
                    Util.GerarLog(TiposLog.Impressora, "Elgin - falha na impressão do trecho " + trecho.Tipo + ": '" + trecho.Conteudo + "' - Ret: " + ret);
                    return retornarFalha(ret);
                }
            }

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal FecharPorta()
        {
            if (handle == IntPtr.Zero) return new RetornoImpressoraNaoFiscal(true);

            ret = ELGIN.PrtPortClose(handle);
            ELGIN.PrtPrinterDestroy(handle);
            handle = IntPtr.Zero;
            if (ret != 0) return retornarFalha(ret);

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
        {
            ret = ELGIN.PrtCutPaper(handle, corteTotal ? 1 : 3, 0);
            if (ret != 0) return retornarFalha(ret);

            return new RetornoImpressoraNaoFiscal(true);
        }

        /// <summary>
        /// PrtCheckPrinterState: 0x00 on-line com papel, 0x20 papel no fim, 0x01 off-line, 0x02 tampa aberta,
        /// 0x21 sem papel; os demais são erro da impressora.
        /// </summary>
        public RetornoImpressoraNaoFiscal LerStatus()
        {
            int status;
            ret = ELGIN.PrtCheckPrinterState(handle, out status);
            Util.GerarLog(TiposLog.Impressora, "Elgin - status: " + status + " - Ret: " + ret);
            if (ret != 0) return new RetornoImpressoraNaoFiscal(false, ret, "Impressora desligada ou falha de comunicação");

            switch (status)
            {
                case 0x00:
                    return new RetornoImpressoraNaoFiscal(true, status, null);
                case 0x20:
                    return new RetornoImpressoraNaoFiscal(true, status, "O papel da impressora está acabando");
                case 0x01:
                    return new RetornoImpressoraNaoFiscal(false, status, "Impressora off-line");
                case 0x02:
                    return new RetornoImpressoraNaoFiscal(false, status, "Tampa da impressora aberta");
                case 0x21:
                    return new RetornoImpressoraNaoFiscal(false, status, "Fim de papel da impressora");
                default:
                    return new RetornoImpressoraNaoFiscal(false, status, "Erro na impressora (" + status + ")");
            }
        }

        public FabricanteImpressoraNaoFiscal ObterFabricante()
        {
            return FabricanteImpressoraNaoFiscal.Elgin;
        }

        /// <summary>
        /// PrtGetDrawerState: 0 = gaveta aberta (nível baixo), 1 = fechada (nível alto).
        /// </summary>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            int statusGaveta;
            ret = ELGIN.PrtGetDrawerState(handle, out statusGaveta);
            if (ret != 0) return TiposStatusGaveta.Indeterminado;

            if (statusGaveta == 0) return TiposStatusGaveta.Aberta;
            if (statusGaveta == 1) return TiposStatusGaveta.Fechada;
            return TiposStatusGaveta.Indeterminado;
        }

        public void AcionarGaveta()
        {
            ELGIN.PrtOpenDrawer(handle, 0, 100, 100);
        }

        /// <summary>
        /// Grava o bitmap na memória não volátil da impressora (imagem 1); o logotipo só é impresso depois de
        /// gravado.
        /// </summary>
        public bool DefinirLogotipo(string caminhoLogotipo)
        {
            definiuLogotipo = false;

            if (File.Exists(caminhoLogotipo) && handle != IntPtr.Zero)
            {
                ret = ELGIN.PrtDefineNVImageCompatibleW(handle, new string[] { caminhoLogotipo }, 1);
                Util.GerarLog(TiposLog.Impressora, "Elgin - definição do logotipo: " + ret);
                definiuLogotipo = (ret == 0);
            }

            return definiuLogotipo;
        }

        #endregion
    }
}
