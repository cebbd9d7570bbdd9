/*
 * Maps CombustivelEmpresa rows, each pointing to an Empresa and a Combustivel through named
 * foreign keys and carrying a PER_MISTURA_B100 value.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CombustivelEmpresaMap : ClassMap<CombustivelEmpresa>
    {
        public CombustivelEmpresaMap()
        {
            Table("COMBUSTIVEL_EMPRESA");

            // No generator is used, so the caller must set Id before saving; with UnsavedValue(0),
            // a non-zero Id counts as an already stored row when NHibernate chooses insert or
            // update.
            Id(x => x.Id, "COMBUSTIVEL_EMPRESA_ID")
                .UnsavedValue(0)
                .GeneratedBy
                .Assigned();
            References(x => x.Empresa, "EMPRESA_ID")
                .ForeignKey("FK_COMB_EMP_EMP");
            References(x => x.Combustivel, "COMBUSTIVEL_ID")
                .ForeignKey("FK_COMB_EMP_COMB");
            Map(x => x.PerMisturaB100, "PER_MISTURA_B100");
        }
    }
}
