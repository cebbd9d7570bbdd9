/*
 * Impressora não fiscal Daruma (linha DUAL) pela biblioteca DarumaFrameWork.dll (API.DARUMA). A biblioteca
 * recebe o texto com a sua própria linguagem de tags, então o texto com as tags do CFWin é dividido em
 * trechos (TextoCFWin) e remontado nas tags da DUAL; as imagens vão por função própria. Os retornos são
 * interpretados por DARUMA.TratarRetorno (1, 2 e 3 são sucesso).
 */
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.API;
using System.IO;
using System.Text;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    internal class Daruma : IImpressoraNaoFiscal
    {
        #region Variáveis

        private int ret;
        private string msgErro;
        private int numeroColunas = 48;
        private bool definiuLogotipo = false;

        #endregion

        #region Métodos privados

        /// <summary>
        /// Envia à impressora o texto já nas tags da DUAL.
        /// </summary>
        private int enviarTexto(StringBuilder texto)
        {
            if (texto.Length == 0) return 1;

            Util.GerarLog(TiposLog.Impressora, "Daruma - imprimindo texto:\r\n" + texto);
            int retorno = DARUMA.iImprimirTexto_DUAL_DarumaFramework(texto.ToString(), texto.Length);
            texto.Clear();
            return retorno;
        }

        /// <summary>
        /// Trecho de texto nas tags da DUAL: centralização, negrito, comprimido, expandido e sublinhado.
        /// </summary>
        private string converterTrechoTexto(TrechoImpressao trecho)
        {
            string abertura = string.Empty, fechamento = string.Empty;
            if (trecho.Alinhamento == Alinhamento.Centro) { abertura += "<ce>"; fechamento = "</ce>" + fechamento; }
            if (trecho.Letra.HasFlag(TipoLetra.Negrito)) { abertura += "<b>"; fechamento = "</b>" + fechamento; }
            if (trecho.Letra.HasFlag(TipoLetra.Comprimido)) { abertura += "<c>"; fechamento = "</c>" + fechamento; }
            if (trecho.Letra.HasFlag(TipoLetra.Expandido)) { abertura += "<e>"; fechamento = "</e>" + fechamento; }
            if (trecho.Letra.HasFlag(TipoLetra.Sublinhado)) { abertura += "<s>"; fechamento = "</s>" + fechamento; }

            //Cada linha leva suas tags, pois a quebra de linha é uma tag própria (<l></l>)
            string[] linhas = trecho.Conteudo.Split('\n');
            for (int i = 0; i < linhas.Length; i++)
                if (linhas[i].Length > 0) linhas[i] = abertura + linhas[i] + fechamento;

            return string.Join("<l></l>", linhas);
        }

        #endregion

        #region Métodos públicos

        public RetornoImpressoraNaoFiscal AbrirPorta(string porta, string velocidadePorta, int numeroColunasImpressao)
        {
            numeroColunas = numeroColunasImpressao;

            //Número da porta serial sem o prefixo (ex.: 1 = COM1)
            if (porta.Length < 3) porta = "COM" + porta;

            //Parâmetros gerais da DLL: configurados uma única vez
            if (!ImpressoraNaoFiscal.ConfigurouParametrosDLLDaruma)
            {
                DARUMA.regAguardarProcesso_DUAL_DarumaFramework("1");
                DARUMA.iConfigurarGuilhotina_DUAL_DarumaFramework(1, 5);
                ImpressoraNaoFiscal.ConfigurouParametrosDLLDaruma = true;
            }

            DARUMA.regPortaComunicacao_DUAL_DarumaFramework(porta);
            DARUMA.regVelocidade_DUAL_DarumaFramework(velocidadePorta);

            ret = DARUMA.rStatusImpressora_DUAL_DarumaFramework();
            Util.GerarLog(TiposLog.Impressora, "Daruma - abrindo porta " + porta + ", retorno: " + ret);
            if (!DARUMA.TratarRetorno(ret, out msgErro)) return new RetornoImpressoraNaoFiscal(false, ret, msgErro);

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            StringBuilder textoDual = new StringBuilder();

            foreach (TrechoImpressao trecho in TextoCFWin.Interpretar(texto, numeroColunas))
            {
                ret = 1;
                switch (trecho.Tipo)
                {
                    case TiposTrechoImpressao.Texto:
                        textoDual.Append(converterTrechoTexto(trecho));
                        break;
                    case TiposTrechoImpressao.QRCode:
                        textoDual.Append("<ce><qrcode>" + trecho.Conteudo + "</qrcode></ce>");
                        break;
                    case TiposTrechoImpressao.CodeBar128:
                        textoDual.Append("<ce><code128>" + trecho.Conteudo + "</code128></ce>");
                        break;
                    case TiposTrechoImpressao.SaltoLinhas:
                        if (Util.ToInt32(trecho.Conteudo) > 0) textoDual.Append("<sl>" + Util.ToInt32(trecho.Conteudo).ToString("00") + "</sl>");
                        break;
                    case TiposTrechoImpressao.CorteParcial:
                    case TiposTrechoImpressao.CorteTotal:
                        textoDual.Append("<gui></gui>");
                        break;
                    case TiposTrechoImpressao.Logotipo:
                        //Só imprime o logotipo enviado à memória da impressora
                        if (definiuLogotipo) textoDual.Append("<bmp></bmp>");
                        break;
                    case TiposTrechoImpressao.Imagem:
                        if (trecho.Conteudo.IsNullOrTrimEmpty()) break;
                        ret = enviarTexto(textoDual);
                        if (DARUMA.TratarRetorno(ret, out msgErro)) ret = DARUMA.iImprimirBMP_DUAL_DarumaFramework(trecho.Conteudo);
                        break;
                }

                if (!DARUMA.TratarRetorno(ret, out msgErro)) return new RetornoImpressoraNaoFiscal(false, ret, msgErro);
            }

            ret = enviarTexto(textoDual);
            if (!DARUMA.TratarRetorno(ret, out msgErro)) return new RetornoImpressoraNaoFiscal(false, ret, msgErro);

            return new RetornoImpressoraNaoFiscal(true);
        }

        /// <summary>
        /// A DUAL não mantém porta aberta entre os comandos: nada a fechar.
        /// </summary>
        public RetornoImpressoraNaoFiscal FecharPorta()
        {
            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
        {
            ret = DARUMA.iImprimirTexto_DUAL_DarumaFramework("<gui></gui>", 0);
            if (!DARUMA.TratarRetorno(ret, out msgErro)) return new RetornoImpressoraNaoFiscal(false, ret, msgErro);

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal LerStatus()
        {
            ret = DARUMA.rStatusImpressora_DUAL_DarumaFramework();
            Util.GerarLog(TiposLog.Impressora, "Daruma - status: " + ret);
            if (!DARUMA.TratarRetorno(ret, out msgErro)) return new RetornoImpressoraNaoFiscal(false, ret, msgErro);

            return new RetornoImpressoraNaoFiscal(true);
        }

        public FabricanteImpressoraNaoFiscal ObterFabricante()
        {
            return FabricanteImpressoraNaoFiscal.Daruma;
        }

        /// <summary>
        /// rStatusGaveta devolve no parâmetro 1 para gaveta aberta e 0 para fechada.
        /// </summary>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            int statusGaveta = -1;
            ret = DARUMA.rStatusGaveta_DUAL_DarumaFramework(ref statusGaveta);
            if (!DARUMA.TratarRetorno(ret, out msgErro)) return TiposStatusGaveta.Indeterminado;

            if (statusGaveta == 1) return TiposStatusGaveta.Aberta;
            if (statusGaveta == 0) return TiposStatusGaveta.Fechada;
            return TiposStatusGaveta.Indeterminado;
        }

        public void AcionarGaveta()
        {
            DARUMA.iAcionarGaveta_DUAL_DarumaFramework();
        }

        /// <summary>
        /// Envia o bitmap à memória da impressora; o logotipo só é impresso depois de enviado.
        /// </summary>
        public bool DefinirLogotipo(string caminhoLogotipo)
        {
            definiuLogotipo = false;

            if (File.Exists(caminhoLogotipo))
            {
                ret = DARUMA.iEnviarBMP_DUAL_DarumaFramework(caminhoLogotipo);
                Util.GerarLog(TiposLog.Impressora, "Daruma - definição do logotipo: " + ret);
                definiuLogotipo = DARUMA.TratarRetorno(ret, out msgErro);
            }

            return definiuLogotipo;
        }

        #endregion
    }
}
