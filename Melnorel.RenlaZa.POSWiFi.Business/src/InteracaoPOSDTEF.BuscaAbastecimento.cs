/*
 * Lets a terminal pick a pending fuel dispense. It reads the dispense code and customer document
 * from the dynamic input and asks Operacao to register that dispense as a pre-sale for this PDV
 * and terminal. It then records the pre-sale id per terminal in ControladorPOSDTEF. On success,
 * api.Dados gets a fixed-width text summary, attendant code, loyalty document, total and resposta
 * "OK". On failure it gets the error message and "ERRO".
 */
using Newtonsoft.Json;
using System;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.DTEF;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        #region Métodos de Controle Abastecimento
        private Object apiBuscaAbastecimento(int numeroTerminal, dynamic parametrosEntrada)
        {
            String msgErro;
            String motivoMensagemRetornoWifi = string.Empty;


            int codigoAbastecimento = Util.ToInt32((string)parametrosEntrada.codigoAbastecimento);
            string cpfCnpjCliente = (string)parametrosEntrada.cpfCnpjCliente;
            int codigoAtendente = Util.ToInt32((string)parametrosEntrada.codigoAtendente);

            DTEF.Api api = new Melnorel.RenlaZa.POSWiFi.Business.DTEF.Api("apiBuscaAbastecimento");

            // A code of zero or less skips registration, so api returns with Dados holding no
            // resposta or mensagem.
            if (codigoAbastecimento > 0)
            {
                AbastecimentoPendente abastecimentoPendenteSelecionado;

                // The out value abastecimentoPendenteSelecionado is read only when a pre-sale
                // comes back, and msgErro only when it does not.
                PreVendaTEF preVendaTEF = Operacao.RegistrarAbastecimentoSelecionadoPOSTEF(ControladorPOSDTEF.NumeroPDV, numeroTerminal, ControladorPOSDTEF.ImprimirDocumentoFiscalPOS, false, 
                    codigoAbastecimento, cpfCnpjCliente, null,
                    out abastecimentoPendenteSelecionado,
                    out msgErro,
                    out motivoMensagemRetornoWifi);

                if (preVendaTEF != null)
                {
                    //se o pRE VENDA JA existe nesta lista é por que ele estava em operacao na hora que caiu a comunicacao , e tem que recuperar a seleção dele
                    if (!ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal.ContainsKey(numeroTerminal))
                        ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal.Add(numeroTerminal, preVendaTEF.Id);
                    else
                        ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal[numeroTerminal] = preVendaTEF.Id;

                    // Column width given to every JustificarTexto call, so all label and value
                    // rows line up at the same width.
                    int colDescricao = 18;

                    StringBuilder dadosAbastecimento = new StringBuilder();
                    dadosAbastecimento.AppendLine(abastecimentoPendenteSelecionado.Descricao);
                    dadosAbastecimento.AppendLine(Util.JustificarTexto(colDescricao, "BICO", abastecimentoPendenteSelecionado.Bico.Id.ToString()));
                    dadosAbastecimento.AppendLine(Util.JustificarTexto(colDescricao, "PRECO", abastecimentoPendenteSelecionado.PrecoUnitario.ToString("0.00")));
                    dadosAbastecimento.AppendLine(Util.JustificarTexto(colDescricao, "QTDE", (abastecimentoPendenteSelecionado.QuantidadeComUnidadeMedida)));
                    // The sign is flipped for printing: a calculated -1.50 shows as 1.50 and a
                    // surcharge of 0.80 shows as -0.80.
                    dadosAbastecimento.AppendLine(Util.JustificarTexto(colDescricao, "DESC.", (abastecimentoPendenteSelecionado.ValorDescontoAcrescimoCalculado * -1).ToString("0.00")));
                    dadosAbastecimento.AppendLine(Util.JustificarTexto(colDescricao, "TOTAL", abastecimentoPendenteSelecionado.ValorTotalRecalculado.ToString("0.00")));
                    // The attendant row is printed only when the name is not blank.
                    if (!Util.IsNullOrTrimEmpty(abastecimentoPendenteSelecionado.NomeAtendente))
                        dadosAbastecimento.AppendLine(Util.JustificarTexto(colDescricao, "ATEND.", abastecimentoPendenteSelecionado.NomeAtendente));
                    
                    // Sends an empty string when no Funcionario is attached, so the field is
                    // always present.
                    api.Dados.codigoAtendente = abastecimentoPendenteSelecionado.Funcionario != null ? abastecimentoPendenteSelecionado.Funcionario.Codigo.ToString() : "";
                    api.Dados.cpfFidelidade = preVendaTEF.CPFCNPJCliente;
                    api.Dados.valorTransacao = preVendaTEF.ValorTotal;
                    api.Dados.dadosAbastecimento = dadosAbastecimento.ToString();
                    api.Dados.mensagem = "";
                    api.Dados.resposta = "OK";
                }
                else
                {
                    api.Dados.mensagem = msgErro;
                    api.Dados.resposta = "ERRO";
                }
            }
            // The anonymous wrapper makes the caller receive the result under an api member.
            return new { api };
        }
        

        #endregion

    }
}
