/*
 * Declares entry points into the native SI300.DLL for a non-fiscal printer: registering the port
 * and options, reading drawer, guillotine and document status, and printing text, images and
 * in-memory BMPs. TratarRetorno reduces an int result to success or to one of a few messages.
 * Codes are read differently than for DarumaFrameWork: here only 1 means success, and -8 refers to
 * an image, not to authorization.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal.API
{
    class SWEDA
    {
        #region DLLImoports
        [DllImport("SI300.DLL")]
        public static extern Int32 SI300_eBuscarPortaVelocidade();

        /// <summary>
        /// Unlike the DARUMA status query, the index and return type are ints here; ret is a
        /// VBByRefStr buffer whose length on entry bounds the reply.
        /// </summary>
        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_rConsultaStatusImpressora(int indice, int retorno, [MarshalAs(UnmanagedType.VBByRefStr)] ref String ret);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_rStatusGuilhotina();

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_rStatusDocumento();

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_fecharPorta();

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_regEnterFinal(String valor);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_regTabulacao(String tab);

        /// <summary>
        /// Método gravando a porta de comunicação da impressora.
        /// </summary>
        /// <param name="porta">COM1, COM2, COM3,…</param>        
        /// <returns></returns>
        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_regPortaComunicacao(String porta);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_regCodePageAutomatico(String value);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_regModoGaveta(String status);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_iAcionarGaveta();

        /// <summary>
        /// The drawer state comes back as text in a caller-sized buffer, not through a ref int as
        /// in DARUMA.
        /// </summary>
        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_rStatusGaveta([MarshalAs(UnmanagedType.VBByRefStr)] ref String pszGavetaStatus);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_iImprimirTexto(String texto, int tamanho);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_iImprimirImagem(String arq);

        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_iCarregarBMPMemoria(String path, int tipo);

        /// <summary>
        /// It takes no argument, so what it prints is decided by native state, not by this call.
        /// </summary>
        [DllImport("SI300.DLL", CallingConvention = CallingConvention.Winapi)]
        public static extern int SI300_iImprimirBMPMemoria();
        #endregion


        #region Metodos
        /// <summary>
        /// On 1 it returns true and leaves msgErro null, so callers must check for null before
        /// using it. Otherwise it returns false with a message: -99, 0 and -8 get their own text,
        /// and any other code, for example -5, gets "Erro desconhecido".
        /// </summary>
        public static bool TratarRetorno(int ret, out string msgErro)
        {
            msgErro = null;

            if (ret == 1)// SUCESSO 
                return true;

            // This is set before the checks, so any code not matched below keeps the generic text.
            msgErro = "Erro desconhecido";

            if (ret == -99)
                msgErro = "Parâmetro inválido";

            else if (ret == 0)
                msgErro = "Sem comunicação com a impressora";
            else if (ret == -8)
                msgErro = "Não foi possível localizar a imagem";

            return false;
        }

        #endregion
    }
}
