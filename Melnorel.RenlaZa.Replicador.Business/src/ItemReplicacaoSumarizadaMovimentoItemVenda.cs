/*
 * Property holder for a summarised sale movement item. It carries product, service, stock location
 * and seller ids along with summed quantity and value figures. Only the constructor has logic: it
 * starts IDsItensVendaAssociados as an empty list, so callers can add ids without a null check.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public class ItemReplicacaoSumarizadaMovimentoItemVenda
    {
        public int IDMovProd { get; set; }
        public int IDMovServ { get; set; }
        public double QtdSumarizada { get; set; }
        public double ValorTotalSumarizado { get; set; }
        public double UltimoPrecoVenda { get; set; }
        public bool Inclusao { get; set; }
        public int IDVendedor { get; set; }

        public int IDProduto { get; set; }
        public int IDServico { get; set; }
        public int IDLocalEstoque { get; set; }

        public List<int> IDsItensVendaAssociados { get; set; }
        public double QtdVendaAtualTabela { get; set; }

        public ItemReplicacaoSumarizadaMovimentoItemVenda()
        {
            IDsItensVendaAssociados = new List<int>();
        }
    }
}
