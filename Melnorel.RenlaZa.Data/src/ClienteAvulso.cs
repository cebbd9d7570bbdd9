/*
 * Holds a walk-in customer's identity, document numbers, address, phones and e-mail, and gives it
 * value-based equality. Equals and GetHashCode use reflection to read every public instance
 * property of primitive, string, DateTime or TimeSpan type. That set includes Id and the computed
 * IsProdutorRural and HashCodePAFECF, and leaves out Cidade and Pais. The hash comes from a
 * name-ordered text of those values, so it changes when any of them changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ClienteAvulso
    {
        public virtual int Id { get; set; }
        public virtual string Nome { get; set; }

        public virtual string TipoPessoa { get; set; }
        /// <summary>
        /// Numero do CPF para Pessoa Física e do CNPJ para Pessoa Jurídica.
        /// </summary>
        public virtual string NumeroCPFCNPJ { get; set; }
        /// <summary>
        /// Numero de RG para Pessoa Física e Inscrição Estadual para Pessoa Jurídica.
        /// </summary>
        public virtual string NumeroRGIE { get; set; }
        /// <summary>
        /// Indica se é contribuinte de ICMS ou não.
        /// </summary>
        public virtual bool ContribuinteICMS { get; set; }
        /// <summary>
        /// Campo Rua, Avenida, Praça...
        /// </summary>
        public virtual string Logradouro { get; set; }
        public virtual string Bairro { get; set; }

        /// <summary>
        /// CEP is an Int32, so leading zeros of a postal code are not kept and an unset value is 0.
        /// </summary>
        public virtual Int32 CEP { get; set; }
        /// <summary>
        /// Campo TIPOEND, trata do tipo de endereço: R (Residencial), C (Comercial), etc.
        /// </summary>
        public virtual string TipoEndereco { get; set; }
        /// <summary>
        /// Campo NUMERO, trata do número encontrado no endereço.
        /// </summary>
        public virtual string Numero { get; set; }
        /// <summary>
        /// Campo COMPLEMENTO, pode conter a Loja e outras informações pertinentes ao endereço.
        /// </summary>
        public virtual string Complemento { get; set; }
        /// <summary>
        /// Cidade do cliente.
        /// </summary>
        public virtual Cidade Cidade { get; set; }
        /// <summary>
        /// País do Cliente
        /// </summary>
        public virtual Pais Pais { get; set; }
        
        public virtual Int32 TipoTelefone1 { get; set; }
        public virtual string NumeroTelefone1 { get; set; }
        public virtual Int32 TipoTelefone2 { get; set; }
        public virtual string NumeroTelefone2 { get; set; }
        public virtual string Email { get; set; }        
        #region Sobrescrita de propriedades
        /// <summary>
        /// Reference-equal objects return true at once. Otherwise the runtime types must match
        /// exactly and each selected property must match by its own Equals, with a pair of nulls
        /// counting as equal and a single null as a difference. Changing Nome alone, for example,
        /// makes two otherwise identical customers unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            if ((obj == null) || (obj.GetType() != GetType())) return false;

            System.Reflection.PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo p in props.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object value1 = p.GetValue(this, null);
                object value2 = p.GetValue(obj, null);
                if (value1 != null && value2 != null)
                {
                    if (value1.Equals(value2) == false)
                    {
                        return false;
                    }
                }
                else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Orders the selected properties by name, writes their values into a "{0}|{1}|..." mask
        /// and hashes the resulting string, so objects equal by Equals give the same text and the
        /// same hash. A null string and an empty string both format as nothing.
        /// </summary>
        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                                                (p.PropertyType.IsPrimitive) ||
                                                (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                                                .OrderBy(p => p.Name);

            string mask = string.Empty;
            object[] maskObjects = new object[props.Count()];
            int j = 0;
            foreach (PropertyInfo p in props)
            {
                mask += "{" + j.ToString() + "}|";
                maskObjects[j] = p.GetValue(this, null);
                j++;
            }

            return string.Format(mask, maskObjects).GetHashCode();
        }
        #endregion

        #region Métodos auxiliares
        /// <summary>
        /// True when the Util check on NumeroRGIE is false and the value begins with an uppercase
        /// "P": "P12345" gives true, while "p12345" and "12345" give false. Being a public bool, it
        /// also takes part in Equals and GetHashCode.
        /// </summary>
        public virtual bool IsProdutorRural
        {
            get
            {
                return !Util.IsNullOrEmpty(NumeroRGIE) && NumeroRGIE.StartsWith("P");
            }
        }
        #endregion

        #region Propriedades do log
        /// <summary>
        /// An int property, so its value is compared in Equals and folded into GetHashCode like any
        /// data field.
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }
        #endregion
    }
}
