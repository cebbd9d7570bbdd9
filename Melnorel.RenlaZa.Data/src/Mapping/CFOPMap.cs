/*
 * Maps CFOP to table CFOP with a sequence key, the code, a description, a short alias,
 * out-of-state and active flags and a link to its NaturezaOperacao.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade CFOP
    /// </summary>
    public class CFOPMap : ClassMap<CFOP>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public CFOPMap()
        {
            Table("CFOP");

            Id(x => x.Id, "CFOP_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CFOP_ID");

            // The Cfop property is the code itself; Id is the separate generated key.
            Map(x => x.Cfop, "CFOP");
            Map(x => x.Descricao, "DESCRICAO").Length(250);
            Map(x => x.Apelido, "APELIDO").Length(30);
            Map(x => x.OutroEstado, "OUTRO_ESTADO");
            Map(x => x.Ativo, "SN_ATIVO");

            References(x => x.NaturezaOperacao, "NATUREZA_OPERACAO_ID").ForeignKey("FK_CFOP_NATUREZA_OPERACAO");
        }
    }
}
