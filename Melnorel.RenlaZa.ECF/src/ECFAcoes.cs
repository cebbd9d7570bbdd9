/*
 * Command objects, one class per operation on an IECF, each deriving from AcaoECF. A caller fills
 * an action through its constructor or setters, and code inside the assembly runs it through the
 * internal Executar. Executar hands the action to a matching IECF method, either passing the
 * action itself or unpacking its properties into arguments. Query actions store the return value
 * in Resultado. Several constructors set TipoRetornoComando, and actions that don't keep the
 * enum's default value. Actions that print text first overwrite their own Texto property with the
 * converted text, so running one twice converts the text a second time.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.ECF {

	public class DefinicaoMensagemAplicativo : AcaoECF {

		public string MensagemAplicativo1 { get; set;}

		public string MensagemAplicativo2 { get; set;}

		/// <summary>
		/// Both messages are stored as given, null included, and the action is marked as returning
		/// nothing.
		/// </summary>
		public DefinicaoMensagemAplicativo( string mensagemAplicativo1, string mensagemAplicativo2) {
			MensagemAplicativo1 = mensagemAplicativo1;
			MensagemAplicativo2 = mensagemAplicativo2;
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
		}

		/// <summary>
		/// The whole action goes to the IECF so it can read both messages; nothing is written to
		/// Resultado.
		/// </summary>
		internal override void Executar(IECF ecf) {
			ecf.DefinirMensagemAplicativo(this);
		}			
	}

	public class LeituraTiposRelatoriosGerenciais : AcaoECF {

		/// <summary>
		/// Defaults to false when not set and is passed through unchanged as the only argument of
		/// the query.
		/// </summary>
		public bool AtualizarCER { get; set;}

		public LeituraTiposRelatoriosGerenciais(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			// The returned value is kept as an object in Resultado; its concrete type is whatever
			// the IECF method returns.
			Resultado = ecf.ObterTiposRelatoriosGerenciais(AtualizarCER);
		}
	}

	public class ProgramacaoTipoRelatorioGerencial : AcaoECF {

		/// <summary>
		/// Nullable, so an unset index reaches ProgramarTipoRelatorioGerencial as null rather than
		/// 0.
		/// </summary>
		public int? Indice { get; set; }

		public string Nome { get; set; }

		public ProgramacaoTipoRelatorioGerencial(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			// The reply from programming the report type is stored in Resultado, and
			// TipoRetornoComando tells the caller a non-numeric reply is expected.
			Resultado = ecf.ProgramarTipoRelatorioGerencial(Indice, Nome);
		}
	}

	public class LeituraTotalizadoresNaoFiscais : AcaoECF {

		public LeituraTotalizadoresNaoFiscais(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterTotalizadoresNaoFiscais();
		}
	}

	public class ProgramacaoTotalizadorNaoFiscal : AcaoECF {

		/// <summary>
		/// Null unless set, and forwarded as null; same pattern as
		/// ProgramacaoTipoRelatorioGerencial.Indice.
		/// </summary>
		public int? Indice { get; set; }

		public string Nome { get; set; }

		public ProgramacaoTotalizadorNaoFiscal(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ProgramarTotalizadorNaoFiscal(Indice, Nome);
		}
	}

	public class AberturaCupom : AcaoECF {

		/// <summary>
		/// No TipoRetornoComando is set here, so opening a receipt keeps the enum's default return
		/// kind.
		/// </summary>
		public AberturaCupom(string cpfCliente, string nomeCliente, string enderecoCliente) {
			CPFCliente = cpfCliente;
			NomeCliente = nomeCliente;
			EnderecoCliente = enderecoCliente;
		}

		public string CPFCliente {
			get;
			set;
		}

		public string NomeCliente {
			get;
			set;
		}

		public string EnderecoCliente {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			// Passes itself, so the IECF reads CPFCliente, NomeCliente and EnderecoCliente at call
			// time, including any changes made after construction.
			ecf.AbrirCupom(this);
		}
	}
	public class AberturaRecebimentoNaoFiscal : AcaoECF {

		/// <summary>
		/// Same shape as AberturaCupom, but Executar goes to the non-fiscal receipt path.
		/// </summary>
		public AberturaRecebimentoNaoFiscal(string cpfCliente, string nomeCliente, string enderecoCliente) {
			CPFCliente = cpfCliente;
			NomeCliente = nomeCliente;
			EnderecoCliente = enderecoCliente;
		}

		public string CPFCliente {
			get;
			set;
		}

		public string NomeCliente {
			get;
			set;
		}

		public string EnderecoCliente {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.AbrirRecebimentoNaoFiscal(this);
		}
	}	

	/// <summary>
	/// Has no constructor, so an unset action sends the enums' zero values and a ValorAcresDesc of
	/// 0.
	/// </summary>
	public class InicioFechamento:AcaoECF {

		public TipoOperacao TipoOperacao {
			get; 
			set;
		}

		public TipoAcrescimoDesconto TipoAcrescimoDesconto {
			get; 
			set;
		}

		public double ValorAcresDesc {
			get; 
			set;
		}


		internal override void Executar(IECF ecf) {
			ecf.IniciarFechamento(this);
		}
	}
	/// <summary>
	/// Mirrors InicioFechamento field for field; only the IECF method it calls differs.
	/// </summary>
	public class InicioFechamentoRecebimentoNaoFiscal : AcaoECF {

		public TipoOperacao TipoOperacao {
			get; 
			set;
		}

		public TipoAcrescimoDesconto TipoAcrescimoDesconto {
			get; 
			set;
		}

		public double ValorAcresDesc {
			get; 
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.IniciarFechamentoRecebimentoNaoFiscal(this);
		}
	}

	/// <summary>
	/// Carries no data; Executar only triggers the totalization and stores nothing.
	/// </summary>
	public class TotalizacaoRecebimentoNaoFiscal : AcaoECF { 

		internal override void Executar(IECF ecf) {
			ecf.TotalizarRecebimentoNaoFiscal();
		}
		
	}
	public class InformacaoPagamento : AcaoECF {

		public string IdentificacaoFormaPagamento {
			get; 
			set;
		}

		public double Valor {
			get; 
			set;
		}

		/// <summary>
		/// Selects the IECF method: true calls InformarPagamentoNaoFiscal, false (the default)
		/// calls InformarPagamento, and both receive this same object.
		/// </summary>
		public bool NaoFiscal {
			get;
			set;
		}

		public string InformacaoAdicional { get; set; }

		internal override void Executar(IECF ecf) {
			if (NaoFiscal) {
				ecf.InformarPagamentoNaoFiscal(this);
			} else {
				ecf.InformarPagamento(this);
			} 
		}
	}
	
	public class TerminoFechamento:AcaoECF {

		/// <summary>
		/// The initializer is always overwritten by the constructor, so passing null leaves the
		/// text null.
		/// </summary>
		private string _texto = string.Empty;

		public string TextoComplementarCupom{
			get {
				return _texto;
			}
			set {
				_texto = value;
			}
		}

		public  TerminoFechamento(string textoComplementarCupom) {
			_texto = textoComplementarCupom;
		}


		internal override void Executar(IECF ecf) {
			// Replaces the stored text with the converted text before the IECF sees it, so after
			// Executar the property holds the printer-format version.
			TextoComplementarCupom = ecf.ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(TextoComplementarCupom);
			ecf.TerminarFechamento(this);
		}

	}
	public class TerminoFechamentoRecebimentoNaoFiscal:AcaoECF {

		private string _texto = string.Empty;

		public string TextoComplementarCupom{
			get {
				return _texto;
			}
			set {
				_texto = value;
			}
		}

		public  TerminoFechamentoRecebimentoNaoFiscal(string textoComplementarCupom) {
			_texto = textoComplementarCupom;
		}


		internal override void Executar(IECF ecf) {
			// Same in-place conversion as TerminoFechamento, followed by the non-fiscal closing
			// call.
			TextoComplementarCupom = ecf.ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(TextoComplementarCupom);
			ecf.TerminarFechamentoRecebimentoNaoFiscal(this);
		}

	}
	
	public class SubtotalizacaoRecebimentoNaoFiscal:AcaoECF {

		internal override void Executar(IECF ecf) {
			ecf.SubtotalizarRecebimentoNaoFiscal();
		}
		
	}
	
	public class LeituraRelogio : AcaoECF {
		internal override void Executar(IECF ecf) {
			// The date and time come back through Resultado and are not kept anywhere else in the
			// action.
			Resultado = ecf.ObterDataHora();
		}

	}

	/// <summary>
	/// Has no constructor, so the three customer fields are null unless set, unlike
	/// CancelamentoRecebimentoNaoFiscal.
	/// </summary>
	public class CancelamentoCupom : AcaoECF {

		public string CpfCliente {
			get;
			set;
		}

		public string NomeCliente {
			get;
			set;
		}

		public string EnderecoCliente {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.CancelarCupom(this);
		}
	}	

	public class CancelamentoRecebimentoNaoFiscal : AcaoECF {

		public string CpfCliente {
			get;
			set;
		}

		public string NomeCliente {
			get;
			set;
		}

		public string EnderecoCliente {
			get;
			set;
		}

		/// <summary>
		/// Starts all three customer fields as empty strings, so the IECF gets "" rather than null
		/// when the caller sets nothing.
		/// </summary>
		public CancelamentoRecebimentoNaoFiscal() {
			CpfCliente = "";
			NomeCliente = "";
			EnderecoCliente = "";
		}

		internal override void Executar(IECF ecf) {
			ecf.CancelarRecebimentoNaoFiscal(this);
		}
	}

	public class VendaItem : AcaoECF {

		public string Codigo {
			get; 
			set;
		}

		public string Descricao {
			get; 
			set;
		}

		/// <summary>
		/// The tax type, rate and printer index are separate fields that are never cross-checked
		/// here; VenderItem receives them all as set.
		/// </summary>
		public TipoImpostoECF TipoImposto {
			get; 
			set;
		}

		public TipoTributacaoECF TipoTributacao {
			get; 
			set;
		}

		public double PercentualAliquota {
			get; 
			set;
		}

		public double ValorUnitario {
			get; 
			set;
		}

		public double Quantidade {
			get; 
			set;
		}

		/// <summary>
		/// Only the amount is stored here; TipoDescontoAcrescimo holds the kind of adjustment
		/// separately.
		/// </summary>
		public double DescontoAcrescimo {
			get; 
			set;
		}

		public string UnidadeMedida {
			get; 
			set;
		}

		public TiposDescontoAcrescimo TipoDescontoAcrescimo {
			get; 
			set;
		}
		/// <summary>
		/// Same Int16 type as AliquotaECF.IndiceECF.
		/// </summary>
		public Int16 IndiceAliquotaECF {
			get; 
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.VenderItem(this);
		}
	}

	public class RegistroItemRecebimentoNaoFiscal : AcaoECF { 

		public int IndiceTotalizador {
			get;
			set;
		}	

		public double Valor {
			get; 
			set;
		}

		/// <summary>
		/// The parameter names shadow the properties, which is why the assignments need this.
		/// </summary>
		public RegistroItemRecebimentoNaoFiscal(int IndiceTotalizador, double Valor){
			this.IndiceTotalizador = IndiceTotalizador;
			this.Valor = Valor;	           
		}

		internal override void Executar(IECF ecf) {
			ecf.RegistrarRecebimentoNaoFiscal(this);
		}
	}

	public class CancelamentoItem : AcaoECF {

		/// <summary>
		/// Defaults to 0 when not set and is read by CancelarItem through the passed object.
		/// </summary>
		public int Numero { get; set;}

		internal override void Executar(IECF ecf) {
			ecf.CancelarItem(this);
		}
	}	

	public class EmissaoLeituraXSerial : AcaoECF {

		internal override void Executar(IECF ecf) {
			// Unlike EmissaoLeituraX, this variant stores the IECF's return value in Resultado.
			Resultado = ecf.EmitirLeituraXSerial();
		}

	}

	public class EspelhoMFD : AcaoECF {
		public string CaminhoArquivo {
			get; 
			set;
		}

		/// <summary>
		/// Typed object, so the caller's range bounds reach GerarEspelhoMFD with whatever runtime
		/// type they were given.
		/// </summary>
		public object DadoInicial {
			get; 
			set;
		}

		public object DadoFinal {
			get; 
			set;
		}

		public string TipoDownload {
			get; 
			set;
		}

		public string Usuario {
			get; 
			set;
		}

		public string ChavePublica {
			get; 
			set;
		}

		public string ChavePrivada {
			get; 
			set;
		}

		internal override void Executar(IECF ecf) {
			// Arguments follow the IECF method's parameter order, not the order the properties are
			// declared in.
			ecf.GerarEspelhoMFD(CaminhoArquivo, DadoInicial, DadoFinal, TipoDownload, Usuario, ChavePublica, ChavePrivada);
		}

		public EspelhoMFD ( ){

		}

	}

	public class ArquivoMF : AcaoECF {
		public string NomeArquivo {
			get; 
			set;
		}

		public object DadoInicial {
			get; 
			set;
		}

		public object DadoFinal {
			get; 
			set;
		}

		public string TipoDownload {
			get; 
			set;
		}

		public string Usuario {
			get; 
			set;
		}

		public string ChavePublica {
			get; 
			set;
		}

		public string ChavePrivada {
			get; 
			set;
		}

		/// <summary>
		/// Last argument of GerarArquivoMF, after both keys.
		/// </summary>
		public bool UnicoArquivo {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.GerarArquivoMF( NomeArquivo, DadoInicial, DadoFinal, TipoDownload, Usuario, ChavePublica, ChavePrivada, UnicoArquivo);
		}

		public ArquivoMF ( ){

		}

	}	

	/// <summary>
	/// Same properties and argument order as ArquivoMF, sent to GerarArquivoMFD; it has no explicit
	/// constructor, which behaves like ArquivoMF's empty one.
	/// </summary>
	public class ArquivoMFD : AcaoECF {
		public string NomeArquivo {
			get; 
			set;
		}

		public object DadoInicial {
			get; 
			set;
		}

		public object DadoFinal {
			get; 
			set;
		}

		public string TipoDownload {
			get; 
			set;
		}

		public string Usuario {
			get; 
			set;
		}

		public string ChavePublica {
			get; 
			set;
		}

		public string ChavePrivada {
			get; 
			set;
		}

		public bool UnicoArquivo {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.GerarArquivoMFD(NomeArquivo, DadoInicial, DadoFinal, TipoDownload, Usuario, ChavePublica, ChavePrivada, UnicoArquivo);
		}

	}

	public class ArquivoAtoCotepe1704 : AcaoECF {
		public string ArquivoOrigem {
			get; 
			set;
		}

		public string ArquivoDestino {
			get; 
			set;
		}

		/// <summary>
		/// Unlike ArquivoMF and ArquivoMFD, the range bounds here are strings.
		/// </summary>
		public string DadoInicial {
			get; 
			set;
		}

		public string DadoFinal{
			get; 
			set;
		}

		public string TipoDownload {
			get; 
			set;
		}

		public string Usuario {
			get; 
			set;
		}

		public TipoArquivoFiscal TipoArquivo {
			get; 
			set;
		}

		public string ChavePublica {
			get; 
			set;
		}

		public string ChavePrivada {
			get; 
			set;
		}

		public bool UnicoArquivo {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			// TipoArquivo sits between Usuario and ChavePublica in the argument list, so adding
			// parameters needs care with positions.
			ecf.GerarArquivoAtoCotepe1704(ArquivoOrigem, ArquivoDestino, DadoInicial, DadoFinal, TipoDownload, Usuario, TipoArquivo, ChavePublica, ChavePrivada, UnicoArquivo);
		}
	}

	public class FormatarMFD : AcaoECF {
		public string ArquivoOrigem {
			get; 
			set;
		}

		/// <summary>
		/// FormatoMFD has the same call with this value named ArquivoDestino; both forward seven
		/// strings to FormatarDadosMFD in the same order.
		/// </summary>
		public string Destino {
			get; 
			set;
		}

		public string FormatoDados {
			get; 
			set;
		}

		public string TipoDownload {
			get; 
			set;
		}

		public string DadoInicial {
			get; 
			set;
		}

		public string DadoFinal {
			get; 
			set;
		}

		public string Usuario {
			get; 
			set;
		}
			
		internal override void Executar(IECF ecf) {
			ecf.FormatarDadosMFD(ArquivoOrigem,Destino,FormatoDados,TipoDownload,DadoInicial,DadoFinal, Usuario);
		}
	}

	public class EmissaoLeituraX : AcaoECF {

		internal override void Executar(IECF ecf) {
			// Stores nothing in Resultado; see EmissaoLeituraXSerial for the variant that keeps
			// the reply.
			ecf.EmitirLeituraX();
		}
	}

	public class EmissaoReducaoZ :AcaoECF {
		public DateTime Data {
			get;
			set;
		}

		/// <summary>
		/// With no date, Data is DateTime.MinValue, and the action is still marked as
		/// single-attempt through the other constructor.
		/// </summary>
		public EmissaoReducaoZ() : this(DateTime.MinValue) {
		}

		public EmissaoReducaoZ(DateTime data) {
			Data = data;
			// Set only here among the actions in this file, so a Z reduction is the one action
			// marked for a single execution attempt.
			TentativaUnicaExecucao = true;
		}

		internal override void Executar(IECF ecf) {
			ecf.EmitirReducaoZ(this);
		}
	}

	public abstract class EmissaoLeituraMemoriaFiscal<T> : AcaoECF {
		/// <summary>
		/// The bounds are stored without any order check, so Inicio can be after Fim, for example a
		/// start of 10 and an end of 5.
		/// </summary>
		public EmissaoLeituraMemoriaFiscal(T inicio, T fim, bool completa, bool apresentarMensagem) {
			Inicio = inicio;
			Fim = fim;
			Completa = completa;
			ApresentarMensagem = apresentarMensagem;
		}

		public T Inicio {
			get;
			set;
		}

		public T Fim {
			get;
			set;
		}

		public bool Completa {
			get;
			set;
		}

		public bool ApresentarMensagem {
			get;
			set;
		}
	}

	public class EmissaoLeituraMemoriaFiscalSerialPorReducaoZ : EmissaoLeituraMemoriaFiscal<long> {
		public EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(long inicio, long final, bool completa, bool apresentarMensagem)
			: base(inicio, final, completa, apresentarMensagem) {
		}

		/// <summary>
		/// The serial variants keep the reply in Resultado, while the printed variants make the
		/// same call and keep nothing.
		/// </summary>
		internal override void Executar(IECF ecf) {
			Resultado = ecf.EmitirLeituraMemoriaFiscal(this);
		}
	}
	/// <summary>
	/// Each subclass passes its own concrete type to EmitirLeituraMemoriaFiscal, which lets the
	/// IECF tell by-date from by-Z and serial from printed.
	/// </summary>
	public class EmissaoLeituraMemoriaFiscalSerialPorData : EmissaoLeituraMemoriaFiscal<DateTime> {
		public EmissaoLeituraMemoriaFiscalSerialPorData(DateTime inicio, DateTime final, bool completa, bool apresentarMensagem)
			: base(inicio, final, completa, apresentarMensagem) {
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.EmitirLeituraMemoriaFiscal(this);
		}
	}
	public class EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ : EmissaoLeituraMemoriaFiscal<long> {
		public EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ(long inicio, long final, bool completa, bool apresentarMensagem)
			: base(inicio, final, completa, apresentarMensagem) {
		}

		/// <summary>
		/// Any value returned here is discarded.
		/// </summary>
		internal override void Executar(IECF ecf) {
			ecf.EmitirLeituraMemoriaFiscal(this);
		}
	}
	public class EmissaoLeituraMemoriaFiscalImpressaPorData : EmissaoLeituraMemoriaFiscal<DateTime> {
		public EmissaoLeituraMemoriaFiscalImpressaPorData(DateTime inicio, DateTime final, bool completa, bool apresentarMensagem)
			: base(inicio, final, completa, apresentarMensagem) {
		}

		internal override void Executar(IECF ecf) {
			ecf.EmitirLeituraMemoriaFiscal(this);
		}
	}
	public class EmissaoSuprimento : AcaoECF {
		/// <summary>
		/// Stores the amount and payment method unchecked, so zero, negative or null values reach
		/// EmitirSuprimento as given.
		/// </summary>
		public EmissaoSuprimento(double valor, string formaPagamento) {
			Valor = valor;
			FormaPagamento = formaPagamento;
		}

		public double Valor {
			get;
			set;
		}

		public string FormaPagamento {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.EmitirSuprimento(this);
		}
	}

	public class EmissaoSangria : AcaoECF {
		/// <summary>
		/// Takes only an amount; unlike EmissaoSuprimento there is no payment method.
		/// </summary>
		public EmissaoSangria(double valor) {
			Valor = valor;
		}

		public double Valor {
			get;
			set;
		}

		internal override void Executar(IECF ecf) {
			ecf.EmitirSangria(this);
		}
	}

	public class AberturaRelatorioGerencial : AcaoECF {
		
		public int IndiceTipoRelatorioGerencial{
			get;
			set;
		}

		public string Texto{
			get;
			set;
		}

		public AberturaRelatorioGerencial(int indiceTipoRelatorioGerencial, string texto){
			IndiceTipoRelatorioGerencial = indiceTipoRelatorioGerencial;
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
			Texto = texto;
		}

		/// <summary>
		/// Leaves IndiceTipoRelatorioGerencial at 0, which Executar later turns into 1.
		/// </summary>
		public AberturaRelatorioGerencial(string texto){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
			Texto = texto;
		}

		internal override void Executar(IECF ecf) {
			// Any index of 0 or below is rewritten to 1 on the action itself before the call; for
			// example, -3 and 0 both become 1, while 2 stays 2.
			if (IndiceTipoRelatorioGerencial <= 0){
				IndiceTipoRelatorioGerencial = 1;
			}
			ecf.AbrirRelatorioGerencial(this);
		}
	}

	public class ImpressaoEmRelatorioGerencial : AcaoECF {

		public string Texto{
			get;
			set;
		}

		public ImpressaoEmRelatorioGerencial(string texto){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
			Texto = texto;
		}

		internal override void Executar(IECF ecf) {
			// The text is converted in place just before printing, the same pattern as
			// TerminoFechamento.
			Texto = ecf.ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(Texto);
			ecf.ImprimirEmRelatorioGerencial(this);
		}
	}
	
	public class FechamentoRelatorioGerencial : AcaoECF {
		public FechamentoRelatorioGerencial(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
		}

		internal override void Executar(IECF ecf) {
			ecf.FecharRelatorioGerencial(this);
		}
	}

	public class VerificacaoEstadoImpressora : AcaoECF { 

		public VerificacaoEstadoImpressora() {
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
		}
		internal override void Executar(IECF ecf)  {
			// Passes itself and stores nothing, even though the name suggests a query.
			ecf.VerificarEstadoImpressora(this);
		}
	}
	/// <summary>
	/// Não é certo o uso desta ação
	/// </summary>
	public class FechamentoComprovanteCreditoDebito : AcaoECF { // Não é certo o uso desta ação

		public FechamentoComprovanteCreditoDebito() {
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
		}

		internal override void Executar(IECF ecf)  {
			ecf.FecharComprovanteCreditoDebito(this);
		}
	}

	public class ImpressaoComprovanteCreditoDebito : AcaoECF {

		public string Texto{
			get;
			set;
		}

		public double Valor{
			get;
			set;
		}

		public string DescricaoFormaPagamento{
			get;
			set;
		}

		/// <summary>
		/// Defaults to 0 unless set by the caller.
		/// </summary>
		public int Coo {
			get;
			set;
		}

		internal override void Executar(IECF ecf)  {			
			// Converts Texto the same way as the report and closing actions, so a null Texto goes
			// to the converter unchanged.
			Texto = ecf.ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(Texto);
			ecf.ImprimirEmComprovanteCreditoDebito(this);
		}
	}

	public class AberturaComprovanteCreditoDebito : AcaoECF {

		public double Valor{
			get;
			set;
		}

		public string DescricaoFormaPagamento{
			get;
			set;
		}

		public int Coo {
			get;
			set;
		}

		internal override void Executar(IECF ecf)   {
			// Unlike ImpressaoComprovanteCreditoDebito, no text conversion happens here because
			// this action carries no text.
			ecf.AbrirComprovanteCreditoDebito(this);
		}
	}
	/// <summary>
	/// Não é certo o uso desta ação
	/// </summary>
	public class EstornoComprovanteCreditoDebitoEspecifico : AcaoECF { // Não é certo o uso desta ação

		public double Valor{
			get;
			set;
		}

		public string DescricaoFormaPagamento{
			get;
			set;
		}

		/// <summary>
		/// Holds two separate numbers, one for the fiscal receipt and one for the credit or debit
		/// voucher; both default to 0.
		/// </summary>
		public int CooCupomFiscal {
			get;
			set;
		}

		public int CooComprovanteCreditoDebito {
			get;
			set;
		}

		internal override void Executar(IECF ecf)   {
			ecf.EstornarComprovanteCreditoDebitoEspecifico(this);
		}

	}
	/// <summary>
	/// Não é certo o uso desta ação
	/// </summary>
	public class EstornoUltimoComprovanteCreditoDebito : AcaoECF { // Não é certo o uso desta ação

		public double Valor{
			get;
			set;
		}

		public string DescricaoFormaPagamento{
			get;
			set;
		}

		public int CooCupomFiscal {
			get;
			set;
		}

		public int CooComprovanteCreditoDebito {
			get;
			set;
		}

		internal override void Executar(IECF ecf)  {
			ecf.EstornarUltimoComprovanteCreditoDebito(this);
		}
	}
	/// <summary>
	/// Solicitar arquivo M.F. binário
	/// </summary> 
	public class GeracaoArquivoMFBinario : AcaoECF {
		/// <summary>
		/// The only field; the IECF receives the whole action.
		/// </summary>
		public string ArquivoDestino {
			get;
			set;
		}

		internal override void Executar(IECF ecf)  {
			ecf.GerarArquivoMFBinario(this);
		}
	}

	/// <summary>
	/// Takes an existing binary file as input together with the date range, user number, keys and
	/// single-file flag.
	/// </summary>
	public class GeracaoArquivoMFTexto : AcaoECF {
		public string ArquivoBinarioOrigem {
			get;
			set;
		}

		public DateTime DataInicial {
			get;
			set;
		}

		public DateTime DataFinal {
			get;
			set;
		}

		public Int16 NumeroUsuarioECF {
			get;
			set;
		}

		public string ChavePrivada {
			get;
			set;
		}

		public string ChavePublica {
			get;
			set;
		}

		public bool ArquivoUnico {
			get;
			set;
		}

		internal override void Executar( IECF ecf )  {
			ecf.GerarArquivoMFTexto( this );
		}
	}
	
	/// <summary>
	/// Writes the binary output for a date range; GeracaoArquivoMFDTexto then reads such a file
	/// through ArquivoBinarioOrigem.
	/// </summary>
	public class GeracaoArquivoMFDBinario : AcaoECF {
		public string ArquivoDestino {
			get;
			set;
		}

		public DateTime DataInicial {
			get;
			set;
		}

		public DateTime DataFinal {
			get;
			set;
		}

		public Int16 NumeroUsuarioECF {
			get;
			set;
		}

		internal override void Executar( IECF ecf ) {
			ecf.GerarArquivoMFDBinario( this );
		}
	}
	
	public class GeracaoArquivoMFDTexto : AcaoECF {
		public string ArquivoBinarioOrigem {
			get;
			set;
		}

		public DateTime DataInicial {
			get;
			set;
		}

		public DateTime DataFinal {
			get;
			set;
		}

		public Int16 NumeroUsuarioECF {
			get;
			set;
		}

		public string ChavePrivada {
			get;
			set;
		}

		public string ChavePublica {
			get;
			set;
		}

		public bool ArquivoUnico {
			get;
			set;
		}

		internal override void Executar( IECF ecf ){
			ecf.GerarArquivoMFDTexto( this );
		}
	}

	/// <summary>
	/// Declares no Executar; each concrete subclass picks T for the range type and overrides
	/// Executar.
	/// </summary>
	public abstract class DownloadMFD<T> : AcaoECF {
		public string Path { get; set; }
		public T Inicial { get; set; }
		public T Final { get; set; }

		/// <summary>
		/// An int here, whereas the file-generation actions above hold Usuario as a string.
		/// </summary>
		public int Usuario { get; set; }
	}

	public class FormatoMFD : AcaoECF {
		public string ArquivoOrigem {
			get; 
			set;
		}

		public string ArquivoDestino {
			get; 
			set;
		}

		public string FormatoDados {
			get; 
			set;
		}

		public string TipoDownload {
			get; 
			set;
		}

		public string DadoInicial {
			get; 
			set;
		}

		public string DadoFinal {
			get; 
			set;
		}

		public string Usuario {
			get; 
			set;
		}
			
		internal override void Executar(IECF ecf) {
			ecf.FormatarDadosMFD(ArquivoOrigem, ArquivoDestino, FormatoDados, TipoDownload, DadoInicial, DadoFinal, Usuario);
		}
	}

	// CRZ
	// C - Indica a origem do download como Comprimido
	// R - Indica o formato como Resumido;
	// Z - Indica o Tipo de Download como ‘Z’ sobre 'data'

	/// <summary>
	/// C = Comprimido
	/// Z = Intervalo Redução Z
	/// R = Resumido
	/// </summary>
	public class DownloadMFDData : DownloadMFD<DateTime> {

		/// <summary>
		/// Both download subclasses call the same EfetuarDownloadMFD name; the concrete type passed
		/// selects the date or COO range handling.
		/// </summary>
		internal override void Executar(IECF ecf) {
			ecf.EfetuarDownloadMFD(this);
		}
	}
	/// <summary>
	/// C = Comprimido
	/// C = Intervalo COO;
	/// R = Resumido;
	/// </summary>
	public class DownloadMFDCOO : DownloadMFD<long> {

		internal override void Executar(IECF ecf) {
			ecf.EfetuarDownloadMFD(this);
		}
	}
	
	public class VerificacaoSituacaoCupomFiscal : AcaoECF {
		
		internal override void Executar(IECF ecf) {
			// The receipt state comes back only through Resultado.
			Resultado = ecf.VerificarSituacaoCupomFiscal();
		}
	}

	public class CadastroFormasPagamento : AcaoECF { 

		/// <summary>
		/// Null unless set, and passed to CadastrarFormasPagamento as the same list reference.
		/// </summary>
		public List<string> NomesFormasPagamento { 
			get; 
			set; 
		}

		public CadastroFormasPagamento() {
			TipoRetornoComando = TipoRetornoComandoECF.ComandoSemRetorno;
		}
	
		internal override void Executar(IECF ecf)  {
			ecf.CadastrarFormasPagamento(NomesFormasPagamento);
		}
	}

	public class AjusteHorarioVerao : AcaoECF {
		public bool HorarioVerao {
			get;
			set;
		}

		public AjusteHorarioVerao(bool horarioVerao) {
			HorarioVerao = horarioVerao;
		}

		internal override void Executar(IECF ecf) {

			// Passes the action, so the IECF reads HorarioVerao at call time.
			ecf.AjustarHorarioVerao(this);
		}
	}
	public class LeituraNumeroSerie : AcaoECF {

		public LeituraNumeroSerie(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterNumeroSerie();
		}
	}
	public class LeituraCOOsInicialFinalDia : AcaoECF {
		public LeituraCOOsInicialFinalDia(){
			// One of only two actions here that expect a numeric reply; the other is
			// LeituraIdFabricanteImpressoraTabelaNacionalECF.
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterCOOsInicialFinalDia();
		}
	}
	public class InscricaoEstadual : AcaoECF {

		public InscricaoEstadual(){
			// Marked as possibly non-numeric, unlike the number-series and CNPJ reads, which are
			// marked as required non-numeric.
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterInscricaoEstadual();
		}
	}
	public class InscricaoMunicipal : AcaoECF {

		public InscricaoMunicipal(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterInscricaoMunicipal();
		}
	}
	public class LeituraCNPJ : AcaoECF {

		public LeituraCNPJ(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterCNPJ();
		}
	}
	public class ModeloImpressora : AcaoECF {
		
		public ModeloImpressora(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterModeloImpressora();
		}
	}
	public class FabricanteImpressora : AcaoECF {
		
		public FabricanteImpressora(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio;
		}

		internal override void Executar(IECF ecf) {
			// Stores the manufacturer name, while LeituraIdFabricanteImpressoraTabelaNacionalECF
			// stores the numeric id.
			Resultado = ecf.ObterNomeFabricanteImpressoraTabelaNacionalECF();
		}
	}
	public class LeituraIdFabricanteImpressoraTabelaNacionalECF : AcaoECF {

		public LeituraIdFabricanteImpressoraTabelaNacionalECF(){
			TipoRetornoComando = TipoRetornoComandoECF.ComandoRetornoNumerico;
		}

		internal override void Executar(IECF ecf) {
			Resultado = ecf.ObterIdFabricanteImpressoraTabelaNacionalECF();
		}
	}


}
