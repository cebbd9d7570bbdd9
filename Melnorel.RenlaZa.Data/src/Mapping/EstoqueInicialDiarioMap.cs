/*
 * Maps EstoqueInicialDiario to ESTOQUE_INICIAL_DIARIO. Each row ties a Combustivel or Produto
 * reference to a quantity, the price in force and a reference date.
 */
using System;
using System.Linq;

using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueInicialDiarioMap : ClassMap<EstoqueInicialDiario>
    {
        public EstoqueInicialDiarioMap()
        {
            this.Table("ESTOQUE_INICIAL_DIARIO");

            // An Id of 0 marks the object as unsaved. On insert, NHibernate takes the key from the
            // GEN_ESTOQUE_INICIAL_DIARIO_ID sequence.
            this.Id(x => x.Id, "ESTOQUE_INICIAL_DIARIO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ESTOQUE_INICIAL_DIARIO_ID");           
            this.Map(x => x.DataReferencia, "DATA_REF").Index("IDX_DATA_REF_ESTOQ_INI");
            this.References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ESTOQ_INI_DIARIO_COMB");
            this.References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ESTOQ_INI_DIARIO_PROD");
            this.Map(x => x.Quantidade, "QUANTIDADE");
            this.Map(x => x.PrecoVigenteMomento, "PRECO_VIGENTE_MOMENTO");
            this.Map(x => x.DataHoraAtualizacao, "DATA_HORA_ATUALIZACAO");
        }
    }
}
