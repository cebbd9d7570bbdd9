/*
 * Lists the receipt print models for CFe-SAT. SemImpressao and Indefinido equal Nenhum (0),
 * Simplificado equals TextoSimplificado (5), and Normal80Colunas equals Completo (2). No member
 * has the value 4, and only some members carry Description text.
 */
using System.ComponentModel;
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ModelosImpressaoExtratoCFeSAT
    { 
        [Description("Nenhum")]
        Nenhum = 0,
        
        [Description("Resumido")]
        Resumido = 1,

        [Description("Completo")]
        Completo = 2,
        NaoFiscal = 3,

        [Description("Nenhum")]
        SemImpressao = Nenhum,
        TextoSimplificado = 5,

        [Description("Nenhum")]
        Indefinido = Nenhum,
        Simplificado = TextoSimplificado,

        [Description("Completo")]
        Normal80Colunas = Completo,
        MFe = 6
    }
}
