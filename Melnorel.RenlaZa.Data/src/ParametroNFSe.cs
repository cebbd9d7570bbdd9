/*
 * Holds service-invoice settings for one municipality: the NFS-e standard, whether ISS is
 * withheld, the minimum ISS to withhold, the RPS conversion deadline and whether numbering must be
 * sequential. Equality and the hash run over all of its value-typed properties and read the
 * standard through its Int16 mirror.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ParametroNFSe
    {
        #region Propriedades
        /// <summary>
        /// There is no Id property, so the municipality code is the only identifying field that
        /// takes part in equality.
        /// </summary>
        public virtual Int32 CodigoMunicipioIBGE { get; set; }
        public virtual PadroesNFSe PadraoNFSe { get; set; }
        /// <summary>
        /// Int16 view of PadraoNFSe; it casts both ways without checking that the number names a
        /// defined standard.
        /// </summary>
        public virtual Int16 PadraoNFSeNumerico
        {
            get
            {
                return (Int16)PadraoNFSe;
            }
            set
            {
                PadraoNFSe = (PadroesNFSe)value;
            }
        }
        public virtual Boolean ReterISSPessoaJuridicaMesmoMunicipio { get; set; }
        public virtual Double ValorMinimoISSParaRetencao { get; set; }
        public virtual Int32 PrazoConversaoRPS { get; set; }
        public virtual Boolean ExigirNumeracaoSequencial { get; set; }
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Every filtered property here is a value type and is never null, so only the Equals
            // branch runs, and the bools and the double are compared exactly.
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in dados)
            {
                var propertyObject = prop.GetValue(this, null);
                var propertyObjectComp = prop.GetValue(obj, null);

                if (propertyObject != null && propertyObjectComp != null)
                {
                    if (!propertyObject.Equals(propertyObjectComp))
                        return false;
                }
                else if ((propertyObject == null && propertyObjectComp != null) || (propertyObject != null && propertyObjectComp == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name puts CodigoMunicipioIBGE first and ValorMinimoISSParaRetencao last,
            // and booleans are formatted as "True" or "False" in between.
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                          .Cast<PropertyInfo>()
                          .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                          .OrderBy(p => p.Name);

            string format = String.Empty;
            object[] colecaoObjetos = new Object[dados.Count()];

            int i = 0;

            foreach (var prop in dados)
            {
                format = format + "{" + i + "}|";
                colecaoObjetos[i] = prop.GetValue(this, null);
                i++;
            }
            int hashCode = String.Format(format, colecaoObjetos).GetHashCode();
            return hashCode;
        }
        #endregion
    }
}
