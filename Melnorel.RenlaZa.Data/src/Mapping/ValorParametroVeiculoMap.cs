/*
 * Maps the value a Veiculo holds for a logical attribute parameter to PRM_ATR_LOGICO_VEICULO. It
 * stores up to 15 characters and links both the Veiculo and the ParametroAtributoLogico.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorParametroVeiculoMap : ClassMap<ValorParametroVeiculo>
    {
        public ValorParametroVeiculoMap()
        {
            Table("PRM_ATR_LOGICO_VEICULO");

            Id(x => x.Id, "PRM_ATR_LOGICO_VEICULO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PRM_ATR_LOGICO_VEICULO_ID");

            Map(x => x.Valor, "VALOR")
                .Length(15);

            // The Veiculo link goes through the PLACA column, which matches the assigned plate key
            // in VeiculoMap rather than a numeric id. With no cascade, the Veiculo must already
            // exist.
            References(x => x.Veiculo, "PLACA")
                .ForeignKey("FK_PRM_ATR_LOGICO_VEICULO_PLACA")
                .Cascade.None()
                .Nullable();

            References(x => x.ParametroAtributoLogico, "PRM_ATR_LOGICO_ID")
                .ForeignKey("FK_PRM_ATR_LOGICO_VEICULO_PRM")
                .Cascade.None()
                .Nullable();
        }
    }
}
