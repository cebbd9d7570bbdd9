/*
 * Tracks the partner-app status of a sale operation: the operation kind, the current status code
 * and when the status was last queried.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class StatusApp99
    {
        #region Propriedades

        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Evento do App99
        /// </summary>
        public virtual int OperacaoNumerica { get; set; }
        /// <summary>
        /// Enum view over OperacaoNumerica. The cast does no range check, so a number with no
        /// matching enum member still passes through as an enum value.
        /// </summary>
        public virtual TipoOperacaoApp99 Operacao
        {
            get => (TipoOperacaoApp99)OperacaoNumerica;
            set => OperacaoNumerica = (int)value;
        }

        /// <summary>
        /// Situação atual da venda no app99
        /// </summary>
        public virtual int Status { get; set; }

        /// <summary>
        /// Data e hora da última consulta para atualização do status no app99
        /// </summary>
        public virtual DateTime DataHoraUltimaConsulta { get; set; }
        #endregion
    }
}
