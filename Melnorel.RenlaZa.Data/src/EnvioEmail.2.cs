/*
 * Describes one outgoing email: title, body, recipients, attachments, an optional Venda, and retry
 * and completion data. Situacao, AplicativoResponsavel and Finalidade each have a short twin that
 * reads and writes the same value through a cast, so the enum and its number never diverge. Equals
 * and GetHashCode use reflection over simple public properties. Enums are not primitive, so the
 * three enums enter comparison only through their numeric twins, while Venda and Anexos stay out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class EnvioEmail
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual String Titulo
        {
            get;
            set;
        }

        public virtual String Mensagem
        {
            get;
            set;
        }

        public virtual String Destinatarios
        {
            get;
            set;
        }

        public virtual Boolean EmailParaCliente
        {
            get;
            set;
        }

        public virtual Enum.SituacoesEnvioEmail Situacao
        {
            get;
            set;
        }

        /// <summary>
        /// The cast back to the enum does not check the value: 99 is stored even when no member has
        /// that number, and reading it returns 99.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get
            {
                return (short)Situacao;
            }
            set
            {
                Situacao = (Enum.SituacoesEnvioEmail)value;
            }
        }

        public virtual Enum.AplicativosPostoFacil AplicativoResponsavel
        {
            get;
            set;
        }

        /// <summary>
        /// Like SituacaoNumerica, this shares storage with its enum through the cast, so setting
        /// either updates both.
        /// </summary>
        public virtual short AplicativoResponsavelNumerico
        {
            get
            {
                return (short)AplicativoResponsavel;
            }
            set
            {
                AplicativoResponsavel = (Enum.AplicativosPostoFacil)value;
            }
        }

        public virtual Enum.FinalidadesEnvioEmail Finalidade
        {
            get;
            set;
        }

        public virtual short FinalidadeNumerica
        {
            get
            {
                return (short)Finalidade;
            }
            set
            {
                Finalidade = (Enum.FinalidadesEnvioEmail)value;
            }
        }

        public virtual short NumeroTerminalResponsavel
        {
            get;
            set;
        }

        public virtual int QtdTentativasEnvio
        {
            get;
            set;
        }

        public virtual DateTime DataHoraProximaTentativaEnvio
        {
            get;
            set;
        }

        public virtual DateTime DataHoraProcessamentoConcluido
        {
            get;
            set;
        }

        public virtual string DescricaoErro
        {
            get;
            set;
        }

        public virtual Venda Venda
        {
            get;
            set;
        }

        public virtual Iesi.Collections.Generic.ISet<AnexoEmail> Anexos
        {
            get;
            set;
        }

        /// <summary>
        /// Starting with an empty OrderedSet lets attachments be added to a fresh instance without
        /// a null check.
        /// </summary>
        public EnvioEmail()
        {
            this.Anexos = new Iesi.Collections.Generic.OrderedSet<AnexoEmail>();
        }


        /// <summary>
        /// Titulo, Mensagem, Destinatarios and DescricaoErro are compared as strings, where two
        /// nulls match. The dates, counters, flags and numeric enum twins are compared by value.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType()) return false;

            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string), 
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)))
            {
                var valueThis = property.GetValue(this, null);
                var valueOther = property.GetValue(obj, null);

                if (valueThis != null && valueOther != null)
                {
                    if (valueThis.Equals(valueOther))
                        continue;
                    else
                        return false;
                }
                else
                {
                    if ((valueThis == null && valueOther != null) || (valueThis != null && valueOther == null))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Name order fixes the slots, e.g. AplicativoResponsavelNumerico first. Any change to a
        /// counter, date or text changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { 
                typeof(string), 
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var format = String.Empty;
            var parms = new Object[properties.Count()];

            var i = 0;

            foreach (var prop in properties)
            {
                format += "{" + i + "}|";
                parms[i] = prop.GetValue(this, null);

                i += 1;
            }

            return String.Format(format, parms).GetHashCode();
        }
    }
}
