using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Área da janela de fechamento de caixa (FechamentoCaixa, no assembly das janelas). A janela só a
    /// apresenta: nenhum membro dela é lido ou chamado.
    /// </summary>
    public class TelaFechamentoCaixa : UserControl
    {
    }
}
