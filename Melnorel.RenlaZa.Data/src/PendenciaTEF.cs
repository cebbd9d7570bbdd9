/*
 * Records a card-payment operation left pending at a till so it can be settled later. It holds the
 * till id, operation number and time, the payment-system kind, receipt number and amount. It also
 * records what the payment belongs to: a sale, a revenue, a settlement, a payment-method exchange,
 * or a banking-agent operation. Each constructor fills the common core of till, operation number,
 * time and system, then sets the part specific to its case. The overloads taking a value chain to
 * the shorter ones and add Valor. Enum properties have short mirrors, and equality compares only
 * simple values.
 */
namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
    using System;
    using System.Collections;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Collections.Generic;

    /// <summary>
    /// Entidade <see cref="PendenciaTEF"/>.
    /// </summary>
    public class PendenciaTEF
    {
        #region Propriedades

        /// <summary>
        /// Identificador.<br/>
        /// <i>Obrigatório.</i>
        /// </summary>
        public virtual int Id
        {
            get; set;
        }

        /// <summary>
        /// Till identifier; every non-default constructor sets it and it takes part in equality.
        /// </summary>
        public virtual int IdPDV
        {
            get; set;
        }

        /// <summary>
        /// Identificação da Operação.
        /// </summary>
        public virtual int IdentificacaoOperacao
        {
            get; set;
        }

        /// <summary>
        /// Data e hora da operação
        /// </summary>
        public virtual DateTime DataHoraOperacao
        {
            // This and IdentificacaoOperacao are both compared by value, so two pendings with the
            // same operation number at different times are not equal.
            get; set;
        }

        /// <summary>
        /// Venda.
        /// </summary>
        public virtual Venda Venda
        {
            get; set;
        }

        /// <summary>
        /// Receita.
        /// </summary>
        public virtual Receita Receita
        {
            get; set;
        }

        /// <summary>
        /// Informa que esta pendência é um pagamento de receita.
        /// </summary>
        public virtual bool PagamentoReceita
        {
            get; set;
        }

        /// <summary>
        /// Quitação.
        /// </summary>
        public virtual Quitacao Quitacao
        {
            get; set;
        }

        /// <summary>
        /// Informa que esta pendência é um pagamento de quitação.
        /// </summary>
        public virtual bool PagamentoQuitacao
        {
            get; set;
        }

        /// <summary>
        /// Troca de formas de pagamento
        /// </summary>
        public virtual TrocaFormasPagamento TrocaFormasPgto
        {
            get; set;
        }

        /// <summary>
        /// Informa que esta pendência é um pagamento de troca de formas de pagamento.
        /// </summary>
        public virtual bool PagamentoTrocaFormasPgto
        {
            get; set;
        }

        /// <summary>
        /// O tipo de operação Correspondente bancário.<br/>
        /// <b>Valor Padrão:</b> None
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.TipoOperacaoCorrespondenteBancario TipoOperacaoCorrespondenteBancario
        {
            get; set;
        }

        /// <summary>
        /// Cast mirror of TipoOperacaoCorrespondenteBancario; any short is accepted and stored as
        /// the enum's value without validation.
        /// </summary>
        public virtual short TipoOperacaoCorrespondenteBancarioNumerico
        {
            get { return (short)TipoOperacaoCorrespondenteBancario; }
            set { TipoOperacaoCorrespondenteBancario = (Melnorel.RenlaZa.Data.Enum.TipoOperacaoCorrespondenteBancario)value; }
        }

        /// <summary>
        /// Se operação correspondente bancario foi concluida
        /// </summary>
        public virtual bool OperacaoCorrespondenteBancarioConcluida
        {
            get;
            set;
        }

        /// <summary>
        /// Sistema TEF.
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.SistemasTEF SistemaTEF
        {
            get;
            set;
        }

        /// <summary>
        /// Short view of SistemaTEF that equality and hashing read, since the enum property itself
        /// is not primitive.
        /// </summary>
        public virtual short SistemaTEFNumerico
        {
            get { return (short)SistemaTEF; }
            set { SistemaTEF = (Melnorel.RenlaZa.Data.Enum.SistemasTEF)value; }
        }

        /// <summary>
        /// NSU/Número do Comprovante Sistema TEF.
        /// </summary>
        public virtual string NSUSistemaTEF
        {
            get;
            set;
        }

        /// <summary>
        /// Identifica outra operações realizadas nos sistemas TEF.
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.FuncoesEspecificasTEF FuncaoEspecificaTEF
        {
            get;
            set;
        }

        /// <summary>
        /// Valor Pendência TEF
        /// </summary>
        public virtual double Valor
        {
            get;
            set;
        }

        /// <summary>
        /// Short view of FuncaoEspecificaTEF, cast the same way in both directions.
        /// </summary>
        public virtual short FuncaoEspecificaTEFNumerica
        {
            get { return (short)FuncaoEspecificaTEF; }
            set { FuncaoEspecificaTEF = (Melnorel.RenlaZa.Data.Enum.FuncoesEspecificasTEF)value; }
        }

        /// <summary>
        /// No constructor sets Acao, so it keeps the enum's default value until a caller assigns it
        /// or the ORM loads it.
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.AcaoPendenciaTEF Acao
        {
            get; set;
        }

        /// <summary>
        /// Ação.
        /// </summary>
        public virtual short AcaoNumerico
        {
            get { return (short)Acao; }
            set { Acao = (Melnorel.RenlaZa.Data.Enum.AcaoPendenciaTEF)value; }
        }
        #endregion

        #region Construtores

        /// <summary>
        /// Inicializa uma nova instância de <see cref="PendenciaTEF"/>.
        /// </summary>
        public PendenciaTEF()
            : base()
        {
        }

        /// <summary>
        /// Realiza um venda
        /// </summary>
        /// <param name="cupomOperacao"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="idPDV"></param>
        /// <param name="venda"></param>
        /// <param name="sistema"></param>
        public PendenciaTEF(int cupomOperacao, DateTime dataHoraOperacao, int idPDV, Venda venda, Melnorel.RenlaZa.Data.Enum.SistemasTEF sistema)
        {
            // Sale case: only the core fields and Venda are set. The payment flags stay false,
            // Valor stays 0 and the banking-agent type keeps its default.
            this.IdPDV = idPDV;
            this.IdentificacaoOperacao = cupomOperacao;
            this.DataHoraOperacao = dataHoraOperacao;
            this.Venda = venda;
            this.SistemaTEF = sistema;
        }

        /// <summary>
        /// Realiza um venda
        /// </summary>
        /// <param name="cupomOperacao"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="idPDV"></param>
        /// <param name="venda"></param>
        /// <param name="sistema"></param>
        public PendenciaTEF(int cupomOperacao, DateTime dataHoraOperacao, int idPDV, Venda venda, Melnorel.RenlaZa.Data.Enum.SistemasTEF sistema, double valor)
            : this(cupomOperacao, dataHoraOperacao, idPDV, venda, sistema)
        {
            // Runs after the chained constructor, so Valor is the only field this overload adds.
            this.Valor = valor;
        }

        /// <summary>
        /// Realiza uma operação crédito ou débito em conta
        /// </summary>
        /// <param name="cupomOperacao"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="idPDV"></param>
        /// <param name="sistema"></param>
        public PendenciaTEF(int cupomOperacao, DateTime dataHoraOperacao, int idPDV, bool operacaoCorrespondenteBancario, Melnorel.RenlaZa.Data.Enum.SistemasTEF sistema)
        {
            // The fourth argument is a bool here rather than a Venda; that type difference alone
            // selects this overload over the sale one.
            this.IdPDV = idPDV;
            this.IdentificacaoOperacao = cupomOperacao;
            this.DataHoraOperacao = dataHoraOperacao;
            // True maps to CreditoDebitoEmConta and false to None. This constructor can produce no
            // other operation type, and Venda stays null.
            this.TipoOperacaoCorrespondenteBancario = operacaoCorrespondenteBancario ? Melnorel.RenlaZa.Data.Enum.TipoOperacaoCorrespondenteBancario.CreditoDebitoEmConta : Melnorel.RenlaZa.Data.Enum.TipoOperacaoCorrespondenteBancario.None;
            this.SistemaTEF = sistema;
        }

        /// <summary>
        /// Realiza um venda
        /// </summary>
        /// <param name="cupomOperacao"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="idPDV"></param>
        /// <param name="pagamentoReceita"></param>
        /// <param name="pagamentoQuitacao"></param>
        /// <param name="pagamentoTrocaFormasPgto"></param>
        /// <param name="sistema"></param>
        public PendenciaTEF(int cupomOperacao, DateTime dataHoraOperacao, int idPDV, bool pagamentoReceita, bool pagamentoQuitacao, bool pagamentoTrocaFormasPgto, Melnorel.RenlaZa.Data.Enum.SistemasTEF sistema)
        {
            // The three flags are copied as given, with no check between them. The matching
            // Receita, Quitacao or TrocaFormasPgto object is left null for the caller to assign.
            this.IdPDV = idPDV;
            this.IdentificacaoOperacao = cupomOperacao;
            this.DataHoraOperacao = dataHoraOperacao;
            this.PagamentoReceita = pagamentoReceita;
            this.PagamentoQuitacao = pagamentoQuitacao;
            this.PagamentoTrocaFormasPgto = pagamentoTrocaFormasPgto;
            this.SistemaTEF = sistema;
        }

        /// <summary>
        /// Realiza um venda
        /// </summary>
        /// <param name="cupomOperacao"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="idPDV"></param>
        /// <param name="pagamentoReceita"></param>
        /// <param name="pagamentoQuitacao"></param>
        /// <param name="pagamentoTrocaFormasPgto"></param>
        /// <param name="sistema"></param>
        public PendenciaTEF(int cupomOperacao, DateTime dataHoraOperacao, int idPDV, bool pagamentoReceita, bool pagamentoQuitacao, bool pagamentoTrocaFormasPgto, Melnorel.RenlaZa.Data.Enum.SistemasTEF sistema, double valor)
            : this(cupomOperacao, dataHoraOperacao, idPDV, pagamentoReceita, pagamentoQuitacao, pagamentoTrocaFormasPgto, sistema)
        {
            // Chains to the flag constructor first, then records the amount.
            this.Valor = valor;
        }

        #endregion

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            bool result;

            // The exact runtime type must match before any property is read.
            if (obj == null || obj.GetType() != GetType())
            {
                result = false;
                return result;
            }

            // Selects Id, IdPDV, IdentificacaoOperacao, DataHoraOperacao, Valor, NSUSistemaTEF,
            // the bool flags, OperacaoCorrespondenteBancarioConcluida and the short mirrors.
            // Venda, Receita, Quitacao and TrocaFormasPgto are references and are not compared.
            IEnumerable<PropertyInfo> properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new [] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType));

            foreach (PropertyInfo property in properties)
            {
                object value1 = property.GetValue(this, null);
                object value2 = property.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                    {
                        result = false;
                        return result;
                    }
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    // A null NSUSistemaTEF on only one side is a difference; null on both sides
                    // matches.
                    result = false;
                    return result;
                }
            }

            result = true;

            return result;
        }

        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new [] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string objetoACalcularHashCode = string.Empty;
            object[] argumentosDoObjetoACalcularHashCode = new object[properties.Count()];
            int i = 0;

            foreach (PropertyInfo property in properties)
            {
                // Values are formatted in name order, so AcaoNumerico comes before
                // DataHoraOperacao. A bool formats as True or False, and a null NSU as an empty
                // slot.
                objetoACalcularHashCode += "{" + i + "}|";
                argumentosDoObjetoACalcularHashCode[i] = property.GetValue(this, null);
                i++;
            }
            // Hashes the whole formatted text, so two equal instances yield the same text and
            // therefore the same hash within one process.
            int result = string.Format(objetoACalcularHashCode, argumentosDoObjetoACalcularHashCode).GetHashCode();

            return result;
        }
    }
}
