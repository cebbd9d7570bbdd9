/*
 * Builds plain-text slips sized to the fiscal printer's column width and sends each one to the
 * printer as a single managerial report through ComunicacaoECF.ImprimirRelatorioGerencial. Each
 * printing method reads the column count once and appends lines to a StringBuilder, cutting each
 * line with Util.SubstringEx and padding it so every line fills the width. The advance/credit
 * method chooses its layout by the record's type and the counter-voucher flag, and picks the
 * report index to match. The meter-readings method lays out a fixed-width table, one row per
 * nozzle. The cash check compares a configured limit with the drawer's book cash and warns the
 * operator through the shared user-communication object.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Reports;
using Melnorel.RenlaZa.TEFDiscado;
using Melnorel.RenlaZa.UI.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        #region Impressões

        /// <summary>
        /// Imprimir informações de adicionalmento complementando relatório de caixa que é o padrão do sistema
        /// </summary>
        public static void ImprimirRelatorioGerencialHaverAdiantamento(HaverAdiantamento haverAdiantamento, Boolean contraVale, List<ValorFormaTroco> formasTrocoOperacao, List<DocumentoQuitacaoPostoFacil> chequesTerceirosTroco)
        {
            // Every trim, pad and centring below uses this one value, so all lines come out the
            // same width and line up on the slip.
            int numeroColunasFitaDetalheImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder textoImpressao = new StringBuilder();

            // Any type other than Adiantamento falls to the else branch, where the contraVale flag
            // changes only the heading.
            if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Adiantamento)
            {
                textoImpressao.AppendLine(Util.CentralizarTexto("========================================", numeroColunasFitaDetalheImpressora));
                textoImpressao.AppendLine(Util.CentralizarTexto("*** COMPROVANTE DE ADIANTAMENTO/VALE ***", numeroColunasFitaDetalheImpressora));
                textoImpressao.AppendLine(Util.CentralizarTexto("========================================", numeroColunasFitaDetalheImpressora));
                textoImpressao.AppendLine();

                // PadRight can only lengthen a string and never shortens it, so any cut to the
                // column width has to come from SubstringEx before the pad.
                textoImpressao.AppendLine(
                    Util.SubstringEx(String.Format("MOVIMENTO.....: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}",
                                haverAdiantamento.Caixa.DataMovimento,
                                haverAdiantamento.Caixa.Turno,
                                haverAdiantamento.Caixa.NumeroPDV), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                textoImpressao.AppendLine(
                    Util.SubstringEx(String.Format("CLIENTE.......: {0} - {1}",
                                haverAdiantamento.Cliente.Codigo,
                                haverAdiantamento.Cliente.Nome), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                // The document, address and city lines describe the conveniado when one with a
                // positive Id is set, and otherwise the client. The CLIENTE line and the PRAZO
                // line always use the client, so a slip for a conveniado shows both parties.
                Data.Pessoa pessoaCPFCNPJImpressao = haverAdiantamento.Cliente;
                if (haverAdiantamento.Conveniado != null && haverAdiantamento.Conveniado.Id > 0)
                {
                    pessoaCPFCNPJImpressao = haverAdiantamento.Conveniado;
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("CONVENIADO....: {0} - {1}",
                                    pessoaCPFCNPJImpressao.Codigo,
                                    pessoaCPFCNPJImpressao.Nome), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));
                }
                // A number that passes the CPF check is formatted as a CPF, one that passes the
                // CNPJ check as a CNPJ, and anything else is printed raw. The label comes from
                // TipoPessoa and not from which check passed, so a person of type "F" whose number
                // passes only the CNPJ check is still labelled CPF.
                if (!Util.IsNullOrTrimEmpty(pessoaCPFCNPJImpressao.NumeroCPFCNPJ))
                {
                    string strCpfCnpj;
                    if (Util.CPFValido(pessoaCPFCNPJImpressao.NumeroCPFCNPJ))
                        strCpfCnpj = Util.FormatarCPF(pessoaCPFCNPJImpressao.NumeroCPFCNPJ);
                    else if (Util.CNPJValido(pessoaCPFCNPJImpressao.NumeroCPFCNPJ))
                        strCpfCnpj = Util.FormatarCNPJ(pessoaCPFCNPJImpressao.NumeroCPFCNPJ);
                    else
                        strCpfCnpj = pessoaCPFCNPJImpressao.NumeroCPFCNPJ;

                    // This line is padded but not passed through SubstringEx, so nothing here cuts
                    // it to the width.
                    textoImpressao.AppendLine(String.Format("{0}: {1}",
                        pessoaCPFCNPJImpressao.TipoPessoa == "F" ? "CPF..........." : "CNPJ..........",
                        strCpfCnpj).PadRight(numeroColunasFitaDetalheImpressora));
                }
                if (!Util.IsNullOrTrimEmpty(pessoaCPFCNPJImpressao.NumeroRGIE))
                {
                    string strRGIE;
                    if (pessoaCPFCNPJImpressao.TipoPessoa == "F")
                    {
                        // If FormatarRG throws, the raw RG is printed instead, so a badly formed
                        // RG does not stop the slip from printing. Legal entities (IE) skip
                        // formatting entirely.
                        try
                        {
                            strRGIE = Util.FormatarRG(pessoaCPFCNPJImpressao.NumeroRGIE);
                        }
                        catch
                        {
                            strRGIE = pessoaCPFCNPJImpressao.NumeroRGIE;
                        }
                    }
                    else
                        strRGIE = pessoaCPFCNPJImpressao.NumeroRGIE;

                    textoImpressao.AppendLine(String.Format("{0}: {1}",
                        pessoaCPFCNPJImpressao.TipoPessoa == "F" ? "RG............" : "IE............",
                        strRGIE).PadRight(numeroColunasFitaDetalheImpressora));
                }

                // The address line needs only EnderecoPrincipal. The city line also needs a
                // non-null Cidade, so an address can print without its city line.
                if (pessoaCPFCNPJImpressao.EnderecoPrincipal != null)
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("ENDERECO......: {0}",
                                    Pessoa.DefinirDescricaoEndereco(pessoaCPFCNPJImpressao.EnderecoPrincipal, false)), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                if (pessoaCPFCNPJImpressao.EnderecoPrincipal != null && pessoaCPFCNPJImpressao.EnderecoPrincipal.Cidade != null)
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("CIDADE........: {0}/{1}",
                                    pessoaCPFCNPJImpressao.EnderecoPrincipal.Cidade.Nome,
                                    pessoaCPFCNPJImpressao.EnderecoPrincipal.Cidade.UF), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                // PRAZO is read from the client even when a conveniado was chosen above.
                if (haverAdiantamento.Cliente.Prazo != null)
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("PRAZO.........: {0}",
                                    haverAdiantamento.Cliente.Prazo.Descricao), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                if (!Util.IsNullOrTrimEmpty(haverAdiantamento.Placa))
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("PLACA.........: {0}",
                                    haverAdiantamento.Placa), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                // Both labels are 14 characters, the same as every other label in this block, so
                // the colons stay in one column when the airport setting swaps MOTORISTA for
                // PILOTO.
                string labelMotorista = "MOTORISTA.....";
                if (Util.HabilitarParticularidadesAeroporto)
                    labelMotorista = "PILOTO........";

                if (!Util.IsNullOrTrimEmpty(haverAdiantamento.Motorista))
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("{0}: {1}",
                                    labelMotorista,
                                    haverAdiantamento.Motorista), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                if (!Util.IsNullOrTrimEmpty(haverAdiantamento.NumeroDocumento))
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("DOCUMENTO.....: {0}",
                                    haverAdiantamento.NumeroDocumento), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                if (haverAdiantamento.Funcionario != null)
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("ATENDENTE.....: {0}",
                                    haverAdiantamento.Funcionario.Nome), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                if (!Util.IsNullOrTrimEmpty(haverAdiantamento.AutorizadoPor))
                    textoImpressao.AppendLine(
                        Util.SubstringEx(String.Format("AUTORIZADO POR: {0}",
                                    haverAdiantamento.AutorizadoPor), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                textoImpressao.AppendLine();
                // {0:c} formats the amount in the current culture's currency. The result is
                // wrapped for expanded print and is neither cut nor padded here.
                textoImpressao.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}",
                                                               haverAdiantamento.Valor),
                                                               FormatacoesTextoImpressao.Expandido));
                // The change breakdown is printed only when there is change that is not purely
                // cash. No change items, or exactly one Dinheiro item, hides it. A single
                // Cheque_Emitido item, or cash plus a third-party cheque, shows it.
                bool exibirFormasTroco = true;
                if (Util.IsNullOrEmpty(haverAdiantamento.ItensTroco) || (haverAdiantamento.ItensTroco.Count == 1 && haverAdiantamento.ItensTroco.ElementAt(0).FormaTroco == FormasTroco.Dinheiro))
                    exibirFormasTroco = false;

                if (exibirFormasTroco)
                {
                    // Issued cheques are gathered from every Cheque_Emitido change item into one
                    // list for MontarTextoDiscriminacaoFormasTroco. Third-party cheques come
                    // straight from the parameter, not from ItensTroco.
                    List<ChequeEmitido> chequesEmitidosTroco = new List<ChequeEmitido>();
                    foreach (ItemTrocoOperacao troco in haverAdiantamento.ItensTroco)
                    {
                        if (troco.FormaTroco == FormasTroco.Cheque_Emitido)
                            chequesEmitidosTroco.AddRange(troco.ChequesEmitidos);
                    }
                    Pagamento.MontarTextoDiscriminacaoFormasTroco(ref textoImpressao,
                                                                numeroColunasFitaDetalheImpressora,
                                                                chequesEmitidosTroco,
                                                                chequesTerceirosTroco,
                                                                null);
                    textoImpressao.AppendLine();
                    textoImpressao.AppendLine();
                    // The totals come from formasTrocoOperacao and not from ItensTroco. Each
                    // amount is padded on the left to 10 characters, and the whole line is then
                    // right-aligned. Example: "Valor em Dinheiro R$ " is 21 characters, and 25.5
                    // gives "25.50" (or "25,50" under a comma culture) padded to 10. That makes 31
                    // characters, so a 48-column printer gets 17 leading spaces.
                    Dictionary<FormasTroco, Double> trocos = Pagamento.ObterValoresTrocoSumarizadosPorForma(formasTrocoOperacao);
                    if (trocos.ContainsKey(FormasTroco.Dinheiro))
                        textoImpressao.AppendLine(("Valor em Dinheiro R$ " + trocos[FormasTroco.Dinheiro].ToString("0.00").PadLeft(10)).PadLeft(numeroColunasFitaDetalheImpressora));
                    if (trocos.ContainsKey(FormasTroco.Cheque_Emitido))
                        textoImpressao.AppendLine(("Valor em Cheque Proprio R$ " + trocos[FormasTroco.Cheque_Emitido].ToString("0.00").PadLeft(10)).PadLeft(numeroColunasFitaDetalheImpressora));
                    if (trocos.ContainsKey(FormasTroco.ChequeTerceiro))
                        textoImpressao.AppendLine(("Valor em Cheque Terceiros R$ " + trocos[FormasTroco.ChequeTerceiro].ToString("0.00").PadLeft(10)).PadLeft(numeroColunasFitaDetalheImpressora));
                }

                textoImpressao.AppendLine();
                textoImpressao.AppendLine();

                textoImpressao.AppendLine(
                    Util.CentralizarTexto("_____________________________________________", numeroColunasFitaDetalheImpressora));
                textoImpressao.AppendLine(
                    Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", numeroColunasFitaDetalheImpressora));

                // The advance slip goes out under the time-sale report index. Credit and
                // counter-voucher slips use a different index below.
                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo, textoImpressao.ToString());
            }
            else
            {
                if (contraVale)
                {
                    textoImpressao.AppendLine(Util.CentralizarTexto("======================================", numeroColunasFitaDetalheImpressora));
                    textoImpressao.AppendLine(Util.CentralizarTexto("*** CONTRA VALE - HAVER DE CLIENTE ***", numeroColunasFitaDetalheImpressora));
                    textoImpressao.AppendLine(Util.CentralizarTexto("======================================", numeroColunasFitaDetalheImpressora));
                }
                else
                {
                    textoImpressao.AppendLine(Util.CentralizarTexto("============================", numeroColunasFitaDetalheImpressora));
                    textoImpressao.AppendLine(Util.CentralizarTexto("*** COMPROVANTE DE HAVER ***", numeroColunasFitaDetalheImpressora));
                    textoImpressao.AppendLine(Util.CentralizarTexto("============================", numeroColunasFitaDetalheImpressora));
                }
                textoImpressao.AppendLine();

                // The movement line matches the advance slip. The client block that follows is
                // shorter, with its own 8-character labels.
                textoImpressao.AppendLine(
                    Util.SubstringEx(String.Format("MOVIMENTO.....: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}",
                                haverAdiantamento.Caixa.DataMovimento,
                                haverAdiantamento.Caixa.Turno,
                                haverAdiantamento.Caixa.NumeroPDV), numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                textoImpressao.AppendLine();
                textoImpressao.AppendLine(
                    Util.SubstringEx(
                        String.Format("CLIENTE.: {0}", haverAdiantamento.Cliente.Nome),
                        numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));
                // The address is printed only for a stored address (Id > 0) whose description is
                // not blank. The city line is nested inside, so it never appears without the
                // address.
                if (haverAdiantamento.Cliente.EnderecoPrincipal != null &&
                    haverAdiantamento.Cliente.EnderecoPrincipal.Id > 0)
                {
                    String strEndereco =
                        Pessoa.DefinirDescricaoEndereco(haverAdiantamento.Cliente.EnderecoPrincipal, false);
                    if (!Util.IsNullOrTrimEmpty(strEndereco))
                    {
                        textoImpressao.AppendLine(
                            Util.SubstringEx(String.Format("ENDERECO: {0}", strEndereco),
                                numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));
                        if (haverAdiantamento.Cliente.EnderecoPrincipal.Cidade != null &&
                            haverAdiantamento.Cliente.EnderecoPrincipal.Cidade.Id > 0)
                        {
                            Data.Cidade cidade = haverAdiantamento.Cliente.EnderecoPrincipal.Cidade;
                            // When the city object carries only its Id and a blank name, it is
                            // reloaded by Id. If the name is still blank the city line is skipped.
                            // A null UF drops the "-UF" suffix.
                            if (Util.IsNullOrTrimEmpty(cidade.Nome))
                                cidade = DAO.RecuperarUnico<Data.Cidade>(cidade.Id);
                            if (!Util.IsNullOrTrimEmpty(cidade.Nome))
                                textoImpressao.AppendLine(
                                    Util.SubstringEx(
                                        String.Format("CIDADE..: {0}{1}", cidade.Nome,
                                            cidade.UF == null ? String.Empty : "-" + cidade.UF),
                                        numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));
                        }
                    }
                }
                // Non-digits are stripped first, and the line prints only if digits remain. The
                // number is formatted as CPF or CNPJ by TipoPessoa alone, without the validity
                // checks used on the advance slip. The cut and pad apply to the whole line,
                // including its "CPF/CNPJ: " prefix.
                if (!Util.IsNullOrTrimEmpty(haverAdiantamento.Cliente.NumeroCPFCNPJ) &&
                    Util.ObterApenasNumeros(haverAdiantamento.Cliente.NumeroCPFCNPJ).Length > 0)
                    textoImpressao.AppendLine(Util.SubstringEx(string.Format("CPF/CNPJ: {0}",
                        haverAdiantamento.Cliente.TipoPessoa == "F"
                                ? Util.FormatarCPF(Util.ObterApenasNumeros(haverAdiantamento.Cliente.NumeroCPFCNPJ))
                                : Util.FormatarCNPJ(Util.ObterApenasNumeros(haverAdiantamento.Cliente.NumeroCPFCNPJ))),
                            numeroColunasFitaDetalheImpressora).PadRight(
                            numeroColunasFitaDetalheImpressora));
                textoImpressao.AppendLine();
                textoImpressao.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}",
                                                               haverAdiantamento.Valor),
                                                               FormatacoesTextoImpressao.Expandido));
                textoImpressao.AppendLine();

                // The amount appears twice: once in currency form and once in words. The words go
                // through Util.RemoverAcentos and are upper-cased.
                String strHaver = string.Format(
                    "Firmamos atraves deste, que {0} tem um credito de {1:c} ({2}) para abastecimento e/ou compra de mercadorias.",
                    haverAdiantamento.Cliente.Nome,
                    haverAdiantamento.Valor,
                    Util.RemoverAcentos(Util.ObterValorPorExtenso(haverAdiantamento.Valor)).ToUpper());
                // The paragraph is split into lines, and each line is cut and padded again so it
                // fills the width like the rest of the slip.
                List<String> linhasHaver = Util.DividirTextoEmLinhas(strHaver, numeroColunasFitaDetalheImpressora);
                foreach (String strHaverLinha in linhasHaver)
                    textoImpressao.AppendLine(Util.SubstringEx(strHaverLinha, numeroColunasFitaDetalheImpressora).PadRight(numeroColunasFitaDetalheImpressora));

                textoImpressao.AppendLine();

                // The place comes from the registered company city and the date from the record's
                // DataHoraCPU, not from the cash movement date.
                String strLocalData = string.Format("{0}, {1}", Sistema.Registro.Cidade,
                    Util.ObterDescricaoData(haverAdiantamento.DataHoraCPU));
                List<String> linhasLocalData = Util.DividirTextoEmLinhas(strLocalData,
                    numeroColunasFitaDetalheImpressora);
                foreach (String strLocalDataLinha in linhasLocalData)
                    textoImpressao.AppendLine(Util.SubstringEx(strLocalDataLinha, numeroColunasFitaDetalheImpressora)
                        .PadRight(numeroColunasFitaDetalheImpressora));

                textoImpressao.AppendLine();
                textoImpressao.AppendLine(
                    Util.CentralizarTexto("_____________________________________________",
                        numeroColunasFitaDetalheImpressora));
                // NomeFantasia is used under the signature line, with RazaoSocial as the fallback
                // when it is blank.
                textoImpressao.AppendLine(
                    Util.CentralizarTexto(
                        Util.IsNullOrTrimEmpty(Sistema.Registro.NomeFantasia)
                            ? Sistema.Registro.RazaoSocial
                            : Sistema.Registro.NomeFantasia, numeroColunasFitaDetalheImpressora));
                // This closing line is appended as written, with no cut, pad or centring.
                textoImpressao.AppendLine("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL.");



                // Both the credit slip and the counter-voucher slip are sent under the
                // client-receipt report index.
                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialRecebimentoCliente, textoImpressao.ToString());
            }
        }

        /// <summary>
        /// Prints one row per nozzle in the list order. Each row has a 4-character nozzle code, the
        /// fuel description and a 14-character right-aligned reading, together filling the width.
        /// Bico and Bico.Tanque are read without null checks, so every entry needs both set.
        /// </summary>
        public static void ImprimirRelatorioEncerrantes(List<UltimoEncerranteBico> ultimosEncerrantes)
        {
            Int32 numeroColunasFitaDetalheImpressora = ComunicacaoECF.ObterNumeroColunasImpressao();
            // 18 is the 4-character nozzle column plus the 14-character reading column. Example:
            // 48 columns leaves 30 characters for the description.
            Int32 numeroColunasDescricaoCombustivel = numeroColunasFitaDetalheImpressora - 18;
            StringBuilder textoImpressao = new StringBuilder();

            textoImpressao.AppendLine(Util.CentralizarTexto("==========================================", numeroColunasFitaDetalheImpressora));
            textoImpressao.AppendLine(Util.CentralizarTexto("*** RELATORIO DE  ENCERRANTES PARCIAIS ***", numeroColunasFitaDetalheImpressora));
            textoImpressao.AppendLine(Util.CentralizarTexto("==========================================", numeroColunasFitaDetalheImpressora));
            textoImpressao.AppendLine();
            // Date and shift come from Sistema.UltimoCaixa, not from the readings passed in, and
            // the time is the current clock time.
            textoImpressao.AppendLine(Util.JustificarTexto(numeroColunasFitaDetalheImpressora, ' ', true, string.Format("Data Mov: {0}", Sistema.UltimoCaixa.DataMovimento.ToString("dd/MM/yy")), string.Format("Turno: {0}", Sistema.UltimoCaixa.Turno), string.Format("Hora: {0}", DateTime.Now.ToShortTimeString())));
            textoImpressao.AppendLine();
            // "Bico Combustivel" is 16 characters, and "Encerrante" is right-aligned in the
            // remaining width - 16, which places it over the reading column.
            textoImpressao.Append("Bico Combustivel").AppendLine("Encerrante".PadLeft(numeroColunasFitaDetalheImpressora - 16, ' '));
            textoImpressao.AppendLine(new string('-', numeroColunasFitaDetalheImpressora));
            foreach (UltimoEncerranteBico ultimoEncerranteBico in ultimosEncerrantes)
            {
                // Nozzles whose tank has no fuel set are left out of the report.
                if (ultimoEncerranteBico.Bico.Tanque.Combustivel != null)
                    textoImpressao.AppendLine(
                        string.Format("{0}{1}{2}",
                            ultimoEncerranteBico.Bico.BicoFormatado.PadRight(4),
                            Util.SubstringEx(ultimoEncerranteBico.Bico.Tanque.Combustivel.Descricao,
                                numeroColunasDescricaoCombustivel).PadRight(numeroColunasDescricaoCombustivel),
                            ultimoEncerranteBico.UltimoEncerrante.ToString("#,0.000").PadLeft(14)).PadRight(
                            numeroColunasFitaDetalheImpressora));
            }
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialControleEncerrantes, textoImpressao.ToString());
        }

        public static void VerificarAvisoSangria(Data.Caixa caixa)
        {
            // A limit of zero or less turns the warning off entirely.
            if (Sistema.ValorDinheiroCaixaAtivaAvisoNecessidadeSangria <= 0)
                return;

            // The warning is shown only when book cash is strictly above the limit. With a limit
            // of 500, a drawer holding 500.00 gives no message and one holding 500.01 does.
            if (caixa.DinheiroContabil > Sistema.ValorDinheiroCaixaAtivaAvisoNecessidadeSangria)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! É necessário realizar sangria!");
        }
        #endregion

    }
}
