using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Referente a uma NFCe.
    /// Esta nota fiscal poderá ser tanto do contexto de uma venda (auto consumo) quando diretamente do contexto de vendas do caixa.
    /// </summary>
    public class NFCe : DocumentoFiscal
    {
        /// <summary>
        /// Número da nota fornecida pela SEFAZ.
        /// </summary>
        public virtual Int64 Numero { get; set; }

        /// <summary>
        /// Número da série da NFC-e.
        /// Deve utilizar a mesma série da NFe do ECF se vinculado.
        /// </summary>
        public virtual String Serie { get; set; }

        /// <summary>
        /// Número da chave de acesso da NFCe.
        /// </summary>
        public virtual String ChaveAcesso { get; set; }

        /// <summary>
        /// Valor total da NFCe já considerando descontos e acréscimos.
        /// </summary>
        public virtual Double ValorTotalLiquido { get; set; }

        /// <summary>
        /// The nullable DateTime and Int32 properties are skipped by Equals and GetHashCode because
        /// Nullable types are not primitive.
        /// </summary>
        public virtual String DescricaoMotivoRejeicao { get; set; }
        public virtual Nullable<DateTime> DataHoraProximaConsultaSituacao { get; set; }
        public virtual Nullable<DateTime> DataHoraUltimaConsultaSituacao { get; set; }

        public virtual Int16 NumeroTerminalEmissor { get; set; }
        public virtual Int32 IdVendaOrigem { get; set; }
        public virtual Nullable<Int32> IdNotaSubstituta { get; set; }

        #region Controles para envios em contingência

        /// <summary>
        /// The contingency retry counter is part of equality, so each failed attempt makes the note
        /// differ from its earlier copy.
        /// </summary>
        public virtual Int16 QtdErrosEnvioContingencia { get; set; }
        public virtual Nullable<DateTime> DataHoraProximaTentativaEnvioContingencia { get; set; }

        #endregion

        #region Retorno do Web Service - Geração para autorização de uso

        public virtual String ProtocoloAutorizacaoGeracao { get; set; }
        /// <summary>
        /// Non-nullable, so a note not yet authorized holds DateTime.MinValue, which still takes
        /// part in comparisons.
        /// </summary>
        public virtual DateTime DataHoraAutenticacao { get; set; }
        public virtual Int32 CodigoRetornoSefazGeracao { get; set; }

        #region Status do envio da geração

        public virtual SituacoesEnvioGeracaoNFCe SituacaoEnvioGeracao { get; set; }
        /// <summary>
        /// The enum states are compared only through these Int16 mirrors. Keep each mirror when
        /// adding a new state property.
        /// </summary>
        public virtual Int16 SituacaoEnvioGeracaoNumerica
        {
            get { return (Int16)SituacaoEnvioGeracao; }
            set { SituacaoEnvioGeracao = (SituacoesEnvioGeracaoNFCe)value; }
        }
        public virtual SituacoesAutorizacaoGeracaoNFCe SituacaoAutorizacaoGeracao { get; set; }
        public virtual Int16 SituacaoAutorizacaoGeracaoNumerica
        {
            get { return (Int16)SituacaoAutorizacaoGeracao; }
            set { SituacaoAutorizacaoGeracao = (SituacoesAutorizacaoGeracaoNFCe)value; }
        }

        #endregion

        #endregion

        #region Retorno do Web Service - Cancelamento

        public virtual Int32 CodigoRetornoSefazCancelamento { get; set; }

        #region Status do envio do cancelamento

        public virtual SituacoesEnvioCancelamentoNFCe SituacaoEnvioCancelamento { get; set; }
        public virtual Int16 SituacaoEnvioCancelamentoNumerica
        {
            get { return (Int16)SituacaoEnvioCancelamento; }
            set { SituacaoEnvioCancelamento = (SituacoesEnvioCancelamentoNFCe)value; }
        }
        public virtual SituacoesAutorizacaoCancelamentoNFCe SituacaoAutorizacaoCancelamento { get; set; }
        public virtual Int16 SituacaoAutorizacaoCancelamentoNumerica
        {
            get { return (Int16)SituacaoAutorizacaoCancelamento; }
            set { SituacaoAutorizacaoCancelamento = (SituacoesAutorizacaoCancelamentoNFCe)value; }
        }

        #endregion

        #endregion

        #region Tratamento de número de NFC-e null

        /// <summary>
        /// Informa se um número null na forma de emissão normal não foi usado, ou foi utilizado em uma nota já gerada.
        /// </summary>
        public virtual TiposUtilizacaoNumeroNFCe TipoUtilizacaoNumero { get; set; }
        public virtual Int16 TipoUtilizacaoNumeroNumerico
        {
            get { return (Int16)TipoUtilizacaoNumero; }
            set { TipoUtilizacaoNumero = (TiposUtilizacaoNumeroNFCe)value; }
        }

        /// <summary>
        /// Após a tentativas de inutilizar o número null, guarda o resultado final da operação.
        /// </summary>
        public virtual ResultadosTratamentoNumeroNFCe ResultadoTratamentoNumero { get; set; }
        public virtual Int16 ResultadoTratamentoNumeroNumerico
        {
            get { return (Int16)ResultadoTratamentoNumero; }
            set { ResultadoTratamentoNumero = (ResultadosTratamentoNumeroNFCe)value; }
        }

        /// <summary>
        /// Informa quantas vezes o comando de NFCContabilizacaoHelper.InutilizarNumerosNullNFCeNaoUsados chegou ao processo de descarte durante as tentativas de tratamento para este número null.
        /// Caso chegue na quantidade de envios configurada, o registro ficará pendente sem possibilidade de envio até uma manutenção.
        /// </summary>
        public virtual Int32 QtdEnviosComandoTratamentoNumeroDescartado { get; set; }

        #endregion

        /// <summary>
        /// GetProperties also returns public properties inherited from DocumentoFiscal, so its
        /// primitive and String fields are compared too.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            // An exact runtime type match is required, so a NFCe never equals a plain
            // DocumentoFiscal or a proxy subclass.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             select p;

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);
                if (val1 != null && val2 != null)
                {
                    if (!object.Equals(val1, val2))
                    {
                        return false;
                    }
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The hash covers inherited and local properties in name order. Status updates from the
        /// tax authority change it, so do not keep notes in hashed sets across updates.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             orderby p.Name ascending
                             select p;
            var mask = string.Empty;
            var values = new object[properties.Count()];
            int index = 0;
            foreach (PropertyInfo property in properties)
            {
                mask += "{" + index + "}|";
                values[index] = property.GetValue(this, null);
                index++;
            }
            return string.Format(mask, values).GetHashCode();
        }
    }
}
