/*
 * Maps ConfiguracaoAutoatendimento to CONFIG_PAA: instalment limits, the label, colours and image
 * of the store-card button, the home-screen image and a change date, optionally tied to an
 * Empresa.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ConfiguracaoAutoatendimentoMap : ClassMap<ConfiguracaoAutoatendimento>
    {
        public ConfiguracaoAutoatendimentoMap()
        {
            Table("CONFIG_PAA");

            Id(x => x.Id, "CONFIG_PAA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.QuantidadeMaximaParcelas, "QTD_MAXIMA_PARCELAS").Nullable();
            Map(x => x.ValorMininoParcela, "VAL_MINIMO_PARCELA").Nullable();
            Map(x => x.NomeBotaoCartaoLoja, "NOME_BTN_CARTAO_LOJA").Length(20);
            // Six characters hold an RRGGBB hex colour such as FF8800, which leaves no room for a
            // leading '#'.
            Map(x => x.CorBotaoCartaoLojaHex, "COR_BTN_CARTAO_LOJA").Length(6);
            Map(x => x.CorTextoBotaoCartaoLojaHex, "COR_TEXTO_BTN_CARTAO_LOJA").Length(6);
            Map(x => x.ImagemBotaoCartaoLoja, "IMG_BTN_CARTAO_LOJA");
            Map(x => x.ImagemTelaInicial, "IMG_TELA_INICIAL");
            Map(x => x.DataAlteracao, "DAT_ALTERACAO");
            // Because of Cascade.None, saving the settings never saves the Empresa, so a
            // referenced Empresa must already be stored; the column may also be null.
            References(x => x.Empresa, "EMPRESA_ID").ForeignKey("FK_CONFIG_PAA_EMPRESA_ID").Cascade.None().Nullable();
        }
    }
}
