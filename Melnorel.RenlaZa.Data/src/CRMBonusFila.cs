/*
 * Queue entry for processing one CRMBonus, tracking its type, situation, attempt count, inclusion
 * time and last attempt time. Tipo and Situacao are enum views recomputed on each access from the
 * integer columns TipoNumerico and SituacaoNumerico, using Util.ToEnum to read and Util.GetId to
 * write.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class CRMBonusFila
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual CRMBonusTiposFila Tipo
        {
            get => Util.ToEnum<CRMBonusTiposFila>(TipoNumerico);
            set => this.TipoNumerico = (int)Util.GetId(value);
        }

        /// <summary>
        /// The getter always derives the text from the current Tipo through GetDescription.
        /// </summary>
        public virtual string TipoDescricao
        {
            get => this.Tipo.GetDescription();
            set => tipoDescricao = value;
        }

        public virtual int TipoNumerico { get; set; }

        public virtual SituacaoFilaGenerica Situacao
        {
            get => Util.ToEnum<SituacaoFilaGenerica>(SituacaoNumerico);
            set => this.SituacaoNumerico = (int)Util.GetId(value);
        }

        public virtual int SituacaoNumerico { get; set; }

        public virtual int Tentativas { get; set; }

        public virtual DateTime DataInclusao { get; set; }

        public virtual DateTime DataHoraUltimaTentativa { get; set; }

        public virtual CRMBonus CRMBonus { get; set; }

        #endregion Propriedades

        private string tipoDescricao;
    }
}
