/*
 * Gives a Conveniado value equality over its plain-valued public properties, read by reflection.
 * The property list includes public properties inherited from Pessoa, so base-class values of
 * primitive, string, DateTime or TimeSpan type are compared and hashed too. Matricula takes part,
 * but Conveniador, being a Pessoa reference, is ignored by both Equals and GetHashCode. Both
 * methods use the same filter, which keeps their results consistent with each other.
 */
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Conveniado : Pessoa
    {
        #region Propriedades

        public virtual string Matricula { get; set; }

        public virtual Pessoa Conveniador { get; set; }

        #endregion Propriedades

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // Only an object of exactly the same runtime type can be equal, so a Pessoa that is
            // not a Conveniado never matches.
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
                // Two nulls count as equal, and a single null makes the objects differ.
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
            // Ordering by name keeps each property in the same placeholder slot, whatever order
            // reflection returns them in.
            var props = GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );
            string formatStr = System.String.Empty;
            object[] formatArgs = new object[props.Count()];
            int i = 0;
            foreach( PropertyInfo prop in props )
            {
                formatStr += "{" + i + "}|";
                // A null value formats as an empty slot, so a null and an empty Matricula hash
                // alike even though Equals tells them apart.
                formatArgs[i] = prop.GetValue( this, null );
                i++;
            }
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 
    }
}
