/*
 * Gives an EncerranteAtualBico value equality from its Encerrante and DataHoraLeitura values,
 * found by reflection. Encerrante is a primitive double and DataHoraLeitura a DateTime, so both
 * pass the filter. The Bico reference does not, and two readings of different Bico with the same
 * value and time compare equal. GetHashCode formats the two values in name order and hashes the
 * text.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class EncerranteAtualBico
    {
        public virtual double Encerrante { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual DateTime DataHoraLeitura { get; set; }

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // The runtime types must match exactly. A derived-type object is never equal.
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
                if( propVal != null && otherVal != null )
                {
                    // Boxed double and DateTime values are compared with their own Equals, so the
                    // comparison is exact, and a double NaN equals another NaN.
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
            // Name order puts DataHoraLeitura in {0} and Encerrante in {1}.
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
            // String.Format renders the DateTime and double with the current culture. Equal values
            // still give the same text within one culture, and so the same hash.
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 
    }
}
