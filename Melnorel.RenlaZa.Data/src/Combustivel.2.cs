using System;
using System.Linq;
using System.Reflection;


using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// The Combustivel entity.
    /// </summary>
    public class Combustivel
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        public virtual int Id { get; set; }

        /// <summary>
        /// Gets or sets the descrição.
        /// </summary>
        /// <value>
        /// The descrição.
        /// </value>
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Gets or sets the abreviação.
        /// </summary>
        /// <value>
        /// The abreviação.
        /// </value>
        public virtual string Abreviacao { get; set; }

        /// <summary>
        /// Gets or sets the codinome.
        /// </summary>
        /// <value>
        /// The codinome.
        /// </value>
        public virtual string Codinome { get; set; }

        /// <summary>
        /// Gets or sets the ordem.
        /// </summary>
        /// <value>
        /// The ordem.
        /// </value>
        public virtual int Ordem { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether LMC.
        /// </summary>
        /// <value>
        ///   <c>true</c> if LMC; otherwise, <c>false</c>.
        /// </value>
        public virtual bool LMC { get; set; }

        /// <summary>
        /// Gets or sets the secretaria fazenda.
        /// </summary>
        /// <value>
        /// The secretaria fazenda.
        /// </value>
        public virtual int SecretariaFazenda { get; set; }

        /// <summary>
        /// Gets or sets the código do ticket para o PinPad
        /// </summary>
        /// <value>
        /// The código ticket tef discado.
        /// </value>
        public virtual int CodigoTicketTefDiscado { get; set; }

        /// <summary>
        /// Gets or sets the folhamatic e fiscal ci.
        /// </summary>
        /// <value>
        /// The folhamatic e fiscal ci.
        /// </value>
        public virtual string FolhamaticEFiscalCI { get; set; }

        /// <summary>
        /// Gets or sets the CT.
        /// </summary>
        /// <value>
        /// The CT.
        /// </value>
        public virtual int CT { get; set; }

        /// <summary>
        /// Gets or sets the CTO.
        /// </summary>
        /// <value>
        /// The CTO.
        /// </value>
        public virtual int CTO { get; set; }

        /// <summary>
        /// Gets or sets the tipo do combustível.
        /// </summary>
        /// <value>
        /// The tipo.
        /// </value>
        public virtual TipoCombustivel Tipo { get; set; }

        /// <summary>
        /// Gets or sets the código do ticket para o PinPad dedicado
        /// </summary>
        /// <value>
        /// The código ticket tef dedicado.
        /// </value>
        public virtual int? CodigoTicketTefDedicado { get; set; }

        /// <summary>
        /// Gets or sets the código ANP
        /// </summary>
        /// <value>
        /// The código ANP.
        /// </value>
        public virtual string CodigoANP { get; set; }

        /// <summary>
        /// Gets or sets the descrição ANP
        /// </summary>
        /// <value>
        /// The descrição ANP.
        /// </value>
        public virtual string DescricaoANP { get; set; }

        /// <summary>
        /// Gets or sets the codigo NCM do Combustivel
        /// </summary>
        /// <value>
        /// the codigo NCM.
        /// </value>
        public virtual string CodigoNCM { get; set; }

        /// <summary>
        /// Gets or sets the código CST Pis e Cofins.
        /// </summary>    
        public virtual CSTPisCofins CSTPisCofins { get; set; }

        /// <summary>
        /// Gets or sets Código CST Pis e Cofins numérica para serialização
        /// </summary>
        /// <value>
        /// The código CST Pis e Cofins numérico.
        /// </value>
        public virtual int CSTPisCofinsNumerica
        {
            // Cast to int so the value serialises as a number instead of an enum name.
            get
            {
                return (int)CSTPisCofins;
            }
            set
            {
                // Any int is accepted, even one with no matching CSTPisCofins member.
                CSTPisCofins = (Data.Enum.CSTPisCofins)value;
            }
        }

        public virtual string CodigoCEST { get; set; }

        public virtual int? IdContaContabilCreditoRevenda
        {
            get;
            set;
        }

        public virtual int? IdContaContabilCreditoConsumo
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets o hash code para o PAF.
        /// </summary>
        /// <value>
        /// o hash code para o PAF.
        /// </value>
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Retorna o código fiscal conforme o TipoVola do cliente, caso não exista TipoVola de cliente, retorna o padrão.
        /// </summary>
        public virtual string CodigoFiscal
        {
            get
            {
                // Looked up on every read; since it is a string property, Equals and GetHashCode
                // also call it through reflection.
                return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.AbastecimentoManual, this);
            }
        }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>True if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Reference check first avoids the reflection pass.
            if (this == obj)
            {
                return true;
            }

            // Runtime type must match exactly, so a proxy and a plain instance compare unequal.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Includes the computed CSTPisCofinsNumerica and CodigoFiscal, but not Tipo,
            // CSTPisCofins or the nullable account and ticket ids.
            foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = prop.GetValue(this, null);
                object b = prop.GetValue(obj, null);

                if (a != null && b != null)
                {
                    if (a.Equals(b))
                    {
                        continue;
                    }

                    return false;
                }

                // Exactly one side null means unequal; both null counts as a match.
                if (a == null && b != null || a != null && b == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current System.Object.</returns>
        public override int GetHashCode()
        {
            // Ordered by name so equal objects give equal hashes; HashCodePAFECF is itself an int
            // and is part of this hash.
            var props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string fStr = string.Empty;
            object[] fObj = new object[props.Count()];
            int count = 0;

            foreach (var prop in props)
            {
                fStr += "{" + count + "}|";
                fObj[count] = prop.GetValue(this, null);
                count = count + 1;
            }

            // Null values format as empty text, so null and "" hash alike.
            return string.Format(fStr, fObj).GetHashCode();
        }
    }
}
