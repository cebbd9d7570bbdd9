/*
 * Logs a failed partner-app operation against a DescontoApp99, with the operation kind and an
 * optional processing time.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class FalhaOperacaoApp99
    {
        #region Propriedades

        public virtual int Id { get; set; }
        public virtual DescontoApp99 DescontoApp99 { get; set; }

        public virtual int OperacaoNumerica { get; set; }
        /// <summary>
        /// Enum view over the stored integer OperacaoNumerica, cast in both directions without a
        /// range check.
        /// </summary>
        public virtual TipoOperacaoApp99 Operacao
        {
            get => (TipoOperacaoApp99)OperacaoNumerica;
            set => OperacaoNumerica = (int)value;
        }

        public virtual DateTime? DataHoraProcessamento { get; set; }

        #endregion
    }
}
