/*
 * Maps InformacoesSistema to table INFO_SISTEMA. It has a description and a value of up to 100
 * characters each, plus a terminal number, and the caller assigns the key.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class InformacoesSistemaMap : ClassMap<InformacoesSistema>
    {
        public InformacoesSistemaMap()
        {
            Table("INFO_SISTEMA");
            Id(x => x.Id, "INFO_SISTEMA_ID").GeneratedBy.Assigned();
            Map(x => x.DescricaoInformacao, "DESCRICAO").Length(100);
            Map(x => x.Valor, "VALOR").Length(100);
            Map(x => x.NumeroTerminal, "NUM_TERMINAL");
        }
    }
}
