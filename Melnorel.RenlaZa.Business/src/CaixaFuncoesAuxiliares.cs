/*
 * Builds the text of cash-movement receipts and either prints them as management reports on the
 * fiscal printer or returns them as strings for a smart POS. Each printer method shows a
 * processing status, reads the printer's column count, assembles lines in a StringBuilder using
 * centering, truncation, padding and bold formatting, sends the whole text in one print call, then
 * hides the status. The withdrawal receipt is built as three separate blocks (body, signature,
 * safe-deposit details): a profile flag decides whether all three are printed, and an e-mail task
 * is always queued with the body and deposit blocks. The debt-settlement receipt lists the settled
 * documents with totals and prints under its own report index. The smart POS builders take the
 * width as a parameter and never touch the printer.
 */
namespace Melnorel.RenlaZa.Business
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;

    public partial class Caixa
    {
        /// <summary>
        /// Imprime o RelatoriioGerencial da despesa
        /// </summary>
        /// <param name="despesa"></param>
        private static void imprimirRelatorioGerencialDespesa(Despesa despesa)
        {

            // The status message is shown first and hidden only after the print call at the end,
            // so the operator sees it for the whole time the report is being built and printed.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da Despesa");

            // Obtem a quantidade de colunas de impressão no ECF
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Controla a concatenacao de strings
            StringBuilder strBuilder = new StringBuilder();

            // Monta o comprovante de despesa
            strBuilder.AppendLine(Util.CentralizarTexto("=======================================", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("***     COMPROVANTE DE DESPESA      ***", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("=======================================", colunas));
            strBuilder.AppendLine();
            // SubstringEx cuts the text to colunas and PadRight fills it to exactly colunas, so
            // every line built this way has a fixed width. For example, with colunas 48 a
            // 40-character header gets 8 trailing spaces, and a 55-character one loses its last 7
            // characters.
            strBuilder.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO..: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", despesa.Caixa.DataMovimento, despesa.Caixa.Turno, despesa.Caixa.NumeroPDV), colunas).PadRight(colunas)); ;
            strBuilder.AppendLine(Util.SubstringEx(string.Format("DESPESA....: {0} - {1}", despesa.DespesaNivel3.Id, despesa.DespesaNivel3.Descricao), colunas).PadRight(colunas));
            // The employee line appears only when an employee with a positive Id is attached. A
            // null employee or an Id of 0 omits the line instead of printing an empty one.
            if (despesa.Funcionario != null && despesa.Funcionario.Id > 0)
                strBuilder.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO: {0} - {1}", despesa.Funcionario.Codigo, despesa.Funcionario.Nome), colunas).PadRight(colunas));
            // The description is neither truncated nor wrapped here, so text longer than the paper
            // width is left to the printer's own line handling.
            strBuilder.AppendLine(string.Format("DESCRIÇÃO..: {0}", despesa.Observacao));
            strBuilder.AppendLine();
            // {0:c} formats the value in the current culture's currency format. The whole line is
            // then wrapped with the bold formatting from FormatarTextoImpressao.
            strBuilder.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}", despesa.Valor), FormatacoesTextoImpressao.Negrito));
            strBuilder.AppendLine();
            strBuilder.AppendLine();
            // The two blank lines above leave room for the handwritten signature over this rule.
            strBuilder.AppendLine(Util.CentralizarTexto("_____________________________________________", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", colunas));

            // Imprimir o comprovante de despesa
            ComunicacaoECF.ImprimirRelatorioGerencial(strBuilder.ToString());

            // Esconde a mensagem de processamento
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Imprime o Relatorio Gerencial da Receita
        /// </summary>
        /// <param name="receita"></param>
        private static void imprimirRelatorioGerencialReceita(Receita receita)
        {
            // Only income whose subtype is Casa gets a receipt. Any other subtype returns before
            // the status is shown, so nothing is displayed or printed.
            if (receita.TipoReceita.Subtipo != SubtipoReceita.Casa)
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da Receita");

            // Obtem a quantidade de colunas de impressão no ECF
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Controla a concatenacao de strings
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.AppendLine(Util.CentralizarTexto("=======================================", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("***     COMPROVANTE DE RECEITA      ***", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("=======================================", colunas));
            strBuilder.AppendLine();
            // The layout matches the expense receipt line for line, except for the income type
            // line and the title.
            strBuilder.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO..: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", receita.Caixa.DataMovimento, receita.Caixa.Turno, receita.Caixa.NumeroPDV), colunas).PadRight(colunas)); ;
            strBuilder.AppendLine(Util.SubstringEx(string.Format("RECEITA....: {0} - {1}", receita.TipoReceita.Id, receita.TipoReceita.Descricao), colunas).PadRight(colunas));
            if (receita.Funcionario != null && receita.Funcionario.Id > 0)
                strBuilder.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO: {0} - {1}", receita.Funcionario.Codigo, receita.Funcionario.Nome), colunas).PadRight(colunas));
            strBuilder.AppendLine(string.Format("DESCRIÇÃO..: {0}", receita.Observacao));
            strBuilder.AppendLine();
            strBuilder.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}", receita.Valor), FormatacoesTextoImpressao.Negrito));
            strBuilder.AppendLine();
            strBuilder.AppendLine();
            strBuilder.AppendLine(Util.CentralizarTexto("_____________________________________________", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", colunas));

            // Imprimir o comprovante de receita
            ComunicacaoECF.ImprimirRelatorioGerencial(strBuilder.ToString());

            // Esconde a mensagem de processamento
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Gera a observacao a ser gravada no campo delaraçao da sangria, caso a sangria esteja sendo encaminhada ao cofre da brink's via comunicação ECF
        /// </summary>
        /// <param name="deposito"></param>
        /// <returns></returns>
        private static List<string> obterObservacaoDepositoPorSangria(Data.DepositoCofre deposito)
        {
            // A null deposit yields an empty list, so callers can iterate over the result without
            // a null check.
            if (deposito == null)
                return new List<string>();

            // Here the width is used only to cut the employee name. The other deposit lines are
            // not limited to it.
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Monta as observacoes do deposito no cofre e gera a fila de itens para serem enviados ao ECF
            List<string> observacao = new List<string>();

            observacao.Add(string.Format("No Serial do Cofre: {0}",deposito.NumeroSerialCofre));
            observacao.Add(string.Format("Recibo............: {0}",deposito.NumeroRecibo));
            // Each label including ": " is 20 characters wide, so the name is cut to colunas - 20
            // to keep the whole line within the paper width. For example, with colunas 48 the name
            // keeps at most 28 characters.
            observacao.Add(string.Format("Nome..............: {0}",Util.SubstringEx(deposito.NomeFuncionario, (colunas - 20))));
            // HH gives a 24-hour clock, so a 14:05 deposit prints as 14:05:00 rather than
            // 02:05:00.
            observacao.Add(string.Format("Data/Hora.........: {0:dd/MM/yyyy HH:mm:ss}",deposito.DataHoraDeposito));
            observacao.Add(string.Format("Turno.............: {0}",deposito.Turno));

            return observacao;
       }

        /// <summary>
        /// Gera um comprovante de sangria detalhado revelando o numero do recibo, dados do funcionario que fez o deposito
        /// e data e hora em que o deposito foi realizado
        /// </summary>
        /// <param name="sangria"></param>
        /// <param name="deposito"></param>
        private static void gerarComprovanteDetalhadoSangria(Sangria sangria, Data.DepositoCofre deposito)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando comprovante com os detalhes da Sangria");

            // Obtem a quantidade de colunas de impressão no ECF
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Controla a concatenacao de strings
            StringBuilder strBuilder = new StringBuilder();

            // Monta o comprovante de sangria

            strBuilder.AppendLine(Util.CentralizarTexto("=======================================", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("*** COMPROVANTE DE SANGRIA/RETIRADA ***", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("=======================================", colunas));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO.......: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", sangria.Caixa.DataMovimento, sangria.Caixa.Turno, sangria.Caixa.NumeroPDV), colunas).PadRight(colunas));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("CONTA CORRENTE..: {0} - {1}", sangria.ContaCorrente.Id, sangria.ContaCorrente.Descricao), colunas).PadRight(colunas));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("TIPO DE RETIRADA: {0}", sangria.TipoRetirada.Descricao), colunas).PadRight(colunas));
            
            // Unlike the expense and income receipts, the observation is wrapped into several
            // lines no longer than colunas, so long notes are not cut off.
            String tmpObs = string.Format("OBSERVACAO......: {0}", sangria.Observacao);
            foreach (var linha in Util.DividirTextoEmLinhas(tmpObs, colunas))
                strBuilder.AppendLine(linha);

            strBuilder.AppendLine();
            // The value is centered within half the width (24 columns when colunas is 48) before
            // the bold formatting is applied.
            strBuilder.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(string.Format("VALOR: {0:c}", sangria.Valor), colunas / 2), FormatacoesTextoImpressao.Negrito));
            strBuilder.AppendLine();
            // The responsible employee and the blank line after it are added only when an employee
            // with a positive Id is attached.
            if (sangria.Funcionario != null && sangria.Funcionario.Id > 0)
            {
                strBuilder.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO RESP: {0} - {1}", sangria.Funcionario.Codigo, sangria.Funcionario.Nome), colunas).PadRight(colunas));
                strBuilder.AppendLine();
            } 


            // ----------------------------------------------------
            // Obtém as informações de sangria e monta o comprovante final
            // Em seguida insere as informações de depósitos no comprovante (COFRE BRINKS)
            // ----------------------------------------------------
            string comprovJuntoCaixa = strBuilder.ToString();
            // The body is kept in comprovJuntoCaixa, and the builder is cleared and reused for the
            // signature block alone. Keeping the blocks apart lets the e-mail below leave out the
            // signature while the printed receipt includes it.
            strBuilder.Clear();
            strBuilder.AppendLine(Util.CentralizarTexto("_____________________________________________", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", colunas));
            string comprovCaixaUsuario = strBuilder.ToString();

            // Cria o cabecalho do comprovante Cofre
            strBuilder = new StringBuilder();
            // comprovJuntoCofre stays empty when there is no deposit, so the concatenations below
            // simply add nothing for it.
            string comprovJuntoCofre = string.Empty;
            if (deposito != null)
            {
                strBuilder.AppendLine();
                strBuilder.AppendLine(Util.CentralizarTexto("=============================================", colunas));
                strBuilder.AppendLine(Util.CentralizarTexto("***  DETALHES DO DEPOSITO NO COFRE BRINKS ***", colunas));
                strBuilder.AppendLine(Util.CentralizarTexto("=============================================", colunas));

                // Obtem a observacao do deposito no cofre da brink's e adiciona no comprovante
                List<string> linhasObsDeposito = Caixa.obterObservacaoDepositoPorSangria(deposito);
                // Each line returned for the deposit becomes one receipt line under the deposit
                // header.
                foreach (string comprovItem in linhasObsDeposito)
                    strBuilder.AppendLine(comprovItem);

                // Registra a observacao do cofre no comprovante final que vai junto com o do caixa
                comprovJuntoCofre = strBuilder.ToString();
            }


            // gera o comprovante completo caso o perfil de impressao - imprimir comprovante sangria junto com caixa - esteja habilitado
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirSangriaComDetalhesCaixaFuncionario) == "s")
            {
                // Concatena o cabecalho com os detalhes do caixa
                String comprovanteSangriaCompleto = comprovJuntoCaixa + comprovCaixaUsuario + comprovJuntoCofre;

                // Imprimir o comprovante de sangria
                ComunicacaoECF.ImprimirRelatorioGerencial(comprovanteSangriaCompleto);
            }

            // Envia o email de sangria conforme configuração do perfil
            String comprovanteBG = comprovJuntoCaixa + comprovJuntoCofre;
            // The e-mail gets the body plus the deposit block, without the signature lines. The
            // EnvioEmailSangria profile value is passed along with the withdrawal's CPU time, PDV
            // and COO numbers.
            EnvioEmail.CriarTarefaEnvioEmail(false, "Sangria (Retirada de Caixa)", "Aviso de Sangria (Retirada de Caixa)", true, null, comprovanteBG, LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnvioEmailSangria), sangria.DataHoraCPU, sangria.Caixa.NumeroPDV, sangria.NumeroCOO, FinalidadesEnvioEmail.Sangria);

            // The status is hidden only after both printing and e-mail queuing are done, so it
            // covers the whole withdrawal flow.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Gera o comprovante de sangria
        /// </summary>
        /// <param name="sangria"></param>
        /// <param name="layoutColumnsSmartPos"></param>
        public static string GerarComprovanteSangriaPosWIFI(Sangria sangria, int layoutColumnsSmartPos)
        {
            // Monta o comprovante de sangria
            StringBuilder strBuilder = new StringBuilder();

            // The smart POS builder uses the caller's column count instead of the printer's, shows
            // no status and prints nothing. It only returns the text.
            strBuilder.AppendLine(Util.CentralizarTexto("--------------------", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.CentralizarTexto("*COMPROVANTE DE SANGRIA*", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.CentralizarTexto("--------------------", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", sangria.Caixa.DataMovimento, sangria.Caixa.Turno, sangria.Caixa.NumeroPDV), layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("CONTA CORRENTE: {0}-{1}", sangria.ContaCorrente.Id, sangria.ContaCorrente.Descricao), layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos));
            // Accents are removed only on this withdrawal-type line. The other lines keep their
            // characters as given.
            strBuilder.AppendLine(Util.RemoverAcentos(Util.SubstringEx(string.Format("SANGRIA EM {0}", sangria.TipoRetirada.Descricao), layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos)));
            // quebra em linhas separadas caso o comprimento seja maior que o do layout

            String tmpObs = string.Format("OBSERVACAO: {0}", sangria.Observacao);
            // The observation is wrapped to the POS width so long notes become extra lines instead
            // of being cut.
            foreach (var linha in Util.DividirTextoEmLinhas(tmpObs, layoutColumnsSmartPos))
                strBuilder.AppendLine(linha);

            // The value line is not truncated or padded and has no bold formatting, unlike the
            // printer version.
            strBuilder.AppendLine(string.Format("VALOR: {0:c}", sangria.Valor));
            // The employee line is written only when an employee with a positive Id is attached,
            // as in the printer withdrawal receipt.
            if (sangria.Funcionario != null && sangria.Funcionario.Id > 0)
                strBuilder.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO RESP.: {0}-{1}", sangria.Funcionario.Codigo, sangria.Funcionario.Nome), layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos));
            strBuilder.AppendLine();
            strBuilder.AppendLine(Util.CentralizarTexto("_________________________", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.CentralizarTexto("ASSINATURA DO RESPONSAVEL", layoutColumnsSmartPos));

            // The returned text ends with a line break after the signature caption, because each
            // line is added with AppendLine.
            return strBuilder.ToString();
        }
        /// <summary>
        /// Gera o comprovante de suprimento
        /// </summary>
        /// <param name="suprimento"></param>
        /// <param name="layoutColumnsSmartPos"></param>
        public static string GerarComprovanteSuprimentoPosWIFI(Suprimento suprimento, int layoutColumnsSmartPos)
        {
            // Monta o comprovante de suprimento
            StringBuilder strBuilder = new StringBuilder();

            strBuilder.AppendLine(Util.CentralizarTexto("--------------------", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.CentralizarTexto("*COMPROVANTE DE SUPRIMENTO*", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.CentralizarTexto("--------------------", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", suprimento.Caixa.DataMovimento, suprimento.Caixa.Turno, suprimento.Caixa.NumeroPDV), layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("CONTA CORRENTE: {0}-{1}", suprimento.ContaCorrente.Id, suprimento.ContaCorrente.Descricao), layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos));
            // The line is fixed text; it passes through SubstringEx and PadRight only so that it
            // matches the width of its neighbours.
            strBuilder.AppendLine(Util.SubstringEx("SUPRIMENTO EM DINHEIRO", layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos));
            // quebra em linhas separadas caso o comprimento seja maior que o do layout

            String tmpObs = string.Format("OBSERVACAO: {0}", suprimento.Observacao);
            foreach (var linha in Util.DividirTextoEmLinhas(tmpObs, layoutColumnsSmartPos))
                strBuilder.AppendLine(linha);

            // The label already holds "R$" and {0:c} adds the culture's currency symbol as well.
            strBuilder.AppendLine(string.Format("VALOR R$: {0:c}", suprimento.Valor));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO RESP.: {0}-{1}", suprimento.Funcionario.Codigo, suprimento.Funcionario.Nome), layoutColumnsSmartPos).PadRight(layoutColumnsSmartPos));
            strBuilder.AppendLine();
            strBuilder.AppendLine(Util.CentralizarTexto("_________________________", layoutColumnsSmartPos));
            strBuilder.AppendLine(Util.CentralizarTexto("ASSINATURA DO RESPONSAVEL", layoutColumnsSmartPos));


            return strBuilder.ToString();
        }

        /// <summary>
        /// Imprime o RelatorioGerencial do suprimento (reforço de caixa)
        /// </summary>
        /// <param name="suprimento"></param>
        private static void imprimirRelatorioGerencialSuprimento(Suprimento suprimento)
        {


            // The suprimento receipt follows the expense layout, with account and a fixed cash
            // line in place of the expense type.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes do Suprimento");

            // Obtem a quantidade de colunas de impressão no ECF
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Controla a concatenacao de strings
            StringBuilder strBuilder = new StringBuilder();

            // Monta o comprovante de suprimento
            strBuilder.AppendLine(Util.CentralizarTexto("=========================================", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("*** COMPROVANTE DE SUPRIMENTO/REFORCO ***", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("=========================================", colunas));
            strBuilder.AppendLine();
            strBuilder.AppendLine(Util.SubstringEx(string.Format("MOVIMENTO.......: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", suprimento.Caixa.DataMovimento, suprimento.Caixa.Turno, suprimento.Caixa.NumeroPDV), colunas).PadRight(colunas));
            strBuilder.AppendLine(Util.SubstringEx(string.Format("CONTA CORRENTE..: {0} - {1}", suprimento.ContaCorrente.Id, suprimento.ContaCorrente.Descricao), colunas).PadRight(colunas));
            strBuilder.AppendLine(Util.SubstringEx("SUPRIMENTO EM DINHEIRO", colunas).PadRight(colunas));
            // Here the observation is printed on one unwrapped, uncut line, unlike the withdrawal
            // receipt, which wraps it.
            strBuilder.AppendLine(string.Format("OBSERVACAO......: {0}", suprimento.Observacao));
            strBuilder.AppendLine();
            strBuilder.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}", suprimento.Valor), FormatacoesTextoImpressao.Negrito));
            strBuilder.AppendLine();
            // The employee line is written unconditionally in this receipt.
            strBuilder.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO RESP: {0} - {1}", suprimento.Funcionario.Codigo, suprimento.Funcionario.Nome), colunas).PadRight(colunas));
            strBuilder.AppendLine();
            strBuilder.AppendLine();
            strBuilder.AppendLine(Util.CentralizarTexto("_____________________________________________", colunas));
            strBuilder.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", colunas));

            // Imprimir o comprovante de suprimento
            ComunicacaoECF.ImprimirRelatorioGerencial(strBuilder.ToString());

            // Esconde a mensagem de processamento
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Imprime o RelatorioGerencial do fechamento do quitação (Recibo de quitação)
        /// </summary>
        /// <param name="quitacao"></param>
        public static void ImprimirRelatorioGerencialQuitacao(Data.Quitacao quitacao)
        {
            // Obtem a quantidade de colunas de impressão no ECF
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Controla a concatenacao de strings
            StringBuilder strBuilder = new StringBuilder();


            // A generated advance means the payment did not cover everything, so the
            // partial-settlement title is used; otherwise the full-settlement title is printed.
            // The rest of the receipt is the same for both.
            if (quitacao.AdiantamentoGerado != null)
            {
                // Monta o comprovante de ACERTO PARCIAL DE DEBITO
                strBuilder.AppendLine(Util.CentralizarTexto("==============================================", colunas));
                strBuilder.AppendLine(Util.CentralizarTexto("*** COMPROVANTE - ACERTO PARCIAL DE DEBITO ***", colunas));
                strBuilder.AppendLine(Util.CentralizarTexto("==============================================", colunas));
            }
            else
            {
                // Monta o comprovante de quitação
                strBuilder.AppendLine(Util.CentralizarTexto("========================================", colunas));
                strBuilder.AppendLine(Util.CentralizarTexto("*** COMPROVANTE - RECIBO DE QUITACAO ***", colunas));
                strBuilder.AppendLine(Util.CentralizarTexto("========================================", colunas));
            }
            strBuilder.AppendLine();
            // The header line is not passed through SubstringEx, so it is not cut to the paper
            // width.
            strBuilder.AppendLine(string.Format("DATA MOV.: {0}  TN: {1}  PDV: {2}", quitacao.Caixa.DataMovimento.ToString("dd/MM/yyyy"), quitacao.Caixa.Turno, quitacao.Caixa.NumeroPDV));
            strBuilder.AppendLine(string.Format("RECIBO GERADO: {0}", quitacao.IdRecibo));
            strBuilder.AppendLine();

            // Se possui CNPJ/CPF, imprime. Caso contrario, imprime o nome do cliente
            if (!Util.IsNullOrEmpty(quitacao.NumeroCPFCNPJ))
                strBuilder.AppendLine(string.Format("CNPJ/CPF: {0}", quitacao.NumeroCPFCNPJ));
            else if (quitacao.Cliente != null)
                strBuilder.AppendLine(Util.SubstringEx(string.Format("CLIENTE: {0}", quitacao.Cliente.Nome), colunas).PadRight(colunas));

            // Para cada documento quitado, imprime no relatório gerencial.
            double valorTotalQuitado = 0;
            // The document table appears only for a non-null, non-empty list. Otherwise
            // valorTotalQuitado stays 0 and TOTAL NOTAS prints 0.00.
            if (quitacao.DocumentosQuitacao != null && quitacao.DocumentosQuitacao.Count > 0)
            {
                strBuilder.AppendLine(Util.SubstringEx("===========================================", colunas).PadRight(colunas));
                strBuilder.AppendLine(Util.SubstringEx("DATA        DOC  N.DOCUM.         VALOR R$", colunas).PadRight(colunas));
                strBuilder.AppendLine(Util.SubstringEx("===========================================", colunas).PadRight(colunas));
                foreach (DocumentoQuitacaoPostoFacil documento in quitacao.DocumentosQuitacao)
                {
                    // Se for Haver, inverte o sinal do valor
                    var valorDocumento = documento.ValorTotal;
                    if (documento.Documento == "HAV")
                        valorDocumento = valorDocumento * (-1);

                    string codigoDocFormatado = documento.Documento;
                    // CHQ_PAV is shown as CHQ to fit the three-character code column. PadRight(3)
                    // fills shorter codes so the columns stay aligned.
                    if (codigoDocFormatado == "CHQ_PAV")
                        codigoDocFormatado = "CHQ";

                    // The value is already a string here ("0.00" padded to 12 characters), so it
                    // prints as a plain number without a currency symbol. The document number is
                    // trimmed and right-aligned in 8 characters.
                    string txt = string.Format("{0}  {1}  {2}     {3:c}"
                                        , documento.DataMovimento.ToString("dd/MM/yyyy")
                                        , codigoDocFormatado.PadRight(3)
                                        , documento.NumeroDocumentoFormatado.Trim().PadLeft(8)
                                        , valorDocumento.ToString("0.00").PadLeft(12));
                    strBuilder.AppendLine(Util.SubstringEx(txt, colunas).PadRight(colunas));
                    // The running total uses the possibly negated value, so it matches the amounts
                    // shown in the rows.
                    valorTotalQuitado += Convert.ToDouble(valorDocumento);
                }
            }



            strBuilder.AppendLine();
            // Imprime o Total de notas que foi quitado no comprovante
            double valJuros = quitacao.JurosGerado;
            // Interest and discount start from the settlement-level amounts, and each document's
            // positive interest and discount are added on top. Zero or negative values are
            // ignored. For example, JurosGerado 2 plus document interest of 1.5 and 0 gives 3.5.
            double valDesconto = quitacao.DescontoGerado;
            if (quitacao.DocumentosQuitacao != null)
            {
                foreach (DocumentoQuitacaoPostoFacil doc in quitacao.DocumentosQuitacao)
                {
                    if (doc.ValorJuros > 0)
                        valJuros += Convert.ToDouble(doc.ValorJuros);

                    if (doc.Desconto > 0)
                        valDesconto += Convert.ToDouble(doc.Desconto);
                }
            }

            // imprime os fechamentos de quitação
            strBuilder.AppendLine(Util.SubstringEx(string.Format("  TOTAL NOTAS:  R$ {0}", valorTotalQuitado.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
            // The optional lines show the debt only when an advance was generated, discount and
            // interest only when above zero, and credit only when a HaverGerado exists.
            if (quitacao.AdiantamentoGerado != null)
                strBuilder.AppendLine(Util.SubstringEx(string.Format("DEBITO GERADO:  R$ {0}", quitacao.AdiantamentoGerado.Valor.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
            if (valDesconto > 0)
                strBuilder.AppendLine(Util.SubstringEx(string.Format("     DESCONTO:  R$ {0}", valDesconto.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
            if (valJuros > 0)
                strBuilder.AppendLine(Util.SubstringEx(string.Format("        JUROS:  R$ {0}", valJuros.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
            if (quitacao.HaverGerado != null)
                strBuilder.AppendLine(Util.SubstringEx(string.Format(" HAVER GERADO:  R$ {0}", quitacao.HaverGerado.Valor.ToString("0.00").PadLeft(10)), 42).PadLeft(42));
            // The amount paid comes from quitacao.ValorTotal and is not derived from the totals
            // printed above.
            strBuilder.AppendLine(Util.SubstringEx(string.Format("   VALOR PAGO:  R$ {0}", quitacao.ValorTotal.ToString("0.00").PadLeft(10)), 42).PadLeft(42));

            strBuilder.AppendLine();

            // Imprime as observações da quitação no comprovante
            if (!Util.IsNullOrEmpty(quitacao.Observacao))
            {
                // Observation lines are wrapped to colunas and then each one is cut and padded
                // again, so every line has exactly the paper width.
                List<string> observacoes = Util.DividirTextoEmLinhas("OBSERVACAO: " + quitacao.Observacao, colunas);
                foreach (string obs in observacoes)
                    strBuilder.AppendLine(Util.SubstringEx(obs, colunas).PadRight(colunas));
            }

            strBuilder.AppendLine();
            // The closing line is fixed text and is added without truncation.
            strBuilder.AppendLine("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.");

            // Imprime o relatório no ECF
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialRecebimentoCliente, strBuilder.ToString());
        }

        /// <summary>
        /// Imprime o RelatorioGerencial do haver ou adiantamento gerado
        /// </summary>
        public static void ImprimirRelatorioGerencialHaverAdiantamento(HaverAdiantamento haverAdiantamento)
        {
            // Forwards to the four-argument overload with contraVale false and null for the last
            // two arguments.
            Caixa.ImprimirRelatorioGerencialHaverAdiantamento(haverAdiantamento, false, null, null);
        }
        /// <param name="haverAdiantamento"></param>
        /// <param name="contraVale"></param>
        public static void ImprimirRelatorioGerencialHaverAdiantamento(HaverAdiantamento haverAdiantamento, bool contraVale)
        {
            // Forwards the caller's contraVale flag and passes null for the last two arguments of
            // the four-argument overload.
            Caixa.ImprimirRelatorioGerencialHaverAdiantamento(haverAdiantamento, contraVale, null, null);
        }
    }
}
