/*
 * Maps HaverAdiantamento to HAVER_ADIANTAMENTO, with ids from a database sequence. It holds scalar
 * columns, references to Pessoa, Conveniado, Caixa, Extrato and Funcionario, and two child sets
 * loaded by foreign key.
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
            Id(x => x.Id).Column("HAVER_ADIANTAMENTO_ID").UnsavedValue(0).
                GeneratedBy.Sequence("GEN_HAVER_ADIANTAMENTO_ID");
            Map(x => x.DataHoraCPU).Column("DATA_HORA_CPU");
            Map(x => x.TipoNumerico).Column("TIPO");
            Map(x => x.NumeroDocumento).Column("NUM_DOCUMENTO").Length(7);
            Map(x => x.DataFechamento).Column("DAT_FECHAMENTO");
            Map(x => x.Valor).Column("VALOR");
            Map(x => x.EmpresaId).Column("EMPRESA_ID");
            Map(x => x.PFWinId).Column("PFWIN_ID");
            Map(x => x.Placa).Column("PLACA").Length(8);
            Map(x => x.Motorista).Column("MOTORISTA").Length(20);
            Map(x => x.AutorizadoPor).Column("AUTORIZADOPOR").Length(20);
            Map(x => x.TipoDocumentoNumerico).Column("TIPO_DOC");
            Map(x => x.ColocarNaFilaReplicacao).Column("COLOCAR_FILA_REPLICACAO");
            // Inverse means the cheque side writes HAVER_ADIANTAMENTO_ID, so adding a cheque to
            // this set alone does not persist the link. Cascade.None means cheques must be saved
            // separately.
            HasMany(x => x.Cheques).KeyColumn("HAVER_ADIANTAMENTO_ID").Inverse().AsSet().Cascade.None();
            // Cliente and SituacaoNumerica both name the index IDX_HA_CLIENTE_SITUACAO, so schema
            // generation builds one index over both columns.
            References<Pessoa>(x => x.Cliente).Column("CLIENTE_ID").
                ForeignKey("FK_HAVER_ADIANTAMENTO_CLIENTE").Index("IDX_HA_CLIENTE_SITUACAO");
            Map(x => x.SituacaoNumerica).Column("SITUACAO").Index("IDX_HA_CLIENTE_SITUACAO");
            References<Conveniado>(x => x.Conveniado).Column("CONVENIADO_ID").
                ForeignKey("FK_HAVER_ADIANTAMENTO_CONVENIAD");
            References<Caixa>(x => x.Caixa).Column("CAIXA_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_CAIXA");
            // Cascade.None means saving or deleting this record never saves or deletes the
            // referenced Extrato.
            References<Extrato>(x => x.Extrato).Column("EXTRATO_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_EXTRATO").Cascade.None();
            References<Funcionario>(x => x.Funcionario).Column("FUNCIONARIO_ID").ForeignKey("FK_HAVER_ADIANTAMENTO_FUNC");
            // These items are joined on ADIANTAMENTO_ID, not HAVER_ADIANTAMENTO_ID. As with
            // Cheques, the child side owns the key and is saved on its own.
            HasMany(x => x.ItensTroco).KeyColumn("ADIANTAMENTO_ID").Inverse().AsSet().Cascade.None();
        }
    }
}
