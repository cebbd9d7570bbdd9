using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        #region Automação de Bombas

        /// <summary>
        /// Returns true when the pending fueling's id is at or below the last fueling recorded for
        /// this nozzle before the reference cash session, which means it belongs to a shift that is
        /// already closed. The reference session depends on the application: the PDV responsible
        /// for totalizer closing, a PDV that covers the nozzle's area (on a handheld), or a lookup
        /// otherwise.
        /// </summary>
        public static bool VerificarAbastecimentoFeitoTurnoFechado(Data.Bico bico, int idAbastecimentoPendente)
        {
            int idAbastecimentoMaximo = 0;

            Data.Caixa caixaMaiorDataHora = null;

            if (CacheDados.ExecutandoAplicativoPDV && PDV.VerificarPDVResponsavelFechamentoEncerrantes())
            {
                caixaMaiorDataHora = Sistema.UltimoCaixa;
            }
            else if (CacheDados.ExecutandoAplicativoPDA)
            {
                // The nozzle passed in may not have its coverage area loaded, so it is reloaded
                // from the session before the area is read.
                if (bico.Cobertura == null || bico.Cobertura.Id <= 0)
                {
                    //Buscar o abastecimento da cobertura do bico no momento do encerramento da venda.
                    bico = Sistema.Sessao.QueryOver<Data.Bico>().Where(b => b.Id == bico.Id).SingleOrDefault();
                }

                if (bico.Cobertura != null && bico.Cobertura.Id > 0)
                {
                    int idCoberturaBico = bico.Cobertura.Id;
                    List<Data.PDV> pdvs = Sistema.Sessao.QueryOver<Data.PDV>().Where(p => p.Cobertura.Id == idCoberturaBico).List().ToList();
                    if (!Util.IsNullOrEmpty(pdvs))
                    {
                        Data.PDV pdv = pdvs.FirstOrDefault(p => p.ResponsavelFechamentoEncerrantes);
                        // When no PDV in the area is flagged as responsible for closing
                        // totalizers, the PDV with the most recent sale is used instead.
                        if (pdv == null)
                        {
                            pdv = pdvs.OrderByDescending(p => p.DataHoraUltimaVenda).FirstOrDefault();
                        }
                        caixaMaiorDataHora = Caixa.RecuperarDadosBasicosUltimoCaixaPDV(pdv.Id);
                    }
                }
            }
            else
            {
                caixaMaiorDataHora = PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(false, true);
            }

            // If no reference session was found, caixaMaiorDataHora is still null at this point
            // and is passed on as null.
            idAbastecimentoMaximo = Bico.ObterIdUltimoAbastecimentoBicoTurnoAnterior(bico, caixaMaiorDataHora, Sistema.Sessao);

            return idAbastecimentoPendente <= idAbastecimentoMaximo;

        }

        /// <summary>
        /// Verifica a situação de abastecimentos pendentes e os reserva para este PDV ou Posto Remoto, caso possível.
        /// </summary>
        public static List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> VerificarSituacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos)
        {
            return VerificarSituacaoAbastecimentosPendentes(abastecimentos, false);
        }

        /// <summary>
        /// Verifica a situação de abastecimentos pendentes e os reserva para este PDV ou Posto Remoto, caso possível.
        /// </summary>
        /// <param name="abastecimentos">Lista de abastecimentos que se deseja reservar para este terminal.</param>
        /// <param name="baixaAutomaticaAbastecimento">Indica se a reserva de abastecimento deve ser feita de forma automática.</param>
        public static List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> VerificarSituacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos, bool baixaAutomaticaAbastecimento)
        {
            return VerificarSituacaoAbastecimentosPendentes(abastecimentos, baixaAutomaticaAbastecimento, Sistema.NumeroTerminal);
        }
        /// <summary>
        /// Verifica a situação de abastecimentos pendentes e os reserva para este PDV ou Posto Remoto, caso possível.
        /// </summary>
        /// <param name="abastecimentos">Lista de abastecimentos que se deseja reservar para este terminal.</param>
        /// <param name="baixaAutomaticaAbastecimento">Indica se a reserva de abastecimento deve ser feita de forma automática.</param>
        /// <param name="numeroPDVouTerminal">Quando rodando de um terminal diretamente, e não de um PDV, pode-se informar o número do Terminal através deste parâmetro.</param>
        public static List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> VerificarSituacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos, bool baixaAutomaticaAbastecimento, short numeroPDVouTerminal)
        {
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                // Handheld terminals are stored with an offset of 2000 so their numbers never
                // clash with PDV numbers; tratarSituacaoAbastecimentoPendente reverses the offset
                // to name the device, e.g. handheld 5 is stored as 2005.
                numeroPDVouTerminal += 2000;
            }

            List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> resultados = new List<ResultadoSolicitacaoAcessoExclusivoAbastecimento>();
            for (int i = 0; i <= abastecimentos.Count - 1; i++)
            {
                AbastecimentoPendente ap = abastecimentos[i];
                ResultadoSolicitacaoAcessoExclusivoAbastecimento rap;
                // The update is an atomic claim: it only matches rows still unselected (SITUACAO 0
                // or null) and unowned (PDV_ID 0 or null), so when two terminals race for the same
                // fueling, exactly one gets a row count above zero. Removing either condition
                // would let a second terminal overwrite an existing reservation.
                if (DAO.ExecutarSQL(string.Format("UPDATE ABASTECIMENTO_PENDENTE SET SITUACAO = 1, PDV_ID = {0} WHERE ABASTECIMENTO_PENDENTE_ID = {1} AND (SITUACAO = 0 OR SITUACAO IS NULL) AND (PDV_ID = 0 OR PDV_ID IS NULL)",
                    numeroPDVouTerminal, ap.Id)) > 0)
                {
                    ap.Situacao = SituacoesAbastecimentoPendente.Selecionado;
                    ap.NumeroPDV = numeroPDVouTerminal;

                    rap = new ResultadoSolicitacaoAcessoExclusivoAbastecimento();
                    rap.Abastecimento = ap;
                    rap.VendaPermitida = true;
                }
                else
                {
                    //Algum outro PDV ou Posto Remoto está acessando este abastecimento no exato momento em que o comando foi executado acima.
                    rap = tratarSituacaoAbastecimentoPendente(RecuperarPorId(ap.Id), numeroPDVouTerminal);
                }

                resultados.Add(rap);
            }

            return resultados;
        }

        /// <summary>
        /// Consulta a situação de um único abastecimento pendente e informa se vai permitir, ou não, seu acesso a esse terminal.
        /// Nesse caso, apenas informa a razão da negação de acesso, mas não reserva a venda do abastecimento para o terminal, como ocorre na leitura em lote.
        /// </summary>
        /// <param name="id">Id do abastecimento pendente a ser consultado.</param>
        /// <param name="numeroPDVouTerminal">Quando rodando de um terminal diretamente, e não de um PDV, pode-se informar o número do Terminal através deste parâmetro.</param>
        public static ResultadoSolicitacaoAcessoExclusivoAbastecimento ConsultarSituacaoAbastecimentoPendente(int id, short numeroPDVouTerminal)
        {
            return tratarSituacaoAbastecimentoPendente(RecuperarPorId(id), numeroPDVouTerminal);
        }

        private static ResultadoSolicitacaoAcessoExclusivoAbastecimento tratarSituacaoAbastecimentoPendente(AbastecimentoPendente ap, short numeroPDVouTerminal)
        {
            string local = "PDV";
            // A null record is treated as already sold; using 0 here keeps the decoding below from
            // dereferencing it.
            int idPDV = (ap == null) ? 0 : ap.NumeroPDV;
            // Decodes the owner number written at reservation time: above 2000 is a handheld,
            // above 1000 a remote terminal, otherwise a PDV. For example, 1003 is shown as
            // "terminal remoto 3" and 2005 as "PDA 5". The 2000 test must come first, because
            // every handheld number is also above 1000.
            if (idPDV > 2000)
            {
                local = "PDA";
                idPDV -= 2000;
            }
            else if (idPDV > 1000)
            {
                local = "terminal remoto";
                idPDV -= 1000;
            }

            ResultadoSolicitacaoAcessoExclusivoAbastecimento rap = new ResultadoSolicitacaoAcessoExclusivoAbastecimento();
            rap.VendaPermitida = false;
            rap.Abastecimento = ap;

            if (ap != null && ap.Situacao == SituacoesAbastecimentoPendente.Selecionado)
            {
                // The stored number is compared with the offset already applied, so callers must
                // pass the same offset form that the reservation wrote.
                if (ap.NumeroPDV == numeroPDVouTerminal)
                {
                    rap.VendaPermitida = true;
                }
                else
                {
                    rap.MensagemAcessoNegado = string.Format("Esse abastecimento já foi selecionado{0}.",
                        (ap.NumeroPDV <= 0) ? " por outro terminal" : " pelo " + local + " " + idPDV.ToString());
                }
            }
            else if (ap == null)
            {
                rap.MensagemAcessoNegado = "Esse abastecimento já foi encerrado (vendido).";
            }
            else if (ap.Situacao == SituacoesAbastecimentoPendente.NaoSelecionado)
            {
                rap.MensagemAcessoNegado = "Esse abastecimento não foi selecionado para venda.";
            }
            else if (ap.Situacao == SituacoesAbastecimentoPendente.Encerrado)
            {
                rap.MensagemAcessoNegado = string.Format("Esse abastecimento já foi encerrado (vendido){0}.", (ap.NumeroPDV <= 0) ? string.Empty : " pelo " + local + " " + idPDV.ToString());
            }
            else
            {
                rap.MensagemAcessoNegado = string.Format("Esse abastecimento apresenta uma situação desconhecida: {0}.", ap.SituacaoNumerica);
            }

            return rap;
        }

        /// <summary>
        /// Exclui os abastecimentos pendentes antigos (vendidos de facto).
        /// Existe para economizar espaço e não realizar joins com tabela grande.
        /// </summary>
        /// <param name="idVendaFinalizada">Código da venda recém finalizada</param>
        public static void ExcluirAbastecimentosPendentesAntigos(int idVendaFinalizada)
        {
            if (!Sistema.UtilizaAutomacaoBombas)
            {
                return;
            }

            // Keeps a margin of the last 10 sales, deleting only sold rows (SITUACAO 2) whose sale
            // id is below idVendaFinalizada - 10. For example, a finished sale 150 removes this
            // terminal's rows with VENDA_ID from 1 to 139. Values below 2 would match nothing, so
            // the delete is skipped.
            int idMaximo = idVendaFinalizada - 10;
            if (idMaximo < 2)
            {
                return;
            }

            string comandoSQL = string.Format("DELETE FROM ABASTECIMENTO_PENDENTE WHERE PDV_ID = {0} AND VENDA_ID > 0 AND VENDA_ID < {1} AND SITUACAO = 2",
                    Sistema.NumeroTerminal, idMaximo);

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Arquivo, "Limpando abastecimentos pendentes: " + comandoSQL);
            }

            int linhasAfetadas = DAO.ExecutarSQL(comandoSQL);

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Arquivo, "Concluiu limpeza dos abastecimentos pendentes. Linhas afetadas: " + linhasAfetadas.ToString());
            }
        }

        public static void LiberarReservasAbastecimentosPendentes()
        {
            LiberarReservasAbastecimentosPendentes((short)(CacheDados.ExecutandoAplicativoPDA ? Sistema.NumeroTerminal + 2000 : Sistema.NumeroTerminal));
        }

        /// <param name="numeroPDVouTerminal">Número do PDV caso rodando pelo ECF ou número do Terminal caso rodando standalone.</param>
        public static void LiberarReservasAbastecimentosPendentes(short numeroPDVouTerminal)
        {
            if (!Sistema.UtilizaAutomacaoBombas)
            {
                return;
            }

            // Frees every unsold reservation held by the given number. It does not add the
            // handheld offset, so callers on a handheld must pass the number already offset.
            string comandoSQL = string.Format("UPDATE ABASTECIMENTO_PENDENTE SET SITUACAO = 0, PDV_ID = 0, VENDA_ID = 0 WHERE PDV_ID = {0} AND SITUACAO <> 2",
                numeroPDVouTerminal);

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Arquivo, "Liberando abastecimentos pendentes reservados para este Terminal: " + comandoSQL);
            }

            int linhasAfetadas = DAO.ExecutarSQL(comandoSQL);

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Arquivo, "Concluiu liberação dos abastecimentos pendentes reservados para este Terminal. Linhas afetadas: " + linhasAfetadas.ToString());
            }
        }

        public static void LiberarReservaAbastecimentoPendente(int id)
        {
            LiberarReservaAbastecimentoPendente(id, Sistema.Sessao, true, true);
        }

        /// <summary>
        /// Cancela uma reserva de um abastecimento pendente, caso ele tenha sido reservado para este terminal e não tenha sido vendido ainda.
        /// </summary>
        /// <param name="id">Id do abastecimento pendente</param>
        public static void LiberarReservaAbastecimentoPendente(int id, NHibernate.ISession sessao, bool limparSessao, bool usarTransacao)
        {
            int numeroPdvAbastecimento = Sistema.NumeroTerminal;

            if (CacheDados.ExecutandoAplicativoPDA)
            {
                // Applies the same 2000 offset used when reserving, so that the PDV_ID filter
                // below matches reservations made by a handheld.
                numeroPdvAbastecimento += 2000;
            }

            // SITUACAO 2 marks a sold fueling and is left untouched, so releasing a reservation
            // can never reopen a finished sale. The PDV_ID filter means a terminal only frees its
            // own reservations.
            string comandoSQL = string.Format("UPDATE ABASTECIMENTO_PENDENTE SET SITUACAO = 0, PDV_ID = 0, VENDA_ID = 0 WHERE ABASTECIMENTO_PENDENTE_ID = {0} AND PDV_ID = {1} AND SITUACAO <> 2",
                id, numeroPdvAbastecimento);

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Arquivo, "Liberando abastecimento pendente reservado para este terminal: " + comandoSQL);
            }

            int linhasAfetadas = DAO.ExecutarSQL(comandoSQL, sessao, limparSessao, usarTransacao);

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Arquivo, "Concluiu liberação do abastecimento pendente reservado para este terminal. Linhas afetadas: " + linhasAfetadas.ToString());
            }
        }

        /// <summary>
        /// Carregar na memória os dados da conexão junto à automação de bombas de combustível (PFCBI).
        /// </summary>
        private static void inicializarDadosConexaoPFCBI()
        {
            string senha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaPFCBI);
            if (!Util.IsNullOrTrimEmpty(senha))
            {
                senha = Sistema.DescriptografarSenha(senha);
            }

            enderecoServidorPFCBI = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IPPFCBI);
            string porta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaPFCBI);
            // The port is only appended when it parses to a number above zero; the address setting
            // must then not already contain a port.
            if (Util.ToInt32(porta) > 0)
            {
                //O endereço do servidora já pode conter a porta concatenada, que vai gerar um serviço inválido depois.
                enderecoServidorPFCBI += ":" + porta;
            }

            webClient = new WebClient();
            // Basic authentication with an empty user name and only the password, as ":" followed
            // by the decrypted password.
            webClient.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(":" + senha));

            Util.GerarLog(TiposLog.Diagnostico, "Iniciando conexão com PFCBI: Servidor = " + enderecoServidorPFCBI, TiposLogComunicacao.Nenhum);
        }

        public static bool TestarConexaoHTTP_PFCBI()
        {
            try
            {
                // In development mode, the presence of the sample file replaces the real server
                // for both the connection test and the nozzle-state reading.
                if (Sistema.ModoDesenvolvimento && File.Exists("c:\\estados_bicos.xml"))
                {
                    //Caso esteja no modo desenvolvimento, existir um arquivo, indica teste das bombas.
                    return true;
                }

                if (webClient == null)
                {
                    inicializarDadosConexaoPFCBI();
                }

                if (Util.IsNullOrTrimEmpty(enderecoServidorPFCBI))
                {
                    return false;
                }

                string servico = "http://" + enderecoServidorPFCBI + "/estados_bicos.xml";
                Util.GerarLog(TiposLog.Diagnostico, "Testando acesso ao endereço: " + servico);
                webClient.OpenRead(servico).Close();
                return true;
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Arquivo, "Erro no teste de conexão com PFCBI: " + Util.GetExceptionDetails(e));
                return false;
            }
        }

        /// <summary>
        /// Consulta a situação (livre, abastecendo...) de cada bico junto à automação
        /// </summary>
        /// <returns>Situação dos bicos</returns>
        public static List<BicoSituacao> ObterSituacaoBicos()
        {
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Diagnostico, "Iniciando consulta da situação dos bicos");
            }

            List<BicoSituacao> situacaoBicos = new List<BicoSituacao>();

            if (webClient == null)
            {
                inicializarDadosConexaoPFCBI();
            }

            if (Util.IsNullOrTrimEmpty(enderecoServidorPFCBI))
            {
                return situacaoBicos;
            }

            Stream fluxoRetorno = null;
            bool utilizarDadosAmostra = false;

            if (Sistema.ModoDesenvolvimento && File.Exists("c:\\estados_bicos.xml"))
            {
                utilizarDadosAmostra = true;
            }

            if (!utilizarDadosAmostra)
            {
                string servico = "http://" + enderecoServidorPFCBI + "/estados_bicos.xml";
                Util.GerarLog(TiposLog.Diagnostico, "Baixando XML do endereço: " + servico);
                try
                {
                    fluxoRetorno = webClient.OpenRead(servico);
                }
                catch (Exception e)
                {
                    Util.GerarLog(TiposLog.Diagnostico, "ERRO ao consultar a situação dos bicos: " + Util.GetExceptionDetails(e));
                    return situacaoBicos;
                }
            }

            if (Sistema.GerarLogsAdicionais && fluxoRetorno != null)
            {
                // The copy is needed only for logging: it is read once to write the log and then
                // rewound, so ReadXml still sees the whole document.
                fluxoRetorno = Util.CopyStream(fluxoRetorno); //Streams não possuem recurso de leitura parcial. Lendo, o fluxo perde os dados e é preciso recopiar.
                StreamReader sr = new StreamReader(fluxoRetorno);
                Util.GerarLog(TiposLog.Diagnostico, "Retorno do comando de leitura da situação dos bicos:\r\n" + sr.ReadToEnd(), TiposLogComunicacao.ConteudoRecebido);

                fluxoRetorno.Position = 0;
            }

            datasetXML = new DataSet();
            if (fluxoRetorno != null)
            {
                try
                {
                    datasetXML.ReadXml(fluxoRetorno);
                }
                finally
                {
                    fluxoRetorno.Close();
                    fluxoRetorno.Dispose();
                }
            }
            else if (utilizarDadosAmostra)
            {
                datasetXML.ReadXml(@"c:\estados_bicos.xml");
            }

            // Nozzle states are taken from the fifth table the DataSet infers from the XML, using
            // column 0 as the nozzle number and column 1 as the state. With fewer tables the
            // result is an empty list. A row that fails to parse is logged and skipped.
            if (datasetXML.Tables.Count >= 5)
            {
                foreach (DataRow dr in datasetXML.Tables[4].Rows)
                {
                    try
                    {
                        situacaoBicos.Add(new BicoSituacao
                        {
                            NumeroBico = Util.ToInt32(dr[0].ToString()),
                            Situacao = (SituacoesBico)Util.ToInt32(dr[1].ToString())
                        });
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Diagnostico, "Erro ao tratar o retorno do comando de leitura da situação dos bicos: " + Util.GetExceptionDetails(e));
                    }
                }
            }

            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Diagnostico, "Terminou consulta da situação dos bicos");
            }

            return situacaoBicos;
        }

        public static ResultadoMetodo AlterarPrecosNasBombas(bool dentroPDV, bool apenasBicosPrecoAlterado)
        {
            if (Sistema.UltimoCaixa == null)
            {
                return new ResultadoMetodo { Sucesso = false, Mensagem = "Não foi possível determinar a vigência dos preços dos combustíveis" };
            }

            //Confere a situação da bomba antes de realizar a alteração de preço.
            //Se a bomba estiver em abastecimento, não poderá realizar a operação, que falhará.
            List<BicoSituacao> situacoesBicos = null;
            try
            {
                situacoesBicos = ObterSituacaoBicos();
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Diagnostico, "Erro ao consultar situação dos bicos: " + Util.GetExceptionDetails(e));
            }

            // An empty list is treated like a connection failure, because ObterSituacaoBicos
            // returns an empty list on any HTTP error.
            if (situacoesBicos == null || situacoesBicos.Count == 0)
            {
                return new ResultadoMetodo { Sucesso = false, Mensagem = "Ocorreu um problema ao tentar se conectar ao PFCBI, verifique ele está funcionando corretamente." };
            }

            //Exibir a situação dos bicos no momento da alteração de preço, para facilitar a liberação dos bicos e alteração dos preços em caso de problema
            string log = "SITUAÇÕES DOS BICOS NO MOMENTO DA ALTERAÇÃO DOS PREÇOS:\r\n";
            foreach (BicoSituacao situacao in situacoesBicos)
            {
                log += string.Format("Bico {0}: {1}\r\n", situacao.NumeroBico, Enum.GetName(typeof(SituacoesBico), situacao.Situacao));
            }
            Util.GerarLog(TiposLog.Diagnostico, log);

            string comando = "<MudancaPreco>\r\n";

            bool inseriuBico = false;

            List<Data.Bico> bicos = Bico.RecuperarTodos(true);

            Dictionary<int, PrecoCombustivel> cachePrecosVigentesCombustiveis = new Dictionary<int, PrecoCombustivel>();

            List<RetornoAlteracaoPrecoBico> retorno = new List<RetornoAlteracaoPrecoBico>();

            bool possuiBicoPrecoInalterado = false;

            List<object> listaObjetosPodemSalvar = new List<object>();

            foreach (Data.Bico bico in bicos)
            {
                RetornoAlteracaoPrecoBico resultadoBico = new RetornoAlteracaoPrecoBico();
                retorno.Add(resultadoBico);

                resultadoBico.NumeroBico = bico.Id;

                if (bico.Tanque != null && bico.Tanque.Id > 0 && bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Id > 0 && !Util.IsNullOrTrimEmpty(bico.Tanque.Combustivel.Descricao))
                {
                    resultadoBico.NomeCombustivel = bico.Tanque.Combustivel.Descricao;
                }
                else
                {
                    resultadoBico.NomeCombustivel = "** Combustível desconhecido **";
                }

                if (bico.BicoFora)
                {
                    resultadoBico.Mensagem = "Bico não controlado pela automação";
                    continue;
                }

                if (!bico.MudancaPreco)
                {
                    resultadoBico.Mensagem = "Atualização de preço desativada para esse bico";
                    continue;
                }

                // The price is cached per fuel id, so nozzles that share a fuel look it up only
                // once.
                if (!cachePrecosVigentesCombustiveis.ContainsKey(bico.Tanque.Combustivel.Id))
                {
                    //pode fazer o cache em memória, pois os preços só são atualizados quando os PDVs são fechados.
                    PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(bico.Tanque.Combustivel, true);
                    if (precoVigente == null)
                    {
                        resultadoBico.Mensagem = "Preço vigente do combustível não encontrado";
                        continue;
                    }

                    cachePrecosVigentesCombustiveis.Add(bico.Tanque.Combustivel.Id, precoVigente);
                }

                double preco = bico.ObterPrecoUnitario(cachePrecosVigentesCombustiveis[bico.Tanque.Combustivel.Id]);

                // Prices are sent multiplied by 1000 and rounded, so 5.499 is sent as 5499. Values
                // outside the range above 0 and up to 99 are rejected before they reach the pump.
                if (preco <= 0d || preco > 99d) //valor superior a 99 (inválido pra qualquer combustível, há bem pouco tempo tem.
                {
                    resultadoBico.Mensagem = "Preço vigente do combustível inválido";
                    continue;
                }

                //Conferir se já fez a atualização desse preço para essa bomba. Caso positivo, finalizar, se o usuário optar por atualizar apenas os bicos com preço alterados 
                if (bico.UltimoPrecoEnviadoAutomacao != preco)
                {
                    resultadoBico.PrecoDiferente = true;
                }
                else if (apenasBicosPrecoAlterado)
                {
                    possuiBicoPrecoInalterado = true;
                    resultadoBico.Mensagem = "O preço não sofreu alteração";
                    continue;
                }

                comando += "    <Bico>\r\n";
                comando += string.Format("      <Bico_id>{0}</Bico_id>\r\n", bico.Id);
                comando += string.Format("      <Nivel>{0}</Nivel>\r\n", bico.TipoVenda.GetValueOrDefault()); //Fecha (venda a fechado) ou Aberto (venda a LT)
                comando += string.Format("      <Preco>{0}</Preco>\r\n", Math.Round(preco * 1000));
                comando += "    </Bico>\r\n";

                // In asynchronous mode the new price is saved as sent before the server replies,
                // because the caller will not wait for the result. In synchronous mode it is only
                // saved for the nozzles that the reply reports as OK.
                if (Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
                {
                    bico.UltimoPrecoEnviadoAutomacao = preco;
                    listaObjetosPodemSalvar.Add(bico);
                    resultadoBico.Mensagem = "Preço enviado para a automação";
                    resultadoBico.Sucesso = true;
                }

                resultadoBico.NovoPreco = preco;

                inseriuBico = true;
            }

            if (!inseriuBico)
            {
                // This returns success only when every eligible nozzle was skipped because its
                // price was unchanged. Any other reason for sending nothing is reported as a
                // failure, along with the results for each nozzle.
                if (possuiBicoPrecoInalterado && apenasBicosPrecoAlterado)
                {
                    //Retornar sucesso em caso de não haver alteração de preço para nenhuma bomba
                    return new ResultadoMetodo(true);
                }

                return new ResultadoMetodo { Sucesso = false, Resultado = retorno, Mensagem = "Não foram encontrados preços vigentes para os combustíveis" };
            }

            comando += "</MudancaPreco>";

            Util.GerarLog(TiposLog.Diagnostico, "Enviando comando alteração de preços nas bombas:\r\n\r\n" + comando, TiposLogComunicacao.ConteudoEnviado);

            if (!dentroPDV || Util.IsNullOrTrimEmpty(enderecoServidorPFCBI))
            {
                //garantir novos valores de senha e endereço.
                inicializarDadosConexaoPFCBI();
            }

            object[] parametrosAlt = new object[3];
            parametrosAlt[0] = comando;
            parametrosAlt[1] = bicos;
            parametrosAlt[2] = retorno;

            // The results list is also exposed through a static field; the sending method receives
            // it and updates it in place. In asynchronous mode it may still be changing after this method returns.
            resultadoAlteracaoPrecosAutomacao = retorno;
            if (Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
            {
                //Para não travar o processamento da venda, vamos executar isso num segundo plano.
                Thread thrAlterarPrecos = new Thread(new ParameterizedThreadStart(enviarAlteracaoPrecosParaPFCBI))
                {
                    Priority = ThreadPriority.Lowest,
                    IsBackground = true
                };
                thrAlterarPrecos.SetApartmentState(ApartmentState.STA);
                thrAlterarPrecos.Start(parametrosAlt);

                if (!Util.IsNullOrEmpty(listaObjetosPodemSalvar))
                {
                    DAO.SalvarListaObjetos(listaObjetosPodemSalvar);
                }
            }
            else
            {
                try
                {
                    enviarAlteracaoPrecosParaPFCBI(parametrosAlt);
                }
                catch (Exception e)
                {
                    return new ResultadoMetodo { Sucesso = false, Mensagem = Util.GetExceptionDetails(e), Resultado = null };
                }
            }

            retorno = resultadoAlteracaoPrecosAutomacao;
            //Este método normalmente exibe mensagem de erro de retorno. Caso apenas alguns sejam atualizados
            //ele exibirá uma mensagem de "bicos com falha". Caso nenhum seja atualizado, ele mostrará apenas os erros da PFCBI (exceptions)
            return new ResultadoMetodo { Sucesso = true, Resultado = retorno };
        }

        private static void enviarAlteracaoPrecosParaPFCBI(object parametrosRecebidos)
        {
            try
            {
                object[] parametros = (object[])parametrosRecebidos;
                string comando = parametros[0].ToString();
                List<Data.Bico> bicosComandados = (List<Data.Bico>)parametros[1];
                List<RetornoAlteracaoPrecoBico> resultadosAlteracao = (List<RetornoAlteracaoPrecoBico>)parametros[2];

                ConexaoWeb conexaoWebPFCBI = new ConexaoWeb();
                conexaoWebPFCBI.WebPostRequest("http://" + enderecoServidorPFCBI + "/mudanca_preco_bico", true);
                conexaoWebPFCBI.Add(comando, comando);

                // The asynchronous send uses a fixed timeout of 1200, while the synchronous send
                // uses the configured number of seconds.
                int timeOut = (Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas) ? 1200 : Sistema.SegundosTimeoutAlteracaoPrecosAutomacaoBombas;
                string retornoWebservice = conexaoWebPFCBI.GetResponse(timeOut);

                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(retornoWebservice));

                ms.Flush();
                ms.Position = 0;

                XmlDocument documento = new XmlDocument();
                documento.XmlResolver = null;
                documento.Load(ms);
                ms.Close();

                Util.GerarLog(TiposLog.Diagnostico, "Retorno do comando alteração de preços nas bombas:\r\n\r\n" + documento.InnerText, TiposLogComunicacao.ConteudoRecebido);

                //Quando ocorrer exceptions de retorno, não tentar ler o response normal.
                XmlNodeList nosExceptions = documento.GetElementsByTagName("Exception");
                // An Exception element that has a message attribute is thrown, so the per-nozzle
                // results are not read.
                if (!Util.IsNullOrEmpty(nosExceptions) && !Util.IsNullOrEmpty(nosExceptions[0].Attributes))
                {
                    string mensagem = nosExceptions[0].Attributes["message"].InnerText;
                    if (!Util.IsNullOrTrimEmpty(mensagem))
                    {
                        throw new Exception(mensagem);
                    }
                }

                foreach (XmlNode n in documento.GetElementsByTagName("MudancaPreco").Item(0).ChildNodes) //Vai vir sempre um response, mesmo de exceptions, portanto não vai nulo.
                {
                    foreach (RetornoAlteracaoPrecoBico res in resultadosAlteracao)
                    {
                        if (res.NumeroBico == Util.ToInt32(n.ChildNodes[0].InnerText))
                        {
                            // The per-nozzle reply is read by position: the first child is the
                            // nozzle id, and the name of the second child ("ok" or something else)
                            // gives success, with its text as the message.
                            res.Sucesso = n.ChildNodes[1].Name.ToLower() == "ok";
                            res.Mensagem = n.ChildNodes[1].InnerText;
                            break;
                        }
                    }
                }

                if (Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
                {
                    string logSincLento = "RESULTADOS DA ALTERAÇÃO DE PREÇOS:\r\n";
                    foreach (RetornoAlteracaoPrecoBico res in resultadosAlteracao)
                    {
                        logSincLento += string.Format("Bico {0}: {1}\r\n", res.NumeroBico, ((res.Sucesso) ? "OK" : (res.Mensagem ?? "Sem mensagem")));
                    }

                    Util.GerarLog(TiposLog.Diagnostico, logSincLento);
                }
                else
                {
                    List<object> listaObjetosPodemSalvar = new List<object>();
                    foreach (RetornoAlteracaoPrecoBico res in resultadosAlteracao)
                    {
                        if (res.Sucesso)
                        {
                            foreach (Data.Bico b in bicosComandados)
                            {
                                if (b.Id == res.NumeroBico)
                                {
                                    b.UltimoPrecoEnviadoAutomacao = res.NovoPreco;
                                    listaObjetosPodemSalvar.Add(b);
                                    break;
                                }
                            }
                        }
                    }

                    if (!Util.IsNullOrEmpty(listaObjetosPodemSalvar))
                    {
                        DAO.SalvarListaObjetos(listaObjetosPodemSalvar);
                    }
                }
            }
            catch (Exception e)
            {
                //O webservice da automação sempre retorna erro, mesmo quando consegue atualizar os preços.
                string erro = Util.GetExceptionDetails(e);

                Util.GerarLog(TiposLog.Diagnostico, "Erro na atualização de preços das bombas:\r\n" + erro);

                // Errors are only passed on in synchronous mode. A background thread would have no
                // caller to catch them.
                if (!Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
                {
                    throw e;
                }
            }
        }

        public static List<EncerranteAtualBico> LerEncerrantesBicosAutomacao()
        {
            List<EncerranteAtualBico> encerrantesBicos = new List<EncerranteAtualBico>();
            Stream fluxoRetorno = null;
            try
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Lendo encerrantes dos bicos");

                if (webClient == null)
                {
                    inicializarDadosConexaoPFCBI();
                }

                // Unlike ObterSituacaoBicos, this does not check for an empty address, and any
                // failure, including a missing second table, returns null instead of an empty
                // list.
                fluxoRetorno = webClient.OpenRead("http://" + enderecoServidorPFCBI + "/encerrantes.xml");
                if (Sistema.GerarLogsAdicionais)
                {
                    fluxoRetorno = Util.CopyStream(fluxoRetorno); //Streams não possuem recurso de leitura parcial. Lendo, o fluxo perde os dados e é preciso recopiar.
                    StreamReader sr = new StreamReader(fluxoRetorno);
                    string conteudoRetorno = sr.ReadToEnd();
                    Util.GerarLog(TiposLog.Diagnostico, "Retorno do comando de leitura dos encerrantes dos bicos:\r\n" + conteudoRetorno, TiposLogComunicacao.ConteudoRecebido);
                    //de testes apenas
                    try
                    {
                        File.WriteAllText("pfcbi_Encerrantes.xml", conteudoRetorno);
                    }
                    catch
                    {
                    }

                    fluxoRetorno.Position = 0;
                }

                datasetXML = new DataSet();
                datasetXML.ReadXml(fluxoRetorno);
                fluxoRetorno.Close();

                // Totalizer readings come from the second inferred table, with column 0 as the
                // nozzle id and column 1 as the reading.
                foreach (DataRow dr in datasetXML.Tables[1].Rows)
                {
                    try
                    {
                        encerrantesBicos.Add(new EncerranteAtualBico
                        {
                            Bico = new Data.Bico { Id = Util.ToInt32(dr[0].ToString()) },
                            Encerrante = Util.ToDouble(dr[1].ToString())
                        });
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.Diagnostico, "Erro ao tratar o retorno da leitura dos encerrantes dos bicos: " + Util.GetExceptionDetails(e));
                    }
                }

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Diagnostico, "Erro ao ler os encerrantes dos bicos: " + Util.GetExceptionDetails(e));
                if (fluxoRetorno != null)
                {
                    fluxoRetorno.Close();
                }
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return null;
            }

            return encerrantesBicos;
        }

        public static AbastecimentoAutomacao ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(AbastecimentoPendente ap)
        {
            // Uses the sale currently open on the PDV.
            return ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(ap, PDV.VendaAtual);
        }

        #endregion
    }
}
