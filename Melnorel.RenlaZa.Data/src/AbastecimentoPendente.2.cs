using System;
using System.Linq;
using System.Reflection;
using FluentNHibernate.Mapping;
using FluentNHibernate;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// Representa os abastecimentos recebidos da Automação com discriminação de PDV, 
	/// finalidade (controlar operadores usando perfil de bico para abastecimento) e 
	/// qual a situação do mesmo (se está livre, em uso por outro PDV ou em uso pelo próprio PDV na opção consulta aos abastecimentos pendentes).
	/// Estes dados serão persistidos caso estejam Livres. Caso estejam Bloqueados só muda o status para Livre e marca para ser gravado caso haja movimento ou caso alguém recarregue a consulta de abastecimentos. 
	/// </summary>
    public class AbastecimentoPendente
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataHora { get; set; }
        public virtual DateTime DataHoraAutomacao { get; set; }
        public virtual double EncerranteInicial { get; set; }
        public virtual double EncerranteFinal { get; set; }
        public virtual double Quantidade { get; set; }
        /// <summary>
        /// Valor recebido da automação (COM A POTENCIAL DIFERENÇA!!!)
        /// </summary>
        public virtual double PrecoUnitario { get; set; }
        /// <summary>
        /// Valor total calculado pelos componentes usados para o abastecimento (UM POUCO DEPOIS DA OBTENÇÃO DOS DADOS VIA COMPONENTES)
        /// </summary>
        public virtual double ValorTotal { get; set; }
        public virtual short NumeroPDV { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual int IdVenda { get; set; }
        public virtual Pessoa ClienteConveniado { get; set; }
        public virtual string NumeroCartaoClienteConveniado { get; set; }
        /// <summary>
        /// Para Troco de Turno só será usada a descrição, o IdFuncionario forçadamente precisa ser zerado para não interferir no registro correspondente a esta justificativa
        /// </summary>
        public virtual Funcionario Funcionario { get; set; }
        public virtual string NumeroCartaoAtendente { get; set; }
        /// <summary>
        /// Cheio sem divisão entre as brigadas onde as mesmas atuarão como se cada uma fosse 100%
        /// </summary>
        public virtual double PercentualDescontoAcrescimo { get; set; }
        /// <summary>
        /// Cheios com o Somatório em formato negativo a ser aplicado no FRENTE CAIXA
        /// </summary>
        public virtual double ValorDescontoAcrescimo { get; set; }
        public virtual string NumeroCartaoDescontoAcrescimo { get; set; }
        /// <summary>
        /// Reference back to the stored record; not part of Equals or GetHashCode.
        /// </summary>
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        /// <summary>
        /// Apresentar na consulta dos abastecimentos pendentes (isso faz parte da cisão da lógica com os interruptores digitais da automação)
        /// </summary>
        public virtual TiposManutencaoBicoDetectada ManutencaoBicoDetectada { get; set; }
        /// <summary>
        /// Unchecked cast both ways, same as the other numeric mirrors.
        /// </summary>
        public virtual short ManutencaoBicoDetectadaNumerico
        {
            get
            {
                return Convert.ToInt16(ManutencaoBicoDetectada);
            }
            set
            {
                ManutencaoBicoDetectada = (TiposManutencaoBicoDetectada)value;
            }
        }
        public virtual FinalidadesAbastecimento Finalidade { get; set; }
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
        public virtual int IdAbastecimentoNaAutomacao { get; set; }
        /// <summary>
        /// Será marcado como true ao detectar problema onde próprio Bico do PDV identificar um erro de retroatividade de encerrante pelo método de apresentação
        /// </summary>
        public virtual bool DivergenciaEncerranteDetectada { get; set; }
        /// <summary>
        /// Será marcado como true sempre que encontrar a sublevação de um abastecimento recebido da Automação, assim não terá problemas em não digitar o número do vendedor
        /// </summary>
        public virtual bool NaoAtualizarUltimoEncerrante { get; set; }
        public virtual SituacoesAbastecimentoPendente Situacao { get; set; }
        public virtual short SituacaoNumerica
        {
            get
            {
                return Convert.ToInt16(Situacao);
            }
            set
            {
                Situacao = (SituacoesAbastecimentoPendente)value;
            }
        }
        public virtual string NomeBico
        {
            get
            {
                if (Bico == null)
                {
                    return string.Empty;
                }
                // Example: Bico with Id 3 gives "B3".
                return "B" + Bico.Id.ToString();
            }
        }
        public virtual string DescricaoCombustivel
        {
            get
            {
                if (Combustivel == null)
                {
                    return "";
                }
                return Combustivel.Descricao;
            }
        }
        public virtual string NomeAtendente
        {
            get
            {
                if (Funcionario == null)
                {
                    return "";
                }
                return Funcionario.Nome;
            }
        }
        public virtual string QuantidadeComUnidadeMedida
        {
            get
            {
                // Always three decimals in the current culture, e.g. 12.5 gives "12.500" or
                // "12,500".
                var quantidadeFormatada = Quantidade.ToString("0.000");
                var siglaUnidade = this.SiglaUnidadeMedida;
                if (string.IsNullOrEmpty(siglaUnidade))
                {
                    return quantidadeFormatada;
                }
                return quantidadeFormatada + " " + siglaUnidade;
            }
        }
        public virtual string SiglaUnidadeMedida
        {
            get
            {
                if (Combustivel == null || Combustivel.Tipo == null)
                {
                    return string.Empty;
                }
                return Combustivel.Tipo.SiglaUnidadeMedida;
            }
        }
        public virtual double ValorDescontoAcrescimoCalculado
        {
            get
            {
                // A stored nonzero value wins; the percentage is used only when the value is
                // exactly 0.
                if (this.ValorDescontoAcrescimo != 0)
                {
                    return this.ValorDescontoAcrescimo;
                }
                // Rounded to 2 places and negated. Example: ValorTotal 100.00 at 5% gives -5.00,
                // so a positive percentage lowers the total and a negative one raises it.
                return Math.Round(this.ValorTotal * (this.PercentualDescontoAcrescimo / 100), 2) * -1;
            }
        }
        public virtual double ValorTotalRecalculado
        {
            get
            {
                // Example: ValorTotal 100.00 and -5.00 calculated give 95.00.
                if (this.ValorDescontoAcrescimoCalculado == 0)
                {
                    return this.ValorTotal;
                }
                return this.ValorDescontoAcrescimoCalculado + this.ValorTotal;
            }
        }
        public AbastecimentoPendente() { }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="aa"></param>
        public AbastecimentoPendente(AbastecimentoAutomacao aa)
        {
            // The Id comes from the stored record's IdAbastecimentoPendente, so this object maps
            // back to the same pending row.
            this.Id = aa.IdAbastecimentoPendente;
            this.DataHora = aa.DataHora;
            this.DataHoraAutomacao = aa.DataHoraAutomacao;
            this.EncerranteInicial = aa.EncerranteInicial;
            this.EncerranteFinal = aa.EncerranteFinal;
            this.Quantidade = aa.Quantidade;
            this.PrecoUnitario = aa.PrecoUnitario;
            this.ValorTotal = aa.ValorTotal;
            // PDV and sale are reset and the status set to Livre, so the rebuilt record is free to
            // be taken by any PDV.
            this.NumeroPDV = 0;
            this.Bico = aa.Bico;
            this.Combustivel = aa.Combustivel;
            this.Situacao = SituacoesAbastecimentoPendente.Livre;
            this.IdVenda = 0;
            this.AbastecimentoAutomacao = aa;
            this.IdAbastecimentoNaAutomacao = aa.IdAbastecimentoNaAutomacao;
            this.NumeroCartaoAtendente = aa.NumeroCartaoAtendente;
            this.NumeroCartaoClienteConveniado = aa.NumeroCartaoClienteConveniado;
            this.NumeroCartaoDescontoAcrescimo = aa.NumeroCartaoDescontoAcrescimo;
            this.PercentualDescontoAcrescimo = aa.PercentualDescontoAcrescimo;
            this.ValorDescontoAcrescimo = aa.ValorDescontoAcrescimo;
            this.ManutencaoBicoDetectada = TiposManutencaoBicoDetectada.Nenhum;
            this.DivergenciaEncerranteDetectada = false;
            // Set true on every rebuild from a stored record.
            this.NaoAtualizarUltimoEncerrante = true;
            this.NSUTransacaoSistemaIntegrado = aa.NSUTransacaoSistemaIntegrado;
            this.CPF_CNPJ_ClienteTransacaoSistemaIntegrado = aa.CPF_CNPJ_ClienteTransacaoSistemaIntegrado;
            this.CodigoSistemaPagamentoIntegrado = aa.CodigoSistemaPagamentoIntegrado;
            this.Finalidade = aa.Finalidade;
            // Ids of 0 or less are treated as no attendant and leave Funcionario null.
            if (aa.Funcionario != null && aa.Funcionario.Id > 0)
            {
                this.Funcionario = aa.Funcionario;
            }

            if (aa.ClienteConveniadoId > 0)
            {
                // Only the Id is set on this Pessoa; other fields stay at their defaults.
                this.ClienteConveniado = new Pessoa { Id = aa.ClienteConveniadoId };
            }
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
            // Includes the computed string properties (NomeBico, DescricaoCombustivel and others)
            // and the double ValorDescontoAcrescimoCalculado, so related objects influence
            // equality through them.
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
            // Hashing evaluates the computed properties too; a null Combustivel.Tipo only gives an
            // empty string, since those getters guard against nulls.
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

        public virtual string ObterDescricao()
        {
            // Bico 1 (Gasolina) - 13/05/2013 - R$ 135,15
            return string.Format("Bico {0} ({1}) - {2} - {3}", Bico != null ? (object)Bico.Id : string.Empty, Combustivel.Descricao, this.DataHoraAutomacao, this.ValorTotal.ToString("c"));
        }
    }
}
