/*
 * Maps the second-level product group to PRODUTO_NIVEL2. It holds a description, sale restrictions
 * by barcode and card type, four accounting account ids, a parent level-1 group and a print queue.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoNivel2Map : ClassMap<ProdutoNivel2>
    {
        public ProdutoNivel2Map()
        {
            Table("PRODUTO_NIVEL2");
            Id(x => x.Id, "PRODUTO_NIVEL2_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            Map(x => x.ExigirLeituraCodigoBarrasNaVenda, "EXIGIR_LEITURA_COD_BARRAS");
            Map(x => x.BloquearVendaComCartaoCredito, "BLOQUEAR_VENDA_CARTAO_CRED_PDV");
            Map(x => x.BloquearVendaComCartaoDebito, "BLOQUEAR_VENDA_CARTAO_DEB_PDV");
            Map(x => x.BloquearVendaComCartaoParcelado, "BLOQUEAR_VENDA_CARTAO_PARCELADA");
            // The account ids are plain columns, not references, so no account entity is loaded
            // and no foreign key is generated for them.
            Map(x => x.IdContaContabilCreditoRevenda, "CONTA_ID_CREDITO_REVENDA");
            Map(x => x.IdContaContabilCreditoConsumo, "CONTA_ID_CREDITO_CONSUMO");
            Map(x => x.IdContaContabilCreditoAtivo, "CONTA_ID_CREDITO_ATIVO");
            Map(x => x.IdContaContabilCreditoCestaBasica, "CONTA_ID_CREDITO_CESTA");

            // The parent group is joined through PRODUTO_NIVEL1_ID, the same column name the
            // level-1 map uses as its key.
            References(x => x.ProdutoNivel1, "PRODUTO_NIVEL1_ID").ForeignKey("FK_PRODUTO_NIVEL2_N1");
            References(x => x.FilaImpressao, "FILA_IMPRESSAO_ID").ForeignKey("FK_PRODUTO_NIVEL2_FILA_IMPR");
        }
    }
}
