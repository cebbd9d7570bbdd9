/*
 * Turns one cash-register entry into a single row that can be listed in a grid. It holds one
 * reference per kind of entry (sale, cash in, cash out, expense, calibration, income, credit or
 * advance, settlement, payment swap, pre-account slip). Each derived getter checks those
 * references in a fixed order and answers from the first one that is not null. An entry should
 * therefore carry one reference; if it carries several, the earlier checks win. The three
 * Notificar methods raise PropertyChanged for computed properties, so callers must call them after
 * the data behind those properties changes.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Melnorel.RenlaZa.Data.Enum;

#endregion

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Has no state of its own besides the wrapped references; every property below is computed
    /// when read, so the values stay in step with the wrapped objects.
    /// </summary>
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

        /// <summary>
        /// Set alone for pre-account slips; several getters (Turno, NumeroDocumentoEmitido,
        /// Pagamentos) have no branch for it and return their empty value.
        /// </summary>
        public FichaPreConta FichaPreConta { get; set; }

        /// <summary>
        /// True only for a sale in one of the two cancelled situations; every entry that is not a
        /// sale returns false.
        /// </summary>
        public bool Cancelado
        {
            get
            {
                if (Venda != null)
                {
                    if (
                        Venda.Situacao == SituacoesVenda.CanceladaAntesEncerramento ||
                        Venda.Situacao == SituacoesVenda.CanceladaAposEncerramento)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the slip's Id, or 0 when the entry is not a slip, so 0 stands for "no slip".
        /// </summary>
        public int NumeroFicha
        {
            get
            {
                if (FichaPreConta != null)
                {
                    return FichaPreConta.Id;
                }
                return 0;
            }
        }

        /// <summary>
        /// True only when the sale has a linked invoice whose situation is Aberta or Quitada; any
        /// other situation, or no sale, gives false.
        /// </summary>
        public bool PossuiNFVinculada
        {
            get
            {
                return Venda != null && Venda.NotaFiscal != null && (Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Aberta ||
                                                                     Venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Quitada);
            }
        }

        /// <summary>
        /// True only for a slip flagged ReservadaParaSaldoRemanescente; false when there is no
        /// slip.
        /// </summary>
        public bool FichaPreContaSaldoRemanescente
        {
            get
            {
                if (FichaPreConta != null && FichaPreConta.ReservadaParaSaldoRemanescente)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The check order fixes the label: a sale gives CONSUMO when its TipoVenda is
        /// RegistroPerdaOuConsumoProprio, otherwise VENDA.
        /// </summary>
        public string DescricaoTipoLancamento
        {
            get
            {
                if (Venda != null)
                {
                    if (Venda.TipoVenda == TiposVenda.RegistroPerdaOuConsumoProprio)
                    {
                        return "CONSUMO";
                    }
                    return "VENDA";
                }
                if (Suprimento != null)
                {
                    return "SUPRIMENTO";
                }
                if (Sangria != null)
                {
                    return "SANGRIA";
                }
                if (Despesa != null)
                {
                    return "DESPESA";
                }
                if (Afericao != null)
                {
                    return "AFERIÇÃO";
                }
                if (Receita != null)
                {
                    return "RECEITA";
                }
                // A Haver whose Tipo is neither Haver nor Adiantamento gets no label here and
                // falls through to the Quitacao and TrocaFormasPgto checks.
                if (Haver != null)
                {
                    if (Haver.Tipo == TiposHaverAdiantamento.Haver)
                    { 
                        return "HAVER";
                    }
                    if (Haver.Tipo == TiposHaverAdiantamento.Adiantamento)
                    {
                        return "ADIANTAMENTO";
                    }
                }
                if (Quitacao != null)
                {
                    return "QUITAÇÃO";
                }
                if (TrocaFormasPgto != null)
                {
                    return "TROCA";
                }
                // Reached for slips and for empty entries, which get an empty label.
                return string.Empty;
            }
        }

        /// <summary>
        /// Sales and slips use the start time of the operation; the other kinds use their own
        /// DataHoraCPU.
        /// </summary>
        public DateTime DataHora
        {
            get
            {
                if (Venda != null)
                {
                    return Venda.DataHoraInicioOperacaoCPU;
                }
                if (Suprimento != null)
                {
                    return Suprimento.DataHoraCPU;
                }
                if (Sangria != null)
                {
                    return Sangria.DataHoraCPU;
                }
                if (Despesa != null)
                {
                    return Despesa.DataHoraCPU;
                }
                if (Afericao != null)
                {
                    return Afericao.DataHoraCPU;
                }
                if (Receita != null)
                {
                    return Receita.DataHoraCPU;
                }
                if (Haver != null)
                {
                    return Haver.DataHoraCPU;
                }
                if (Quitacao != null)
                {
                    return Quitacao.DataHoraCPU;
                }
                if (TrocaFormasPgto != null)
                {
                    return TrocaFormasPgto.DataHoraCPU;
                }
                if (FichaPreConta != null)
                {
                    // Reads through PreConta, so a slip must have its PreConta loaded.
                    return FichaPreConta.PreConta.DataHoraInicioOperacaoCPU;
                }
                // DateTime.MinValue marks an entry with no wrapped object.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Data de movimento do CAIXA, este valor é gerado quando o caixa é aberto e é o mesmo no dia na vendas, para controle da auditoria
        /// </summary>
        public DateTime DataMovimento
        {
            // Each kind reads the date from its Caixa, so that association must be loaded.
            get
            {
                if (Venda != null)
                {
                    return Venda.Caixa.DataMovimento;
                }
                if (Suprimento != null)
                {
                    return Suprimento.Caixa.DataMovimento;
                }
                if (Sangria != null)
                {
                    return Sangria.Caixa.DataMovimento;
                }
                if (Despesa != null)
                {
                    return Despesa.Caixa.DataMovimento;
                }
                if (Afericao != null)
                {
                    return Afericao.Caixa.DataMovimento;
                }
                if (Receita != null)
                {
                    return Receita.Caixa.DataMovimento;
                }
                if (Haver != null)
                {
                    return Haver.Caixa.DataMovimento;
                }
                if (Quitacao != null)
                {
                    return Quitacao.Caixa.DataMovimento;
                }
                if (TrocaFormasPgto != null)
                {
                    return TrocaFormasPgto.Caixa.DataMovimento;
                }
                if (FichaPreConta != null)
                {
                    // Slips have no Caixa here; .Date drops the time of the start, so 14:30 on a
                    // day gives midnight of that day.
                    return FichaPreConta.PreConta.DataHoraInicioOperacaoCPU.Date;
                }

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Nullable because slips and empty entries have no Caixa to read a shift from; both get
        /// null.
        /// </summary>
        public short? Turno
        {
            get
            {
                if (Venda != null)
                {
                    return Venda.Caixa.Turno;
                }
                if (Suprimento != null)
                {
                    return Suprimento.Caixa.Turno;
                }
                if (Sangria != null)
                {
                    return Sangria.Caixa.Turno;
                }
                if (Despesa != null)
                {
                    return Despesa.Caixa.Turno;
                }
                if (Afericao != null)
                {
                    return Afericao.Caixa.Turno;
                }
                if (Receita != null)
                {
                    return Receita.Caixa.Turno;
                }
                if (Haver != null)
                {
                    return Haver.Caixa.Turno;
                }
                if (Quitacao != null)
                {
                    return Quitacao.Caixa.Turno;
                }
                if (TrocaFormasPgto != null)
                {
                    return TrocaFormasPgto.Caixa.Turno;
                }
                return null;
            }
        }

        /// <summary>
        /// The first matching branch in the order below gives the number; null means no kind had a
        /// number above zero.
        /// </summary>
        public string NumeroDocumentoEmitido
        {
            get
            {
                // Pads to six digits: 123 becomes "000123", while 1234567 stays "1234567".
                string formatNumICMS = "000000";

                // A sale whose document is missing, or a non-coupon document with number 0, does
                // not return here and falls through to the later checks.
                if (Venda != null)
                {
                    // A coupon's number is padded even when it is 0, giving "000000".
                    if (Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal && Venda.DocumentoFiscal != null)
                    {
                        return Venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString(formatNumICMS);
                    }
                    else if (Venda.DocumentoFiscal != null && Venda.DocumentoFiscal.NumeroIdentificacaoDocumento > 0)
                    {
                        return Venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString();
                    }
                }

                if (Suprimento != null && Suprimento.NumeroCOO > 0)
                {
                    // A positive ECF Id picks the padded form; without a linked ECF the number is
                    // written plainly, for example 45 instead of "000045".
                    if (Suprimento.ECF != null && Suprimento.ECF.Id > 0)
                    {
                        return Suprimento.NumeroCOO.ToString(formatNumICMS);
                    }
                    else
                    {
                        return Suprimento.NumeroCOO.ToString();
                    }
                }

                if (Sangria != null && Sangria.NumeroCOO > 0)
                {
                    if (Sangria.ECF != null && Sangria.ECF.Id > 0)
                    {
                        return Sangria.NumeroCOO.ToString(formatNumICMS);
                    }
                    else
                    {
                        return Sangria.NumeroCOO.ToString();
                    }
                }

                if (Despesa != null && Despesa.NumeroCOO > 0)
                {
                    if (Despesa.ECF != null && Despesa.ECF.Id > 0)
                    {
                        return Despesa.NumeroCOO.ToString(formatNumICMS);
                    }
                    else
                    {
                        return Despesa.NumeroCOO.ToString();
                    }
                }

                if (Afericao != null && Afericao.COO > 0)
                {
                    // Calibrations have no ECF link; the global SAT or NFC-e switches in
                    // CacheDados choose the plain form, otherwise the number is padded.
                    if (CacheDados.SATAtivo || CacheDados.NFCeAtiva)
                    {
                        return Afericao.COO.ToString();
                    }
                    return Afericao.COO.ToString(formatNumICMS);
                }

                if (Receita != null && Receita.NumeroCOO > 0)
                {
                    if (Receita.ECF != null && Receita.ECF.Id > 0)
                    {
                        return Receita.NumeroCOO.ToString(formatNumICMS);
                    }
                    else
                    {
                        return Receita.NumeroCOO.ToString();
                    }
                }

                // NumeroDocumento is converted with Util.ToInt32 before the check and each
                // formatting; only a result above 0 returns a number.
                if (Haver != null && Util.ToInt32(Haver.NumeroDocumento) > 0)
                {
                    if (CacheDados.SATAtivo || CacheDados.NFCeAtiva)
                    {
                        return Util.ToInt32(Haver.NumeroDocumento).ToString();
                    }
                    return Util.ToInt32(Haver.NumeroDocumento).ToString(formatNumICMS);
                }

                if (Quitacao != null && Quitacao.NumeroCOO > 0)
                {
                    if (Quitacao.ECF != null && Quitacao.ECF.Id > 0)
                    {
                        return Quitacao.NumeroCOO.ToString(formatNumICMS);
                    }
                    else
                    {
                        return Quitacao.NumeroCOO.ToString();
                    }
                }

                if (TrocaFormasPgto != null && TrocaFormasPgto.NumeroCOO > 0)
                {
                    if (TrocaFormasPgto.ECF != null && TrocaFormasPgto.ECF.Id > 0)
                    {
                        return TrocaFormasPgto.NumeroCOO.ToString(formatNumICMS);
                    }
                    else
                    {
                        return TrocaFormasPgto.NumeroCOO.ToString();
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Sales and slips report the net total (ValorTotalLiquido); calibrations, settlements and
        /// swaps their ValorTotal; the rest their Valor; an empty entry gives 0.
        /// </summary>
        public double Valor
        {
            get
            {
                if (Venda != null)
                {
                    return Venda.ValorTotalLiquido;
                }
                if (Suprimento != null)
                {
                    return Suprimento.Valor;
                }
                if (Sangria != null)
                {
                    return Sangria.Valor;
                }
                if (Despesa != null)
                {
                    return Despesa.Valor;
                }
                if (Afericao != null)
                {
                    return Afericao.ValorTotal;
                }
                if (Receita != null)
                {
                    return Receita.Valor;
                }
                if (Haver != null)
                {
                    return Haver.Valor;
                }
                if (Quitacao != null)
                {
                    return Quitacao.ValorTotal;
                }
                if (TrocaFormasPgto != null)
                {
                    return TrocaFormasPgto.ValorTotal;
                }
                if (FichaPreConta != null)
                {
                    return FichaPreConta.PreConta.ValorTotalLiquido;
                }
                return 0;
            }
        }

        /// <summary>
        /// Only sales with a saved fiscal document (Id above 0) get a label; everything else gives
        /// null.
        /// </summary>
        public string SiglaSituacaoDocumentoFiscal
        {
            get
            {
                if (Venda != null && Venda.DocumentoFiscal != null && Venda.DocumentoFiscal.Id > 0)
                {
                    // && binds tighter than ||, so each list is checked for null before Contains;
                    // a match in the NFC-e or NFS-e contingency-time lists gives CTG.
                    if (CacheDados.IDsNotasAlertaTempoContingencia_NFCe != null && CacheDados.IDsNotasAlertaTempoContingencia_NFCe.Contains(Venda.DocumentoFiscal.Id) ||
                        CacheDados.IDsNotasAlertaTempoContingencia_NFSe != null && CacheDados.IDsNotasAlertaTempoContingencia_NFSe.Contains(Venda.DocumentoFiscal.Id))
                    {
                        // CTG is checked first, so a document found in both the contingency-time
                        // and rejected-event lists shows CTG.
                        return "CTG";
                    }
                    else if (CacheDados.IDsNotasEventosContingenciaRejeitados_NFCe != null && CacheDados.IDsNotasEventosContingenciaRejeitados_NFCe.Contains(Venda.DocumentoFiscal.Id) ||
                        CacheDados.IDsNotasEventosContingenciaRejeitados_NFSe != null && CacheDados.IDsNotasEventosContingenciaRejeitados_NFSe.Contains(Venda.DocumentoFiscal.Id))
                    {
                        // REJ comes from the rejected contingency-event lists, again for NFC-e or
                        // NFS-e.
                        return "REJ";
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Only sales carry a fiscal document type name; every other kind gives null.
        /// </summary>
        public string NomeTipoDocumentoFiscal
        {
            get
            {
                if (Venda != null)
                {
                    return Venda.NomeTipoDocumentoFiscal;
                }
                return null;
            }
        }

        /// <summary>
        /// Usado para notificar alterações apenas no grid de lançamentos, os demais campos não ficam visíveis no grid
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PossuiNFVinculada has no setter, so a bound grid only sees a change to the sale's
        /// invoice after this call.
        /// </summary>
        public void NotificarAlteracaoNF()
        {
            OnPropertyChanged("PossuiNFVinculada");
        }

        /// <summary>
        /// Call after the document number of the wrapped object changes, so the grid reads
        /// NumeroDocumentoEmitido again.
        /// </summary>
        public void NotificarAlteracaoNumeroDocumento()
        {
            OnPropertyChanged("NumeroDocumentoEmitido");
        }

        /// <summary>
        /// Call after the CacheDados contingency lists change, since SiglaSituacaoDocumentoFiscal
        /// reads them on every get.
        /// </summary>
        public void NotificarAlteracaoSituacaoDocumento()
        {
            OnPropertyChanged("SiglaSituacaoDocumentoFiscal");
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first so that a subscriber removed between the null
            // check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only sales, income, settlements and swaps carry payments; other kinds get a new empty
        /// list on each read, so callers can enumerate without checking for null.
        /// </summary>
        public IEnumerable<Pagamento> Pagamentos
        {
            get
            {
                if (Venda != null)
                {
                    return Venda.Pagamentos;
                }
                if (Receita != null)
                {
                    return Receita.Pagamentos;
                }
                if (Quitacao != null)
                {
                    return Quitacao.Pagamentos;
                }
                if (TrocaFormasPgto != null)
                {
                    return TrocaFormasPgto.Pagamentos;
                }
                return new List<Pagamento>();
            }
        }

        /// <summary>
        /// Other document types, and entries that are not sales, give an empty string.
        /// </summary>
        public string SerieDocumentoFiscal
        {
            get
            {
                if (Venda != null)
                {
                    switch (Venda.TipoDocumentoFiscal)
                    {
                        case TiposDocumentoFiscal.NFCe:
                            // The 'as' casts give null when DocumentoFiscal is not the type that
                            // TipoDocumentoFiscal names, and reading Serie would then throw.
                            return (Venda.DocumentoFiscal as NFCe).Serie;
                        case TiposDocumentoFiscal.NFe:
                            return (Venda.DocumentoFiscal as NFe).Serie;
                        case TiposDocumentoFiscal.NFSe:
                            return (Venda.DocumentoFiscal as NFSe).Serie;
                        case TiposDocumentoFiscal.CupomFiscal:
                            // The ECF number is padded to three digits, so 7 becomes "007".
                            return Venda.ECF.NumeroECF.ToString("000");
                        case TiposDocumentoFiscal.CFeSAT:
                            // For CF-e SAT the series is the Id of the Caixa's PDV.
                            return Venda.Caixa.PDV.Id.ToString();
                    }
                }
                return string.Empty;
            }
        }
    }
}
