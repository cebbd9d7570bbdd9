/*
 * Maps one value of an integration parameter to PRM_INTEGRACAO_VALOR. The value, up to 30
 * characters, is tied to its Parametro and scoped by product level, product, fuel, service and
 * company ids kept as plain columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorParametroIntegracaoSistemaMap : ClassMap<ValorParametroIntegracaoSistema>
    {
        public ValorParametroIntegracaoSistemaMap()
        {
            Table("PRM_INTEGRACAO_VALOR");

            // The caller assigns Id; a value of 0 still marks an instance as not yet saved.
            Id(x => x.Id, "PRM_INTEGRACAO_VALOR_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            References(x => x.Parametro, "PRM_INTEGRACAO_ID")
                .ForeignKey("FK_VALOR_PRM_INTEG_PRM_INTEG");

            Map(x => x.ProdutoNivel1Id, "PRODUTO_NIVEL1_ID");

            Map(x => x.ProdutoId, "PRODUTO_ID");

            Map(x => x.CombustivelId, "COMBUSTIVEL_ID");

            Map(x => x.ServicoId, "SERVICO_ID");

            Map(x => x.EmpresaId, "EMPRESA_ID");

            Map(x => x.Valor, "VALOR")
                .Length(30);
        }
    }
}
