/*
 * Product classifications for the PFWin import, numbered 0 to 3, so an unset field reads as
 * Revenda.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Enumerador criado propositalmente para a importação de produtos a partir do PFWin, e que inclui os lançamentos de compras na
    /// base PowFull
    /// </summary>
    public enum ClassificacoesProdutosPFWin
    {
        Revenda = 0,
        MaterialConsumo = 1,
        AtivoImobilizado = 2,
        CestaBasica = 3
    }
}
