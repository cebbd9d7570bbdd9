/*
 * Lists receipt print layouts, with Description supplying display text. Each alias that carries a
 * Description repeats its target's text, so reading the attribute by either name gives the same
 * word.
 */
using System.ComponentModel;
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Zero means no print; the Description text is what gets shown for each option.
    /// </summary>
    public enum ModelosImpressaoDanfeNFCe
    {     
        [Description("Nenhum")]
        Nenhum = 0,

        [Description("Simples")]
        Simples = 1,

        [Description("Completo")]
        Completo = 2,
        /// <summary>
        /// The members from here to NetPdv have no Description, so a lookup of that attribute finds
        /// none for them.
        /// </summary>
        Daruma = 3,
        FortesReport = 4,
        MensagemEmail = 5,
        ModeloDanfeRenvivia = 6,
        NaoFiscal = 7,
        NetPdv = 8,

        [Description("Nenhum")]
        SemDanfe = Nenhum,
        TextoSimplificado = 10,

        [Description("Nenhum")]
        Indefinido = Nenhum,

        [Description("Completo")]
        DETALHADO = Completo,

        [Description("Completo")]
        Normal80Colunas = Completo,
        ModeloMFe = 11,
        Bobina58mm = 12,
        SemRecibo128 = 13
    }
}
