/*
 * Holds the NFSe parameters of a municipality and gives them value equality through reflection.
 * Equals and GetHashCode both read every public property whose type is primitive, string, DateTime
 * or TimeSpan. The enum PadraoNFSe is not primitive, so it takes part only through
 * PadraoNFSeNumerico, which mirrors it as a short.
 */
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os parâmetros NFSe
    /// </summary>
    public class ParametroNFSe
    {
        /// <summary>
        /// CodigoMunicipioIBGE
        /// </summary>
        public virtual int CodigoMunicipioIBGE { get; set; }

        /// <summary>
        /// PadraoNFSe
        /// </summary>
        public virtual PadroesNFSe PadraoNFSe { get; set; }

        /// <summary>
        /// PadraoNFSeNumerico
        /// </summary>
        public virtual short PadraoNFSeNumerico
        {
            // Reads the enum as its underlying number. The setter casts back without checking, so
            // a short with no named member is stored as it is.
            get { return (short) PadraoNFSe; }
            set { PadraoNFSe = (PadroesNFSe) value; }
        }

        /// <summary>
        /// ReterISSPessoaJuridicaMesmoMunicipio
        /// </summary>
        public virtual bool ReterISSPessoaJuridicaMesmoMunicipio { get; set; }

        /// <summary>
        /// ValorMinimoISSParaRetencao
        /// </summary>
        public virtual double ValorMinimoISSParaRetencao { get; set; }

        /// <summary>
        /// PrazoConversaoRPS
        /// </summary>
        public virtual int PrazoConversaoRPS { get; set; }

        /// <summary>
        /// ExigirNumeracaoSequencial
        /// </summary>
        public virtual bool ExigirNumeracaoSequencial { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Enum and class-typed properties fail this filter. Here six properties pass, all of
            // them value types, so none of their values can be null.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // When both values are present they are compared with the boxed Equals, so 30 and
                // 30 match. When both are null the check falls through and they count as equal.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                } else if (v1 == null && v2 != null || v1 != null && v2 == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Sorting by name fixes the slot order, because GetProperties gives no guaranteed
            // order. For this class the order is CodigoMunicipioIBGE, ExigirNumeracaoSequencial,
            // PadraoNFSeNumerico, PrazoConversaoRPS, ReterISSPessoaJuridicaMesmoMunicipio,
            // ValorMinimoISSParaRetencao.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var str = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var p in props)
            {
                str += "{" + i + "}|";
                values[i++] = p.GetValue(this, null);
            }

            // Example: the values 100, false, 2, 30, true, 5 give the format
            // "{0}|{1}|{2}|{3}|{4}|{5}|" and the text "100|False|2|30|True|5|", whose string hash
            // is returned.
            return string.Format(str, values).GetHashCode();
        }
    }
}
