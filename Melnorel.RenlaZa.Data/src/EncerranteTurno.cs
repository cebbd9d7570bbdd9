/*
 * Holds one nozzle's meter readings for a day and shift: initial and final reading, calibration,
 * own consumption and nozzle maintenance, from which QuantidadeCalculada derives the volume sold.
 * The assigned Bico sets how many integer and decimal digits the meter has, plus the price type.
 * Those digit counts drive every formatted string and the roll-over correction. Listeners are told
 * to refresh the two derived values only when an edit ends. While
 * CacheDados.ExibindoGridEncerrantes is set, hashing switches to a stable key.
 */
using Iesi.Collections.Generic;
using System;
using System.ComponentModel;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class EncerranteTurno : IEditableObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Bico. Its setter is the only place that updates the digit counts and
        /// TipoPreco.
        /// </summary>
        Bico bico = null;

        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual short Turno { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual bool EncerranteFinalEditavel { get; set; }
        public virtual bool EncerranteFinalRecuperadoBanco { get; set; }
        public virtual bool EncerranteValidado { get; set; }
        public virtual int IdUltimoAbastecimentoRecebidoAutomacao { get; set; }
        public virtual int IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior { get; set; }
        /// <summary>
        /// Maintenance records whose reading jumps are folded into VariacaoManutencaoBico; the set
        /// is never null on a new instance.
        /// </summary>
        public virtual ISet<ManutencaoBico> ManutencoesBico { get; set; }

        public EncerranteTurno()
        {
            ManutencoesBico = new OrderedSet<ManutencaoBico>();
        }

        public virtual Bico Bico
        {
            get
            {
                return bico;
            }
            set
            {
                bico = value;

                // A null Bico falls back to 6 integer and 3 decimal digits, the same values the
                // fields start with.
                qtdCasasInteirasEncerrante = bico != null ? bico.NumeroCasasInteirasEncerrante : 6;
                qtdCasasDecimaisEncerrante = bico != null ? bico.NumeroCasasDecimaisEncerrante : 3;

                // A TipoVenda without a value gives 0. Assigning Bico overwrites any TipoPreco set
                // before it, so a different price type has to be set after Bico.
                TipoPreco = bico != null ? (short)bico.TipoVenda.GetValueOrDefault() : (short)0;
            }
        }

        public virtual double EncerranteInicial { get; set; }

        public virtual double EncerranteFinal { get; set; }

        public virtual double Afericao { get; set; }

        public virtual double Consumo { get; set; }

        public virtual short TipoPreco { get; set; }

        public virtual double VariacaoManutencaoBico
        {
            get
            {
                double variacao = 0;

                // Each record adds the drop from EncerranteAnterior to EncerrantePosterior,
                // rounded to 3 places whatever the meter's decimal count. Records going from
                // 1000.500 to 0.000 and from 200.250 to 200.000 sum to 1000.750. An empty set
                // gives 0.
                foreach (ManutencaoBico manutencao in ManutencoesBico)
                    variacao = Math.Round(variacao + Math.Round((manutencao.EncerranteAnterior - manutencao.EncerrantePosterior), 3), 3);

                return variacao;
            }
        }

        public virtual string EncerranteFinalFormatado
        {
            get
            {
                return EncerranteFinal.ToString("0." + (new string('0', qtdCasasDecimaisEncerrante)));
            }
            set
            {
                EncerranteFinal = Util.ToDouble(value);
            }
        }

        public virtual string EncerranteInicialFormatado
        {
            get
            {
                return EncerranteInicial.ToString("0." + (new string('0', qtdCasasDecimaisEncerrante)));
            }
            set
            {
                EncerranteInicial = Util.ToDouble(value);
            }
        }

        public virtual string AfericaoFormatado
        {
            get
            {
                return Afericao.ToString("0." + (new string('0', qtdCasasDecimaisEncerrante)));
            }
            set
            {
                Afericao = Util.ToDouble(value);
            }
        }

        public virtual string ConsumoFormatado
        {
            get
            {
                return Consumo.ToString("0." + (new string('0', qtdCasasDecimaisEncerrante)));
            }
            set
            {
                Consumo = Util.ToDouble(value);
            }
        }

        public virtual string VariacaoManutencaoBicoFormatado
        {
            get
            {
                return VariacaoManutencaoBico.ToString("0." + (new string('0', qtdCasasDecimaisEncerrante)));
            }
        }

        public virtual string QuantidadeCalculadaFormatado
        {
            get
            {
                return QuantidadeCalculada.ToString("0." + (new string('0', qtdCasasDecimaisEncerrante)));
            }
        }

        public virtual double QtdMaximaVendasBicoTurno { get; set; }

        public virtual Caixa Caixa { get; set; }

        public virtual int QtdCasasDecimaisEncerrante { get { return qtdCasasDecimaisEncerrante; } }

        public virtual int QtdCasasInteirasEncerrante { get { return qtdCasasInteirasEncerrante; } }

        public virtual double ValorMaximoEncerrante
        {
            get
            {
                return Util.ToDouble($"{new string('9', qtdCasasInteirasEncerrante)},{new string('9', qtdCasasDecimaisEncerrante)}");
            }
        }

        public virtual double QuantidadeCalculada
        {
            get
            {
                // Volume sold is final minus initial minus calibration minus consumption plus
                // maintenance variation, rounded to the meter's decimals. For example, initial
                // 1000.000, final 1250.500, calibration 20 and no consumption give 230.500.
                double result = Math.Round(EncerranteFinal - EncerranteInicial - Afericao - Consumo + VariacaoManutencaoBico, qtdCasasDecimaisEncerrante);

                if (result < 0)
                {
                    // Negatives smaller than 0.01 in magnitude become 0.
                    if (result > -0.01)
                    {
                        result = 0;
                    }
                    else
                    {
                        // A larger negative is treated as the meter passing its maximum, so 10 to
                        // the power of the integer digit count is added to the final reading. With
                        // 6 digits, initial 999990.000 and final 15.000 give -999975 at first, and
                        // 1000015.000 - 999990.000 = 25.000 after the correction.
                        double encFinalCorrigido = Math.Round(Math.Pow(10, qtdCasasInteirasEncerrante) + EncerranteFinal, qtdCasasDecimaisEncerrante);

                        double resultCorrigido = Math.Round(encFinalCorrigido - EncerranteInicial - Afericao - Consumo + VariacaoManutencaoBico, qtdCasasDecimaisEncerrante);
                        // The corrected value is kept only below 99999. Initial 500 and final 100
                        // would correct to 999600, so the result stays at -400.
                        if (resultCorrigido < 99999)
                        {
                            result = resultCorrigido;
                        }
                    }
                }
                
                return result;
            }
        }

        public virtual string DescricaoBicoFormatado
        {
            get
            {
                // Gives null when Bico is null; with Bico.Id 4 the text is
                // "B4".
                return Bico != null ? "B" + Bico.Id : null;
            }
        }

        //Implementação dos métodos Equals() e GetHashCode() para realizar uma comparação entre instâncias do objeto baseada nos valores do objeto
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            // The derived read-only properties are public doubles, ints and strings too, so they
            // take part. The comparison reads QuantidadeCalculada, ValorMaximoEncerrante and
            // DescricaoBicoFormatado (null without Bico), and the maintenance set counts
            // through VariacaoManutencaoBico.
            foreach (var prop in props.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                          (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object valOriginal = prop.GetValue(this, null);
                object valOutroObj = prop.GetValue(obj, null);

                if (valOriginal != null && valOutroObj != null)
                {
                    if (!valOriginal.Equals(valOutroObj))
                        return false;
                }
                else if (!(valOriginal == null && valOutroObj == null) || (valOriginal != null && valOutroObj == null)) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            int hashCode;

            // While the flag is set, the hash comes from identity alone. A saved row returns its
            // Id, and an unsaved one hashes the day as yyyy-MM-dd, the shift and the nozzle id
            // joined by |, so editing readings does not change the hash.
            if (CacheDados.ExibindoGridEncerrantes)
            {
                if (Id > 0)
                {
                    return Id;
                }
                else if (DataMovimento > DateTime.MinValue && Turno > 0 && this.Bico != null && this.Bico.Id > 0)
                {
                    return string.Format("{0:yyyy-MM-dd}|{1}|{2}", DataMovimento, Turno, this.Bico.Id).GetHashCode();
                }
            }

            // Otherwise, or when none of those keys is filled, the hash is built from every
            // compared property, derived ones included, and changes whenever a reading changes.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                        .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                      (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                        .OrderBy(x => x.Name);

            string format = string.Empty;
            object[] args = new object[props.Count()];

            int i = 0;

            foreach (System.Reflection.PropertyInfo p in props)
            {
                format += "{" + i.ToString() + "}|";
                args[i] = p.GetValue(this, null);
                i++;
            }

            hashCode = string.Format(format, args).GetHashCode();

            return hashCode;
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// BeginEdit and CancelEdit do nothing and no snapshot is taken, so a canceled edit keeps
        /// the values already written.
        /// </summary>
        public virtual void BeginEdit()
        {
        }

        public virtual void CancelEdit()
        {
        }

        public virtual void EndEdit()
        {
            // No setter raises a notification; listeners learn that the two derived formatted
            // values may have changed only here, when an edit ends.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariacaoManutencaoBicoFormatado"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("QuantidadeCalculadaFormatado"));
        }

        /// <summary>
        /// Start values used until a Bico is assigned.
        /// </summary>
        private int qtdCasasInteirasEncerrante = 6;
        private int qtdCasasDecimaisEncerrante = 3;
    }

}
