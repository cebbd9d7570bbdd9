/*
 * Maps NFCeSerie to NFC_E_SERIE, tying a terminal type and terminal number to a series.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class NFCeSerieMap : ClassMap<NFCeSerie>
    {
        public NFCeSerieMap()
        {
            Table("NFC_E_SERIE");      
  
            // Ids come from the GEN_NFC_E_SERIE_ID sequence on save. New rows must keep Id at 0,
            // since 0 is the unsaved marker.
            Id (x => x.Id, "NFC_E_SERIE_ID").GeneratedBy.Sequence("GEN_NFC_E_SERIE_ID").UnsavedValue(0);      
       
            Map(x => x.TipoTerminalNumerico, "TIPO_TERMINAL");
            
            Map(x => x.NumeroTerminal, "NUMERO_TERMINAL");
            
            Map(x => x.Serie, "SERIE");
         
        }
    }
}
