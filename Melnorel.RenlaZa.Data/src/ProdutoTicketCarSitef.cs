/*
 * Holds one product line of a TicketCar transaction: its index, host code, description, goods type
 * and Ramo.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ProdutoTicketCarSitef
    {
        public int Indice { get; set; }
        public string CodigoHost { get; set; }
        public string Descricao { get; set; }
        public string TipoMercadoria { get; set; }
        public string Ramo { get; set; }
    }
}
