/*
 * Maps audit-trail entries to TRILHA_AUDITORIA for NHibernate. Each row records when an operation
 * happened and under which login and role, along with four generic key columns and a large history
 * text. It also links each entry to an access permission and a PDV.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TrilhaAuditoriaMap : ClassMap<TrilhaAuditoria>
    {
        public TrilhaAuditoriaMap()
        {
            Table("TRILHA_AUDITORIA");

            // An Id of 0 marks an entry as unsaved, so NHibernate inserts it and takes the new key
            // from the GEN_TRILHA_AUDITORIA_ID sequence.
            Id(x => x.Id, "TRILHA_AUDITORIA_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_TRILHA_AUDITORIA_ID");

            Map(x => x.DataHora, "DAT_HORA");

            Map(x => x.Operacao, "OPERACAO")
                .Length(1)
                .Not.Nullable();

            Map(x => x.Login, "LOGIN")
                .Length(15)
                .Not.Nullable();

            Map(x => x.Papel, "PAPEL")
                .Length(1)
                .Not.Nullable();

            Map(x => x.SerialHD, "SERIAL_HD")
                .Length(20);

            Map(x => x.DataMovimento, "DAT_MOVIMENTO");

            // Turno and FuncionarioAutorizador are stored as plain id values, not references, so
            // no foreign key is declared and no related entity is loaded with the entry.
            Map(x => x.Turno, "TURNO_ID");

            Map(x => x.FuncionarioAutorizador, "FUNC_AUTORIZADOR_ID");

            Map(x => x.PK1, "PK1");

            Map(x => x.PK2, "PK2");

            Map(x => x.PK3, "PK3");

            Map(x => x.PK4, "PK4");

            Map(x => x.Historico, "HISTORICO")
                .CustomType("StringClob")
                .Length(1073741823);

            References(x => x.PermissaoAcesso, "PERMISSAO_ACESSO_ID")
                .ForeignKey("FK_TRILHA_AUDITORIA_PERM");

            References(x => x.PDV, "PDV_ID")
                .ForeignKey("FK_TRILHA_AUDITORIA_PDV");                
        }
    }
}
