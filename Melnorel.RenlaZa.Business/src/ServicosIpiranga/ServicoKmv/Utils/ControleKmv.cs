/*
 * Provides helpers for the loyalty flow around a sale. It creates a fresh origin identifier for
 * each post, finds the participating-product entry for a sale item and checks for stored
 * redemption items. It also recalculates the sale's net total and maps the till's fuel id to the
 * brand's fuel code. ObterProdutoKmv needs ProdutosParticipantesKmv filled, through the
 * constructor or the public field, before it is called. Lookups go through Sistema.Sessao, and the
 * total is saved through DAO.
 */
using FluentNHibernate.Conventions;
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Utils
{
    public class ControleKmv : IDisposable
    {
        /// <summary>
        /// Null by default; ObterProdutoKmv enumerates it without a null check.
        /// </summary>
        public List<Kmv> ProdutosParticipantesKmv;

        /// <summary>
        /// Carregar lista de produtos kmv
        /// </summary>
        public ControleKmv(List<Kmv> produtosParticipantesKmv = null)
        {
            ProdutosParticipantesKmv = produtosParticipantesKmv;
        }

        /// <summary>
        /// Gerar novo nsu origem
        /// </summary>
        /// <returns>Novo nsu origem</returns>
        public string GerarNovoNsuOrigem()
        {
            // Uses the default GUID format, 36 characters with hyphens, so every call yields a
            // distinct identifier.
            return System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Obter produto kmv
        /// </summary>
        /// <returns>Produto kmv</returns>
        public Kmv ObterProdutoKmv(ItemVenda itemVenda, int tipoKmv)
        {
            // The candidate codes are every barcode of the product plus, for fuel items, the
            // mapped fuel code.
            List<string> ListaCodigosBarra = new List<string>();

            //Inclui o codigo de barras do produto
            if (itemVenda.Produto != null)
            {
                foreach (CodigoBarraProduto cb in itemVenda.Produto.CodigosBarras)
                {
                    ListaCodigosBarra.Add(cb.CodigoBarra);
                }
            }

            //Inclui o código do combustível que o caixa utiliza o mesmo do código que a Ipiranga utiliza
            //Kmv obrigatoriamente tem que ser o código Ipiranga
            if (itemVenda.Combustivel != null)
            {
                var codigoCombustivelIpiranga = ObterCodigoCombustivelIpiranga(itemVenda.Combustivel.Id);
                if (!Util.IsNullOrTrimEmpty(codigoCombustivelIpiranga))
                    ListaCodigosBarra.Add(codigoCombustivelIpiranga);
            }

            // Takes the first entry whose Produto is one of the candidate codes, whose Tipo is the
            // requested type (1 accrual, 2 redemption in DadosProgramaKmv) and whose company is
            // the current one; the result is null when none match.
            var produtoAtualKmv = ProdutosParticipantesKmv.Where(p => ListaCodigosBarra.Contains(p.Produto) && p.Tipo == tipoKmv
            && p.Empresa_Id == Sistema.IdEmpresa).FirstOrDefault();

            return produtoAtualKmv;
        }

        /// <summary>
        /// Verificar se o item ja foi resgatado
        /// </summary>
        /// <param name="itemVendaId">Identificador do item da venda</param>
        public bool ItemJaResgatado(int itemVendaId)
        {
            // Counts rows of any status for the item, so an item whose redemption failed or was
            // cancelled still returns true.
            int resultado = Sistema.Sessao.QueryOver<IppKmvResgateItens>().Where(p => p.ItemVendaId == itemVendaId).RowCount();

            return resultado > 0;
        }

        /// <summary>
        /// Metodo para recalcular o valor total liquido da venda sem os itens cancelados
        /// </summary>
        /// <param name="venda">Venda</param>
        public void RecalcularValorTotalVenda(Data.Venda venda)
        {
            double novoValorTotalVenda = 0.0;
            foreach (ItemVenda iVenda in venda.Itens)
            {
                if (!iVenda.Cancelado)
                    novoValorTotalVenda += iVenda.ValorTotal;
            }

            // An empty item list also counts as fully cancelled, since zero equals zero.
            var isVendaCanceladaTotalmente = venda.Itens.Where(p => p.Cancelado).Count() == venda.Itens.Count();

            // Example: items of 10.00 and 5.00 with the 5.00 cancelled give 10.00, and all items
            // cancelled give 0. Uncancelled items that sum to zero or less give 0.01.
            if (novoValorTotalVenda > 0 || isVendaCanceladaTotalmente)
                venda.ValorTotalLiquido = novoValorTotalVenda;
            else
                venda.ValorTotalLiquido = 0.01;

            // The sale is written right away as a single update inside a DAO transaction.
            List<ComandoBD> Lista = new List<ComandoBD>();
            Lista.Add(new ComandoBD { Objeto = venda, TipoComando = TipoComandoBD.Update });
            DAO.ExecutarComandosTransacionados(Lista);
        }

        /// <summary>
        /// Metodo para obter o previamente carregado codigo combustivel da ipiranga equivalente ao codigo combustivel do caixa
        /// </summary>
        /// <returns>Codigo combustivel ipiranga</returns>
        public string ObterCodigoCombustivelIpiranga(int combustivelId)
        {
            // Non-positive ids are treated as no fuel and return without a query.
            if (combustivelId <= 0)
                return null;

            // Takes the first mapping row for the fuel; the method returns null when the fuel has
            // no mapped code.
            var combustivelIpp = Sistema.Sessao.QueryOver<IppCombustivel>().Where(p => p.Combustivel_Id == combustivelId).List().FirstOrDefault();

            if (combustivelIpp != null)
                return combustivelIpp.Codigo_Ipp;

            return null;
        }

        public void Dispose()
        {

        }

    }
}
