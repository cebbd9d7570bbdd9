/*
 * Maps ModalidadeCaixa onto MODALIDADE_CAIXA with a key from the GEN_MODALIDADE_CAIXA_ID sequence,
 * a value column, and many-to-one links to TipoModalidadeCaixa and Caixa.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Entidade MODALIDADE_CAIXA, Mapeado na tabela: MODALIDADE_CAIXA
    /// </summary>
    public class ModalidadeCaixaMap : ClassMap<ModalidadeCaixa>
    {
        public ModalidadeCaixaMap()
        {
            Table("MODALIDADE_CAIXA");

            // The sequence supplies the key on insert, so a new object must keep Id at 0 for
            // NHibernate to treat it as unsaved.
            Id(x => x.Id, "MODALIDADE_CAIXA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_MODALIDADE_CAIXA_ID");
            Map(x => x.Valor, "VALOR");

            References(x => x.TipoModalidadeCaixa, "TIPO_MODALIDADE_CAIXA_ID").ForeignKey("FK_MOD_CAIXA_TIPO_MOD_CAIXA");
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_MOD_CAIXA_CAIXA");
        }
    }
}
