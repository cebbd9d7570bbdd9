/*
 * Maps TabelaNacionalCodigosECF to TAB_NACIONAL_ECF as a flat lookup row: ids plus reference and
 * table descriptions for brand, model and firmware version, all optional, under a caller-assigned
 * key.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe TabelaNacionalCodigosECF
    /// </summary>
    public class TabelaNacionalCodigosECFMap : ClassMap<TabelaNacionalCodigosECF>
    {
        /// <summary>
        /// Construtor do Mapping
        /// </summary> 
        public TabelaNacionalCodigosECFMap()
        {
            Table("TAB_NACIONAL_ECF");

            // No UnsavedValue is set here, unlike the other assigned keys in these mappings, so an
            // id of 0 does not by itself mark a row as new.
            Id(x => x.Id, "TAB_NACIONAL_ECF_ID").GeneratedBy.Assigned();
            Map(x => x.ID_Marca, "ID_MARCA");
            // Description columns hold at most 15 characters, and the firmware version columns
            // below hold at most 10.
            Map(x => x.DescricaoMarca, "DESCR_MARCA").Length(15);
            Map(x => x.ID_Modelo, "ID_MODELO");
            Map(x => x.DescricaoModeloReferencia, "DESCR_MODELO_REF").Length(15);
            Map(x => x.DescricaoModeloTabela, "DESCR_MODELO_TABELA").Length(15);
            Map(x => x.ID_Versao_Firmware, "ID_VERSAO_FIRMWARE");
            Map(x => x.VersaoFirmwareReferencia, "VERSAO_FIRMWARE_REF").Length(10);
            Map(x => x.VersaoFirmwareTabela, "VERSAO_FIRMWARE_TABELA").Length(10);
        }
    }
}
