/*
 * Holds one customer credit or advance record. It covers who the record is for (person, agreement,
 * vehicle and plate), its amount and document, the cash register and employee involved, and the
 * cheques and change items attached to it. Each of the three enum properties has an Int16 twin
 * that reads and writes the same enum, so the number and the enum always agree. Equals and
 * GetHashCode read property values by reflection, so two separate instances with matching simple
 * values count as the same.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class HaverAdiantamento
    {
        /// <summary>
        /// Both collections start as empty sets that keep insertion order, so cheques or change
        /// items can be added to a new record without a null check.
        /// </summary>
        public HaverAdiantamento()
        {
            ItensTroco = new OrderedSet<ItemTrocoOperacao>();
            Cheques = new OrderedSet<Cheque>();
        }

        public virtual int Id { get; set; }
        public virtual DateTime DataHoraCPU { get; set; }
        public virtual Pessoa Cliente { get; set; }
        public virtual Conveniado Conveniado { get; set; }
        public virtual Veiculo Veiculo { get; set; }
        public virtual string Placa { get; set; }
        public virtual Extrato Extrato { get; set; }
        public virtual DateTime DataFechamento { get; set; }
        public virtual double Valor { get; set; }
        public virtual string NumeroDocumento { get; set; }
        public virtual int EmpresaId { get; set; }
        public virtual int PFWinId { get; set; }
        public virtual string Motorista { get; set; }
        public virtual string AutorizadoPor { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        public virtual bool ColocarNaFilaReplicacao { get; set; }
        public virtual Venda VendaTroco { get; set; }
        public virtual TiposDocumentoHaver TipoDocumento { get; set; }
        /// <summary>
        /// The casts in both directions do no range check. Storing a number that has no matching
        /// enum member keeps that number as the enum's value instead of failing.
        /// </summary>
        public virtual Int16 TipoDocumentoNumerico
        {
            get { return (Int16)TipoDocumento; }
            set { TipoDocumento = (TiposDocumentoHaver)value; }
        }
        public virtual TiposHaverAdiantamento Tipo { get; set; }
        public virtual Int16 TipoNumerico
        {
            get { return (Int16)Tipo; }
            set { Tipo = (TiposHaverAdiantamento)value; }
        }
        public virtual SituacoesNotaPrazo Situacao { get; set; }
        public virtual Int16 SituacaoNumerica
        {
            get { return (Int16)Situacao; }
            set { Situacao = (SituacoesNotaPrazo)value; }
        }
        public virtual ISet<Cheque> Cheques { get; set; }
        public virtual ISet<ItemTrocoOperacao> ItensTroco { get; set; }

        /// <summary>
        /// Only public properties of a primitive type, string, DateTime or TimeSpan are compared.
        /// That includes Id and the Int16 twins, so the enums are compared through their twins,
        /// while related entities and both sets are ignored. Two nulls count as equal; a null on
        /// one side only fails.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance, even with the same values.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Comparando propriedades publicas que não são referência

            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in propriedades)
            {
                var meuValor = prop.GetValue(this, null);
                var outroValor = prop.GetValue(obj, null);

                if (meuValor != null && outroValor != null)
                {
                    if (!meuValor.Equals(outroValor))
                        return false;
                }
                else if (meuValor == null && outroValor != null || meuValor != null && outroValor == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a format like "{0}|{1}|…" over the same properties as Equals, sorted by name so
        /// equal instances always produce the same text. Nulls format as empty slots, and the hash
        /// changes whenever any of these values changes.
        /// </summary>
        public override int GetHashCode()
        {
            // Incluindo propriedades públicas na composição do HashCode

            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).
                OrderBy(p=>p.Name);

            var strFormat = string.Empty;
            var args = new object[propriedades.Count()];

            var idx = 0;
            foreach (var prop in propriedades)
            {
                strFormat += "{" + idx + "}|";
                args[idx] = prop.GetValue(this, null);
                idx++;
            }
            
            return string.Format(strFormat, args).GetHashCode();
        }
    }
}
