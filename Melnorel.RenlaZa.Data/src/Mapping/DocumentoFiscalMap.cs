/*
 * Maps DocumentoFiscal as the root of a hierarchy stored in DOCUMENTO_FISCAL. Its TIPO_DOCUMENTO
 * column chooses the concrete class, as CupomFiscal does with the value 3.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DocumentoFiscalMap : ClassMap<DocumentoFiscal>
    {
        public DocumentoFiscalMap()
        {
            Table("DOCUMENTO_FISCAL");

            Id(x => x.Id, "DOCUMENTO_FISCAL_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_DOCUMENTO_FISCAL_ID");

            Map(x => x.NumeroIdentificacaoDocumento, "NUMERO");
            Map(x => x.DataHoraCPUEncerramento, "DAT_HORA_CPU_ENCERRAMENTO");
            Map(x => x.XML, "XML").CustomType("StringClob");

            // Plain DocumentoFiscal rows are written with discriminator 0, and a row carrying a
            // value that no subclass declares cannot be loaded.
            DiscriminateSubClassesOnColumn<int>("TIPO_DOCUMENTO", 0);
        }
    }
}
