/*
 * Describes a returned cheque with its bank, holder and responsible party, an Alineas link and a
 * Quitacao link. Equals and GetHashCode compare only the string, DateTime, TimeSpan and primitive
 * public properties, found by reflection. So the nullable IdEmpresa, Turno and PFWinId and the
 * Banco, Alineas and Quitacao references are ignored. The computed SiglaOuIdEmpresa is included,
 * which brings a positive IdEmpresa in when no sigla is set.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class ChequeDevolvido
    {
        public virtual int Id { get; set; }
        public virtual Banco Banco { get; set; }
        public virtual string Agencia { get; set; }
        public virtual string ContaCorrente { get; set; }
        public virtual string NumeroCheque { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual DateTime DataDeposito { get; set; }
        public virtual DateTime DataEmissao { get; set; }
        public virtual double Valor { get; set; }
        public virtual string NumeroCPFCNPJTitular { get; set; }
        public virtual string NomeTitular { get; set; }
        public virtual string Observacao { get; set; }
        public virtual string MensagemOperador { get; set; }
        public virtual string NumeroCPFCNPJResponsavel { get; set; }
        public virtual string NomeResponsavel { get; set; }

        public virtual int? IdEmpresa { get; set; }
        public virtual string SiglaEmpresa { get; set; }
        public virtual Alineas Alineas { get; set; }
        public virtual int? Turno { get; set; }
        public virtual int? PFWinId { get; set; }

        //Propriedades năo mapeadas -- Sem atribuiçăo no SET pois appenas pegam o valor da prop correspondente
        public virtual string SiglaOuIdEmpresa
        {
            get
            {
                // A sigla of "  " with a null IdEmpresa returns null, since null is not greater
                // than 0. A sigla of " AB" comes back unchanged.
                if (this.SiglaEmpresa != null && this.SiglaEmpresa.Trim().Length > 0)
                    return this.SiglaEmpresa;
                else if (this.IdEmpresa > 0)
                    return this.IdEmpresa.ToString();
                else
                    return null;
            }
        }

        public virtual Quitacao Quitacao { get; set; }


        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // The run-time types must match exactly, so a subclass instance never equals a plain
            // ChequeDevolvido.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);

                // Both null passes and one null fails. Valor, a double, must match exactly.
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
            // Ordering by name gives a stable slot order for the format string.
            var propriedades = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive).OrderBy(p => p.Name);

            var texto = String.Empty;
            var parametros = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                // With properties Agencia and ContaCorrente, for example, the format grows from
                // "{0}|" to "{0}|{1}|".
                texto = $"{texto}" + "{" + i.ToString() + "}|";
                parametros[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(texto, parametros).GetHashCode();
        }
    }
}
