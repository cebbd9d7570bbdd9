/*
 * Maps ParametroNFSe to PARAMETRO_NFS_E and keys it by municipality IBGE code, so it holds one row
 * of NFS-e settings per code.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ParametroNFSeMap : ClassMap<ParametroNFSe>
    {
        public ParametroNFSeMap()
        {
            Table("PARAMETRO_NFS_E");

            // The municipality code is itself the primary key and is assigned by the caller, and a
            // code of 0 counts as unsaved.
            Id(x => x.CodigoMunicipioIBGE, "CODIGO_MUNICIPIO_IBGE").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.PadraoNFSeNumerico, "PADRAO_NFS_E");
            Map(x => x.ReterISSPessoaJuridicaMesmoMunicipio, "RETER_ISS_PJ_MESMO_MUNICIPIO");
            Map(x => x.PrazoConversaoRPS, "PRAZO_CONVERSAO_RPS");
            Map(x => x.ExigirNumeracaoSequencial, "EXIGIR_NUMERACAO_SEQUENCIAL");
            Map(x => x.ValorMinimoISSParaRetencao, "VALOR_MINIMO_ISS_RETENCAO");
        }
    }
}
