/*
 * Holds a settlement document with its dates, shift, number, payer, bank details, amounts, vehicle
 * data, company, account and PDV. It adds a formatted document number and a nullable view of the
 * deposit date for a form. Unlike the other entities here, its properties are not virtual.
 * Equality and hashing reflect over the scalar properties only, so the decimal amounts and every
 * nullable property, such as Km, ECF, StatusNFPFWin and DataDepositoTela, play no part in them.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class DocumentoQuitacaoPostoFacil : System.Object
    {
        #region PROPERTIES

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DATA_MOVIMENTO
        /// </summary>
        public System.DateTime DataMovimento { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DATA_EMISSAO
        /// </summary>
        public System.DateTime DataEmissao { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_TURNO
        /// </summary>
        public int TurnoId { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DOCUMENTO
        /// </summary>
        public string Documento { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_NUMERO_DOCUMENTO
        /// </summary>
        public string NumeroDocumento { get; set; }

        /// <summary>
        /// Representa o valor formatado da propriedade NumeroDocumento.
        /// </summary>
        public string NumeroDocumentoFormatado
        {
            get
            {
                // The match is ordinal and case-sensitive, so only exactly "ECF" gets the padded
                // form.
                if (Documento == "ECF")
                {
                    // Converts the text with Util.ToInt64 and pads the number to six digits. For
                    // example, "123" becomes "000123". A longer number such as 1234567 keeps all
                    // seven digits.
                    return Util.ToInt64(NumeroDocumento).ToString("000000");
                }
                // Any other document type returns NumeroDocumento unchanged, null included.
                return NumeroDocumento;
            }
        }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_CGC_CPF
        /// </summary>
        public string CPFCNPJ { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_BANCO
        /// </summary>
        public string Banco { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_AGENCIA
        /// </summary>
        public string Agencia { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_CONTA_CORRENTE
        /// </summary>
        public string ContaCorrente { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_OBSERVACOES
        /// </summary>
        public string Observacoes { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_RESPONSAVEL
        /// </summary>
        public string Responsavel { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_VALOR
        /// </summary>
        public decimal ValorTotal { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_JUROS
        /// </summary>
        public decimal ValorJuros { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DESCONTO_ACRESCIMO
        /// </summary>
        public decimal Desconto_Acrescimo { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.COD_USUARIO
        /// </summary>
        public string Usuario { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_CAMINHAO
        /// </summary>
        public string Placa { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_PLACA_VAGAO
        /// </summary>
        public int? Km { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_CAIXA_ORIGEM
        /// </summary>
        public int? ECF { get; set; }


        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_EMPRESA
        /// </summary>
        public int IdEmpresa { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_ID
        /// </summary>
        public int IdDocumento { get; set; }

        /// <summary>
        /// Propriedade para armazenar documento de referencia que é associado a NF
        /// </summary>
        public int IdDocumentoSecundario { get; set; }

        /// <summary>
        /// Propriedade para armazenar o valor do desconto diferenciado entre o valor tratado na tela e o valor da venda da mercadoria
        /// </summary>
        public decimal Desconto { get; set; }

        /// <summary>
        /// Propriedade para armazenar o valor do acrescimo diferenciado entre o valor tratado na tela e o valor da venda da mercadoria
        /// </summary>
        public decimal Acrescimo { get; set; }

        /// <summary>
        /// Propriedade para armazenar a taxa do documento de quitação
        /// </summary>
        public decimal Tarifa { get; set; }


        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_CONTA
        /// </summary>
        public int IdContaCorrente { get; set; }

        /// <summary>
        /// Propriedade para armazenar a descrição da conta caso ela esteja inativa
        /// </summary>
        public string DescricaoContaCorrente { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.PDV_ORIGEM
        /// </summary>
        public int NumeroPDV { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DATA_INCLUSAO
        /// </summary>
        public System.DateTime DataInclusao { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DATA_DEPOSITO
        /// </summary>
        public System.DateTime DataDeposito { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DATA_VENCIMENTO
        /// </summary>
        public System.DateTime DataVencimento { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DATA_FECHAMENTO
        /// </summary>
        public System.DateTime DataFechamento { get; set; }

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_NOME_AVULSO
        /// </summary>
        public string NomeFavorecido { get; set; }

        /// <summary>
        /// Responsável por definir em que status a conta está no PF Win
        /// </summary>
        public Melnorel.RenlaZa.Data.Enum.StatusNfPfWin? StatusNFPFWin { get; set; }

        /// <summary>
        /// Propriedade para indicar que é um boleto de cobrança vinculado a uma NF de Serviço que não foi autorizada
        /// </summary>
        public bool BoletoVinculadoNFNaoAutorizada { get; set; }
        #endregion PROPERTIES


        #region PROPERTIES PARA INTEGRACAO COM A TELA CADASTRO DE DOCUMENTOS DE QUITACAO NO WEB

        /// <summary>
        /// Mapeamento para DOCUMENTO_QUITACAO.DQC_DATA_DEPOSITO
        /// Responsável por retornar nulo quando a data contida na propriedade DataDeposito é DateTime.MinValue, este retorno também é utilizado para preencher o componente
        /// </summary>
        public System.Nullable<System.DateTime> DataDepositoTela
        {
            // DateTime.MinValue serves as "no deposit date", so reading it returns null. A deposit
            // date actually equal to MinValue cannot be told apart from an unset one.
            get { return DataDeposito == System.DateTime.MinValue ? null : (System.DateTime?)DataDeposito; }
            set
            {
                // Writing null stores MinValue, so a null written here reads back as null through
                // both views.
                if (value.HasValue)
                    DataDeposito = value.GetValueOrDefault();
                else DataDeposito = System.DateTime.MinValue;
            }
        }

        #endregion
        
        /// <summary>
        /// Compares only primitive, string and DateTime properties, including the computed
        /// NumeroDocumentoFormatado, so Util.ToInt64 runs during the comparison when Documento is
        /// "ECF". Decimal amounts such as ValorTotal, ValorJuros, Desconto, Acrescimo and Tarifa
        /// are not primitive and are skipped. Two documents that differ only in amounts, Km, ECF or
        /// status therefore compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in properties)
            {
                var thisValue = p.GetValue(this);
                var objValue = p.GetValue(obj);

                // A null matches only another null; a null on one side alone returns false.
                if (thisValue != null)
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if (objValue != null || (thisValue != null && objValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hashes the same scalar set as Equals, joined with bars in property-name order, for
        /// example "Agencia|…|Usuario|". The amounts are skipped here as well, which keeps the hash
        /// consistent with Equals. Editing any included field, such as DataDeposito through
        /// DataDepositoTela, changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                                                                                             .OrderBy(p => p.Name);

            var strSomaPropriedades = string.Empty;
            var strParametrosFormatacao = new object[properties.Count()];
            var ix = 0;
            foreach (var p in properties)
            {
                strSomaPropriedades = $"{strSomaPropriedades}{{{ix}}}|";
                strParametrosFormatacao[ix] = p.GetValue(this);
                ix++;
            }

            // DateTime values such as DataMovimento are formatted with the current culture, and
            // null strings become empty segments.
            var hashCode = string.Format(strSomaPropriedades, strParametrosFormatacao).GetHashCode();

            return hashCode;
        }
    }
}
