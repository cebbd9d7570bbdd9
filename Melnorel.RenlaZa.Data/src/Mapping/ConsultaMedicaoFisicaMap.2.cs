/*
 * Maps ConsultaMedicaoFisica to table CONSULTA_MED_FIS with a sequence key, scalar columns and an
 * Itens set that does not cascade.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region ConsultaMedicaoFisicaMap 
	public class ConsultaMedicaoFisicaMap : ClassMap<ConsultaMedicaoFisica>
	{
		public ConsultaMedicaoFisicaMap()
		{
			Table("CONSULTA_MED_FIS");

			Id(x => x.Id, "CONSULTA_MED_FIS_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_CONSULTA_MED_FIS_ID");
			Map(x => x.DataHoraConsulta, "DAT_HOR_CPU");
            Map(x => x.DataHoraTerminoLeitura, "DAT_HOR_TERMINO_LEITURA");
			Map(x => x.NumeroPDV, "PDV_ID");				
			Map(x => x.TipoMedicaoNumerico, "TIPO_MEDICAO");
			Map(x => x.ErroLeituraOnline, "ERRO_LEITURA_ONLINE");
			// All three columns use the index name IDX_ABERTURA_TURNO_DAT_TN, so schema generation
			// builds one composite index on DAT_MOVIMENTO, TURNO_ID and MEDICAO_ABERTURA_TURNO.
			Map(x => x.DataMovimento, "DAT_MOVIMENTO").Index("IDX_ABERTURA_TURNO_DAT_TN");
			Map(x => x.Turno, "TURNO_ID").Index("IDX_ABERTURA_TURNO_DAT_TN");
			Map(x => x.MedicaoAberturaTurno, "MEDICAO_ABERTURA_TURNO").Index("IDX_ABERTURA_TURNO_DAT_TN");

            // With Inverse and Cascade.None, saving or deleting the parent leaves the Itens
            // untouched, so each item is saved on its own and sets CONSULTA_MED_FIS_ID through its
            // reference.
            HasMany(x => x.Itens).KeyColumn("CONSULTA_MED_FIS_ID").Inverse().AsSet().Cascade.None();
        }
    }
	#endregion ConsultaMedicaoFisicaMap
}
