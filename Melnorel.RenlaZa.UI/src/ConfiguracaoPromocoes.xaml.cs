/*
 * Tab page for promotion settings where staff maintain point and discount ranges per fuel. The
 * constructors bind F4 to save and Escape to a confirmed close, and subscribe to the screen's
 * close and range-maintenance events. Range maintenance works as request and reply: the screen
 * fills ArgumentosExecutarManutencaoFaixaPontuacao, this handler opens a ManutencaoFaixaPontuacao
 * dialog or asks for confirmation, then writes the resulting item and OperacaoConfirmada back into
 * the same object for the screen to act on. Whether keyboard focus is within the control is
 * mirrored into the shared CacheDados.ExibindoGridItensPromocao flag, with false when the new
 * value is not a bool.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para ConfiguracaoPromocoes.xaml
    /// </summary>
    public partial class ConfiguracaoPromocoes
    {
        /// <summary>
        /// Chains to the parameterless constructor first, so components and key bindings exist
        /// before the fuel list is handed to the screen.
        /// </summary>
        public ConfiguracaoPromocoes(List<Data.Combustivel> combustiveis)
            : this()
        {
            telaConfiguracaoPromocoes.Combustiveis = combustiveis;
        }

        #region Construtor
        public ConfiguracaoPromocoes()
        {
            InitializeComponent();

            //commando Gravar (F4)
            var comando = new RoutedCommand();
            // Each command is a fresh RoutedCommand, so the F4 and Escape bindings stay separate;
            // CommandBinding_CanExecute always allows both.
            this.CommandBindings.Add(new CommandBinding(comando, Gravar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(comando, new KeyGesture(Key.F4)));

            //comando Fechar (Escape)
            comando = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(comando, Fechar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(comando, new KeyGesture(Key.Escape)));

            // Eventos tela configuração promoções
            telaConfiguracaoPromocoes.FecharTela += telaConfiguracaoPromocoes_FecharTela;
            telaConfiguracaoPromocoes.EventoExecutarManutencaoFaixaPontuacao += telaConfiguracaoPromocoes_EventoExecutarManutencaoFaixaPontuacao;
        }
        #endregion

        #region Métodos auxiliares da tela
        private void telaConfiguracaoPromocoes_EventoExecutarManutencaoFaixaPontuacao(ArgumentosExecutarManutencaoFaixaPontuacao args)
        {
            // Include opens a blank dialog set up for the promotion type; only a true dialog
            // result copies NovoItemPromocao back and confirms.
            if (args.TipoOperacao == TiposOperacaoManutencaoDados.Incluir) //Incluir
            {
                var janelaManutencaoFaixaPontuacao = new ManutencaoFaixaPontuacao();
                janelaManutencaoFaixaPontuacao.AcertarCamposTela(args.TipoPromocao);

                if (janelaManutencaoFaixaPontuacao.ShowDialog().GetValueOrDefault())
                {
                    args.ItemPromocao = janelaManutencaoFaixaPontuacao.NovoItemPromocao;
                    args.OperacaoConfirmada = true;
                }
                else
                    args.OperacaoConfirmada = false;
            }
            else if (args.TipoOperacao == TiposOperacaoManutencaoDados.Alterar) //Alterar
            {
                // Alter and exclude both need a selected range; without one the user is warned,
                // the operation is refused, and Util.CarregarTemaAntigo still runs before
                // returning, as on the normal path.
                if (args.ItemPromocao == null)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione uma faixa de pontuação para alterar", TiposMensagem.Atencao);
                    args.OperacaoConfirmada = false;
                    Util.CarregarTemaAntigo();
                    return;
                }

                var janelaManutencaoFaixaPontuacao = new ManutencaoFaixaPontuacao();
                janelaManutencaoFaixaPontuacao.AcertarCamposTela(args.TipoPromocao);
                // The dialog receives the selected range to edit; the edited result still comes
                // back through NovoItemPromocao and replaces the item in args.
                janelaManutencaoFaixaPontuacao.ItemAlteracao = args.ItemPromocao;
                if (janelaManutencaoFaixaPontuacao.ShowDialog().GetValueOrDefault())
                {
                    args.ItemPromocao = janelaManutencaoFaixaPontuacao.NovoItemPromocao;
                    args.OperacaoConfirmada = true;
                }
                else
                    args.OperacaoConfirmada = false;
            }
            else if (args.TipoOperacao == TiposOperacaoManutencaoDados.Excluir) //Excluir
            {
                if (args.ItemPromocao == null)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione uma faixa de pontuação para excluir", TiposMensagem.Atencao);
                    args.OperacaoConfirmada = false;
                    Util.CarregarTemaAntigo();
                    return;
                }

                var mensagemDescricaoExcluir = string.Empty;

                // Fuel promotions show FatorCalculo as a percentage with one decimal, other types
                // as points per litre or cubic metre with two; quantities always use three
                // decimals, e.g. 50 and 200 show as 50.000 and 200.000 with the culture's
                // separator.
                if (args.TipoPromocao == TiposValePromocao.Combustivel)
                    mensagemDescricaoExcluir = string.Format("{0} - {1}\r\nQuantidade mínima: {2}\r\nQuantidade máxima: {3}\r\nPercentual: {4}%",
                        args.ItemPromocao.Combustivel.CodigoFiscal, args.ItemPromocao.Combustivel.Descricao, args.ItemPromocao.QtdReferencia.ToString("0.000"),
                        args.ItemPromocao.QtdMaxima.ToString("0.000"), args.ItemPromocao.FatorCalculo.ToString("0.0"));
                else
                    mensagemDescricaoExcluir = string.Format("{0} - {1}\r\nQuantidade mínima: {2}\r\nQuantidade máxima: {3}\r\nPontos por LT/M3: {4}",
                        args.ItemPromocao.Combustivel.CodigoFiscal, args.ItemPromocao.Combustivel.Descricao, args.ItemPromocao.QtdReferencia.ToString("0.000"),
                        args.ItemPromocao.QtdMaxima.ToString("0.000"), args.ItemPromocao.FatorCalculo.ToString("0.00"));

                // For exclusion no dialog opens; the yes/no answer itself becomes
                // OperacaoConfirmada.
                args.OperacaoConfirmada = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente excluir a faixa de pontuação descrita abaixo?\r\n\r\n" + mensagemDescricaoExcluir, TiposMensagem.Pergunta);
            }

            // Runs after all three operations; an operation type outside these three leaves
            // OperacaoConfirmada untouched by this handler.
            Util.CarregarTemaAntigo();
        }

        /// <summary>
        /// Evento responsável por fechar a tela
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void telaConfiguracaoPromocoes_FecharTela(object sender, RoutedEventArgs e)
        {
            // Closes the tab without the confirmation that Fechar_Executed asks for.
            UIFunctions.CloseTabItem(this);
        }

        /// <summary>
        /// Avisa o comando que ele pode ser executado
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Chama método responsável pelo fechamento do usuário
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void telaConfiguracaoPromocoes_FecharClick(object sender, RoutedEventArgs e)
        {
            // Passes null arguments, which Fechar_Executed does not read.
            Fechar_Executed(sender, null);
        }
        #endregion

        #region Comandos de teclado
        /// <summary>
        /// Comando de teclado executado como gravar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Gravar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            telaConfiguracaoPromocoes.Gravar();
        }

        /// <summary>
        /// Comando de teclado executado como fechar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Only an explicit Yes closes the tab; No keeps it open.
            if (MessageBox.Show("Deseja realmente fechar?", "Configuração das Promoções", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            UIFunctions.CloseTabItem(this);
        }

        /// <summary>
        /// Evento responsável pela captura do pressionamento de teclas assim que o usuário pressiona uma tecla
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key press is passed to the screen's TratarTeclaPressionada during the preview
            // phase.
            telaConfiguracaoPromocoes.TratarTeclaPressionada(e);
        }
        #endregion

        #region Métodos auxiliares para configuração de combustíveis
        /// <summary>
        /// Ao ganhar ou perder o foco, guarda se a tela está com o foco do teclado
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //passar se o grid esta ou não em foco p tela combustiveis, e ficar lembrando desse valor sempre
            CacheDados.ExibindoGridItensPromocao = (e.NewValue as bool?).GetValueOrDefault();
        }
        #endregion
    }
}
