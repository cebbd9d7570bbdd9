/*
 * Gives a Despesa value equality by reflecting over its public instance properties of primitive,
 * string, DateTime or TimeSpan type, including any inherited from MovimentoCaixa. IdCentroCusto
 * and HashCodePAFECF take part, while the DespesaNivel3 reference is ignored. Equals walks the
 * selected properties and stops at the first difference. GetHashCode formats the same properties
 * in name order into one string and returns that string's hash.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Despesa : MovimentoCaixa
    {
        #region Propriedades

        public virtual DespesaNivel3 DespesaNivel3 { get; set; }

        public virtual int IdCentroCusto { get; set; }

        public virtual int HashCodePAFECF { get; set; }

        #endregion Propriedades

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // Identity short-circuits. Past that, the runtime types must match exactly, so a
            // MovimentoCaixa of another subtype is never equal.
            if( ReferenceEquals( this, obj ) )
                return true;

            //Verifica se os tipos são os mesmos
            if( obj == null || obj.GetType() != GetType() )
                return false;

            //Verifica cada propriedade nos dois objetos...
            foreach( PropertyInfo prop in GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ) )
            {
                var propVal = prop.GetValue( this, null );
                var otherVal = prop.GetValue( obj, null );
                // Boxed values are compared with Equals, so two ints match by value. Two nulls
                // pass, and one null fails.
                if( propVal != null && otherVal != null )
                {
                    if( !propVal.Equals( otherVal ) )
                        return false;
                }
                else if( (propVal == null && otherVal != null) || (propVal != null && otherVal == null) )
                { return false; }
            }

            //Todas as propriedades são iguais
            return true;
        }

        /// <summary>
        /// This method calculates a HashCode.
        /// </summary>
        public override int GetHashCode()
        {
            // The same filter as Equals is used, so objects that compare equal always produce the
            // same string and hash.
            var props = GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );
            string formatStr = System.String.Empty;
            object[] formatArgs = new object[props.Count()];
            int i = 0;
            foreach( PropertyInfo prop in props )
            {
                formatStr += "{" + i + "}|";
                formatArgs[i] = prop.GetValue( this, null );
                i++;
            }
            // The hash follows the current property values, so it changes whenever a compared
            // property is set.
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 


    }
}
