/*
 * Maps a customer credit or advance to HAVER_ADIANTAMENTO, links it to customer, agreement holder,
 * cash desk, statement and employee rows, and exposes its cheques and change items as unordered
 * sets. Those sets are loaded through the child rows' own foreign keys, and no save or delete
 * flows from this record to them.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class HaverAdiantamentoMap : ClassMap<HaverAdiantamento>
    {
        public HaverAdiantamentoMap()
        {
            Table("HAVER_ADIANTAMENTO");

            // An Id of 0 marks a new record, so saving it inserts a row and takes the next value
            // of GEN_HAVER_ADIANTAMENTO_ID. Any other Id is treated as an existing row.
            Id(x => x.Id, "HAVER_ADIANTAMENTO_ID").UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_HAVER_ADIANTAMENTO_ID");

            Map(x => x.DataHoraCPU, "DATA_HORA_CPU");
            Map(x => x.TipoNumerico, "TIPO");
            Map(x => x.NumeroDocumento, "NUM_DOCUMENTO").Length(7);
            Map(x => x.DataFechamento, "DAT_FECHAMENTO");
            Map(x => x.Valor, "VALOR");
            Map(x => x.EmpresaId, "EMPRESA_ID");
            Map(x => x.PFWinId, "PFWIN_ID");
            Map(x => x.Placa, "PLACA").Length(8);
            Map(x => x.Motorista, "MOTORISTA").Length(20);
            Map(x => x.AutorizadoPor, "AUTORIZADOPOR").Length(20);
            Map(x => x.TipoDocumentoNumerico, "TIPO_DOC");
            Map(x => x.ColocarNaFilaReplicacao, "COLOCAR_FILA_REPLICACAO");

            // Inverse means each cheque's own mapping writes HAVER_ADIANTAMENTO_ID, so adding a
            // cheque to this set alone changes nothing in the database.
            HasMany(x => x.Cheques)
                .KeyColumn("HAVER_ADIANTAMENTO_ID")
                .AsSet()
                .Cascade.None()
                .Inverse();

            // CLIENTE_ID and SITUACAO share the index name IDX_HA_CLIENTE_SITUACAO, so schema
            // generation builds one composite index over both columns.
            References(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_CLIENTE").Index("IDX_HA_CLIENTE_SITUACAO");
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_HA_CLIENTE_SITUACAO");
            References(x => x.Conveniado, "CONVENIADO_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_CONVENIAD");
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_CAIXA");
            // With no cascade, the statement must already be persisted when this record is
            // flushed.
            References(x => x.Extrato, "EXTRATO_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_EXTRATO").Cascade.None();
            References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_FUNC");

            // Change items point back through ADIANTAMENTO_ID, not through HAVER_ADIANTAMENTO_ID.
            HasMany(x => x.ItensTroco)
                .KeyColumn("ADIANTAMENTO_ID")
                .AsSet()
                .Cascade.None()
                .Inverse();
        }
    }
}
