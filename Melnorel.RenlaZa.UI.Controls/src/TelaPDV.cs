using System;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Tela principal do caixa (PDV), que a janela principal mostra com o nome "TelaPDV". Aqui ficam os membros
    /// que os controles deste assembly usam: a situação da tela e o aviso de leitura de cartão magnético.
    /// </summary>
    public partial class TelaPDV : UserControl
    {
        public delegate void DelegateEventoInformarLeituraCartaoMagnetico(string numeroCartao);

        /// <summary>
        /// Leitura de cartão magnético feita em qualquer ponto do sistema, para quem estiver aguardando uma.
        /// </summary>
        public static event DelegateEventoInformarLeituraCartaoMagnetico EventoInformarLeituraCartaoMagnetico;

        public static void DispararEventoInformarLeituraCartaoMagnetico(string numeroCartao)
        {
            if (EventoInformarLeituraCartaoMagnetico != null)
                EventoInformarLeituraCartaoMagnetico(numeroCartao);
        }

        public SituacoesTelaPDV Situacao { get; set; }

        /// <summary>
        /// Verdadeiro apenas sem operação em andamento e com a janela principal ativa (nenhum diálogo sobre ela).
        /// </summary>
        public bool VerificarEstadoInicioOperacao()
        {
            if (Business.PDV.VerificarExistenciaOperacaoEmAndamento())
                return false;

            Window janelaAtiva = UIFunctions.ObterJanelaAtiva();
            return janelaAtiva != null && CacheDados.TipoTelaPrincipal != null && janelaAtiva.GetType() == CacheDados.TipoTelaPrincipal;
        }
    }
}
