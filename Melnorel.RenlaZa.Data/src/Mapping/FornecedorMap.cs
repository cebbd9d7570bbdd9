/*
 * Maps Fornecedor as a subclass with no extra columns, told apart only by the Fornecedor
 * discriminator value.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FornecedorMap : SubclassMap<Fornecedor>
    {
        public FornecedorMap()
        {
            DiscriminatorValue((int)Enum.ClassesPessoa.Fornecedor);
           
        }
    }
}
