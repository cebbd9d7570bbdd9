using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe para armazenamento dos dados de uma pontuação de um programa de fidelidade efetuado por meio da Venda
    /// </summary>
    public class PontuacaoProgramaFidelidade
    {
        /// <summary>
        /// Identificador da pontuação
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Venda que está sendo pontuada no Programa de Fidelidade enviado
        /// </summary>
        public virtual Venda Venda { get; set; }

        /// <summary>
        /// Programa de Fidelidade para o qual esta pontuação está sendo feita
        /// </summary>
        public virtual ProgramasFidelidade ProgramaFidelidade { get; set; }

        /// <summary>
        /// Valor numérico que representa o programa de fidelidade para o qual esta pontuação está sendo feita
        /// </summary>
        public virtual short ProgramaFidelidadeNumerico
        {
            // Numeric mirror of ProgramaFidelidade, exposed as a plain short so it can be stored.
            // Reading and writing it reads and writes the enum property.
            get
            {
                return (short)this.ProgramaFidelidade;
            }
            set
            {
                // Any short is accepted here, even one with no named enum member. It is kept as
                // is.
                this.ProgramaFidelidade = (ProgramasFidelidade)value;
            }
        }

        /// <summary>
        /// Número do cartão de fidelidade do cliente que fez a compra
        /// </summary>
        public virtual string NumeroCartao { get; set; }

        /// <summary>
        /// Itens de cada abastecimento que está sendo feita a pontuação no Programa de Fidelidade
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ItemPontuacaoProgramaFidelidade> ItensPontuacao { get; set; }

        /// <summary>
        /// Situação da PontuacaoProgramaFidelidade
        /// </summary>
        public virtual SituacoesPontuacaoProgramaFidelidade Situacao { get; set; }

        /// <summary>
        /// Valor numérico que representa a Situação da PontuacaoProgramaFidelidade
        /// </summary>
        public virtual short SituacaoNumerico
        {
            // Numeric mirror of Situacao. Setting it replaces the enum value directly.
            get
            {
                return (short)this.Situacao;
            }
            set
            {
                this.Situacao = (SituacoesPontuacaoProgramaFidelidade)value;
            }
        }

        /// <summary>
        /// Linhas de texto adicionando das pontuações
        /// </summary>
        public virtual List<string> LinhasTextoPontuacao { get; set; }

        /// <summary>
        /// Status do envio da requisição deste programa de pontuação
        /// </summary>
        public virtual SituacoesEnvioPontuacaoProgramaFidelidade SituacaoEnvio { get; set; }

        /// <summary>
        /// Valor numérico que representa a Situação de Envio da PontuacaoProgramaFidelidade
        /// </summary>
        public virtual short SituacaoEnvioNumerico
        {
            // Numeric mirror of SituacaoEnvio. Setting it replaces the enum value directly.
            get
            {
                return (short)this.SituacaoEnvio;
            }
            set
            {
                this.SituacaoEnvio = (SituacoesEnvioPontuacaoProgramaFidelidade)value;
            }
        }

        /// <summary>
        /// Starts both collections empty so callers can add items and text lines without a null
        /// check. OrderedSet keeps items in insertion order and ignores duplicates.
        /// </summary>
        public PontuacaoProgramaFidelidade()
        {
            ItensPontuacao = new OrderedSet<ItemPontuacaoProgramaFidelidade>();
            LinhasTextoPontuacao = new List<string>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the collections exist before the
        /// program is set.
        /// </summary>
        public PontuacaoProgramaFidelidade(ProgramasFidelidade ePrograma)
            : this()
        {
            this.ProgramaFidelidade = ePrograma;
        }

        /// <summary>
        /// Value equality over public instance properties whose type is primitive, string, DateTime
        /// or TimeSpan. Enum, collection and entity properties are skipped, so ItensPontuacao and
        /// Venda never affect the result. The enums are still compared through their short mirrors.
        /// </summary>
        public override bool Equals(Object obj)
        {

            if (this == obj)
            {
                return true;
            }

            // The types must match exactly, so an instance of a derived type never equals a base
            // instance.
            if ((obj == null) || (obj.GetType() != this.GetType()))
            {
                return false;
            }

            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).ToList())
            {
                Object objVal1 = propertyInfo.GetValue(this, null);
                Object objVal2 = propertyInfo.GetValue(obj, null);

                // Two nulls count as equal. A null on only one side means not equal.
                if (objVal1 != null && objVal2 != null)
                {
                    if (objVal1.Equals(objVal2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((objVal1 == null && objVal2 != null) || (objVal1 != null && objVal2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one string from the same property set used by Equals, sorted by name, and hashes
        /// it. For example, Id 5, NumeroCartao "123", ProgramaFidelidadeNumerico 1,
        /// SituacaoEnvioNumerico 0 and SituacaoNumerico 2 give "5|123|1|0|2|". Changing any of
        /// these properties changes the hash, so don't change them while the instance sits in a
        /// hashed collection.
        /// </summary>
        public override int GetHashCode()
        {
            IOrderedEnumerable<PropertyInfo> orderedProperties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).OrderBy(p => p.Name);

            String stringFormat = String.Empty;
            Object[] vlrProperties = new Object[orderedProperties.Count()];
            Int32 contadorTokenFormat = 0;
            foreach (PropertyInfo propertyInfo in orderedProperties)
            {
                // Each property gets its own numbered placeholder followed by "|". The separator
                // keeps neighbouring values apart, so "1","23" and "12","3" give different
                // strings. A null value formats as an empty string.
                stringFormat += "{" + contadorTokenFormat.ToString() + "}" + "|";
                vlrProperties[contadorTokenFormat] = propertyInfo.GetValue(this, null);
                contadorTokenFormat++;
            }

            return string.Format(stringFormat, vlrProperties).GetHashCode();
        }
    }
}
