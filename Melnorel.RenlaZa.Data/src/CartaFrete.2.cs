/*
 * Models a CartaFrete entry tied to a client, an Extrato and a payment detail. Its two enum-backed
 * states are also exposed as a number and as text. SituacaoNumerica, TipoTexto and DescricaoTipo
 * all read and write through the enum properties. The reflection-based Equals and GetHashCode only
 * look at string, DateTime, TimeSpan and primitive properties, so the enums themselves are skipped
 * and these wrappers carry Situacao and Tipo into comparisons. ListaCartasFretes is a BindingList
 * of these entries.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CartaFrete
    {
        public virtual int Id { get; set; }
        public virtual Pessoa Cliente { get; set; }
        public virtual Extrato Extrato { get; set; }
        public virtual DateTime DataFechamento { get; set; }
        public virtual String NumeroDocumento { get; set; }
        public virtual double Valor { get; set; }
        public virtual int EmpresaId { get; set; }
        public virtual int PFWinId { get; set; }
        
        public virtual SituacoesNotaPrazo Situacao { get; set; }
        public virtual short SituacaoNumerica
        {
            // Any short converts, so a number with no matching SituacoesNotaPrazo member is stored
            // as is, with no check.
            get { return (short)Situacao; }
            set { Situacao = (SituacoesNotaPrazo)value; }
        }

        public virtual DateTime DataMovimento { get; set; }

        public virtual int Turno { get; set; }
        public virtual int NumeroPDV { get; set; }
        
        public virtual string Placa { get; set; }
        public virtual string Marca { get; set; }
        public virtual int KM { get; set; }
        public virtual string Motorista { get; set; }
        public virtual double PesoChegada { get; set; }
        public virtual DateTime DataInclusao { get; set; }

        public virtual int CodigoCliente { get; set; }
        public virtual string NomeCliente { get; set; }
        public virtual TiposCartaFrete Tipo { get; set; }
        /// <summary>
        /// Every Tipo other than Adiantamento reads as "S".
        /// </summary>
        public virtual string TipoTexto { get => Tipo == TiposCartaFrete.Adiantamento ? "A" : "S";
            set {
                // Matches "A" or "S" case-insensitively. Any other text, null included, leaves
                // Tipo unchanged.
                if (value != null && value.ToUpper() == "A")
                    Tipo = TiposCartaFrete.Adiantamento;
                else if (value != null && value.ToUpper() == "S")
                    Tipo = TiposCartaFrete.Saldo;
            }
        }
        public virtual string DescricaoTipo {
            get => Tipo == TiposCartaFrete.Adiantamento ? "Adiantamento" : "Saldo";
            set {
                // The input is trimmed and upper-cased before matching, so " saldo " selects Saldo
                // through TipoTexto. Other text is ignored.
                if (value != null && value.ToUpper().Trim() == "ADIANTAMENTO")
                    TipoTexto = "A";
                else if (value != null && value.ToUpper().Trim() == "SALDO")
                    TipoTexto = "S";
            }
        }
        public virtual int Sequencia { get; set; }

        public virtual DetalhePagamentoCartaFrete DetalhePagamentoCartaFrete { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Enum properties such as Situacao and Tipo fail IsPrimitive, so they are compared
            // only through their numeric or text wrappers. Double fields like Valor and
            // PesoChegada are compared for exact equality.
            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);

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
                // With three selected properties, for example, the format ends up as
                // "{0}|{1}|{2}|".
                texto = $"{texto}" + "{" + i.ToString() + "}|";
                parametros[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(texto, parametros).GetHashCode();
        }
    }

    /// <summary>
    /// BindingList raises ListChanged when items are added, removed or replaced, which lets bound
    /// controls follow the list.
    /// </summary>
    public class ListaCartasFretes : System.ComponentModel.BindingList<CartaFrete> { }
}
