/*
 * Builds the reply to a terminal that asks for pending dispenses. It refreshes profile settings
 * and the terminal's pre-sale state, checks that an operation may start, and then fetches the
 * dispenses for the given nozzle number. Several results give a "LISTA" of entries, each with a
 * code, a description and details. One result gives "OK" with its Id, and none or any error gives
 * "ERRO" with a message. Attendant flags are set only when the fetch succeeds, and each step is
 * logged under one prefix.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.DTEF;
using static Melnorel.RenlaZa.POSWiFi.Business.Operacao;
using ApiInterna = Melnorel.RenlaZa.POSWiFi.Business.DTEF.Api;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        object apiListaAbastecimentos(dynamic parametrosEntrada)
        {
            string erro = string.Empty;

            // The nozzle number is read from a string field, and only its sign is used here: a
            // value above zero switches the description form used in the list.
            int numeroBico = Util.ToInt32((string)parametrosEntrada.numeroBico);

            string cpfCnpjCliente = (string)parametrosEntrada.cpfCnpjCliente;

            IList<object> listaAbastecimentos = new List<object>();

            ApiInterna resposta = new ApiInterna("apiListaAbastecimentos");

            string prefixoLog = "ListaAbastecimento";

            pos.GerarLog($"{prefixoLog} - Bico: {numeroBico}", numeroTerminal);

            AtualizarLeituraParametrosPerfil();

            ControladorPOSDTEF.TratarPreVendasPendentes(numeroTerminal);

            // The terminal's in-progress pre-sale is cleared (0 = none) before the start check, so
            // this happens even when the reply ends as an error.
            atualizarPreVendaTEFEmAndamentoPorTerminal(0, numeroTerminal);

            if (validarInicioOperacao(out erro))
            {
                IList<AbastecimentoPendente> abastecimentosPendentes = ObterAbastecimentosPendentes(numeroBico, out erro);

                // An empty or whitespace erro means the fetch succeeded; any other value sends the
                // reply to the error branch, and the list is not used.
                if (Util.IsNullOrTrimEmpty(erro))
                {
                    pos.GerarLog(prefixoLog + " - Obteve abastecimentos", numeroTerminal);

                    // Only two or more dispenses build a list. Three dispenses give "LISTA" with
                    // three entries; one or zero fall through to FirstOrDefault, which gives null
                    // for an empty list.
                    if (abastecimentosPendentes.Count > 1)
                    {
                        foreach (AbastecimentoPendente abastecimento in abastecimentosPendentes)
                            listaAbastecimentos.Add(new { codigo = abastecimento.Id.ToString(), descricao = ObterDescricaoAbastecimentoParaPOS(abastecimento, (numeroBico > 0)), dadosAdicionais = obterDetalhesAbastecimento(abastecimento, cpfCnpjCliente) });

                        resposta.Dados.listaAbastecimentos = listaAbastecimentos;

                        resposta.Dados.resposta = "LISTA";
                    }
                    else
                    {
                        AbastecimentoPendente abastecimento = abastecimentosPendentes.FirstOrDefault();

                        if (abastecimento != null)
                        {
                            resposta.Dados.codigoAbastecimento = abastecimento.Id;

                            resposta.Dados.dadosAdicionais = obterDetalhesAbastecimento(abastecimento, cpfCnpjCliente);

                            resposta.Dados.resposta = "OK";
                        }
                        else
                        {
                            resposta.Dados.resposta = "ERRO";

                            resposta.Dados.mensagemErro = "Nenhum abastecimento pendente.";
                        }
                    }

                    pos.GerarLog(prefixoLog + " - Montou retorno", numeroTerminal);

                    // SolicitarAtendente with password identification asks only for the password;
                    // without it, only for the attendant; when SolicitarAtendente is off, neither.
                    // At most one flag is ever "SIM".
                    if (ControladorPOSDTEF.SolicitarAtendente)
                    {
                        if (ControladorPOSDTEF.IdentificarFuncionarioAtravesSenha)
                        {
                            resposta.Dados.solicitaFrentista = "NAO";

                            resposta.Dados.solicitaSenhaFrentista = "SIM";
                        }
                        else
                        {
                            resposta.Dados.solicitaFrentista = "SIM";

                            resposta.Dados.solicitaSenhaFrentista = "NAO";
                        }
                    }
                    else
                    {
                        resposta.Dados.solicitaFrentista = "NAO";

                        resposta.Dados.solicitaSenhaFrentista = "NAO";
                    }

                    resposta.Dados.cpfFidelidade = "NAO";
                }
                else
                {
                    // Error replies set no attendant or cpfFidelidade flags.
                    resposta.Dados.resposta = "ERRO";

                    resposta.Dados.mensagemErro = erro;

                    pos.GerarLog(prefixoLog + " - " + erro, numeroTerminal);
                }
            }
            else
            {
                resposta.Dados.resposta = "ERRO";

                resposta.Dados.mensagemErro = erro;

                pos.GerarLog(prefixoLog + " - " + erro, numeroTerminal);
            }

            pos.GerarLog(prefixoLog + " - Fim", numeroTerminal);

            // The reply is wrapped so that its single property is named resposta.
            return new { resposta };
        }
    }
}
