/*
 * Maps InformacoesSistema to INFO_SISTEMA, a table of described values, each with a terminal
 * number.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class InformacoesSistemaMap : ClassMap<InformacoesSistema>
    {
        public InformacoesSistemaMap()
        {
            this.Table("INFO_SISTEMA");

            // The caller assigns Id, and unlike most maps here, no unsaved value is declared.
            this.Id(x => x.Id, "INFO_SISTEMA_ID").GeneratedBy.Assigned();
            this.Map(x => x.DescricaoInformacao, "DESCRICAO").Length(100);
            this.Map(x => x.Valor, "VALOR").Length(600);
            this.Map(x => x.NumeroTerminal, "NUM_TERMINAL");
        }
    }
}
