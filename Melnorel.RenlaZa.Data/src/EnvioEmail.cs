/*
 * Queue entry for an outgoing e-mail: subject, body, recipient list, state, originating
 * application, purpose, terminal, retry count and times, last error, an optional sale and a set of
 * attachments. Three enums each have a short mirror property that reads and writes the same value.
 * Equality and hashing take only the public primitive, string and DateTime properties by
 * reflection. So the short mirrors are compared while the enums, Venda and Anexos are not, and two
 * entries with the same text and state but different attachments compare equal.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class EnvioEmail
    {
        public virtual int Id { get; set; }
        public virtual string Titulo { get; set; }
        public virtual string Mensagem { get; set; }
        public virtual string Destinatarios { get; set; }

        /// <summary>
        /// Se o e-mail de fato for para o cliente da venda
        /// </summary>
        public virtual bool EmailParaCliente { get; set; }

        public virtual SituacoesEnvioEmail Situacao { get; set; }
        /// <summary>
        /// Convert.ToInt16 turns the enum's underlying value into a short and throws
        /// OverflowException if it does not fit. The setter casts any short, whether it is defined
        /// in SituacoesEnvioEmail or not.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get
            {
                return Convert.ToInt16(Situacao);
            }
            set
            {
                Situacao = (SituacoesEnvioEmail)value;
            }
        }

        public virtual AplicativosPostoFacil AplicativoResponsavel { get; set; }
        /// <summary>
        /// Same pattern as SituacaoNumerica, for the application that owns the entry.
        /// FinalidadeNumerica below does the same for Finalidade.
        /// </summary>
        public virtual short AplicativoResponsavelNumerico
        {
            get
            {
                return Convert.ToInt16(AplicativoResponsavel);
            }
            set
            {
                AplicativoResponsavel = (AplicativosPostoFacil)value;

            }
        }

        public virtual FinalidadesEnvioEmail Finalidade { get; set; }
        public virtual short FinalidadeNumerica
        {
            get
            {
                return Convert.ToInt16(Finalidade);
            }
            set
            {
                Finalidade = (FinalidadesEnvioEmail)value;
            }
        }

        public virtual short NumeroTerminalResponsavel { get; set; }
        /// <summary>
        /// The retry count, the next-attempt time and the processing time all take part in Equals.
        /// An entry whose count or times have changed no longer equals a copy taken earlier.
        /// </summary>
        public virtual int QtdTentativasEnvio { get; set; }
        public virtual DateTime DataHoraProximaTentativaEnvio { get; set; }
        public virtual DateTime DataHoraProcessamentoConcluido { get; set; }
        public virtual string DescricaoErro { get; set; }

        ////A venda ser opcional é importante para termos a certeza que se houver exclusão de uma venda os registros dos e-mails (que não foram processados) tembém são deletados
        public virtual Venda Venda { get; set; }

        public virtual ISet<AnexoEmail> Anexos { get; set; }

        /// <summary>
        /// Construtor da classe.
        /// </summary>
        public EnvioEmail()
        {
            // Starts with an empty ordered set, so attachments can be added at once and keep their
            // insertion order. A set assigned later replaces this one.
            Anexos = new OrderedSet<AnexoEmail>();
        }

        //Implementação dos métodos Equals() e GetHashCode() para realizar uma comparação entre instâncias do objeto baseada nos valores do objeto
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            foreach (var prop in props.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                          (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object valOriginal = prop.GetValue(this, null);
                object valOutroObj = prop.GetValue(obj, null);

                if (valOriginal != null && valOutroObj != null)
                {
                    // String properties such as Destinatarios and Titulo compare ordinally, so any
                    // difference in case or spacing makes the entries unequal.
                    if (!valOriginal.Equals(valOutroObj))
                        return false;
                }
                else if (!(valOriginal == null && valOutroObj == null) || (valOriginal != null && valOutroObj == null)) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                        .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                      (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                        .OrderBy(x => x.Name);

            string format = string.Empty;
            object[] args = new object[props.Count()];

            int i = 0;

            foreach (System.Reflection.PropertyInfo p in props)
            {
                format += "{" + i.ToString() + "}|";
                args[i] = p.GetValue(this, null);
                i++;
            }

            // Mensagem and DescricaoErro go into the hashed text in full, with a null shown as an
            // empty slot.
            int hashCode = string.Format(format, args).GetHashCode();

            return hashCode;
        }
    }
}
