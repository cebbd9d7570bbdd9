/*
 * Wraps a pending fuel pumping as a bindable row for WPF lists. Read-only properties format the
 * pumping's date and time, resolve the customer and attendant names with a fallback text, and
 * derive the quantity from cached NFC-e settings. Selecionado, ValorDescontoAcrescimo and
 * ValorTotalTexto raise PropertyChanged, so bound views refresh when the operator selects a row or
 * a value changes.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.UI
{
    public class ItemAbastecimento : INotifyPropertyChanged
    {
        private bool selecionado = false;
        private double valorDescontoAcrescimo = 0;
        private double valorTotalAbastecimento = 0;

        /// <summary>
        /// Source of every derived display property, so reading any of them while this is null
        /// throws a NullReferenceException.
        /// </summary>
        public AbastecimentoPendente Abastecimento { get; set; }
        public double PrecoUnitario { get; set; }
        public double ValorTotalAbastecimento { get; set; }
        public string DataHoraFormatada { get { return this.Abastecimento.DataHora.ToString("dd/MM HH:mm"); } }
        public string Data { get { return this.Abastecimento.DataHora.ToString("dd/MM/yyyy"); } }
        public string Hora { get { return this.Abastecimento.DataHora.ToString("HH:mm:ss"); } }
        /// <summary>
        /// Falls back to "Não identificado" when there is no conveniado customer or its Id is zero
        /// or negative. Otherwise the name goes through Util.TruncarFraseSemQuebrarPalavra with a
        /// limit of 30.
        /// </summary>
        public string NomeCliente { get { return (this.Abastecimento.ClienteConveniado != null && this.Abastecimento.ClienteConveniado.Id > 0 ? Util.TruncarFraseSemQuebrarPalavra(this.Abastecimento.ClienteConveniado.Nome, 30) : "Não identificado"); } }
        public string NomeFuncionario { get { return (this.Abastecimento.Funcionario != null && this.Abastecimento.Funcionario.Id > 0 ? Util.TruncarFraseSemQuebrarPalavra(this.Abastecimento.Funcionario.Nome, 20) : "Não identificado"); } }

        public double QuantidadeCalculada
        {
            get 
            {
                // Só usa truncamento de quantidades quando a NFC-e não estiver ativa ou tiver com o parâmetro de arredondamento desligado. Na tela de fim de abastecimento o cálculo já será feito no valor total.
                if ((!CacheDados.NFCeAtiva || !CacheDados.ParametroArredondarValorItemNFCe) || Sistema.SituacaoTelaPDV == Melnorel.RenlaZa.Data.Enum.SituacoesTelaPDV.TelaSelecaoCombustivelFIMABST) 
                    return this.Abastecimento.Quantidade;

                // Uses the pumping's own ValorTotal and PrecoUnitario, not this item's
                // PrecoUnitario or ValorTotalAbastecimento properties.
                return Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(this.Abastecimento.ValorTotal, this.Abastecimento.PrecoUnitario);
            }
        }

        public virtual string NomeSistemaIntegradoPagamento { get { return CacheDados.ObterNomeSistemaIntegradoPagamento(this.Abastecimento.CodigoSistemaPagamentoIntegrado); } }

        public bool Selecionado
        {
            get { return this.selecionado; }
            set 
            {
                // Returning early on an equal value keeps bound views from getting redundant
                // notifications.
                if (this.selecionado == value)
                    return;

                this.selecionado = value;
                OnPropertyChanged("Selecionado");
            }
        }

        public double ValorDescontoAcrescimo
        {
            get { return this.valorDescontoAcrescimo; }
            set
            {
                if (this.valorDescontoAcrescimo == value)
                    return;

                this.valorDescontoAcrescimo = value;
                OnPropertyChanged("ValorDescontoAcrescimo");
            }
        }

        /// <summary>
        /// Backed by the valorTotalAbastecimento field, with change notifications raised under the
        /// name ValorTotalTexto.
        /// </summary>
        public double ValorTotalTexto
        {
            get { return this.valorTotalAbastecimento; }
            set
            {
                if (this.valorTotalAbastecimento == value)
                    return;

                this.valorTotalAbastecimento = value;
                OnPropertyChanged("ValorTotalTexto");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local stops a handler removed on another thread between
            // the null check and the call from causing a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
