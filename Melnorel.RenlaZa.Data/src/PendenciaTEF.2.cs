/*
 * Holds one pending TEF operation for a PDV. Depending on the constructor used, it is tied to a
 * sale, to a bank-correspondent slip operation, or to Receita, Quitacao and
 * payment-method-exchange payments. Each enum property has an Int16 twin that reads and writes the
 * same value, so the enum can also be handled as a number. Equality and hashing use reflection
 * over the public properties of primitive, string, DateTime or TimeSpan type. The Int16 twins
 * therefore take part, while the enums themselves and the linked Venda, Receita, Quitacao and
 * TrocaFormasPgto objects do not.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class PendenciaTEF
    {
        /// <summary>
        /// Leaves every property at its default: links are null, flags are false and each enum
        /// holds its zero value.
        /// </summary>
        public PendenciaTEF()
        {

        }

        /// <summary>
        /// Builds a pendency for a sale. cupomOperacao becomes IdentificacaoOperacao, and the three
        /// payment flags stay false.
        /// </summary>
        public PendenciaTEF(Int32 cupomOperacao, DateTime dataHoraOperacao, Int32 idPDV, Venda venda, SistemasTEF sistema)
        {
            IdPDV = idPDV;
            IdentificacaoOperacao = cupomOperacao;
            DataHoraOperacao = dataHoraOperacao;
            Venda = venda;
            SistemaTEF = sistema;
        }

        /// <summary>
        /// Builds a bank-correspondent pendency. Venda stays null, and the flag only picks the kind
        /// of slip operation.
        /// </summary>
        public PendenciaTEF(Int32 cupomOperacao, DateTime dataHoraOperacao, Int32 idPDV, Boolean operacaoCorrespondenteBancario, SistemasTEF sistema)
        {
            IdPDV = idPDV;
            IdentificacaoOperacao = cupomOperacao;
            DataHoraOperacao = dataHoraOperacao;
            // true selects PagamentoBoleto and false selects ConsultaBoleto, so this constructor
            // always sets one of these two values.
            TipoOperacaoCorrespondenteBancario = (Boolean)operacaoCorrespondenteBancario ? TipoOperacaoCorrespondenteBancario.PagamentoBoleto : TipoOperacaoCorrespondenteBancario.ConsultaBoleto;
            SistemaTEF = sistema;
        }

        /// <summary>
        /// Builds a pendency for payments not tied to a sale. The flags are stored as given and are
        /// not checked against each other.
        /// </summary>
        public PendenciaTEF(Int32 cupomOperacao, DateTime dataHoraOperacao, Int32 idPDV, Boolean pagamentoReceita, Boolean pagamentoQuitacao, Boolean pagamentoTrocaFormasPgto, SistemasTEF sistema)
        {
            IdPDV = idPDV;
            IdentificacaoOperacao = cupomOperacao;
            DataHoraOperacao = dataHoraOperacao;
            PagamentoReceita = pagamentoReceita;
            PagamentoQuitacao = pagamentoQuitacao;
            PagamentoTrocaFormasPgto = pagamentoTrocaFormasPgto;
            SistemaTEF = sistema;
        }

        public virtual Int32 Id
        {
            get;
            set;
        }

        public virtual Int32 IdPDV
        {
            get;
            set;
        }

        public virtual Int32 IdentificacaoOperacao
        {
            get;
            set;
        }

        public virtual DateTime DataHoraOperacao
        {
            get;
            set;
        }

        public virtual Venda Venda
        {
            get;
            set;
        }

        public virtual Receita Receita
        {
            get;
            set;
        }

        public virtual Boolean PagamentoReceita
        {
            get;
            set;
        }

        public virtual Quitacao Quitacao
        {
            get;
            set;
        }

        public virtual Boolean PagamentoQuitacao
        {
            get;
            set;
        }

        public virtual TrocaFormasPagamento TrocaFormasPgto
        {
            get;
            set;
        }

        public virtual Boolean PagamentoTrocaFormasPgto
        {
            get;
            set;
        }

        public virtual TipoOperacaoCorrespondenteBancario TipoOperacaoCorrespondenteBancario
        {
            get;
            set;
        }

        /// <summary>
        /// Both accessors go through TipoOperacaoCorrespondenteBancario. The setter takes any
        /// short, even one with no named enum member, because an enum cast does not validate.
        /// </summary>
        public virtual Int16 TipoOperacaoCorrespondenteBancarioNumerico
        {
            get
            {
                return (Int16)TipoOperacaoCorrespondenteBancario;
            }
            set
            {
                TipoOperacaoCorrespondenteBancario = (TipoOperacaoCorrespondenteBancario)value;
            }
        }

        public virtual Boolean OperacaoCorrespondenteBancarioConcluida
        {
            get;
            set;
        }

        public virtual SistemasTEF SistemaTEF
        {
            get;
            set;
        }

        /// <summary>
        /// Numeric twin of SistemaTEF. Setting 2 stores (SistemasTEF)2, and reading gives 2 back.
        /// </summary>
        public virtual Int16 SistemaTEFNumerico
        {
            get
            {
                return (Int16)SistemaTEF;
            }
            set
            {
                SistemaTEF = (SistemasTEF)value;
            }
        }

        public virtual String NSUSistemaTEF
        {
            get;
            set;
        }

        public virtual FuncoesEspecificasTEF FuncaoEspecificaTEF
        {
            get;
            set;
        }

        /// <summary>
        /// Numeric twin of FuncaoEspecificaTEF, with the same unchecked cast in the setter.
        /// </summary>
        public virtual Int16 FuncaoEspecificaTEFNumerica
        {
            get
            {
                return (Int16)FuncaoEspecificaTEF;
            }
            set
            {
                FuncaoEspecificaTEF = (FuncoesEspecificasTEF)value;
            }
        }

        /// <summary>
        /// Compares value by value rather than by identity. Only scalar properties count, so two
        /// pendencies with the same numbers and texts but different Venda objects are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // The runtime types must match exactly, so an instance of a derived class never equals
            // a base-class instance holding the same values.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var objType = this.GetType();
            // Enums and object links fail this filter. Enum state enters only through the Int16
            // twins, and linked objects do not enter at all.
            foreach (var prop in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);
                // Two nulls count as equal and the loop goes on. Only NSUSistemaTEF can be null
                // here, since the value-type properties are boxed and never null.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the scalar property values into one string in name order and returns that string's
        /// hash, so equal objects under Equals give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var type = this.GetType();
            var propriedades = type
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(x => x.Name);

            var formatter = string.Empty;
            var campos = new object[propriedades.Count()];
            var count = 0;
            foreach (var val in propriedades)
            {
                // Adds one slot per property. For example, three properties build the format
                // "{0}|{1}|{2}|".
                formatter += string.Format("{{{0}}}|", count);
                campos[count] = val.GetValue(this, null);
                count++;
            }
            // A null value formats as empty text, so a null NSUSistemaTEF and an empty one hash
            // alike, even though Equals tells them apart.
            return string.Format(formatter, campos).GetHashCode();
        }
    }
}
