/*
 * Holds an item's id, description and a per-shift maximum transfer quantity, with no logic.
 */
namespace Melnorel.RenlaZa.UI
{
    class ItemTransferenciaEstoqueDepositoNegativo
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public double QtdMaximaTransferenciaNesteTurno { get; set; }
    }
}
