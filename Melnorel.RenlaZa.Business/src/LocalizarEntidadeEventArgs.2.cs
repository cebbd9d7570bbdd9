/*
 * Carries the data of an entity lookup: what kind of entity was searched, the typed text and key,
 * the outcome (validity, return type, the person, conveniado or vehicle found, the CPF/CNPJ
 * entered), and the sale context, including whether the sale client or payment forms are being
 * changed.
 */
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class LocalizarEntidadeEventArgs
    {
        #region Propriedades

        public TiposEntidadePesquisada TipoEntidade { get; set; }

        public string Texto { get; set; }

        public Key Tecla { get; set; }

        public bool EntidadeInvalida { get; set; }

        public TiposRetornoLocalizarEntidade TipoRetorno { get; set; }

        public Pessoa Pessoa { get; set; }

        public Conveniado Conveniado { get; set; }

        public Veiculo Veiculo { get; set; }

        public string CPF_CNPJ_Informado { get; set; }

        public TiposEntidadePesquisada TipoEntidadeValidacao { get; set; }

        public Venda Venda { get; set; }

        public bool RealizandoTrocaClienteVenda { get; set; }

        public bool RealizandoTrocaFormasPagamento { get; set; }
        
        #endregion
    }
}
