/*
 * Holds a product's stock at one storage location, plus a per-shift summary row that is edited in
 * a grid during shift closing. EstoqueProdutoLocal keeps the stored shelf order and a separately
 * typed grid order, and compares the two to flag an edit. EstoqueProdutoLocalResumoTurno starts
 * from stored quantities and lets a typed transfer quantity, direction and counted quantity
 * override them. From those it recomputes the new shelf quantity and the remaining balance,
 * raising PropertyChanged so the derived columns refresh. In both classes, a minimum value or null
 * in a private field means nothing was typed yet.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Contém os valores que representam o Estoque atual do produto em um determinado Local de Estoque
    /// </summary>
    public class EstoqueProdutoLocal
    {
        public virtual int Id { get; set; }

        public virtual LocalEstoque LocalEstoque { get; set; }

        public virtual Produto Produto { get; set; }

        /// <summary>
        /// Item alterado em 18/05/2012: A partir deste momento as quantidades nos locais de estoque poderão
        /// ser fracionadas. Atenção a isso em todo o programa.
        /// </summary>
        public virtual double Quantidade { get; set; }

        /// <summary>
        /// 22/10/2014 - ID-3116
        /// Validado que a Composição será incluída diretamente no estoque por produto, para serem baixados
        /// automaticamente da Composição e não diretamente.
        /// </summary>
        public virtual double QuantidadeReservada { get; set; }

        /// <summary>
        /// Stored minus reserved, rounded to 3 decimals to drop floating-point noise; e.g. 10 −
        /// 2.3334 gives 7.6666, which becomes 7.667. The result is negative when the reservation
        /// exceeds the stored quantity.
        /// </summary>
        public virtual double QuantidadeRealDisponivel
        {
            get
            {
                return Math.Round(this.Quantidade - this.QuantidadeReservada, 3);
            }
        }

        /// <summary>
        /// Requisição feita em 02/09 no Case 11:2517 - Quantidade máxima deste produto que pode ser
        /// deixada estocada em Estoque Balcão. A idéia é unir tal informação ao Mais Médico.
        /// </summary>
        public virtual double QuantidadeReposicao { get; set; }

        public virtual short OrdemExposicao { get; set; }

        public virtual double UltimaQtdContada { get; set; }

        public virtual DateTime DataHoraUltimaContagem { get; set; }

        /// <summary>
        /// short.MinValue marks that no order was typed in the grid yet, so the getter falls back
        /// to OrdemExposicao. Typing −32768 itself therefore cannot be told apart from never
        /// typing.
        /// </summary>
        private short ordemExposicaoDigitadaGrid = short.MinValue;
        public virtual short OrdemExposicaoEdicaoGrid
        {
            get
            {
                //Retorna a ordem que está no banco caso ainda nunca tenha sido digitada.
                //Isto porque foi solicitado que esta propriedade fosse inicializada com a mesma ordem existente no banco
                //sempre para que antes de uma modificação estas tivessem o mesmo valor. Somente apos
                //um alteração na grid aí passam a ficar diferentes
                if (ordemExposicaoDigitadaGrid == short.MinValue)
                {
                    return this.OrdemExposicao;
                }
                else
                {
                    return ordemExposicaoDigitadaGrid;
                }
            }
            set
            {
                //Atenção se os valores forem iguais executa-se esta ação pois em algum evento do WPF pode estar
                //acontecendo a setagem para este campo, mas sem modificação precisa do teclado.
                if (this.ordemExposicaoDigitadaGrid == value) return;

                this.ordemExposicaoDigitadaGrid = value;
            }
        }

        /// <summary>
        /// True only while the grid value differs from the stored order. Untouched rows read the
        /// stored order back and give false, and typing the same number as stored makes it false
        /// again.
        /// </summary>
        public virtual bool OrdemExposicaoAlterada
        {
            get
            {
                return this.OrdemExposicao != this.OrdemExposicaoEdicaoGrid;
            }
        }

        /// <summary>
        /// Compares every public scalar property, read-only ones included.
        /// QuantidadeRealDisponivel, OrdemExposicaoEdicaoGrid and OrdemExposicaoAlterada take part
        /// alongside the stored fields, while the LocalEstoque and Produto references never do. A
        /// grid edit alone thus makes an otherwise identical instance unequal.
        /// </summary>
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

            // Here we want to compare fields that are primitive type only
            var type = this.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            foreach (var prop in props.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Builds "{0}|{1}|…" over the same scalar properties sorted by name and hashes the
        /// formatted text. Equal instances always yield the same text and therefore the same hash,
        /// and the typed grid order also feeds into it.
        /// </summary>
        public override int GetHashCode()
        {
            // Here we want to generate a hash code from fields that are primitive type only
            var type = this.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            var filteredProps = props.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                      .OrderBy(p => p.Name);

            var mask = string.Empty;
            var values = new object[filteredProps.Count()];

            var index = 0;
            foreach (var prop in filteredProps)
            {
                mask += "{" + index + "}|";
                values[index] = prop.GetValue(this, null);
                index++;
            }

            return string.Format(mask, values).GetHashCode();
        }
    }

    /// <summary>
    /// One product's shelf figures for a shift; with no Equals override, rows compare by reference.
    /// The RecuperadaBD values are the stored baseline, and the DigitadaGrid members overlay typed
    /// input on top of them.
    /// </summary>
    public class EstoqueProdutoLocalResumoTurno : System.ComponentModel.INotifyPropertyChanged
    {
        public int IdEstoqueProdutoLocal { get; set; }
        public Produto Produto { get; set; }

        /// <summary>
        /// Propríedade usada pela ReposicaoDiariaTurnoRadioGridViewModel para fazer filtros na hora de popular a lista do
        /// RadGridView.
        /// </summary>
        public virtual int IndiceNaLista { get; set; }

        /// <summary>
        /// Ordem da prateleira conforme estava no momento da geração do RELATÓRIO COM DADOS INICIAIS para envio ao CaixaCentral.
        /// </summary>
        public virtual int OrdemExposicaoPrateleira { get; set; }

        public virtual double QtdReposicao { get; set; }

        /// <summary>
        /// Quantidade total em estoque (considera o cadastro de prateleira e depósito) do produto em questão neste turno. Desta forma
        /// o Caixa Central seria capaz de recalcular a quantidade no depósito desde que se saiba também o valor atual da prateleira.
        /// Tal número deve ser recalculado pelo CaixaPDV.
        /// </summary>
        public virtual double QtdEstoqueTotalRecuperadaBD { get; set; }

        /// <summary>
        /// Depot quantity is the shift's total stock minus the shelf quantity, rounded to 3
        /// decimals; e.g. a total of 50 and a shelf of 12.5 give 37.5.
        /// </summary>
        public virtual double QtdEstoqueDepositoRecuperadaBD
        {
            get
            {
                return Math.Round(this.QtdEstoqueTotalRecuperadaBD - this.QtdAtualRecuperadaBD, 3);
            }
        }

        /// <summary>
        /// Propriedade informativa. Qtd que existia na prateleira no início do turno (considerando as vendas que tenha sido feitas durante este turno
        /// e também a movimentação de estoque entre depósito x prateleira feita durante este turno)
        /// </summary>
        public double QtdInicialTurno { get { return Math.Round(this.QtdAtualRecuperadaBD + this.QtdVendida - this.QtdTransferidaRecuperadaBDRelativa, 3); } }

        /// <summary>
        /// Recupera a quantidade de vendas para tal produto neste turno
        /// </summary>
        public double QtdVendida { get; set; }

        /// <summary>
        /// Contém a quantidade que foi transferida de um local de estoque para o outro NEste turno (ou seja, da prateleira para o depósito ou do depósito para a prateleira conforme
        /// o valor seja Positivo ou Negativo).
        /// </summary>
        public double QtdTransferidaRecuperadaBDRelativa { get; set; }

        /// <summary>
        /// Propriedade que guarda a quantidade contada na hora do fechamento
        /// </summary>
        public double QtdContadaRecuperadaBD { get; set; }

        /// <summary>
        /// Recupera a quantidade do produto na prateleira no momento do fechamento do turno (ou seja, já considerando a subtração das vendas deste turno
        /// mais as transferências entre depósito x prateleira, na execução de fechamento de turno).
        /// Tal propriedade contém o valor de no momento em que foi salvo, e não o momento da edição desta mercadoria dentro do objeto.
        /// </summary>
        public double QtdAtualRecuperadaBD { get; set; }

        /// <summary>
        /// Propriedade recuperativa.
        /// </summary>
        public Data.Enum.TiposOperacaoTransferenciaLocalEstoque? TipoOperacaoRecuperadoBD
        {
            // Direction comes only from the sign of the stored relative transfer. +10 means
            // EntradaNaPrateleira, −10 means SaidaDaPrateleira, and zero gives null, meaning no
            // stored transfer.
            get
            {
                if (QtdTransferidaRecuperadaBDRelativa > 0) return Data.Enum.TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira;
                else if (QtdTransferidaRecuperadaBDRelativa < 0) return Data.Enum.TiposOperacaoTransferenciaLocalEstoque.SaidaDaPrateleira;
                else return null;
            }
            // Assignments are discarded; the value is always derived from
            // QtdTransferidaRecuperadaBDRelativa.
            set { }
        }

        #region Propriedades que são chamadas por eventos do RADGridView (teclado) e AddressOf LostKeyboardFocus.
        /// <summary>
        /// Variável que guarda o valor que foi Digitado DIRETAMENTE na grid. E somente assume tal valor caso seja digitado algo explicitamente na tela,
        /// ignorando o cálculo automático do sistema DESTA propriedade. O outro campo NOVA QTD ATUAL CALCULADA que aí sim faz o cálculo de toda a
        /// quantidade final. Aqui não faz nada de calculo, apenas é a quantidade transferida explícitamente na Grid
        ///
        /// Para saber se tal propriedade foi alterada, NECESSARIAMENTE usar a propriedade QtdTransferidaRecuperadaBD vs esta respectiva propriedade.
        /// </summary>
        private double qtdTransferidaDigitadaGrid = double.MinValue;
        /// <summary>
        /// The grid holds the transfer as a magnitude, with its direction kept separately in
        /// TipoOperacaoDigitadoGrid. Until something is typed (the field still holds
        /// double.MinValue), it reads back the absolute stored transfer, e.g. 10 for a stored −10.
        /// </summary>
        public double QtdTransferidaDigitadaGrid
        {
            get
            {
                if (this.qtdTransferidaDigitadaGrid == double.MinValue) return Math.Abs(this.QtdTransferidaRecuperadaBDRelativa);
                else return this.qtdTransferidaDigitadaGrid;
            }
            set
            {
                //Prevenção para não ficar chamando o evento sem necessidade
                if (this.qtdTransferidaDigitadaGrid == value) return;

                // Raises NovaQtdAtualCalculada, which depends on this value through
                // QtdTransferidaDigitadaGridRelativa, and QtdSaldoRemanescente, which depends on it.
                this.qtdTransferidaDigitadaGrid = value;

                //Avisa também este campo fazendo o recálculo automática. Ignora a ação resultante de evitar multiplicação.
                if (this.PropertyChanged != null) this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("NovaQtdAtualCalculada"));
                if (this.PropertyChanged != null) this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("QtdSaldoRemanescente"));
            }
        }

        /// <summary>
        /// Retorna o valor da qtd transferida digitada na grid em formato relativo, ou seja, caso a transferência seja de SAIDA então o valor retornado será negativo,
        /// caso entrada, retorna valor positivo. Tal método é robusto e avalia o que está no campo tipoOperacaoDigitadoGrid para decidir.
        /// </summary>
        public double QtdTransferidaDigitadaGridRelativa
        {
            // Signs the typed magnitude by the effective direction: 4 with SaidaDaPrateleira gives
            // −4, and with EntradaNaPrateleira gives +4. With no direction at all, the result is 0
            // even if a quantity was typed.
            get
            {
                if (TipoOperacaoDigitadoGrid == Data.Enum.TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira) return this.QtdTransferidaDigitadaGrid;
                else if (TipoOperacaoDigitadoGrid == Data.Enum.TiposOperacaoTransferenciaLocalEstoque.SaidaDaPrateleira) return this.QtdTransferidaDigitadaGrid * -1;
                else return 0;
            }
        }

        /// <summary>
        /// Propriedade usada e que pode ser exposta para fora no desenvolvimento de alguma feature no futuro.
        /// </summary>
        public double QtdDiferencaTransferenciaAlterada
        {
            // Typed relative transfer minus stored relative transfer, rounded to 2 decimals rather
            // than the 3 used by the other quantities. E.g. a stored +10 and a typed 4 as
            // SaidaDaPrateleira give −4 − 10 = −14.
            get
            {
                return Math.Round(this.QtdTransferidaDigitadaGridRelativa - this.QtdTransferidaRecuperadaBDRelativa, 2);
            }
        }

        /// <summary>
        /// Propriedade que guarda o valor que o usuario efetivamente digitou no sistema.
        /// Se nao houver nada digitado, então o sistema usa a qtd recuperada no BD.
        /// </summary>
        private double qtdContadaDigitadaGrid = double.MinValue;
        /// <summary>
        /// Falls back to the absolute stored count while the field still holds double.MinValue, so
        /// a stored −3 shows as 3. Once something is typed, the typed value is returned as is, sign
        /// included.
        /// </summary>
        public double QtdContadaDigitadaGrid
        {
            get
            {
                if (this.qtdContadaDigitadaGrid == double.MinValue) return Math.Abs(this.QtdContadaRecuperadaBD);
                else return this.qtdContadaDigitadaGrid;
            }
            set
            {
                //Prevenção para não ficar chamando o evento sem necessidade
                if (this.qtdContadaDigitadaGrid == value) return;

                // Raises QtdSaldoRemanescente because the remaining balance is the new shelf
                // quantity minus this count.
                this.qtdContadaDigitadaGrid = value;

                //Avisa também este campo fazendo o recálculo automática. Ignora a ação resultante de evitar multiplicação.
                if (this.PropertyChanged != null) this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("QtdSaldoRemanescente"));
            }
        }

        /// <summary>
        /// Guarda a informação DIGITADA na grid, caso seja null, então foi usado
        /// automaticamente valor sugerido como resultados de somas de qtds sejam elas positivas ou negativas.
        /// </summary>
        private Data.Enum.TiposOperacaoTransferenciaLocalEstoque? tipoOperacaoDigitadoGrid = null;
        /// <summary>
        /// Null in the backing field means no direction was typed, so the stored direction is
        /// returned. As a result, assigning null cannot hide a stored direction; it only reverts to
        /// it.
        /// </summary>
        public Data.Enum.TiposOperacaoTransferenciaLocalEstoque? TipoOperacaoDigitadoGrid
        {
            get
            {
                if (this.tipoOperacaoDigitadoGrid == null) return this.TipoOperacaoRecuperadoBD;
                else return this.tipoOperacaoDigitadoGrid;
            }
            set
            {
                // Repeated assignments of the same direction return here without raising
                // PropertyChanged.
                if (this.tipoOperacaoDigitadoGrid == value) return;

                this.tipoOperacaoDigitadoGrid = value;

                //Avisa também este campo fazendo o recálculo automática. Ignora a ação resultante de evitar multiplicação.
                if (this.PropertyChanged != null) this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("NovaQtdAtualCalculada"));
                if (this.PropertyChanged != null) this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("QtdSaldoRemanescente"));
            }
        }

        /// <summary>
        /// Recomputes the shelf quantity only when transfer data changed; otherwise it returns the
        /// stored one. Example: stored shelf 8, sold 5 and stored transfer +10 give QtdInicialTurno
        /// 8 + 5 − 10 = 3. Typing 6 as EntradaNaPrateleira then yields 3 − 5 + 6 = 4, while leaving
        /// it untouched keeps 8, which the formula would also give.
        /// </summary>
        public double NovaQtdAtualCalculada
        {
            get
            {
                if (this.DadosTransferenciaAlterados) return Math.Round(this.QtdInicialTurno - this.QtdVendida + this.QtdTransferidaDigitadaGridRelativa, 3);
                else return this.QtdAtualRecuperadaBD;
            }
        }

        /// <summary>
        /// Remaining balance, rounded to 3 decimals: new shelf quantity minus counted quantity,
        /// e.g. 4 − 3 = 1. Zero means the count matches the expected shelf quantity.
        /// </summary>
        public double QtdSaldoRemanescente
        {
            get
            {
                return Math.Round(this.NovaQtdAtualCalculada - this.QtdContadaDigitadaGrid, 3);
            }
        }
        #endregion

        /// <summary>
        /// Descrição apenas em formato tipo texto que será usado pelo ERP para montar seu XML de persistencia relativa a prateleira.
        /// </summary>
        public string DescricaoTipo
        {
            // Any non-null direction other than EntradaNaPrateleira reads as "Saída".
            get
            {
                if (this.TipoOperacaoDigitadoGrid == null) return string.Empty;
                else if (this.TipoOperacaoDigitadoGrid == Data.Enum.TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira) return "Entrada";
                else return "Saída";
            }
            // Matching is exact and case-sensitive, accent included, and any other text such as
            // "Saida" sets null, which makes the getter fall back to the stored direction. The
            // assignment goes through TipoOperacaoDigitadoGrid, so PropertyChanged still fires.
            set
            {
                if (value == "Entrada") this.TipoOperacaoDigitadoGrid = Data.Enum.TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira;
                else if (value == "Saída") this.TipoOperacaoDigitadoGrid = Data.Enum.TiposOperacaoTransferenciaLocalEstoque.SaidaDaPrateleira;
                else this.TipoOperacaoDigitadoGrid = null;
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads: the typed magnitude differs from
        /// the stored one, or the direction differs while the typed magnitude is non-zero. Example:
        /// stored +10 and typed 10 as SaidaDaPrateleira have equal magnitudes, but the directions
        /// differ and 10 ≠ 0, so it is true. A stored 0 with a direction chosen but 0 typed gives
        /// false. The double comparison is exact, with no tolerance.
        /// </summary>
        public bool DadosTransferenciaAlterados
        {
            get
            {
                //IMPORTANTE!!! O código do if abaixo representa o "error 8357" que ocorria pois a condição era invertida. Está correta agora. Tal valor
                //é interpretado na execução de fechamento de turno e na execução automática de fechamento de turno. 21/02/2018
                return (Math.Abs(this.QtdTransferidaRecuperadaBDRelativa) != this.QtdTransferidaDigitadaGrid) || this.TipoOperacaoRecuperadoBD != this.TipoOperacaoDigitadoGrid && this.QtdTransferidaDigitadaGrid != 0;
            }
        }

        /// <summary>
        /// Raised only by the typed-value setters, and only for the derived NovaQtdAtualCalculada
        /// and QtdSaldoRemanescente names.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
