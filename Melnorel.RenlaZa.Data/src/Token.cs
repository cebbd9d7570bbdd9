/*
 * Holds an expiring, revocable token whose content is kept only in encrypted, hex-encoded form.
 * Conteudo encrypts on write and decrypts on read, so ConteudoCriptografado is the only stored
 * copy of the text. The token type is an enum mirrored as a short for storage. Equality and
 * hashing reflect over the public primitive, string, DateTime and TimeSpan properties. They
 * therefore compare Id, both content properties, DataExpiracao, Revogado and TipoTokenNumerico,
 * and leave the enum itself out.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Token
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual String Conteudo
        {
            // Reverses the setter: the hex text is turned back into characters and then decrypted
            // with the same constant key.
            get { return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(this.ConteudoCriptografado)); }
            // Encrypts first and hex-encodes the result, so only ConteudoCriptografado changes;
            // every later read of Conteudo runs the decryption again.
            set { this.ConteudoCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, value)); }
        }

        public virtual String ConteudoCriptografado
        {
            get;
            set;
        }

        public virtual DateTime DataExpiracao
        {
            get;
            set;
        }

        public virtual Boolean Revogado
        {
            get;
            set;
        }

        public virtual TipoToken TipoToken
        {
            get;
            set;
        }

        public virtual short TipoTokenNumerico
        {
            get
            {
                return (short)this.TipoToken;
            }
            set
            {
                // Any short is accepted by the cast, including values that match no TipoToken
                // member.
                this.TipoToken = (TipoToken)value;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if ((obj == null) ||
                (obj.GetType() != this.GetType()))
            {
                return false;
            }

            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // Because Conteudo is a string it passes this filter, so each comparison decrypts the
            // content of both tokens in addition to comparing the encrypted text.
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                    {
                        return false;
                    }
                }
                else if ((v1 == null && v2 != null) ||
                         (v1 != null && v2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Names sort as Conteudo, ConteudoCriptografado, DataExpiracao, Id, Revogado,
            // TipoTokenNumerico, so the format string is "{0}|{1}|{2}|{3}|{4}|{5}|" and the date
            // is rendered by the current culture.
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                              .Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)).
                                     OrderBy(p => p.Name);
            string formatPipes = string.Empty;
            object[] values = new object[props.Count()];
            int i = 0;

            foreach (PropertyInfo prop in props)
            {
                formatPipes += "{" + i + "}" + "|";
                values[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }
    }
}
