/*
 * Declares entry points into the native DarumaFrameWork.dll for a non-fiscal printer: firing the
 * drawer and reading its status, printing text and BMP files, registering port and speed, setting
 * up the guillotine, and querying status. Each entry point returns an int code, and TratarRetorno
 * turns such a code into a readable message plus a success flag. No CharSet is given on any
 * import, so every plain string parameter is passed as an ANSI byte string. The two status reads
 * that return text write into VBByRefStr buffers whose size the caller sets.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal.API
{
    class DARUMA
    {
        #region DLLImoports

        [DllImport("DarumaFrameWork.dll")]
        public static extern int iAcionarGaveta_DUAL_DarumaFramework();


        /// <summary>
        /// The drawer state is written into the caller's int through the reference, and the int
        /// returned is a separate value.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int rStatusGaveta_DUAL_DarumaFramework(ref int iStatusGaveta);

        /// <summary>
        /// LPStr sends the text as a null-terminated ANSI string in the system code page, so
        /// characters that page cannot represent are replaced before they reach the printer; iTam
        /// is passed alongside as a plain int.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int iImprimirTexto_DUAL_DarumaFramework(
          [In] [MarshalAs(UnmanagedType.LPStr)]string pszTexto,
          int iTam
          );

        [DllImport("DarumaFrameWork.dll")]
        public static extern int eBuscarPortaVelocidade_DUAL_DarumaFramework();

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regAlterarValor_Daruma(
          string pszPathChave,
          string pszValor
          );

        /// <summary>
        /// With VBByRefStr the native side gets a buffer as long as the string passed in, and its
        /// contents are copied back into pszValor, so the caller must pre-size pszValor to hold the
        /// longest value expected.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int regRetornaValorChave_DarumaFramework(
          string pszProduto,
          string pszChave,
          [MarshalAs(UnmanagedType.VBByRefStr)] ref String pszValor
          );

        [DllImport("DarumaFrameWork.dll")]
        public static extern int iConfigurarGuilhotina_DUAL_DarumaFramework(
          int iHabilitar,
          int iQtdeLinha
          );

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regAguardarProcesso_DUAL_DarumaFramework(
            string pszParametro
          );

        /// <summary>
        /// This uses the same VBByRefStr contract as regRetornaValorChave_DarumaFramework, so the
        /// length of pszRetornar on entry limits what can come back.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")]
        public static extern int rConsultaStatusImpressora_DUAL_DarumaFramework(
          string pszIndice,
          string pszTipoRetorno,
          [MarshalAs(UnmanagedType.VBByRefStr)] ref String pszRetornar
          );

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regPortaComunicacao_DUAL_DarumaFramework(
           string porta
          );

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regVelocidade_DUAL_DarumaFramework(
           string velocidadePorta
          );

        [DllImport("DarumaFrameWork.dll")]
        public static extern int rStatusImpressora_DUAL_DarumaFramework();

        [DllImport("DarumaFrameWork.dll")]
        public static extern int regModoGaveta_DUAL_DarumaFramework(
            string stParametro 
          );

        [DllImport("DarumaFrameWork.dll")]
        public static extern int iEnviarBMP_DUAL_DarumaFramework(
           string pszArqOrigem
          );
        #endregion



        /// <summary>
        /// Maps a DARUMA result code to a message and reports success: only 1, 2 and 3 return true,
        /// and every other value, zero included, returns false. For example, -6 yields "[-6] -
        /// Impressora Desligada" and false, while 2 yields the offline-contingency success text and
        /// true. Codes without their own case, such as -50 or 4, fall to default and read "Erro
        /// desconhecido".
        /// </summary>
        internal static bool TratarRetorno(int iRetMetodo, out string strRetorno)
        {
            // An out parameter must be assigned on every path, and each switch branch then
            // overwrites this empty value.
            strRetorno = string.Empty;

            switch (iRetMetodo)
            {
                case -135: strRetorno = "[-135] - NFCe não em fase de encerramento"; break;
                case -134: strRetorno = "[-134] - NFCe não em fase de pagamento"; break;
                case -133: strRetorno = "[-133] - NFCe não em fase de totalização"; break;
                case -132: strRetorno = "[-132] - NFCe não em fase de venda"; break;
                case -131: strRetorno = "[-131] - NFCe não esta aberta"; break;
                case -130: strRetorno = "[-130] - NFCe ja esta aberta"; break;
                // -124 through -129 have explicit cases but share the generic unknown-error text
                // with the default branch.
                case -129: strRetorno = "Erro desconhecido"; break;
                case -128: strRetorno = "Erro desconhecido"; break;
                case -127: strRetorno = "Erro desconhecido"; break;
                case -126: strRetorno = "Erro desconhecido"; break;
                case -125: strRetorno = "Erro desconhecido"; break;
                case -124: strRetorno = "Erro desconhecido"; break;
                case -123: strRetorno = "[-123] - Tag obrigatória não tem valor preenchido"; break;
                case -122: strRetorno = "[-122] - Tag obrigatória não foi informada"; break;
                case -121: strRetorno = "[-121] - Estrutura Invalida"; break;
                case -120: strRetorno = "[-120] - Encontrada tag inválida"; break;
                case -100: strRetorno = "[-100] - Estado do cupom inválido para execução do método"; break;
                case -99: strRetorno = "[-99] - Parâmetro inválido ou ponteiro nulo de parâmetro"; break;
                case -52: strRetorno = "[-52] - Erro ao gravar em arquivo temporário de XML"; break;
                case -31: strRetorno = "[-31] - Quantidade informada não pode ser maior que a quantidade vendida"; break;
                case -30: strRetorno = "[-30] - Lista não possui itens."; break;
                case -21: strRetorno = "[-21] - Não existe acréscimo ou desconto a ser cancelado"; break;
                case -12: strRetorno = "[-12] - Pagamento informado não existe no cupom"; break;
                case -11: strRetorno = "[-11] - Índice inexistente passado como parâmetro"; break;
                case -9:  strRetorno = "[-9] - Usuário não Licenciado"; break;
                case -8:  strRetorno = "[-8] - Usuário não Autorizado"; break;
                case -6:  strRetorno = "[-6] - Impressora Desligada"; break;
                case -5:  strRetorno = "[-5] - Erro genérico (Erro retornado pelo webservice)"; break;
                case -4:  strRetorno = "[-4] - XML fora do padrão (Erro retornado pelo webservice)"; break;
                case -3:  strRetorno = "[-3] - Falha no schema XML (Erro retornado pelo webservice)"; break;
                case -2:  strRetorno = "[-2] - Chave Inválida (Erro retornado pelo webservice)"; break;
                case -1:  strRetorno = "[-1] - Erro encontrado na execução do método"; break;
                case  0:  strRetorno = "[0] - Não foi possível comunicar com a impressora não fiscal"; break;
                // The success cases return directly instead of breaking, so they never reach the
                // final return false.
                case  1:  strRetorno = "[1] - Comando executado com sucesso"; return true;
                case  2:  strRetorno = "[2] - Comando executado com sucesso (em contingência offline)"; return true;
                case  3:  strRetorno = "[3] - Comando executado com sucesso (em contingência online)"; return true;
                default:  strRetorno = "Erro desconhecido"; break;
            }

            // Every case that ends in break reaches this line, which covers all failure codes and
            // the default.
            return false;
        }


    }
}
