/*
 * Hosts the API audit-trail screen inside a tab. Pesquisar passes the screen's filters (API type,
 * date, HTTP method and reference id) to TrilhaAuditoriaAPI.ObterDados and stores the result in
 * the screen's ItensPesquisados. The export handler later reads that list and writes it as plain
 * text into a folder the user picks. Closing asks for confirmation and then removes the tab
 * through UIFunctions.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Melnorel.RenlaZa.Business.APIs;
using Melnorel.RenlaZa.Business.APIs.Base;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for VisualizarTrilhaAuditoriaAPI.xaml
    /// </summary>
    public partial class VisualizarTrilhaAuditoriaAPI : UserControl
    {
        /// <summary>
        /// Kept in a field so CommandBinding_CanExecute can recognize this command among the routed
        /// commands it is asked about.
        /// </summary>
        private RoutedCommand commandFechar;

        public VisualizarTrilhaAuditoriaAPI()
        {
            InitializeComponent();

            telaTrilhaAuditoriaAPI.FecharClick += telaTrilhaAuditoriaAPI_FecharClick;
            telaTrilhaAuditoriaAPI.PesquisarClick += telaTrilhaAuditoriaAPI_PesquisarClick;
            telaTrilhaAuditoriaAPI.ExportarClick += telaTrilhaAuditoriaAPI_ExportarClick;

            #region [----- Atalhos -----]
            // Fechar
            commandFechar = new RoutedCommand();
            // The close handler doubles as the Escape command's execute handler, and
            // CommandBinding_CanExecute decides whether Escape can ever reach it.
            this.CommandBindings.Add(new CommandBinding(commandFechar, telaTrilhaAuditoriaAPI_FecharClick, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));
            #endregion
        }

        private void telaTrilhaAuditoriaAPI_ExportarClick(object sender, RoutedEventArgs e)
        {
            // Export works only on the last search result, and both a null and an empty list stop
            // here with a warning.
            if (telaTrilhaAuditoriaAPI.ItensPesquisados == null || telaTrilhaAuditoriaAPI.ItensPesquisados.Count == 0)
            {
                MessageBox.Show("Não há itens disponíveis para exportação.", "Exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            System.Windows.Forms.FolderBrowserDialog fsd = new System.Windows.Forms.FolderBrowserDialog();
            fsd.Reset();
            fsd.ShowNewFolderButton = true;
            fsd.SelectedPath = System.IO.Path.Combine(Util.PastaConfig, "Exportacao");
            fsd.Description = "Informe o diretório onde o arquivo de exportação será salvo:";

            if (fsd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    AguardarProgresso.Exibir(null, "Gerando arquivo da trilha de auditoria");


                    // Exporta
                    string nomearquivo = "TrilhaAuditoriaAPI_" + telaTrilhaAuditoriaAPI.Data.ToString("yyyyMMdd") + ".txt";
                    // The whole text is built in memory and written in one call at the end. The
                    // file name above it uses the searched date in yyyyMMdd form, not the current
                    // date.
                    string conteudoarquivo = String.Empty;

                    foreach (ItemTrilhaAuditoriaAPI<object> itemTrilha in telaTrilhaAuditoriaAPI.ItensPesquisados)
                    {
                        // Every item gets a header framed by "====[" and "]====", even when its
                        // Trilhas is null.
                        conteudoarquivo = conteudoarquivo + "====[" + itemTrilha.Descricao + "]====\n";

                        if (itemTrilha.Trilhas != null)
                        {
                            foreach (var trilha in itemTrilha.Trilhas)
                            {
                                conteudoarquivo = conteudoarquivo + "----> " + trilha.Url + " <----\n";

                                conteudoarquivo = conteudoarquivo + "Data evento: " + trilha.DataRegistroEnvento.ToString("dd/MM/yyyy HH:mm:ss") + "\n";
                                conteudoarquivo = conteudoarquivo + "Método HTTP: " + trilha.MetodoHttp + "\n";
                                // The request, response and error JSON lines appear only when
                                // non-empty, so a block may hold only the URL, date and method.
                                if (!Util.IsNullOrEmpty(trilha.JsonRequisicao)) { conteudoarquivo = conteudoarquivo + "Requisição JSON: " + trilha.JsonRequisicao + "\n"; }
                                if (!Util.IsNullOrEmpty(trilha.JsonResposta)) { conteudoarquivo = conteudoarquivo + "Resposta JSON: " + trilha.JsonResposta + "\n"; }
                                if (!Util.IsNullOrEmpty(trilha.JsonErro)) { conteudoarquivo = conteudoarquivo + "Erro JSON: " + trilha.JsonErro + "\n"; }

                                // Closing rules are sized from what they close. A 25-character URL
                                // gives 35 dashes, and a description "Vendas" gives the
                                // 16-character header "====[Vendas]====", closed by 16 equals
                                // signs.
                                conteudoarquivo = conteudoarquivo + new String('-', trilha.Url.Length + 10) + Environment.NewLine + Environment.NewLine;
                            }
                        }

                        conteudoarquivo = conteudoarquivo + new String('=', itemTrilha.Descricao.Length + 10) + Environment.NewLine + Environment.NewLine;
                    }

                    string fullpath = System.IO.Path.Combine(fsd.SelectedPath, nomearquivo);
                    // File.WriteAllText replaces an existing file, so exporting the same date
                    // twice into one folder overwrites the earlier file.
                    System.IO.File.WriteAllText(fullpath, conteudoarquivo);

                    AguardarProgresso.Ocultar();
                    MessageBox.Show("Arquivo exportado com sucesso!" + "\n\n" + "Diretório: " + fullpath, "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Any failure, such as a folder that cannot be written, is logged as a warning
                    // with the full exception and then shown to the user.
                    Util.GerarLog(TiposLog.WARN, String.Format("[Trilha de Auditoria] - Erro: {0}\n{1}", ex.Message, ex));
                    AguardarProgresso.Ocultar();
                    MessageBox.Show("Erro ao salvar o arquivo: " + ex.Message, "Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Together with the calls in try and catch, this hides the progress indicator
                    // however the block exits.
                    AguardarProgresso.Ocultar();
                }
            }
        }

        private void telaTrilhaAuditoriaAPI_PesquisarClick(object sender, RoutedEventArgs e)
        {
            try
            {
                AguardarProgresso.Exibir(null, "Pesquisando trilha de auditoria");
                // There is no catch here. If the query throws, the finally block still hides the
                // progress indicator and checks ItensPesquisados, which then still holds the
                // previous result, before the exception propagates.
                List<ItemTrilhaAuditoriaAPI<object>> trilhas = TrilhaAuditoriaAPI.ObterDados(telaTrilhaAuditoriaAPI.TipoApi, telaTrilhaAuditoriaAPI.Data, telaTrilhaAuditoriaAPI.MetodoHttp, telaTrilhaAuditoriaAPI.ReferenciaId);

                telaTrilhaAuditoriaAPI.ItensPesquisados = trilhas;
            }
            finally
            {
                AguardarProgresso.Ocultar();
                if (telaTrilhaAuditoriaAPI.ItensPesquisados == null || telaTrilhaAuditoriaAPI.ItensPesquisados.Count == 0)
                {
                    MessageBox.Show("A pesquisa não retornou dados.", "Pesquisar", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Proibindo o comando para fechar a tela, caso seja entrado uma tela de confirmação o comando irá conflitar
            // with tele de confirmação, ocasinando no congelamento ou travamento da tela, pois o comando executará novamente a ação.
            if (e.Command == commandFechar) e.CanExecute = false;
            else e.CanExecute = true;
        }

        private void telaTrilhaAuditoriaAPI_FecharClick(object sender, RoutedEventArgs e)
        {
            // The message box title is this control's header text, and only an explicit No keeps
            // the tab open.
            MessageBoxResult result = MessageBox.Show("Deseja realmente cancelar a operação?", (string)headerTitulo.Header, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.No) return;

            UIFunctions.CloseTabItem(this);
        }

    }
}
