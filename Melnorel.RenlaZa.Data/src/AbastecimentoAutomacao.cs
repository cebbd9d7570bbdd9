/*
 * Represents one fuel delivery read from the forecourt automation: time stamps, start and end
 * meter readings, quantity, unit price, total, fuel, nozzle, attendant, partner customer, discount
 * or surcharge data, integrated-payment details, status and purpose. The copying constructor
 * builds one from an AbastecimentoPendente, starting it as not yet written off and with no fiscal
 * document number. ObterDescricao turns it into a one-line label. Equality compares only simple
 * values, leaving out the Combustivel, Bico, Funcionario and Produto references.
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
    /// Entidade <see cref="AbastecimentoAutomacao"/>.
    /// </summary>
    public class AbastecimentoAutomacao
    {
        #region Propriedades

        /// <summary>
        /// Identificador do abastecimento.<br/>
        /// <i>Obrigatório.</i>
        /// </summary>
        public virtual int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Data e hora do abastecimento. Deve ser preenchido pelos dados que estão na automação (se for campo apenas data, preencher com a data e hora 00:00:00).
        /// </summary>
        public virtual DateTime DataHora
        {
            get;
            set;
        }

        /// <summary>
        /// Data e hora do abastecimento lançado na automação. Deve ser colocado mesmo se for igual a DataHora.
        /// </summary>
        public virtual DateTime DataHoraAutomacao
        {
            get;
            set;
        }

        /// <summary>
        /// Encerrante inicial do bico.
        /// </summary>
        public virtual double EncerranteInicial
        {
            get;
            set;
        }

        /// <summary>
        /// Encerrante final do bico.
        /// </summary>
        public virtual double EncerranteFinal
        {
            get;
            set;
        }

        /// <summary>
        /// Quantidade do abastecimento.
        /// </summary>
        public virtual double Quantidade
        {
            get;
            set;
        }

        /// <summary>
        /// Preço por unidade.
        /// </summary>
        public virtual double PrecoUnitario
        {
            get;
            set;
        }

        /// <summary>
        /// Valor Total do abastecimento.
        /// </summary>
        public virtual double ValorTotal
        {
            get;
            set;
        }

        /// <summary>
        /// Combustível utilizado.
        /// </summary>
        public virtual Combustivel Combustivel
        {
            get;
            set;
        }

        public virtual Bico Bico
        {
            get;
            set;
        }

        /// <summary>
        /// Id of the AbastecimentoPendente this record was copied from; the copying constructor
        /// sets it.
        /// </summary>
        public virtual int IdAbastecimentoPendente
        {
            get;
            set;
        }

        public virtual Funcionario Funcionario
        {
            get;
            set;
        }

        public virtual int NumeroDocumentoFiscal
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as a plain id rather than an object. It stays 0 when the source had no customer,
        /// or had one with an Id of 0 or lower.
        /// </summary>
        public virtual int ClienteConveniadoId
        {
            get;
            set;
        }

        public virtual string NumeroCartaoClienteConveniado
        {
            get;
            set;
        }

        public virtual string NumeroCartaoAtendente
        {
            get;
            set;
        }

        public virtual double PercentualDescontoAcrescimo
        {
            get;
            set;
        }

        public virtual double ValorDescontoAcrescimo
        {
            get;
            set;
        }

        public virtual string NumeroCartaoDescontoAcrescimo
        {
            get;
            set;
        }

        public virtual int IdAbastecimentoNaAutomacao
        {
            get;
            set;
        }

        /// <summary>
        /// Chave dos cálculos de impostos de acordo com o CAT-52/2013 (MD-5 + Base64 dos Valores na M00-Z21)
        /// </summary>
        public virtual int HashCodePAFECF
        {
            get;
            set;
        }

        public virtual bool HashCodePFCBIValido
        {
            get;
            set;
        }

        public virtual Melnorel.RenlaZa.Data.Enum.SituacoesAbastecimentoAutomacao Situacao
        {
            get;
            set;
        }

        /// <summary>
        /// Short mirror of Situacao, used by equality and hashing; the cast accepts any short.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get
            {
                return (short)Situacao;
            }
            set
            {
                Situacao = (Enum.SituacoesAbastecimentoAutomacao)value;
            }
        }

        public virtual int CodigoSistemaPagamentoIntegrado
        {
            get;
            set;
        }

        public virtual string NSUTransacaoSistemaIntegrado
        {
            get;
            set;
        }

        public virtual string CPF_CNPJ_ClienteTransacaoSistemaIntegrado
        {
            get;
            set;
        }

        public virtual Melnorel.RenlaZa.Data.Enum.FinalidadesAbastecimento Finalidade
        {
            get;
            set;
        }

        /// <summary>
        /// Short mirror of Finalidade, cast the same way in both directions.
        /// </summary>
        public virtual short FinalidadeNumerica
        {
            get { return (short)Finalidade; }
            set { Finalidade = (Enum.FinalidadesAbastecimento)value; }
        }

        public virtual Produto Produto
        {
            get;
            set;
        }

        /// <summary>
        /// Número do cartão Cliente da tabela de Precificacao por Automacao PA
        /// </summary>
        public virtual string NumeroCartaoClientePAA
        {
            get;
            set;
        }

        #endregion

        #region Construtores

        public AbastecimentoAutomacao()
            : base()
        {
        }

        public AbastecimentoAutomacao(AbastecimentoPendente ap)
        {
            // Values are copied field by field from the pending delivery; Combustivel and Bico are
            // copied as references even when they are null.
            DataHora = ap.DataHora;
            DataHoraAutomacao = ap.DataHoraAutomacao;
            EncerranteInicial = ap.EncerranteInicial;
            EncerranteFinal = ap.EncerranteFinal;
            Quantidade = ap.Quantidade; 
            PrecoUnitario = ap.PrecoUnitario;
            ValorTotal = ap.ValorTotal;
            Combustivel = ap.Combustivel;
            Bico = ap.Bico;
            // The pending record's own Id goes into IdAbastecimentoPendente, while Id stays 0 for
            // the new record.
            IdAbastecimentoPendente = ap.Id;
            // Every copy starts as NaoBaixado whatever the source's state, and
            // NumeroDocumentoFiscal is forced to 0 below.
            Situacao = Enum.SituacoesAbastecimentoAutomacao.NaoBaixado;

            NumeroDocumentoFiscal = 0;

            CodigoSistemaPagamentoIntegrado = ap.CodigoSistemaPagamentoIntegrado;
            NSUTransacaoSistemaIntegrado = ap.NSUTransacaoSistemaIntegrado;
            CPF_CNPJ_ClienteTransacaoSistemaIntegrado = ap.CPF_CNPJ_ClienteTransacaoSistemaIntegrado;
            IdAbastecimentoNaAutomacao = ap.IdAbastecimentoNaAutomacao;
            NumeroCartaoAtendente = ap.NumeroCartaoAtendente;
            NumeroCartaoClienteConveniado = ap.NumeroCartaoClienteConveniado;
            NumeroCartaoDescontoAcrescimo = ap.NumeroCartaoDescontoAcrescimo;
            PercentualDescontoAcrescimo = ap.PercentualDescontoAcrescimo;
            ValorDescontoAcrescimo = ap.ValorDescontoAcrescimo;
            // Produto, NumeroCartaoClientePAA, HashCodePAFECF and HashCodePFCBIValido are not
            // copied and keep their defaults.
            Finalidade = ap.Finalidade;

            // The attendant is taken only when it exists and has a positive Id, so an employee
            // with Id 0 leaves Funcionario null.
            if (ap.Funcionario != null && ap.Funcionario.Id > 0)
                Funcionario = ap.Funcionario;

            // Only the id is kept. A source customer with Id 42 sets ClienteConveniadoId to 42,
            // while one with Id 0 leaves it at 0.
            if (ap.ClienteConveniado != null && ap.ClienteConveniado.Id > 0)
                ClienteConveniadoId = ap.ClienteConveniado.Id;
        }

        #endregion

        #region Métodos

        public virtual string ObterDescricao()
        {
            // Requires Bico and Combustivel to be set, since both are dereferenced. DataHora uses
            // the current culture's default date and time format, and ValorTotal uses the "c"
            // currency format. For example, nozzle Id 3, fuel Diesel and total 150.5 give "Bico 3
            // (Diesel) - ", then the date, then 150.5 in local currency.
            return string.Format("Bico {0} ({1}) - {2} - {3}", Bico.Id, Combustivel.Descricao, DataHora, ValorTotal.ToString("c"));
        }

        #endregion

        #region Object Overrides

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            bool result;

            if (obj == null || obj.GetType() != GetType())
            {
                result = false;
                return result;
            }

            // Selects the ints, doubles, bool, strings, dates and short mirrors. Combustivel,
            // Bico, Funcionario and Produto, and the enums themselves, are not compared.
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
                    // Meter readings, quantities and prices are doubles compared exactly, so a
                    // rounding difference in any of them makes two deliveries unequal.
                    if (!value1.Equals(value2))
                    {
                        result = false;
                        return result;
                    }
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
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
                // Slots follow name order, so DataHora is formatted before DataHoraAutomacao and
                // EncerranteFinal before EncerranteInicial; null card numbers become empty slots.
                objetoACalcularHashCode += "{" + i + "}|";
                argumentosDoObjetoACalcularHashCode[i] = property.GetValue(this, null);
                i++;
            }
            // A null argument formats as an empty slot, so a null NSU and an empty-string NSU
            // produce the same text and hash, while Equals still tells them apart.
            int result = string.Format(objetoACalcularHashCode, argumentosDoObjetoACalcularHashCode).GetHashCode();

            return result;
        }

        #endregion
    }
}
