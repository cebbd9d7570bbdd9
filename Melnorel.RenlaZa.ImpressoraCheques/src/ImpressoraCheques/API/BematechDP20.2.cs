/*
 * Declares P/Invoke bindings to five functions in the native BEMADP32.dll, each taking strings or
 * integers and returning an integer status code unchanged. The printer class in the parent
 * namespace treats 1 as success. Strings are marshalled with the DllImport default character set.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ImpressoraCheques.API
{
    class BematechDP20
    {
        [DllImport("BEMADP32.dll")]
        internal static extern int Bematech_DP_IniciaPorta(string Porta);

        [DllImport("BEMADP32.dll")]
        internal static extern int Bematech_DP_FechaPorta();

        [DllImport("BEMADP32.dll")]
        internal static extern int Bematech_DP_ImprimeCheque(string NumBanco, string Valor, string Favorecido, string Cidade, string Data, string Msg);

        [DllImport("BEMADP32.dll")]
        internal static extern int Bematech_DP_ImprimeTexto(string BufTrans, Int32 AvancaLinha);

        [DllImport("BEMADP32.dll")]
        internal static extern Int32 Bematech_DP_TravaDocumento(Int32 Trava);
    }
}
