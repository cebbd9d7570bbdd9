/*
 * Maps records of a pump nozzle losing and regaining communication to VERIFICACAO_BICO_OFFLINE.
 * Each record holds the loss and return times with their encerrante readings, a status, the
 * calibration count for the period and a flag for remaining-balance handling. Ids always come from
 * a dedicated sequence, whatever the PAF-ECF setting.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class VerificacaoBicoOfflineMap : ClassMap< VerificacaoBicoOffline >
    {
        public VerificacaoBicoOfflineMap()
        {
            Table( "VERIFICACAO_BICO_OFFLINE" );

            Id( x => x.Id, "VERIFICACAO_BICO_OFFLINE_ID" ).UnsavedValue( 0 ).GeneratedBy.Sequence( "GEN_VERIFICACAO_BICO_OFFLINE_ID" );

            // The property and column names differ: the loss of communication is stored in the
            // SAIDA columns and the return in the RETORNO columns.
            Map( x => x.DataHoraPerdaComunicacao, "DATA_HORA_SAIDA" );
            Map( x => x.EncerranteMomentoPerdaComunicacao,"ENCERRANTE_SAIDA");

            // STATUS and DATA_HORA_RETORNO share an index name, so they form one composite index
            // for lookups that filter by status and return time.
            Map( x => x.StatusComunicacaoBicoNumerico, "STATUS" ).Index( "IDX_STATUS_HR_RETORNO" );
            Map(x => x.DataHoraRetornoComunicacao, "DATA_HORA_RETORNO").Index( "IDX_STATUS_HR_RETORNO" );
            Map( x => x.EncerranteMomentoRetornoComunicacao, "ENCERRANTE_RETORNO");
            Map( x => x.QtdAfericoesPeriodo, "QTD_AFERICOES_PERIODO");

            Map(x => x.TratamentoSaldoRemanescenteConcluido, "TRAT_SALDO_REM_CONCLUIDO");

            References( x => x.Bico, "BICO_ID" ).ForeignKey( "FK_VERIFICACAO_BICO_OFF_BICO" );
        }
    }
}
