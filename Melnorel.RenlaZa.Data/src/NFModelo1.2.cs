/*
 * Holds a fiscal note record as settable properties and gives it value equality through
 * reflection. Equals and GetHashCode both read the public instance properties whose type is
 * primitive, string, DateTime or TimeSpan. SituacoesNotaFiscal and StatusNfPfWin values are enums,
 * which are not primitive, so they take part only through their short mirrors SituacaoNumerica and
 * StatusPFWinNumerico. The Cliente and Boleto references never take part. Both methods rebuild the
 * property list by reflection on every call.
 */
namespace Melnorel.RenlaZa.Data
{
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Linq;

    public class NFModelo1
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual int CFOP { get; set; }

        public virtual Pessoa Cliente { get; set; }

        public virtual string CPF_CNPJ_Destinatario { get; set; }

        public virtual bool NotaAvulsa { get; set; }

        public virtual Boleto Boleto { get; set; }

        public virtual string ChaveAcessoNFe { get; set; }

        public virtual int CodigoNumericoNFe { get; set; }

        public virtual DateTime DataEmissao { get; set; }

        public virtual DateTime DataVencimento { get; set; }

        public virtual int EmpresaId { get; set; }

        public virtual string Modelo { get; set; }

        public virtual string NumeroNf { get; set; }

        public virtual string NumeroReciboLoteNFe { get; set; }

        public virtual string NumeroSerie { get; set; }

        public virtual int PFWinId { get; set; }

        
        /// <summary>
        /// Nº do PDV em que ocorreu a emissão da NF
        /// </summary>
        public virtual short NumeroPDV { get; set; }

        public virtual SituacoesNotaFiscal Situacao { get; set; }

        /// <summary>
        /// Has no storage of its own and reads and writes Situacao as a short. The cast does not
        /// check for a defined member, so setting 99 stores (SituacoesNotaFiscal)99.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)Situacao; }
            set { Situacao = (SituacoesNotaFiscal)value; }
        }

        public virtual StatusNfPfWin StatusPFWin { get; set; }

        /// <summary>
        /// As a short, this mirror is the only form in which StatusPFWin enters Equals and
        /// GetHashCode.
        /// </summary>
        public virtual short StatusPFWinNumerico
        {
            get { return (short)StatusPFWin; }
            set { StatusPFWin = (StatusNfPfWin)value; }
        }

        public virtual double Valor { get; set; }
        #endregion

        #region Métodos

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an instance of a subclass never equals a plain
            // NFModelo1, even with identical values.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (System.Reflection.PropertyInfo info in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valOriginal = info.GetValue(this, null);
                var valComp = info.GetValue(obj, null);

                // Only string properties can be null here, because boxed value types never are.
                // Two nulls count as equal and the loop moves on.
                if (valOriginal != null && valComp != null)
                {
                    // Doubles such as Valor are compared exactly, so 0.1 + 0.2 and 0.3 make two
                    // notes unequal.
                    if (!valOriginal.Equals(valComp))
                        return false;
                }
                else if ((valOriginal == null && valComp != null) ||
                         (valOriginal != null && valComp == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            
            // Uses the same filter as Equals and sorts by name, so each value's position in the
            // format does not depend on reflection order.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Cast<System.Reflection.PropertyInfo>()
            .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
            .OrderBy(p => p.Name);


            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                // With three properties the format becomes "{0}|{1}|{2}|". A null value formats as
                // empty text.
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // string.Format uses the current culture for doubles and dates. Values that are Equal
            // still give the same text and hash. Setting any included property changes the hash.
            return string.Format(propsFormat, propsValues).GetHashCode();

        }

        #endregion
    }
}
