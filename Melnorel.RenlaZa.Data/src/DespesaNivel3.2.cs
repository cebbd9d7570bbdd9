/*
 * Gives a DespesaNivel3 value equality over its six string properties and two bool properties,
 * found by reflection. The DespesaNivel2 reference is not primitive, string, DateTime or TimeSpan,
 * so the parent plays no part. Equals returns false at the first differing value. GetHashCode
 * joins the same eight values in name order and hashes the string.
 */
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DespesaNivel3
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual string EmissaoPag { get; set; }

        public virtual string FluxoCaixa { get; set; }

        public virtual string DespesaUnica { get; set; }

        public virtual string CompraCombustivel { get; set; }

        public virtual bool IntegracaoContabil { get; set; }

        public virtual DespesaNivel2 DespesaNivel2 { get; set; }

        public virtual bool PermitirLancamentoNoCaixa { get; set; }

        #endregion Propriedades

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // After the identity shortcut, only an object of exactly this runtime type can be
            // equal.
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
                // Two nulls count as equal, while a null against a value does not.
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
            // Name order is CompraCombustivel, Descricao, DespesaUnica, EmissaoPag, FluxoCaixa,
            // Id, IntegracaoContabil, PermitirLancamentoNoCaixa, filling placeholders {0} to {7}.
            var props = GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );
            string formatStr = System.String.Empty;
            object[] formatArgs = new object[props.Count()];
            int i = 0;
            foreach( PropertyInfo prop in props )
            {
                // With Id=9, both bools false and every string null, the text is
                // "|||||9|False|False|", since null strings format as empty slots.
                formatStr += "{" + i + "}|";
                formatArgs[i] = prop.GetValue( this, null );
                i++;
            }
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 
    }
}
