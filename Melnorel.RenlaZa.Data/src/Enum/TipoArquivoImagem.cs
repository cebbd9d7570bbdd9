/*
 * Kinds of stored image. The value is the Id of the image row and the Description its text.
 * The printer looks for image 2 first and falls back to image 1, the bundled bitmap; the names
 * the other version gives those two rows share their Ids.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoArquivoImagem
    {
        [Description("Logomarca da empresa")]
        ImagemLogomarcaEmpresa = LogotipoBeltaro,

        [Description("Imagem preferencial da impressora não fiscal")]
        ImagemPreferencialImpressoraNaoFiscal = LogoImpressoraNaoFiscal_Versao3_2OuInferior,

        [Description("Logotipo da impressora não fiscal (versão 3.2 ou inferior)")]
        LogoImpressoraNaoFiscal_Versao3_2OuInferior = 1,

        [Description("Logotipo Beltaro")]
        LogotipoBeltaro = 2,

        [Description("Texto do rodapé")]
        TextoDoRodape = 5
    }
}
