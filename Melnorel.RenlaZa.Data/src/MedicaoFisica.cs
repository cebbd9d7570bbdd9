/*
 * Records a physical tank reading for a shift and derives how full the tank is. VolumeComplementar
 * subtracts Quantidade from the tank type's CapacidadeTratada, Percentual turns that into a fill
 * share, and PercentualTexto formats it for display. Equality and hashing read primitive, string
 * and DateTime properties by reflection, so these computed values count. The nullable Quantidade,
 * Densidade, LeituraCM and DataInclusao are skipped, and so is the enum, whose short mirror is
 * compared instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class MedicaoFisica
    {
        public virtual int Id { get; set; }

        public virtual int PFWinId { get; set; }

        public virtual Tanque Tanque { get; set; }

        public virtual Combustivel Combustivel { get; set; }

        public virtual DateTime DataMovimento { get; set; }

        public virtual int IdTurno { get; set; }

        public virtual double? Quantidade { get; set; }

        public virtual double? Densidade { get; set; }

        public virtual double? LeituraCM { get; set; }

        public virtual DateTime? DataInclusao { get; set; }

        public virtual Caixa Caixa { get; set; }

        public virtual SituacoesReplicacaoParaPFWin SituacaoReplicacaoParaPFWin { get; set; }

        /// <summary>
        /// Exposes the replication status as a short. The setter casts without checking, so a
        /// number outside the enum is stored as it is.
        /// </summary>
        public virtual short SituacaoReplicacaoParaPFWinNumerica
        {
            get { return (short)SituacaoReplicacaoParaPFWin; }
            set { SituacaoReplicacaoParaPFWin = (SituacoesReplicacaoParaPFWin)value; }
        }

        public virtual bool PodeEditarVolume { get; set; }

        public virtual bool LidaAtravesMedidorEletronico { get; set; }

        /// <summary>
        /// Room left in the tank, never negative. CapacidadeTratada 15000 with Quantidade 12000
        /// gives 3000, while Quantidade 16000 clamps to 0. A null Quantidade counts as 0, and a
        /// missing Tanque or Tipo gives 0.
        /// </summary>
        public virtual double VolumeComplementar
        {
            get
            {
                if (this.Tanque != null && this.Tanque.Tipo != null)
                {
                    var volComplementar = this.Tanque.Tipo.CapacidadeTratada - Quantidade.GetValueOrDefault();

                    if (volComplementar < 0)
                        volComplementar = 0;

                    return volComplementar;
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// VolumeComplementar plus Quantidade rebuilds the capacity, so the result is the filled
        /// share rounded to one decimal with Math.Round's default to-even rule: 12345 of 15000
        /// gives 82.3. A full or overfilled tank, or one with no Tanque or Tipo, returns 100. A
        /// tank with a null Quantidade returns 0.
        /// </summary>
        public virtual double Percentual
        {
            get
            {
                if (VolumeComplementar <= 0)
                    return 100;
                else
                    if (Quantidade.HasValue)
                {
                    var capacidade = VolumeComplementar + Quantidade.Value;
                    var result = (Quantidade.Value * 100) / capacidade;

                    return Math.Round(result, 1);
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// Formatted with the current culture, so 82.3 may show as "82,3%".
        /// </summary>
        public virtual string PercentualTexto
        {
            get
            {
                return Percentual.ToString() + "%";
            }
        }

        /// <summary>
        /// Percentual, PercentualTexto and VolumeComplementar are compared, so the loaded Tanque
        /// and its Tipo affect the result even though the references themselves are skipped.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;
            else
            {
                var propertyInfos = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                foreach (var item in propertyInfos.Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                {
                    var valualeThis = item.GetValue(this, null);
                    var valueObj = item.GetValue(obj, null);
                    if (valualeThis != null && valueObj != null)
                    {
                        if (!(valualeThis.Equals(valueObj)))
                            return false;
                    }
                    else
                    {
                        if (!(valualeThis == null && valueObj == null) && ((valualeThis == null && valueObj != null) || (valualeThis != null && valueObj == null)))
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Uses the same property selection as Equals, sorted by name and hashed as one "a|b|...|"
        /// string. Changing Quantidade or the tank's capacity changes the hash through the computed
        /// properties.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => (p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                    .OrderBy(p => p.Name);

            var format = string.Empty;
            var values = new object[properties.Count()];

            int i = 0;
            foreach (var item in properties)
            {
                format += "{" + i.ToString() + "}|";
                values[i] = item.GetValue(this, null);
                i += 1;
            }

            return string.Format(format, values).GetHashCode();
        }
    }
}
