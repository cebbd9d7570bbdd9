/*
 * Maps the DepositoCofre entity to DEPOSITO_COFRE. Each safe deposit records the employee, receipt
 * number, time, amount, safe serial, shift, type and transaction id, plus indexed reader and
 * envelope ids and optional links to ExclusaoDeposito and Sangria rows.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// This map class shares the entity's simple name, so the generic argument is fully qualified
    /// to point at the entity rather than at this class.
    /// </summary>
    public class DepositoCofre : ClassMap<Melnorel.RenlaZa.Data.DepositoCofre>
    {
        public DepositoCofre()
        {

            Table("DEPOSITO_COFRE");

            Id(x => x.Id, "DEPOSITO_COFRE_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_DEPOSITO_COFRE_ID");

            // NOME_FUNCIONARIO is the only column this map declares NOT NULL, so a deposit saved
            // without an employee name is rejected by the database.
            Map(x => x.NomeFuncionario, "NOME_FUNCIONARIO").Length(40).Not.Nullable();
            Map(x => x.NumeroRecibo, "NUM_RECIBO");
            Map(x => x.DataHoraDeposito, "DATA_HORA_DEPOSITO");
            Map(x => x.Valor, "VALOR");
            Map(x => x.NumeroSerialCofre, "NUM_SERIAL_COFRE").Length(20);
            Map(x => x.Turno, "TURNO");
            // DEPOSITO_LEITORA_ID and DEPOSITO_ENVELOPE_ID each get their own single-column index,
            // unlike the shared index names used elsewhere.
            Map(x => x.IdDepositoLeitora, "DEPOSITO_LEITORA_ID").Index("DEP_COFRE_IDX_LEITORA_ID");
            Map(x => x.IdDepositoEnvelope, "DEPOSITO_ENVELOPE_ID").Index("DEP_COFRE_IDX_ENVELOPE_ID");
            Map(x => x.IdTransacao, "ID_TRANSACAO");
            Map(x => x.TipoDeposito, "TIPO_DEPOSITO");
            References(x => x.ExclusaoDeposito, "EXCLUSAO_DEPOSITO_ID").ForeignKey("FK_DEPOSITO_EXCLUSAO_DEPOSITO");
            References(x => x.Sangria, "SANGRIA_ID").ForeignKey("FK_DEPOSITO_SANGRIA");
           

        }
    }
}
