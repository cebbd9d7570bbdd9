/*
 * Records a printed promotional voucher issued on a sale: the fiscal document, customer, sale and
 * voucher amounts, fuel quantity and points. It has no Equals override, so instances compare by
 * reference.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ValeGerado
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataHora { get; set; }
        public virtual int PDV { get; set; }
        public virtual TiposDocumentoFiscal TipoDocumentoFiscal { get; set; }
        /// <summary>
        /// Exposes TipoDocumentoFiscal as a short. The setter casts without checking, so any short
        /// is accepted even when no enum member has that value.
        /// </summary>
        public virtual short TipoDocumentoFiscalNumerico
        {
            get { return (short)TipoDocumentoFiscal; }
            set { TipoDocumentoFiscal = (TiposDocumentoFiscal)value; }
        }
        public virtual string SerieDocumentoFiscal { get; set; }
        public virtual long NumeroDocumentoFiscal { get; set; }
        public virtual int IdCliente { get; set; }
        public virtual int IdClienteAvulso { get; set; }
        public virtual string CPF_CNPJ_Consumidor { get; set; }
        public virtual double ValorVenda { get; set; }
        public virtual TiposValePromocaoImpressos TipoVale { get; set; }
        /// <summary>
        /// The same short view for TipoVale, with the same unchecked cast in the setter.
        /// </summary>
        public virtual short TipoValeNumerico
        {
            get { return (short)TipoVale; }
            set { TipoVale = (TiposValePromocaoImpressos)value; }
        }
        public virtual int NumeroVale { get; set; }
        public virtual double QuantidadeTotalAbastecida { get; set; }
        public virtual double ValorVale { get; set; }
        public virtual double PontosGerados { get; set; }
        
    }
}
