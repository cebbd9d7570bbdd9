using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Fiscal printer record. Every property is simple (int, short, string, DateTime, bool), so all
    /// of them take part in equality and hash.
    /// </summary>
    public class ECF
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual short NumeroECF { get; set; }
        public virtual string NomeFabricante { get; set; }
        public virtual string Modelo { get; set; }
        public virtual string Tipo { get; set; }
        public virtual string NumeroSerie { get; set; }
        public virtual string VersaoFirmware { get; set; }
        public virtual string CodigoNacional { get; set; }
        public virtual DateTime DataHoraGravacaoFirmware { get; set; }
        public virtual DateTime DataHoraGravacaoUsuario { get; set; }
        public virtual string IndicadorMFAdicional { get; set; }
        public virtual short NumeroUsuario { get; set; }
        public virtual short IdFabricante { get; set; }
        public virtual short ContadorReinicioOperacao { get; set; }

        /// <summary>
        /// Data que a ECF está sendo utizada
        /// </summary>
        public virtual DateTime DataMovimento { get; set; }
        public virtual DateTime DataHoraSincronismoDados { get; set; }

        /// <summary>
        /// Flag para indicar que a ECF já passou pela primeira verificação de entidades da ECF
        /// </summary>
        public virtual bool VerificouCadastrosECF { get; set; }

        public virtual int HashCodePAFECF { get; set; }

        #endregion Propriedades

        #region Comparacao

        /// <summary>
        /// Este metodo verifica se este objeto e igual ao objeto passado em parametro
        /// comparando as propriedades destes objetos.
        /// </summary>
        public override bool Equals( object obj )
        {
            // The same instance is always equal.
            if( ReferenceEquals( this, obj ) )
                return true;

            //Verifica se os tipos são os mesmos
            if( obj == null || obj.GetType() != GetType() )
                return false;

            //Verifica cada propriedade nos dois objetos...
            foreach( PropertyInfo prop in GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ) )
            {
                // short values box as Int16 and compare by value. DateTime values compare to the
                // tick, so a millisecond difference makes the objects different.
                var propVal = prop.GetValue( this, null );
                var otherVal = prop.GetValue( obj, null );
                // A null string on one side only is a difference. DateTime and short are never
                // null.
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
            // The sixteen properties are sorted by name to fix the slot order.
            var props = GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ).Cast<PropertyInfo>().Where( p => p.PropertyType.IsPrimitive || new[] { typeof( string ), typeof( System.DateTime ), typeof( System.TimeSpan ) }.Contains( p.PropertyType ) ).OrderBy( p => p.Name );
            string formatStr = System.String.Empty;
            object[] formatArgs = new object[props.Count()];
            int i = 0;
            foreach( PropertyInfo prop in props )
            {
                // DateTime values are formatted with the current culture's default pattern, which
                // drops fractions of a second. Records that differ only below a second still hash
                // the same, which is allowed for unequal objects.
                formatStr += "{" + i + "}|";
                formatArgs[i] = prop.GetValue( this, null );
                i++;
            }
            // The text, and so the hash, depends on the current culture and the current field
            // values. Changing DataMovimento or DataHoraSincronismoDados moves the hash.
            return System.String.Format( formatStr, formatArgs ).GetHashCode();
        }

        #endregion 
    }
}
