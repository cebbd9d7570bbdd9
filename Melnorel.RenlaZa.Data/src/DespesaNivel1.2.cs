/*
 * Gives a DespesaNivel1 value equality over Id, Descricao and GerarResultadoOperacional, all of
 * which pass the reflection filter for primitive, string, DateTime or TimeSpan properties. Equals
 * compares them one by one and returns false at the first mismatch. GetHashCode joins them in name
 * order into one formatted string and hashes it. Both methods use the same filter, so equal
 * objects give equal hashes.
 */
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DespesaNivel1
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual string GerarResultadoOperacional { get; set; }

        #endregion

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // The same reference is equal at once. A null or an object of any other runtime type,
            // derived types included, is not.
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
                // A null on both sides is accepted, and a null on one side only returns false.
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
            // Name order is Descricao, GerarResultadoOperacional, Id, so Id=3, Descricao="A" and
            // GerarResultadoOperacional="X" give the format "{0}|{1}|{2}|" and the text "A|X|3|".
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
            // A null string formats as empty, so a null and an empty Descricao yield the same
            // hash.
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 

    }
}
