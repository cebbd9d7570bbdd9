/*
 * Maps IPP_COMBUSTIVEL rows, which pair a company and a fuel with CODIGO_IPP under a sequence key.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class IppCombustivelMap : ClassMap<IppCombustivel>
    {
        public IppCombustivelMap()
        {
            Table("IPP_COMBUSTIVEL");

            Id(x => x.Id, "IPP_COMBUSTIVEL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_IPP_COMBUSTIVEL_ID");
            // Both ids are plain values, so no foreign keys are created and no related entities
            // are loaded.
            Map(x => x.Empresa_Id, "EMPRESA_ID");
            Map(x => x.Combustivel_Id, "COMBUSTIVEL_ID");
            Map(x => x.Codigo_Ipp, "CODIGO_IPP");
        }
    }
}
