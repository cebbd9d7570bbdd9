using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Transform;


namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaListaControleCancela.xaml
    /// </summary>
    public partial class TelaListaControleCancela : UserControl
    {
        /// <summary>
        /// Evento que ocorre quando uma opção é selecionada
        /// </summary>
        public event EventoOpcaoSelecionada OpcaoSelecionada;
        /// <summary>
        /// Evento que informa o IP da cancela
        /// </summary>
        public event EventoIpCancela IpCancela;
        /// <summary>
        /// indiceOpcao is 1 when any barrier is clicked, whatever its position, and -1 for both OK
        /// and Cancel.
        /// </summary>
        public delegate void EventoOpcaoSelecionada(int indiceOpcao);
        public delegate void EventoIpCancela(string ipCancela);

        /// <summary>
        /// Construtor genérico da classe
        /// </summary>
        public TelaListaControleCancela()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Carrega as cancelas e botões de opção para a tela
        /// </summary>
        public void CarregarOpcoes()
        {
            // On any failure the error is logged only when GerarLogsAdicionais is set, a message
            // is shown, and buttons already added stay on screen.
            try
            {
                // set query
                string teste = "SELECT " +
                                    "(SELECT PV.VALOR FROM PERFIL_VALOR PV WHERE PV.PDV_ID=P.PDV_ID AND PV.PERFIL_LOGICO_ID=459) AS ValorPadrao, " +
                                    "(SELECT PV.VALOR FROM PERFIL_VALOR PV WHERE PV.PDV_ID=P.PDV_ID AND PV.PERFIL_LOGICO_ID=457) AS Descricao " +
                                "FROM PDV P " +
                                "WHERE EXISTS (SELECT 0 FROM PERFIL_VALOR PV WHERE PV.PDV_ID = P.PDV_ID AND PV.PERFIL_LOGICO_ID IN (459,457)) AND P.SN_ATIVO=1";

                // query
                var query = Sistema.Sessao.CreateSQLQuery(teste);
                // execute and return results
                var results = query.List();

                // gera os botoes
                if (results != null)
                {
                    // Each row is object[] in select order: index 0 (ValorPadrao) becomes
                    // IpCancela and index 1 (Descricao) becomes the label. EXISTS accepts a PDV
                    // that has only one of the two values, so either column may come back null.
                    foreach (object[] linha in results)
                    {
                        // Rows missing either value are skipped, so only barriers that have both
                        // an address and a name get a button.
                        if ((linha == null) || (linha.Length != 2) || ((linha[0] == null) || (linha[1] == null)))
                            continue;

                        ControleCancela botaoCancela = new ControleCancela();
                        botaoCancela.Margin = new Thickness(10, 10, 10, 10);
                        botaoCancela.Click += controleCancela_ClickAsync;
                        botaoCancela.nomeCancela.Text = linha[1].ToString();
                        botaoCancela.IpCancela = linha[0].ToString();
                        
                        // Buttons are appended and the panel is never cleared here, so loading
                        // twice shows every barrier twice.
                        listBoxBotoes.Children.Add(botaoCancela);
                    }
                }
            }
            catch (Exception ex)
            {
                // mostra o erro
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.TipoConsole, "Problema encontrado ao exibir as cancelas. Erro: " + Util.GetExceptionDetails(ex));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um problema ao exibir as cancelas. Se persistir entre em contato com suporte Posto Fácil.", TiposMensagem.Erro);
            }
        }


        /// <summary>
        /// Evento disparado quando usuário clica em alguma cancela
        /// </summary>
        /// <param name="sender">Origem do evento</param>
        /// <param name="e">Parâmetros atrelados ao evento</param>
        private void controleCancela_ClickAsync(object sender, RoutedEventArgs e)
        {
            // OpcaoSelecionada fires before IpCancela, so its listeners run before the address is
            // known.
            this.OpcaoSelecionada(1);

            ControleCancela clicado = sender as ControleCancela;

            // IpCancela is only raised when the sender is a ControleCancela with a non-null
            // address.
            if (clicado != null && clicado.IpCancela != null)
                this.IpCancela(clicado.IpCancela); 
        }

        /// <summary>
        /// Evento disparado quando o usuário clica em OK
        /// </summary>
        private void barraBotoes_eventoOKClick()
        {
            // OK reports -1, the same as Cancel, so listeners cannot tell the two apart.
            this.OpcaoSelecionada(-1);
        }

        /// <summary>
        /// Evento disparado quando o usuário clica em cancelar
        /// </summary>
        private void barraBotoes_eventoCancelarClick()
        {
            this.OpcaoSelecionada(-1);
        }

        /// <summary>
        /// Simula o acionamento do botão OK
        /// </summary>
        public void acionarBotaoOK()
        {
            // Calls the handler directly, without going through BotoesOKCancelar.
            this.barraBotoes_eventoOKClick();
        }

        /// <summary>
        /// Simula o acionamento do botão Cancelar
        /// </summary>
        public void acionarBotaoCancelar()
        {
            this.barraBotoes_eventoCancelarClick();
        }
    }
}
