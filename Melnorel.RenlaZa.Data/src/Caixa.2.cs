/*
 * Models a cash session with its terminal, shift, open and close timestamps, status and three
 * child sets, and gives it value equality by reflection. Equals and GetHashCode both pick the
 * public instance properties whose type is primitive, string, DateTime or TimeSpan. References
 * such as PDV, the sets, ResponsavelAtual and the enum Status are left out, and Status counts only
 * through StatusNumerico. The constructor fills the sets so ResponsavelAtual can be read on a new
 * instance.
 */
using System;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Caixa
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual short Turno { get; set; }
        public virtual PDV PDV { get; set; }
        public virtual short NumeroPDV
        {
            get
            {
                // Yields 0 when no PDV is attached, otherwise the PDV Id narrowed to short: Id 3
                // gives 3.
                return PDV == null ? (short)0 : (short)PDV.Id;
            }
        }
        public virtual string Observacao { get; set; }

        public virtual ISet<CaixaResponsavel> ResponsaveisCaixa { get; set; }
        public virtual ISet<ModalidadeCaixa> ModalidadesCaixa { get; set; }
        public virtual ISet<EncerranteTurno> EncerrantesTurno { get; set; }
        public virtual DateTime DataHoraAberturaCPU { get; set; }
        public virtual DateTime DataHoraFechamentoCPU { get; set; }
        public virtual DateTime DataHoraAberturaECF { get; set; }
        public virtual DateTime DataHoraFechamentoECF { get; set; }

        public virtual TiposStatusCaixa Status { get; set; }
        /// <summary>
        /// Numeric view of Status; the setter casts any short, even one with no named
        /// TiposStatusCaixa member.
        /// </summary>
        public virtual short StatusNumerico
        {
            get { return (short)this.Status; }
            set { this.Status = (TiposStatusCaixa)value; }
        }

        public virtual double DinheiroContabil { get; set; }
        public virtual string RelatorioFechamento { get; set; }
        public virtual string VersaoSistema { get; set; }
        public virtual DateTime DataHoraUltimaAtualizacaoEncerrantes { get; set; }

        public virtual bool ApenasTransferencia { get; set; }

        public virtual Funcionario ResponsavelAtual
        {
            get
            {
                // OrderedSet keeps insertion order, so this is the most recently added
                // responsible; an empty set gives null.
                var ultimoResponsavel = ResponsaveisCaixa.LastOrDefault();
                return ultimoResponsavel == null ? null : ultimoResponsavel.Funcionario;
            }
        }

        public Caixa()
        {
            this.ResponsaveisCaixa = new OrderedSet<CaixaResponsavel>();
            this.ModalidadesCaixa = new OrderedSet<ModalidadeCaixa>();
            this.EncerrantesTurno = new OrderedSet<EncerranteTurno>();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((object)obj == null || obj.GetType() != this.GetType())
                return false;

            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in props)
            {
                var thisValue = property.GetValue(this, null);
                var objValue = property.GetValue(obj, null);

                // A pair of nulls passes both checks and counts as equal; only a one-sided null
                // fails below.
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
            // Sorting by name fixes the argument order, so two objects with equal values build the
            // same string.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                     .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new object[props.Count()];
            var x = 0;

            foreach (var property in props)
            {
                // With three properties the format grows to "{0}|{1}|{2}|"; a null value formats
                // as an empty segment.
                format += "{" + x + "}|";
                args[x] = property.GetValue(this, null);
                x++;
            }

            // The string is built from the same properties Equals compares, so objects Equals
            // accepts produce identical strings and hashes.
            return String.Format(format, args).GetHashCode();
        }
    }
}
