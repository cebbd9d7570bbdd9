/*
 * Supplies FluentNHibernate's default foreign-key column names as the member name in upper case
 * plus _ID, so member Cliente gives CLIENTE_ID. When no member is given, the type name is used
 * instead, so type Venda gives VENDA_ID.
 */
using System;
using FluentNHibernate;
using FluentNHibernate.Conventions;

namespace Melnorel.RenlaZa.Data.Mapping.Conventions
{
    /// <summary>
    /// Defini a convenção de nomenclatura para as chaves estrangeiras
    /// </summary>
    public class ForeignKey : ForeignKeyConvention
    {
        protected override string GetKeyName(Member member, Type type)
        {
            if (member == null)
            {
                return string.Format("{0}_ID", type.Name.ToUpper());
            }
            else
            {
                return string.Format("{0}_ID", member.Name.ToUpper());
            }
        }
    }
}
