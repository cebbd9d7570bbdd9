/*
 * Maps ModalidadeCaixa to MODALIDADE_CAIXA. Each row holds a Valor for one TipoModalidadeCaixa
 * within one Caixa, with ids drawn from GEN_MODALIDADE_CAIXA_ID.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ModalidadeCaixaMap : ClassMap<ModalidadeCaixa>
    {
        public ModalidadeCaixaMap()
        {
            Table("MODALIDADE_CAIXA");      
  
            Id (x => x.Id, "MODALIDADE_CAIXA_ID").GeneratedBy.Sequence("GEN_MODALIDADE_CAIXA_ID").UnsavedValue(0);      
       
            Map(x => x.Valor, "VALOR");
         
            // Both references are many-to-one with named foreign keys. Valor is the only plain
            // column.
            References(x => x.TipoModalidadeCaixa, "TIPO_MODALIDADE_CAIXA_ID").ForeignKey("FK_MOD_CAIXA_TIPO_MOD_CAIXA");
         
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_MOD_CAIXA_CAIXA");
         
        }
    }
}
