using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representação dos dados de uma pré-conta
    /// </summary>
    public class PreConta
    {
        #region Atributos
        /// <summary>
        /// Identificador da pré-conta
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Data e hora da pré-venda que originoou a preConta
        /// </summary>
        public virtual DateTime DataHoraInicioOperacaoCPU { get; set; }

        /// <summary>
        /// Valor total líquido da Pré-Conta
        /// </summary>
        public virtual Double ValorTotalLiquido { get; set; }

        /// <summary>
        /// Situação da pré-conta
        /// </summary>
        public virtual SituacoesVenda Situacao { get; set; }

        /// <summary>
        /// Valor numérico que representa a situação da pré-conta
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            // Numeric mirror of Situacao. Any short value is cast to the enum without checking it.
            get
            {
                return (short)Situacao;
            }
            set
            {
                Situacao = (SituacoesVenda)value;
            }
        }

        /// <summary>
        /// Número CRO da Pré-Conta
        /// </summary>
        public virtual Int32 NumeroCRO { get; set; }

        /// <summary>
        /// Número CCF da Pré-Conta
        /// </summary>
        public virtual Int32 NumeroCCF { get; set; }

        /// <summary>
        /// Número COO da Pré-Conta
        /// </summary>
        public virtual Int32 NumeroCOO { get; set; }

        /// <summary>
        /// CPF/CNPJ do consumidor, no caso do primeiro anuncio(30 ou 31), este campo será preenchido 
        /// após o termino da emissão do comando
        /// </summary>
        public virtual String CPF_CNPJ_Consumidor { get; set; }

        /// <summary>
        /// Endereco do consumidor,no caso do primeiro anuncio(30 ou 31), este campo será preenchido 
        /// após o termino da emissão do comando
        /// </summary>
        public virtual String Endereco_Consumidor { get; set; }

        /// <summary>
        /// Guarda do nome do cliente da pré-venda e é repassado para a venda final
        /// </summary>
        public virtual String NomeConsumidor { get; set; }

        /// <summary>
        /// Itens desta Pré-venda
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ItemPreConta> Itens { get; set; }

        /// <summary>
        /// Cliente da pré-venda
        /// </summary>
        public virtual Pessoa Cliente { get; set; }

        /// <summary>
        /// Este campo indica que pré-venda foi iniciada (possui itens)
        /// </summary>
        public virtual Boolean Iniciada { get; set; }

        /// <summary>
        /// Conveniado da pré-venda
        /// </summary>
        public virtual Conveniado Conveniado { get; set; }

        /// <summary>
        /// Veículo da pré-venda
        /// </summary>
        public virtual Veiculo Veiculo { get; set; }

        /// <summary>
        /// Quais foram as funções que foram liberadas por senha pelo usuário na montagem da pré-conta
        /// </summary>
        public virtual FuncoesLiberadasComSenha FuncoesLiberadasComSenha { get; set; }

        /// <summary>
        /// Valor numérico que representa quais foram as funções que foram liberadas por senha pelo usuário na montagem da pré-conta
        /// </summary>
        public virtual short FuncoesLiberadasComSenhaNumerico
        {
            // Numeric mirror of FuncoesLiberadasComSenha. The cast goes through short, so only
            // values that fit in a short can be stored.
            get
            {
                return (short)this.FuncoesLiberadasComSenha;
            }
            set
            {
                this.FuncoesLiberadasComSenha = (FuncoesLiberadasComSenha)value;
            }
        }

        /// <summary>
        /// Cliente avulso para emissão de NFCe
        /// </summary>
        public virtual ClienteAvulso ClienteAvulso { get; set; }

        /// <summary>
        /// Funcionário responsvável pela montagem da Pré-Conta
        /// </summary>
        public virtual Funcionario FuncionarioResponsavel { get; set; }

        /// <summary>
        /// Guarda o texto descritivo do código de fidelidade do cliente
        /// </summary>
        public virtual String TextoCartaoFidelidade { get; set; }

        /// <summary>
        /// Guarda o texto descritivo do saldo de crédito do cliente
        /// </summary>
        public virtual String TextoSaldoCredito { get; set; }

        /// <summary>
        /// Guarda o texto descritivo do consumo médio do veículo
        /// </summary>
        public virtual String TextoConsumoMedioVeiculo { get; set; }

        /// <summary>
        /// Modo em que o cliente foi identificada na Pré-Conta
        /// </summary>
        public virtual ModosIdentificacaoPessoa ModoIdentificacaoCliente { get; set; }

        /// <summary>
        /// Valor numerico que representa o modo em que o cliente foi identificaado na pré conta
        /// </summary>
        public virtual Int16 ModoIdentificacaoClienteNumerico
        {
            // Numeric mirror of ModoIdentificacaoCliente. Setting it replaces the enum value
            // directly.
            get
            {
                return (Int16)this.ModoIdentificacaoCliente;
            }
            set
            {
                this.ModoIdentificacaoCliente = (ModosIdentificacaoPessoa)value;
            }
        }

        /// <summary>
        /// Flag que indica se o usuário autorizou a liberação da Pré-Conta que estava sem aprovação de saldo de nota a prazo.
        /// Isso acontece quando o usuário comanda a adição/edição de um item de venda que faria que o valor do pagamento de nota a prazo final ultrapassasse o valor total/saldo de nota a prazo do cliente.
        /// O usuário deverá comandar uma liberação desse pagamento na liberação da Pré-Conta.
        /// </summary>
        public virtual bool UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo { get; set; }

        /// <summary>
        /// Flag que indica se o usuário autorizou a liberação da Pré-Conta que estava sem aprovação de saldo de Cheque.
        /// Isso acontece quando o usuário comanda a adição/edição de um item de venda que faria que o valor do pagamento de cheque final ultrapassasse o valor total/saldo de cheque para pagamento de cheque do cliente.
        /// O usuário deverá comandar uma liberação desse pagamento na liberação da Pré-Conta.
        /// </summary>
        public virtual bool UsuarioAutorizouVendaItemUltrapassaSaldoCheque { get; set; }

        /// <summary>
        /// Quando o usuário autoriza a liberação de Pré-Conta com comando 65 em uma que estava sem aprovação por saldo de nota a prazo,
        /// Será registrado aqui o valor referente a essa liberação. Será anulado anulação de itens na Pré-Conta que causem seu cancelamento,
        /// caso ele seja maior o zero.
        /// Será usado em diversas partes do sistema referente ao saldo do cliente quando a pré-conta é liberada.
        /// </summary>
        public virtual double ValorPagamentoNotaPrazoAutorizadoUsuario { get; set; }

        /// <summary>
        /// Quando o usuário autoriza a liberação de Pré-Conta com comando 65 em uma que estava sem aprovação por saldo de Cheque,
        /// Será registrado aqui o valor referente a essa liberação. Será anulado anulação de itens na Pré-Conta que causem seu cancelamento,
        /// caso ele seja maior o zero.
        /// Será usado em diversas partes do sistema referente ao saldo do cliente quando a pré-conta é liberada.
        /// </summary>
        public virtual double ValorPagamentoChequeAutorizadoUsuario { get; set; }

        /// <summary>
        /// Valor do total do desconto aplicado no subtotal da PreVenda, 
        /// </summary>
        public virtual double ValorDescontoSubtotal { get; set; }

        /// <summary>
        /// Valor de troco em dinheiro que o usuário autorizou na liberação da pré-conta
        /// se o troco não foi comandado, estaria maior que o limite parametrizado
        /// </summary>
        public virtual double ValorTrocoDinheiroAutorizado { get; set; }

        /// <summary>
        /// Valor de troco em cartão que o usuário autorizou na liberação da pré-conta
        /// se o troco não foi comandado, estaria maior que o limite parametrizado
        /// </summary>
        public virtual double ValorTrocoCartaoAutorizado { get; set; }

        /// <summary>
        /// Valor de troco em cheque que o usuário autorizou na liberação da pré-conta
        /// se o troco não foi comandado, estaria maior que o limite parametrizado
        /// </summary>
        public virtual double ValorTrocoChequeAutorizado { get; set; }

        /// <summary>
        /// Flag que indica se o pagamento com comando de abastecimento deve ser comprovado emitindo um comprovante não-fiscal
        /// específico para o Posto, e não o comprovante não-fiscal de abastecimento
        /// </summary>
        public virtual bool EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }

        /// <summary>
        /// Guarda o número CONF da Pré-Conta
        /// </summary>
        public virtual Int32 NumeroCONF { get; set; }

        /// <summary>
        /// Caso a Pré-Conta tenha valor de troco, o Caixa Fácil deve gerar um crédito a cliente (Haver).
        /// Este é o identificador da situação deste troco transformado em crédito ao cliente.
        /// </summary>
        public virtual HaverAdiantamento HaverGerado { get; set; }

        /// <summary>
        /// Número do PDV origem da Pré-Conta
        /// </summary>
        public virtual Int16 NumeroPDVOrigem { get; set; }

        /// <summary>
        /// Campo para guardar a indicação de se esta Pré-Conta é uma venda a preço especial (diferente
        /// do cliente que estar inserido na Pré-Conta) ou não
        /// </summary>
        public virtual Cliente ClientePrecoEspecial { get; set; }

        /// <summary>
        /// Campo para guardar o HashCode calculado da Pré-Conta - PAF-ECF
        /// </summary>
        public virtual Int32 HashCodePAFECF { get; set; }

        /// <summary>
        /// Tipo da Pré-Venda
        /// </summary>
        public virtual TiposVenda TipoVenda { get; set; }

        /// <summary>
        /// Valor numérico que representa o tipo da Pré-Venda
        /// </summary>
        public virtual Int16 TipoVendaNumerico
        {
            // Numeric mirror of TipoVenda.
            get
            {
                return (short)this.TipoVenda;
            }
            set
            {
                this.TipoVenda = (TiposVenda)value;
            }
        }

        /// <summary>
        /// Flag que indica se os vales promocionais dos itens desta Pré-Conta foram impressos
        /// </summary>
        public virtual TiposValePromocaoImpressos IndicadorValesPromocaoImpressos { get; set; }

        /// <summary>
        /// Valor numérico que representa o flag que indica se os vales promocionais dos itens desta Pré-Conta foram impressos
        /// </summary>
        public virtual Int16 IndicadorValesPromocaoImpressosNumerico
        {
            // Numeric mirror of IndicadorValesPromocaoImpressos.
            get
            {
                return (short)this.IndicadorValesPromocaoImpressos;
            }
            set
            {
                this.IndicadorValesPromocaoImpressos = (TiposValePromocaoImpressos)value;
            }
        }

        /// <summary>
        /// ID da empresa para geração do código temporario de comparação com a PreVenda
        /// </summary>
        public virtual Int32 EmpresaId { get; set; }

        /// <summary>
        /// Nome da empresa para identificar o caixa adquirente em tabelas de referencia cruzada de vales promocionais
        /// </summary>
        public virtual String NomeEmpresa { get; set; }
        #endregion

        #region Propriedades
        /// <summary>
        /// Obtém a fonte/pessoa que originou a pré-venda <para />
        /// Devolverá a pessoa de maior prioridade na ordem:
        /// Conveniado
        /// Cliente
        /// Caso não tenha, retornará null
        /// </summary>
        public virtual Pessoa ObterPessoaPreConta
        {
            // Conveniado wins over Cliente. An entity with Id 0 or less counts as absent, so an
            // unsaved Conveniado falls through to Cliente. Returns null when neither has a
            // positive Id.
            get
            {
                if (this.Conveniado != null && this.Conveniado.Id > 0)
                {
                    return this.Conveniado;
                }
                else if (this.Cliente != null && this.Cliente.Id > 0)
                {
                    return this.Cliente;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Placa do Veículo do Cliente
        /// </summary>
        public virtual String PlacaVeiculo
        {
            get
            {
                // With no vehicle the getter returns an empty string, not null.
                if (this.Veiculo == null)
                {
                    return String.Empty;
                }
                else
                {
                    return this.Veiculo.Placa;
                }
            }
            set
            {
                // Setting a plate when there is no vehicle creates a new, empty Veiculo and
                // attaches it to this pre-bill.
                if (this.Veiculo == null)
                {
                    this.Veiculo = new Veiculo();
                }

                this.Veiculo.Placa = value;
            }
        }

        /// <summary>
        /// Marca do Veículo do Cliente
        /// </summary>
        public virtual String MarcaVeiculo
        {
            get
            {
                if (this.Veiculo == null)
                {
                    return String.Empty;
                }
                else
                {
                    // The brand is passed through Util.SubstringEx with 10 before it is returned.
                    // The setter stores the value unchanged.
                    return Util.SubstringEx(this.Veiculo.Marca, 10);
                }
            }
            set
            {
                // Like PlacaVeiculo, setting the brand creates a Veiculo when there is none.
                if (this.Veiculo == null)
                {
                    this.Veiculo = new Veiculo();
                }

                this.Veiculo.Marca = value;
            }
        }

        /// <summary>
        /// Kilometragem do Veículo do Cliente
        /// </summary>
        public virtual Int32 Kilometragem { get; set; }

        /// <summary>
        /// Nome do Motorista do Cliente
        /// </summary>
        public virtual String Motorista { get; set; }

        /// <summary>
        /// Retorna o saldo a pagar da Pré-Conta
        /// </summary>
        public virtual Double SaldoAPagar
        {
            get
            {
                // Never negative: a zero or negative net total gives 0. For example, -5.0 gives 0
                // and 42.5 gives 42.5.
                if (this.ValorTotalLiquido <= 0)
                {
                    return 0;
                }
                else
                {
                    Double saldo = this.ValorTotalLiquido;

                    if (saldo > 0)
                    {
                        return saldo;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Nota fiscal da Pré-Conta, se emitida
        /// </summary>
        public virtual NFModelo1 NotaFiscal { get; set; }

        /// <summary>
        /// Observação da Pré-Conta
        /// </summary>
        public virtual String Observacao { get; set; }

        /// <summary>
        /// Observação da PreConta, baseado na venda offline.
        /// </summary>
        public virtual String ObservacaoPreConta { get; set; }

        /// <summary>
        /// Id da Ficha da Pre-Conta
        /// </summary>
        public virtual int IdFichaPreConta { get; set; }

        #endregion

        #region Construtor
        /// <summary>
        /// Construtor
        /// </summary>
        public PreConta()
        {
            // Items start as an empty insertion-ordered set. The other collections and references
            // stay null until they are assigned.
            this.Itens = new OrderedSet<ItemPreConta>();
        }
        #endregion

        #region Associações com relatórios
        /// <summary>
        /// Documento de impressão fiscal do tipo de impressão número 16
        /// Relatório Conferencia Pré Conta
        /// </summary>
        public virtual DocumentoECF RelatorioConferenciaPreConta { get; set; }
        #endregion

        #region Equals e GetHashCode
        /// <summary>
        /// Equality covers only primitive, string and DateTime properties. The computed
        /// PlacaVeiculo, MarcaVeiculo and SaldoAPagar are included, so Equals reads Veiculo. Items,
        /// Cliente and the other references are not compared.
        /// </summary>
        public override bool Equals(Object obj)
        {

            if (this == obj)
            {
                return true;
            }

            // The types must match exactly.
            if ((obj == null) || (obj.GetType() != this.GetType()))
            {
                return false;
            }

            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).ToList())
            {
                Object objVal1 = propertyInfo.GetValue(this, null);
                Object objVal2 = propertyInfo.GetValue(obj, null);

                // Two nulls count as equal. A null on only one side means not equal.
                if (objVal1 != null && objVal2 != null)
                {
                    if (objVal1.Equals(objVal2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((objVal1 == null && objVal2 != null) || (objVal1 != null && objVal2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hashes the "|"-joined values of the same properties, sorted by name. This includes the
        /// getter of MarcaVeiculo, so the hash reflects the shortened brand. Any change to these
        /// fields changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            IOrderedEnumerable<PropertyInfo> orderedProperties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).OrderBy(p => p.Name);

            String stringFormat = String.Empty;
            Object[] vlrProperties = new Object[orderedProperties.Count()];
            Int32 contadorTokenFormat = 0;
            foreach (PropertyInfo propertyInfo in orderedProperties)
            {
                stringFormat += "{" + contadorTokenFormat.ToString() + "}" + "|";
                vlrProperties[contadorTokenFormat] = propertyInfo.GetValue(this, null);
                contadorTokenFormat++;
            }

            return string.Format(stringFormat, vlrProperties).GetHashCode();
        }
        #endregion        
    }
}
