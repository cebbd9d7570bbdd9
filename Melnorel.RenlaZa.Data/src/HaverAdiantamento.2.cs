/*
 * Records a credit or advance entry tied to a customer, cash session, employee, vehicle and sale,
 * with sets of cheques and change items. Three enums are each mirrored by a short property. The
 * constructor fills both sets. Equals and GetHashCode reflect over public primitive, string,
 * DateTime and TimeSpan properties. Every reference and set is ignored there, while the short
 * mirrors stand in for the enums.
 */
using System;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class HaverAdiantamento
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataHoraCPU { get; set; }
        public virtual Pessoa Cliente { get; set; }
        public virtual Conveniado Conveniado { get; set; }
        public virtual Veiculo Veiculo { get; set; }
        public virtual string Placa { get; set; }
        public virtual Extrato Extrato { get; set; }
        public virtual DateTime DataFechamento { get; set; }
        /// <summary>
        /// As a double it compares exactly in Equals: 10.1 and a computed 10.099999 differ.
        /// </summary>
        public virtual Double Valor { get; set; }
        public virtual string NumeroDocumento { get; set; }
        public virtual Int32 EmpresaId { get; set; }
        public virtual Int32 PFWinId { get; set; }
        public virtual string Motorista { get; set; }
        public virtual string AutorizadoPor { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        /// <summary>
        /// Being bool, this flag takes part in Equals and in the hash.
        /// </summary>
        public virtual Boolean ColocarNaFilaReplicacao { get; set; }
        public virtual Venda VendaTroco { get; set; }

        public virtual TiposDocumentoHaver TipoDocumento { get; set; }
        /// <summary>
        /// Each numeric mirror casts its enum to short; its setter casts back without checking that
        /// the value is defined.
        /// </summary>
        public virtual short TipoDocumentoNumerico
        {
            get { return (short)this.TipoDocumento; }
            set { this.TipoDocumento = (TiposDocumentoHaver)value; }
        }

        public virtual TiposHaverAdiantamento Tipo { get; set; }
        public virtual short TipoNumerico
        {
            get { return (short)this.Tipo; }
            set { this.Tipo = (TiposHaverAdiantamento)value; }
        }

        public virtual SituacoesNotaPrazo Situacao { get; set; }
        public virtual short SituacaoNumerica
        {
            get { return (short)this.Situacao; }
            set { this.Situacao = (SituacoesNotaPrazo)value; }
        }

        /// <summary>
        /// Equality ignores these sets, so entries with different cheques but equal scalar values
        /// compare equal.
        /// </summary>
        public virtual ISet<Cheque> Cheques { get; set; }
        public virtual ISet<ItemTrocoOperacao> ItensTroco { get; set; }

        public HaverAdiantamento()
        {
            // A new entry starts with empty sets instead of null.
            ItensTroco = new OrderedSet<ItemTrocoOperacao>();
            Cheques = new OrderedSet<Cheque>();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((object)obj == null || obj.GetType() != this.GetType())
                return false;

            // Passing here: Id, DataHoraCPU, Placa, DataFechamento, Valor, NumeroDocumento,
            // EmpresaId, PFWinId, Motorista, AutorizadoPor, ColocarNaFilaReplicacao and the three
            // numeric mirrors.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in props)
            {
                var thisValue = property.GetValue(this, null);
                var objValue = property.GetValue(obj, null);

                if (thisValue != null && objValue != null)
                {
                    if (!thisValue.Equals(objValue))
                        return false;

                    continue;
                }

                if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                     .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new object[props.Count()];
            var x = 0;

            foreach (var property in props)
            {
                // With those fourteen properties the format runs from "{0}|" to "{13}|", one
                // segment each in name order.
                format += "{" + x + "}|";
                args[x] = property.GetValue(this, null);
                x++;
            }

            return String.Format(format, args).GetHashCode();
        }
    }
}
