/*
 * Holds an NFe derived from DocumentoFiscal, optionally built from an NFModelo1, with value
 * equality by reflection. Only its public primitive, string, DateTime and TimeSpan properties
 * count, inherited ones included. The NotaFiscal reference is outside that filter, so two NFe with
 * the same number, series and key but different linked notes compare equal.
 */
namespace Melnorel.RenlaZa.Data
{
    using System;
    using System.Linq;

    public class NFe : DocumentoFiscal
    {
        public NFe() {}

        /// <summary>
        /// Copies the key, number and series from nf. It reads nf without a check, so a null
        /// argument throws NullReferenceException.
        /// </summary>
        public NFe(NFModelo1 nf)
        {
            ChaveAcesso = nf.ChaveAcessoNFe;
            // Stamped with the local clock at construction, not taken from nf.
            DataHoraCPUEncerramento = DateTime.Now;
            NotaFiscal = nf;
            // NumeroNf is a string in NFModelo1, and Util.ToInt64 turns it into the long Numero.
            // The next line copies that same number into NumeroIdentificacaoDocumento.
            Numero = Util.ToInt64(nf.NumeroNf);
            NumeroIdentificacaoDocumento = Numero;
            Serie = nf.NumeroSerie;
        }

        #region Propriedades

        public virtual long Numero { get; set; }
        public virtual string Serie { get; set; }
        public virtual string ProtocoloAutorizacao { get; set; }
        public virtual string ChaveAcesso { get; set; }
        public virtual DateTime DataHoraAutenticacao { get; set; }

        public virtual NFModelo1 NotaFiscal { get; set; }

        #endregion

        #region Métodos

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so subclass instances never compare equal to a
            // plain NFe.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (System.Reflection.PropertyInfo info in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valOriginal = info.GetValue(this, null);
                var valComp = info.GetValue(obj, null);

                // Two null strings, for example ProtocoloAutorizacao on both sides, count as
                // equal.
                if (valOriginal != null && valComp != null)
                {
                    if (!valOriginal.Equals(valComp))
                        return false;
                }
                else if ((valOriginal == null && valComp != null) ||
                         (valOriginal != null && valComp == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Same filter as Equals, sorted by name so the format positions are stable.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                    .OrderBy(p => p.Name);
                    

            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // Text such as "123|1||" is hashed. DataHoraAutenticacao and other dates format by the
            // current culture.
            return string.Format(propsFormat, propsValues).GetHashCode();

           
        }

        #endregion

    }
}
