/*
 * Names foreign-key columns as the uppercased property name plus _ID, or the type name when there
 * is no property, so Cliente becomes CLIENTE_ID.
 */
using FluentNHibernate;
using FluentNHibernate.Conventions;

namespace Melnorel.RenlaZa.Data.Mapping.Conventions
{
   public class ForeignKey : ForeignKeyConvention
   {
      protected override string GetKeyName(Member member, System.Type type)
      {
         if (member == null)
            return string.Format("{0}_ID", type.Name.ToUpper());
         else
            return string.Format("{0}_ID", member.Name.ToUpper());
      }
   }
}
