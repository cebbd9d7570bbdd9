/*
 * Certificado holds a company certificate row: an Id, the certificate content as a string, the
 * owning company and a flag to force renewal. Equality and hashing use all four properties, since
 * each is an int, bool or string. Two rows therefore match only when every one of them matches.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Certificado
    {
        public virtual int Id { get; set; }
        public virtual string CertificadoEmpresa { get; set; }
        public virtual bool ForcarRenovacao { get; set; }
        public virtual string Empresa { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // Requires the exact runtime type, so a subclass instance with identical values is
            // unequal.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Only CertificadoEmpresa and Empresa can be null here; a null on one side and not on
            // the other ends the comparison as unequal.
            foreach (var prop in from p in propertyInfos.Cast<PropertyInfo>()
                                 where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                 select p)
                if (prop.GetValue(this, null) != null && prop.GetValue(obj, null) != null)
                {
                    if (!prop.GetValue(this, null).Equals(prop.GetValue(obj, null)))
                        return false;
                }
                else if (prop.GetValue(this, null) == null && prop.GetValue(obj, null) == null)
                    continue;
                else if ((prop.GetValue(this, null) == null && prop.GetValue(obj, null) != null) || (prop.GetValue(this, null) != null && prop.GetValue(obj, null) == null))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, the order is CertificadoEmpresa, Empresa, ForcarRenovacao, Id, so
            // the format string becomes "{0}|{1}|{2}|{3}|".
            var propertyInfos = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                orderby p.Name
                                select p;

            var hashCode = string.Empty;

            var values = new object[propertyInfos.Count()];
            var counter = 0;
            foreach (var prop in propertyInfos)
            {
                hashCode += "{" + counter + "}|";

                values[counter] = prop.GetValue(this, null);

                counter++;
            }

            // For example, certificate "X", company "A", renewal false and Id 4 format to
            // "X|A|False|4|" before hashing; ForcarRenovacao renders as True or False.
            return string.Format(hashCode, values).GetHashCode();
        }
    }
}
