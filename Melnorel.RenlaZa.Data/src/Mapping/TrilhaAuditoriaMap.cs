/*
 * Maps TrilhaAuditoria to TRILHA_AUDITORIA. Each audit row stores time, one-character operation
 * and role codes, login, disk serial, movement date, shift, authorizing employee id, up to four
 * key values and history text, plus links to the access permission and PDV.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TrilhaAuditoriaMap : ClassMap<TrilhaAuditoria>
    {
        public TrilhaAuditoriaMap()
        {
            Table("TRILHA_AUDITORIA");
            Id(x => x.Id, "TRILHA_AUDITORIA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TRILHA_AUDITORIA_ID");
            Map(x => x.DataHora, "DAT_HORA");
            // Operation, login and role are required; a null in any of them is rejected before the
            // insert.
            Map(x => x.Operacao, "OPERACAO").Length(1).Not.Nullable();
            Map(x => x.Login, "LOGIN").Length(15).Not.Nullable();
            Map(x => x.Papel, "PAPEL").Length(1).Not.Nullable();
            Map(x => x.SerialHD, "SERIAL_HD").Length(20);
            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            Map(x => x.Turno, "TURNO_ID");
            Map(x => x.FuncionarioAutorizador, "FUNC_AUTORIZADOR_ID");
            // PK1 to PK4 keep up to four key values in separate columns.
            Map(x => x.PK1, "PK1");
            Map(x => x.PK2, "PK2");
            Map(x => x.PK3, "PK3");
            Map(x => x.PK4, "PK4");

            // StringClob stores the history as large text, and the large length keeps it from
            // being sized like an ordinary string column.
            Map(x => x.Historico, "HISTORICO")
                .CustomType("StringClob")
                .Length(1073741823);

            References(x => x.PermissaoAcesso, "PERMISSAO_ACESSO_ID").ForeignKey("FK_TRILHA_AUDITORIA_PERM");
            References(x => x.PDV, "PDV_ID").ForeignKey("FK_TRILHA_AUDITORIA_PDV");
        }
    }
}
