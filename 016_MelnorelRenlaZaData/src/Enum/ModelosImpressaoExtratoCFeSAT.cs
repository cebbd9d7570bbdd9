using System.ComponentModel;
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Zero means no extract is printed; the Description text is used for display.
    /// </summary>
    public enum ModelosImpressaoExtratoCFeSAT
    { 
        [Description("Nenhum")]
        Nenhum = 0,
        
        [Description("Resumido")]
        Resumido = 1,

        [Description("Completo")]
        Completo = 2,
        NaoFiscal = 3,
        SemImpressao = 4,
        TextoSimplificado = 5,
        Indefinido = Nenhum,
        Simplificado = TextoSimplificado,
        Normal80Colunas = Completo,
        MFe = 6
    }
}
