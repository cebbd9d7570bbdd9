/*
 * Maps FalhaOperacaoApp99 to FALHA_OPERACAO_APP_99 with a sequence key, the operation type held as
 * a number, the processing time and a link to its DescontoApp99 row.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FalhaOperacaoApp99Map : ClassMap<FalhaOperacaoApp99>
    {
        public FalhaOperacaoApp99Map()
        {
            Table("FALHA_OPERACAO_APP_99");
            Id(x => x.Id, "FALHA_OPERACAO_APP_99_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_FALHA_OPERACAO_APP_99_ID");
            References(x => x.DescontoApp99, "DESCONTO_APP_99_ID").ForeignKey("FK_FALHA_OPER_APP_99_DESCONTO");
            Map(x => x.OperacaoNumerica, "TIPO_OPERACAO");
            Map(x => x.DataHoraProcessamento, "DATA_HORA_PROCESSAMENTO");
        }
    }
}
