/*
 * Drives a WPF header panel that shows a clock, movement date, shift, operator, terminal, version
 * text and an optional attendant name. A System.Timers.Timer raises Elapsed every 10 seconds on a
 * pool thread, and the handler marshals the clock refresh onto the UI thread through the
 * Dispatcher. Loaded enables the timer and recreates it if Unloaded disposed it earlier.
 * RegistrarInformacoes is the main entry point; it assigns through the property setters, which
 * keep each backing field and its text block in step.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Timers;
using Ookii.Dialogs.Wpf;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;

namespace Melnorel.RenlaZa.UI
{
  public partial class PainelInformacoesCaixa : UserControl
  {
    #region Atributos
    /// <summary>
    /// Created in the constructor but not started; Loaded enables it, Unloaded disposes it and sets
    /// the field to null.
    /// </summary>
    private System.Timers.Timer timerRelogio = null;
    /// <summary>
    /// Backing fields for the public properties below; each setter also writes the matching text
    /// block.
    /// </summary>
    private DateTime dataMovimento;
    private int turno;
    private string operador;
    private string terminal;
    #endregion Atributo

    public PainelInformacoesCaixa()
    {
      InitializeComponent();
      textAtendente.Text = string.Empty;
      textAtendente.Visibility = Visibility.Hidden;
      stackPanelAtendente.Visibility = Visibility.Hidden;
      // The interval is 10000 ms, so the HH:mm text can trail the real minute change by up to
      // about 10 seconds.
      timerRelogio = new Timer(10000);
      timerRelogio.Elapsed += new ElapsedEventHandler(timerRelogio_Elapsed);
      // atualizar o relogio
      atualizarRelogio();
    }

    #region Relogio
    /// <summary>
    /// Delegate utilizado para atualizar o relogio no topo da janela.
    /// </summary>
    private delegate void delegateAtualizarRelogio();

    private void atualizarRelogio()
    {
      // Must run on the UI thread because it touches a WPF element, which is why the timer handler
      // goes through the Dispatcher.
      textRelogio.Text = DateTime.Now.ToString("HH:mm");
    }

    private void timerRelogio_Elapsed(object sender, ElapsedEventArgs e)
    {
      try
      {
        // Elapsed fires on a thread-pool thread, so the update is invoked synchronously on the UI
        // thread; if the dispatcher is shutting down, Invoke can raise TaskCanceledException,
        // which is logged instead of propagated.
        this.Dispatcher.Invoke(new Action(atualizarRelogio), DispatcherPriority.Normal);
      }
      catch (System.Threading.Tasks.TaskCanceledException ex)
      {
        Util.GerarLog(TiposLog.Erro, "ERRO ocorrido e tratado pelo sistema: " + Util.GetExceptionDetails(ex));
      }
    }
    #endregion Relogio

    #region Eventos
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      try
      {
        // Unloaded disposes this timer and clears the field, so a later Loaded on the same
        // instance creates it again here.
        if (timerRelogio == null)
        {
          timerRelogio = new Timer(10000);
          timerRelogio.Elapsed += new ElapsedEventHandler(timerRelogio_Elapsed);
        }
        // Starts the periodic ticks; until the first tick, the clock keeps the value set in the
        // constructor.
        timerRelogio.Enabled = true;
      }
      catch (ObjectDisposedException ex) { }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      if (timerRelogio != null)
      {
        timerRelogio.Enabled = false;
        // Disposing and clearing the field makes the next Loaded build a fresh timer rather than
        // reuse a disposed one.
        timerRelogio.Dispose();
        timerRelogio = null;
      }
    }
    #endregion Eventos

    #region Propriedades

    public DateTime DataMovimento
    {
      get { return dataMovimento; }
      set
      {
        dataMovimento = value;
        // Zero-padded day and month with a four-digit year.
        textDataMovimento.Text = dataMovimento.ToString("dd/MM/yyyy");
      }
    }

    public int Turno
    {
      get { return turno; }
      set
      {
        turno = value;
        // For example, 2 is shown as "Turno 2".
        textTurno.Text = "Turno "+turno.ToString();
      }
    }

    public string Operador
    {
      get { return operador; }
      set
      {
        operador = value;
        textOperador.Text = operador;
      }
    }

    /// <summary>
    /// Hides the attendant when it is null, or when its name matches the operator ignoring case and
    /// surrounding spaces outside PDA mode; in PDA mode a matching name is still shown.
    /// </summary>
    public void AtribuirAtendente(Funcionario atendente)
    {
      // Exibem a informação do Atendente caso ele exista e seja diferente do próprio Operador.
      if ((atendente == null) || (atendente.Nome.ToLower().Trim().Equals(operador.ToLower().Trim()) && (!CacheDados.ExecutandoAplicativoPDA)))
      {
        textAtendente.Visibility = Visibility.Hidden;
        stackPanelAtendente.Visibility = Visibility.Hidden;
        textAtendente.Text = string.Empty;
      }
      else
      {
        textAtendente.Visibility = Visibility.Visible;
        stackPanelAtendente.Visibility = Visibility.Visible;
        // Precisa que seja exibido apenas o nome e o primeiro sobrenome e por isso o chunk do nome.
        string tratamentoNomeExibicao = atendente.Nome;
        string[] caracteresSeparacao = atendente.Nome.Split(' ');
        // Names of three or more words keep only the first two, so "X Y Z" becomes "X Y"; one- or
        // two-word names are shown whole.
        if (caracteresSeparacao.Length > 2)
          tratamentoNomeExibicao = caracteresSeparacao[0] + " " + caracteresSeparacao[1];
        textAtendente.Text = tratamentoNomeExibicao;
      }
    }

    public string Terminal
    {
      get { return terminal; }
      set
      {
        terminal = value;
        textTerminal.Text = terminal;
      }
    }
    #endregion Propriedades

    #region Métodos

    /// <summary>
    /// Sets shift visibility by PDA mode first, then assigns each value through its property so the
    /// field and text block change together.
    /// </summary>
    public void RegistrarInformacoes(
      DateTime dataMovimento,
      int turno,
      string operador,
      string terminal)
    {
      if (CacheDados.ExecutandoAplicativoPDA)
      {
        textTurno.Visibility = Visibility.Hidden;
        textBlockTracoTurno.Visibility = Visibility.Hidden;
      }
      else
      {
        textTurno.Visibility = Visibility.Visible;
        textBlockTracoTurno.Visibility = Visibility.Visible;
      }

      DataMovimento = dataMovimento;
      Turno = turno;
      Operador = operador;
      Terminal = terminal;

      string nomeEmpresa = Sistema.Registro.NomeFantasia;
      if (Util.IsNullOrTrimEmpty(nomeEmpresa))
      {
        nomeEmpresa = Sistema.Registro.RazaoSocial;
        if (Util.IsNullOrTrimEmpty(nomeEmpresa))
          nomeEmpresa = "** Nome não encontrado **";
      }
      // Development mode always shows four version components; otherwise the count comes from
      // CacheDados.
      int numeroDigitosVersaoApresentados = Sistema.ModoDesenvolvimento ?
        4 :
        CacheDados.NumeroDigitosVersaoApresentados;
      textVersao.Text = Util.ApplicationName + " " + Sistema.Versao.ToString(numeroDigitosVersaoApresentados);
    }

    #endregion Métodos
  }
}
