/*
 * Edits one quantity band of a fuel promotion: a fuel, a minimum and maximum quantity, and a
 * calculation factor. The factor's field depends on the promotion type. The caller calls
 * AcertarCamposTela and may set ItemAlteracao before showing the window. On load an existing band
 * fills the fields and its fuel is locked. Fuel search works against the fuels active at the
 * station, read once in the constructor. On OK the fields are validated, then either written back
 * into ItemAlteracao or copied into a new NovoItemPromocao, and the window closes with a true
 * result.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.UI
{
    public partial class ManutencaoFaixaPontuacao : BaseWindow
    {
        /// <summary>
        /// This is set only by AcertarCamposTela. Every value other than ValeBrinde takes the
        /// points-per-unit path for filling, validating and saving the factor.
        /// </summary>
        TiposValePromocao tipoPromocao;

        /// <summary>
        /// Contendo o novo ItemPromocao que será salvo
        /// </summary>
        public ItemPromocao NovoItemPromocao { get; set; }

        /// <summary>
        /// Contendo o ItemPromocao que será alterado
        /// Isso é atibuido caso seja passado ao carregar a tela
        /// </summary>
        public ItemPromocao ItemAlteracao { get; set; }

        /// <summary>
        /// Holds the last fuel chosen in the search field. When editing, it stays null until the
        /// user picks one, and validarDados then falls back to the edited item's fuel.
        /// </summary>
        Combustivel combustivel = null;
        /// <summary>
        /// A snapshot taken once. It feeds the selection grid and is the list a typed code is
        /// checked against.
        /// </summary>
        List<Combustivel> combustiveisVigenteNestePosto = null;

        public ManutencaoFaixaPontuacao()
        {
            InitializeComponent();

            telaManutencaoFaixaPontuacao.BarraBotoes.EventoOKClick += BarraBotoes_EventoOKClick;
            telaManutencaoFaixaPontuacao.BarraBotoes.EventoCancelarClick += BarraBotoes_EventoCancelarClick;

            telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.eventoPesquisaAcionada += CampoPesquisaCombustivel_eventoPesquisaAcionada;
            telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.eventoObjetoSelecionado += CampoPesquisaCombustivel_eventoObjetoSelecionado;

            // Typed codes are looked up through RecuperarPorId rather than through the active
            // list, which is why eventoObjetoSelecionado checks membership afterward.
            telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.MetodoPesquisa = Business.Combustivel.RecuperarPorId;
            telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.NomePropriedadeCodigo = "Id";
            telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.NomePropriedadeDescricao = "Descricao";
            telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.MensagemObjetoNaoEncontrado = "Combustível não encontrado.";

            // Carregar os combustíveis que tem vigencia no posto
            combustiveisVigenteNestePosto = Business.Combustivel.RecuperarCombustiveisVigentes();
        }

        /// <summary>
        /// Call this before the window loads, because BaseWindow_Loaded and the OK path read
        /// tipoPromocao to choose which factor field to use.
        /// </summary>
        public void AcertarCamposTela(TiposValePromocao _tipoPromocao)
        {
            tipoPromocao = _tipoPromocao;
            telaManutencaoFaixaPontuacao.AcertarCamposTela(_tipoPromocao);

            if (tipoPromocao == TiposValePromocao.ValeBrinde)
                headerTitulo.Header = "Faixa de Pontuação - Vale Brinde";
            else
                headerTitulo.Header = "Faixa de Pontuação - Vale Pontos";
        }

        #region combustivel - editando
        private void CampoPesquisaCombustivel_eventoObjetoSelecionado(object objetoSelecionado)
        {
            combustivel = (Combustivel)objetoSelecionado;

            if (combustivel != null)
            {
                // Matching is by Id, so a different instance of the same fuel still counts as
                // active. A null list makes every selection warn. The selection itself stays in
                // combustivel.
                if (combustiveisVigenteNestePosto == null || !combustiveisVigenteNestePosto.Select(c => c.Id).Contains(combustivel.Id))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse combustível não está vigente neste posto, ou seja, não está associado a nenhum dos bicos ativos", combustivel.Id, combustivel.Descricao), TiposMensagem.Aviso);
                    telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.SetFocus();
                }
            }
        }

        private void CampoPesquisaCombustivel_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando combustíveis");

            // When there are no active fuels, only a message is shown and ObjetoSelecionado is
            // left unset.
            if (Util.IsNullOrEmpty(combustiveisVigenteNestePosto))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum combustível vigente neste posto");
            }
            else
            {
                List<Data.Interfaces.ColunaGridSelecao> colunas = new List<Data.Interfaces.ColunaGridSelecao>();
                colunas.Clear();
                colunas.Add(new Data.Interfaces.ColunaGridSelecao("Id", "Código", 50, TiposCampoPesquisa.Numerico));
                colunas.Add(new Data.Interfaces.ColunaGridSelecao("Descricao", "Descrição", 250, TiposCampoPesquisa.Enumerado));

                Data.Interfaces.RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Combustíveis Vigentes", colunas, combustiveisVigenteNestePosto, "Selecione o combustível para essa faixa de pontuação");

                // Any answer other than Sim leaves the event args untouched, so no fuel gets
                // selected.
                if (retorno.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.ReceberDados)
                    return;

                // The chosen row is reloaded by its Id through the same lookup used for typed
                // codes, instead of handing over the grid's object.
                pesquisaEventArgs.ObjetoSelecionado = Business.Combustivel.RecuperarPorId((retorno.Conteudo as Combustivel).Id);
            }
        } 
        #endregion

        #region Barra Botões
        private void BarraBotoes_EventoCancelarClick()
        {
            // Cancel always ends with NovoItemPromocao null and a false result, so a caller
            // checking either one finds nothing to save.
            NovoItemPromocao = null;
            DialogResult = false;
        }

        private void BarraBotoes_EventoOKClick()
        {
            // validarDados has already shown its own warning, so a failure just keeps the dialog
            // open.
            if (!validarDados())
                return;

            // Editing changes the passed item in place, so the caller's reference sees the new
            // values. NovoItemPromocao is left as it was.
            if (ItemAlteracao != null)
            {
                // validarDados has already copied the item's fuel into combustivel when none was
                // picked, so the existing fuel is kept.
                ItemAlteracao.Combustivel = combustivel ?? ItemAlteracao.Combustivel;
                // The minimum quantity is stored in QtdReferencia.
                ItemAlteracao.QtdReferencia = telaManutencaoFaixaPontuacao.TextBoxQtdMinima.Text.ToDouble();
                ItemAlteracao.QtdMaxima = telaManutencaoFaixaPontuacao.TextBoxQtdMaxima.Text.ToDouble();
                if (tipoPromocao == TiposValePromocao.ValeBrinde)
                    ItemAlteracao.FatorCalculo = telaManutencaoFaixaPontuacao.TextBoxPercentualValeBrinde.Text.ToDouble();
                else
                    ItemAlteracao.FatorCalculo = telaManutencaoFaixaPontuacao.TextBoxPontosPorLTM3ValePontos.Text.ToDouble();
            }
            else
            {
                NovoItemPromocao = new ItemPromocao();

                NovoItemPromocao.Combustivel = combustivel;
                NovoItemPromocao.QtdReferencia = telaManutencaoFaixaPontuacao.TextBoxQtdMinima.Text.ToDouble();
                NovoItemPromocao.QtdMaxima = telaManutencaoFaixaPontuacao.TextBoxQtdMaxima.Text.ToDouble();
                if (tipoPromocao == TiposValePromocao.ValeBrinde)
                    NovoItemPromocao.FatorCalculo = telaManutencaoFaixaPontuacao.TextBoxPercentualValeBrinde.Text.ToDouble();
                else
                    NovoItemPromocao.FatorCalculo = telaManutencaoFaixaPontuacao.TextBoxPontosPorLTM3ValePontos.Text.ToDouble();
            }

            DialogResult = true;
        }

        private bool validarDados()
        {
            // When editing without a new search, this borrows the item's fuel so the fuel check
            // passes. For example, an item with fuel Id 3 and no pick validates as fuel 3.
            if (ItemAlteracao != null && combustivel == null)
                combustivel = ItemAlteracao.Combustivel;

            // Checks run in order and stop at the first failure, showing one warning. The fuel
            // must exist and have a positive Id.
            if (combustivel == null || !(combustivel.Id > 0))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione o combustível", TiposMensagem.Aviso);
                return false;
            }
            else if (telaManutencaoFaixaPontuacao.TextBoxQtdMinima.Text.ToDouble() <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha a quantidade mínima dessa faixa de pontuação", TiposMensagem.Aviso);
                return false;
            }
            else if (telaManutencaoFaixaPontuacao.TextBoxQtdMaxima.Text.ToDouble() <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha a quantidade máxima dessa faixa de pontuação", TiposMensagem.Aviso);
                return false;
            }
            else if (telaManutencaoFaixaPontuacao.TextBoxQtdMaxima.Text.ToDouble() < telaManutencaoFaixaPontuacao.TextBoxQtdMinima.Text.ToDouble())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A quantidade máxima deve ser maior que a mínima", TiposMensagem.Aviso);
                return false;
            }
            else
            {
                // Only the factor field for the current promotion type is checked. The other
                // field's content is never read.
                if (tipoPromocao == TiposValePromocao.ValeBrinde)
                {
                    if (telaManutencaoFaixaPontuacao.TextBoxPercentualValeBrinde.Text.ToDouble() <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha o percentual de cálculo de pontuação", TiposMensagem.Aviso);
                        return false;
                    }
                }
                else
                {
                    if (telaManutencaoFaixaPontuacao.TextBoxPontosPorLTM3ValePontos.Text.ToDouble() <= 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha o fator de conversão (quantidade de pontos equivalente a um LT/M3)", TiposMensagem.Aviso);
                        return false;
                    }
                }

                return true;
            }
        }
        #endregion

        private void BaseWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // An existing band fills the form and its fuel is locked. Quantities show three
            // decimals. The factor shows one decimal for gift promotions and two for points.
            if (ItemAlteracao != null)
            {
                telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.AtribuirObjeto(ItemAlteracao.Combustivel);
                telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.AlterarPermissaoAlteracao(false);

                telaManutencaoFaixaPontuacao.TextBoxQtdMinima.Text = ItemAlteracao.QtdReferencia.ToString("0.000");
                if (tipoPromocao == TiposValePromocao.ValeBrinde)
                    telaManutencaoFaixaPontuacao.TextBoxPercentualValeBrinde.Text = ItemAlteracao.FatorCalculo.ToString("0.0");
                else
                    telaManutencaoFaixaPontuacao.TextBoxPontosPorLTM3ValePontos.Text = ItemAlteracao.FatorCalculo.ToString("0.00");

                // A stored maximum of zero or less is shown as an empty field rather than 0.000.
                // For example, QtdMaxima 0 appears blank.
                if (ItemAlteracao.QtdMaxima <= 0)
                    telaManutencaoFaixaPontuacao.TextBoxQtdMaxima.Text = string.Empty;
                else
                    telaManutencaoFaixaPontuacao.TextBoxQtdMaxima.Text = ItemAlteracao.QtdMaxima.ToString("0.000");

                FocusHelper.Focus(telaManutencaoFaixaPontuacao.TextBoxQtdMinima);
            }
            else
                telaManutencaoFaixaPontuacao.CampoPesquisaCombustivel.SetFocus();
        }

        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Shortcut keys go to the button bar before the focused control sees them.
            telaManutencaoFaixaPontuacao.BarraBotoes.TratarTeclaAtalho(e);
        }
    }
}
