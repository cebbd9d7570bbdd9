/*
 * Holds one checkout sale as an NHibernate entity: its ECF counters and dates, consumer and
 * vehicle data, items, payments, fiscal document and tax totals. Computed properties derive what
 * the sale screen and payment flow read: the amount still owed, the credit-note and cheque balance
 * that governs this sale, the kind and number of its fiscal document, and the person it is charged
 * to, with Conveniado ahead of Cliente. The credit-note balance is cached in a private field.
 * SaldoCreditoPrazoApresentacaoTela overwrites that field on every read, and
 * SaldoNotaPrazoTelaTempoReal subtracts the net total from it. Equality and hash codes are
 * computed by reflection over simple-typed public properties, so they follow current values rather
 * than identity.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Every member is virtual, which NHibernate needs in order to build lazy-loading proxies of
    /// the entity.
    /// </summary>
    public class Venda
    {
        public virtual int Id { get; set; }

        public virtual Caixa Caixa { get; set; }

        /// <summary>
        /// Data e Hora da Abertura da Operação no armazenamento do ECF/PAF-ECF
        /// </summary>
        public virtual DateTime DataHoraInicioOperacaoECF { get; set; }

        /// <summary>
        /// Data e Hora da Abertura da Operação no Software Caixa Fácil/Relógio do CPU
        /// </summary>
        public virtual DateTime DataHoraInicioOperacaoCPU { get; set; }

        /// <summary>
        /// Data do Movimento Informada pelo ECF no momento da abertura da venda
        /// Usada para relatórios de totais de venda/vespertino
        /// </summary>
        public virtual DateTime DataMovimentoECF { get; set; }

        /// <summary>
        /// ValorTotalLiquido
        /// </summary>
        public virtual Double ValorTotalLiquido { get; set; }

        public virtual SituacoesVenda Situacao { get; set; }
        /// <summary>
        /// Int16 mirror of Situacao, converted by plain casts in both directions. Setting a number
        /// with no named SituacoesVenda member stores it unchanged, because enum casts are
        /// unchecked. The other Numerico properties below follow the same pattern.
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            get { return (Int16)this.Situacao; }
            set { this.Situacao = (SituacoesVenda)value; }
        }

        /// <summary>
        /// Número sequencial de cada venda/não fiscal cupom fiscal Reimpressão (1 significa a primeira venda/não fiscal/cupom fiscal/reimpressão, 2 a segunda e assim por diante.
        /// </summary>
        public virtual Int32 NumeroCRO { get; set; }
        /// <summary>
        /// Número do COO do último Cupom Fiscal dentro da venda. 0 Significa que não teve cupom fiscaal ou ainda não foi emitido o cupom
        /// </summary>
        public virtual Int32 NumeroCCF { get; set; }
        /// <summary>
        /// Número do COO do Maior Cupom Fiscal/CRO da Reimpressão/CRO de Venda/Não Fiscal. Valor que é gerado pelo contador do ECF
        /// </summary>
        public virtual Int32 NumeroCOO { get; set; }

        public virtual ECF ECF { get; set; }

        public virtual String CPF_CNPJ_Consumidor { get; set; }

        public virtual String Endereco_Consumidor { get; set; }

        public virtual String NomeConsumidor { get; set; }

        public virtual ISet<ItemVenda> Itens { get; set; }

        public virtual ISet<Pagamento> Pagamentos { get; set; }

        public virtual Pessoa Cliente { get; set; }

        /// <summary>
        /// Indica que a venda foi iniciada no ecf
        /// </summary>
        public virtual Boolean Iniciada { get; set; }

        /// <summary>
        /// Conveniado - quem Ordenou o Serviço/Compra.
        /// </summary>
        public virtual Conveniado Conveniado { get; set; }

        /// <summary>
        /// Veiculo
        /// </summary>
        public virtual Veiculo Veiculo { get; set; }

        /// <summary>
        /// Define se deve bloquear o pagamento na nota a prazo para aquela venda.
        /// </summary>
        public virtual Boolean BloquearPagamentoCreditoPrazo { get; set; }

        /// <summary>
        /// Define se deve bloquear o pagamento a prazo para aquela venda (Cheque)
        /// </summary>
        public virtual Boolean BloquearPagamentoCreditoCheque { get; set; }

        /// <summary>
        /// Define as funções liberadas nesta venda mediante senha. Funções liberadas permanecem liberadas
        /// até que a venda seja toda finalizada (Pagamentos emitidos e impressos)
        /// </summary>
        public virtual FuncoesLiberadasComSenha FuncoesLiberadasComSenha { get; set; }


        public virtual Int16 FuncoesLiberadasComSenhaNumerico
        {
            get { return (Int16)this.FuncoesLiberadasComSenha; }
            set { this.FuncoesLiberadasComSenha = (FuncoesLiberadasComSenha)value; }
        }

        public virtual ClienteAvulso ClienteAvulso { get; set; }


        public virtual Funcionario FuncionarioResponsavel { get; set; }
        public virtual Funcionario FuncionarioAtendente { get; set; }


        /// <summary>
        /// Assinatura do cliente que vem da chamada via Smart POS.
        /// </summary>
        public virtual String assinaturaClienteSmartPos { get; set; }

        /// <summary>
        /// Texto obtido quando utiliza e efetua uma venda com Cartao Fidelidade.
        /// </summary>
        public virtual String TextoCartaoFidelidade { get; set; }

        /// <summary>
        /// Texto obtido quando é feito um pagamento de venda identificado por cartão de credito.
        /// </summary>
        public virtual String TextoSaldoCredito { get; set; }

        public virtual String TextoConsumoMedioVeiculo { get; set; }

        /// <summary>
        /// Indica como o Cliente foi identificado dentro da Venda.
        /// </summary>
        public virtual ModosIdentificacaoPessoa ModoIdentificacaoCliente { get; set; }

        public virtual Int16 ModoIdentificacaoClienteNumerico
        {
            get { return (Int16)this.ModoIdentificacaoCliente; }
            set { this.ModoIdentificacaoCliente = (ModosIdentificacaoPessoa)value; }
        }


        /// <summary>
        /// Flag de autorização do usuario para itens na venda que ultrapassam os existencia. Somente para nota a prazo.
        /// </summary>
        public virtual Boolean UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo { get; set; }

        /// <summary>
        /// Flag de autorização do usuario para itens na venda que ultrapassam os existencia. Somente para cheques.
        /// </summary>
        public virtual Boolean UsuarioAutorizouVendaItemUltrapassaSaldoCheque { get; set; }

        /// <summary>
        /// Valor que pode quitar pagamento a prazo quando usuario confirmou messageBox de autorizacao.
        /// </summary>
        public virtual Double ValorPagamentoNotaPrazoAutorizadoUsuario { get; set; }

        public virtual Double ValorPagamentoChequeAutorizadoUsuario { get; set; }

        /// <summary>
        /// Valor do Total do Subtotal da Venda que será descontado..
        /// </summary>
        public virtual Double ValorDescontoSubtotal { get; set; }

        public virtual Double ValorTrocoDinheiroAutorizado { get; set; }
        public virtual Double ValorTrocoCartaoAutorizado { get; set; }
        public virtual Double ValorTrocoChequeAutorizado { get; set; }

        /// <summary>
        /// Indicado quando a venda já emitiu o comprovante de recebimento nao fiscal generico
        /// </summary>
        public virtual Boolean EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }

        /// <summary>
        /// Número que o cupom fiscal que se refere uma determinada venda foi vinculado
        /// </summary>
        public virtual Int32 NumeroCONF { get; set; }

        /// <summary>
        /// Utilizado caso algum servidor onde o sistema rode tenha o serviço para calculo automatico de haver ativo.
        /// </summary>
        public virtual HaverAdiantamento HaverGerado { get; set; }

        /// <summary>
        /// Mensagem que deva ser exibida quando possivel. Atualmente esta propriedade está sendo utilizada para exibir mensagem ao usuário logo após delete de item no caso de o usuário
        /// estar com abastecimentos ou instalação de lubrificantes e articulação da venda no programa interno pendente.
        /// </summary>
        public virtual String MensagemInformacoesAbastecimentos { get; set; }

        public virtual Int16 NumeroPDVOrigem { get; set; }

        /// <summary>
        /// Referencia do cliente cujos produtos vendidos serão baseados em preferencia especial do cliente referenciado.
        /// </summary>
        public virtual Cliente ClientePrecoEspecial { get; set; }

        public virtual Int32 HashCodePAFECF { get; set; }

        public virtual TiposVenda TipoVenda { get; set; }

        public virtual Int16 TipoVendaNumerico
        {
            get { return (Int16)this.TipoVenda; }
            set { this.TipoVenda = (TiposVenda)value; }
        }

        public virtual TiposOrigemVenda TipoOrigemVenda { get; set; }

        public virtual Int16 TipoOrigemVendaNumerico
        {
            get { return (Int16)this.TipoOrigemVenda; }
            set { this.TipoOrigemVenda = (TiposOrigemVenda)value; }
        }

        public virtual TiposValePromocaoImpressos IndicadorValesPromocaoImpressos { get; set; }

        public virtual Int16 IndicadorValesPromocaoImpressosNumerico
        {
            get { return (Int16)this.IndicadorValesPromocaoImpressos; }
            set { this.IndicadorValesPromocaoImpressos = (TiposValePromocaoImpressos)value; }
        }

        /// <summary>
        /// Caso seja operação de troco com identificador de que para esta venda temos itens de troco e não de venda
        /// </summary>
        public virtual ISet<ItemTrocoOperacao> ItensTroco { get; set; }

        /// <summary>
        /// DocumentoFiscalVinculado (NFC-e ou NFe que foi vinculada por nota manual/identificada pelo cpf)
        /// </summary>
        public virtual DocumentoFiscal DocumentoFiscal { get; set; }

        /// <summary>
        /// GUID da venda
        /// </summary>
        public virtual Guid Guid { get; set; }

        public virtual String DadosNFManualVinculada { get; set; }

        /// <summary>
        /// Empresa referente a venda
        /// </summary>
        public virtual int EmpresaId { get; set; }

        public virtual String NomeEmpresa { get; set; }

        public virtual ControlePontuacaoProgramasFidelidade ControlePontuacaoProgramasFidelidade { get; set; }

        public virtual System.Collections.Generic.List<FichaPreConta> FichasBaixadasNestaVenda { get; set; }

        /// <summary>
        /// Flag utilizada para nunca imprimir no comprovante os consumos da preconta no estilo especial 
        /// de abastecimento.
        /// </summary>
        public virtual bool AbastecendoMaquinaAgricola { get; set; }

        public virtual EnvioEmail DadosBasicosUltimoEnvioEmailComprovante { get; set; }

        public virtual IndicadorPresenca IndicadorPresenca { get; set; }

        public virtual short IndicadorPresencaNumerico
        {
            get { return (Int16)this.IndicadorPresenca; }
            set { this.IndicadorPresenca = (IndicadorPresenca)value; }
        }

        public virtual bool IndicadorIntermediador { get; set; }
        public virtual string CNPJIntermediador { get; set; }

        public virtual string IdEmpresaNoIntermediador { get; set; }


        public virtual String IdVendaSmart { get; set; }

        public virtual int IdSmartPos { get; set; }

        public virtual String CustomTefReceipts { get; set; }

        public virtual String ExcluiIcmsBaseCalcPisCofins { get; set; }

        public virtual String NumCartaoClientePaa { get; set; }

        public virtual String NumCpfCnpjPromocao { get; set; }

        public virtual string AdquirenteSmartPos { get; set; }

        public virtual double qBCMono { get; set; }

        public virtual double vICMSMono { get; set; }

        public virtual double qBCMonoReten { get; set; }

        public virtual double vICMSMonoReten { get; set; }

        public virtual double qBCMonoRet { get; set; }

        public virtual double vICMSMonoRet { get; set; }

        public virtual DescontoApp99 DescontoApp99 { get; set; }

        public virtual double ValorBaseCBSIBS { get; set; }

        public virtual double ValorDifIBSUF { get; set; }
        public virtual double ValorIBSUFDev { get; set; }
        public virtual double ValorIBSUF { get; set; }

        public virtual double ValorDifIBSMun { get; set; }
        public virtual double ValorIBSMunDev { get; set; }
        public virtual double ValorIBSMun { get; set; }

        public virtual double ValorDifCBS { get; set; }
        public virtual double ValorCBSDev { get; set; }
        public virtual double ValorCBS { get; set; }

        public virtual double ValorIBSMono { get; set; }
        public virtual double ValorCBSMono { get; set; }

        public virtual double ValorIBSMonoReten { get; set; }
        public virtual double ValorCBSMonoReten { get; set; }

        public virtual double ValorIBSMonoRet { get; set; }
        public virtual double ValorCBSMonoRet { get; set; }

        public virtual double ValorIBSMonoDif { get; set; }
        public virtual double ValorCBSMonoDif { get; set; }

        public virtual bool TemCBSIBS
        {
            // True when at least one item with CBS/IBS data is still Valido, so cancelling the
            // only such item turns the flag off. Items in any other situation are ignored. Reading
            // it enumerates Itens, which also happens whenever Equals or GetHashCode runs.
            get => Itens.Count(x => x.TemCBSIBS && x.Situacao == SituacoesItemVenda.Valido) > 0;
        }

        /// <summary>
        /// Cached credit-note balance behind SaldoNotaPrazoTelaTempoReal. Double.MinValue marks it
        /// as not yet loaded, and SaldoCreditoPrazoApresentacaoTela overwrites it on every read.
        /// </summary>
        private Double valorSaldoCreditoPrazoApresentacaoTela = Double.MinValue;

        /// <summary>
        /// Starts every collection empty and non-null so that members such as TemCBSIBS and
        /// SaldoAPagar can enumerate them. OrderedSet keeps items and payments in insertion order.
        /// </summary>
        public Venda()
        {
            Itens = new OrderedSet<ItemVenda>();
            Pagamentos = new OrderedSet<Pagamento>();
            ItensTroco = new OrderedSet<ItemTrocoOperacao>();
            FichasBaixadasNestaVenda = new System.Collections.Generic.List<FichaPreConta>();
            ControlePontuacaoProgramasFidelidade = new ControlePontuacaoProgramasFidelidade();
        }

        /// <summary>
        /// Opens a sale. Besides the origin and the consumer document, it marks the sale as
        /// started, open and a common sale, none of which the parameterless constructor sets.
        /// </summary>
        public Venda(TiposOrigemVenda tiposOrigemVenda, string CPF_CNPJ_Consumidor)
            : this()
        {
            this.TipoOrigemVenda = tiposOrigemVenda;
            this.CPF_CNPJ_Consumidor = CPF_CNPJ_Consumidor;
            this.Iniciada = true;
            this.Situacao = SituacoesVenda.Aberta;
            this.TipoVenda = TiposVenda.VendaComum;
        }

        public virtual Double ValorTotalNF { get; set; }

        /// <summary>
        /// Recupera saldo restante da Nota a Prazo para exibição de informação na tela de venda em tempo real.
        /// O valor do Saldo subtrai o valor total liquido da venda
        /// </summary>
        public virtual Double SaldoNotaPrazoTelaTempoReal
        {
            get
            {
                Double saldo;
                // The balance is loaded only on the first read. Later reads reuse the cached value
                // and only subtract the current net total again.
                if (valorSaldoCreditoPrazoApresentacaoTela == Double.MinValue)
                {
                    // Reading this property stores the governing balance in the cache as a side
                    // effect. It returns null when the sale is blocked or has no governing
                    // balance.
                    var pessoa = this.SaldoCreditoPrazoApresentacaoTela;

                    // With no governing balance there is nothing to show, so 0 is returned.
                    if (pessoa == null)
                    {
                        valorSaldoCreditoPrazoApresentacaoTela = Double.MinValue;
                        return 0;
                    }

                    valorSaldoCreditoPrazoApresentacaoTela = pessoa.ValorSaldo;
                }

                // Example: a cached balance of 500 and a net total of 123.456 give 376.544, which
                // is returned as 376.54. A total above the balance gives a negative figure.
                saldo = Math.Round(valorSaldoCreditoPrazoApresentacaoTela - this.ValorTotalLiquido, 2);

                return saldo;
            }
        }

        /// <summary>
        /// Nota Prazo para exibição de informação na tela de venda em tempo real.
        /// </summary>
        public virtual SaldoCredito SaldoCreditoPrazoApresentacaoTela
        {
            get
            {
                // The cache is reset to 0 before any early return, so each read of this property
                // replaces whatever SaldoNotaPrazoTelaTempoReal had cached.
                valorSaldoCreditoPrazoApresentacaoTela = 0;
                if (this.BloquearPagamentoCreditoPrazo)
                    return null;
                // Cliente goes through an as-cast, so a Pessoa that isn't a Cliente reaches
                // CacheDados as null, alongside the Conveniado and the Veiculo.
                var saldoCreditoDeterminante = CacheDados.DefinirSaldoCreditoNotaPrazoDeterminante(this.Cliente as Cliente, this.Conveniado, this.Veiculo);
                if (saldoCreditoDeterminante == null)
                    return null;
                //Se a venda tiver um conveniado associado, então o que determina a nota a prazo é a propria, não importam os saldos do cliente
                if ((saldoCreditoDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Cliente && this.Conveniado != null && this.Conveniado.Id > 0))
                    return null;

                // This point is reached unless the determinant is a Cliente balance overridden by
                // a saved Conveniado. A determinant of Conveniado or Veiculo type is returned even
                // when a Conveniado is set. Its ValorSaldo becomes the cached figure.
                valorSaldoCreditoPrazoApresentacaoTela = saldoCreditoDeterminante.ValorSaldo;

                return saldoCreditoDeterminante;
            }
        }

        /// <summary>
        /// Recupera saldo restante de Cheque para exibição de informação na tela 
        /// Será utilizado preferencialmente o saldo do conveniado e caso não possua usaremos os dados de salto de cheque dos clientes
        /// </summary>
        public virtual SaldoCredito SaldoCreditoChequeDeterminante
        {
            get
            {
                object pessoaCredito = null;
                // These defaults never leave the method: when neither Conveniado nor Cliente
                // qualifies, pessoaCredito stays null and null is returned.
                Double saldoCredito = double.MaxValue;
                var tipoEntidade = TiposEntidadeCredito.Veiculo;

                // The Conveniado is chosen first, but only when it is saved (Id above 0) and has a
                // positive cheque limit parameter. Otherwise the Cliente is tried under the same
                // two rules. Example: a Conveniado with limit 0 and a Cliente with limit 1000
                // yield the Cliente's cheque balance.
                if (this.Conveniado != null && this.Conveniado.Id > 0 && this.Conveniado.ParametroLimiteCreditoCheque > 0)
                {
                    pessoaCredito = this.Conveniado;
                    saldoCredito = this.Conveniado.SaldoCreditoCheque;
                    tipoEntidade = TiposEntidadeCredito.Conveniado;
                }
                else if (this.Cliente != null && this.Cliente.Id > 0 && this.Cliente.ParametroLimiteCreditoCheque > 0)
                {
                    pessoaCredito = this.Cliente;
                    saldoCredito = this.Cliente.SaldoCreditoCheque;
                    tipoEntidade = TiposEntidadeCredito.Cliente;
                }

                if (pessoaCredito == null)
                    return null;

                // A new SaldoCredito is built on each read. Changing ValorSaldo on the result does
                // not alter the entity's SaldoCreditoCheque, because it holds a copied double.
                SaldoCredito saldoCreditoEntidadeDeterminante = new SaldoCredito();
                saldoCreditoEntidadeDeterminante.TipoCredito = TiposCredito.Cheques;
                saldoCreditoEntidadeDeterminante.ValorSaldo = saldoCredito;
                saldoCreditoEntidadeDeterminante.TipoEntidadeCredito = tipoEntidade;
                saldoCreditoEntidadeDeterminante.EntidadeCredito = pessoaCredito;

                return saldoCreditoEntidadeDeterminante;
            }
        }


        public virtual TiposDocumentoFiscal TipoDocumentoFiscal
        {
            get
            {
                // A document counts as present when it is saved or at least carries an
                // identification number. With neither, or with a subtype not listed below, Nenhum
                // is returned. The checks run in order and the first matching type wins.
                if (this.DocumentoFiscal == null || (this.DocumentoFiscal.Id <= 0 && this.DocumentoFiscal.NumeroIdentificacaoDocumento <= 0))
                    return TiposDocumentoFiscal.Nenhum;
                if (this.DocumentoFiscal is CupomFiscal)
                    return TiposDocumentoFiscal.CupomFiscal;
                if (this.DocumentoFiscal is NFCe)
                    return TiposDocumentoFiscal.NFCe;
                if (this.DocumentoFiscal is NFe)
                    return TiposDocumentoFiscal.NFe;
                if (this.DocumentoFiscal is CFeSAT)
                    return TiposDocumentoFiscal.CFeSAT;
                if (this.DocumentoFiscal is NFSe)
                    return TiposDocumentoFiscal.NFSe;

                return TiposDocumentoFiscal.Nenhum;
            }
        }


        public virtual String NomeTipoDocumentoFiscal
        {
            get
            {
                // Unlike TipoDocumentoFiscal, only a saved document (Id above 0) gets a name. An
                // unsaved document that already has a number therefore yields a type but an empty
                // name.
                if (this.DocumentoFiscal == null || this.DocumentoFiscal.Id <= 0)
                    return String.Empty;
                if (this.DocumentoFiscal is CupomFiscal)
                    return "Cupom Fiscal";
                if (this.DocumentoFiscal is NFCe)
                    return "NFC-e";
                if (this.DocumentoFiscal is NFe)
                    return "NF-e";
                if (this.DocumentoFiscal is CFeSAT)
                    return "CF-e";
                if (this.DocumentoFiscal is NFSe)
                    return "RPS";
                return String.Empty;
            }
        }

        /// <summary>
        /// Retorna número interno do último documento fiscal da venda (Número do Cupom, NFC-e ou NF-e)
        /// </summary>
        public virtual Int64 NumeroDocumentoFiscal
        {
            get
            {
                // Without a saved document, the ECF counter NumeroCOO is returned instead, widened
                // to Int64.
                if (this.DocumentoFiscal != null && this.DocumentoFiscal.Id > 0)
                    return this.DocumentoFiscal.NumeroIdentificacaoDocumento;
                return this.NumeroCOO;
            }
        }

        /// <summary>
        /// Referencia da Pessoa que está sendo utilizada nesta venda. Pode ser o Conveniado ou o Cliente.
        /// </summary>
        public virtual Pessoa ObterPessoaVenda
        {
            get
            {
                // Conveniado takes precedence over Cliente, and unsaved ones (Id 0 or less) are
                // skipped. Null means the sale has no identified person.
                if (this.Conveniado != null && this.Conveniado.Id > 0)
                    return this.Conveniado;
                if (this.Cliente != null && this.Cliente.Id > 0)
                    return this.Cliente;
                return null;
            }
        }

        /// <summary>
        /// Propriedades relacionadas ao Veiculo que estão na Tela.
        /// </summary>
        public virtual String PlacaVeiculo
        {
            get { return this.Veiculo == null ? string.Empty : this.Veiculo.Placa; }
            set
            {
                // Setting a plate on a sale with no vehicle attaches a new Veiculo that carries
                // only that plate. MarcaVeiculo's setter does the same, so either setter can
                // create the vehicle.
                if (this.Veiculo == null)
                    this.Veiculo = new Veiculo();
                this.Veiculo.Placa = value;
            }
        }

        public virtual String MarcaVeiculo
        {
            get { return this.Veiculo == null ? string.Empty : Util.SubstringEx(this.Veiculo.Marca, 10); }
            set
            {
                if (this.Veiculo == null)
                    this.Veiculo = new Veiculo();
                this.Veiculo.Marca = value;
            }
        }

        public virtual Int32 Kilometragem { get; set; }

        public virtual String Motorista { get; set; }

        public virtual Int32 Horimetro { get; set; }

        /// <summary>
        /// Saldo restante a pagar da Venda. Será o valor total liquido menos 
        /// a Soma da Lista de Valores (Pagamentos). CASO O SALDO SEJA ZERO OU NEGATIVO RETORNAR ZERO
        /// </summary>
        public virtual Double SaldoAPagar
        {
            get
            {
                // A zero or negative net total means nothing is owed, whatever payments exist.
                if (ValorTotalLiquido <= 0)
                    return 0;

                var saldo = ValorTotalLiquido;

                // Each payment's Valor is subtracted, and the running figure is rounded to 2
                // decimals after every step. ValorTroco is not taken into account. Example: a
                // total of 100 with payments of 30.10 and 50 leaves 19.9. Payments of 60 and 50
                // give -10, which is returned as 0.
                foreach (Pagamento itemPagamento in Pagamentos)
                    saldo = Math.Round(saldo - itemPagamento.Valor, 2);

                return (saldo <= 0) ? 0 : saldo;
            }
        }

        /// <summary>
        /// Nota Fiscal da Venda Externa
        /// </summary>
        public virtual NFModelo1 NotaFiscal { get; set; }

        /// <summary>
        /// Representa o documento impresso gerado no caso de impressão de relatório de conferência da pre conta
        /// </summary>
        public virtual DocumentoECF RelatorioConferenciaPreConta { get; set; }

        /// <summary>
        /// Representa a observação da venda
        /// </summary>
        public virtual string Observacao { get; set; }

        /// <summary>
        /// Representa a observação gerada no caso de vendas de preconta de integrador
        /// </summary>
        public virtual string ObservacaoPreConta { get; set; }

        /// <summary>
        /// Representa o IdFicha gerada no caso de vendas de preconta de integrador
        /// </summary>
        public virtual int IdFichaPreConta { get; set; }

        /// <summary>
        /// Representa o integrador de pre conta que originou a venda.
        /// </summary>
        public virtual IntegradoresPreConta IntegradorPreConta { get; set; }

        public virtual short IntegradorPreContaNumerico
        {
            get { return (Int16)this.IntegradorPreConta; }
            set { this.IntegradorPreConta = (IntegradoresPreConta)value; }
        }

        public virtual string NumeroDocumentoIntegrador { get; set; }

        public virtual string MensagemLeiDeOlhoNoImposto { get; set; }

        public virtual bool JaIncluiuMensagemLeiDeOlhoNoImposto { get; set; }

        public virtual bool IsAutomatica
        {
            get
            {
                // Any sale type other than VendaComum and VendaRPS counts as automatic. So does
                // any sale whose origin is PreVendaTEF, whatever its type.
                return
                    (TipoVenda != TiposVenda.VendaComum && TipoVenda != TiposVenda.VendaRPS)
                    || TipoOrigemVenda == TiposOrigemVenda.PreVendaTEF;
            }
        }

        /// <summary>
        /// Flag for check if sale was made by PAA and need to return a message back to endpoint or to be identified
        /// </summary>
        public virtual bool? IsPAA { get; set; }

        /// <summary>
        /// Compara todas propriedades básicas (primitivas e string) da instância atual (this) comparando com o objeto passado por parâmetro.
        /// Caso todas sejam iguais, retorna true.
        /// </summary>
        /// <param name="obj">Entidade a ser comparada com a atual</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Types must match exactly, so an instance of a derived type, such as a generated
            // proxy, never equals a plain Venda even when all values match.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            System.Reflection.PropertyInfo[] propriedades = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // Only properties of primitive type, String, DateTime or TimeSpan are compared, Id
            // included. Enums, Guid, nullable and reference properties are skipped, so enums are
            // compared only through their Int16 mirrors, and Guid, IsPAA, Itens and Pagamentos not
            // at all. Computed getters in this set run on both objects, so TemCBSIBS, SaldoAPagar
            // and SaldoNotaPrazoTelaTempoReal are evaluated, the last one possibly through
            // CacheDados.
            foreach (var prop in propriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor = prop.GetValue(this, null);
                var valorOutro = prop.GetValue(obj, null);

                // Two null values, such as two unset strings, count as equal. A null on one side
                // only makes the objects differ.
                if (valor != null && valorOutro != null)
                {
                    if (!valor.Equals(valorOutro))
                    {
                        return false;
                    }
                }
                else if ((valor != null && valorOutro == null) || (valor == null && valorOutro != null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hash Code modificado para objetos do tipo entidade. Para cada propriedade do objeto é anexada ao hash final um catactere "|" - um PIPE.
        /// O hash é feito no final e utilizando string.Format.
        /// Exemplo de hashcode:
        ///
        /// .. = ("{0}|{1}|{2}|{3}", p1.GetValue(this, null), p2.GetValue(this, null), p3.GetValue(this, null), p4.GetValue(this, null)).GetHashCode();
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Uses the same property filter as Equals, sorted by name so the placeholder order is
            // stable. The hash follows mutable values, so changing an included property while the
            // object sits in a hashed set such as an OrderedSet can leave it unfindable there.
            var propriedades = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            var formatoHashcode = string.Empty;
            var valoresPropriedades = new object[propriedades.Count()];
            var i = 0;
            foreach (var prop in propriedades)
            {
                // Example: properties A = 1 and B = "x" build the format "{0}|{1}|" and the string
                // "1|x|", whose string hash is returned.
                formatoHashcode += "{" + i + "}|";
                valoresPropriedades[i] = prop.GetValue(this, null);
                i++;
            }
            // string.Format writes null values as empty text and formats numbers and dates with
            // the current culture, so the same values can hash differently under different
            // cultures.
            var resultado = (string.Format(formatoHashcode, valoresPropriedades)).GetHashCode();

            return resultado;
        }
    }
}
