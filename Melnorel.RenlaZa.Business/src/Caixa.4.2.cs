/*
 * Builds the text of non-fiscal management reports for cash events (income receipts, cash
 * withdrawals, cash supplies and debt settlements) and sends it to the fiscal printer through
 * ComunicacaoECF. Each builder first reads the printer's column count and shapes lines to that
 * width with Util helpers. The withdrawal builder adds deposit details from
 * obterObservacaoDepositoPorSangria, prints only when a profile setting is "s", and always queues
 * an e-mail copy. The private builders show a processing status message before their work and hide
 * it after. The two HaverAdiantamento overloads only forward to a four-argument overload.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
	public partial class Caixa
	{
		private static void imprimirRelatorioGerencialReceita(Receita receita)
		{
			// Only income whose type has no subtype gets a receipt. Any other subtype returns
			// before the status message is shown, so nothing is printed or hidden.
			if (receita.TipoReceita.Subtipo != SubtipoReceita.Nenhuma)
				return;

			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da Receita");


			// This width drives the centering and the cut-and-pad of every line below, so each
			// data line comes out exactly this many characters wide.
			int numeroColunasImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();


			StringBuilder sb = new StringBuilder();

			sb.AppendLine(Util.CentralizarTexto("=======================================", numeroColunasImpressora));


			sb.AppendLine(Util.CentralizarTexto("***     COMPROVANTE DE RECEITA      ***", numeroColunasImpressora));


			sb.AppendLine(Util.CentralizarTexto("=======================================", numeroColunasImpressora));


			sb.AppendLine();


			sb.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO..: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", receita.Caixa.DataMovimento, receita.Caixa.Turno, receita.Caixa.NumeroPDV), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			sb.AppendLine(Util.SubstringEx(string.Format("RECEITA....: {0} - {1}", receita.TipoReceita.Id, receita.TipoReceita.Descricao), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			// The employee line is optional. It is skipped when there is no employee or its Id is
			// zero or negative.
			if (receita.Funcionario != null && receita.Funcionario.Id > 0)
				sb.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO: {0} - {1}", receita.Funcionario.Codigo, receita.Funcionario.Nome), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			// Unlike the lines above, this one is neither cut nor padded to the column count.
			sb.AppendLine(string.Format("DESCRIÇÃO..: {0}", receita.Observacao));


			sb.AppendLine();


			// The value line is not centered here, unlike the withdrawal receipt, which centers it
			// within half the width before formatting.
			sb.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}", receita.Valor), FormatacoesTextoImpressao.NegritoAumentadoDuasVezes));


			sb.AppendLine();
			sb.AppendLine();

			sb.AppendLine(Util.CentralizarTexto("_____________________________________________", numeroColunasImpressora));
			sb.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", numeroColunasImpressora));

			ComunicacaoECF.ImprimirRelatorioGerencial(sb.ToString());


			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		}

		private static List<string> obterObservacaoDepositoPorSangria(DepositoCofre deposito)
		{
			var listaRetorno = new List<string>();
			// A null deposit yields an empty list, so callers can iterate the result without a
			// null check.
			if (deposito == null)
				return listaRetorno;

			var numeroColunasImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();

			//DETALHES DO DEPOSITO
			var listaImpressoraTexto = new List<string>
			{
				string.Format("No Serial do Cofre: {0}", deposito.NumeroSerialCofre),
				string.Format("Recibo............: {0}", deposito.NumeroRecibo),
				string.Format("Nome..............: {0}", Util.SubstringEx(deposito.NomeFuncionario, numeroColunasImpressora - 20)),
				string.Format("Data/Hora.........: {0:dd/MM/yyyy HH:mm:ss}", deposito.DataHoraDeposito),
				string.Format("Turno.............: {0}", deposito.Turno)
			};
			listaRetorno.AddRange(listaImpressoraTexto);

			return listaRetorno;
		}

		///Gera comprovante detalhado da sangria
		private static void gerarComprovanteDetalhadoSangria(Sangria sangria, DepositoCofre deposito)
		{
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando comprovante com os detalhes da Sangria");


			int numeroColunasImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();


			StringBuilder sb = new StringBuilder();

			sb.AppendLine(Util.CentralizarTexto("=======================================", numeroColunasImpressora));
			sb.AppendLine(Util.CentralizarTexto("*** COMPROVANTE DE SANGRIA/RETIRADA ***", numeroColunasImpressora));
			sb.AppendLine(Util.CentralizarTexto("=======================================", numeroColunasImpressora));


			sb.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO.......: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", sangria.Caixa.DataMovimento, sangria.Caixa.Turno, sangria.Caixa.NumeroPDV), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			sb.AppendLine(Util.SubstringEx(string.Format("CONTA CORRENTE..: {0} - {1}", sangria.ContaCorrente.Id, sangria.ContaCorrente.Descricao), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			sb.AppendLine(Util.SubstringEx(string.Format("TIPO DE RETIRADA: {0}", sangria.TipoRetirada.Descricao), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			// The observation is wrapped onto several lines of the printer width rather than cut,
			// so long text is printed in full.
			foreach(string linha in Util.DividirTextoEmLinhas(string.Format("OBSERVACAO......: {0}", sangria.Observacao), numeroColunasImpressora))
				sb.AppendLine(linha);


			sb.AppendLine();


			// The amount is centered within half the column count before the special print
			// formatting is applied. With 48 columns, it is centered in 24.
			sb.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(string.Format("VALOR: {0:c}", sangria.Valor), numeroColunasImpressora / 2), FormatacoesTextoImpressao.NegritoAumentadoDuasVezes));


			sb.AppendLine();

			if (sangria.Funcionario != null && sangria.Funcionario.Id > 0)
			{
				sb.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO RESP: {0} - {1}", sangria.Funcionario.Codigo, sangria.Funcionario.Nome), numeroColunasImpressora).PadRight(numeroColunasImpressora));
				sb.AppendLine();
			}

			// The report is kept in three pieces so that the printed copy and the e-mail copy can
			// combine them differently. This piece is captured as a string before the builder is
			// cleared, so clearing does not affect it.
			string txtParte1 = sb.ToString();


			sb.Clear();
			sb.AppendLine(Util.CentralizarTexto("_____________________________________________", numeroColunasImpressora));
			sb.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", numeroColunasImpressora));
			string txtParte2 = sb.ToString();


			// A fresh builder is used for the deposit piece. txtParte3 stays empty when there is
			// no deposit, so concatenating it adds nothing.
			sb = new StringBuilder();
			//Inclui detalhes do deposito na impressao
			string txtParte3 = string.Empty;
			if (deposito != null)
			{
				sb.AppendLine();
				sb.AppendLine(Util.CentralizarTexto("=============================================", numeroColunasImpressora));
				sb.AppendLine(Util.CentralizarTexto("***  DETALHES DO DEPOSITO NO COFRE BRINKS ***", numeroColunasImpressora));
				sb.AppendLine(Util.CentralizarTexto("=============================================", numeroColunasImpressora));


				foreach (var linha in obterObservacaoDepositoPorSangria(deposito))
					sb.AppendLine(linha);

				txtParte3 = sb.ToString();
			}


			// The comparison is exact and case-sensitive. Only the value "s" prints the paper
			// copy, and the e-mail below is queued whatever this setting is.
			if (LeituraPerfis.LerValorPerfilGenerico(RenlaZa.Data.Enum.PerfisLogicos.ImprimirComprovantesDeSangriaERetiradaDoCaixaEmPapelNaoFiscal) == "s")
				ComunicacaoECF.ImprimirRelatorioGerencial(txtParte1 + txtParte2 + txtParte3);


			//Comprovantes para envio por e-mail
			string txtCompleto = txtParte1 + txtParte3;
			//E-mail para Lojista
			EnvioEmail.CriarTarefaEnvioEmail(false, "Sangria (Retirada de Caixa)", "Aviso de Sangria (Retirada de Caixa)", true, null, txtCompleto, LeituraPerfis.LerValorPerfilGenerico(RenlaZa.Data.Enum.PerfisLogicos.EmailRecebimenLojistaPlanoCaixa), sangria.DataHoraCPU, sangria.Caixa.NumeroPDV, sangria.NumeroCOO, RenlaZa.Data.Enum.FinalidadesEnvioEmail.EmailConfiguradoPorPerfil);


			// The status message is hidden only after both printing and queuing the e-mail.
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		}
		
		
		//Imprime relatorio gerencial detalhado com os valores do suprimento
		private static void imprimirRelatorioGerencialSuprimento(Suprimento suprimento)
		{
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes do Suprimento");


			int numeroColunasImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();


			StringBuilder sb = new StringBuilder();

			sb.AppendLine(Util.CentralizarTexto("=========================================", numeroColunasImpressora));
			sb.AppendLine(Util.CentralizarTexto("*** COMPROVANTE DE SUPRIMENTO/REFORCO ***", numeroColunasImpressora));
			sb.AppendLine(Util.CentralizarTexto("=========================================", numeroColunasImpressora));


			sb.AppendLine();


			sb.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO.......: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", suprimento.Caixa.DataMovimento, suprimento.Caixa.Turno, suprimento.Caixa.NumeroPDV), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			sb.AppendLine(Util.SubstringEx(string.Format("CONTA CORRENTE..: {0} - {1}", suprimento.ContaCorrente.Id, suprimento.ContaCorrente.Descricao), numeroColunasImpressora).PadRight(numeroColunasImpressora));


			sb.AppendLine(Util.SubstringEx("SUPRIMENTO EM DINHEIRO", numeroColunasImpressora).PadRight(numeroColunasImpressora));


			sb.AppendLine(string.Format("OBSERVACAO......: {0}", suprimento.Observacao));


			sb.AppendLine();


			sb.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}", suprimento.Valor), FormatacoesTextoImpressao.NegritoAumentadoDuasVezes));


			sb.AppendLine();


			// Unlike the receipt and withdrawal reports, the employee line is printed without
			// checking Funcionario for null or a positive Id.
			sb.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO RESP: {0} - {1}", suprimento.Funcionario.Codigo, suprimento.Funcionario.Nome), numeroColunasImpressora).PadRight(numeroColunasImpressora));
			
			
			sb.AppendLine();
			sb.AppendLine();
			
			sb.AppendLine(Util.CentralizarTexto("_____________________________________________", numeroColunasImpressora));
			sb.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", numeroColunasImpressora));

			
			// Each line is appended in order into one builder and sent as a single report, with no
			// profile check.
			ComunicacaoECF.ImprimirRelatorioGerencial(sb.ToString());


			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		}


		///Imprime relatório gerencial detalhado com o resultado de uma quitação
		public static void ImprimirRelatorioGerencialQuitacao(Quitacao quitacao)
		{
			// This method shows no processing status message, unlike the private builders.
			int numeroColunasImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();

			StringBuilder sb = new StringBuilder();
			

			// A generated advance selects the partial-settlement title. Otherwise the report is
			// titled as a full settlement receipt.
			if(quitacao.AdiantamentoGerado != null)
			{
				sb.AppendLine(Util.CentralizarTexto("==============================================", numeroColunasImpressora));
				sb.AppendLine(Util.CentralizarTexto("*** COMPROVANTE - ACERTO PARCIAL DE DEBITO ***", numeroColunasImpressora));
				sb.AppendLine(Util.CentralizarTexto("==============================================", numeroColunasImpressora));
			}
			else
			{
				sb.AppendLine(Util.CentralizarTexto("========================================", numeroColunasImpressora));
				sb.AppendLine(Util.CentralizarTexto("*** COMPROVANTE - RECIBO DE QUITACAO ***", numeroColunasImpressora));
				sb.AppendLine(Util.CentralizarTexto("========================================", numeroColunasImpressora));
			}


			sb.AppendLine();
			sb.AppendLine(string.Format("DATA MOV.: {0}  TN: {1}  PDV: {2}", quitacao.Caixa.DataMovimento.ToString("dd/MM/yyyy"), quitacao.Caixa.Turno, quitacao.Caixa.NumeroPDV));
			sb.AppendLine(string.Format("RECIBO GERADO: {0}", quitacao.IdRecibo));
			sb.AppendLine();
			
			
			// A CPF/CNPJ number takes precedence over the client name. When neither is present, no
			// identification line is printed.
			if(!Util.IsNullOrEmpty(quitacao.NumeroCPFCNPJ))
				sb.AppendLine(string.Format("CNPJ/CPF: {0}", quitacao.NumeroCPFCNPJ));
			else if(quitacao.Cliente != null)
				sb.AppendLine(Util.SubstringEx(string.Format("CLIENTE: {0}", quitacao.Cliente.Nome), numeroColunasImpressora).PadRight(numeroColunasImpressora));
			
			
			// Sums the printed document values, with HAV entries counted as negative. It stays 0
			// when there are no documents, and the TOTAL NOTAS line is still printed.
			double totalValorNotas = 0;
			
			
			//Documentos referentes ao recebimento
			if(quitacao.DocumentosQuitacao != null && quitacao.DocumentosQuitacao.Count > 0)
			{
				sb.AppendLine(Util.SubstringEx("===========================================", numeroColunasImpressora).PadRight(numeroColunasImpressora));
				sb.AppendLine(Util.SubstringEx("DATA        DOC  N.DOCUM.         VALOR R$", numeroColunasImpressora).PadRight(numeroColunasImpressora));
				sb.AppendLine(Util.SubstringEx("===========================================", numeroColunasImpressora).PadRight(numeroColunasImpressora));

				// The HAV negation is applied to a local copy of the value, not to the document. The
				// line printed here and totalValorNotas both use the negated value. For example, a
				// HAV of 50.00 prints as -50.00 and subtracts 50 from the total.
				foreach(var documento in quitacao.DocumentosQuitacao)
				{
					//Deixa negativo o valor do HAV, pois refere-se a um débito de cliente
					var valorDocumento = documento.ValorTotal;
					if(documento.Documento == "HAV")
						valorDocumento *= -1;
			
					string sigla = documento.Documento;
					// Only the printed code is changed. The comparison with "HAV" above still uses
					// the original code.
					if(sigla == "CHQ_PAV")
						sigla = "CHQ";
			
					// The value is passed as text already formatted as "0.00" and padded to 12
					// characters, so it prints without a currency symbol.
					sb.AppendLine(Util.SubstringEx(string.Format("{0}  {1}  {2}     {3:c}", documento.DataMovimento.ToString("dd/MM/yyyy"), sigla.PadRight(3), documento.NumeroDocumentoFormatado.Trim().PadLeft(8), valorDocumento.ToString("0.00").PadLeft(12)), numeroColunasImpressora).PadRight(numeroColunasImpressora));
					totalValorNotas += Convert.ToDouble(valorDocumento);
				}
			}


			sb.AppendLine();

			
			//Outras informacoes, por exemplo, quitacao de juros de documentos em atraso
			double totalJuros = quitacao.JurosGerado;
			// Interest and discount start from the settlement's own generated amounts, and each
			// document then adds its positive amounts. For example, JurosGerado 2.00 plus document
			// interest of 1.50 and 0 gives 3.50.
			double totalDesconto = quitacao.DescontoGerado;
			if(quitacao.DocumentosQuitacao != null)
			{
				foreach(var documento in quitacao.DocumentosQuitacao)
				{
					if(documento.ValorJuros > 0)
						totalJuros += Convert.ToDouble(documento.ValorJuros);
					if(documento.Desconto > 0)
						totalDesconto += Convert.ToDouble(documento.Desconto);
				}
			}


			//Totalizadores
			sb.AppendLine(Util.SubstringEx(string.Format("  TOTAL NOTAS:  R$ {0}", totalValorNotas.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
			
			if(quitacao.AdiantamentoGerado != null)
				sb.AppendLine(Util.SubstringEx(string.Format("DEBITO GERADO:  R$ {0}", quitacao.AdiantamentoGerado.Valor.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
			
			// The discount, interest, haver and debit lines appear only when their amount is
			// positive or their object is present.
			if(totalDesconto > 0)
				sb.AppendLine(Util.SubstringEx(string.Format("     DESCONTO:  R$ {0}", totalDesconto.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
			
			if(totalJuros > 0)
				sb.AppendLine(Util.SubstringEx(string.Format("        JUROS:  R$ {0}", totalJuros.ToString("0.00").PadLeft(10)), 42).PadLeft(42));


			if(quitacao.HaverGerado != null)
				sb.AppendLine(Util.SubstringEx(string.Format(" HAVER GERADO:  R$ {0}", quitacao.HaverGerado.Valor.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
			
			
			// The amount paid is taken from the settlement itself, not computed from the totals
			// above.
			sb.AppendLine(Util.SubstringEx(string.Format("   VALOR PAGO:  R$ {0}", quitacao.ValorTotal.ToString("0.00").PadLeft(10)), 42).PadLeft(42));


			sb.AppendLine();
		
		
			if(!Util.IsNullOrEmpty(quitacao.Observacao))
			{
				// Each wrapped observation line is also cut and padded to the width, so every line
				// has the same length.
				foreach(string linha in Util.DividirTextoEmLinhas("OBSERVACAO: " + quitacao.Observacao, numeroColunasImpressora))
					sb.AppendLine(Util.SubstringEx(linha, numeroColunasImpressora).PadRight(numeroColunasImpressora));
			}


			// This report is sent with an explicit report-type index, whereas the other reports
			// use the single-argument call.
			ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialRecebimentoCliente, sb.ToString());
		}


		///Imprime relatório gerencial detalhado com o resultado de uma compra com haver ou adiantamento
		public static void ImprimirRelatorioGerencialHaverAdiantamento(HaverAdiantamento haverAdiantamento)
		{
			// Forwards with contraVale false and null for the last two arguments.
			ImprimirRelatorioGerencialHaverAdiantamento(haverAdiantamento, false, null, null);
		}


		///Imprime relatório gerencial detalhado com o resultado de uma compra com haver ou adiantamento
		public static void ImprimirRelatorioGerencialHaverAdiantamento(HaverAdiantamento haverAdiantamento, bool contraVale)
		{
			// Forwards the caller's contraVale flag with null for the last two arguments.
			ImprimirRelatorioGerencialHaverAdiantamento(haverAdiantamento, contraVale, null, null);
		}

	}
}
