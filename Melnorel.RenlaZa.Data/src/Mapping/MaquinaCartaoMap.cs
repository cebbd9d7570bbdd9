/*
 * Maps card terminals to MAQUINA_CARTAO. Each terminal has a description, TEF manager id, PDV,
 * terminal number, active flag, establishment code and POS serial, plus its card network through
 * REDE_ADMINISTRADORA_CARTAO_ID.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MaquinaCartaoMap : ClassMap<MaquinaCartao>
    {
        public MaquinaCartaoMap()
        {
            Table("MAQUINA_CARTAO");      
  
            Id (x => x.Id, "MAQUINA_CARTAO_ID").GeneratedBy.Assigned().UnsavedValue(0);      
       
            Map(x => x.Descricao, "DESCRICAO").Length(40);
            
            // GerenciadorTEFId and PDV are plain columns, not references, so NHibernate makes no
            // join or foreign key for them.
            Map(x => x.GerenciadorTEFId, "GERENCIADOR_TEF_ID");
            
            Map(x => x.PDV, "PDV_ID");
            
            Map(x => x.NumeroTerminal, "NUMERO_TERMINAL").Length(20);
            
            Map(x => x.Ativo, "SN_ATIVO");
            
            Map(x => x.CodigoEstabelecimento, "CODIGO_ESTABELECIMENTO").Length(20);
            
            Map(x => x.SerialPOS, "SERIAL_POS").Length(30);
         
            References(x => x.RedeAdministradoraCartao, "REDE_ADMINISTRADORA_CARTAO_ID").ForeignKey("FK_MAQUINA_CARTAO_REDE_ADMIN");
         
        }
    }
}
