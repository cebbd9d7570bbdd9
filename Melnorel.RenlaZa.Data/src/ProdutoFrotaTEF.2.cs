/*
 * Holds a product code entry for a network (network code, product code in the network,
 * description, Ramo and Tipo) with value equality. All six properties are int or string, so the
 * reflection filter shared by Equals and GetHashCode includes every one of them, Id included. Two
 * entries with the same codes but a different Id are therefore unequal and usually hash
 * differently.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    ///<summary> 
    ///POCO para controle dos códigos TEF de produto Frota
    ///</summary>
    public class ProdutoFrotaTEF
    {
        ///<summary>
        ///Identificação
        ///</summary>
        public virtual int Id { get; set; }
        ///<summary>
        ///Código da Rede 
        ///</summary>
        public virtual int CodigoRede { get; set; }
        ///<summary>
        ///Código do Produto 
        ///</summary>
        public virtual int CodigoProdutoRede { get; set; }
        ///<summary>
        ///Descrição 
        ///</summary>
        public virtual String Descricao { get; set; }
        ///<summary>
        ///Ramo 
        ///</summary>
        public virtual int Ramo { get; set; }
        ///<summary>
        ///Tipo 
        ///</summary>
        public virtual int Tipo { get; set; }

        public override Boolean Equals(Object obj)
        {

            if (this == obj)
            {
                return true;
            }

            // The runtime types must match exactly; a derived-type instance is never equal here.
            if ((obj == null) || (obj.GetType() != this.GetType()))
            {
                return false;
            }

            // Properties are re-read by reflection on every call. The int values come back boxed
            // and compare by value through Equals, and only Descricao can be null.
            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).ToList())
            {
                Object objVal1 = propertyInfo.GetValue(this, null);
                Object objVal2 = propertyInfo.GetValue(obj, null);

                if (objVal1 != null && objVal2 != null)
                {
                    if (objVal1.Equals(objVal2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((objVal1 == null && objVal2 != null) || (objVal1 != null && objVal2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, the order is CodigoProdutoRede, CodigoRede, Descricao, Id, Ramo,
            // Tipo, giving the format "{0}|{1}|{2}|{3}|{4}|{5}|". With values 5, 2, "X", 1, 3, 4
            // the hashed string is "5|2|X|1|3|4|", and a null Descricao leaves that slot empty.
            IOrderedEnumerable<PropertyInfo> orderedProperties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).OrderBy(p => p.Name);

            String stringFormat = String.Empty;
            Object[] vlrProperties = new Object[orderedProperties.Count()];
            Int32 contadorTokenFormat = 0;
            foreach (PropertyInfo propertyInfo in orderedProperties)
            {
                stringFormat += "{" + contadorTokenFormat.ToString() + "}" + "|";
                vlrProperties[contadorTokenFormat] = propertyInfo.GetValue(this, null);
                contadorTokenFormat++;
            }

            return string.Format(stringFormat, vlrProperties).GetHashCode();
        }
    }
}
