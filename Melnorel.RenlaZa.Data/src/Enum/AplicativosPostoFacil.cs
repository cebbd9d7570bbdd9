/*
 * Numbers the suite's applications 1 to 4. Despite the hex notation these are not bit flags, since
 * 0x03 equals 0x01 | 0x02.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Aplicativos que compõe o Pow Full
    /// </summary>
    public enum AplicativosPostoFacil
    {
        PDV = 0x01,
        PDA = 0x02,
        ServicoReplicador = 0x03,
        GerenciadorFilasTarefas = 0x04
    }
}
