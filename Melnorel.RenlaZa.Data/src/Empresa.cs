/*
 * Holds a company record: identity, tax registrations, address, contacts and accountant details.
 * Two computed names fall back between the legal name (Nome) and the trade name (Fantasia). A
 * short property exposes the ISSQN tax regime enum as a number. Equality and hashing are built by
 * reflection from the public scalar properties only, meaning primitives, strings, DateTime and
 * TimeSpan, and this includes the computed getters. Cidade, CidadeContador and the enum property
 * itself are left out, so two records with the same scalar values are equal and hash alike even
 * when they point at different Cidade objects.
 */
using System.Linq;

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
        public virtual System.DateTime DataIncluido { get; set; }
        public virtual System.DateTime DataAlterado { get; set; }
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

        /// <summary>
        /// Returns Nome unless Util.IsNullOrTrimEmpty reports it empty, and then returns Fantasia
        /// without checking it, so the result can still be null or blank when both are unset. Being
        /// a public string property, it is also read by Equals and GetHashCode.
        /// </summary>
        public virtual string RazaoSocialOuNomeFantasia
        {
            get
            {
                if (!Util.IsNullOrTrimEmpty(Nome))
                {
                    return Nome;
                }
                else
                {
                    return Fantasia;
                }
            }
        }

        /// <summary>
        /// Same fallback as RazaoSocialOuNomeFantasia with the preference reversed: Fantasia is
        /// tried first, and Nome is returned unchecked when Fantasia is empty.
        /// </summary>
        public virtual string NomeFantasiaOuRazaoSocial
        {
            get
            {
                if (!Util.IsNullOrTrimEmpty(Fantasia))
                {
                    return Fantasia;
                }
                else
                {
                    return Nome;
                }
            }
        }


        #region RegimeTributarioISSQN
        /// <summary> Valor Enum para uso interno na aplicação e futuras consultas </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.RegimeTributarioISSQN RegimeTributarioISSQN { get; set; }
        
        /// <summary> Valor numérico para uso em API de integração </summary>
        public virtual short RegimeTributarioISSQNNumerico
        {
            get
            {
                // Equals and GetHashCode see the tax regime through this short property, because
                // an enum type is not primitive and the enum property itself is skipped by their
                // filter.
                return (short)RegimeTributarioISSQN;
            }
            set
            {
                // The cast does not validate, so a number with no matching enum member is stored
                // as is and reads back unchanged through both properties.
                RegimeTributarioISSQN = (Melnorel.RenlaZa.Data.Enum.RegimeTributarioISSQN)value;
            }
        }
        #endregion


        /// <summary>
        /// Requires the exact same runtime type, then compares every public instance property whose
        /// type is primitive, string, DateTime or TimeSpan. Enum and entity-typed properties such
        /// as Cidade play no part in equality. Each value is compared with its own Equals, so
        /// strings match ordinally and case-sensitively.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in properties)
            {
                var thisValue = p.GetValue(this);
                var objValue = p.GetValue(obj);

                // A null on this side matches only a null on the other side; a null on one side
                // alone returns false.
                if (thisValue != null)
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if (objValue != null || (thisValue != null && objValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Joins the same kind of scalar values into one string, sorted by property name so the
        /// order is fixed, and hashes that string. For example, values 7, "A" and null become
        /// "7|A||". The hash changes whenever any of these properties changes, so an instance must
        /// not be modified while it is held in a hash-based set or dictionary.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                                                                                             .OrderBy(p => p.Name);

            var strSomaPropriedades = string.Empty;
            var strParametrosFormatacao = new object[properties.Count()];
            var ix = 0;
            foreach (var p in properties)
            {
                strSomaPropriedades = $"{strSomaPropriedades}{{{ix}}}|";
                strParametrosFormatacao[ix] = p.GetValue(this);
                ix++;
            }

            // string.Format without a provider uses the current culture, so doubles and dates
            // appear in the text as that culture prints them, and a null value becomes an empty
            // segment.
            var hashCode = string.Format(strSomaPropriedades, strParametrosFormatacao).GetHashCode();

            return hashCode;
        }
    }

}
