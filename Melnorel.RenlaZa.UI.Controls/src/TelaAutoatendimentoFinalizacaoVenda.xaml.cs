/*
 * Shows a sale-completion screen that finishes on its own: four seconds after the screen loads, it
 * raises FinalizarOperacaoVenda on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using System.Threading;
using System.Timers;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAutoatendimentoFinalizacaoVenda : UserControl
    {
        public event EventoFinalizarOperacaoVenda FinalizarOperacaoVenda;
        private System.Timers.Timer timer;

        public delegate void EventoFinalizarOperacaoVenda();

        public TelaAutoatendimentoFinalizacaoVenda(EventoFinalizarOperacaoVenda finalizarOperacaoVenda)
        {
            InitializeComponent();
            this.FinalizarOperacaoVenda += finalizarOperacaoVenda;


            // The timer is created stopped and is started only from UserControl_Loaded.
            timer = new System.Timers.Timer();
            timer.Interval = 4000;
            timer.Elapsed += Timer_Elapsed; ;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so the work is marshalled to the dispatcher;
            // the timer is disposed before the event is raised, which stops further ticks.
            this.Dispatcher.Invoke(new Action(() => 
                {
                    timer.Dispose();
                    this.FinalizarOperacaoVenda();
                })
            );
        }



        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            timer.Start();
        }
    }
}
