/*
 * Imports the DarumaFrameWork.dll functions for a non-fiscal printer and turns their integer
 * return codes into text. TratarRetorno pairs with each call: the caller passes the code it got
 * and receives a success flag plus a message to show or log.
 */
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal.API
{
    /// <summary>
    /// All imports are public static. No CharSet is given, so strings use the default ANSI
    /// marshalling.
    /// </summary>
    internal class DARUMA
    {
        #region Importar funções DLL

        /// <summary>
        /// Imprime o conteúdo da string passada em pszTexto
        /// </summary>
        /// <param name="pszTexto">String com texto a ser impresso</param>
        /// <param name="iTam">Tamanho da string passada no parâmetro</param>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int iImprimirTexto_DUAL_DarumaFramework(string pszTexto, int iTam);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int eBuscarPortaVelocidade_DUAL_DarumaFramework();

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regAlterarValor_Daruma(string pszPathChave, string pszValor);

        /// <summary>
        /// VBByRefStr passes the string by reference as a writable buffer and copies the native
        /// result back into it. The caller must therefore presize pszValor, for example with
        /// spaces, so the reply fits.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int regRetornaValorChave_DarumaFramework(string pszProduto, string pszChave, [MarshalAs(UnmanagedType.VBByRefStr)]ref string pszValor);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int iConfigurarGuilhotina_DUAL_DarumaFramework(int iHabilitar, int iQtdeLinha);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regAguardarProcesso_DUAL_DarumaFramework(string pszParametro);

        /// <summary>
        /// The status reply uses the same writable-buffer marshalling in pszRetornar, and the index
        /// and return type go in as strings.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int rConsultaStatusImpressora_DUAL_DarumaFramework(string pszIndice, string pszTipoRetorno, [MarshalAs(UnmanagedType.VBByRefStr)]ref string pszRetornar);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regPortaComunicacao_DUAL_DarumaFramework(string porta);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regVelocidade_DUAL_DarumaFramework(string velocidadePorta);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int rStatusImpressora_DUAL_DarumaFramework();

        [DllImport("DarumaFrameWork.dll")]
        public static extern int iAcionarGaveta_DUAL_DarumaFramework();

        /// <summary>
        /// The drawer status comes back through the ref int, separately from the int return value.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int rStatusGaveta_DUAL_DarumaFramework(ref int iStatusGaveta);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regModoGaveta_DUAL_DarumaFramework(string stParametro);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int iEnviarBMP_DUAL_DarumaFramework(string pszArqOrigem);

        [DllImport("DarumaFrameWork.dll")]
        public static extern int iImprimirBMP_DUAL_DarumaFramework(string stArqOrigem);

        #endregion

        #region Métodos internos

        /// <summary>
        /// Se o código de retorno for maior que 0, o processamento ocorreu com sucesso.
        /// </summary>
        internal static bool TratarRetorno(int iRetMetodo, out string strRetorno)
        {
            // Only codes 1, 2 and 3 return true. Zero, the listed negatives and any other value,
            // positive ones included, fall through to the false return. Example: 4 reaches default
            // and yields false with the unknown-error text.
            strRetorno = string.Empty;

            switch (iRetMetodo)
            {
                // The three success codes differ only in their message: plain success and the two
                // contingency modes.
                case 1:
                    {
                        strRetorno = "[1] - Comando executado com sucesso";
                        return true;
                    }
                case 2:
                    {
                        strRetorno = "[2] - Comando executado com sucesso (em contingência offline)";
                        return true;
                    }
                case 3:
                    {
                        strRetorno = "[3] - Comando executado com sucesso (em contingência online)";
                        return true;
                    }
                // Failure cases only set the message and break, leaving the return to the shared
                // false at the end.
                case 0:
                    {
                        strRetorno = "[0] - Não foi possível comunicar com a impressora não fiscal";
                        break;
                    }
                case -1:
                    {
                        strRetorno = "[-1] - Erro encontrado na execução do método";
                        break;
                    }
                // Codes -2 to -5 carry messages that name the webservice as their source, not the
                // printer link.
                case -2:
                    {
                        strRetorno = "[-2] - Chave Inválida (Erro retornado pelo webservice)";
                        break;
                    }
                case -3:
                    {
                        strRetorno = "[-3] - Falha no schema XML (Erro retornado pelo webservice)";
                        break;
                    }
                case -4:
                    {
                        strRetorno = "[-4] - XML fora do padrão (Erro retornado pelo webservice)";
                        break;
                    }
                case -5:
                    {
                        strRetorno = "[-5] - Erro genérico (Erro retornado pelo webservice)";
                        break;
                    }
                case -6:
                    {
                        strRetorno = "[-6] - Impressora Desligada";
                        break;
                    }
                case -8:
                    {
                        strRetorno = "[-8] - Usuário não Autorizado";
                        break;
                    }
                case -9:
                    {
                        strRetorno = "[-9] - Usuário não Licenciado";
                        break;
                    }
                case -11:
                    {
                        strRetorno = "[-11] - Índice inexistente passado como parâmetro";
                        break;
                    }
                case -12:
                    {
                        strRetorno = "[-12] - Pagamento informado não existe no cupom";
                        break;
                    }
                case -21:
                    {
                        strRetorno = "[-21] - Não existe acréscimo ou desconto a ser cancelado";
                        break;
                    }
                case -30:
                    {
                        strRetorno = "[-30] - Lista não possui itens.";
                        break;
                    }
                case -31:
                    {
                        strRetorno = "[-31] - Quantidade informada não pode ser maior que a quantidade vendida";
                        break;
                    }
                case -52:
                    {
                        strRetorno = "[-52] - Erro ao gravar em arquivo temporário de XML";
                        break;
                    }
                case -99:
                    {
                        strRetorno = "[-99] - Parâmetro inválido ou ponteiro nulo de parâmetro";
                        break;
                    }
                case -100:
                    {
                        strRetorno = "[-100] - Estado do cupom inválido para execução do método";
                        break;
                    }
                case -120:
                    {
                        strRetorno = "[-120] - Encontrada tag inválida";
                        break;
                    }
                case -121:
                    {
                        strRetorno = "[-121] - Estrutura Invalida";
                        break;
                    }
                case -122:
                    {
                        strRetorno = "[-122] - Tag obrigatória não foi informada";
                        break;
                    }
                case -123:
                    {
                        strRetorno = "[-123] - Tag obrigatória não tem valor preenchido";
                        break;
                    }
                // Codes -130 to -135 report NFCe state errors and take the same false path as the
                // other failures.
                case -130:
                    {
                        strRetorno = "[-130] - NFCe ja esta aberta";
                        break;
                    }
                case -131:
                    {
                        strRetorno = "[-131] - NFCe não esta aberta";
                        break;
                    }
                case -132:
                    {
                        strRetorno = "[-132] - NFCe não em fase de venda";
                        break;
                    }
                case -133:
                    {
                        strRetorno = "[-133] - NFCe não em fase de totalização";
                        break;
                    }
                case -134:
                    {
                        strRetorno = "[-134] - NFCe não em fase de pagamento";
                        break;
                    }
                case -135:
                    {
                        strRetorno = "[-135] - NFCe não em fase de encerramento";
                        break;
                    }
                // Any code not listed, such as -7 or -10, gets the generic unknown-error text and
                // also returns false.
                default:
                    {
                        strRetorno = "Erro desconhecido";
                        break;
                    }
            }

            // Reached by zero, every negative case and default, with strRetorno already holding
            // the message for the caller.
            return false;
        }

        #endregion
    }
}
