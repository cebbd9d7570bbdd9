using System;
using System.Linq;
using System.Reflection;
using FluentNHibernate.Mapping;
using FluentNHibernate;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// Representar cada abastecimento que é recebido da automação
	/// </summary>
    public class AbastecimentoAutomacao
    {
        /// <summary>
        /// Id autoincrementado do PAF-ECF
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Data/hora de armazenamento do abastecimento pendente
        /// </summary>
        public virtual DateTime DataHora { get; set; }
        /// <summary>
        /// Data/hora do abastecimento na automação
        /// </summary>
        public virtual DateTime DataHoraAutomacao { get; set; }
        /// <summary>
        /// Leitura do encerrante antes de abastecer
        /// </summary>
        public virtual double EncerranteInicial { get; set; }
        /// <summary>
        /// Leitura do encerrante depois de abastecer
        /// </summary>
        public virtual double EncerranteFinal { get; set; }
        /// <summary>
        /// Quantidade, PrecoUnitario and ValorTotal are copied as received and never recomputed
        /// here; nothing ties ValorTotal to Quantidade times PrecoUnitario.
        /// </summary>
        public virtual double Quantidade { get; set; }
        /// <summary>
        /// Este dado é bruto, ou seja, o número que veio da automação para Preço Unitário
        /// </summary>
        public virtual double PrecoUnitario { get; set; }
        public virtual double ValorTotal { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Bico Bico { get; set; }
        /// <summary>
        /// Clone para referência pós-retenção para retornar da automação
        /// </summary>
        public virtual int IdAbastecimentoPendente { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        public virtual int NumeroDocumentoFiscal { get; set; }
        /// <summary>
        /// Id do cliente conveniado registrado no abastecimento pendente
        /// </summary>
        public virtual int ClienteConveniadoId { get; set; }
        /// <summary>
        /// Número do cartão conveniado registrado no abastecimento pendente
        /// </summary>
        public virtual string NumeroCartaoClienteConveniado { get; set; }
        public virtual string NumeroCartaoAtendente { get; set; }
        /// <summary>
        /// Número do cartão desconto e acréscimo registrado no abastecimento pendente
        /// </summary>
        public virtual string NumeroCartaoDescontoAcrescimo { get; set; }
        /// <summary>
        /// Percentual cheio recebido da Automação para aplicar Desconto/Acréscimo para definição do preço do combustível neste abastecimento 
        /// </summary>
        public virtual double PercentualDescontoAcrescimo { get; set; }
        /// <summary>
        /// Somatório cheio com o valor real recebido da Automação para aplicar Desconto/Acréscimo para definição do valor total deste abastecimento
        /// </summary>
        public virtual double ValorDescontoAcrescimo { get; set; }
        public virtual int IdAbastecimentoNaAutomacao { get; set; }
        /// <summary>
        /// Being an int property, this field is itself part of Equals and GetHashCode.
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }
        public virtual bool HashCodePFCBIValido { get; set; }
        public virtual SituacoesAbastecimentoAutomacao Situacao { get; set; }
        /// <summary>
        /// Numeric form of Situacao; the setter casts without checking, so an undefined short is
        /// stored as an enum value with no name.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get
            {
                return Convert.ToInt16(Situacao);
            }
            set
            {
                Situacao = (SituacoesAbastecimentoAutomacao)value;
            }
        }
        /// <summary>
        /// Código usado para definir a forma de pagamento
        /// </summary> 
        public virtual int CodigoSistemaPagamentoIntegrado { get; set; }

        /// <summary>
        /// UMA NSU pode ser atribuída a vários abastecimentos em caso de prepago em real ou valor de compra superior a quantidade de litros disponíveis   
        /// </summary>
        public virtual string NSUTransacaoSistemaIntegrado { get; set; }
        /// <summary>
        /// UM CPF/CNPJ associado a várias vendas
        /// </summary>
        public virtual string CPF_CNPJ_ClienteTransacaoSistemaIntegrado { get; set; }
        public virtual FinalidadesAbastecimento Finalidade { get; set; }
        /// <summary>
        /// Same unchecked cast as SituacaoNumerica, for Finalidade.
        /// </summary>
        public virtual short FinalidadeNumerica
        {
            get
            {
                return Convert.ToInt16(Finalidade);
            }
            set
            {
                Finalidade = (FinalidadesAbastecimento)value;
            }
        }
        public AbastecimentoAutomacao() { }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ap"></param>
        public AbastecimentoAutomacao(AbastecimentoPendente ap)
        {
            this.DataHora = ap.DataHora;
            this.DataHoraAutomacao = ap.DataHoraAutomacao;
            this.EncerranteInicial = ap.EncerranteInicial;
            this.EncerranteFinal = ap.EncerranteFinal;
            this.Quantidade = ap.Quantidade;
            this.PrecoUnitario = ap.PrecoUnitario;
            this.ValorTotal = ap.ValorTotal;
            this.Combustivel = ap.Combustivel;
            this.Bico = ap.Bico;
            // Keeps the pending record's Id so the pending record can be rebuilt from this one
            // later.
            this.IdAbastecimentoPendente = ap.Id;

            // Esta propriedade define tudo neste objeto, marcar assim ALTA RETENÇÃO!
            this.Situacao = SituacoesAbastecimentoAutomacao.NaoBaixado;

            // Provisório, depende do sucesso na nota fiscal eletrônica
            this.NumeroDocumentoFiscal = 0;

            this.CodigoSistemaPagamentoIntegrado = ap.CodigoSistemaPagamentoIntegrado;
            this.NSUTransacaoSistemaIntegrado = ap.NSUTransacaoSistemaIntegrado;
            this.CPF_CNPJ_ClienteTransacaoSistemaIntegrado = ap.CPF_CNPJ_ClienteTransacaoSistemaIntegrado;

            this.IdAbastecimentoNaAutomacao = ap.IdAbastecimentoNaAutomacao;

            this.NumeroCartaoAtendente = ap.NumeroCartaoAtendente;
            this.NumeroCartaoClienteConveniado = ap.NumeroCartaoClienteConveniado;
            this.NumeroCartaoDescontoAcrescimo = ap.NumeroCartaoDescontoAcrescimo;
            this.PercentualDescontoAcrescimo = ap.PercentualDescontoAcrescimo;
            this.ValorDescontoAcrescimo = ap.ValorDescontoAcrescimo;
            this.Finalidade = ap.Finalidade;

            // Attendant and conveniado are only carried over when they have a positive Id;
            // otherwise Funcionario stays null and ClienteConveniadoId stays 0.
            if (ap.Funcionario != null && ap.Funcionario.Id > 0)
            {
                this.Funcionario = ap.Funcionario;
            }

            if (ap.ClienteConveniado != null && ap.ClienteConveniado.Id > 0)
            {
                // Only the Id is kept, not the Pessoa reference; the reverse constructor rebuilds
                // a Pessoa holding just that Id.
                this.ClienteConveniadoId = ap.ClienteConveniado.Id;
            }
        }

        public virtual string ObterDescricao()
        {
            // Bico 1 (Gasolina) - 13/05/2013 - R$ 135,15
            return string.Format("Bico {0} ({1}) - {2} - {3}", Bico.Id, Combustivel.Descricao, this.DataHora, this.ValorTotal.ToString("c"));
        }
        /// <summary>
        /// Comparar valores dos campos tratados como PrimaryKeys
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }
            // Reference properties such as Combustivel, Bico and Funcionario are not compared;
            // Finalidade and Situacao count only through their short mirrors.
            foreach (PropertyInfo pi in GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType)))
            {
                var valOriginal = pi.GetValue(this, null);
                var valCheck = pi.GetValue(obj, null);
                if (valOriginal != null && valCheck != null)
                {
                    if (!valOriginal.Equals(valCheck))
                    {
                        return false;
                    }
                }
                else if ((valOriginal == null && valCheck != null) || (valOriginal != null && valCheck == null))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Ajustar o hash code para as PrimaryKeys
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Same name-ordered formatted hash as the other entities; changing any compared field,
            // including Situacao, changes the hash.
            var ProperiesToHash = GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType))
                .OrderBy(p => p.Name);
            var huasehuash = string.Empty;
            object[] Parametros = new object[ProperiesToHash.Count()];
            var position = 0;
            foreach (var prop in ProperiesToHash)
            {
                huasehuash += "{" + position.ToString() + "}|";
                Parametros[position] = prop.GetValue(this, null);
                position++;
            }
            return string.Format(huasehuash, Parametros).GetHashCode();
        }
    }
}
