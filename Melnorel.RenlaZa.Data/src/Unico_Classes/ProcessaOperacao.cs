/*
 * Holds one loyalty sale operation as plain settable properties: header identifiers and totals,
 * the sold and returned item lists, the payment list and a status block. Nothing here computes or
 * checks a value, and totals such as ValorLiquido are never recomputed from Itens. The lists start
 * null, so callers must assign them before adding entries.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ProcessaOperacao
    {
        public string DocumentoFidelidade { get; set; }
        public string CodigoLoja { get; set; }
        public string CodigoTerminal { get; set; }
        public DateTime DataHora { get; set; }
        public DateTime DataVenda { get; set; }
        public byte  TipoVenda { get; set; }
        public string CategoriaVenda { get; set; }
        public double QtdeTotal { get; set; }
        public double ValorBruto { get; set; }
        public double ValorDescontos { get; set; }
        public double ValorDescontosUnico { get; set; }
        public double ValorAcrescimos { get; set; }
        public double ValorLiquido { get; set; }
        public double ValorAbaterCampanha { get; set; }
        public double PontosCreditoFidelidade { get; set; }
        public double ValorCreditoFidelidade { get; set; }
        public double ValorFrete { get; set; }
        public double PontosResgateFidelidade { get; set; }
        public double ValorResgateFidelidade { get; set; }
        public int NumeroFiscal { get; set; }
        public string NumeroOperacao { get; set; }
        public string TransacaoAssociada { get; set; }
        public string SenhaAutorizacao { get; set; }
        public string ProtocoloOffline { get; set; }
        
        /// <summary>
        /// Itens and ItensDevolvidos share the item type, so one item shape covers both sold and
        /// returned lines.
        /// </summary>
        public  List<ProcessaOperacaoItem> Itens { get; set; }
        public bool TokenIn2Char { get; set; }
        public List<ProcessaOperacaoItem> ItensDevolvidos { get; set; }
        public List<ProcessaOperacaoPagamento> Pagamentos { get; set; }

        /// <summary>
        /// Result, Message, Offline and MessagesValidation recur on every class in this group;
        /// MessagesValidation is keyed by int and is also null until assigned.
        /// </summary>
        public bool Result { get; set; }
        public string Message { get; set; }
        public bool Offline { get; set; }
        public Dictionary<int, string> MessagesValidation { get; set; }
    }
}
