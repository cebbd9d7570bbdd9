/*
 * Magnetic card record that links a Pessoa to a card number and a discount or surcharge
 * percentage, with value equality computed by reflection. Equals and GetHashCode look only at
 * public properties of primitive, string, DateTime or TimeSpan type. So Id, NumeroCartao and
 * PercentualDescontoAcrescimo take part, and the Pessoa reference does not.
 */
using System;
using System.Linq;
using System.Reflection;
using FluentNHibernate.Mapping;
using FluentNHibernate;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// Representa a tabela da Forma Lógica dos cartões magnéticos
	/// </summary>
    public class CartaoMagnetico
    {
        #region Properties
        public virtual int Id { get; set; }
        public virtual Pessoa Pessoa { get; set; }
        public virtual string NumeroCartao { get; set; }
        public virtual double PercentualDescontoAcrescimo { get; set; }
        #endregion

        #region Overrides
        /// <summary>
        /// Comparar valores dos campos tratados como PrimaryKeys
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }
            // Pessoa is a class type and fails this filter, so two cards with the same Id, number
            // and percentage are equal even when they refer to different people.
            foreach (PropertyInfo pi in GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType)))
            {
                var valOriginal = pi.GetValue(this, null);
                var valCheck = pi.GetValue(obj, null);
                // Two nulls, such as NumeroCartao unset on both cards, fall through both branches
                // and count as equal. A null on only one side returns false.
                if (valOriginal != null && valCheck != null)
                {
                    if (!valOriginal.Equals(valCheck))
                    {
                        return false;
                    }
                }
                else if ((valOriginal == null && valCheck != null) || (valOriginal != null && valCheck == null))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Ajustar o hash code para as PrimaryKeys
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            var ProperiesToHash = GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType))
                .OrderBy(p => p.Name);
            var huasehuash = string.Empty;
            // The array is sized by running the sorted query again, which gives the same count as
            // the loop below: three values for this type.
            object[] Parametros = new object[ProperiesToHash.Count()];
            var position = 0;
            foreach (var prop in ProperiesToHash)
            {
                huasehuash += "{" + position.ToString() + "}|";
                Parametros[position] = prop.GetValue(this, null);
                position++;
            }
            // With Id 7, NumeroCartao "123" and percentage 5, name order gives the text
            // "7|123|5|", which is then hashed.
            return string.Format(huasehuash, Parametros).GetHashCode();
        }
        #endregion
    }
}
