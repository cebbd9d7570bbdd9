/*
 * Keeps the opening, final, Afericao and Consumo readings of a Bico for one DataMovimento and
 * Turno, and derives QuantidadeCalculada from them. Assigning Bico sets the integer and decimal
 * digit counts that the formatted texts, ValorMaximoEncerrante and the rollover correction all
 * read. VariacaoManutencaoBico sums the ManutencoesBico entries into the quantity. EndEdit tells
 * bound views to reread the two derived texts. Equals and GetHashCode read the simple public
 * properties by reflection, and hashing switches to identity data while
 * CacheDados.ExibindoGridEncerrantes is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class EncerranteTurno : IEditableObject, INotifyPropertyChanged
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual DateTime DataMovimento
        {
            get;
            set;
        }

        public virtual short Turno
        {
            get;
            set;
        }


        public virtual Combustivel Combustivel
        {
            get;
            set;
        }

        public virtual Tanque Tanque
        {
            get;
            set;
        }

        public virtual Boolean EncerranteFinalEditavel
        {
            get;
            set;
        }

        /// <summary>
        /// Nesse caso, o encerrante final não está editável, não está validado e está zerado. Obtive-o no banco através do folheteiro. 
        /// </summary>
        public virtual Boolean EncerranteFinalRecuperadoBanco
        {
            get;
            set;
        }

        public virtual Boolean EncerranteValidado
        {
            get;
            set;
        }

        public virtual int IdUltimoAbastecimentoRecebidoAutomacao
        {
            get;
            set;
        }

        public virtual int IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior
        {
            get;
            set;
        }

        /// <summary>
        /// VariacaoManutencaoBico enumerates this set without a null check. The constructor
        /// supplies an empty set, but assigning null here makes that getter, and every getter built
        /// on it, throw.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ManutencaoBico> ManutencoesBico
        {
            get;
            set;
        }


        private Bico bico;



        public virtual Bico Bico
        {
            get
            {
                return bico;
            }

            // A null Bico resets the counts to 6 and 3 and TipoPreco to 0, the same values as the
            // field initializers. Assign Bico before reading formatted values, because their
            // number of decimals comes from it.
            set
            {
                bico = value;

                this.qtdCasasInteirasEncerrante = bico != null ? bico.NumeroCasasInteirasEncerrante : 6;                
                this.qtdCasasDecimaisEncerrante = bico != null ? bico.NumeroCasasDecimaisEncerrante : 3;

                // A Bico whose TipoVenda has no value also yields 0.
                this.TipoPreco = bico != null ? (short)bico.TipoVenda.GetValueOrDefault() : (short)0;
            }
        }

        public virtual double EncerranteInicial
        {
            get;
            set;
        }

        public virtual double EncerranteFinal
        {
            get;
            set;
        }

        public virtual double Afericao
        {
            get;
            set;
        }

        public virtual double Consumo
        {
            get;
            set;
        }

        public virtual short TipoPreco
        {
            get;
            set;
        }

        public virtual double VariacaoManutencaoBico
        {
            get
            {
                double total = 0;
                
                foreach (var l_ManutBico in ManutencoesBico)
                {
                    // Each term and each running sum is rounded to 3 places, a fixed precision
                    // that ignores the digit count. For example, entries 1200.5→1250.25 and
                    // 300→300.1 give -49.75 + -0.1 = -49.85.
                    total = Math.Round(total + Math.Round(l_ManutBico.EncerranteAnterior - l_ManutBico.EncerrantePosterior, 3), 3);
                }

                return total;
            }      
        }

        public virtual String EncerranteFinalFormatado
        {
            get
            {
                return EncerranteFinal.ToString("0." + new String('0', qtdCasasDecimaisEncerrante));
            }
            set
            {
                EncerranteFinal = Util.ToDouble(value);
            }
        }

        public virtual String EncerranteInicialFormatado
        {
            get
            {
                return EncerranteInicial.ToString("0." + new String('0', qtdCasasDecimaisEncerrante));
            }
            set
            {
                EncerranteInicial = Util.ToDouble(value);
            }
        }

        public virtual String AfericaoFormatado
        {
            get
            {
                return this.Afericao.ToString("0." + new String('0', qtdCasasDecimaisEncerrante));
            }
            set
            {
                this.Afericao = Util.ToDouble(value);
            }
        }

        public virtual String ConsumoFormatado
        {
            get
            {
                return Consumo.ToString("0." + new String('0', qtdCasasDecimaisEncerrante));
            }
            set
            {
                Consumo = Util.ToDouble(value);
            }
        }

        public virtual String VariacaoManutencaoBicoFormatado
        {
            get
            {
                return VariacaoManutencaoBico.ToString("0." + new String('0', qtdCasasDecimaisEncerrante));
            }
        }

        public virtual String QuantidadeCalculadaFormatado
        {
            get
            {
                return QuantidadeCalculada.ToString("0." + new String('0', qtdCasasDecimaisEncerrante));
            }
        }

        public virtual double QtdMaximaVendasBicoTurno
        {
            get;
            set;
        }

        public virtual Caixa Caixa
        {
            get;
            set;
        }

        /// <summary>
        /// The defaults of 6 and 3 hold until a Bico is assigned.
        /// </summary>
        private int qtdCasasInteirasEncerrante = 6;
        public virtual int QtdCasasDecimaisEncerrante
        {
            get
            {
                return qtdCasasDecimaisEncerrante;
            }
        }

        private int qtdCasasDecimaisEncerrante = 3;
        public virtual int QtdCasasInteirasEncerrante
        {
            get
            {
                return qtdCasasInteirasEncerrante;
            }
        }

        public virtual double ValorMaximoEncerrante
        {
            get
            {
                return Util.ToDouble(new String('9', qtdCasasInteirasEncerrante) + "," + new String('9', qtdCasasDecimaisEncerrante));
            }
        }

        public virtual double QuantidadeCalculada
        {
            get
            {
                //Quantidade = (EncerranteFinal - EncerranteInicial - Afericao - consumo) + manutencoes de bico (manutencoes de bico está sempre negativa)
                var qtd = Math.Round(EncerranteFinal - EncerranteInicial - Afericao - Consumo + VariacaoManutencaoBico, qtdCasasDecimaisEncerrante);

                //Para o caso da quantidade ficar negativa
                if (qtd < 0)
                {
                    // Results between -0.01 and 0 become 0. Exactly -0.01 goes to the rollover
                    // branch.
                    if (qtd > -0.01)
                    {
                        //Caso a quantidade seja negativa entre 0 e -0.01, ignora o valor.
                        qtd = 0;
                    }
                    else
                    {
                        //Caso contrário realiza o cálculo de novo e verifica se o cálculo está correto
                        var primeiroCalculo = Math.Round(Math.Round(Math.Pow(10, qtdCasasInteirasEncerrante), qtdCasasDecimaisEncerrante) + EncerranteFinal, qtdCasasDecimaisEncerrante);
                        // Adding 10 to the power of the integer digit count treats the final
                        // reading as having passed zero. With 6 digits, start 999990.000 and final
                        // 15.500 first give -999974.5. The second pass gives 1000015.5 - 999990 =
                        // 25.5.
                        var segundoCalculo = Math.Round(primeiroCalculo - EncerranteInicial - Afericao - Consumo + VariacaoManutencaoBico, qtdCasasDecimaisEncerrante);

                        // The recomputed value replaces qtd only when it is below 99999. Otherwise
                        // the negative first result is returned.
                        if (segundoCalculo < 99999)
                        {
                            qtd = segundoCalculo;
                        }
                    }
                }

                return qtd;
            }
        }

        public virtual String DescricaoBicoFormatado
        {
            get
            {
                // Empty without Bico; an Id of 4 gives "B4".
                return this.Bico != null ? "B" + this.Bico.Id.ToString() : String.Empty;
            }
        }

        /// <summary>
        /// Id, Turno, DataMovimento, the boolean flags, the doubles and every computed string or
        /// double are compared. Combustivel, Tanque and Caixa are skipped because their types fall
        /// outside the filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType()) return false;

            // Reflection also reads computed getters such as QuantidadeCalculada and
            // DescricaoBicoFormatado. So the contents of ManutencoesBico affect equality.
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string), 
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)))
            {
                var valueThis = property.GetValue(this, null);
                var valueOther = property.GetValue(obj, null);

                // Only string properties can be null here. Two nulls count as equal.
                if (valueThis != null && valueOther != null)
                {
                    if (valueThis.Equals(valueOther))
                        continue;
                    else
                        return false;
                }
                else
                {
                    if ((valueThis == null && valueOther != null) || (valueThis != null && valueOther == null))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// While the grid flag is set, a saved row hashes to its Id, and an unsaved row hashes to
        /// date, Turno and Bico Id. Either way the hash does not move when readings change. If the
        /// flag is off, or neither check passes, the hash is built from property values below.
        /// </summary>
        public override int GetHashCode()
        {
            if (CacheDados.ExibindoGridEncerrantes)
            {
                //Caso a instância de CacheDados.ExibindoGridEncerrantes seja TRUE não ocorrerá tratamento de nulo para hash == DataMovimento, Turno e ID do Bico

                //Trata do caso de o encerrante já ter sido gravado no BD, mas o objeto Bico estar nulo. Caso isso ocorra, devolve o Id do EncerranteTurno. 
                if (this.Id > 0)
                    return this.Id;

                //Caso o encerrante ainda não tenha sido gravado no BD, mas os dados passados no construtor sejam válidos, cálcula o HashCode com eles e retorna.
                if (this.DataMovimento > DateTime.MinValue && this.Turno > 0 && this.Bico != null && this.Bico.Id > 0)
                    return String.Format("{0:yyyy-MM-dd}|{1}|{2}", this.DataMovimento, this.Turno, this.Bico.Id).GetHashCode();
            }

            // On this path the hash follows every simple property, computed ones included.
            // Changing any reading, digit count or maintenance entry therefore changes it.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string),  
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var format = String.Empty;
            var parms = new Object[properties.Count()];

            var i = 0;

            foreach (var prop in properties)
            {
                // Properties are placed in name order, e.g. "{0}|{1}|…", one slot per property.
                // Each value is formatted with the current culture.
                format += "{" + i + "}|";
                parms[i] = prop.GetValue(this, null);

                i += 1;
            }

            return String.Format(format, parms).GetHashCode();
        }

        /// <summary>
        /// The empty set lets VariacaoManutencaoBico and QuantidadeCalculada run on a fresh
        /// instance.
        /// </summary>
        public EncerranteTurno()
        {
            this.ManutencoesBico = new Iesi.Collections.Generic.OrderedSet<ManutencaoBico>();
        }

        #region IEditableObject


        /// <summary>
        /// BeginEdit and CancelEdit do nothing, so a cancelled edit keeps the values already
        /// assigned.
        /// </summary>
        public virtual void BeginEdit()
        {
        }

        public virtual void CancelEdit()
        {
        }

        /// <summary>
        /// Within this class, only EndEdit raises PropertyChanged. The plain setters notify
        /// nothing, so the derived texts refresh only when an edit is committed.
        /// </summary>
        public virtual void EndEdit()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariacaoManutencaoBicoFormatado"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("QuantidadeCalculadaFormatado"));
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
    #endregion
}
