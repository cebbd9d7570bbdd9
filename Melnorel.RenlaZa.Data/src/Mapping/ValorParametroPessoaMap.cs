/*
 * Maps the value a Pessoa holds for a logical attribute parameter to PRM_ATR_LOGICO_PESSOA. It
 * stores up to 15 characters and links both the Pessoa and the ParametroAtributoLogico.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorParametroPessoaMap : ClassMap<ValorParametroPessoa>
    {
        public ValorParametroPessoaMap()
        {
            Table("PRM_ATR_LOGICO_PESSOA");

            Id(x => x.Id, "PRM_ATR_LOGICO_PESSOA_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PRM_ATR_LOGICO_PESSOA_ID");

            Map(x => x.Valor, "VALOR")
                .Length(15);

            // Both references allow null and cascade nothing. The Pessoa and the parameter must
            // therefore already be saved before this row points at them.
            References(x => x.Pessoa, "PESSOA_ID")
                .ForeignKey("FK_PRM_ATR_LOGICO_PESSOA_PESS")
                .Cascade.None()
                .Nullable();

            References(x => x.ParametroAtributoLogico, "PRM_ATR_LOGICO_ID")
                .ForeignKey("FK_PRM_ATR_LOGICO_PESSOA_PRM")
                .Cascade.None()
                .Nullable();
        }
    }
}
