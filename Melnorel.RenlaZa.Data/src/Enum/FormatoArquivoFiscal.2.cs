/*
 * SPED is the only format and also the zero value, so an unset field means SPED.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Referência aos formatos de arquivo fiscal suportados
    /// </summary>
    public enum FormatoArquivoFiscal
    {
        SPED = 0
    }
}
