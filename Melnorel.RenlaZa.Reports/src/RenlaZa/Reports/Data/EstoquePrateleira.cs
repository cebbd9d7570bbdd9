/*
 * Plain data row for a report, holding an ordering value, a code and description, and five double
 * quantities. Each quantity has a read-only Formatada companion that calls ToString on it, so the
 * report can bind text without formatting it. Every member is virtual, so a subclass can override
 * any of them.
 */
namespace RenlaZa.Reports.Data {

    using System;

    public class EstoquePrateleira {

        public virtual System.Int32   Ordem                   { get; set; }
        public virtual System.Int32   Codigo                  { get; set; }
        public virtual System.String   CodigoFormatado         { get { return Codigo.ToString(); } }
        public virtual System.String  Descricao               { get; set; }

        public virtual System.Double  QtdInicialTurno         { get; set; }
        /// <summary>
        /// Double.ToString() uses the current culture and general format with no fixed decimals.
        /// For example, 12.5 shows as 12,5 under a comma-decimal culture, and 3.0 shows as 3.
        /// </summary>
        public virtual System.String  QtdInicialTurnoFormatada { get { return QtdInicialTurno.ToString(); } }

        public virtual System.Double  QtdTransferidaTurno         { get; set; }
        public virtual System.String  QtdTransferidaTurnoFormatada { get { return QtdTransferidaTurno.ToString(); } }
        public virtual System.Double  QtdVendidaTurno         { get; set; }
        public virtual System.String  QtdVendidaTurnoFormatada { get { return QtdVendidaTurno.ToString(); } }
        public virtual System.Double  QtdAtualTurno           { get; set; }
        public virtual System.String  QtdAtualTurnoFormatada   { get { return QtdAtualTurno.ToString(); } }
        public virtual System.Double  QtdReposicao            { get; set; }
        public virtual System.String  QtdReposicaoFormatada    { get { return QtdReposicao.ToString(); } }

    }
}
