/*
 * Links a vehicle to a fuel type, with an optional capacity and default-fuel flag. Equals and
 * GetHashCode use the same reflective comparison as Veiculo over primitive, string, DateTime and
 * TimeSpan properties. Here only Id passes that filter, so equality and hashing rest on Id alone.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa o tipo de combustível do Veiculo do usuário 
    /// </summary>
    public class VeiculoTipoCombustivel
    {
        #region [ Propriedades ]
        /// <summary>
        /// The only property that Equals and GetHashCode inspect; two instances that both have Id 0
        /// compare equal whatever their other values are.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual Int32? Capacidade { get; set; }
        public virtual bool? CombustivelPadrao { get; set; }
        
        public virtual TipoCombustivel TipoCombustivel { get; set; }
        public virtual Veiculo Veiculo { get; set; }
        #endregion

        #region [ Implementação do Equals e GetHashCode ]

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            Type type = GetType();

            foreach (var propertyInfo in type.GetProperties())
            {
                // Capacidade and CombustivelPadrao are nullable and TipoCombustivel and Veiculo
                // are class types, so all four are skipped.
                if (propertyInfo.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(propertyInfo.PropertyType))
                {
                    object propValueThis = propertyInfo.GetValue(this, null);

                    object propValueOther = propertyInfo.GetValue(obj, null);

                    // Id is a non-nullable int and never null, so only this branch applies to it.
                    if (propValueThis != null && propValueOther != null)
                    {
                        if (!propValueThis.Equals(propValueOther))
                        {
                            return false;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (propValueThis == null && propValueOther != null || propValueThis != null && propValueOther == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The hash text holds one slot per filtered property, so it depends on Id alone; e.g. Id 5
        /// gives the format "{0}|" and the string "5|".
        /// </summary>
        public override int GetHashCode()
        {
            //Linha abaixo é responsável por obter todas as propriedades na classe que sejam primitivas
            //dados primitivos
            var primitives = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
              .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
              .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new object[primitives.Count()];

            int i = 0;
            foreach (var item in primitives)
            {
                format += "{" + i.ToString() + "}|";
                values[i] = item.GetValue(this, null);
                i++;
            }

            return (String.Format(format, values)).GetHashCode();
        }
        #endregion        
    }
}
