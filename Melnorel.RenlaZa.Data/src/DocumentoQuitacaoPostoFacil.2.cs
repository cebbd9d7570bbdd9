/*
 * DocumentoQuitacaoPostoFacil carries the data of a settlement document and adds two computed
 * views: a six-digit form of the document number for ECF documents, and a nullable form of the
 * deposit date that maps DateTime.MinValue to null. Equals and GetHashCode reflect over the public
 * properties on each call and use only those of primitive, string, DateTime or TimeSpan type.
 * Decimal, nullable and enum types are not primitive, so ValorTotal, ValorJuros, the discount,
 * surcharge and fee amounts, Km, ECF, StatusNFPFWin and DataDepositoTela take no part in equality
 * or hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class DocumentoQuitacaoPostoFacil
    {
        public DateTime DataMovimento { get; set; }
        public DateTime DataEmissao { get; set; }
        public int TurnoId { get; set; }
        public string Documento { get; set; }
        public string NumeroDocumento { get; set; }
        public string NumeroDocumentoFormatado
        {
            get
            {
                // The match on "ECF" is exact and case-sensitive; for "ECF" with NumeroDocumento
                // "42" the getter yields "000042", and a number longer than six digits keeps all
                // its digits. Any other Documento value, null included, returns NumeroDocumento
                // unchanged.
                if (this.Documento == "ECF")
                    return Util.ToInt64(this.NumeroDocumento).ToString("000000");
                else
                    return this.NumeroDocumento;
            }
        }
        public string CPFCNPJ { get; set; }
        public string Banco { get; set; }
        public string Agencia { get; set; }
        public string ContaCorrente { get; set; }
        public string Observacoes { get; set; }
        public string Responsavel { get; set; }
        public decimal ValorTotal { get; set; }
        public decimal ValorJuros { get; set; }
        public decimal Desconto_Acrescimo { get; set; }
        public string Usuario { get; set; }
        public string Placa { get; set; }
        public int? Km { get; set; }
        public int? ECF { get; set; }
        public int IdEmpresa { get; set; }
        public int IdDocumento { get; set; }
        public int IdDocumentoSecundario { get; set; }
        public decimal Desconto { get; set; }
        public decimal Acrescimo { get; set; }
        public decimal Tarifa { get; set; }
        public int IdContaCorrente { get; set; }
        public string DescricaoContaCorrente { get; set; }
        public int NumeroPDV { get; set; }
        public DateTime DataInclusao { get; set; }
        public DateTime DataDeposito { get; set; }
        public DateTime DataVencimento { get; set; }
        public DateTime DataFechamento { get; set; }
        public string NomeFavorecido { get; set; }
        public StatusNfPfWin? StatusNFPFWin { get; set; }
        public bool BoletoVinculadoNFNaoAutorizada { get; set; }

        public DateTime? DataDepositoTela
        {
            get
            {
                // DateTime.MinValue stands for no deposit date, so a deposit actually dated
                // MinValue reads back as null.
                return DataDeposito == DateTime.MinValue ? (DateTime?)null : DataDeposito;
            }
            set
            {
                // Clearing this property writes MinValue into DataDeposito, which Equals and
                // GetHashCode do compare, unlike this nullable property.
                if (value.HasValue)
                    DataDeposito = value.GetValueOrDefault();
                else
                    DataDeposito = DateTime.MinValue;
            }
        }

        #region Sobre sobreposição de hashcode/equals
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // NumeroDocumentoFormatado passes this filter as a string, so its getter runs during
            // every comparison, and so does Util.ToInt64 when Documento is "ECF".
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (val1.Equals(val2))
                        continue;
                    else
                        return false;
                }

                if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string format = string.Empty;

            object[] values = new object[props.Count()];
            int idx = 0;
            foreach (var prop in props)
            {
                // The hash text depends on every value that Equals compares, so changing any of
                // them after the instance is put in a hash-based collection leaves it under a
                // stale hash; DateTime values format with the current culture here.
                format += "{" + idx + "}|";
                values[idx] = prop.GetValue(this, null);
                ++idx;
            }

            return (string.Format(format, values).GetHashCode());
        }
        #endregion
    }
}
