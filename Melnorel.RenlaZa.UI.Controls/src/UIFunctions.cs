/*
 * Static WPF helpers for the UI layer. ForcarAtualizacaoTela forces a pending screen refresh
 * through the dispatcher in one of several modes chosen by Sistema.ModoAtualizacaoParalelaTela.
 * Other helpers walk the visual and logical trees to find scroll viewers, windows, tab items and
 * typed descendants, and reach DataGrid rows and cells even when they are virtualized. The rest
 * dim, center and raise windows: dimming calls ForcarAtualizacaoTela when asked so the opacity
 * change shows at once, and CentralizarJanela takes a screen rectangle such as the one
 * ObterLimitesTela builds from the monitor under the window's center.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Melnorel.RenlaZa.Business;
using System.Windows.Shapes;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections;
using System.Drawing;


namespace Melnorel.RenlaZa.UI
{
    public static class UIFunctions
    {

        #region Dlls

        /// <summary>
        /// The Win32 result, whether the foreground change was granted, is ignored by both
        /// BringToFront overloads.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        #endregion

        #region Atualização URI

        /// <summary>
        /// Gives the dispatcher a chance to render before the caller continues, with the mode
        /// number picking how; the element's Name is used only in the extra log lines.
        /// </summary>
        public static void ForcarAtualizacaoTela(UIElement ui)
        {
            string nomeComponente = "**desconhecido**";
            if (ui is FrameworkElement)
                nomeComponente = (ui as FrameworkElement).Name;

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Normal, string.Format("Vai atualizar o componente {0} (modo {1})", nomeComponente, Sistema.ModoAtualizacaoParalelaTela));

            // Mode 4 does nothing, mode 3 only calls Util.DoEvents, and mode 2 queues an empty
            // operation at Normal priority without waiting, then sleeps and pumps; every other
            // value runs the blocking variant below.
            if (Sistema.ModoAtualizacaoParalelaTela == 4)
            {
                // não faz absolutamente nada, atualiza na faixa normal de processamento
            }
            else if (Sistema.ModoAtualizacaoParalelaTela == 3)
                Util.DoEvents();
            else if (Sistema.ModoAtualizacaoParalelaTela == 2)
            {
                ui.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { }));
                System.Threading.Thread.Sleep(80); // fundamental mesmo, apenas no modo de teste do DevExpress funcionou sem isso
                Util.DoEvents();
            }
            else
            {
                // Invoke with an empty action at ApplicationIdle waits until the dispatcher has
                // run all work of higher priority, which includes layout and rendering, so pending
                // visual changes are drawn before it returns.
                ui.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => { }));
                System.Threading.Thread.Sleep(80); // fundamental mesmo, apenas no modo de teste do DevExpress funcionou sem isso
                Util.DoEvents();
            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Normal, string.Format("Terminou atualização do componente {0} (modo {1})", nomeComponente, Sistema.ModoAtualizacaoParalelaTela));
        }

        #endregion

        #region BaseWPF

        /// <summary>
        /// Depth-first search that returns the element itself if it is a ScrollViewer, else the
        /// first ScrollViewer found in the first child branch that has one, or null.
        /// </summary>
        public static DependencyObject GetScrollViewer(this DependencyObject o)
        {
            // Return the DependencyObject if it is a ScrollViewer
            if (o is ScrollViewer)
            { return o; }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = VisualTreeHelper.GetChild(o, i);

                var result = child.GetScrollViewer();
                if (result == null)
                {
                    continue;
                }
                else
                {
                    return result;
                }
            }
            return null;
        }

        #endregion

        #region Extensões

        public static FrameworkElement GetFocusedElement(this Visual o)
        {
            return BaseWPFHelpers.Helpers.FindFocusedElement(o);
        }

        public static Window GetWindowOwner(this FrameworkElement o)
        {
            // The walk follows logical parents (FrameworkElement.Parent); a Window passed in is
            // returned as is, and an element with no Window above it yields null.
            FrameworkElement fe = o; // trabalha, pois o.Owner é null 

            // mesmo assim, ciclo para caso a mensagem seja aberta na janela principal, e a
            // mensagem seja aberta após abertura de outras janelas (popups, telas de catálogos, etc)
            do
            {
                if (fe.Parent == null)
                    break; // evita nullreferenceexception e também passar daqui atoa
                fe = (FrameworkElement)fe.Parent;
            }
            while (!(fe is Window)); //continua até encontrar um container window

            if (fe != null && fe is Window)
                return (Window)fe;
            return null;
        }

        public static void CloseTabItem(this UserControl userControl)
        {
            // Starts from the logical parent, then climbs the visual tree until it reaches a
            // TabItem or the root.
            DependencyObject parent = userControl.Parent;

            // Procura pelo elemento TabItem pai
            while (!(parent is TabItem) && parent != null)
                parent = VisualTreeHelper.GetParent(parent);

            // Caso tenha encontrado o elemento TabItem no topo da cadeia visual, excluí-lo do elemento TabControl
            if (parent != null)
            {
                // Excluí primeiro do TabControl elemento TabItem e caso o TabControl
                // não possua mais nenhum elemento TabItem, deixa invisível o controle
                // TabControl
                TabControl tbc = ((TabControl)((TabItem)parent).Parent);
                // The TabItem must sit directly in the TabControl's Items for Parent and Remove to
                // apply; when the last tab goes, the whole TabControl is collapsed.
                tbc.Items.Remove(parent);
                if (tbc.Items.Count == 0)
                    tbc.Visibility = Visibility.Collapsed;
            }
        }

        public static DataGridCell GetCell(this DataGrid datagrid, int row, int column)
        {
            DataGridRow rowContainer = datagrid.GetRow(row);

            if (rowContainer != null)
            {
                // The cells live inside the row's DataGridCellsPresenter, found by a depth-first
                // search of the row's visuals.
                DataGridCellsPresenter presenter = GetVisualChild<DataGridCellsPresenter>(rowContainer);

                if (presenter != null)
                {
                    // try to get the cell but it may possibly be virtualized
                    DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                    if (cell == null)
                    {
                        // now try to bring into view and retreive the cell
                        datagrid.ScrollIntoView(rowContainer.Item, datagrid.Columns[column]);
                        cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(column);
                    }
                    return cell;
                }
            }
            return null;
        }

        /// <summary>
        /// A negative index returns null; otherwise a row missing because of virtualization is
        /// brought into view after a layout pass and looked up once more, so null can still come
        /// back.
        /// </summary>
        public static DataGridRow GetRow(this DataGrid datagrid, int index)
        {
            if (index < 0)
                return null;
            DataGridRow row = (DataGridRow)datagrid.ItemContainerGenerator.ContainerFromIndex(index);
            if (row == null)
            {
                // may be virtualized, bring into view and try again
                datagrid.UpdateLayout();
                datagrid.ScrollIntoView(datagrid.Items[index]);
                row = (DataGridRow)datagrid.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return row;
        }

        /// <summary>
        /// Depth-first search returning the first descendant of type T, descending into each child
        /// before its next sibling; the parent itself is not tested, and null means none was found.
        /// </summary>
        public static T GetVisualChild<T>(Visual parent) where T : Visual
        {
            T child = default(T);

            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;

                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }

        #endregion

        #region Métodos de Tela

        /// <summary>
        /// Works on the window returned by ObterJanelaAtiva and does nothing when no window is
        /// active.
        /// </summary>
        public static void EscurecerJanela(bool forcarAtualizacaoTela)
        {
            Window w = ObterJanelaAtiva();
            if (w == null)
                return;
            EscurecerJanela(w, forcarAtualizacaoTela);
        }

        public static void EscurecerJanela(Window window, bool forcarAtualizacaoTela)
        {
            // A window that allows transparency is made fully invisible; any other window is only
            // dimmed to 30% opacity.
            if (window.AllowsTransparency)
                window.Opacity = 0;
            else
                window.Opacity = 0.3;
            if (forcarAtualizacaoTela) UIFunctions.ForcarAtualizacaoTela(window); //Atualização visual imediata
        }

        public static void DesfazerEscurecerJanela(bool forcarAtualizacaoTela)
        {
            Window w = ObterJanelaAtiva();
            if (w == null)
                return;
            DesfazerEscurecerJanela(w, forcarAtualizacaoTela);
        }

        public static void DesfazerEscurecerJanela(Window window, bool forcarAtualizacaoTela)
        {
            window.Opacity = 1;
            if (forcarAtualizacaoTela) UIFunctions.ForcarAtualizacaoTela(window); //Atualização visual imediata
        }

        /// <summary>
        /// Returns null when there is no Application or no windows; otherwise it returns the last
        /// window in the Windows collection whose IsActive is true, or null if none is.
        /// </summary>
        public static Window ObterJanelaAtiva()
        {
            if (Application.Current == null || Util.IsNullOrEmpty(Application.Current.Windows))
                return null;
            return Application.Current.Windows.Cast<Window>().LastOrDefault(x => x.IsActive);
        }

        public static void CentralizarJanela(Window window, FrameworkElement controlePrincipal, Rect screenRect)
        {
            try
            {
                // The setting only chooses between BeginInvoke, which queues the positioning and
                // returns at once, and Invoke, which waits for it; the catch covers the call
                // itself, not an exception thrown later inside the queued action.
                if (Sistema.UsarCentralizacaoAssincronaJanelas)
                {
                    window.Dispatcher.BeginInvoke(new Action(() => {
                        // Força a Inicialização da Exibição
                        if (screenRect.Width == 0)
                        {
                            // A zero-width rectangle means no screen is known, so the window falls
                            // back to being centered on the screen at startup.
                            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        }
                        else
                        {
                            if (controlePrincipal == null)
                                controlePrincipal = window;

                            window.WindowStartupLocation = WindowStartupLocation.Manual;
                            window.WindowState = WindowState.Normal;

                            Double screenHeight = screenRect.Height;
                            Double screenWidth = screenRect.Width;

                            // Centers the control's measured size within the rectangle, e.g. a
                            // 1920x1080 screen at left 1920 with an 800x600 control gives Top 240
                            // and Left 2480; ActualWidth and ActualHeight are 0 before layout,
                            // which puts the top-left corner at the rectangle's center.
                            window.Top = ((screenHeight - controlePrincipal.ActualHeight) / 2) + screenRect.Top;
                            window.Left = ((screenWidth - controlePrincipal.ActualWidth) / 2) + screenRect.Left;
                        }
                    }));
                }
                else
                {
                    window.Dispatcher.Invoke(new Action(() => {
                        // Força a Inicialização da Exibição
                        if (screenRect.Width == 0)
                        {
                            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        }
                        else
                        {
                            if (controlePrincipal == null)
                                controlePrincipal = window;

                            window.WindowStartupLocation = WindowStartupLocation.Manual;
                            window.WindowState = WindowState.Normal;

                            Double screenHeight = screenRect.Height;
                            Double screenWidth = screenRect.Width;

                            window.Top = ((screenHeight - controlePrincipal.ActualHeight) / 2) + screenRect.Top;
                            window.Left = ((screenWidth - controlePrincipal.ActualWidth) / 2) + screenRect.Left;
                        }
                    }));
                }
            }
            catch { }
        }

        public static void CentralizarJanela(Window window, Rect screenRect)
        {
            CentralizarJanela(window, null, screenRect);
        }
        #endregion

        #region Métodos Auxiliares

        public static IntPtr GetWindowHandle(Window window)
        {
            return new WindowInteropHelper(window).Handle;
        }

        public static void BringToFront(this Process p)
        {
            SetForegroundWindow(p.MainWindowHandle);
        }

        /// <summary>
        /// Skips the Win32 call when the window already has the foreground.
        /// </summary>
        public static void BringToFront(this Window w)
        {
            IntPtr handle = GetWindowHandle(w);
            IntPtr foregroundWindow = GetForegroundWindow();
            if (handle != foregroundWindow)
            {
                SetForegroundWindow(handle);
            }
        }

        /// <summary>
        /// Picks a monitor by the window's center point, Left plus half of Width; Width and Height
        /// are the set sizes, not ActualWidth and ActualHeight.
        /// </summary>
        public static Rect ObterLimitesTela(Window window)
        {
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle();
            double x = window.Left + (window.Width / 2);
            double y = window.Top + (window.Height / 2);

            if (System.Windows.Forms.Screen.AllScreens.Count() == 1)  // apenas rápido para o caso de não haver monitor secundário
                rect = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            else
            {
                // pega o monitor que o ponto do centro da janela passado está contido
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    //Se ponto existe no monitor, seleciona o monitor
                    if (x > screen.Bounds.X && x < screen.Bounds.X + screen.Bounds.Width &&
                        y > screen.Bounds.Y && y < screen.Bounds.Y + screen.Bounds.Height)
                    {
                        // The bounds test is strict, so a center lying exactly on a monitor edge
                        // matches no monitor and falls through to the primary screen.
                        rect = screen.Bounds;
                        break;
                    }
                }
                // No monitor contains the center, e.g. for a window dragged off every screen, so
                // the primary screen is used.
                if (rect.Width == 0)
                    rect = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            }

            // Copies the System.Drawing rectangle into a WPF Rect value for value, without any
            // scaling.
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        #region Versão DevExpress
        /// <summary>
        /// Lazy iterator: nothing is walked until it is enumerated. It yields every descendant of
        /// type T in pre-order, each element before its own descendants, excluding depObj itself; a
        /// null depObj yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        #endregion

        #endregion


    }
}
