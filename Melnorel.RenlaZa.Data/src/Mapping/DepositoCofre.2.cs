/*
 * Maps the DepositoCofre entity to table DEPOSITO_COFRE, taking new keys from the
 * GEN_DEPOSITO_COFRE_ID sequence. The map class has the same name as the entity, so the generic
 * argument is qualified as Data.DepositoCofre to refer to the entity and not to the map itself.
 */
using FluentNHibernate.Mapping;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DepositoCofre : ClassMap<Data.DepositoCofre>
    {
        #region Construtor

        public DepositoCofre()
        {
            Table("DEPOSITO_COFRE");
            Id(x => x.Id, "DEPOSITO_COFRE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DEPOSITO_COFRE_ID");
            Map(x => x.NomeFuncionario, "NOME_FUNCIONARIO").Length(40).Not.Nullable();
            Map(x => x.NumeroRecibo, "NUM_RECIBO");
            Map(x => x.DataHoraDeposito, "DATA_HORA_DEPOSITO");
            Map(x => x.Valor, "VALOR");
            Map(x => x.NumeroSerialCofre, "NUM_SERIAL_COFRE").Length(20);
            Map(x => x.Turno, "TURNO");
            // The reader and envelope deposit ids are plain columns, each with its own index so
            // lookups by either id can use it. No foreign key ties them to another table.
            Map(x => x.IdDepositoLeitora, "DEPOSITO_LEITORA_ID").Index("DEP_COFRE_IDX_LEITORA_ID");
            Map(x => x.IdDepositoEnvelope, "DEPOSITO_ENVELOPE_ID").Index("DEP_COFRE_IDX_ENVELOPE_ID");
            Map(x => x.IdTransacao, "ID_TRANSACAO");
            Map(x => x.TipoDeposito, "TIPO_DEPOSITO");
            // EXCLUSAO_DEPOSITO_ID is the same column that ExclusaoDepositoCofreMap uses as the
            // key of its Depositos set.
            References(x => x.ExclusaoDeposito, "EXCLUSAO_DEPOSITO_ID").ForeignKey("FK_DEPOSITO_EXCLUSAO_DEPOSITO");
            References(x => x.Sangria, "SANGRIA_ID").ForeignKey("FK_DEPOSITO_SANGRIA");
        }

        #endregion
    }
}
