/*
 * Maps ExclusaoDepositoCofre to EXCLUSAO_DEPOSITO. One exclusion record holds its reason, movement
 * date, shift and authorizing user, and owns the set of Depositos it covers.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ExclusaoDepositoCofreMap : ClassMap<ExclusaoDepositoCofre>
    {
        public ExclusaoDepositoCofreMap()
        {
            this.Table("EXCLUSAO_DEPOSITO");

            this.Id(x => x.Id, "EXCLUSAO_DEPOSITO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_EXCLUSAO_DEPOSITO_ID");
            this.Map(x => x.DataHoraExclusaoCPU, "DAT_EXCLUSAO_CPU");
            this.Map(x => x.MotivoExclusao, "MOTIVO_EXCLUSAO").Length(100).Not.Nullable();
            this.Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            this.Map(x => x.Turno, "TURNO");
            this.References(x => x.UsuarioAutorizador, "USUARIO_ID").ForeignKey("FK_EXCLUSAO_DEPOSITO_USUARIO");
            // The set is Inverse, so each deposit's own EXCLUSAO_DEPOSITO_ID reference writes the
            // key and must be set on the child. Cascade.All saves and deletes the deposits
            // together with this record.
            this.HasMany(x => x.Depositos).KeyColumn("EXCLUSAO_DEPOSITO_ID").Inverse().AsSet().Cascade.All();
        }
    }
}
