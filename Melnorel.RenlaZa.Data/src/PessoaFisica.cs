/*
 * PessoaFisica holds the individual-person detail for a Pessoa: sex, photo bytes, birth date and a
 * back reference. Its equality and hashing consider only Id and Sexo, because byte[], DateTime?
 * and the Pessoa reference fail the primitive, string, DateTime or TimeSpan filter. Two records
 * with different photos or birth dates therefore compare equal when those two properties match.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o objeto PessoaFisica.
    /// </summary>
    public class PessoaFisica
    {
        /// <summary>
        /// Representa o Id da Pessoa Física na base.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Representa o Sexo da Pessoa Física.
        /// </summary>
        public virtual string Sexo { get; set; }

        /// <summary>
        /// Representa a Foto da Pessoa Física.
        /// </summary>
        public virtual byte[] Foto { get; set; }

        /// <summary>
        /// Representa a Data de Nascimento da Pessoa Física.
        /// </summary>
        public virtual DateTime? DataNascimento { get; set; }

        /// <summary>
        /// Representa a parte da tabela que liga PessoaFisica a uma Pessoa específica.
        /// </summary>
        public virtual Pessoa Pessoa { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // An exact type check, so any other runtime type, or a null argument, yields false
            // before reflection runs.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in from p in propertyInfos.Cast<PropertyInfo>()
                                 where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                 select p)
                if (prop.GetValue(this, null) != null && prop.GetValue(obj, null) != null)
                {
                    // Id compares as boxed ints and Sexo with ordinal string equality, so "M" and
                    // "m" differ.
                    if (!prop.GetValue(this, null).Equals(prop.GetValue(obj, null)))
                        return false;
                }
                else if (prop.GetValue(this, null) == null && prop.GetValue(obj, null) == null)
                    continue;
                else if ((prop.GetValue(this, null) == null && prop.GetValue(obj, null) != null) || (prop.GetValue(this, null) != null && prop.GetValue(obj, null) == null))
                    return false;
            // Reached when Id matches and Sexo is either equal or null on both sides.
            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, Id precedes Sexo, so the format string built below is "{0}|{1}|".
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

            // Id 8 with Sexo "F" hashes the string "8|F|"; a null Sexo formats as empty, giving
            // "8||".
            return string.Format(hashCode, values).GetHashCode();
        }
    }
}
