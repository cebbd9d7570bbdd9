/*
 * Maps CombustivelImportadorProdutor, which holds an import indicator, a UF and a PER_ORIGINARIO
 * value for an Empresa and Combustivel pair, under an Id the caller assigns.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CombustivelImportadorProdutorMap : ClassMap<CombustivelImportadorProdutor>
    {
        public CombustivelImportadorProdutorMap()
        {
            Table("COMBUSTIVEL_IMPORTADOR_PRODUTOR");

            Id(x => x.Id, "COMB_IMP_PROD_ID")
                .UnsavedValue(0)
                .GeneratedBy
                .Assigned();
            // Both references name the same index, so schema export builds one composite index
            // IDX_EMP_COMB_IMP_PROD over EMPRESA_ID and COMBUSTIVEL_ID, which suits lookups by
            // company and fuel together.
            References(x => x.Empresa, "EMPRESA_ID")
                .ForeignKey("FK_COMB_IMP_PROD_EMP")
                .Index("IDX_EMP_COMB_IMP_PROD");
            References(x => x.Combustivel, "COMBUSTIVEL_ID")
                .ForeignKey("FK_COMB_IMP_PROD_COMB")
                .Index("IDX_EMP_COMB_IMP_PROD");
            Map(x => x.IndicadorImportacaoNumerico, "IND_IMPORTACAO");
            Map(x => x.UF, "UF_IMPORT_PRODUT");
            Map(x => x.PerOriginario, "PER_ORIGINARIO");
        }
    }
}
