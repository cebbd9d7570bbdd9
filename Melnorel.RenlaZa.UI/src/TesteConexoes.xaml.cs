/*
 * Lists database connections in a grid, and the Test button fills each row's ResultadoTeste with
 * "OK" or an error text. With a non-empty list, every entry is copied into a private subclass
 * sorted by Apelido and tested by opening a Firebird connection and running a one-row query.
 * Otherwise a single row stands for conexaoPFWin, and the button instead initialises the
 * Replicador with it and tests back-office communication. A failure while copying the list sets
 * erroInicializacao, and the Loaded handler then closes the window.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Replicador.Business;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TesteConexoes.xaml
    /// </summary>
    public partial class TesteConexoes : Window
    {
        /// <summary>
        /// Adds a result text to the connection data, so each grid row holds both the connection
        /// and its outcome.
        /// </summary>
        private class TesteConexaoBancoDados : ConexaoBancoDados
        {
            public string ResultadoTeste { get; set; }
        }

        private List<TesteConexaoBancoDados> listaTesteConexao = new List<TesteConexaoBancoDados>();
        bool testarConexaoPFWin = false;
        ConexaoBancoDados dadosConexaoPFWin = new ConexaoBancoDados();
        /// <summary>
        /// Set only by a failed copy in the constructor and read once in Window_Loaded.
        /// </summary>
        bool erroInicializacao = false;

        public TesteConexoes(List<ConexaoBancoDados> listaConexoes, ConexaoBancoDados conexaoPFWin)
        {
            InitializeComponent();

            if (!Util.IsNullOrEmpty(listaConexoes))
            {
                try
                {
                    // Sorting uses the original Apelido, so null or empty aliases sort first and
                    // are then shown with their Banco value instead.
                    listaTesteConexao = listaConexoes.OrderBy(c => c.Apelido).Select(c => new TesteConexaoBancoDados()
                    {
                        Apelido = Util.IsNullOrTrimEmpty(c.Apelido) ? c.Banco : c.Apelido,
                        DadosConexao = c.DadosConexao,
                        Senha = c.Senha,
                        ResultadoTeste = string.Empty
                    }).ToList();
                }
                catch
                {
                    MessageBox.Show("Os dados de conexão são inválidos. Por favor, revise os dados fornecidos.", Util.ApplicationName, MessageBoxButton.OK);
                    erroInicializacao = true;
                    // Returning here leaves the grid without an ItemsSource. Window_Loaded closes
                    // the window once it appears.
                    return;
                }
            }
            else
            {
                // Direct mode labels the row with the database name and any other mode with the
                // URL. testarConexaoPFWin switches the button to the back-office test.
                string apelidoAdicionar = conexaoPFWin.ModoComunicacao.Equals(ModoComunicacaoPostoFacil.ConexaoDireta) ? conexaoPFWin.Banco : conexaoPFWin.Url;
                listaTesteConexao.Add(new TesteConexaoBancoDados() { Apelido = apelidoAdicionar });
                testarConexaoPFWin = true;
                dadosConexaoPFWin = conexaoPFWin;
            }

            dataGridConexoes.ItemsSource = listaTesteConexao;
            dataGridConexoes.CanUserAddRows = false;
            dataGridConexoes.CanUserDeleteRows = false;
        }

        private void buttonTestar_Click(object sender, RoutedEventArgs e)
        {
            if (testarConexaoPFWin)
            {
                string erroConexao = string.Empty;
                // The result is "OK", the error text filled in by TestarComunicacaoRetaguarda, a
                // fallback when that text is empty, or a configuration message when Inicializar
                // fails. Finalizar runs only after a successful Inicializar.
                if (Replicador.Business.Replicador.Inicializar(false, dadosConexaoPFWin, false))
                {
                    if (Replicador.Business.Replicador.TestarComunicacaoRetaguarda(true, out erroConexao))
                    {
                        erroConexao = "OK";
                    }
                    else
                    {
                        if (Util.IsNullOrEmpty(erroConexao))
                            erroConexao = "Erro desconhecido no teste de conexão.";
                    }

                    Replicador.Business.Replicador.ComunicacaoRetaguarda.Finalizar();
                }
                else
                {
                    erroConexao = "Erro nas configurações de acesso. Revise os dados fornecidos.";
                }

                // Only row 0 exists in this mode.
                listaTesteConexao[0].ResultadoTeste = erroConexao;
            }
            else
            {
                // One connection object is reused across rows. If a row fails after Open, the
                // connection is still open, so the catch replaces it before the next row sets
                // ConnectionString.
                FirebirdSql.Data.FirebirdClient.FbConnection conexao = new FirebirdSql.Data.FirebirdClient.FbConnection();

                foreach (TesteConexaoBancoDados teste in listaTesteConexao)
                {
                    string stringConexao = "";

                    try
                    {
                        stringConexao = teste.ObterStringConexaoFirebird();
                        conexao.ConnectionString = stringConexao;
                        conexao.Open();

                        IDbCommand comando = conexao.CreateCommand();
                        // This only proves the USUARIO table can be queried. The reader is closed
                        // without reading, so an empty table still counts as OK.
                        comando.CommandText = "SELECT FIRST 1 USUARIO_ID FROM USUARIO WHERE USUARIO_ID > 0";
                        IDataReader dr = comando.ExecuteReader();
                        dr.Close();

                        conexao.Close();

                        teste.ResultadoTeste = "OK";
                    }
                    catch (Exception ex)
                    {
                        // The connection string is appended in parentheses. It stays empty when
                        // ObterStringConexaoFirebird itself threw.
                        teste.ResultadoTeste = Util.GetExceptionDetails(ex, false) + " (" + stringConexao + ")";
                        conexao.Dispose();
                        conexao = new FirebirdSql.Data.FirebirdClient.FbConnection();
                    }
                }
            }

            // The rows raise no change notifications, so the grid must be refreshed to show the
            // new ResultadoTeste values.
            dataGridConexoes.Items.Refresh();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (erroInicializacao)
                Close();
        }
    }
}
