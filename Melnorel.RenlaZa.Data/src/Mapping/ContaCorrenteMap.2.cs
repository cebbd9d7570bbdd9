/*
 * Maps ContaCorrente to CONTA_CORRENTE with an application-assigned key. DESCRICAO, TIPO and
 * SN_ATIVO are required. The agency and account strings have set lengths, and the row has tariff
 * values, a raw layout id, and nullable links to Banco and Cobertura.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ContaCorrenteMap : ClassMap<ContaCorrente>
    {
        public ContaCorrenteMap()
        {
            Table("CONTA_CORRENTE");
            // The caller supplies the Id, and an Id of 0 is read as not yet saved.
            Id(x => x.Id ,"CONTA_CORRENTE_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao , "DESCRICAO").Length(20).Not.Nullable();
            Map(x => x.Tipo , "TIPO").Not.Nullable();
            Map(x => x.NumeroAgencia , "NUM_AGENCIA").Length(5);
            Map(x => x.NomeAgencia , "NOME_AGENCIA").Length(20);
            Map(x => x.NumeroContaCorrente , "NUM_CONTA_CORRENTE").Length(12);
            Map(x => x.ValorTarifaBoleto , "VAL_TARIFA_BOLETO");
            Map(x => x.ValorTarifaCliente , "VAL_TARIFA_CLIENTE");
            // CHEQUE_MODELO_IMPRESSAO_ID is mapped as a plain value, not a reference, so no
            // foreign key or join is made for it.
            Map(x => x.IdLayoutImpressaoCheques , "CHEQUE_MODELO_IMPRESSAO_ID");
            Map(x => x.Ativo , "SN_ATIVO").Not.Nullable();
            References(x => x.Banco , "BANCO_ID").ForeignKey("FK_CONTA_CORRENTE_BANCO");
            References(x => x.Cobertura , "COBERTURA_ID").ForeignKey("FK_CONTA_CORRENTE_COBERTURA");
        }
    }
}
