/*
 * Models one cash register shift: its date, turn, PDV, CPU and ECF open and close times, status,
 * cash amount and report text, plus ordered sets of responsible staff, payment modes and
 * EncerrantesTurno. The constructor creates the three sets empty, and ResponsavelAtual reads the
 * last responsible added. Equals and GetHashCode reflect over simple-valued public properties, so
 * the sets and referenced entities are ignored. The one exception is NumeroPDV, which brings the
 * PDV's Id into the comparison.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	public class Caixa
	{
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual DateTime DataMovimento { get; set; }

        public virtual short Turno { get; set; }

        public virtual bool RealizandoVendaSmartPos { get; set; }

        public virtual PDV PDV { get; set; }

        /// <summary>
        /// Gives 0 when no PDV is set, so a shift without a PDV compares as if its PDV number were
        /// 0.
        /// </summary>
        public virtual short NumeroPDV
        {
            get { return PDV == null ? (short)0 : (short)PDV.Id; }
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
        /// Short mirror of Status: reading casts the enum, writing replaces it. Enums are not
        /// primitive types, so the equality methods see the status only through this property.
        /// </summary>
        public virtual short StatusNumerico
        {
            get { return (short)Status; }
            set { Status = (TiposStatusCaixa)value; }
        }

        public virtual double DinheiroContabil { get; set; }

        public virtual string RelatorioFechamento { get; set; }

        public virtual string VersaoSistema { get; set; }

        public virtual DateTime DataHoraUltimaAtualizacaoEncerrantes { get; set; }

        public virtual bool ApenasTransferencia { get; set; }

        /// <summary>
        /// Takes the last element of the insertion-ordered set, which is the latest responsible
        /// added, and returns null when the set is empty.
        /// </summary>
        public virtual Funcionario ResponsavelAtual
        {
            get 
            {
                var ultimoResponsavel = ResponsaveisCaixa.LastOrDefault();
                return ultimoResponsavel == null ? null : ultimoResponsavel.Funcionario;
            }
        }

        #endregion

        #region Construtores

        public Caixa()
        {
            ResponsaveisCaixa = new OrderedSet<CaixaResponsavel>();
            ModalidadesCaixa = new OrderedSet<ModalidadeCaixa>();
            EncerrantesTurno = new OrderedSet<EncerranteTurno>();
        }

        #endregion

        #region HashCode e Equals

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // The runtime types must match exactly, so an instance of a derived type never equals
            // a Caixa.
            if ((obj == null) || (obj.GetType() != GetType()))
                return false;

            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // Qualifying types are primitives (int, short, bool, double), string, DateTime and
            // TimeSpan. Enums, nullables, entities and sets are skipped.
            foreach (var p in props
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var valorUm = p.GetValue(this, null);
                var valorDois = p.GetValue(obj, null);

                if (valorUm != null && valorDois != null)
                {
                    if (!valorUm.Equals(valorDois))
                        return false;
                }
                else if (valorUm == null && valorDois != null || valorUm != null && valorDois == null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan)}).Contains(p.PropertyType)).OrderBy(p => p.Name);
            var s = String.Empty;
            var d = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                // Builds a template like {0}|{1}| with one slot per property in name order.
                // Sorting keeps the slot order fixed, and a null value formats as empty text.
                s += "{" + i + "}|";
                d[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(s, d).GetHashCode();
        }

        #endregion
    }
}
