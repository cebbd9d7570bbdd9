/*
 * Product classifications numbered 0 to 3, with resale as 0, so an unset value reads as Revenda.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Nomenclatura das classificações de produtos para PF Win
    /// </summary>
    public enum ClassificacoesProdutosPFWin
    {
        Revenda = 0,
        MaterialConsumo = 1,
        AtivoImobilizado = 2,
        CestaBasica = 3,
        Ativo = AtivoImobilizado,
        Consumo = MaterialConsumo
    }
}
