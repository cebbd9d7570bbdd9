/*
 * Maps StatusApp99 to STATUS_APP_99, storing an operation type number, a status and the time of
 * the last query; rows whose Id is 0 get their key from GEN_STATUS_APP_99_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class StatusApp99Map : ClassMap<StatusApp99>
    {
        public StatusApp99Map()
        {
            Table("STATUS_APP_99");

            Id(x => x.Id, "STATUS_APP_99_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_STATUS_APP_99_ID");

            Map(x => x.OperacaoNumerica).Column("TIPO_OPERACAO");

            Map(x => x.Status).Column("STATUS");

            Map(x => x.DataHoraUltimaConsulta).Column("DATA_HORA_ULTIMA_CONSULTA");
        }
    }
}
