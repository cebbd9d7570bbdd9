/*
 * Defines a payment term: post-dated days, number of instalments, days between them, whether the
 * first is paid at once, and a kind kept as an Int16 mirror of an enum. Report-only properties
 * turn zero counts into null so blank fields show empty rather than 0. Equality by reflection
 * keeps primitive, string, DateTime and TimeSpan properties. Those are Id, Descricao, the three
 * Int16 counts, PrimeiraParcelaAVista and TipoCondicaoPagamentoNumerico, which carries the enum's
 * value; the nullable report properties are skipped.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CondicaoPagamento
    {
        #region Getters/Setters

        public virtual Int32 Id { get; set; }
        public virtual String Descricao { get; set; }
        public virtual Int16 DiasPreDatado { get; set; }
        public virtual Int16 NumeroParcelas { get; set; }
        public virtual Int16 IntervaloDiasEntreParcelas { get; set; }
        public virtual Boolean PrimeiraParcelaAVista { get; set; }
        public virtual Enum.TiposCondicaoPagamento TipoCondicaoPagamento { get; set; }
        /// <summary>
        /// Casts both ways with no range check, so any short is accepted and becomes an enum value
        /// even without a named member.
        /// </summary>
        public virtual Int16 TipoCondicaoPagamentoNumerico { get => (short)TipoCondicaoPagamento; set => TipoCondicaoPagamento = (Enum.TiposCondicaoPagamento)value; }





        #region INFORMAÇÕES PARA RELATÓRIOS
        //Como o relatório detectava os campos vazios dos textbox como 0 em vez de nulos, adicionei esses campos aqui
        //para apresentar o que deve aparecer caso estiver vazio
        public virtual Int32? DiasPreDatadoOuNulo
        {
            get
            {
                // Zero or negative gives null: DiasPreDatado 30 yields 30, and 0 yields null.
                if (DiasPreDatado > 0) return DiasPreDatado;
                else return null;
            }
        }
        public virtual Int32? NumeroParcelasOuNulo
        {
            get
            {
                // Same rule: 3 instalments yield 3, and 0 yields null.
                if (NumeroParcelas > 0) return NumeroParcelas;
                else return null;
            }
        }
        public virtual Int32? IntervaloDiasEntreParcelasOuNulo
        {
            get
            {
                if (IntervaloDiasEntreParcelas > 0) return IntervaloDiasEntreParcelas;
                else return null;
            }
        }
        public virtual Boolean? PrimeiraParcelaAVistaOuNulo
        {
            get
            {
                // Depends on NumeroParcelas, not on its own flag: with instalments it returns the
                // flag, otherwise false, so this never yields null.
                if (NumeroParcelas > 0) return PrimeiraParcelaAVista;
                else return false;
            }
        }
        #endregion

        #endregion



        //sobrescrevendo acessadores equals e hashcode para validação de dados duplicatas (com problema operador '=' == ainda funcionando como do referenceCode e não do GetHashCode(), ideal sobrescrever o operador '=' tb
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // Because TipoCondicaoPagamentoNumerico is Int16 it passes this filter, so the payment
            // kind takes part in equality even though the enum property itself does not.
            foreach (var prop in (from p in properties.Cast<System.Reflection.PropertyInfo>()
                                  where p.PropertyType.IsPrimitive ||
                                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                  select p))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new Object[properties.Count()];
            var index = 0;

            foreach (var prop in properties)
            {
                // Sorted names give the text order Descricao, DiasPreDatado, Id,
                // IntervaloDiasEntreParcelas, NumeroParcelas, PrimeiraParcelaAVista,
                // TipoCondicaoPagamentoNumerico.
                format += "{" + index + "}" + "|";
                args[index] = prop.GetValue(this, null);

                index++;
            }

            // Example: a term with Descricao "A vista", Id 1 and everything else zero or false
            // gives "A vista|0|1|0|0|False|0|"; a null Descricao would leave the first slot empty.
            return String.Format(format, args).GetHashCode();
        }
    }
}
