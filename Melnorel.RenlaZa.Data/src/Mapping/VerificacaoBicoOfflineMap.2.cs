/*
 * Maps a nozzle communication-loss record to VERIFICACAO_BICO_OFFLINE, storing the time and the
 * ENCERRANTE reading at loss and at return, the status, a count of AFERICOES and a completion
 * flag, plus the nozzle it belongs to.
 */
using System;
using System.Linq;

using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class VerificacaoBicoOfflineMap : ClassMap<VerificacaoBicoOffline>
    {
        public VerificacaoBicoOfflineMap()
        {
            Table("VERIFICACAO_BICO_OFFLINE");

            // Unlike the sale maps, this id always comes from its own sequence, whatever the UF
            // flag says.
            Id(x => x.Id, "VERIFICACAO_BICO_OFFLINE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_VERIFICACAO_BICO_OFFLINE_ID");

            Map(x => x.DataHoraPerdaComunicacao, "DATA_HORA_SAIDA");
            Map(x => x.EncerranteMomentoPerdaComunicacao, "ENCERRANTE_SAIDA");
            // STATUS and DATA_HORA_RETORNO share one index name, so they form a single composite
            // index in that column order.
            Map(x => x.StatusComunicacaoBicoNumerico, "STATUS").Index("IDX_STATUS_HR_RETORNO");
            Map(x => x.DataHoraRetornoComunicacao, "DATA_HORA_RETORNO").Index("IDX_STATUS_HR_RETORNO");
            Map(x => x.EncerranteMomentoRetornoComunicacao, "ENCERRANTE_RETORNO");
            Map(x => x.QtdAfericoesPeriodo, "QTD_AFERICOES_PERIODO");
            Map(x => x.TratamentoSaldoRemanescenteConcluido, "TRAT_SALDO_REM_CONCLUIDO");

            this.References(x => x.Bico, "BICO_ID").ForeignKey("FK_VERIFICACAO_BICO_OFF_BICO");
        }
    }
}
