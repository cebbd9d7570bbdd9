/*
 * Gives an Endereco value equality over its ten string and int properties, selected by reflection
 * as public properties of primitive, string, DateTime or TimeSpan type. The Cidade, Pais and
 * Pessoa references fail that filter, so two addresses with the same fields but different linked
 * objects are equal. Equals compares the selected values one by one. GetHashCode formats them in
 * name order and hashes the resulting string.
 */
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Endereco
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual string Logradouro { get; set; }

        public virtual string Bairro { get; set; }

        public virtual int CEP { get; set; }

        public virtual string CaixaPostal { get; set; }

        public virtual string EMail { get; set; }

        public virtual string TipoEndereco { get; set; }

        public virtual string Contato { get; set; }

        public virtual string Numero { get; set; }

        public virtual string Complemento { get; set; }

        public virtual Cidade Cidade { get; set; }

        public virtual Pais Pais { get; set; }

        public virtual Pessoa Pessoa { get; set; }

        #endregion

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // Identity is equal at once. Otherwise a null or an object of another exact runtime
            // type returns false.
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
                // A pair of nulls passes, and a null against a value fails.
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
            // Id and CEP are ints and the remaining eight selected properties are strings, giving
            // ten placeholders, {0}| through {9}|.
            var props = GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );
            string formatStr = System.String.Empty;
            object[] formatArgs = new object[props.Count()];
            int i = 0;
            foreach( PropertyInfo prop in props )
            {
                // Each null string becomes an empty slot between separators, so only Id=7 set
                // yields "7" and "0" for CEP among otherwise empty slots.
                formatStr += "{" + i + "}|";
                formatArgs[i] = prop.GetValue( this, null );
                i++;
            }
            // Null and empty strings format alike, so they hash the same even though Equals
            // separates them.
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 
    }
}
