/*
 * Empresa holds a company's registration, address, contact and accountant data, with two computed
 * names that fall back from one name field to the other and an Int16 view of
 * RegimeTributarioISSQN. Equals and GetHashCode read the public properties by reflection on each
 * call and use only those of primitive, string, DateTime or TimeSpan type. Cidade and
 * CidadeContador are references and RegimeTributarioISSQN is an enum, so none of them is compared,
 * while RegimeTributarioISSQNNumerico, an Int16, is compared.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class Empresa
    {
        public virtual int Id { get; set; }
        public virtual string Complemento { get; set; }
        public virtual string CNPJ { get; set; }
        public virtual string InscricaoEstadual { get; set; }
        public virtual string Endereco { get; set; }
        public virtual string Bairro { get; set; }
        public virtual Cidade Cidade { get; set; }
        public virtual string Logo { get; set; }
        public virtual string Funcao { get; set; }
        public virtual string InscricaoMunicipal { get; set; }
        public virtual string Fantasia { get; set; }
        public virtual string Sigla { get; set; }
        public virtual string EmailContador { get; set; }
        public virtual string CRCContador { get; set; }
        public virtual string Nome { get; set; }
        public virtual int CEP { get; set; }
        public virtual DateTime DataIncluido { get; set; }
        public virtual DateTime DataAlterado { get; set; }
        public virtual string NomeContador { get; set; }
        public virtual string UF { get; set; }
        public virtual string Email { get; set; }
        public virtual string Contato { get; set; }
        public virtual string Site { get; set; }
        public virtual double PercentualISS { get; set; }
        public virtual string Bandeira { get; set; }
        public virtual string CAE { get; set; }
        public virtual string CNAE { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual string TelefoneContador { get; set; }
        public virtual string CPFContador { get; set; }
        public virtual string LancBancarioMatriz { get; set; }
        public virtual string ModoOperacaoBD { get; set; }
        public virtual string TipoEmpresa { get; set; }
        public virtual string CaixaPostal { get; set; }
        public virtual string TelefoneContato { get; set; }
        public virtual string TelefoneComercial { get; set; }
        public virtual string TelefoneCelular { get; set; }
        public virtual string TelefoneFax { get; set; }
        public virtual string CodigoBarras { get; set; }
        public virtual int NumeroEstabelecimento { get; set; }
        public virtual int HashCodePAFECF { get; set; }
        public virtual string BairroContador { get; set; }
        public virtual Cidade CidadeContador { get; set; }
        public virtual string RazaoSocialOuNomeFantasia
        {
            get
            {
                // Falls back to Fantasia when Util.IsNullOrTrimEmpty reports Nome as empty;
                // Fantasia is returned as it is, so the result can still be null or blank.
                if (!Util.IsNullOrTrimEmpty(Nome))
                    return Nome;
                else
                    return Fantasia;
            }
        }
        public virtual string NomeFantasiaOuRazaoSocial
        {
            get
            {
                // Same rule as RazaoSocialOuNomeFantasia with the priority swapped: Fantasia comes
                // first and Nome is the fallback.
                if (!Util.IsNullOrTrimEmpty(Fantasia))
                    return Fantasia;
                else
                    return Nome;
            }
        }
        public virtual RegimeTributarioISSQN RegimeTributarioISSQN { get; set; }
        /// <summary>
        /// Neither cast validates, so setting a number that has no named member stores it in the
        /// enum unchanged, and the getter returns the same number.
        /// </summary>
        public virtual Int16 RegimeTributarioISSQNNumerico { get { return (Int16)RegimeTributarioISSQN; } set { RegimeTributarioISSQN = (RegimeTributarioISSQN)value; } }

        #region Sobre sobreposição de hashcode/equals
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // The two computed name properties are strings and pass this filter, but they derive
            // only from Nome and Fantasia, so they add no new condition; PercentualISS is a double
            // compared with Equals, so its values must match exactly.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (val1.Equals(val2))
                        continue;
                    else
                        return false;
                }

                // Two null strings fall through as equal; one null and one non-null value is a
                // mismatch.
                if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string format = string.Empty;

            object[] values = new object[props.Count()];
            int idx = 0;
            foreach (var prop in props)
            {
                // The sorted names give one format slot per compared property; DataIncluido,
                // DataAlterado and PercentualISS are formatted with the current culture, so the
                // same data can hash differently under different cultures.
                format += "{" + idx + "}|";
                values[idx] = prop.GetValue(this, null);
                ++idx;
            }

            return (string.Format(format, values).GetHashCode());
        } 
        #endregion
    }

}
