/*
 * Declares the IECF contract together with the small enumerations and the string constant used in
 * its data. The interface holds no code, state or call order of its own, so every behavior and any
 * required sequence comes from the classes that implement it. Commands mostly take a single data
 * object and return nothing, while queries return plain values. Where the same operation can
 * either print or hand back text, the two forms are separate members or overloads that differ by
 * parameter type and by returning void or string.
 */
using System;
using System.Collections.Generic;
using System.Timers;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.ECF
{
    #region Interface

    /// <summary>
    /// Callers depend only on this contract, so any implementation can be swapped in without
    /// changing calling code, as long as it honors the same member signatures.
    /// </summary>
    public interface IECF
    {
        bool NecessitaCadastroFormasPagamento { get; }

        int LimiteQuantidadeTotalizadoresNaoFiscais { get; }

        int LimiteQuantidadeTiposRelatoriosGerenciais { get; }

        /// <summary>
        /// Being getter-only stops callers from replacing the list through the interface, but it
        /// does not stop them from changing the contents of the list they receive.
        /// </summary>
        List<int> CodigosCaracteresEspeciaisUsadosFormatacaoTexto { get; }

        void VerificarEstadoImpressora(VerificacaoEstadoImpressora dados);

        /// <summary>
        /// The nullable return lets an implementation report null as a result separate from
        /// TipoDocumentoECF.Nenhum, so callers should check for both.
        /// </summary>
        TipoDocumentoECF? VerificarDocumentoAberto();

        ReducaoZ LerDadosUltimaReducaoZ();

        List<TotalizadorParcialReducaoZ> LerTotalizadoresParciaisTributados();

        void AbrirCupom(AberturaCupom dados);

        void CancelarCupom(CancelamentoCupom dados);

        void VenderItem(VendaItem dados);

        void CancelarItem(CancelamentoItem dados);

        void EfetuarDownloadMFD(DownloadMFDData dados);

        /// <summary>
        /// Overload resolution uses the static type of the argument at compile time, so a caller
        /// holding a DownloadMFDCOO typed as a base or object type will not reach this overload.
        /// </summary>
        void EfetuarDownloadMFD(DownloadMFDCOO dados);

        void EmitirLeituraX();

        /// <summary>
        /// Unlike EmitirLeituraX, this member returns its result as a string instead of returning
        /// void.
        /// </summary>
        string EmitirLeituraXSerial();

        void EmitirReducaoZ(EmissaoReducaoZ dados);

        void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorData dados);

        void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ dados);

        /// <summary>
        /// The two string-returning overloads give back text, while the void overloads above take
        /// other data types and return nothing. Passing the wrong data type picks a different form
        /// at compile time.
        /// </summary>
        string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados);

        string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados);

        void EmitirSuprimento(EmissaoSuprimento dados);

        void EmitirSangria(EmissaoSangria dados);

        void AbrirRelatorioGerencial(AberturaRelatorioGerencial dados);

        void ImprimirEmRelatorioGerencial(ImpressaoEmRelatorioGerencial dados);

        void ImprimirEmComprovanteCreditoDebito(ImpressaoComprovanteCreditoDebito dados);

        void AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dados);

        void FecharComprovanteCreditoDebito(FechamentoComprovanteCreditoDebito dados);

        void EstornarUltimoComprovanteCreditoDebito(EstornoUltimoComprovanteCreditoDebito dados);

        void EstornarComprovanteCreditoDebitoEspecifico(EstornoComprovanteCreditoDebitoEspecifico dados);

        void FecharRelatorioGerencial(FechamentoRelatorioGerencial dados);

        List<AliquotaECF> ObterAliquotas();

        void AjustarHorarioVerao(AjusteHorarioVerao dados);

        Dictionary<int, string> ObterFormasPagamento();

        void CadastrarFormasPagamento(List<string> nomesFormasPagamento);

        void InformarPagamento(InformacaoPagamento dados);

        void InformarPagamentoNaoFiscal(InformacaoPagamento dados);

        void IniciarFechamento(InicioFechamento dados);

        void TerminarFechamento(TerminoFechamento dados);

        DateTime ObterDataHora();

        /// <summary>
        /// C# requires the implementation to assign requerReinicializacaoSistema before it returns
        /// normally, so callers can read it whenever the call completes without an exception.
        /// </summary>
        ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema);

        ResultadoMetodo Inicializar();

        ResultadoMetodo Finalizar();

        int ObterNumeroColunasImpressao();

        void DefinirMensagemAplicativo(DefinicaoMensagemAplicativo dados);

        TiposStatusGaveta VerificarEstadoGaveta();

        void AcionarGaveta();

        void AbrirRecebimentoNaoFiscal(AberturaRecebimentoNaoFiscal dados);

        void RegistrarRecebimentoNaoFiscal(RegistroItemRecebimentoNaoFiscal dados);

        void IniciarFechamentoRecebimentoNaoFiscal(InicioFechamentoRecebimentoNaoFiscal dados);

        void SubtotalizarRecebimentoNaoFiscal();

        void TotalizarRecebimentoNaoFiscal();

        void TerminarFechamentoRecebimentoNaoFiscal(TerminoFechamentoRecebimentoNaoFiscal dados);

        void CancelarRecebimentoNaoFiscal(CancelamentoRecebimentoNaoFiscal dados);

        void AcionarGuilhotina(bool total);

        /// <summary>
        /// DadoInicial and DadoFinal are typed as object, so the compiler checks nothing about
        /// them, and each implementation must accept or reject whatever runtime type a caller
        /// passes.
        /// </summary>
        void GerarEspelhoMFD(string CaminhoArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada);

        void GerarArquivoMFD(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo);

        void GerarArquivoMF(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo);

        void RealizarDownloadMFD(string Arquivo, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario);

        void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario);

        string ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto);

        bool VerificarHorarioVerao();

        void GerarArquivoMFBinario(GeracaoArquivoMFBinario geracaoArquivoMFBinario);

        void GerarArquivoMFTexto(GeracaoArquivoMFTexto geracaoArquivoMFTexto);

        void GerarArquivoMFDBinario(GeracaoArquivoMFDBinario geracaoArquivoMFDBinario);

        void GerarArquivoMFDTexto(GeracaoArquivoMFDTexto geracaoArquivoMFDTexto);

        void GerarArquivoAtoCotepe1704(string arquivoOrigem, string arquivoDestino, string dadoInicial, string dadoFinal, string tipoDownload, string usuario, TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo);

        /// <summary>
        /// indice is nullable, so callers may pass null here, and the returned int is the only way
        /// the caller learns the outcome.
        /// </summary>
        int ProgramarTotalizadorNaoFiscal(int? indice, string nome);

        List<TotalizadorNaoFiscal> ObterTotalizadoresNaoFiscais();

        int ProgramarTipoRelatorioGerencial(int? indice, string nome);

        List<TipoRelatorioGerencial> ObterTiposRelatoriosGerenciais(bool atualizarCER);

        string VerificarSituacaoCupomFiscal();

        DetalhesSituacaoReducaoZ VerificarSituacaoReducaoZ();

        string ObterInscricaoEstadual();

        string ObterInscricaoMunicipal();

        string ObterNumeroSerie();

        /// <summary>
        /// Int16 limits these counters to the range -32768 to 32767, so callers storing them in
        /// wider types must convert explicitly when passing them back, as
        /// ObterTotalVendaBrutaReducaoZ requires.
        /// </summary>
        Int16 ObterNumeroCaixa();

        string ObterCNPJ();

        string ObterModeloImpressora();

        string ObterNomeFabricanteImpressoraTabelaNacionalECF();

        Int16 ObterIdFabricanteImpressoraTabelaNacionalECF();

        Int16 ObterNumeroLoja();

        int ObterCOO();

        int ObterCCF();

        int ObterCRG();

        int ObterContadorCCD();

        int ObterCONF();

        Int16 ObterCRZ();

        Int16 ObterCRO();

        string ObterVersaoFirmware();

        double ObterTotalVendaBrutaReducaoZ(Int16 crz, int coo);

        string ObterVersaoDLL();

        Int16 ObterNumeroReducoesRestantes();

        DateTime ObterDataHoraGravacaoUsuario();

        DateTime ObterDataHoraGravacaoFirmware();

        string ObterIndicadorMFAdicional();

        Int16 ObterNumeroUsuario();

        DateTime VerificarDataUltimoMovimento();

        DateTime VerificarDataHoraUltimoDocumentoMFD(LeituraDataHoraUltimoDocumentoMFD dados);

        double ObterGT();

        double ObterSubtotalCupomAberto();

        List<int> ObterCOOsInicialFinalDia();

    }

    #endregion

    #region Enumerações

    public enum TipoImpostoECF
    {
        /// <summary>
        /// Numbering starts at 1, so ISS is 2 and a default-initialized value of 0 matches no named
        /// member.
        /// </summary>
        ICMS = 1,
        ISS,
    }

    public enum TipoOperacao
    {
        Acrescimo,
        Desconto,
    }

    public enum TipoAcrescimoDesconto
    {
        /// <summary>
        /// Percentual is 0 and Valor is 1 here, but TipoDescontoECF below uses the opposite order.
        /// Casting one enum to the other through its integer value therefore swaps percentage and
        /// amount.
        /// </summary>
        Percentual,
        Valor
    }

    public enum TipoDescontoECF
    {
        PorValor,
        PorPercentual,
    }

    public enum TipoTributacaoECF
    {
        Tributado,
        SubstituicaoTributaria,
        Isento,
        NaoIncidente
    }

    public enum TipoDocumentoECF
    {
        /// <summary>
        /// Every value is explicit, so reordering the members does not change what is stored or
        /// compared numerically.
        /// </summary>
        Nenhum = 0,
        CupomFiscal = 1,
        ComprovanteCreditoDebito = 2,
        RelatorioGerencial = 3,
        ComprovanteOperacaoNaoFiscal = 4
    }

    /// <summary>
    /// Tipo do equipamento gravado nos dados do ECF.
    /// </summary>
    public static class TipoEquipamentos
    {
        /// <summary>
        /// Because this is a const, its value is copied into the assemblies that use it at compile
        /// time, and changing it requires recompiling those assemblies.
        /// </summary>
        public const string ECFIF = "ECF-IF";
    }

    public enum TipoRetornoComandoECF
    {
        /// <summary>
        /// These values are fixed explicitly from 0 to 3, so code that stores or exchanges them as
        /// integers stays consistent if members are reordered.
        /// </summary>
        ComandoSemRetorno = 0,
        ComandoRetornoNaoNumericoObrigatorio = 1,
        ComandoRetornoNaoNumericoPossivel = 2,
        ComandoRetornoNumerico = 3
    }

    #endregion
}
