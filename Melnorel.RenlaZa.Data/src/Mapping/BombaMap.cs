/*
 * Maps Bomba to BOMBA: an assigned Id where 0 means unsaved, the serial number, manufacturer name,
 * model, numeric measurement type and active flag.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BombaMap : ClassMap<Bomba>
    {
        public BombaMap()
        {
            this.Table("BOMBA");

            this.Id(x => x.Id, "BOMBA_ID").UnsavedValue(0).GeneratedBy.Assigned();            
            this.Map(x => x.NumeroSerie, "NUM_SERIE").Length(50);
            this.Map(x => x.NomeFabricante, "NOME_FABRICANTE").Length(60);
            this.Map(x => x.Modelo, "MODELO").Length(30);
            this.Map(x => x.TipoMedicaoNumerico, "TIPO_MEDICAO");
            this.Map(x => x.Ativa, "SN_ATIVO");
        }
    }
}
