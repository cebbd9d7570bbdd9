/*
 * Maps Afericao to the AFERICAO table with a sequence-generated key, links to a caixa and a user,
 * the DAT_CPU and DAT_ECF timestamps, COO number, note, totals and the ItemAfericao rows it owns.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade Afericao
    /// </summary>
    public class AfericaoMap : FluentNHibernate.Mapping.ClassMap<Afericao>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public AfericaoMap()
        {
            Table("AFERICAO");

            // An Id of 0 marks an unsaved Afericao, so saving it draws the next key from
            // GEN_AFERICAO_ID; any other value is treated as an existing row.
            Id(x => x.Id, "AFERICAO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_AFERICAO_ID");

            References(x => x.Caixa, "CAIXA_ID")
                .ForeignKey("FK_AFERICAO_CAIXA");

            Map(x => x.DataHoraCPU, "DAT_CPU");

            Map(x => x.DataECF, "DAT_ECF");

            Map(x => x.NumeroCOORelatorioGerencial, "NUM_COO");
            Map(x => x.Observacao, "OBSERVACAO").Length(96);

            Map(x => x.ValorTotal, "VAL_TOTAL");
            Map(x => x.ValorTotalQuantidade, "QTDE_COMBUST");

            References(x => x.Usuario, "USUARIO_ID")
                .ForeignKey("FK_AFERICAO_USUARIO");

            // Inverse means each ItemAfericao writes AFERICAO_ID from its own side, so items must
            // point back to this Afericao; Cascade.All saves, updates and deletes them with it.
            HasMany<ItemAfericao>(x => x.ItensAfericao)
                .KeyColumn("AFERICAO_ID")
                .Inverse()
                .AsSet()
                .Cascade.All();
        }
    }
}
