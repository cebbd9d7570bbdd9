using System;
using System.Collections.Generic;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.ECF
{
	/// <summary>
	/// Implementação de ECF que apenas imprime na tela os eventos.
	/// É mais utilizada para testes, pode ser usada para estudo da 
	/// estrutura e dos eventos da interface IECF 
	/// </summary>
	public class Console : IECF
	{
		#region ECF: Propriedades

		/// <summary>
		/// This list is never assigned inside the class, so it stays null until a caller sets it.
		/// </summary>
		public List<string> Erros { get; set; }

		/// <summary>
		/// Like Erros, this list starts as null.
		/// </summary>
		public List<string> Avisos { get; set; }

		public bool NecessitaCadastroFormasPagamento
		{
			// Returning false tells setup code to skip registering payment methods for this
			// driver.
			get { return false; }
		}

		public int LimiteQuantidadeTotalizadoresNaoFiscais
		{
			// int.MaxValue means no limit on non-fiscal totalizers. Code comparing a count against
			// this never hits the cap.
			get { return int.MaxValue; }
		}

		public int LimiteQuantidadeTiposRelatoriosGerenciais
		{
			// int.MaxValue here likewise means no limit on the number of report types.
			get { return int.MaxValue; }
		}

		/// <summary>
		/// Retorna os códigos dos caracteres especiais usados na formatação de texto.
		/// </summary>
		public List<int> CodigosCaracteresEspeciaisUsadosFormatacaoTexto { get { return new List<int>(); } }

		#endregion

		#region ECF: Métodos

		public void AnalisarSituacao()
		{
			// The method name comes from reflection, so renaming the method changes the console
			// output.
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public void AnalisarRetorno(int retorno)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// The raw code is printed just as received. No analysis or mapping is done here.
			System.Console.WriteLine(retorno);
		}

		public string AbrirCupom(AberturaCupom dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// WriteLine(object) prints the type's ToString(), which is the type name unless the
			// data class overrides it.
			System.Console.WriteLine(dados);
			// Returns null, so no coupon identifier is available to the caller.
			return null;
		}

		public void CancelarCupom(CancelamentoCupom dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void VenderItem(VendaItem dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void CancelarItem(CancelamentoItem dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void DownloadMFD(DownloadMFDData dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void DownloadMFD(DownloadMFDCOO dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void EmitirLeituraX()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public string EmitirLeituraXSerial()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// An empty string stands in for the serial output of the X reading.
			return string.Empty;
		}

		public void EmitirReducaoZ(EmissaoReducaoZ dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorData dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
			// Null is returned only through a Console-typed reference. See the explicit IECF
			// overload below.
			return null;
		}

		public string EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
			return null;
		}

		public void EmitirSuprimento(EmissaoSuprimento dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void EmitirSangria(EmissaoSangria dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void ImprimirEmRelatorioGerencial(ImpressaoEmRelatorioGerencial dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void ImprimirEmComprovanteCreditoDebito(ImpressaoComprovanteCreditoDebito dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		/// <summary>
		/// The dados argument is neither printed nor used, unlike most other commands in this
		/// class.
		/// </summary>
		public void FecharComprovanteCreditoDebito(FechamentoComprovanteCreditoDebito dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		/// <summary>
		/// The dados argument is not printed here either.
		/// </summary>
		public void FecharRelatorioGerencial(FechamentoRelatorioGerencial dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public void AjustarHorarioVerao(AjusteHorarioVerao dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public Dictionary<int, string> ObterFormasPagamento()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// Returns null, not an empty dictionary. Callers that enumerate the result must check
			// for null first.
			return null;
		}

		public void CadastrarFormasPagamento(List<string> dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// Printing a List<string> shows its type name, not the payment names it holds.
			System.Console.WriteLine(dados);
		}

		public void InformarPagamento(InformacaoPagamento dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void IniciarFechamento(InicioFechamento dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public void TerminarFechamento(TerminoFechamento dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			System.Console.WriteLine(dados);
		}

		public DateTime ObterDataHora()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// DateTime.MinValue stands for "no printer clock". Any code that compares this against
			// the current date will see it as far in the past.
			return DateTime.MinValue;
		}

		public void AtualizarInformacoes()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public ResultadoMetodo Inicializar()
		{
			bool requerReinicializacaoSistema;
			// The out flag is discarded, so callers of this overload can never learn that a
			// restart is required. Here the flag is always false anyway.
			return Inicializar(out requerReinicializacaoSistema);
		}

		public ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema)
		{
			// The out parameter is assigned before anything else, as C# requires, so the logging
			// call below cannot leave it unset.
			requerReinicializacaoSistema = false;
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// Initialization always reports success, so startup code never stops on this driver.
			return new ResultadoMetodo(true);
		}

		public bool CupomAberto()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// No coupon is ever reported as open, so resume or cancel paths that depend on an open
			// coupon are never triggered.
			return false;
		}

		public bool NecessitaReducaoZ()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// A Z reduction is never reported as required.
			return false;
		}

		public string CNPJUsuario()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// The identity queries in this group return null, while the matching Obter* methods
			// further down return empty strings.
			return null;
		}

		public string InscricaoEstadual()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return null;
		}

		public string InscricaoMunicipal()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return null;
		}

		public string NumeroSerie()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return null;
		}

		public short NumeroCaixa()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// Zero is returned for every numeric identifier in this class that has no device
			// behind it.
			return 0;
		}

		public short CGC()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return 0;
		}

		public short ModeloImpressora()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return 0;
		}

		public string RazaoSocial()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return null;
		}

		public string NomeImpressora()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return null;
		}

		public string CNPJ()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return null;
		}

		public int NumeroLoja()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return 0;
		}

		public int NumeroCupom()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return 0;
		}

		public void HabilitarRetornoEstendido()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public TipoDocumentoECF? VerificarDocumentoAberto()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// Null means no document of any type is open.
			return null;
		}

		public void VerificarEstadoImpressora(VerificacaoEstadoImpressora dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public string VersaoDLL()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// An empty string is returned, not null.
			return "";
		}

		public ReducaoZ LerDadosUltimaReducaoZ()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// Returns null, so callers reading the last Z reduction must handle the absence of
			// data.
			return null;
		}

		/// <summary>
		/// This explicit interface member is what IECF callers invoke, and it only logs the method
		/// name. The public AbrirCupom that returns a string and also logs the data is reached only
		/// through a Console-typed reference.
		/// </summary>
		void IECF.AbrirCupom(AberturaCupom dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public void EfetuarDownloadMFD(DownloadMFDData dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		public void EfetuarDownloadMFD(DownloadMFDCOO dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
		}

		/// <summary>
		/// Callers holding an IECF reference reach this explicit implementation and get an empty
		/// string, while callers holding a Console reference reach the public overload with the
		/// same parameter and get null. Code that checks for null or empty should expect both,
		/// depending on how the instance is typed.
		/// </summary>
		string IECF.EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorData dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return string.Empty;
		}

		/// <summary>
		/// Like the serial-by-date read above, this returns an empty string through IECF but null
		/// through the public overload on the class. Keep the two in step if one of them changes.
		/// </summary>
		string IECF.EmitirLeituraMemoriaFiscal(EmissaoLeituraMemoriaFiscalSerialPorReducaoZ dados)
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			return string.Empty;
		}

		/// <summary>
		/// Obtém as alíquotas cadastradas na impressora ECF.
		/// </summary>
		public List<AliquotaECF> ObterAliquotas()
		{
			System.Console.WriteLine(System.Reflection.MethodInfo.GetCurrentMethod().Name);
			// Returns null, not an empty list of tax rates.
			return null;
		}

		/// <summary>
		/// Verifica a situação do cupom fiscal atual.
		/// </summary>
		public string VerificarSituacaoCupomFiscal()
		{
			// MethodBase is used from here on where MethodInfo was used above. Both resolve to the
			// same static GetCurrentMethod, so the output is identical.
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Realiza a verificação de situação da redução Z
		/// </summary>
		public DetalhesSituacaoReducaoZ VerificarSituacaoReducaoZ()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			// The situation returned is always "movement day open", with no carry-over from the
			// previous day. Closing logic driven by this will never see a pending Z reduction from
			// an earlier day.
			return new DetalhesSituacaoReducaoZ
			{
				Situacao = SituacoesReducaoZ.ReducaoZDiaMovimentoEmAberto,
				MovimentoAbertoDiaAnterior = false,
				DataHoraRelogioECF = DateTime.Now,
				DiaMovimentoAberto = DateTime.Today
			};
		}

		/// <summary>
		/// Obtém a Inscrição Estadual da ECF
		/// </summary>
		public string ObterInscricaoEstadual()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Obtém a Inscrição Municipal da ECF
		/// </summary>
		public string ObterInscricaoMunicipal()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Obtém a Número de Série da ECF
		/// </summary>
		public string ObterNumeroSerie()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Obtém o Número de Caixa da ECF
		/// </summary>
		public short ObterNumeroCaixa()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o CNPJ da loja onde a impressora está alocada.
		/// </summary>
		public string ObterCNPJ()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Obtém o modelo da impressora ECF
		/// </summary>
		public string ObterModeloImpressora()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Obtém o Número da Loja da ECF
		/// </summary>
		public short ObterNumeroLoja()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o COO (Contador da Ordem da Operação)
		/// </summary>
		public int ObterCOO()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o CONF (Contador de Operações Não Fiscais)
		/// </summary>
		public int ObterCONF()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o CRG (Contadores não reiniciáveis dos relatórios gerenciais)
		/// </summary>
		public int ObterCRG()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o CCF (Contadores não reiniciáveis dos cupons emitidos)
		/// </summary>
		public int ObterCCF()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o CRZ, numérico
		/// </summary>
		public short ObterCRZ()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o CRO (Contador de Reinício de Operação)
		/// </summary>
		/// <returns>CRO</returns>
		public short ObterCRO()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém a versão do Firmware do ECF
		/// </summary>
		public string ObterVersaoFirmware()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Obtém o total de venda bruta diária da redução Z informada
		/// </summary>
		/// <param name="crz">CRZ da Redução Z informada</param>
		/// <param name="coo">COO do documento que fechou a Redução Z informada</param>
		public double ObterTotalVendaBrutaReducaoZ(short crz, int coo)
		{
			// The crz and coo arguments are ignored, and the total is always zero.
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém a versão da DLL do driver da ECF
		/// </summary>
		public string ObterVersaoDLL()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return "";
		}

		/// <summary>
		/// Obtém o número de Reduções Z restantes para esgotar a MFD (Memória Fiscal Desligável)
		/// </summary>
		public short ObterNumeroReducoesRestantes()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém a data e horário da gravação do usuário
		/// </summary>
		public DateTime ObterDataHoraGravacaoUsuario()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			// Unlike ObterDataHora, this returns the current host time, so the value changes on
			// every call.
			return DateTime.Now;
		}

		/// <summary>
		/// Obtém a data e horário da gravação do firmware
		/// </summary>
		public DateTime ObterDataHoraGravacaoFirmware()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return DateTime.Now;
		}

		/// <summary>
		/// Obtém o Número do Usuário da ECF
		/// </summary>
		public short ObterNumeroUsuario()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém a data do último movimento impresso
		/// </summary>
		public DateTime VerificarDataUltimoMovimento()
		{
			// The current host time is returned, so the last movement always looks like today.
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return DateTime.Now;
		}

		/// <summary>
		/// Solicita a Posição do Último Documento Emitido da MFD
		/// </summary>
		/// <returns>Data do último documento impresso</returns>
		public DateTime VerificarDataHoraUltimoDocumentoMFD(LeituraDataHoraUltimoDocumentoMFD dados)
		{
			// The dados argument is ignored, and the result is always the current host time.
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return DateTime.Now;
		}

		/// <summary>
		/// Retorna o GT atual do ECF
		/// </summary>
		public double ObterGT()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			return 0;
		}

		/// <summary>
		/// Obtém o subtotal do cupom atual dos itens lançados até o momento
		/// </summary>
		/// <returns>Subtotal do cupom atual dos itens lançados até o momento</returns>
		public double ObterSubtotalCupomAberto()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Abre o relatório gerencial.
		/// </summary>
		public void AbrirRelatorioGerencial(AberturaRelatorioGerencial dados)
		{
		}

		/// <summary>
		/// Envia e define a mensagem de aplicativo no ECF
		/// </summary>
		public void DefinirMensagemAplicativo(DefinicaoMensagemAplicativo dados)
		{
		}

		/// <summary>
		/// Lê os totalizadores parciais referentes às alíquotas tributadas.
		/// </summary>
		public List<TotalizadorParcialReducaoZ> LerTotalizadoresParciaisTributados()
		{
			// Returns an empty list, not null, so callers can enumerate it directly.
			return new List<TotalizadorParcialReducaoZ>();
		}

		/// <summary>
		/// Verifica o estado da gaveta.
		/// </summary>
		public TiposStatusGaveta VerificarEstadoGaveta()
		{
			// The drawer status is always reported as a check error, never as open or closed.
			// Drawer-dependent flows therefore take their error path.
			return TiposStatusGaveta.Indeterminado;
		}

		/// <summary>
		/// Aciona a gaveta.
		/// </summary>
		public void AcionarGaveta()
		{
		}

		public int ProgramarTotalizadorNaoFiscal(int? indice, string nome)
		{
			// Always returns zero whatever the index or name, so no totalizer slot is ever
			// assigned.
			return 0;
		}

		public List<TotalizadorNaoFiscal> ObterTotalizadoresNaoFiscais()
		{
			return new List<TotalizadorNaoFiscal>();
		}

		public int ProgramarTipoRelatorioGerencial(int? indice, string nome)
		{
			// Always returns zero, as with the non-fiscal totalizer programming above.
			return 0;
		}

		public List<TipoRelatorioGerencial> ObterTiposRelatoriosGerenciais(bool atualizarCER)
		{
			// The atualizarCER flag has no effect here.
			return new List<TipoRelatorioGerencial>();
		}

		#region MFD

		/// <summary>
		/// Abre um Recebimento Não Fiscal.
		/// </summary>
		public void AbrirRecebimentoNaoFiscal(AberturaRecebimentoNaoFiscal dados)
		{
		}

		/// <summary>
		/// Registra um Item do Recebimento Não Fiscal.
		/// </summary>
		public void RegistrarRecebimentoNaoFiscal(RegistroItemRecebimentoNaoFiscal dados)
		{
		}

		/// <summary>
		/// Inicia o fechamento do Recebimento Não Fiscal.
		/// </summary>
		public void IniciarFechamentoRecebimentoNaoFiscal(InicioFechamentoRecebimentoNaoFiscal dados)
		{
		}

		/// <summary>
		/// Totaliza o Recebimento Não Fiscal.
		/// </summary>
		public void TotalizarRecebimentoNaoFiscal()
		{
		}

		/// <summary>
		/// Termina o fechamento do Recebimento Não Fiscal.
		/// </summary>
		public void TerminarFechamentoRecebimentoNaoFiscal(TerminoFechamentoRecebimentoNaoFiscal dados)
		{
		}

		/// <summary>
		/// Subtotaliza o Recebimento Não Fiscal.
		/// </summary>
		public void SubtotalizarRecebimentoNaoFiscal()
		{
		}

		/// <summary>
		/// Cancela o Recebimento Não Fiscal.
		/// </summary>
		public void CancelarRecebimentoNaoFiscal(CancelamentoRecebimentoNaoFiscal dados)
		{
		}

		/// <summary>
		/// Aciona a guilhotina.
		/// </summary>
		public void AcionarGuilhotina(bool total)
		{
		}

		/// <summary>
		/// Obtém o COO Inicial e o Final das operações realizadas no Dia
		/// </summary>
		/// <returns>COO Inicial e o Final das operações realizadas no Dia</returns>
		public List<int> ObterCOOsInicialFinalDia()
		{
			// The list always has exactly two entries, the initial and the final COO, so callers
			// can index 0 and 1 without checking the count.
			return new List<int> { 0, 0 };
		}

		/// <summary>
		/// Lê o registro tipo “RM” do Indicador de Modelo da Impressora Adicional
		/// </summary>
		/// <returns>Indicador de Modelo da Impressora Adicional</returns>
		public string ObterIndicadorMFAdicional()
		{
			// An empty string stands for "no additional printer model indicator".
			return string.Empty;
		}

		#endregion

		public int ObterContadorCCD()
		{
			// The CCD counter is always zero.
			return 0;
		}

		#endregion

		#region IECF: Métodos não implementados

		public void GerarEspelhoMFD(string CaminhoArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public void GerarArquivoMFD(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public void GerarArquivoMF(string NomeArquivo, object DadoInicial, object DadoFinal, string TipoDownload, string Usuario, string ChavePublica, string ChavePrivada, bool UnicoArquivo)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public void RealizarDownloadMFD(string Arquivo, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public string ObterNomeFabricanteImpressoraTabelaNacionalECF()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);

			// The fixed name "Console" identifies this driver where a manufacturer name is
			// expected.
			return "Console";
		}

		public short ObterIdFabricanteImpressoraTabelaNacionalECF()
		{
			// Zero is returned as the manufacturer id, with no lookup.
			return 0;
		}

		public void EstornarComprovanteCreditoDebitoEspecifico(EstornoComprovanteCreditoDebitoEspecifico dados)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public void EstornarUltimoComprovanteCreditoDebito(EstornoUltimoComprovanteCreditoDebito dados)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		public void InformarPagamentoNaoFiscal(InformacaoPagamento dados)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
		}

		/// <summary>
		/// Converte as tags do CFWin para as tags da ECF para formatação de textos.
		/// </summary>
		/// <param name="texto">Texto com as tags do CFWin para formatação.</param>
		public string ConverterTagsCFWinParaTagsImpressoraFormatacaoTexto(string texto)
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);

			// The text is returned unchanged, so any formatting tags pass through as they were
			// written.
			return texto;
		}

		#endregion
		
		#region IECF: Métodos adicionais

		/// <summary>
		/// Finaliza ECF .Driver
		/// </summary>
		public ResultadoMetodo Finalizar()
		{
			// Finalizing always succeeds and releases nothing, since this driver holds no
			// resources.
			return new ResultadoMetodo(true);
		}

		/// <summary>
		/// Retorna número de colunas utilizadas na impressão.
		/// </summary>
		public int ObterNumeroColunasImpressao()
		{
			// 48 columns is a fixed width. Text layout done by callers wraps or pads to this many
			// characters per line.
			return 48;
		}

		/// <summary>
		/// Verifica se o equipamento está no horário de verão
		/// </summary>
		public bool VerificarHorarioVerao()
		{
			System.Console.WriteLine(System.Reflection.MethodBase.GetCurrentMethod().Name);
			// Daylight saving time is always reported as off.
			return false;
		}

		#region MFD

		public void GerarArquivoMFBinario(GeracaoArquivoMFBinario geracaoArquivoMFBinario)
		{
			throw new NotImplementedException();
		}

		public void GerarArquivoMFTexto(GeracaoArquivoMFTexto geracaoArquivoMFTexto)
		{
			throw new NotImplementedException();
		}

		public void GerarArquivoMFDBinario(GeracaoArquivoMFDBinario geracaoArquivoMFDBinario)
		{
			throw new NotImplementedException();
		}

		public void GerarArquivoMFDTexto(GeracaoArquivoMFDTexto geracaoArquivoMFDTexto)
		{
			throw new NotImplementedException();
		}

		public void GerarArquivoAtoCotepe1704(string arquivoOrigem, string arquivoDestino, string dadoInicial, string dadoFinal, string tipoDownload, string usuario, TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
		{
			throw new NotImplementedException();
		}

		#endregion

		#endregion
	}
}
