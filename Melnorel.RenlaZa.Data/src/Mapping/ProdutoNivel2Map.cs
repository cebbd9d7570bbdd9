/*
 * Maps the second-level product category to PRODUTO_NIVEL2 and links each row to its first-level
 * category and to a print queue through many-to-one keys. Sale restrictions and accounting account
 * ids are stored as plain columns.
 */
using System;
using FluentNHibernate.Mapping;


namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoNivel2Map : ClassMap<ProdutoNivel2>
    {
        public ProdutoNivel2Map()
        {
            base.Table("PRODUTO_NIVEL2");

            // As with the first level, the key comes from the caller, and 0 means unsaved.
            base.Id(x => x.Id, "PRODUTO_NIVEL2_ID").UnsavedValue(0).GeneratedBy.Assigned();

            base.Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();

            base.Map(x => x.ExigirLeituraCodigoBarrasNaVenda, "EXIGIR_LEITURA_COD_BARRAS");
            base.Map(x => x.BloquearVendaComCartaoCredito, "BLOQUEAR_VENDA_CARTAO_CRED_PDV");
            base.Map(x => x.BloquearVendaComCartaoDebito, "BLOQUEAR_VENDA_CARTAO_DEB_PDV");
            base.Map(x => x.BloquearVendaComCartaoParcelado, "BLOQUEAR_VENDA_CARTAO_PARCELADA");

            // The account ids are mapped as values, not references, so loading a category never
            // fetches an account entity.
            base.Map(x => x.IdContaContabilCreditoRevenda, "CONTA_ID_CREDITO_REVENDA");
            base.Map(x => x.IdContaContabilCreditoConsumo, "CONTA_ID_CREDITO_CONSUMO");
            base.Map(x => x.IdContaContabilCreditoAtivo, "CONTA_ID_CREDITO_ATIVO");
            base.Map(x => x.IdContaContabilCreditoCestaBasica, "CONTA_ID_CREDITO_CESTA");

            // ForeignKey only names the constraint when the schema is generated; it does not
            // change how rows load.
            base.References(x => x.ProdutoNivel1, "PRODUTO_NIVEL1_ID")
                .ForeignKey("FK_PRODUTO_NIVEL2_N1");

            base.References(x => x.FilaImpressao, "FILA_IMPRESSAO_ID")
                .ForeignKey("FK_PRODUTO_NIVEL2_FILA_IMPR");
        }
    }
}
