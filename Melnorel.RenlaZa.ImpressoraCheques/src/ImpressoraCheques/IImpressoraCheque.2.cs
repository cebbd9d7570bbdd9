/*
 * Defines the operations a cheque-printer driver exposes. Each one reports its outcome through a
 * success flag and an optional message rather than a bare code, and serial ports are given by
 * number.
 */
using System;

namespace Melnorel.RenlaZa.ImpressoraCheques
{
    public interface IImpressoraCheque
    {
        RetornoFuncaoImpressoraCheque Inicializar();
        RetornoFuncaoImpressoraCheque AbrirPorta(int numeroPortaSerial);
        RetornoFuncaoImpressoraCheque FecharPorta();
        RetornoFuncaoImpressoraCheque TravarDocumento(bool travar);
        RetornoFuncaoImpressoraCheque ImprimirCheque(int numeroBanco, double valor, string favorecido, string cidade, DateTime data, string mensagem);
        RetornoFuncaoImpressoraCheque ImprimirTexto(string texto);
    }
}
