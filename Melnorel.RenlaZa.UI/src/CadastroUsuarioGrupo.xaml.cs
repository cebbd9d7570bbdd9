/*
 * Provides the user and group registration screen: one control, set up by Tipo, lets the operator
 * search for a user or group, edit its access permissions, restrictions, group memberships and
 * (for users) allowed payment methods, and then save or delete it. The constructor builds the
 * permission, restriction and effective-permission trees, plus the group list, into four
 * hashtables once. Each load or save after that only changes check states on those same view
 * models. Searching loads the entity into the usuario or grupo field and switches the embedded
 * telaCadastroUsuario into edit mode. Saving, deleting and closing send it back to search mode and
 * clear every field.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Iesi.Collections.Generic;
using Usuario = Melnorel.RenlaZa.Data.Usuario;
using FormaPagamento = Melnorel.RenlaZa.Data.FormaPagamento;

namespace Melnorel.RenlaZa.UI
{
  /// <summary>
  /// Interaction logic for CadastroUsuarioGrupo.xaml
  /// </summary>
  public partial class CadastroUsuarioGrupo : UserControl
  {
    /// <summary>
    /// Chosen once in the constructor; it decides which header, screen mode, search, validation and
    /// save path are used for the whole life of the control.
    /// </summary>
    public enum Tipo
    {
      Usuario,
      Grupo
    };

    public delegate void DelegateGravacaoPermissoes();
    /// <summary>
    /// Raised after a successful save so that other screens can react to the changed permissions.
    /// </summary>
    public event DelegateGravacaoPermissoes EventoGravacaoPermissoes;

    /// <summary>
    /// Taken from the cache when the field is set; each tree loader asks it for the screen element
    /// of every permission code, so permissions with no visible menu element never appear.
    /// </summary>
    private MenuPrincipal menuPrincipal = (MenuPrincipal)CacheDados.InstanciaMenuPrincipal;

    private CadastroUsuarioGrupo.Tipo tipo;
    /// <summary>
    /// Only one of usuario and grupo is used, depending on tipo; Incluir_Executed sets the unused
    /// one to null.
    /// </summary>
    private Usuario usuario;
    private Grupo grupo;
    /// <summary>
    /// Keyed by permission code, holding the PermissaoAcessoViewModel shown in the permissions
    /// tree; the restriction and effective hashtables below use the same key but hold separate
    /// view-model instances, so each tree keeps its own check state.
    /// </summary>
    private Hashtable hashPermissoes;
    private Hashtable hashRestricoes;
    /// <summary>
    /// Keyed by Grupo.Id, holding a GrupoViewModel per group.
    /// </summary>
    private Hashtable hashGrupos;
    private Hashtable hashEfetiva;
    private List<PermissaoUsuarioOperacao> formasPgtoPermitidasUsuario;
    private RoutedCommand commandIncluir;
    private RoutedCommand commandExcluir;
    private RoutedCommand commandGravar;
    private RoutedCommand commandCancelar;
    private RoutedCommand commandFechar;

    /// <summary>
    /// Binds F6 to include, F7 to delete, F4 to save and Escape to close; cancel gets no key here
    /// and is reached through UserControl_PreviewKeyDown instead. The trees are loaded before
    /// ModoPesquisa so the screen opens in search mode with all options present.
    /// </summary>
    public CadastroUsuarioGrupo(Tipo tipo)
    {
      InitializeComponent();

      commandIncluir = new RoutedCommand();
      CommandBindings.Add(
        new CommandBinding(commandIncluir, Incluir_Executed, CommandBinding_CanExecute));
      InputBindings.Add(new InputBinding(commandIncluir, new KeyGesture(Key.F6)));

      commandExcluir = new RoutedCommand();
      CommandBindings.Add(
          new CommandBinding(commandExcluir, Excluir_Executed, CommandBinding_CanExecute));
      InputBindings.Add(new InputBinding(commandExcluir, new KeyGesture(Key.F7)));

      commandGravar = new RoutedCommand();
      CommandBindings.Add(
          new CommandBinding(commandGravar, Gravar_Executed, CommandBinding_CanExecute));
      InputBindings.Add(new InputBinding(commandGravar, new KeyGesture(Key.F4)));

      commandCancelar = new RoutedCommand();
      CommandBindings.Add(
          new CommandBinding(commandCancelar, Cancelar_Executed, CommandBinding_CanExecute));

      commandFechar = new RoutedCommand();
      CommandBindings.Add(
        new CommandBinding(commandFechar, Fechar_Executed, CommandBinding_CanExecute));
      InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));

      this.tipo = tipo;

      if (this.tipo == Tipo.Grupo)
      {
        headerTitulo.Header = "Cadastro de Grupos";
        telaCadastroUsuario.ModoGrupo();
      }
      else
      {
        headerTitulo.Header = "Cadastro de Usuários";
        telaCadastroUsuario.ModoUsuario();
      }

      // Limits the login or group name typed in the search box to 15 characters.
      telaCadastroUsuario.SearchTextBox.TextBox.MaxLength = 15;
      telaCadastroUsuario.SearchTextBox.Search += new RoutedEventHandler(SearchTextBox_Search);
      telaCadastroUsuario.CampoAlterado += new RoutedEventHandler(telaCadastroUsuario_CampoAlterado);
      telaCadastroUsuario.TabEfetivoSelected += new RoutedEventHandler(telaCadastroUsuario_TabEfetivoSelected);

      carregarPermissoes();
      carregarGrupos();
      carregarRestricoes();
      carregarEfetivo();
      // The payment-method tab only gets options on the user screen; the group screen never fills
      // it.
      if (this.tipo == Tipo.Usuario)
        carregarFormasPagamento();

      telaCadastroUsuario.ModoPesquisa();
    }

    /// <summary>
    /// If the cached default payment methods are empty, asks the business layer to define them
    /// once; if they are still empty the tab is left without options.
    /// </summary>
    private void carregarFormasPagamento()
    {
      if (Util.IsNullOrEmpty(CacheDados.FormasPagamentoPadrao))
      {
        Business.FormaPagamento.DefinirFormasPagamentoPadrao();
        if (Util.IsNullOrEmpty(CacheDados.FormasPagamentoPadrao))
          return;
      }

      telaCadastroUsuario.CriarOpcoesTabFormasPagamento(CacheDados.FormasPagamentoPadrao);
    }

    /// <summary>
    /// Checks each payment-method box whose FormaPagamentoPadrao.Classe, as an int, equals the
    /// IdentificadorOperacao of one of the user's permitted operations. If no defaults can be
    /// defined, the list is reset to empty and the boxes keep their current state.
    /// </summary>
    private void preencherPermissoesFormasPagamento(Usuario usuario)
    {
      formasPgtoPermitidasUsuario = new List<PermissaoUsuarioOperacao>();
      if (Util.IsNullOrEmpty(CacheDados.FormasPagamentoPadrao))
      {
        Business.FormaPagamento.DefinirFormasPagamentoPadrao();
        if(Util.IsNullOrEmpty(CacheDados.FormasPagamentoPadrao))
          return;
      }

      formasPgtoPermitidasUsuario = Business.Usuario.RecuperarFormasPagamentoPermitidas(usuario);

      foreach (CheckBox chk in telaCadastroUsuario.ListBoxFormasPagamento.Items)
      {
        chk.IsChecked =
        formasPgtoPermitidasUsuario.Any(x => (int)x.IdentificadorOperacao == (int)(chk.Tag as FormaPagamentoPadrao).Classe);
      }
    }

    /// <summary>
    /// Checks each tree item whose code appears in listaPermissoes and unchecks all others, so
    /// items left from the previous record are cleared.
    /// </summary>
    private void preencherPermissoes(IList<PermissaoAcesso> listaPermissoes)
    {
      foreach (PermissaoAcessoViewModel item in hashPermissoes.Values.Cast<PermissaoAcessoViewModel>().OrderBy(p => string.Join(".", p.PermissaoAcesso.Codigo.Split('.').Select(c => c.ToInt32().ToString("00000000")).ToArray())))
      {
        item.IsChecked = listaPermissoes.Where(i => i.Codigo == item.PermissaoAcesso.Codigo).Count() > 0;
      }
    }

    /// <summary>
    /// Builds the permissions tree from every permission, sorted by a key that pads each
    /// dot-separated segment, after ToInt32, to eight digits; for numeric segments "1.2" and "1.10"
    /// give "00000001.00000002" and "00000001.00000010", so ordering is numeric and a parent always
    /// sorts before its children.
    /// </summary>
    private void carregarPermissoes()
    {
      List<PermissaoAcessoViewModel> lista = new List<PermissaoAcessoViewModel>();
      hashPermissoes = new Hashtable();
      IOrderedEnumerable<PermissaoAcesso> permissoes = 
        Seguranca.ObterPermissoes().OrderBy(p => string.Join(".", p.Codigo.Split('.').Select(c => c.ToInt32().ToString("00000000")).ToArray()));
      foreach (PermissaoAcesso permissao in permissoes)
      {
        // Permissions with no menu element, or whose element is collapsed, are skipped; their
        // children then find no parent in the hashtable and are dropped too.
        var menuItem = menuPrincipal.EncontrarElementoTela(permissao.Codigo);
        if (menuItem == null)
          continue;
        if (menuItem.Visibility == Visibility.Collapsed)
          continue;

        // The parent code is the code without its last segment, e.g. "3.4.1" gives "3.4"; a
        // single-segment code keeps an empty parent and becomes a root.
        string codigoPai = string.Empty;
        string[] partes = permissao.Codigo.Split('.');
        if (partes.Length > 1)
          codigoPai = string.Join(".", partes, 0, partes.Length - 1);

        // Hashtable.Add throws on a duplicate key, so two permissions with the same code would
        // stop the constructor.
        hashPermissoes.Add(permissao.Codigo, null);
        var z = new PermissaoAcessoViewModel(permissao);
        hashPermissoes[permissao.Codigo] = z;
        // Because of the sort, a visible parent is always already in the hashtable when its child
        // arrives; a child whose parent is missing is added only if it is a root.
        if (hashPermissoes.ContainsKey(codigoPai))
        {
          var pai = (PermissaoAcessoViewModel)hashPermissoes[codigoPai];
          pai.AddChild(z);
        }
        else
          if (Util.IsNullOrEmpty(codigoPai))
            lista.Add(z);
      }

      telaCadastroUsuario.TreeViewPermissoes.ItemsSource = lista;
    }

    /// <summary>
    /// Sets restriction check states the same way preencherPermissoes does for permissions.
    /// </summary>
    private void preencherRestricoes(IList<PermissaoAcesso> listaRestricoes)
    {
      // Carregando permissões
      foreach (PermissaoAcessoViewModel item in hashRestricoes.Values.Cast<PermissaoAcessoViewModel>().OrderBy(p => string.Join(".", p.PermissaoAcesso.Codigo.Split('.').Select(c => c.ToInt32().ToString("00000000")).ToArray())))
      {
        item.IsChecked = listaRestricoes.Where(i => i.Codigo == item.PermissaoAcesso.Codigo).Count() > 0;
      }
    }

    /// <summary>
    /// Builds an independent copy of the permissions tree for the restrictions tab, using the same
    /// filtering, parent and sort rules as carregarPermissoes.
    /// </summary>
    private void carregarRestricoes()
    {
      List<PermissaoAcessoViewModel> lista = new List<PermissaoAcessoViewModel>();
      hashRestricoes = new Hashtable();
      IOrderedEnumerable<PermissaoAcesso> listaPermissoes = 
        Seguranca.ObterPermissoes().OrderBy(p => string.Join(".", p.Codigo.Split('.').Select(c => c.ToInt32().ToString("00000000")).ToArray()));
      foreach (PermissaoAcesso permissao in listaPermissoes)
      {
        var menuItem = menuPrincipal.EncontrarElementoTela(permissao.Codigo);
        if (menuItem == null)
          continue;
        if (menuItem.Visibility == Visibility.Collapsed)
          continue;

        string codigoPai = string.Empty;
        string[] partes = permissao.Codigo.Split('.');
        if (partes.Length > 1)
          codigoPai = string.Join(".", partes, 0, partes.Length - 1);

        hashRestricoes.Add(permissao.Codigo, null);
        var z = new PermissaoAcessoViewModel(permissao);
        hashRestricoes[permissao.Codigo] = z;
        if (hashRestricoes.ContainsKey(codigoPai))
        {
          var pai = (PermissaoAcessoViewModel)hashRestricoes[codigoPai];
          pai.AddChild(z);
        }
        else
          if (Util.IsNullOrEmpty(codigoPai))
            lista.Add(z);
      }

      telaCadastroUsuario.TreeViewRestricoes.ItemsSource = lista;
    }

    /// <summary>
    /// Builds a third copy of the tree for the effective tab; its check states are only ever set by
    /// telaCadastroUsuario_TabEfetivoSelected.
    /// </summary>
    private void carregarEfetivo()
    {
      List<PermissaoAcessoViewModel> lista = new List<PermissaoAcessoViewModel>();
      hashEfetiva = new Hashtable();
      IOrderedEnumerable<PermissaoAcesso> listaPermissoes = 
        Seguranca.ObterPermissoes().OrderBy(p => string.Join(".", p.Codigo.Split('.').Select(c => c.ToInt32().ToString("00000000")).ToArray()));
      foreach (PermissaoAcesso permissao in listaPermissoes)
      {
        var menuItem = menuPrincipal.EncontrarElementoTela(permissao.Codigo);
        if (menuItem == null)
          continue;
        if (menuItem.Visibility == Visibility.Collapsed)
          continue;

        string codigoPai = string.Empty;
        string[] partes = permissao.Codigo.Split('.');
        if (partes.Length > 1)
          codigoPai = string.Join(".", partes, 0, partes.Length - 1);


        hashEfetiva.Add(permissao.Codigo, null);
        var z = new PermissaoAcessoViewModel(permissao);
        hashEfetiva[permissao.Codigo] = z;
        if (hashEfetiva.ContainsKey(codigoPai))
        {
          var pai = (PermissaoAcessoViewModel)hashEfetiva[codigoPai];
          pai.AddChild(z);
        }
        else
          if (Util.IsNullOrEmpty(codigoPai))
            lista.Add(z);
      }

      telaCadastroUsuario.TreeViewEfetivo.ItemsSource = lista;
    }

    /// <summary>
    /// Loads every group as a GrupoViewModel keyed by Id; a duplicate Id would make Hashtable.Add
    /// throw. The list shows the hashtable's values, whose order is whatever the hashtable gives.
    /// </summary>
    private void carregarGrupos()
    {
      hashGrupos = new Hashtable();
      IList<Grupo> listaGrupos = Seguranca.ObterGrupos();
      foreach (Grupo grupo in listaGrupos)
        hashGrupos.Add(grupo.Id, new GrupoViewModel(grupo));

      telaCadastroUsuario.ListGrupos.ItemsSource = hashGrupos.Values;
    }

    /// <summary>
    /// Shows the group's name and permissions, then clears the changed flag that filling the fields
    /// may have set.
    /// </summary>
    private void carregarGrupo()
    {
      telaCadastroUsuario.SearchTextBox.Text = grupo.Nome;
      preencherPermissoes(grupo.Permissoes.ToList());

      telaCadastroUsuario.Alterado = false;
    }

    private void preencherGrupos(IList<Grupo> listaGrupos)
    {
      foreach (GrupoViewModel item in hashGrupos.Values)
      {
        item.IsChecked = listaGrupos.Where(i => i.Id == item.Grupo.Id).Count() > 0;
      }
    }

    /// <summary>
    /// Rebuilds the group's permission set from the tree, counting only items whose IsChecked is
    /// true (an indeterminate null counts as unchecked here). An Id of 0 means the group was
    /// created by Incluir_Executed and is inserted; any other Id is updated.
    /// </summary>
    private void gravarGrupo()
    {
      grupo.Nome = telaCadastroUsuario.SearchTextBox.Text;
      grupo.Permissoes = new OrderedSet<PermissaoAcesso>();
      grupo.Permissoes.AddAll(hashPermissoes.Values.Cast<PermissaoAcessoViewModel>()
        .Where(p => p.IsChecked.GetValueOrDefault())
        .Select(p => p.PermissaoAcesso)
        .ToList());
      if (grupo.Id == 0)
        Business.Usuario.IncluirGrupo(grupo);
      else
        Business.Usuario.AlterarGrupo(grupo);
    }

    /// <summary>
    /// Fills the password and its confirmation with the decrypted stored password, so saving
    /// without touching them writes back the same password. Changed is reset last, after all the
    /// fill steps.
    /// </summary>
    private void carregarUsuario()
    {
      telaCadastroUsuario.SearchTextBox.Text = usuario.Login;
      telaCadastroUsuario.PasswordSenha.Password = Sistema.DescriptografarSenha(usuario.Senha);
      telaCadastroUsuario.PasswordConfirmacaoSenha.Password = telaCadastroUsuario.PasswordSenha.Password;
      telaCadastroUsuario.Papel = usuario.Papel;
      preencherPermissoes(usuario.Permissoes.ToList());
      preencherRestricoes(usuario.Restricoes.ToList());
      preencherGrupos(usuario.Grupos.ToList());
      preencherPermissoesFormasPagamento(usuario);

      telaCadastroUsuario.Alterado = false;
    }

    /// <summary>
    /// Unlike gravarGrupo, these filters use IsChecked ?? true, so an indeterminate (null)
    /// permission, group or restriction is saved as selected.
    /// </summary>
    private void gravarUsuario()
    {
      usuario.Login = telaCadastroUsuario.SearchTextBox.Text;
      usuario.Senha = Sistema.CriptografarSenha( telaCadastroUsuario.PasswordSenha.Password );
      usuario.Papel = telaCadastroUsuario.Papel;
      usuario.Permissoes = new OrderedSet<PermissaoAcesso>();
      usuario.Permissoes.AddAll(hashPermissoes.Values.Cast<PermissaoAcessoViewModel>()
        .Where(p => p.IsChecked ?? true)
        .Select(p => p.PermissaoAcesso)
        .ToList());
      usuario.Grupos = new OrderedSet<Grupo>();
      usuario.Grupos.AddAll(hashGrupos.Values.Cast<GrupoViewModel>()
        .Where(p => p.IsChecked ?? true)
        .Select(p => p.Grupo)
        .ToList());
      usuario.Restricoes = new OrderedSet<PermissaoAcesso>();
      usuario.Restricoes.AddAll(hashRestricoes.Values.Cast<PermissaoAcessoViewModel>()
        .Where(p => p.IsChecked ?? true)
        .Select(p => p.PermissaoAcesso)
        .ToList());

      // Collects the checked payment-method boxes; their FormaPagamentoPadrao tags go to the
      // business layer along with the user.
      List<FormaPagamentoPadrao> lst = new List<FormaPagamentoPadrao>();
      foreach (CheckBox c in telaCadastroUsuario.ListBoxFormasPagamento.Items)
      {
        if (c.IsChecked.GetValueOrDefault())
          lst.Add(c.Tag as FormaPagamentoPadrao);
      }
      // Id 0 marks a user created by Incluir_Executed.
      if (usuario.Id == 0)
        Business.Usuario.Incluir(usuario, lst);
      else
        Business.Usuario.Alterar(usuario, lst);
    }

    /// <summary>
    /// Resets every field for a new or empty record; the caller decides whether the search text
    /// stays, and Incluir_Executed keeps it so the typed login or name is preserved.
    /// </summary>
    private void limparCampos(bool limparSearchTextBox)
    {
      if (limparSearchTextBox)
        telaCadastroUsuario.SearchTextBox.Text = string.Empty;
      telaCadastroUsuario.PasswordSenha.Password = string.Empty;
      telaCadastroUsuario.PasswordConfirmacaoSenha.Password = string.Empty;
      telaCadastroUsuario.Papel = string.Empty;
      foreach (PermissaoAcessoViewModel item in hashPermissoes.Values)
        item.IsChecked = false;
      foreach (GrupoViewModel grupo in hashGrupos.Values)
        grupo.IsChecked = false;
      foreach (PermissaoAcessoViewModel item in hashRestricoes.Values)
        item.IsChecked = false;
      // Payment-method boxes are reset to checked, so a new user starts with every method allowed.
      foreach (CheckBox item in telaCadastroUsuario.ListBoxFormasPagamento.Items)
        item.IsChecked = true;

      telaCadastroUsuario.Alterado = false;
    }

    private void telaCadastroUsuario_CampoAlterado(object sender, RoutedEventArgs e)
    {
    }
    /// <summary>
    /// Searches by the typed text; pesquisa stays null when nothing is found or, for users, when
    /// building the columns throws, which is written to the console. Executar returns true when the
    /// operator picks a row. The entity is then reloaded by Id through the business layer before it
    /// is shown.
    /// </summary>
    private void SearchTextBox_Search(object sender, RoutedEventArgs e)
    {
      Pesquisa pesquisa = null;
      string texto = telaCadastroUsuario.SearchTextBox.Text;
      IList < ColunaResultadoPesquisa > colunas = new List<ColunaResultadoPesquisa>();

      if (tipo == Tipo.Usuario)
      {
        List<Usuario> usuarios = new List<Usuario>();
        usuarios.AddRange(Business.Usuario.RecuperarUsuariosPorLogin(texto).ToList());
        if (!Util.IsNullOrEmpty(usuarios))
        {
          try
          {
            colunas.Add(new ColunaResultadoPesquisa(
              "Login", "Login", 120, Data.Enum.TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));
            colunas.Add(new ColunaResultadoPesquisa(
              "Id", "Id", 10, Data.Enum.TiposCampoPesquisa.Inteiro, null, false, false, HorizontalAlignment.Right));
            colunas.Add(new ColunaResultadoPesquisa(
              "Papel", "Papel", 100, Data.Enum.TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));
            pesquisa = new Pesquisa("Usuários", colunas, usuarios, "Login");
          }
          catch (Exception ex)
          {
            Console.WriteLine(Util.GetExceptionDetails(ex));
          }
        }
      }
      else if (tipo == Tipo.Grupo)
      {
        List<Grupo> grupos = new List<Grupo>();
        grupos.AddRange(Business.Usuario.RecuperarGruposPorLogin(texto).ToList());
        if (!Util.IsNullOrEmpty(grupos))
        {
          colunas.Add(new ColunaResultadoPesquisa(
              "Nome", "Grupo", 250, Data.Enum.TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));
          colunas.Add(new ColunaResultadoPesquisa(
            "Id", "Id", 10, Data.Enum.TiposCampoPesquisa.Inteiro, null, false, false, HorizontalAlignment.Right));
          pesquisa = new Pesquisa("Usuários", colunas, grupos, "Nome");
        }
      }

      if ((pesquisa != null) && (pesquisa.Executar(telaCadastroUsuario.SearchTextBox.Text)))
      {
        if (tipo == Tipo.Usuario)
        {
          usuario = Business.Usuario.Recuperar(((Usuario)pesquisa.ItemSelecionado).Id);
          carregarUsuario();
        }
        else
          if (tipo == Tipo.Grupo)
          {
            grupo = Business.Usuario.RecuperarGrupo(((Grupo)pesquisa.ItemSelecionado).Id);
            carregarGrupo();
          }

        telaCadastroUsuario.ModoCadastro(false);
      }
      else
        if (pesquisa == null)
        {
          // With text typed and no match, the operator may create a new record. IncluirClick runs
          // Incluir_Executed, which checks the text and switches to edit mode. The login is then
          // written back and Papel defaults to "S".
          if (!Util.IsNullOrTrimEmpty(telaCadastroUsuario.SearchTextBox.Text))
          {
            string item = tipo == Tipo.Usuario ? "Usuário" : "Grupo";
            if (MessageBox.Show(String.Format("Atenção! {0} não encontrado, deseja cadastrar um novo?", item),
              headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
              string login = telaCadastroUsuario.SearchTextBox.Text;
              telaCadastroUsuario_IncluirClick(null, null);
              telaCadastroUsuario.SearchTextBox.Text = login;
              telaCadastroUsuario.Papel = "S";
            }
            else
              telaCadastroUsuario.SearchTextBox.Focus();
          }
          else
          {
            string item = tipo == Tipo.Usuario ? "usuários" : "grupos";
            MessageBox.Show(String.Format("Não existem {0} cadastrados.", item),
              headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
            telaCadastroUsuario.SearchTextBox.Focus();
          }
        }
        else
          telaCadastroUsuario.SearchTextBox.Focus();
      // Runs at the end of every search, whatever path the search took.
      Util.CarregarTemaAntigo();
    }

    private void telaCadastroUsuario_GravarClick(object sender, RoutedEventArgs e)
    {
      Gravar_Executed(sender, null);
    }

    private void telaCadastroUsuario_FecharClick(object sender, RoutedEventArgs e)
    {
      Fechar_Executed(sender, null);
    }

    private void telaCadastroUsuario_IncluirClick(object sender, RoutedEventArgs e)
    {
      Incluir_Executed(sender, null);
    }

    private void telaCadastroUsuario_ExcluirClick(object sender, RoutedEventArgs e)
    {
      Excluir_Executed(sender, null);
    }

    private void telaCadastroUsuario_CancelarClick(object sender, RoutedEventArgs e)
    {
      Cancelar_Executed(sender, null);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each command is disabled only when its own Pode* flag
    /// is false; cancel and any other command are always enabled.
    /// </summary>
    private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      if (e.Command == commandExcluir && !telaCadastroUsuario.PodeExcluir ||
          e.Command == commandIncluir && !telaCadastroUsuario.PodeIncluir ||
          e.Command == commandGravar && !telaCadastroUsuario.PodeGravar ||
          e.Command == commandFechar && !telaCadastroUsuario.PodeFechar)
      {
        e.CanExecute = false;
      }
      else
        e.CanExecute = true;
    }

    /// <summary>
    /// Refuses an empty name and a name that already exists; otherwise replaces usuario or grupo
    /// with a fresh instance and clears the fields except the search text, entering edit mode for a
    /// new record.
    /// </summary>
    private void Incluir_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      if (Util.IsNullOrTrimEmpty(telaCadastroUsuario.SearchTextBox.Text))
      {
        MessageBox.Show(String.Format("Informe um {0} antes de incluir.", tipo == Tipo.Usuario ? "Login" : "Nome" ),
          headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      usuario = tipo == Tipo.Usuario ? new Usuario() : null;
      grupo = tipo == Tipo.Grupo ? new Grupo() : null;
      bool existe = false;
      if (tipo == Tipo.Usuario)
        existe = Business.Usuario.VerificarSeUsuarioExiste(telaCadastroUsuario.SearchTextBox.Text);
      else
        existe = Business.Usuario.VerificarSeGrupoExiste(telaCadastroUsuario.SearchTextBox.Text);
      if (existe)
      {
        MessageBox.Show(String.Format("Atenção! O {0} informado já existe.", tipo == Tipo.Usuario ? "Login" : "Nome"),
              headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      telaCadastroUsuario.ModoCadastro(true);
      limparCampos(false);
    }

    /// <summary>
    /// Collects every validation problem before showing any, so the operator sees all of them in
    /// one message. The duplicate-name check runs only for new records (Id 0), because an existing
    /// record naturally matches its own name. Business exceptions are caught and shown with their
    /// message.
    /// </summary>
    private void Gravar_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      List<string> mensagens = new List<string>();
      try
      {
        if (Util.IsNullOrTrimEmpty(telaCadastroUsuario.SearchTextBox.Text))
          mensagens.Add(String.Format("O {0} não pode ser em branco.", tipo == Tipo.Usuario ? "Login" : "Nome"));
        if (tipo == Tipo.Usuario)
        {
          if (Util.IsNullOrTrimEmpty(telaCadastroUsuario.PasswordSenha.Password))
            mensagens.Add("A Senha não pode ser em branco nem conter somente espaços.");
          if (!telaCadastroUsuario.PasswordSenha.Password.Equals(telaCadastroUsuario.PasswordConfirmacaoSenha.Password))
            mensagens.Add("A Confirmação da Senha deve ser igual à Senha informada.");
          // The length check counts spaces; a password of all spaces is already reported by the
          // blank check above.
          if (telaCadastroUsuario.PasswordSenha.Password.Length < 4)
            mensagens.Add("A Senha deve conter no mínimo 4 caracteres.");
          if (Util.IsNullOrTrimEmpty(telaCadastroUsuario.Papel))
            mensagens.Add("O Papel do Usuário deve ser informado corretamente.");

          if (usuario.Id == 0 && (Business.Usuario.RecuperarPorLogin(telaCadastroUsuario.SearchTextBox.Text) != null))
            mensagens.Add("O Login informado já existe.");
        }
        else
        {
          if (grupo.Id == 0 && (Business.Usuario.PesquisarGrupoPorNome(telaCadastroUsuario.SearchTextBox.Text) != null))
            mensagens.Add("O Nome informado já existe.");
        }
        if (mensagens.Count == 0)
        {
          if (MessageBox.Show("Deseja gravar as informações preenchidas?",
              headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
          {
            if (tipo == Tipo.Usuario)
              gravarUsuario();
            else
              gravarGrupo();
            // After saving, the screen returns to search mode with everything cleared before the
            // event is raised.
            telaCadastroUsuario.ModoPesquisa();
            limparCampos(true);
            EventoGravacaoPermissoes();
          }
        }
        else
        {
          string erros = string.Join(Environment.NewLine, mensagens.ToArray());
          MessageBox.Show(String.Format("Atenção! Não foi possível gravar o registro atual devido ao(s) seguinte(s) problema(s):\r\n{0}", erros),
            headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(String.Format("Atenção! Ocorreu um erro ao gravar o registro ({0})", ex.Message),
          headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    /// <summary>
    /// In search mode cancel does nothing; in edit mode it behaves like close, which asks about
    /// discarding changes and returns to search mode.
    /// </summary>
    private void Cancelar_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      if (telaCadastroUsuario.EmModoPesquisa)
      {
        return;
      }
      else
      {
        Fechar_Executed(sender, null);
      }
    }

    /// <summary>
    /// Asks for confirmation using the current login or group name. The user path refuses to delete
    /// the logged-in user, then lets the business layer veto the deletion with its own message. Any
    /// exception on the group path is shown as a possible link to users.
    /// </summary>
    private void Excluir_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      if (MessageBox.Show(String.Format("Excluir o {0} '{1}'?", tipo == Tipo.Usuario ? "usuário" : "grupo",
        tipo == Tipo.Usuario ? usuario.Login : grupo.Nome),
        headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
      {
        if (tipo == Tipo.Usuario)
        {
          try
          {
            if (Sistema.UsuarioAtual.Equals(usuario))
            {
              MessageBox.Show(String.Format("Atenção! Não é possível excluir o usuário " +
                " utilizado para acessar " + Util.ModuloName + "."),
                headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
              return;

            }
            string mensagem = string.Empty;

            if (!Business.Usuario.VerificarPossibilidadeExcluirUsuario(usuario, out mensagem))
            {
              MessageBox.Show(mensagem,
                headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
              return;
            }
            Business.Usuario.Excluir(usuario);
            telaCadastroUsuario.ModoPesquisa();
            limparCampos(true);
          }
          catch (Exception ex)
          {
            MessageBox.Show(String.Format("Atenção! Não foi possível excluir o Usuário selecionado devido ao erro abaixo:\r\n{0}", ex.Message),
              headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
          }
        }
        else
        {
          try
          {
            Business.Usuario.ExcluirGrupo(grupo);
            telaCadastroUsuario.ModoPesquisa();
            limparCampos(true);
          }
          catch (Exception)
          {
            MessageBox.Show("Atenção! Não foi possível excluir o Grupo selecionado.\r\nVerifique se existem usuários associados à ele.",
              headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Information);
          }
        }
      }
    }

    /// <summary>
    /// Closing works in two stages. In edit mode it only leaves edit mode: if there are changes it
    /// asks first, with No as the default, and No keeps editing. In search mode it asks whether to
    /// leave the screen and closes the tab on Yes.
    /// </summary>
    private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      if (!telaCadastroUsuario.EmModoPesquisa)
      {
       if (telaCadastroUsuario.Alterado && MessageBox.Show("Deseja cancelar a alteração?",
             this.headerTitulo.Header.ToString(),
             MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
          return;

        telaCadastroUsuario.ModoPesquisa();

        limparCampos(true);
      }
      else
      {
        if (!telaCadastroUsuario.EmModoPesquisa && telaCadastroUsuario.Alterado)
        {
          if (MessageBox.Show("Deseja realmente cancelar as alterações e sair?",
              headerTitulo.Header.ToString(),
              MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            return;
        }
        else
        {
          if (MessageBox.Show("Deseja fechar o cadastro e retornar ao menu principal?",
            headerTitulo.Header.ToString(),
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            return;
        }

        UIFunctions.CloseTabItem(this as UserControl);
      }
    }

    /// <summary>
    /// Computes the effective permissions: the checked direct permissions plus the stored
    /// permissions of each checked group, reloaded by Id, minus any code checked in the
    /// restrictions tree. For example, direct {1.1} and a group giving {1.1, 2.3}, with 2.3
    /// restricted, checks only 1.1.
    /// </summary>
    private void telaCadastroUsuario_TabEfetivoSelected(object sender, RoutedEventArgs e)
    {
      // Calcular o efetivo com os grupos e as restrições atuais
      List<PermissaoAcesso> listaPermissoes = new List<PermissaoAcesso>();

      listaPermissoes.AddRange(hashPermissoes.Values.Cast<PermissaoAcessoViewModel>()
        .Where(p => p.IsChecked ?? true)
        .Select(p => p.PermissaoAcesso)
        .ToList());
      foreach (var grupoTela in hashGrupos.Values.Cast<GrupoViewModel>().Where(p => p.IsChecked ?? true).Select(p => p.Grupo).ToList())
      {
        var grupo = Business.Usuario.RecuperarGrupo(grupoTela.Id);
        if (grupo != null)
          listaPermissoes.AddRange(grupo.Permissoes);
      }

      // Despite its name, htRestricoes collects the codes that survive the restrictions; as a
      // hashtable it also removes the duplicates that come from direct and group permissions
      // overlapping.
      Hashtable htRestricoes = new Hashtable();
      for (int i = listaPermissoes.Count - 1; i >= 0; i--)
      {
        // Restrictions count only when IsChecked is true, so an indeterminate restriction does not
        // remove a permission.
        if (hashRestricoes.Values.Cast<PermissaoAcessoViewModel>().Where(p => p.IsChecked.GetValueOrDefault() && p.PermissaoAcesso.Codigo == listaPermissoes[i].Codigo).Count() == 0 &&
          !htRestricoes.ContainsKey(listaPermissoes[i].Codigo))
        {
          htRestricoes.Add(listaPermissoes[i].Codigo, null);
        }
      }

      foreach (PermissaoAcessoViewModel item in hashEfetiva.Values.Cast<PermissaoAcessoViewModel>().OrderBy(p => string.Join(".", p.PermissaoAcesso.Codigo.Split('.').Select(c => c.ToInt32().ToString("00000000")).ToArray())))
      {
        // Every effective item is reset, so codes dropped since the last visit to the tab become
        // unchecked.
        item.IsChecked = htRestricoes.Contains(item.PermissaoAcesso.Codigo);
      }
    }

    /// <summary>
    /// Puts the cursor in the search box when the control is first shown.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      FocusHelper.Focus(telaCadastroUsuario.SearchTextBox.TextBox);
    }

    /// <summary>
    /// Catches Escape in the tunnelling phase when the screen allows cancelling and marks it
    /// handled; otherwise the key is left unhandled and goes on to the Escape binding for close set
    /// up in the constructor.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None &&
        this.telaCadastroUsuario.PodeCancelar)
      {
        Cancelar_Executed(sender, null);
        e.Handled = true;
      }
    }
  }
}
