/*
 * Holds one mobile top-up linked to a Receita, with its phone number, value, host identifiers and
 * codes, and exposes its mode and status enums also as short values. Equality and hashing work by
 * reflection over the simple-valued properties. Enums are not primitive types, so only the short
 * mirrors carry Modalidade and Situacao into that comparison, and Receita, Operadora and Produto
 * are ignored.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RecargaCelular
    {
        public virtual int Id { get; set; }
        public virtual Receita Receita { get; set; }
        public virtual int DDD { get; set; }
        public virtual int Telefone { get; set; }
        public virtual string NSU { get; set; }
        public virtual ModalidadesRecargaCelular Modalidade { get; set; }
        /// <summary>
        /// Reads and writes the same state as Modalidade. The setter casts any short without
        /// checking it, so a value with no matching enum member is kept as it is.
        /// </summary>
        public virtual short ModalidadeNumerica { get { return (short)Modalidade; } set { Modalidade = (ModalidadesRecargaCelular)value; } }
        public virtual double Valor { get; set; }
        public virtual long IdentificadorCFWin { get; set; }
        public virtual long IdentificadorHost { get; set; }
        public virtual string MensagemPromocional { get; set; }
        public virtual string Pin { get; set; }
        public virtual string Lote { get; set; }
        public virtual string Serie { get; set; }
        public virtual DateTime DataHoraHost { get; set; }
        public virtual OperadoraTelefonia Operadora { get; set; }
        public virtual ProdutoRecargaTelefone Produto { get; set; }
        public virtual SituacoesRecargaTelefone Situacao { get; set; }
        /// <summary>
        /// Pairs with Situacao the same way ModalidadeNumerica pairs with Modalidade.
        /// </summary>
        public virtual short SituacaoNumerica { get { return (short)Situacao; } set { Situacao = (SituacoesRecargaTelefone)value; } }

        /// <summary>
        /// Equal only for the same runtime type with matching Id, DDD, Telefone, string codes,
        /// Valor, identifiers, DataHoraHost and both short mirrors. A null string matches only
        /// another null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if ((obj == null) || (obj.GetType() != GetType()))
            {
                return false;
            }

            PropertyInfo[] propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (PropertyInfo propriedade in propriedades.Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorEsta = propriedade.GetValue(this, null);
                object valorOutro = propriedade.GetValue(obj, null);

                if (valorEsta != null && valorOutro != null)
                {
                    if (!valorEsta.Equals(valorOutro))
                    {
                        return false;
                    }
                }
                else if ((valorEsta == null && valorOutro != null) || (valorEsta != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The fourteen compared values are sorted by property name and joined with a bar after
            // each one. The string's hash is returned, so editing any compared property, a mirror
            // included, gives a new hash.
            IEnumerable<PropertyInfo> propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string format = string.Empty;
            object[] values = new object[propriedades.Count()];

            int i = 0;
            foreach (PropertyInfo propriedade in propriedades)
            {
                format += "{" + i + "}|";
                values[i] = propriedade.GetValue(this, null);
                i++;
            }

            int hash = String.Format(format, values).GetHashCode();

            return hash;
        }
    }
}
