/*
 * A queue row for sending one sale onward. It tracks the send status, the attempt count, the next
 * retry time, the completion time and any error text, with the status mirrored as a short.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class FilaEnvioVendaVeloe
    {
        public virtual int Id { get; set; }
        public virtual string Identificacao { get; set; }
        public virtual SituacaoEnvioVeloe SituacaoEnvio { get; set; }

        /// <summary>
        /// Unchecked casts both ways, so any short is accepted as a status.
        /// </summary>
        public virtual short SituacaoEnvioNumerica
        {
            get { return (short)this.SituacaoEnvio; }
            set { this.SituacaoEnvio = (SituacaoEnvioVeloe)value; }
        }
        public virtual Venda Venda { get; set; }
        public virtual short NumeroTerminalResponsavel { get; set; }
        public virtual int QtdTentativasEnvio { get; set; }
        public virtual DateTime DataHoraProximaTentativaEnvio { get; set; }
        public virtual DateTime DataHoraProcessamentoConcluido { get; set; }
        public virtual string DescricaoErro { get; set; }
    }
}
