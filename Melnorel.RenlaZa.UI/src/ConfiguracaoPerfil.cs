/*
 * Tab of the main menu where the generic profiles (parameters) of this terminal are edited: a
 * grid lists each profile with its code, description and the value in force for the terminal
 * (the default value when the terminal has none); Gravar saves the values changed through
 * Perfil.GravarPerfilGenericoTerminal and raises EventoGravacaoPerfis, which the main menu uses
 * to report rejected parameters and reapply the profile-driven settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public class ConfiguracaoPerfil : UserControl
    {
        public delegate void DelegateGravacaoPerfis();
        public event DelegateGravacaoPerfis EventoGravacaoPerfis;

        private const string titulo = "Configuração de Perfil";
        private readonly DataGrid gridPerfis = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false };
        private List<LinhaPerfil> linhas;

        /// <summary>One profile of the grid with the value shown and the value it had when loaded.</summary>
        public class LinhaPerfil
        {
            public PerfilGenerico Perfil { get; set; }
            public string Codigo { get; set; }
            public string Descricao { get; set; }
            public string Valor { get; set; }
            public string ValorOriginal { get; set; }
        }

        public ConfiguracaoPerfil()
        {
            gridPerfis.Columns.Add(new DataGridTextColumn { Header = "Código", Binding = new Binding("Codigo"), IsReadOnly = true });
            gridPerfis.Columns.Add(new DataGridTextColumn { Header = "Descrição", Binding = new Binding("Descricao"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            gridPerfis.Columns.Add(new DataGridTextColumn { Header = "Valor", Binding = new Binding("Valor"), Width = 200 });

            Button botaoGravar = new Button { Content = "Gravar", Width = 90, Margin = new Thickness(4) };
            Button botaoFechar = new Button { Content = "Fechar", Width = 90, Margin = new Thickness(4) };
            botaoGravar.Click += (s, e) => gravar();
            botaoFechar.Click += (s, e) => UIFunctions.CloseTabItem(this);

            StackPanel botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            botoes.Children.Add(botaoGravar);
            botoes.Children.Add(botaoFechar);

            DockPanel painel = new DockPanel();
            DockPanel.SetDock(botoes, Dock.Bottom);
            painel.Children.Add(botoes);
            painel.Children.Add(gridPerfis);
            this.Content = new HeaderedContentControl { Header = titulo, Content = painel };

            carregar();
        }

        private void carregar()
        {
            linhas = Perfil.ObterListaPerfilGenerico(Sistema.NumeroTerminal)
                .Select(p =>
                {
                    ValorPerfil valor = p.Valores == null ? null : p.Valores.FirstOrDefault();
                    string conteudo = valor != null ? valor.Valor : p.ValorPadrao;
                    return new LinhaPerfil { Perfil = p, Codigo = Perfil.ObterCodigoUnicoPerfil(p), Descricao = p.Descricao, Valor = conteudo, ValorOriginal = conteudo };
                })
                .ToList();
            gridPerfis.ItemsSource = linhas;
        }

        private void gravar()
        {
            gridPerfis.CommitEdit(DataGridEditingUnit.Row, true);
            List<LinhaPerfil> alteradas = linhas.Where(l => l.Valor != l.ValorOriginal).ToList();

            if (alteradas.Count == 0)
            {
                MessageBox.Show("Nenhum valor foi alterado.", titulo, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (LinhaPerfil linha in alteradas)
            {
                Perfil.GravarPerfilGenericoTerminal(linha.Perfil, linha.Valor, Sistema.NumeroTerminal);
                linha.ValorOriginal = linha.Valor;
            }

            if (EventoGravacaoPerfis != null)
                EventoGravacaoPerfis();
        }
    }
}
