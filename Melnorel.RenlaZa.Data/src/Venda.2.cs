using System;
using System.Collections.Generic;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Sale record mapped by NHibernate; members are virtual so proxies can override them.
    /// </summary>
    public class Venda
    {
        #region [ Propriedades de Domínio ]

        #region [ Propriedades de Domínio ]

        public virtual int Id { get; set; }

        public virtual Caixa Caixa { get; set; }

        public virtual DateTime DataHoraInicioOperacaoECF { get; set; }

        public virtual DateTime DataHoraInicioOperacaoCPU { get; set; }
        
        public virtual DateTime DataMovimentoECF { get; set; }

        public virtual double ValorTotalLiquido { get; set; }
        public virtual SituacoesVenda Situacao { get; set; }
        /// <summary>
        /// Numeric mirror of Situacao for persistence; setting it casts without a range check, so
        /// an undefined number becomes an enum value with no name.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)Situacao; }
            set { Situacao = (SituacoesVenda)value; }
        }

        public virtual int NumeroCRO { get; set; }

        public virtual int NumeroCCF { get; set; }

        public virtual int NumeroCOO { get; set; }

        public virtual ECF ECF { get; set; }

        public virtual string CPF_CNPJ_Consumidor { get; set; }

        public virtual string Endereco_Consumidor { get; set; }

        public virtual string NomeConsumidor { get; set; }

        public virtual Iesi.Collections.Generic.ISet<ItemVenda> Itens { get; set; }

        public virtual Iesi.Collections.Generic.ISet<Pagamento> Pagamentos { get; set; }

        public virtual Pessoa Cliente { get; set; }

        public virtual bool Iniciada { get; set; }

        public virtual Conveniado Conveniado { get; set; }

        /// <summary>
        /// Informações de Veículo, caso a venda seja realizada com identificação de Veículo
        /// </summary>
        public virtual Veiculo Veiculo { get; set; }

        /// <summary>
        /// Indica que não permitirá pagamento com crédito a prazo
        /// </summary>
        public virtual bool BloquearPagamentoCreditoPrazo { get; set; }

        /// <summary>
        /// Indica que não permitirá pagamento com cheque
        /// </summary>
        public virtual bool BloquearPagamentoCreditoCheque { get; set; }

        public virtual FuncoesLiberadasComSenha FuncoesLiberadasComSenha { get; set; }
        public virtual short FuncoesLiberadasComSenhaNumerico
        {
            get { return (short)FuncoesLiberadasComSenha; }
            set { FuncoesLiberadasComSenha = (FuncoesLiberadasComSenha)value; }
        }

        public virtual ClienteAvulso ClienteAvulso { get; set; }

        public virtual Funcionario FuncionarioResponsavel { get; set; }

        /// <summary>
        /// Texto com nome do Programa Fidelidade, número do cartão e pontuação obtidos
        /// </summary>
        public virtual string TextoCartaoFidelidade { get; set; }

        /// <summary>
        /// Texto com informações do Saldo de Crédito encontrado durante a identificação
        /// da venda
        /// </summary>
        public virtual string TextoSaldoCredito { get; set; }

        /// <summary>
        /// Texto com informação do CONSUMO MÉDIO do Veículo obtidos
        /// </summary>
        public virtual string TextoConsumoMedioVeiculo { get; set; }
      
        public virtual ModosIdentificacaoPessoa ModoIdentificacaoCliente { get; set; }
        public virtual short ModoIdentificacaoClienteNumerico
        {
            get { return (short)ModoIdentificacaoCliente; }
            set { ModoIdentificacaoCliente = (ModosIdentificacaoPessoa)value; }
        }

        public virtual bool UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo { get; set; }

        public virtual bool UsuarioAutorizouVendaItemUltrapassaSaldoCheque { get; set; }

        public virtual double ValorPagamentoNotaPrazoAutorizadoUsuario { get; set; }

        public virtual double ValorPagamentoChequeAutorizadoUsuario { get; set; }

        public virtual double ValorDescontoSubtotal { get; set; }

        public virtual double ValorTrocoDinheiroAutorizado { get; set; }

        public virtual double ValorTrocoCartaoAutorizado { get; set; }
      
        public virtual double ValorTrocoChequeAutorizado { get; set; }

        public virtual bool EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }

        public virtual int NumeroCONF { get; set; }

        public virtual HaverAdiantamento HaverGerado { get; set; }

        public virtual Int16 NumeroPDVOrigem { get; set; }

        public virtual Cliente ClientePrecoEspecial { get; set; }

        public virtual Int32 HashCodePAFECF { get; set; }

        /// <summary>
        /// Tipo do movimento de venda no PDV (Venda, Devolução, Orçamento, etc.).
        /// </summary>
        public virtual TiposVenda TipoVenda { get; set; }
        public virtual Int16 TipoVendaNumerico
        {
            get { return (Int16)TipoVenda; }
            set { TipoVenda = (TiposVenda)value; }
        }

        /// <summary>
        /// Tipo de origem desta venda.
        /// 1 - PDV Normal (escolheu Vender na tela principal).
        /// 2 - Devolução (escolheu Devolução de itens na tela principal).
        /// 3 - Orçamento (escolheu Orçamento na tela principal).
        /// 4 - Recebimento de nota a prazo (escolheu Recebimento de nota já faturada na tela principal).
        /// 5 - Emissão a Partir da NFC-e Modelo 65 Offline(Uso do Usuário).
        /// </summary>
        public virtual TiposOrigemVenda TipoOrigemVenda { get; set; }
        public virtual Int16 TipoOrigemVendaNumerico
        {
            get { return (Int16)TipoOrigemVenda; }
            set { TipoOrigemVenda = (TiposOrigemVenda)value; }
        }

        /// <summary>
        /// Indicador de vales promoção impressos:
        /// 
        /// 0 - Impressos.
        /// 1 - Não Impressos.
        /// 2 - Nenhum Vale Promoção gerado nesta venda.
        /// </summary>
        public virtual TiposValePromocaoImpressos IndicadorValesPromocaoImpressos { get; set; }
        public virtual Int16 IndicadorValesPromocaoImpressosNumerico
        {
            get { return (Int16)IndicadorValesPromocaoImpressos; }
            set { IndicadorValesPromocaoImpressos = (TiposValePromocaoImpressos)value; }
        }

        /// <summary>
        /// Itens de Troco finalizando venda
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ItemTrocoOperacao> ItensTroco { get; set; }

        /// <summary>
        /// Documento Fiscal gerado na venda ou o documento que originou a venda (no caso de uma devolução)
        /// </summary>
        public virtual DocumentoFiscal DocumentoFiscal { get; set; }

        /// <summary>
        /// Guid interno da tabela
        /// </summary>
        public virtual Guid Guid { get; set; }

        /// <summary>
        /// XMLs com informações da NFce/NFe Manual Vinculada em suas respectivas tags infNFe - procNFe caso e SAT-MFe e XML com Informações da Despesa Médica e Odontológica.
        /// </summary>
        public virtual string DadosNFManualVinculada { get; set; }

        public virtual int EmpresaId { get; set; }
        public virtual string NomeEmpresa { get; set; }

        public virtual ControlePontuacaoProgramasFidelidade ControlePontuacaoProgramasFidelidade { get; set; }

        public virtual List<FichaPreConta> FichasBaixadasNestaVenda { get; set; }

        public virtual Boolean AbastecendoMaquinaAgricola { get; set; }

        public virtual EnvioEmail DadosBasicosUltimoEnvioEmailComprovante { get; set; }

        /// <summary>
        /// Available balance of credit on account minus this sale's net total, rounded to 2 places;
        /// example: balance 500.00 and total 120.35 gives 379.65.
        /// </summary>
        public virtual double SaldoNotaPrazoTelaTempoReal
        {
            get
            {
                // Double.MinValue marks "not yet loaded"; reading
                // SaldoCreditoPrazoApresentacaoTela overwrites the field with 0 or the found
                // balance, so later reads reuse a found balance.
                if (valorSaldoCreditoPrazoApresentacaoTela == Double.MinValue)
                {
                    var dadosSaldo = this.SaldoCreditoPrazoApresentacaoTela;

                    // With no applicable balance, 0 is returned and the field is marked as not
                    // yet loaded again, so later reads also return 0.
                    if (dadosSaldo == null)
                    {
                        valorSaldoCreditoPrazoApresentacaoTela = Double.MinValue;
                        return 0;
                    }

                    valorSaldoCreditoPrazoApresentacaoTela = dadosSaldo.ValorSaldo;
                }

                return Math.Round(valorSaldoCreditoPrazoApresentacaoTela - ValorTotalLiquido, 2);
            }
        }

        /// <summary>
        /// Every read resets the cached value and queries CacheDados again, and changes the result
        /// of SaldoNotaPrazoTelaTempoReal as a side effect.
        /// </summary>
        public virtual SaldoCredito SaldoCreditoPrazoApresentacaoTela
        {
            get
            {
                valorSaldoCreditoPrazoApresentacaoTela = 0;

                if (this.BloquearPagamentoCreditoPrazo)
                    return null;

                var dadosSaldo = CacheDados.DefinirSaldoCreditoNotaPrazoDeterminante(this.Cliente as Cliente, this.Conveniado, this.Veiculo);

                if (dadosSaldo == null)
                    return null;
                else if (dadosSaldo.TipoEntidadeCredito == TiposEntidadeCredito.Cliente && this.Conveniado != null && this.Conveniado.Id > 0)
                    return null;

                valorSaldoCreditoPrazoApresentacaoTela = dadosSaldo.ValorSaldo;

                return dadosSaldo;
            }
        }

        /// <summary>
        /// The Conveniado is chosen first, then the Cliente; each only counts if it has a positive
        /// id and a cheque limit above zero; with neither, the result is null.
        /// </summary>
        public virtual SaldoCredito SaldoCreditoChequeDeterminante
        {
            get
            {
                Object Entidade = null;
                // MaxValue is never returned, because without a chosen entity the getter exits
                // with null first.
                double valor = double.MaxValue;
                TiposEntidadeCredito tipoEntidade = TiposEntidadeCredito.Veiculo;

                //Na dúvida vamos sempre priorizar o Conveniado
                if (this.Conveniado != null && this.Conveniado.Id > 0
                    && this.Conveniado.ParametroLimiteCreditoCheque.GetValueOrDefault() > 0)
                {
                    Entidade = this.Conveniado;
                    valor = this.Conveniado.SaldoCreditoCheque;
                    tipoEntidade = TiposEntidadeCredito.Conveniado;
                }
                else if (this.Cliente != null && this.Cliente.Id > 0
                         && this.Cliente.ParametroLimiteCreditoCheque.GetValueOrDefault() > 0)
                {
                    Entidade = this.Cliente;
                    valor = this.Cliente.SaldoCreditoCheque;
                    tipoEntidade = TiposEntidadeCredito.Cliente;
                }

                if (Entidade == null)
                    return null;

                return new SaldoCredito() { TipoCredito = TiposCredito.Cheques, ValorSaldo = valor, TipoEntidadeCredito = tipoEntidade, EntidadeCredito = Entidade };
            }
        }

        public virtual TiposDocumentoFiscal TipoDocumentoFiscal
        {
            get
            {
                // A document with neither a positive id nor a positive number counts as no
                // document; the subclass checks run in this order.
                if (this.DocumentoFiscal == null ||
                    (this.DocumentoFiscal.Id <= 0 &&
                     this.DocumentoFiscal.NumeroIdentificacaoDocumento <= 0))
                {
                    return TiposDocumentoFiscal.Nenhum;
                }
                else if (this.DocumentoFiscal is CupomFiscal)
                {
                    return TiposDocumentoFiscal.CupomFiscal;
                }
                else if (this.DocumentoFiscal is NFCe)
                {
                    return TiposDocumentoFiscal.NFCe;
                }
                else if (this.DocumentoFiscal is NFe)
                {
                    return TiposDocumentoFiscal.NFe;
                }
                else if (this.DocumentoFiscal is CFeSAT)
                {
                    return TiposDocumentoFiscal.CFeSAT;
                }
                else if (this.DocumentoFiscal is NFSe)
                {
                    return TiposDocumentoFiscal.NFSe;
                }
                else
                    return TiposDocumentoFiscal.Nenhum;
            }
        }

        public virtual string NomeTipoDocumentoFiscal
        {
            get
            {
                // Unlike TipoDocumentoFiscal, only the id is checked here, so an unsaved document
                // that already has a number still gives an empty name.
                if (this.DocumentoFiscal == null ||
                    this.DocumentoFiscal.Id <= 0)
                {
                    return string.Empty;
                }
                else if (this.DocumentoFiscal is CupomFiscal)
                {
                    return "Cupom Fiscal";
                }
                else if (this.DocumentoFiscal is NFCe)
                {
                    return "NFC-e";
                }
                else if (this.DocumentoFiscal is NFe)
                {
                    return "NF-e";
                }
                else if (this.DocumentoFiscal is CFeSAT)
                {
                    return "CF-e";
                }
                else if (this.DocumentoFiscal is NFSe)
                {
                    return "RPS";
                }
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Falls back to the COO when the document has no positive id.
        /// </summary>
        public virtual long NumeroDocumentoFiscal
        {
            get
            {
                if (this.DocumentoFiscal != null &&
                    this.DocumentoFiscal.Id > 0)
                {
                    return this.DocumentoFiscal.NumeroIdentificacaoDocumento;
                }
                else
                    return this.NumeroCOO;
            }
        }
        #endregion

        #region [ Campos Usados pelo Caixa Fácil Desktop ]

        /// <summary>
        /// Prefers the Conveniado over the Cliente, each only when its id is positive.
        /// </summary>
        public virtual Pessoa ObterPessoaVenda
        {
            get
            {
                if (this.Conveniado != null
                    && this.Conveniado.Id > 0)
                {
                    return this.Conveniado;
                }
                else if (this.Cliente != null
                         && this.Cliente.Id > 0)
                {
                    return this.Cliente;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Propriedade Virtual que acessa a Placa do Relacionamento com Veículo na Venda para preservar compatibilidade
        /// </summary>
        public virtual string PlacaVeiculo
        {
            get
            {
                if (Veiculo == null)
                    return string.Empty;

                return Veiculo.Placa;
            }
            set
            {
                // Setting the plate on a sale without a vehicle creates a new, unsaved Veiculo to
                // hold it.
                if (Veiculo == null)
                    Veiculo = new Veiculo();

                Veiculo.Placa = value;
            }
        }

        /// <summary>
        /// Propriedade Virtual que acessa a Marca do Relacionamento com Veículo na Venda para preservar compatibilidade
        /// Se a marca informada ultrapassar mais de 10 caracteres será subtraído para caber na informação
        /// </summary>
        public virtual string MarcaVeiculo
        {
            get
            {
                if (Veiculo == null)
                    return string.Empty;

                // Only the getter truncates the brand to 10 characters; the full value stays
                // stored on the vehicle.
                return Veiculo.Marca.SubstringEx(10);
            }
            set
            {
                if (Veiculo == null)
                    Veiculo = new Veiculo();

                Veiculo.Marca = value;
            }
        }

        public virtual int Kilometragem { get; set; }

        public virtual string Motorista { get; set; }
        #endregion
        #endregion

        #region [ Propriedades de Apresentação ]

        /// <summary>
        /// Amount left to pay: the net total minus all payments, rounded at each step and floored
        /// at 0; example: 100.00 paid with 30.00 and 80.00 gives 0, not -10.
        /// </summary>
        public virtual double SaldoAPagar
        {
            get
            {
                if (this.ValorTotalLiquido <= 0)
                    return 0;

                double saldo = this.ValorTotalLiquido;

                // Pagamentos must not be null here; the constructor fills it, but a mapping that
                // sets null would throw.
                foreach (Pagamento p in this.Pagamentos)
                {
                    saldo = Math.Round(saldo - p.Valor, 2);
                }

                if (saldo <= 0)
                    return 0;

                return saldo;
            }
        }

        private double valorSaldoCreditoPrazoApresentacaoTela = Double.MinValue;

        public virtual NFModelo1 NotaFiscal { get; set; }

        public virtual string MensagemLeiDeOlhoNoImposto { get; set; }

        public virtual bool JaIncluiuMensagemLeiDeOlhoNoImposto { get; set; }
        #endregion

        #region [ Construtores ]
        /// <summary>
        /// Collections start out empty and ordered so that items and payments keep their insertion
        /// order before being persisted.
        /// </summary>
        public Venda()
        {
            this.Itens = new OrderedSet<ItemVenda>();
            this.Pagamentos = new OrderedSet<Pagamento>();
            this.ItensTroco = new OrderedSet<ItemTrocoOperacao>();
            FichasBaixadasNestaVenda = new List<FichaPreConta>();
            this.ControlePontuacaoProgramasFidelidade = new ControlePontuacaoProgramasFidelidade();
        }
        #endregion

        #region [ Mapeados Aqui ]

        public virtual DocumentoECF RelatorioConferenciaPreConta { get; set; }

        #endregion

        #region [ Estas propriedades são utilizados pela venda bonificada ]

        /// <summary>
        /// Guarda a observação que o usuário pode realizar durante a venda normal
        /// </summary>
        public virtual string Observacao { get; set; }

        /// <summary>
        /// Guarda a observação que pode ser alterado durante a conferência da pré-conta
        /// </summary>
        public virtual string ObservacaoPreConta { get; set; }

        public virtual int IdFichaPreConta { get; set; }
        #endregion

        #region [ Implementação do Equals ]

        /// <summary>
        /// Reflective equality as in Veiculo over settable properties; computed read-only
        /// properties such as SaldoAPagar, SaldoNotaPrazoTelaTempoReal and
        /// NumeroDocumentoFiscal are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            Type type = GetType();

            foreach (var propertyInfo in type.GetProperties())
            {
                if (propertyInfo.CanWrite && (propertyInfo.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(propertyInfo.PropertyType)))
                {
                    object propValueThis = propertyInfo.GetValue(this, null);

                    object propValueOther = propertyInfo.GetValue(obj, null);

                    if (propValueThis != null && propValueOther != null)
                    {
                        if (!propValueThis.Equals(propValueOther))
                        {
                            return false;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (propValueThis == null && propValueOther != null || propValueThis != null && propValueOther == null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Hash built from the same properties as Equals; it changes whenever any of them
        /// changes.
        /// </summary>
        public override int GetHashCode()
        {
            //Linha abaixo é responsável por obter todas as propriedades na classe que sejam primitivas
            //dados primitivos
            var primitives = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
              .Where(p => p.CanWrite && (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
              .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new object[primitives.Count()];

            int i = 0;
            foreach (var item in primitives)
            {
                format += "{" + i.ToString() + "}|";
                values[i] = item.GetValue(this, null);
                i++;
            }

            return (String.Format(format, values)).GetHashCode();
        }
        #endregion
    }
}
