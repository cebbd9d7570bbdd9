/*
 * Maps a purchase to COMPRA with an assigned key, movement date and shift, and its ItemCompra
 * rows.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade Compra
    /// </summary>
    public class CompraMap : ClassMap<Compra>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public CompraMap()
        {
            Table("COMPRA");

            // The caller sets the id; one left at 0 is treated as a new purchase.
            Id(x => x.Id, "COMPRA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            Map(x => x.TurnoMovimento, "TURNO_ID");

            // Only deletes cascade, so new or changed items must be saved on their own, and each
            // writes COMPRA_ID itself because the set is inverse.
            HasMany<ItemCompra>(x => x.Itens)
                .KeyColumn("COMPRA_ID")
                .Inverse()
                .AsSet()
                .Cascade.Delete();
        }
    }
}
