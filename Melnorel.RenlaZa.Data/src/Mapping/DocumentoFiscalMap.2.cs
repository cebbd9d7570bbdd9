/*
 * Maps the DocumentoFiscal class hierarchy onto the single table DOCUMENTO_FISCAL, with keys drawn
 * from the GEN_DOCUMENTO_FISCAL_ID sequence.
 */
using FluentNHibernate.Mapping;
using System;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DocumentoFiscalMap : ClassMap<DocumentoFiscal>
    {
        public DocumentoFiscalMap()
        {
            Table("DOCUMENTO_FISCAL");
            Id(x => x.Id, "DOCUMENTO_FISCAL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DOCUMENTO_FISCAL_ID");
            Map(x => x.NumeroIdentificacaoDocumento, "NUMERO");
            Map(x => x.DataHoraCPUEncerramento, "DAT_HORA_CPU_ENCERRAMENTO");
            // NHibernate reads TIPO_DOCUMENTO to pick the class for each loaded row, and rows of
            // the base type itself store 0.
            DiscriminateSubClassesOnColumn<Int32>("TIPO_DOCUMENTO", TipoDocumentoPadraoConstant.Value);
        }

        #region Constantes

        /// <summary>
        /// Holds the discriminator of the base type as a compile-time constant, so the value passed
        /// above stays fixed.
        /// </summary>
        private class TipoDocumentoPadraoConstant
        {
            public const int Value = 0;
        }

        #endregion
    }
}
