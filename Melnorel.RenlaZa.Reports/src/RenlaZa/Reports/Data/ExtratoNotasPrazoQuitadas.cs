/*
 * Defines four report data classes. ExtratoNotasPrazoQuitadas is the header record, holding
 * receipt, client, payment and issuer fields plus decimal totals. It owns four lists built from
 * the other three classes: one of NotaPrazoQuitada, two of ProdutoNotaPrazoQuitada and one of
 * ItemValorTotal. No value is computed anywhere here, so each field holds whatever the caller
 * stores.
 */
using System;
using System.Collections.Generic;

namespace RenlaZa.Reports.Data
{
    /// <summary>
    /// Total and Sinal are strings, so any number formatting is done by whoever fills them.
    /// </summary>
    public class ItemValorTotal
    {
        public int Id { get; set; }
        public string DescricaoLabel { get; set; }
        public string Total { get; set; }
        public string Sinal { get; set; }

    }
    /// <summary>
    /// Unlike the header class, these members are not virtual. Km and ECF are kept as text rather
    /// than numbers.
    /// </summary>
    public class NotaPrazoQuitada
    {
        public int Id { get; set; }
        public int Nota_ID { get; set; }
        public int RecebimentoId { get; set; }
        public DateTime DataMovimento { get; set; }
        public int TurnoId { get; set; }
        public int TipoNota { get; set; }
        public string Documento { get; set; }
        public decimal ValorTotal { get; set; }
        public string Usuario { get; set; }
        public string Placa { get; set; }
        public string Km { get; set; }
        public string ECF { get; set; }
        public string Marca { get; set; }
        public int IdEmpresa { get; set; }
    }
    public class ExtratoNotasPrazoQuitadas
    {
        public ExtratoNotasPrazoQuitadas()
        {
            // The lists start empty rather than null, so consumers can enumerate them without a
            // null check. The public setters still allow null to be assigned later.
            NotasPrazoQuitacao = new List<NotaPrazoQuitada>();
            ProdutosRequisicoesQuitacao = new List<ProdutoNotaPrazoQuitada>();
            // Both product lists share one element type, and nothing here derives the summarized
            // list from the other, so callers must fill each one.
            ProdutosSumarizadosQuitacao = new List<ProdutoNotaPrazoQuitada>();
            ItensValorTotal = new List<ItemValorTotal>();
        }
        public virtual int Id { get; set; }
        public virtual int NumeroRecibo { get; set; }
        public virtual int CodigoCliente { get; set; }
        public virtual string NomeCliente { get; set; }
        public virtual string TipoPrazo { get; set; }
        public virtual DateTime DataPagamento { get; set; }
        public virtual string FormaQuitacao { get; set; }
        public virtual string Turno { get; set; }
        public virtual string TipoDeposito { get; set; }
        public virtual decimal QtdeProdutosServicos { get; set; }
        public virtual decimal TotalProdutosServicos { get; set; }
        /// <summary>
        /// TotalExtrato, TotalHaver and Total are independent stored values. Total is not derived
        /// from the others, so keeping them consistent is up to the caller.
        /// </summary>
        public virtual decimal TotalExtrato { get; set; }
        public virtual decimal TotalHaver { get; set; }
        public virtual decimal Total { get; set; }
        public virtual string Emitente { get; set; }
        public virtual string InscricaoEstadual { get; set; }
        public virtual string CNPJ { get; set; }
        public virtual string Telefone { get; set; }
        public virtual string Endereco { get; set; }
        public virtual string Bairro { get; set; }
        public virtual string Cidade { get; set; }
        public virtual string CEP { get; set; }
        public virtual string Email { get; set; }
        /// <summary>
        /// TextTotal is a separate string and is not generated from the decimal Total.
        /// </summary>
        public virtual string TextTotal { get; set; }
        public virtual List<NotaPrazoQuitada> NotasPrazoQuitacao { get; set; }
        public virtual List<ProdutoNotaPrazoQuitada> ProdutosRequisicoesQuitacao { get; set; }
        public virtual List<ProdutoNotaPrazoQuitada> ProdutosSumarizadosQuitacao { get; set; }
        public virtual List<ItemValorTotal> ItensValorTotal { get; set; }

    }
    /// <summary>
    /// IdNota is a plain int, and nothing here ties it to a NotaPrazoQuitada entry.
    /// </summary>
    public class ProdutoNotaPrazoQuitada
    {
        public int IdNota { get; set; }
        public decimal Qtde { get; set; }
        public string Descricao { get; set; }
        public decimal Valor { get; set; }
    }
}
