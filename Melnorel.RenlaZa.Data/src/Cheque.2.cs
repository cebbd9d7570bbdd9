/*
 * Represents a received cheque with its bank, holder, dates and status, plus links to a consult
 * result, a payment detail and an advance. Equals and GetHashCode use reflection over public
 * instance properties of type string, DateTime, TimeSpan or primitive. Nullable ints such as
 * NumeroParcela, IdEmpresa and PFWinId are Nullable<int> and fall outside that filter, as do the
 * enum Situacao and every class-typed link. SiglaOuIdEmpresa is a computed string, so it does
 * enter comparisons and brings IdEmpresa in when no sigla is set.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Cheque
    {
        public virtual int Id { get; set; }
        public virtual Banco Banco { get; set; }
        public virtual string Agencia { get; set; }
        public virtual string ContaCorrente { get; set; }
        public virtual string NumeroCheque { get; set; }
        public virtual string CPF_CNPJ_Titular { get; set; }
        public virtual string NomeTitular { get; set; }
        public virtual Pessoa PessoaTitular { get; set; }
        public virtual string Observacao { get; set; }
        public virtual string CMC7 { get; set; }
        public virtual int? NumeroParcela { get; set; }
        public virtual double Valor { get; set; }
        public virtual DateTime DataDeposito { get; set; }
        public virtual DateTime DataDepositoOriginal { get; set; }

        public virtual DateTime DataDepositoValidada { get; set; }
        public virtual bool ImprimirCheque { get; set; }
        public virtual RetornoConsultaCheque RetornoConsulta { get; set; }
        public virtual int? IdEmpresa { get; set; }
        public virtual string SiglaEmpresa { get; set; }
        public virtual bool ChequeValidado { get; set; }
        public virtual string CPF_CNPJ_Responsavel { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual SituacoesCheque Situacao { get; set; }
        public virtual short SituacaoNumerica
        {
            // Situacao is read and written through this short with one cast each way and no check
            // that the number names a member.
            get { return (short)Situacao; }
            set { Situacao = (SituacoesCheque)value; }
        }
        public virtual int? PFWinId { get; set; }
        public virtual short NumeroPDV { get; set; }

        public virtual DetalhePagamentoCheque DetalhePagamentoCheque { get; set; }

        public virtual bool ConsultadoAtravesTEF { get; set; }
        public virtual HaverAdiantamento HaverAdiantamento { get; set; }
        public virtual int ContadorCheque { get; set; }

        //Propriedades não mapeadas -- Sem atribuiçăo no SET pois appenas pegam o valor da prop correspondente
        public virtual string SiglaOuIdEmpresa
        {
            get
            {
                // A blank or whitespace-only sigla is skipped, but a non-blank one is returned
                // untrimmed. A null IdEmpresa compares false against 0 and so falls through to
                // null. For example, a sigla of "" with IdEmpresa 12 gives "12", and " AB" gives "
                // AB".
                if (this.SiglaEmpresa != null && this.SiglaEmpresa.Trim().Length > 0)
                    return this.SiglaEmpresa;
                else if (this.IdEmpresa > 0)
                    return this.IdEmpresa.ToString();
                else
                    return null;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // The run-time types must match exactly, so a subclass instance never equals a plain
            // Cheque.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);

                // When both values are null, such as a pair of unset Observacao strings, they
                // match. Null against a value fails.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var propriedades = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive).OrderBy(p => p.Name);

            var texto = String.Empty;
            var parametros = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                // Slots follow name order, so CMC7 lands before NomeTitular in the joined text
                // that gets hashed.
                texto = $"{texto}" + "{" + i.ToString() + "}|";
                parametros[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(texto, parametros).GetHashCode();
        }
    }
}
