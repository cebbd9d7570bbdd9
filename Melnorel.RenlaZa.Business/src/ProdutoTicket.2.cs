/*
 * Carries a ticket product's id, description, host code and unit price as settable properties.
 */
namespace Melnorel.RenlaZa.Business
{
    public class ProdutoTicket
    {
        public string Id { get; set; }
        public string Descricao { get; set; }

        public int CodHost { get; set; }

        public double PrecoUnitario { get; set; }
    }
}
