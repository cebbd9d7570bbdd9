/*
 * Rows whose discriminator holds (int)Enum.ClassesPessoa.Fabricante load as Fabricante, so that
 * enum's number must stay fixed.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FabricanteMap : SubclassMap<Fabricante>
    {
        public FabricanteMap()
        {
            this.DiscriminatorValue((int)Enum.ClassesPessoa.Fabricante);
        }
    }
}
