/*
 * Impressora não fiscal Bematech (MP-4200 TH e família) pela biblioteca mp2032.dll (API.BEMATECH). O texto
 * com as tags do CFWin é dividido em trechos (TextoCFWin) e cada trecho vai pela função da biblioteca que
 * o imprime. As funções da biblioteca devolvem 1 em caso de sucesso.
 */
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.API;
using System;
using System.IO;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    internal class Bematech : IImpressoraNaoFiscal
    {
        #region Variáveis

        /// <summary>
        /// Modelo configurado na biblioteca: MP-4200 TH.
        /// </summary>
        private const int modeloImpressora = 1;

        private int ret;
        private int numeroColunas = 48;
        private bool definiuLogotipo = false;

        #endregion

        #region Métodos privados

        /// <summary>
        /// Monta o retorno de falha para o código devolvido pela biblioteca.
        /// </summary>
        private RetornoImpressoraNaoFiscal retornarFalha(int codigo)
        {
            if (codigo == 0) return new RetornoImpressoraNaoFiscal(false, codigo, "Sem comunicação com a impressora");
            return new RetornoImpressoraNaoFiscal(false, codigo, "Erro na execução do comando na impressora (" + codigo + ")");
        }

        #endregion

        #region Métodos públicos

        public RetornoImpressoraNaoFiscal AbrirPorta(string porta, string velocidadePorta, int numeroColunasImpressao)
        {
            numeroColunas = numeroColunasImpressao;

            //Número da porta serial sem o prefixo (ex.: 1 = COM1)
            if (porta.Length < 3) porta = "COM" + porta;

            BEMATECH.ConfiguraModeloImpressora(modeloImpressora);
            if (porta.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) BEMATECH.ConfiguraTaxaSerial(Util.ToInt32(velocidadePorta));

            ret = BEMATECH.IniciaPorta(porta);
            Util.GerarLog(TiposLog.Impressora, "Bematech - abrindo porta " + porta + ", retorno: " + ret);
            if (ret != 1) return retornarFalha(ret);

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            foreach (TrechoImpressao trecho in TextoCFWin.Interpretar(texto, numeroColunas))
            {
                switch (trecho.Tipo)
                {
                    case TiposTrechoImpressao.Texto:
                        //Alinhamento (ESC a n) e texto com a formatação do trecho
                        BEMATECH.ComandoTX("\x1B" + "a" + (char)(int)trecho.Alinhamento, 3);
                        ret = BEMATECH.FormataTX(trecho.Conteudo, trecho.Letra.HasFlag(TipoLetra.Comprimido) ? 1 : 0, 0, trecho.Letra.HasFlag(TipoLetra.Sublinhado) ? 1 : 0,
                                                 trecho.Letra.HasFlag(TipoLetra.Expandido) ? 1 : 0, trecho.Letra.HasFlag(TipoLetra.Negrito) ? 1 : 0);
                        break;
                    case TiposTrechoImpressao.QRCode:
                        ret = BEMATECH.ImprimeCodigoQRCODE(1, 6, 0, 0, 1, trecho.Conteudo);
                        break;
                    case TiposTrechoImpressao.CodeBar128:
                        BEMATECH.ConfiguraCodigoBarras(50, 2, 0, 0, 0);
                        ret = BEMATECH.ImprimeCodigoBarrasCODE128(trecho.Conteudo);
                        break;
                    case TiposTrechoImpressao.SaltoLinhas:
                        if (Util.ToInt32(trecho.Conteudo) <= 0) continue;
                        ret = BEMATECH.BematechTX(new string('\n', Util.ToInt32(trecho.Conteudo)));
                        break;
                    case TiposTrechoImpressao.CorteParcial:
                    case TiposTrechoImpressao.CorteTotal:
                        ret = BEMATECH.AcionaGuilhotina(trecho.Tipo == TiposTrechoImpressao.CorteTotal ? 1 : 0);
                        break;
                    case TiposTrechoImpressao.Logotipo:
                        //Só imprime o logotipo gravado na memória da impressora
                        if (!definiuLogotipo) continue;
                        ret = BEMATECH.PrintNVBitmap(1, 0);
                        break;
                    case TiposTrechoImpressao.Imagem:
                        if (trecho.Conteudo.IsNullOrTrimEmpty()) continue;
                        ret = BEMATECH.ImprimeBmpEspecial(trecho.Conteudo, 100, 100, 0);
                        break;
                }

                //Interrompe no primeiro trecho que falhar
                if (ret != 1)
                {
                    Util.GerarLog(TiposLog.Impressora, "Bematech - falha na impressão do trecho " + trecho.Tipo + ": '" + trecho.Conteudo + "' - Ret: " + ret);
                    return retornarFalha(ret);
                }
            }

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal FecharPorta()
        {
            ret = BEMATECH.FechaPorta();
            if (ret != 1) return retornarFalha(ret);

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
        {
            ret = BEMATECH.AcionaGuilhotina(corteTotal ? 1 : 0);
            if (ret != 1) return retornarFalha(ret);

            return new RetornoImpressoraNaoFiscal(true);
        }

        /// <summary>
        /// Le_Status devolve o byte de status: 24 = on-line com papel, 5 = pouco papel, 32 = sem papel,
        /// 9 = tampa aberta, 0 = desligada ou sem comunicação.
        /// </summary>
        public RetornoImpressoraNaoFiscal LerStatus()
        {
            ret = BEMATECH.Le_Status();
            Util.GerarLog(TiposLog.Impressora, "Bematech - status: " + ret);

            switch (ret)
            {
                case 24:
                    return new RetornoImpressoraNaoFiscal(true, ret, null);
                case 5:
                    return new RetornoImpressoraNaoFiscal(true, ret, "O papel da impressora está acabando");
                case 32:
                    return new RetornoImpressoraNaoFiscal(false, ret, "Fim de papel da impressora");
                case 9:
                    return new RetornoImpressoraNaoFiscal(false, ret, "Tampa da impressora aberta");
                case 0:
                    return new RetornoImpressoraNaoFiscal(false, ret, "Impressora desligada ou falha de comunicação");
                default:
                    return new RetornoImpressoraNaoFiscal(false, ret, "Status da impressora não reconhecido (" + ret + ")");
            }
        }

        public FabricanteImpressoraNaoFiscal ObterFabricante()
        {
            return FabricanteImpressoraNaoFiscal.Bematech;
        }

        /// <summary>
        /// Le_Status_Gaveta: 1 = gaveta aberta, 0 = fechada; outro valor não informa o estado.
        /// </summary>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            ret = BEMATECH.Le_Status_Gaveta();
            if (ret == 1) return TiposStatusGaveta.Aberta;
            if (ret == 0) return TiposStatusGaveta.Fechada;
            return TiposStatusGaveta.Indeterminado;
        }

        /// <summary>
        /// Envia o pulso de abertura da gaveta (ESC v n).
        /// </summary>
        public void AcionarGaveta()
        {
            BEMATECH.ComandoTX("\x1B" + "v" + (char)140, 3);
        }

        /// <summary>
        /// Grava o bitmap na memória não volátil da impressora; o logotipo só é impresso depois de gravado.
        /// </summary>
        public bool DefinirLogotipo(string caminhoLogotipo)
        {
            definiuLogotipo = false;

            if (File.Exists(caminhoLogotipo))
            {
                ret = BEMATECH.Define1NVBitmap(caminhoLogotipo);
                Util.GerarLog(TiposLog.Impressora, "Bematech - definição do logotipo: " + ret);
                definiuLogotipo = (ret == 1);
            }

            return definiuLogotipo;
        }

        #endregion
    }
}
