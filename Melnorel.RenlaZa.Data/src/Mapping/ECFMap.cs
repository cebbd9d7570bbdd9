/*
 * Maps ECF device records to their table, choosing the id strategy from CacheDados.UFAdotaPAFECF
 * the same way as the document and stock maps, and limiting the text fields with column lengths.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ECFMap : ClassMap<ECF>
    {
        public ECFMap()
        {
            this.Table("ECF");
            // With the flag on, the caller assigns Id and a value of 0 marks an unsaved row. With
            // it off, GEN_ECF_ID supplies the id at insert.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "ECF_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "ECF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ECF_ID");
            }
            
            this.Map(x => x.NomeFabricante, "FABRICANTE").Length(20);
            this.Map(x => x.IdFabricante, "FABRICANTE_ID");
            this.Map(x => x.Modelo,"MODELO").Length(20);
            this.Map(x => x.Tipo,"TIPO").Length(10);
            // NumeroSerie is the only column in this map declared NOT NULL, so an ECF cannot be
            // saved without it.
            this.Map(x => x.NumeroSerie, "NUM_SERIE").Length(30).Not.Nullable();
            this.Map(x => x.CodigoNacional, "COD_NACIONAL").Length(10);
            this.Map(x => x.DataHoraSincronismoDados, "DH_SINCRONISMO");
            this.Map(x => x.VersaoFirmware,"VERSAO_FIRMWARE").Length(10);
            this.Map(x => x.DataHoraGravacaoFirmware, "DAT_HORA_GRAVACAO_FIRMWARE");
            this.Map(x => x.NumeroUsuario, "NUM_USUARIO_ECF");
            this.Map(x => x.DataHoraGravacaoUsuario, "DAT_HORA_CADASTRO_USUARIO_ECF");
            this.Map(x => x.ContadorReinicioOperacao, "CONTADOR_REINICIO_OPERACAO");
            this.Map(x => x.NumeroECF, "NUM_ECF");
            this.Map(x => x.IndicadorMFAdicional, "INDICADOR_MF_ADICIONAL").Length(2);
            this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
         
        }
    }
}
