/*
 * Collects and validates the filter for a sales history search, exposing the chosen values through
 * public fields that the caller reads after the dialog returns true. The constructor wires the
 * OK/Cancel bar and the customer and seller search fields. The search handlers open a selection
 * list, and the selection handlers store the chosen object in ClienteSelecionado or
 * FuncionarioSelecionado. On load the period defaults to the last year. OK runs
 * ValidarEntradaDados before copying dates, texts and data source into the fields, so those fields
 * keep their defaults after a cancel.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;

namespace Melnorel.RenlaZa.UI
{
    public partial class FiltroHistoricoVendas : BaseWindow
    {
        /// <summary>
        /// Defaults to DateTime.MinValue; it holds a real date only after a valid OK, with the time
        /// part removed.
        /// </summary>
        public DateTime DataInicioPeriodo = new DateTime();
        public DateTime DataTerminoPeriodo = new DateTime();
        public String Placa;
        public String COO;
        public String NumDocPgto;
        /// <summary>
        /// Set by the search field's selection event, not on OK, so it reflects the last selection
        /// even when the dialog is cancelled.
        /// </summary>
        public Data.Cliente ClienteSelecionado = null;
        public Data.Funcionario FuncionarioSelecionado = null;
        //Indica se o usuario quer pesquisar o PF na base de dados local ou na WIN
        public Boolean PesquisaPFWin = false;

        // Construtor
        public FiltroHistoricoVendas()
            : base()
        {
            InitializeComponent();

            // Both handlers set DialogResult, which closes the window when it is shown modally; OK
            // does so only when validation passes.
            telaFiltroHistoricoVendas.BarraBotoesOkCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOkCancelar_eventoOKClick);
            telaFiltroHistoricoVendas.BarraBotoesOkCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOkCancelar_eventoCancelarClick);

            telaFiltroHistoricoVendas.CampoPesquisaCliente.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaCliente_eventoPesquisaAcionada);
            telaFiltroHistoricoVendas.CampoPesquisaCliente.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaCliente_eventoObjetoSelecionado);
            // The search field resolves a typed code through this method and is given Codigo and
            // Nome as the property names for code and description; the two events cover the list
            // search and the final selection.
            telaFiltroHistoricoVendas.CampoPesquisaCliente.MetodoPesquisa = Business.Cliente.RecuperarPorCodigo;
            telaFiltroHistoricoVendas.CampoPesquisaCliente.NomePropriedadeCodigo = "Codigo";
            telaFiltroHistoricoVendas.CampoPesquisaCliente.NomePropriedadeDescricao = "Nome";
            telaFiltroHistoricoVendas.CampoPesquisaCliente.MensagemObjetoNaoEncontrado = "Cliente não encontrado.";

            telaFiltroHistoricoVendas.CampoPesquisaVendedor.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaVendedor_eventoPesquisaAcionada);
            telaFiltroHistoricoVendas.CampoPesquisaVendedor.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaVendedor_eventoObjetoSelecionado);
            telaFiltroHistoricoVendas.CampoPesquisaVendedor.MetodoPesquisa = Business.Funcionario.RecuperarPorCodigo;
            telaFiltroHistoricoVendas.CampoPesquisaVendedor.NomePropriedadeCodigo = "Codigo";
            telaFiltroHistoricoVendas.CampoPesquisaVendedor.NomePropriedadeDescricao = "Nome";
            telaFiltroHistoricoVendas.CampoPesquisaVendedor.MensagemObjetoNaoEncontrado = "Funcionário não encontrado.";
        }


        #region Eventos e métodos

        private void BarraBotoesOkCancelar_eventoCancelarClick()
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Shows a message for the first rule broken and returns false. The rules are: both dates
        /// set and not MinValue, start not after end, and a period over three days only when at
        /// least one other criterion is given.
        /// </summary>
        private bool ValidarEntradaDados()
        {
            TimeSpan diferencaDatas;
            if (telaFiltroHistoricoVendas.DatePickerDataInicioMovimento.SelectedDate == null || (DateTime)telaFiltroHistoricoVendas.DatePickerDataInicioMovimento.SelectedDate == DateTime.MinValue)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data inicial deve ser preenchida corretamente");
                return false;
            }
            else if (telaFiltroHistoricoVendas.DatePickerDataTerminoMovimento.SelectedDate == null || (DateTime)telaFiltroHistoricoVendas.DatePickerDataTerminoMovimento.SelectedDate == DateTime.MinValue)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data final deve ser preenchido corretamente");
                return false;
            }
            else if ((DateTime)telaFiltroHistoricoVendas.DatePickerDataInicioMovimento.SelectedDate > (DateTime)telaFiltroHistoricoVendas.DatePickerDataTerminoMovimento.SelectedDate)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data final deve ser maior ou igual à data inicial");
                return false;
            }
            else
            {
                // Whole days between the pickers: starting on the 1st and ending on the 5th gives
                // 4, which is refused when no customer, seller, plate, receipt or payment document
                // is given; ending on the 4th gives 3 and passes. The default one-year period from
                // the Loaded handler therefore needs some other criterion.
                diferencaDatas = (DateTime)telaFiltroHistoricoVendas.DatePickerDataTerminoMovimento.SelectedDate - (DateTime)telaFiltroHistoricoVendas.DatePickerDataInicioMovimento.SelectedDate;
                // The plate is trimmed before hyphens are removed, so a value made only of hyphens
                // counts as empty.
                if (ClienteSelecionado == null && FuncionarioSelecionado == null && telaFiltroHistoricoVendas.TextBoxPlaca.Text.Trim().Replace("-", string.Empty).IsNullOrEmpty() && telaFiltroHistoricoVendas.TextBoxNumeroCOO.Text.IsNullOrEmpty() && telaFiltroHistoricoVendas.TextBoxNumeroDocPgto.Text.IsNullOrTrimEmpty() && diferencaDatas.Days > 3)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa consulta é muito abrangente e pode levar muito tempo para ser processada.\r\nPor favor, defina critérios mais específicos.");
                    return false;
                }
            }
            return true;
        }

        private void BarraBotoesOkCancelar_eventoOKClick()
        {
            if (!ValidarEntradaDados())
            {
                return;
            }
            else
            {
                // .Date drops the time of day, which the Loaded defaults carry over from
                // DateTime.Now.
                DataInicioPeriodo = ((DateTime)telaFiltroHistoricoVendas.DatePickerDataInicioMovimento.SelectedDate).Date;
                DataTerminoPeriodo = ((DateTime)telaFiltroHistoricoVendas.DatePickerDataTerminoMovimento.SelectedDate).Date;

                // Texts are copied as typed, without the trimming or hyphen removal used in
                // validation.
                Placa = telaFiltroHistoricoVendas.TextBoxPlaca.Text;
                COO = telaFiltroHistoricoVendas.TextBoxNumeroCOO.Text;
                NumDocPgto = telaFiltroHistoricoVendas.TextBoxNumeroDocPgto.Text;
                // Only the second entry selects the WIN source; any other index, including -1 for
                // no selection, keeps the local search.
                PesquisaPFWin = telaFiltroHistoricoVendas.ComboBoxOrigemDados.SelectedIndex == 1;

                this.DialogResult = true;
            }
        }

        private void CampoPesquisaVendedor_eventoObjetoSelecionado(Object objetoSelecionado)
        {
            FuncionarioSelecionado = (Data.Funcionario)objetoSelecionado;
        }

        /// <summary>
        /// Lists all employees from RecuperarLista in a search grid and hands the chosen one back
        /// through pesquisaEventArgs.
        /// </summary>
        private void CampoPesquisaVendedor_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando funcionários");
            List<Data.Funcionario> funcionarios = Business.Funcionario.RecuperarLista();
            // With no employees, the whole filter dialog is closed as cancelled, not just the
            // search.
            if (funcionarios.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem funcionários ativos.");
                this.DialogResult = false;
                this.Close();
            }
            else
            {
                List<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();
                colunas.Add(new ColunaResultadoPesquisa("Codigo", "Código", 45, TiposCampoPesquisa.CodigoInterno));
                colunas.Add(new ColunaResultadoPesquisa("Nome", "Nome", 300, TiposCampoPesquisa.Texto));
                Pesquisa pesquisa = new Pesquisa("Atendente", colunas, funcionarios);
                if (pesquisa.Executar())
                {
                    pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
                }
            }
        }

        private void CampoPesquisaCliente_eventoObjetoSelecionado(Object objetoSelecionado)
        {
            ClienteSelecionado = (Data.Cliente)objetoSelecionado;
        }

        /// <summary>
        /// Loads customers with RecuperarTodos using the configured search parameters, shows them
        /// in a grid, and passes back the chosen customer reloaded by Id.
        /// </summary>
        private void CampoPesquisaCliente_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando clientes");

            bool erroBD;
            string termoPesquisado;
            List<Data.Cliente> clientes = Business.Cliente.RecuperarTodos(CacheDados.IDsParametrosClientePesquisa, true, out erroBD, out termoPesquisado);
            // On a database error it returns here without a message of its own and sets no
            // selection.
            if (erroBD)
            {
                return;
            }

            if (clientes.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
            }
            else
            {
                List<ColunaGridSelecao> Colunas = new List<ColunaGridSelecao>();
                Colunas.Clear();
                Colunas.Add(new ColunaGridSelecao("Codigo", "Código", 50, TiposCampoPesquisa.CodigoInterno, 0));
                Colunas.Add(new ColunaGridSelecao("Nome", "Nome", 250, TiposCampoPesquisa.Texto, 0));
                Colunas.Add(new ColunaGridSelecao("EnderecoPrincipal.Cidade.Nome", "Cidade", 150, TiposCampoPesquisa.Texto, 0));
                Colunas.Add(new ColunaGridSelecao("EnderecoPrincipal.Cidade.UF", "UF", 23, TiposCampoPesquisa.Texto, 0));
                Colunas.Add(new ColunaGridSelecao("Prazo.Descricao", "Prazo", 150, TiposCampoPesquisa.Texto, 0));
                Colunas.Add(new ColunaGridSelecao("ValorMenorLimiteCredito", "Limite", 70, TiposCampoPesquisa.Moeda, 2));

                // The caption names the search term only when RecuperarTodos reported one.
                string textoResultado = termoPesquisado.IsNullOrTrimEmpty() ? string.Empty : "Clientes encontrados (pesquisa pelo termo '" + termoPesquisado + "')";

                RetornoComunicacaoUsuario Retorno = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Clientes", Colunas, clientes, textoResultado, 1, false, null, true, "dataGridRowStyleClientes");
                if (Retorno.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.ReceberDados)
                    return;

                // The grid row is reloaded by Id, so the field receives the object returned by
                // RecuperarPorId rather than the grid row itself.
                pesquisaEventArgs.ObjetoSelecionado = Business.Cliente.RecuperarPorId((Retorno.Conteudo as Pessoa).Id);
            }
        }

        #endregion

        /// <summary>
        /// Focus moves to the start date, and the pickers default to one year back through now,
        /// including the current time of day.
        /// </summary>
        private void BaseWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            FocusHelper.Focus(telaFiltroHistoricoVendas.DatePickerDataInicioMovimento);
            telaFiltroHistoricoVendas.DatePickerDataInicioMovimento.SelectedDate = DateTime.Now.AddYears(-1);
            telaFiltroHistoricoVendas.DatePickerDataTerminoMovimento.SelectedDate = DateTime.Now;
        }

        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key presses go to the button bar's shortcut handling before the focused control sees
            // them, since PreviewKeyDown tunnels down from the window.
            telaFiltroHistoricoVendas.BarraBotoesOkCancelar.TratarTeclaAtalho(e);
        }
    }
}
