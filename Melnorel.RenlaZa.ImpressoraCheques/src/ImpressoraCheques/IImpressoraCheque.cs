/*
 * Contract that every cheque printer model implements. Inicializar prepares the files, AbrirPorta
 * must precede the print and lock calls, and FecharPorta ends the session. Every call returns a
 * RetornoFuncaoImpressoraCheque.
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
