/*
 * Holds one campaign entry: its id, description, position index and value.
 */
namespace Melnorel.RenlaZa.Data.APIs.CRMBonus
{
    public class CampanhasItem
    {
        public string IdCampanha { get; set; }
        public string Descricao { get; set; }
        public int Index { get; set; }
        public double Valor { get; set; }
    }
}
