/*
 * Represents a freight letter entity with scalar fields plus references to a Pessoa, an Extrato
 * and a DetalhePagamentoCartaFrete. Situacao and Tipo are enums that are also exposed through
 * convertible views: SituacaoNumerica as a short, TipoTexto as a one-letter code and DescricaoTipo
 * as a word. Equality and hashing read only primitive, string, DateTime and TimeSpan properties.
 * The enums themselves are filtered out but still count through those three views, while the
 * references never count.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CartaFrete
    {
        public virtual int Id { get; set; }
        public virtual Pessoa Cliente { get; set; }
        public virtual Data.Extrato Extrato { get; set; }
        public virtual System.DateTime DataFechamento { get; set; }
        public virtual string NumeroDocumento { get; set; }
        public virtual double Valor { get; set; }
        public virtual int EmpresaId { get; set; }
        public virtual int PFWinId { get; set; }
        public virtual Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo Situacao { get; set; }
        /// <summary>
        /// Casts both ways without a range check, so setting a short that matches no
        /// SituacoesNotaPrazo member still stores it in Situacao.
        /// </summary>
        public virtual short SituacaoNumerica {
            get { return (short)Situacao; }
            set { Situacao = (Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo)value; }
        }
        public virtual System.DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual int NumeroPDV { get; set; }
        public virtual string Placa { get; set; }
        public virtual string Marca { get; set; }
        public virtual int KM { get; set; }
        public virtual int Horimetro { get; set; }
        public virtual string Motorista { get; set; }
        public virtual double PesoChegada { get; set; }
        public virtual System.DateTime DataInclusao { get; set; }
        public virtual int CodigoCliente { get; set; }
        public virtual string NomeCliente { get; set; }
        public virtual Melnorel.RenlaZa.Data.Enum.TiposCartaFrete Tipo { get; set; }
        public virtual string TipoTexto {
            // Every Tipo other than Adiantamento, including an undefined value, reads as "S".
            get { return (int)this.Tipo == (int)Melnorel.RenlaZa.Data.Enum.TiposCartaFrete.Adiantamento ? "A" : "S"; }
            // Case is ignored but spaces are not: "a" sets Adiantamento and "s" sets Saldo, while
            // null, "" or " A" leave Tipo unchanged.
            set { if (value != null && value.ToUpper() == "A") this.Tipo = Melnorel.RenlaZa.Data.Enum.TiposCartaFrete.Adiantamento; else if (value != null && value.ToUpper() == "S") this.Tipo = Melnorel.RenlaZa.Data.Enum.TiposCartaFrete.Saldo; }
        }
        public virtual string DescricaoTipo {
            get { return (int)this.Tipo == (int)Melnorel.RenlaZa.Data.Enum.TiposCartaFrete.Adiantamento ? "Adiantamento" : "Saldo"; }
            // Trims before matching, then routes through TipoTexto, so " saldo " sets Saldo; any
            // other text leaves Tipo unchanged.
            set { if (value != null && value.ToUpper().Trim() == "ADIANTAMENTO") this.TipoTexto = "A"; else if (value != null && value.ToUpper().Trim() == "SALDO") this.TipoTexto = "S"; }
        }
        public virtual int Sequencia { get; set; }
        public virtual Data.DetalhePagamentoCartaFrete DetalhePagamentoCartaFrete { get; set; }

        public override bool Equals(System.Object obj) {
            if (System.Object.ReferenceEquals(this, obj)) return true;

            if ((obj == null) || (obj.GetType() != this.GetType())) return false;

            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Besides Id and the plain fields, this picks up SituacaoNumerica, TipoTexto and
            // DescricaoTipo, whose getters run here; Valor and PesoChegada are compared as exact
            // doubles.
            foreach (System.Reflection.PropertyInfo propriedade in infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                if (valor1 != null && valor2 != null) {
                    if (!valor1.Equals(valor2)) return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null)) return false;
            }

            return true;
        }

        public override int GetHashCode() {
            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // Twenty-two properties pass the filter, so the pattern runs from "{0}|" through
            // "{21}|", and sorting keeps each property in the same slot on every call.
            System.Collections.Generic.IEnumerable<System.Reflection.PropertyInfo> propriedadesFiltradas = infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string estruturaRepeticao = string.Empty;
            object[] parametros = new object[propriedadesFiltradas.Count()];

            int indice = 0;

            foreach (System.Reflection.PropertyInfo propriedade in propriedadesFiltradas) {
                estruturaRepeticao = string.Concat(estruturaRepeticao, "{", indice.ToString(), "}|");
                parametros[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // A null string such as Placa formats as empty text, so null and "" hash alike even
            // though Equals tells them apart.
            int hashCode = string.Format(estruturaRepeticao, parametros).GetHashCode();

            return hashCode;
        }
    }
}
