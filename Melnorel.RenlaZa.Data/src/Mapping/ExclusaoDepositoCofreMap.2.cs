/*
 * Maps ExclusaoDepositoCofre to table EXCLUSAO_DEPOSITO. Each row holds a required reason of up to
 * 100 characters, a CPU timestamp, a business date and shift, the authorizing user, and the set of
 * deposits it covers.
 */
using FluentNHibernate.Mapping;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ExclusaoDepositoCofreMap : ClassMap<ExclusaoDepositoCofre>
    {
        public ExclusaoDepositoCofreMap()
        {
            Table("EXCLUSAO_DEPOSITO");
            Id(x => x.Id, "EXCLUSAO_DEPOSITO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_EXCLUSAO_DEPOSITO_ID");
            Map(x => x.DataHoraExclusaoCPU, "DAT_EXCLUSAO_CPU");
            Map(x => x.MotivoExclusao, "MOTIVO_EXCLUSAO").Length(100).Not.Nullable();
            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            Map(x => x.Turno, "TURNO");
            References(x => x.UsuarioAutorizador, "USUARIO_ID").ForeignKey("FK_EXCLUSAO_DEPOSITO_USUARIO");
            // Inverse leaves the key column to the deposit side, where DepositoCofre maps
            // EXCLUSAO_DEPOSITO_ID as its ExclusaoDeposito reference. Cascade.All carries saves
            // and deletes to those deposits.
            HasMany(x => x.Depositos).KeyColumn("EXCLUSAO_DEPOSITO_ID").Inverse().AsSet().Cascade.All();
        }
    }
}
