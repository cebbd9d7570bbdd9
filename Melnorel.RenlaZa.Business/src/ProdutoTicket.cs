/*
 * Plain record for a ticket product: text id, description, host code and unit price.
 */
using System;

namespace Melnorel.RenlaZa.Business
{
    public class ProdutoTicket
    {
        public String Id { get; set; }
        public String Descricao { get; set; }
        public Int32 CodHost { get; set; }
        public Double PrecoUnitario { get; set; }
    }
}
