/*
 * Maps the whole PerfilLogico hierarchy to the single PERFIL_LOGICO table. This base mapping holds
 * every shared column and the GrupoPerfil link. TIPO_PERFIL tells NHibernate which class to build:
 * PerfilGenericoMap, PerfilCombustivelMap and PerfilBicoMap claim 1, 2 and 3.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class PerfilLogicoMap : ClassMap<PerfilLogico>
    {
        public PerfilLogicoMap()
        {
            Table("PERFIL_LOGICO");
            Id(x => x.Id, "PERFIL_LOGICO_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Assigned();

            Map(x => x.DescricaoResumida, "DESCRICAO_RESUMIDA").Length(130);
            Map(x => x.Descricao, "DESCRICAO").Length(300).Not.Nullable();
            // The StringClob type together with the very large length makes EXPLICACAO a large
            // text column rather than a bounded string. DADOS_ADICIONAIS below uses the same pair.
            Map(x => x.ExplicacaoFinalidade, "EXPLICACAO").CustomType("StringClob").Length(1073741823);
            Map(x => x.TipoDado, "TIPO_DADO").Length(1).Not.Nullable();
            Map(x => x.OrdemDentroGrupo, "ORDEM_DENTRO_GRUPO").Not.Nullable();
            Map(x => x.ValorPadrao, "VALOR_PADRAO").Length(200);
            Map(x => x.DadosAdicionais, "DADOS_ADICIONAIS").CustomType("StringClob").Length(1073741823);
            Map(x => x.ValorMinimo, "VALOR_MINIMO");
            Map(x => x.ValorMaximo, "VALOR_MAXIMO");
            Map(x => x.LimiteCaracteres, "LIMITE_CARACTERES");
            Map(x => x.NumeroLinhas, "QTD_LINHAS");
            Map(x => x.TipoConteudoPerfilNumerico, "TIPO_CONTEUDO");
            Map(x => x.Condicional, "CONDICIONAL");
            Map(x => x.CondicionalApenasGeral, "CONDICIONAL2");
            Map(x => x.Ativo, "ATIVO");
            Map(x => x.VisibilidadePorTipoTerminalNumerico, "TIPO_TERMINAL");
            Map(x => x.SomenteLeitura, "SOMENTE_LEITURA");
            Map(x => x.TipoArquivoImagemNumerico, "TIPO_ARQUIVO_IMAGEM");
            References(x => x.GrupoPerfil, "GRUPO_PERFIL_ID").ForeignKey("FK_PERFIL_LOGICO_GRUPO");

            // The second argument makes 0 the discriminator value written for a plain
            // PerfilLogico, so those rows are read back as the base class.
            DiscriminateSubClassesOnColumn<int>("TIPO_PERFIL", 0);
        }
    }
}
