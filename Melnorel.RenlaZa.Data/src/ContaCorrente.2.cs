/*
 * Holds a current account's data and gives it value equality by reflection. Equals and GetHashCode
 * each select the public instance properties whose type is primitive, string, DateTime or
 * TimeSpan. Equals compares those values pairwise, and GetHashCode hashes them joined in name
 * order. Other properties, here Banco, Cobertura and the two double? tariffs, take no part in
 * either method, so objects that Equals calls equal always get the same hash.
 */
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ContaCorrente
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual int Tipo { get; set; }

        public virtual string NumeroAgencia { get; set; }

        public virtual string NomeAgencia { get; set; }

        public virtual string NumeroContaCorrente { get; set; }

        /// <summary>
        /// Nullable&lt;double&gt; is not a primitive type, so the property filter skips this and
        /// ValorTarifaCliente in both Equals and GetHashCode.
        /// </summary>
        public virtual double? ValorTarifaBoleto { get; set; }

        public virtual double? ValorTarifaCliente { get; set; }

        public virtual Cobertura Cobertura { get; set; }

        public virtual bool Ativo { get; set; }

        public virtual Banco Banco { get; set; }

        public virtual int IdLayoutImpressaoCheques { get; set; }

        #endregion

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // The same reference is equal at once. Otherwise the runtime types must match exactly,
            // so an instance of a derived type never equals a plain ContaCorrente.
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
                // Both null counts as equal and moves on to the next property, while exactly one
                // null makes the objects differ.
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
            var props = GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );
            string formatStr = System.String.Empty;
            object[] formatArgs = new object[props.Count()];
            int i = 0;
            foreach( PropertyInfo prop in props )
            {
                // Eight properties pass the filter, so the format becomes "{0}|" through "{7}|".
                // Ativo=true, Descricao="X", Id=5 and the rest null or zero give
                // "True|X|5|0||||0|".
                formatStr += "{" + i + "}|";
                formatArgs[i] = prop.GetValue( this, null );
                i++;
            }
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 

    }
}
