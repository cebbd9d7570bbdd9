/*
 * Gives a DespesaNivel2 value equality over its Id and Descricao, found by reflection among public
 * properties of primitive, string, DateTime or TimeSpan type. The DespesaNivel1 reference fails
 * that filter, so two objects with the same Id and Descricao but different parents are equal and
 * hash alike. GetHashCode formats the selected values in name order and hashes the resulting
 * string.
 */
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DespesaNivel2
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual DespesaNivel1 DespesaNivel1 { get; set; }

        #endregion

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // The runtime types must match exactly after the identity shortcut, so a derived-type
            // instance never equals a plain DespesaNivel2.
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
                // Both null is treated as a match. A null on only one side makes the objects
                // unequal.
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
            // Only Descricao and Id pass the filter, in that order, so Descricao="A" and Id=3 give
            // "{0}|{1}|" and the text "A|3|".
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
            // The hash follows the current values, so it changes whenever Id or Descricao is set.
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 

    }
}
