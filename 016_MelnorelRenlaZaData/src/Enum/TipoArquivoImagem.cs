/*
 * Kinds of stored image. The value is the Id of the image row and the Description its text.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoArquivoImagem
    {
        [Description("Logomarca da empresa")]
        ImagemLogomarcaEmpresa = 1,

        [Description("Imagem preferencial da impressora não fiscal")]
        ImagemPreferencialImpressoraNaoFiscal = 2,

        [Description("Logotipo da impressora não fiscal (versão 3.2 ou inferior)")]
        LogoImpressoraNaoFiscal_Versao3_2OuInferior = 3,

        [Description("Logotipo Beltaro")]
        LogotipoBeltaro = 4,

        [Description("Texto do rodapé")]
        TextoDoRodape = 5
    }
}
