/*
 * Wraps one register entry of any kind (sale, cash in, cash out, expense, income, fuel check,
 * credit or advance, settlement, payment swap or pre-bill tab) so a cash-register inquiry grid can
 * list them all in one shape. Only one of the wrapped references is expected to be set, and every
 * computed property walks the same priority chain and answers from the first non-null one. The
 * values are read-only and recomputed on each get, so callers raise change notices through the
 * Notificar methods after editing the wrapped data. ListaLancamentosGenericos builds the rows from
 * typed lists.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class LancamentoGenerico : INotifyPropertyChanged
    {
        public Venda Venda { get; set; }
        public Afericao Afericao { get; set; }
        public Suprimento Suprimento { get; set; }
        public Sangria Sangria { get; set; }
        public Despesa Despesa { get; set; }
        public Receita Receita { get; set; }
        public HaverAdiantamento Haver { get; set; }
        public Quitacao Quitacao { get; set; }
        public TrocaFormasPagamento TrocaFormasPgto { get; set; }
        public FichaPreConta FichaPreConta { get; set; }

        public bool Cancelado
        {
            get
            {
                // Only sales can be cancelled here; every other entry kind reports false, whatever
                // its own state.
                if (Venda != null)
                {
                    if (Venda.Situacao == SituacoesVenda.CanceladaAntesEncerramento
                        || Venda.Situacao == SituacoesVenda.CanceladaAposEncerramento)
                        return true;
                }
                return false;
            }
        }

        public int NumeroFicha
        {
            get
            {
                // A row with no tab reports 0, so 0 means "not a tab" rather than a real tab
                // number.
                if (FichaPreConta != null)
                    return FichaPreConta.Id;
                else
                    return 0;
            }
        }

        public bool PossuiNFVinculada
        {
            get
            {
                // A linked invoice counts only while it is open or settled, so an invoice in any
                // other state leaves this false.
                if (Venda != null)
                    return Venda.NotaFiscal != null
                        && (Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Aberta
                            || Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Quitada);
                else
                    return false;
            }
        }

        public bool FichaPreContaSaldoRemanescente
        {
            get
            {
                // Both tab flags are false for rows that are not tabs, so they never throw on
                // other entry kinds.
                if (FichaPreConta != null && FichaPreConta.ReservadaParaSaldoRemanescente)
                    return true;
                else
                    return false;
            }
        }

        public bool FichaPreContaAutoatendimento
        {
            get
            {
                if (FichaPreConta != null && FichaPreConta.ReservadaParaAutoatendimento)
                    return true;
                else
                    return false;
            }
        }

        public string DescricaoTipoLancamento
        {
            get {
                // Checked in a fixed order and the first non-null reference wins; a sale recorded
                // as loss or own consumption is labelled CONSUMO instead of VENDA.
                if (Venda != null)
                {
                    if (Venda.TipoVenda == TiposVenda.RegistroPerdaOuConsumoProprio)
                        return "CONSUMO";
                    else
                        return "VENDA";
                }
                else if (Suprimento != null)
                    return "SUPRIMENTO";
                else if (Sangria != null)
                    return "SANGRIA";
                else if (Despesa != null)
                    return "DESPESA";
                else if (Afericao != null)
                    return "AFERIÇÃO";
                else if (Receita != null)
                    return "RECEITA";
                else if (Haver != null)
                {
                    // A credit whose type is neither value drops out of this block and continues
                    // to the settlement and swap checks, usually ending with an empty string.
                    if (Haver.Tipo == TiposHaverAdiantamento.Haver)
                        return "HAVER";
                    else if (Haver.Tipo == TiposHaverAdiantamento.Adiantamento)
                        return "ADIANTAMENTO";
                }

                if (Quitacao != null)
                    return "QUITAÇÃO";
                else if (TrocaFormasPgto != null)
                    return "TROCA";
                
                // Tab rows and empty rows have no label and get an empty string, never null.
                return string.Empty;
            }
        }

        public DateTime DataHora {
            get {
                // Every kind except a tab takes the CPU timestamp of its own record; a sale uses
                // the time its operation started.
                if (Venda != null)
                    return Venda.DataHoraInicioOperacaoCPU;
                else if (Suprimento != null)
                    return Suprimento.DataHoraCPU;
                else if (Sangria != null)
                    return Sangria.DataHoraCPU;
                else if (Despesa != null)
                    return Despesa.DataHoraCPU;
                else if (Afericao != null)
                    return Afericao.DataHoraCPU;
                else if (Receita != null)
                    return Receita.DataHoraCPU;
                else if (Haver != null)
                    return Haver.DataHoraCPU;
                else if (Quitacao != null)
                    return Quitacao.DataHoraCPU;
                else if (TrocaFormasPgto != null)
                    return TrocaFormasPgto.DataHoraCPU;
                else if (FichaPreConta != null)
                    return FichaPreConta.PreConta.DataHoraInicioOperacaoCPU; //data de criação dos dados
                else
                    return DateTime.MinValue;
            }
        }

        public DateTime DataMovimento
        {
            get
            {
                // Takes the business date of the register that owns the entry, which can differ
                // from the calendar date of DataHora.
                if (Venda != null)
                    return Venda.Caixa.DataMovimento;
                else if (Suprimento != null)
                    return Suprimento.Caixa.DataMovimento;
                else if (Sangria != null)
                    return Sangria.Caixa.DataMovimento;
                else if (Despesa != null)
                    return Despesa.Caixa.DataMovimento;
                else if (Afericao != null)
                    return Afericao.Caixa.DataMovimento;
                else if (Receita != null)
                    return Receita.Caixa.DataMovimento;
                else if (Haver != null)
                    return Haver.Caixa.DataMovimento;
                else if (Quitacao != null)
                    return Quitacao.Caixa.DataMovimento;
                else if (TrocaFormasPgto != null)
                    return TrocaFormasPgto.Caixa.DataMovimento;
                else if (FichaPreConta != null)
                    return FichaPreConta.PreConta.DataHoraInicioOperacaoCPU.Date; //data de criação dos dados
                else
                    return DateTime.MinValue;
            }
        }

        public Int16? Turno
        {
            get
            {
                // Shift comes from the owning register; tabs and empty rows give null because they
                // have no register.
                if (Venda != null)
                    return Venda.Caixa.Turno;
                else if (Suprimento != null)
                    return Suprimento.Caixa.Turno;
                else if (Sangria != null)
                    return Sangria.Caixa.Turno;
                else if (Despesa != null)
                    return Despesa.Caixa.Turno;
                else if (Afericao != null)
                    return Afericao.Caixa.Turno;
                else if (Receita != null)
                    return Receita.Caixa.Turno;
                else if (Haver != null)
                    return Haver.Caixa.Turno;
                else if (Quitacao != null)
                    return Quitacao.Caixa.Turno;
                else if (TrocaFormasPgto != null)
                    return TrocaFormasPgto.Caixa.Turno;
                else
                    return null;
            }
        }

        public string NumeroDocumentoEmitido
        {
            get
            {
                // Used as a numeric format string that pads to six digits, e.g. COO 42 becomes
                // "000042".
                string zeros = "000000";

                if (Venda != null)
                {
                    // A fiscal-coupon sale is always padded to six digits; other sale types show
                    // the document number unpadded when it is positive.
                    if(Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal && Venda.DocumentoFiscal != null)
                        return Venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString(zeros);
                    else if (Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT && Venda.NotaFiscal != null)
                        return Venda.NotaFiscal.NumeroNf.Substring(Util.ToInt32(zeros));
                    else if (Venda.DocumentoFiscal != null && Venda.DocumentoFiscal.NumeroIdentificacaoDocumento > 0)
                        return Venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString();
                }
                // If a sale matched none of the cases above it falls through to these checks,
                // which return null when the other references are empty.
                if (Suprimento != null && Suprimento.NumeroCOO > 0)
                {
                    // Register movements printed by a fiscal printer (one with a positive Id) get
                    // the six-digit padding; otherwise the COO is shown as is.
                    if(Suprimento.ECF != null && Suprimento.ECF.Id > 0)
                        return Suprimento.NumeroCOO.ToString(zeros);
                    else
                        return Suprimento.NumeroCOO.ToString();
                }
                else if (Sangria != null && Sangria.NumeroCOO > 0)
                {
                    if(Sangria.ECF != null && Sangria.ECF.Id > 0)
                        return Sangria.NumeroCOO.ToString(zeros);
                    else
                        return Sangria.NumeroCOO.ToString();
                }
                else if (Despesa != null && Despesa.NumeroCOO > 0)
                {
                    if(Despesa.ECF != null && Despesa.ECF.Id > 0)
                        return Despesa.NumeroCOO.ToString(zeros);
                    else
                        return Despesa.NumeroCOO.ToString();
                }
                else if (Afericao != null && Afericao.COO > 0)
                {
                    // Fuel checks have no printer reference, so the padding depends on the cached
                    // fiscal mode: SAT or NFC-e active gives the plain number, otherwise six
                    // digits.
                    if(CacheDados.SATAtivo || CacheDados.NFCeAtiva)
                        return Afericao.COO.ToString();
                    else
                        return Afericao.COO.ToString(zeros);
                }
                else if (Receita != null && Receita.NumeroCOO > 0)
                {
                    if (Receita.ECF != null && Receita.ECF.Id > 0)
                        return Receita.NumeroCOO.ToString(zeros);
                    else
                        return Receita.NumeroCOO.ToString();
                }
                else if (Haver != null && Util.ToInt32(Haver.NumeroDocumento) > 0)
                {
                    if(CacheDados.SATAtivo || CacheDados.NFCeAtiva)
                        return Util.ToInt32(Haver.NumeroDocumento).ToString();
                    else
                        return Util.ToInt32(Haver.NumeroDocumento).ToString(zeros);
                }
                else if (Quitacao != null && Quitacao.NumeroCOO > 0)
                {
                    if (Quitacao.ECF != null && Quitacao.ECF.Id > 0)
                        return Quitacao.NumeroCOO.ToString(zeros);
                    else
                        return Quitacao.NumeroCOO.ToString();
                }
                else if (TrocaFormasPgto != null && TrocaFormasPgto.NumeroCOO > 0)
                {
                    if(TrocaFormasPgto.ECF != null && TrocaFormasPgto.ECF.Id > 0)
                        return TrocaFormasPgto.NumeroCOO.ToString(zeros);
                    else
                        return TrocaFormasPgto.NumeroCOO.ToString();
                }
                else
                    return null;
            }
        }

        public double Valor
        {
            get
            {
                // Sales report their net total, fuel checks, settlements and swaps their total,
                // and tabs their pre-bill's net total; an empty row reports 0.
                if (Venda != null)
                    return Venda.ValorTotalLiquido;
                else if (Suprimento != null)
                    return Suprimento.Valor;
                else if (Sangria != null)
                    return Sangria.Valor;
                else if (Despesa != null)
                    return Despesa.Valor;
                else if (Afericao != null)
                    return Afericao.ValorTotal;
                else if (Receita != null)
                    return Receita.Valor;
                else if (Haver != null)
                    return Haver.Valor;
                else if (Quitacao != null)
                    return Quitacao.ValorTotal;
                else if (TrocaFormasPgto != null)
                    return TrocaFormasPgto.ValorTotal;
                else if (FichaPreConta != null)
                    return FichaPreConta.PreConta.ValorTotalLiquido;
                else
                    return 0;
            }
        }

        public string SiglaSituacaoDocumentoFiscal
        {
            get
            {
                // Only sales whose fiscal document has a positive Id can carry a status code.
                if (Venda != null && Venda.DocumentoFiscal != null && Venda.DocumentoFiscal.Id > 0)
                {
                    // The contingency-timeout sets are checked first, so a document that is also
                    // in a rejected set is shown as CTG, not REJ.
                    if ((CacheDados.IDsNotasAlertaTempoContingencia_NFCe != null && CacheDados.IDsNotasAlertaTempoContingencia_NFCe.Contains(Venda.DocumentoFiscal.Id)) 
                        || (CacheDados.IDsNotasAlertaTempoContingencia_NFSe != null && CacheDados.IDsNotasAlertaTempoContingencia_NFSe.Contains(Venda.DocumentoFiscal.Id)))
                        return "CTG";
                    else if (((CacheDados.IDsNotasEventosContingenciaRejeitados_NFCe != null && CacheDados.IDsNotasEventosContingenciaRejeitados_NFCe.Contains(Venda.DocumentoFiscal.Id))
                        || (CacheDados.IDsNotasEventosContingenciaRejeitados_NFSe != null && CacheDados.IDsNotasEventosContingenciaRejeitados_NFSe.Contains(Venda.DocumentoFiscal.Id)))
                        || Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                        return "REJ";
                }

                // Null means no code is shown, which covers non-sales and documents found in none
                // of the cached sets.
                return null;
            }
        }

        public string NomeTipoDocumentoFiscal
        {
            get
            {
                // Only sales have a fiscal document type; every other row gives null.
                if (Venda != null)
                    return Venda.NomeTipoDocumentoFiscal;

                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The displayed values are computed on read, so nothing notices a change on its own; call
        /// this after the sale's invoice is linked or changes state so bound views read
        /// PossuiNFVinculada again.
        /// </summary>
        public void NotificarAlteracaoNF()
        {
            OnPropertyChanged("PossuiNFVinculada");
        }

        /// <summary>
        /// Call after the wrapped entry gets or changes its document number so bound views refresh
        /// NumeroDocumentoEmitido.
        /// </summary>
        public void NotificarAlteracaoNumeroDocumento()
        {
            OnPropertyChanged("NumeroDocumentoEmitido");
        }

        /// <summary>
        /// Call after the cached contingency or rejected sets change so bound views refresh
        /// SiglaSituacaoDocumentoFiscal.
        /// </summary>
        public void NotificarAlteracaoSituacaoDocumento()
        {
            OnPropertyChanged("SiglaSituacaoDocumentoFiscal");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler unsubscribing on another thread between
            // the check and the call cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public IEnumerable<Pagamento> Pagamentos
        {
            get
            {
                // Only sales, income, settlements and swaps carry payments; all other kinds get a
                // new empty list, so callers never receive null from this branch.
                if (Venda != null)
                    return Venda.Pagamentos;
                else if (Receita != null)
                    return Receita.Pagamentos;
                else if (Quitacao != null)
                    return Quitacao.Pagamentos;
                else if (TrocaFormasPgto != null)
                    return TrocaFormasPgto.Pagamentos;

                return new List<Pagamento>();
            }
        }

        public string SerieDocumentoFiscal
        {
            get
            {
                if (Venda != null)
                {
                    // Each fiscal document type keeps its series in a different place: electronic
                    // invoices on the document itself, coupons on the printer and SAT receipts on
                    // the point of sale.
                    switch (this.Venda.TipoDocumentoFiscal)
                    {
                        case TiposDocumentoFiscal.NFCe:
                            return (this.Venda.DocumentoFiscal as NFCe).Serie;
                        case TiposDocumentoFiscal.NFe:
                            return (this.Venda.DocumentoFiscal as NFe).Serie;
                        case TiposDocumentoFiscal.CupomFiscal:
                            // The printer number is padded to three digits, e.g. printer 5 gives
                            // "005".
                            return this.Venda.ECF.NumeroECF.ToString("000");
                        case TiposDocumentoFiscal.NFSe:
                            return (this.Venda.DocumentoFiscal as NFSe).Serie;
                        case TiposDocumentoFiscal.CFeSAT:                            
                            // For SAT receipts the point-of-sale Id stands in as the series.
                            return this.Venda.Caixa.PDV.Id.ToString();
                        case TiposDocumentoFiscal.Nenhum:
                        default:
                            // Sales without a fiscal document, and all non-sale rows below, give
                            // an empty string.
                            return string.Empty;
                    }
                }

                return string.Empty;
            }
        }
}

    /// <summary>
    /// DTO auxiliar para utilização na grid de inquerito do caixa, retorna e organiza todos os movimentos de um caixa
    /// </summary>
    public class ListaLancamentosGenericos: List<LancamentoGenerico>
    {   
        public void AdicionarListaFichasPreConta(List<FichaPreConta> fichas)
        {
            // Rows are appended in the order given; the list never sorts, so callers order the
            // result if they need to.
            foreach (FichaPreConta fc in fichas)
                Add(new LancamentoGenerico { FichaPreConta = fc });
        }

        public void AdicionarListaVendas(List<Venda> vendas)
        {
            foreach (Venda venda in vendas )
                Add(new LancamentoGenerico { Venda = venda });
        }

        public void AdicionarListaMovimentosCaixa(List<MovimentoCaixa> movimentosCaixa)
        {
            foreach (MovimentoCaixa movimento in movimentosCaixa)
            {
                // Each movement is wrapped in the property matching its runtime type; a movement
                // that is none of these four types is skipped without error.
                if (movimento is Suprimento)
                    Add(new LancamentoGenerico { Suprimento = movimento as Suprimento });
                else if (movimento is Sangria)
                    Add(new LancamentoGenerico { Sangria = movimento as Sangria });
                else if (movimento is Despesa)
                    Add(new LancamentoGenerico { Despesa = movimento as Despesa });
                else if (movimento is Receita)
                    Add(new LancamentoGenerico { Receita = movimento as Receita });
            }
        }

        public void AdicionarListaAfericoes(List<Afericao> afericoes)
        {
            foreach (Afericao afericao in afericoes)
                Add(new LancamentoGenerico { Afericao = afericao});
        }

        public void AdicionarListaHaveres(List<HaverAdiantamento> haveres)
        {
            foreach (HaverAdiantamento haver in haveres)
                Add(new LancamentoGenerico { Haver = haver});
        }

        public void AdicionarListaQuitacoes(List<Quitacao> quitacoes)
        {
            foreach (Quitacao quitacao in quitacoes)
                Add(new LancamentoGenerico { Quitacao = quitacao});
        }

        public void AdicionarListaTrocasFormasPgto(List<TrocaFormasPagamento> trocas)
        {
            foreach (TrocaFormasPagamento troca in trocas)
                Add(new LancamentoGenerico { TrocaFormasPgto = troca});
        }
    }
}
