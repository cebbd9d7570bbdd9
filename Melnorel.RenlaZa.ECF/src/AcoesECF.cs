/*
 * Defines one command object per fiscal printer operation, each derived from AcaoECF and bound to
 * a single IECF call. A constructor records in TipoRetornoComando what kind of reply the command
 * yields. Executar, which is internal, forwards to the matching IECF method and usually stores its
 * return in Resultado, so a caller reads Resultado after running the command. Commands that need
 * input carry it as properties (CRZ and COO, CorteTotal, Texto, HoraAberturaDocumento), and these
 * must be set before Executar runs. The last three classes are plain data holders with no device
 * access.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.ECF
{
    public class VersaoFirmware : AcaoECF
    {
        public VersaoFirmware()
        {
            // The reply kind is fixed per command in its constructor rather than at run time, so
            // any code that inspects TipoRetornoComando sees the same value for every instance of
            // the class.
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
        }
        /// <summary>
        /// Executar takes the device as a parameter instead of holding it, so one command instance
        /// can be run against any IECF supplied by its caller.
        /// </summary>
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterVersaoFirmware();
        }
    }
    public class Finalizacao : AcaoECF
    {
        public Finalizacao()
        {
            // Although declared as returning nothing, this command still stores the value returned
            // by Finalizar in Resultado on the next line.
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.Finalizar();
        }
    }
    public class ConsultaNumeroColunasImpressao : AcaoECF
    {
        public ConsultaNumeroColunasImpressao()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterNumeroColunasImpressao();
        }
    }
    public class LeituraDataHoraGravacaoUsuario : AcaoECF
    {
        public LeituraDataHoraGravacaoUsuario()
        {
            // Possivel and Obrigatorio are distinct reply kinds from the same enum; classes below
            // choose between them individually, so copy the value from a similar command when
            // adding one.
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterDataHoraGravacaoUsuario();
        }
    }
    public class LeituraDataHoraGravacaoFirmware : AcaoECF
    {
        public LeituraDataHoraGravacaoFirmware()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterDataHoraGravacaoFirmware();
        }
    }
    public class LeituraIndicadorMFAdicional : AcaoECF
    {
        public LeituraIndicadorMFAdicional()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterIndicadorMFAdicional();
        }
    }
    public class LeituraDataHoraUltimoDocumentoMFD : AcaoECF
    {
        /// <summary>
        /// Read by the device implementation rather than here, because Executar hands over the
        /// whole command object; leaving it unset passes false.
        /// </summary>
        public bool HoraAberturaDocumento { get; set; }
        public LeituraDataHoraUltimoDocumentoMFD()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
        }
        internal override void Executar(IECF ecf)
        {
            // Passing this instead of separate arguments lets VerificarDataHoraUltimoDocumentoMFD
            // read HoraAberturaDocumento and may let it set other members of the command.
            this.Resultado = ecf.VerificarDataHoraUltimoDocumentoMFD(this);
        }
    }
    public class NumeroCaixa : AcaoECF
    {
        public NumeroCaixa()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterNumeroCaixa();
        }
    }
    public class LeituraAliquotas : AcaoECF
    {
        public LeituraAliquotas()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterAliquotas();
        }
    }
    public class LeituraNumeroUsuario : AcaoECF
    {
        public LeituraNumeroUsuario()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.ObterNumeroUsuario();
        }
    }
    public class VerificacaoDocumentoAberto : AcaoECF
    {
        public VerificacaoDocumentoAberto()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.VerificarDocumentoAberto();
        }
    }
    public class LeituraDadosUltimaReducaoZ : AcaoECF
    {
        public LeituraDadosUltimaReducaoZ()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.LerDadosUltimaReducaoZ();
        }
    }
    public class LeituraTotalVendaBrutaReducaoZ : AcaoECF
    {
        /// <summary>
        /// Int16 holds 0 to 32767 as a positive value; a caller converting a larger counter must
        /// check the range first. An unset value stays 0.
        /// </summary>
        public Int16 CRZ { get; set; }

        /// <summary>
        /// Unset, this stays 0 and is sent as 0; both properties are read only when Executar runs,
        /// so changes made afterwards have no effect on the stored Resultado.
        /// </summary>
        public Int32 COO { get; set; }

        public LeituraTotalVendaBrutaReducaoZ()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            // Arguments go positionally, CRZ first and COO second, matching the order of
            // ObterTotalVendaBrutaReducaoZ.
            this.Resultado = ecf.ObterTotalVendaBrutaReducaoZ(CRZ, COO);
        }
    }
    public class LeituraTotalizadoresParciaisTributados : AcaoECF
    {
        public LeituraTotalizadoresParciaisTributados()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
        }
        internal override void Executar(IECF ecf)
        {
            this.Resultado = ecf.LerTotalizadoresParciaisTributados();
        }
    }
    public class LeituraCRZ : AcaoECF
    {
        public LeituraCRZ()
        {
            // From here on the classes drop the this qualifier; the assignment targets the same
            // inherited TipoRetornoComando property as above.
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterCRZ();
        }
    }
    public class LeituraGT : AcaoECF
    {
        public LeituraGT()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterGT();
        }
    }
    public class LeituraSubtotalCupomAberto : AcaoECF
    {
        public LeituraSubtotalCupomAberto()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterSubtotalCupomAberto();
        }
    }
    public class LeituraCRO : AcaoECF
    {
        public LeituraCRO()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterCRO();
        }
    }
    public class LeituraCONF : AcaoECF
    {
        public LeituraCONF()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterCONF();
        }
    }
    public class LeituraCRG : AcaoECF
    {
        public LeituraCRG()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterCRG();
        }
    }
    public class LeituraContadorCCD : AcaoECF
    {
        public LeituraContadorCCD()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterContadorCCD();
        }
    }
    public class LeituraCOO : AcaoECF
    {
        public LeituraCOO()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterCOO();
        }
    }
    public class LeituraCCF : AcaoECF
    {
        public LeituraCCF()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.ObterCCF();
        }
    }
    public class LeituraDataMovimento : AcaoECF
    {
        public LeituraDataMovimento()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.VerificarDataUltimoMovimento();
        }
    }
    public class VerificacaoSituacaoReducaoZ : AcaoECF
    {
        public VerificacaoSituacaoReducaoZ()
        {
            TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
        }
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.VerificarSituacaoReducaoZ();
        }
    }
    /// <summary>
    /// Not a command: a container whose properties start at their defaults (Situacao as the enum
    /// value 0, false, and DateTime.MinValue) until some caller assigns them.
    /// </summary>
    public class DetalhesSituacaoReducaoZ
    {
        public SituacoesReducaoZ Situacao { get; set; }

        /// <summary>
        /// When true, DiaMovimentoAberto and DataHoraRelogioECF can fall on different calendar
        /// days.
        /// </summary>
        public Boolean MovimentoAbertoDiaAnterior { get; set; }

        public DateTime DataHoraRelogioECF { get; set; }

        public DateTime DiaMovimentoAberto { get; set; }
    }
    public class VerificacaoEstadoGaveta : AcaoECF
    {
        public VerificacaoEstadoGaveta()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
        }
        internal override void Executar(IECF ecf)
        {
            // Blocks the calling thread for 300 milliseconds before the drawer query, so every run
            // of this command takes at least that long and should not be made on a thread that
            // must stay responsive.
            System.Threading.Thread.Sleep(300);
            this.Resultado = ecf.VerificarEstadoGaveta();
        }
    }
    public class AcaoGaveta : AcaoECF
    {
        public AcaoGaveta()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
        }
        internal override void Executar(IECF ecf)
        {
            // The return value, if any, is not kept, so Resultado holds whatever value the base
            // class gives it.
            ecf.AcionarGaveta();
        }
    }
    public class AcaoGuilhotina : AcaoECF
    {
        public Boolean CorteTotal { get; set; }
        /// <summary>
        /// There is no parameterless constructor, so each caller must decide between a total and a
        /// partial cut when creating the command; the flag can still be changed before Executar.
        /// </summary>
        public AcaoGuilhotina(Boolean corteTotal)
        {
            this.CorteTotal = corteTotal;
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
        }

        internal override void Executar(IECF ecf)
        {
            // CorteTotal is read when Executar runs, not when the constructor is called.
            ecf.AcionarGuilhotina(CorteTotal);
        }
    }
    public class ConversaoTagsCFWinParaTagsImpressoraFormatacaoTexto : AcaoECF
    {
        /// <summary>
        /// Passed unchanged to the converter, including null or empty, since no check is made here.
        /// </summary>
        public String Texto { get; set; }
        public ConversaoTagsCFWinParaTagsImpressoraFormatacaoTexto()
        {
            this.TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
        }
        internal override void Executar(IECF ecf)
        {
            // The converted text, not the input, becomes Resultado; Texto itself is left as set.
            this.Resultado = ecf.ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(this.Texto);
        }
    }
    /// <summary>
    /// Having no constructor, this command leaves TipoRetornoComando at the default set by AcaoECF,
    /// unlike every other command in the file.
    /// </summary>
    public class StatusHorarioVerao : AcaoECF
    {
        internal override void Executar(IECF ecf)
        {
            Resultado = ecf.VerificarHorarioVerao();
        }
    }
    public class TotalizadorNaoFiscal
    {
        /// <summary>
        /// Numero do totalizador não fiscal na ordem em que passou a exister na impressora, campo 135.1 do layout;
        /// </summary>
        public Int32 Indice { get; set; }
        /// <summary>
        /// Free text with no length or null check in this class.
        /// </summary>
        public String Descricao { get; set; }
    }
    public class TipoRelatorioGerencial
    {
        /// <summary>
        /// Numero do tipo do relatório na ordem em que passou a exister na  impressora, campo 126.1 do layout .
        /// </summary>
        public Int32 Indice { get; set; }
        public String Descricao { get; set; }
        /// <summary>
        /// A plain counter with no limit enforced here; it starts at 0 when not assigned.
        /// </summary>
        public Int32 QuantidadeRelatoriosEmitidos { get; set; }
    }
}
