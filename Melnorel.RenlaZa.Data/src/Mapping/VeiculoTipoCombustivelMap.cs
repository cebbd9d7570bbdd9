/*
 * Maps which fuel types a vehicle takes to VEICULO_TIPO_COMBUSTIVEL. Each row ties a Veiculo, by
 * PLACA, to a TipoCombustivel, with a capacity and a required flag marking the default fuel.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class VeiculoTipoCombustivelMap : ClassMap<VeiculoTipoCombustivel>
    {
        public VeiculoTipoCombustivelMap()
        {
            Table("VEICULO_TIPO_COMBUSTIVEL");

            Id(x => x.Id, "VEICULO_TIPO_COMBUSTIVEL_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_VEICULO_TIPO_COMBUSTIVEL_ID");

            Map(x => x.Capacidade, "CAPACIDADE");

            Map(x => x.CombustivelPadrao, "SN_COMBUSTIVEL_PADRAO")
                .Not.Nullable();

            // Both references allow null and cascade nothing, so the Veiculo and the
            // TipoCombustivel must be saved before this row refers to them.
            References(x => x.Veiculo, "PLACA")
                .ForeignKey("FK_VEICULO_TIPO_COMB_PLACA")
                .Cascade.None()
                .Nullable();

            References(x => x.TipoCombustivel, "TIPO_COMBUSTIVEL_ID")
                .ForeignKey("FK_VEICULO_TIPO_COMBUSTIVEL_TC")
                .Cascade.None()
                .Nullable();
         
        }
    }
}
