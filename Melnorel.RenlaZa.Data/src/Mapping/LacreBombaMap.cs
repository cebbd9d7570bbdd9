/*
 * Maps pump seals with their number, sealing date, shift and pump.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
	public class LacreBombaMap : FluentNHibernate.Mapping.ClassMap<LacreBomba>
	{
		public LacreBombaMap()
		{
			Table("LACRE_BOMBA");

			// The caller always assigns the key, and an Id of 0 marks a new seal.
			Id(x => x.Id, "LACRE_BOMBA_ID").UnsavedValue(0).GeneratedBy.Assigned();
			Map(x => x.Numero, "NUM_LACRE").Length(20);
			Map(x => x.DataAplicacao, "DAT_LACRACAO");
			Map(x => x.TurnoAplicacao, "TURNO_ID");
			References(x => x.Bomba, "BOMBA_ID").ForeignKey("FK_LACRE_BOMBA_BOMBA");
		}
	}
}
