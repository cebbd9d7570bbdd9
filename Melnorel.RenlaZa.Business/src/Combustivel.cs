/*
 * Collects the static business operations for fuel: closing a shift's physical tank measurements,
 * reading tank levels from the gauge service over HTTP, and looking up prices, tax rows, fuels and
 * active tanks. It also warns about tanks that have no recent measurement. Every query runs on the
 * shared NHibernate session in Sistema.Sessao, and most filters are relative to
 * Sistema.UltimoCaixa, the current movement date and shift. Writes are batched as ComandoBD lists
 * and committed together through DAO.ExecutarComandosTransacionados. Measurements entered in
 * RegistrarMedicaoTanquesDuranteTurno flow into FinalizarRegistroMedicoesFisicasTurno, which saves
 * them, queues an e-mail and prints a loss report; tank stock is then recalculated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Gaveta;
using Iesi.Collections.Generic;
using System.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// The class shares its name with the Data.Combustivel entity, which is why entity references
    /// in this file carry the Data prefix.
    /// </summary>
    public class Combustivel
    {
        /// <summary>
        /// Returns every measurement tied to the given register whose replication status still says
        /// it is waiting for the shift to open; the discard routine further down uses it when a
        /// register closes.
        /// </summary>
        public static List<MedicaoFisica> RecuperarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(Data.Caixa caixa)
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria<MedicaoFisica>();
            // The register is joined under the alias Caixa so the next restriction can compare its
            // id.
            consulta.CreateCriteria("this.Caixa", "Caixa");
            consulta.Add(Restrictions.Eq("Caixa.Id", caixa.Id));
            // The status is compared through its numeric property, so the enum is cast to short to
            // match that property's type.
            consulta.Add(Restrictions.Eq("SituacaoReplicacaoParaPFWinNumerica", (short)SituacoesReplicacaoParaPFWin.AguardandoAberturaTurno));

            var medicoes = consulta.List<MedicaoFisica>().ToList();
            return medicoes;
        }

        /// <summary>
        /// Finaliza o registro das medições físicas de um turno, alterando o status das mesmas
        /// para indicar que podem ser replicadas para o PF, além de analisar o caixa atual para registrar
        /// data e turno da medição.
        /// </summary>
        /// <param name="caixaAtual">Registro de caixa atual.</param>
        /// <param name="medicoes">lista de objetos de medição física.</param>
        public static void FinalizarRegistroMedicoesFisicasTurno(Data.Caixa caixaAtual, List<MedicaoFisica> medicoes)
        {
            // A null or empty list ends the call before any query, save, e-mail or printout; the
            // code below relies on medicoes[0] existing.
            if (Util.IsNullOrEmpty(medicoes)) return;

            // Looks for the header already recorded as the opening measurement for this date and
            // shift. When the same shift is finalized again, that header is updated instead of a
            // second one being created; when none exists, a new one is built.
            ICriteria consultaConsultaMedicaoFisica = Sistema.Sessao.CreateCriteria<ConsultaMedicaoFisica>()
                .Add(Restrictions.Eq("DataMovimento", caixaAtual.DataMovimento))
                .Add(Restrictions.Eq("Turno", (int)caixaAtual.Turno))
                .Add(Restrictions.Eq("MedicaoAberturaTurno", true))
                .SetMaxResults(1);

            ConsultaMedicaoFisica consultaMedicaoTanques = consultaConsultaMedicaoFisica.UniqueResult<ConsultaMedicaoFisica>()
                ?? new ConsultaMedicaoFisica();
            // The header time comes from the first measurement's inclusion time, and a null
            // becomes DateTime.MinValue. The finish time is set equal to it because no gauge
            // reading is involved.
            consultaMedicaoTanques.DataHoraConsulta = medicoes[0].DataInclusao.GetValueOrDefault();
            consultaMedicaoTanques.DataHoraTerminoLeitura = consultaMedicaoTanques.DataHoraConsulta;
            consultaMedicaoTanques.DataMovimento = caixaAtual.DataMovimento;
            consultaMedicaoTanques.NumeroPDV = (int)caixaAtual.NumeroPDV;
            consultaMedicaoTanques.Turno = (int)caixaAtual.Turno;
            // A single measurement read from the electronic gauge is enough to mark the whole
            // header as optional electronic; otherwise it is manual.
            consultaMedicaoTanques.TipoMedicao = verificarSeContemMedicaoLidaMedidorEletronico(medicoes) ? TiposMedicaoTanque.EletronicaOpcional : TiposMedicaoTanque.Manual;
            consultaMedicaoTanques.MedicaoAberturaTurno = true;

            // Commands accumulate here and are committed together further down, so the deletes,
            // the item saves and the header save either all succeed or none do.
            int sequenciaMedicao = 0;
            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (MedicaoFisica medicao in medicoes)
            {
                // Measurements whose fuel type id is 4 are skipped here. Nothing is deleted or
                // saved for them and they get no item, but they are still passed to the e-mail and
                // loss-report steps below.
                if (medicao.Combustivel.Tipo.Id == 4)
                {
                    continue;
                }

                // Finds a measurement already stored for the same date, shift, fuel and tank. If
                // one is present it is queued for deletion ahead of the new save, so each tank and
                // fuel keeps a single measurement per shift.
                ICriteria consultaMedicao = Sistema.Sessao.CreateCriteria<MedicaoFisica>()
                .Add(Restrictions.Eq("DataMovimento", caixaAtual.DataMovimento))
                .Add(Restrictions.Eq("IdTurno", (int)caixaAtual.Turno))
                .Add(Restrictions.Eq("Combustivel.Id", medicao.Combustivel.Id))
                .Add(Restrictions.Eq("Tanque.Id", medicao.Tanque.Id))
                .SetMaxResults(1);
                MedicaoFisica medicaoAtual = consultaMedicao.UniqueResult<MedicaoFisica>();
                if (medicaoAtual != null)
                {
                    comandos.Add(new ComandoBD() { Objeto = medicaoAtual, TipoComando = TipoComandoBD.Excluir });
                }

                // Stamps the register's date and shift on the measurement and moves it to waiting
                // for replication, replacing the status it had before finalization.
                medicao.DataMovimento = caixaAtual.DataMovimento;
                medicao.IdTurno = (int)caixaAtual.Turno;
                medicao.SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.AguardandoReplicacao;
                comandos.Add(new ComandoBD { Objeto = medicao, TipoComando = TipoComandoBD.Salvar });

                // Reuses the header item for the same tank and fuel when an existing header was
                // found above. Only new items are added to the header's collection, which avoids
                // duplicate items when a shift is finalized again.
                Data.ItemConsultaMedicaoFisica itemConsultaMedicaoTanque = null;
                bool itemExistente = false;
                foreach (var itemConsulta in consultaMedicaoTanques.Itens)
                {
                    if(itemConsulta.Tanque.Id == medicao.Tanque.Id && itemConsulta.Combustivel.Id == medicao.Combustivel.Id)
                    {
                        itemConsultaMedicaoTanque = itemConsulta;
                        itemExistente = true;
                        break;
                    }
                }
                itemConsultaMedicaoTanque = itemConsultaMedicaoTanque ?? new Data.ItemConsultaMedicaoFisica();
                // Sequence numbers are reassigned from 1 in list order and count only measurements
                // that were not skipped; with three measurements where the second is skipped, the
                // items get 1 and 2.
                itemConsultaMedicaoTanque.SequenciaItem = sequenciaMedicao = sequenciaMedicao + 1;
                itemConsultaMedicaoTanque.CodigoAutomacao = medicao.Tanque.CodigoAutomacao;
                itemConsultaMedicaoTanque.DataHoraLeitura = medicao.DataInclusao.GetValueOrDefault();
                itemConsultaMedicaoTanque.Tanque = medicao.Tanque;
                itemConsultaMedicaoTanque.Combustivel = medicao.Combustivel;
                // A null quantity is stored as a zero volume on the item.
                itemConsultaMedicaoTanque.Volume = medicao.Quantidade ?? 0;
                itemConsultaMedicaoTanque.VolumeComplementar = medicao.VolumeComplementar;
                itemConsultaMedicaoTanque.ConsultaMedicaoFisica = consultaMedicaoTanques;
                if (!itemExistente) { 
                        consultaMedicaoTanques.Itens.Add(itemConsultaMedicaoTanque);
                }
                comandos.Add(new ComandoBD(itemConsultaMedicaoTanque, TipoComandoBD.Salvar));
            }

            // The header is saved whenever its item collection is not empty. For a new header this
            // means at least one measurement was kept; if every measurement was skipped, no header
            // row is written.
            if(!Util.IsNullOrEmpty(consultaMedicaoTanques.Itens))
                comandos.Add(new ComandoBD(consultaMedicaoTanques, TipoComandoBD.Salvar));

            //Registra dado para tratar perda de estoque na impressão do R02
            var estoquesTanquesAntesMedicao = EstoqueTanqueCombustivel.RecuperarEstoqueTanquesCombustiveis();

            // The whole batch runs in one transaction. The stock snapshot above is taken before
            // this call, so it reflects the tanks as they stood before these measurements were
            // committed.
            if (comandos.Count > 0)
                DAO.ExecutarComandosTransacionados(comandos);

            #region Envio Email
            // The e-mail and the loss report run only after the commit, and both receive the full
            // list, including measurements skipped above.
            enviarEmailMedicaoFisica(medicoes);
            #endregion

            #region Verifica exibe mensagem de perda de combustível
            tratarImpressaoRelatorioPerdaEstoquePAFECF(estoquesTanquesAntesMedicao, medicoes);
            #endregion
        }

        /// <summary>
        /// Builds a fixed-width plain-text notice of the measurements and queues it as an e-mail
        /// task. Nothing happens unless e-mail sending is configured and a recipient address is set
        /// in the profile.
        /// </summary>
        private static void enviarEmailMedicaoFisica(List<MedicaoFisica> medicoes)
        {
            if (!Sistema.EnvioEmailConfigurado) return;

            var email = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnderecoEmailComunicacaoMIXEscala);
            if (Util.IsNullOrTrimEmpty(email)) return;

            // Every line is sized to this width. The tank line below has a 4-character tank
            // prefix, 30 characters of description, a space and 13 characters of volume, which
            // makes 48 for tank ids below 100.
            const int LARGURA_TEXTO_EMAIL = 48;
            string corpoEmail = string.Empty;
            corpoEmail += Util.CentralizarTexto("===========================", LARGURA_TEXTO_EMAIL) + "\n";
            corpoEmail += Util.CentralizarTexto("MEDICAO FÍSICA DE TANQUES", LARGURA_TEXTO_EMAIL) + "\n";
            corpoEmail += Util.CentralizarTexto("===========================", LARGURA_TEXTO_EMAIL) + "\n";
            corpoEmail += "\n";
            // Date and shift are read from the first measurement alone.
            corpoEmail += "Data Mov.: " + medicoes[0].DataMovimento.ToString("dd/MM/yyyy") + 
                          "     Turno: " + medicoes[0].IdTurno + "\n";
            corpoEmail += new string('-', LARGURA_TEXTO_EMAIL) + "\n";
            corpoEmail += "TANQUE                        VOLUME MEDIDO (LT)\n";
            corpoEmail += new string('-', LARGURA_TEXTO_EMAIL) + "\n";
            foreach (var medicao in medicoes)
            {
                // Example: tank 3 with 1234.5 litres gives "T03-", then the fuel description cut
                // or padded to 30 characters, a space, and "1234.500" right-aligned in 13
                // characters. The description comes from the tank's own fuel, not from the
                // measurement's fuel.
                corpoEmail += string.Format("T{0:00}-{1} {2}", 
                    medicao.Tanque.Id, 
                    Util.SubstringEx(medicao.Tanque.Combustivel.Descricao, 30).PadRight(30),
                    Util.SubstringEx(medicao.Quantidade.GetValueOrDefault().ToString("0.000"), 13).PadLeft(13)) + 
                    "\n";
            }
            // The task is timestamped with the first measurement's inclusion time, or
            // DateTime.MinValue when that is null, and is tagged with this terminal's number.
            EnvioEmail.CriarTarefaEnvioEmail(false,
                "Medição Física de Tanques",
                "Aviso de Medição Física de Tanques",
                true,
                null,
                corpoEmail,
                email,
                medicoes[0].DataInclusao ?? default(DateTime),
                Sistema.NumeroTerminal,
                0,
                FinalidadesEnvioEmail.AvisoMedicaoFisicaTanque);
        }

        /// <summary>
        /// Prints a management report listing the tanks whose measured volume is below the stock
        /// recorded before the measurement. It runs only on the national-standard client version
        /// and only when a prior stock snapshot exists.
        /// </summary>
        private static void tratarImpressaoRelatorioPerdaEstoquePAFECF(List<Data.EstoqueTanqueCombustivel> estoquesTanquesAntesMedicao, List<MedicaoFisica> medicoes)
        {
            if (!Sistema.VersaoClientePadraoNacional) return;
            if (Util.IsNullOrEmpty(estoquesTanquesAntesMedicao)) return;

            int numeroCaracteresColunaImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            List<string> linhasImpressao = new List<string>();

            foreach (MedicaoFisica medicao in medicoes)
            {
                // The snapshot row must match both tank and fuel. Measurements with no snapshot
                // row are ignored rather than treated as a full loss.
                Data.EstoqueTanqueCombustivel estoqueTanque = estoquesTanquesAntesMedicao.FirstOrDefault(e => e.IdTanque == medicao.Tanque.Id && 
                                                                                                         e.IdCombustivel == medicao.Combustivel.Id);
                if (estoqueTanque == null) continue;

                // The difference is rounded to three decimals before the sign test, so tiny
                // floating-point differences are not printed. Example: measured 4800.5 against
                // stock 5000 gives -199.5, a loss of 199.5 litres. Measured 4999.9996 against 5000
                // rounds to zero and prints nothing.
                double diferenca = Math.Round(medicao.Quantidade.GetValueOrDefault() - estoqueTanque.Quantidade, 3);
                if(diferenca < 0)
                {
                    // Each loss takes two lines, both cut to the printer's column count: the first
                    // holds the fuel's fiscal item code and description, the second the tank and
                    // the lost volume.
                    linhasImpressao.Add(Util.SubstringEx(string.Format("{0}-{1}",
                            CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, medicao.Combustivel),
                            medicao.Combustivel.Descricao), numeroCaracteresColunaImpressao));
                    // The volume format pads to at least five integer digits and adds a group
                    // separator, so 199.5 prints as 00,199.500 under an invariant culture; the
                    // separators themselves follow the current culture.
                    linhasImpressao.Add(Util.SubstringEx(string.Format("#PE:TQ= {0:00} VOL= {1} {2}",
                            medicao.Tanque.Id,
                            Math.Abs(diferenca).ToString("00,000.000"),
                            medicao.Combustivel.Descricao), numeroCaracteresColunaImpressao));
                }                
            }

            if (linhasImpressao.Count > 0)
            {
                // The title is joined to the lines with CRLF and sent as a stock-type management
                // report. When no tank showed a loss, nothing is printed.
                string relatorio = "PERDA DE COMBUSTÍVEIS" + "\r\n" +
                                   string.Join("\r\n", linhasImpressao);
                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, relatorio);
            }
        }

        /// <summary>
        /// Converte o conteúdo do parâmetro para a lista de números de casas decimais do combustível.
        /// </summary>
        private static List<NumeroCasasDecimaisCombustivel> ParamToNumeroCasasDecimais(string conteudoParametro)
        {
            List<NumeroCasasDecimaisCombustivel> listaNumCasasDecimaisCombustivel = null;
            try
            {
                listaNumCasasDecimaisCombustivel = Util.ToObjectFromJson<List<NumeroCasasDecimaisCombustivel>>(conteudoParametro);
            }
            catch (Exception e)
            {
                // Conversion failures are logged together with the raw parameter text, and the
                // method then returns null instead of throwing, so callers see null for unreadable
                // content.
                Util.GerarLog(TiposLog.Erro, "ERRO na conversão do conteúdo do parâmetro remoto 'NumCasasDecimaisCombustivel': " + Util.GetExceptionDetails(e));
                Util.GerarLog(TiposLog.Erro, "O conteúdo do parametro é: " + conteudoParametro);
            }
            return listaNumCasasDecimaisCombustivel;
        }

        /// <summary>
        /// Lê as informações gerais do sistema e converte conteúdo para número de casas decimais, 
        /// caso não tenha a configuração registra log e retorna nulo.
        /// </summary>
        private static List<NumeroCasasDecimaisCombustivel> GetParamNumeroCasasDecimais()
        {
            // Reads the locally stored copy written by
            // RegistrarNumeroCasasDecimaisCombustivelAdmRestrita. A missing value is logged and
            // yields null, which callers treat as having no configuration.
            string conteudoParametro = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NumCasasDecimaisCombustivel);
            if (Util.IsNullOrEmpty(conteudoParametro))
            {
                //Mensagem que número de casas decimais não foi registrado
                Util.GerarLog(TiposLog.Erro, "Conteúdo do parametro 'NumCasasDecimaisCombustivel' não registrado nas informações do sistema");
                return null;
            }

            List<NumeroCasasDecimaisCombustivel> listaNumCasasDecimaisCombustivel = null;
            try
            {
                listaNumCasasDecimaisCombustivel = ParamToNumeroCasasDecimais(conteudoParametro);
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Erro, "Conversão do conteúdo do parâmetro  'NumCasasDecimaisCombustivel' retornou erro " + e.Message);
            }
            return listaNumCasasDecimaisCombustivel;
        }

        public static Tanque RecuperarTanque(int idTanque)
        {
            // SingleOrDefault gives null when no tank has this id.
            return (from t in Sistema.Sessao.QueryOver<Tanque>() where t.Id == idTanque select t).SingleOrDefault();
        }

        /// <summary>
        /// True when any measurement in the list came from the electronic gauge; an empty list
        /// gives false.
        /// </summary>
        private static bool verificarSeContemMedicaoLidaMedidorEletronico(List<MedicaoFisica> medicoes)
        {
            return medicoes.Any(m => m.LidaAtravesMedidorEletronico);
        }

        /// <summary>
        /// Copies the remote parameter holding the fuel decimal places into the local system
        /// information, where GetParamNumeroCasasDecimais reads it back. Every error is logged and
        /// none is rethrown to the caller.
        /// </summary>
        public static void RegistrarNumeroCasasDecimaisCombustivelAdmRestrita()
        {
            try
            {
                var numCasasDecimaisCombustivel = AdministracaoRemota.LerParametroRemoto("NumCasasDecimaisCombustivel");

                // A blank remote answer leaves the stored value untouched.
                if (Util.IsNullOrTrimEmpty(numCasasDecimaisCombustivel))
                {
                    Util.GerarLog(TiposLog.Erro, "Consulta do parâmetro 'NumCasasDecimaisCombustivel' na área restrita não retornou dados. ");
                    return;
                }

                //Valida conteúdo antes de registrar
                List<NumeroCasasDecimaisCombustivel> listaNumCasasDecimaisCombustivel = null;
                try
                {
                    listaNumCasasDecimaisCombustivel = ParamToNumeroCasasDecimais(numCasasDecimaisCombustivel);
                }
                catch (Exception e)
                {
                    Util.GerarLog(TiposLog.Erro, "Conversão do conteúdo do parâmetro  'NumCasasDecimaisCombustivel' retornou erro " + e.Message);
                }

                if (listaNumCasasDecimaisCombustivel == null)
                    return;

                // The raw JSON text is what gets stored, not the parsed list, so it is parsed
                // again on every read.
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NumCasasDecimaisCombustivel, numCasasDecimaisCombustivel);
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Erro, "Erro ao registrar parâmetro 'NumCasasDecimaisCombustivel' nas informações do sistema: " + e.Message);
            }
        }

        public static List<ConsultaMedicaoFisica> ObterUltimasConsultas(int quantidade)
        {
            // Results are ordered newest first by reading finish time, with consultation time
            // breaking ties; quantidade caps the number of rows.
            var consultaConsultaMedicaoFisica = Sistema.Sessao.CreateCriteria<ConsultaMedicaoFisica>()
                .SetMaxResults(quantidade)
                .AddOrder(new Order("DataHoraTerminoLeitura", false))
                .AddOrder(new Order("DataHoraConsulta", false));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ConsultaMedicaoFisica>(Sistema.Sessao, consultaConsultaMedicaoFisica, 3);
        }

        public static void SalvarConsultaMedicao(ConsultaMedicaoFisica consultaMedicaoTanques)
        {
            // Criação do lote de comandos BD
            var comandos = new List<ComandoBD>();
            // The header is queued before its items, and each item's back-reference is set to that
            // header. All rows are then inserted together in one transaction.
            comandos.Add(new ComandoBD() { Objeto = consultaMedicaoTanques, TipoComando = TipoComandoBD.Inserir });
            foreach (Data.ItemConsultaMedicaoFisica itemConsultaMedicao in consultaMedicaoTanques.Itens)
            {
                itemConsultaMedicao.ConsultaMedicaoFisica = consultaMedicaoTanques;
                comandos.Add(new ComandoBD { Objeto = itemConsultaMedicao, TipoComando = TipoComandoBD.Inserir });
            }
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Convenience overload that shows any failure to the user and discards the failure text.
        /// </summary>
        public static ConsultaMedicaoFisica ObterMedicaoTanquesPFCBI(List<Tanque> tanquesPassiveisMedicao)
        {
            string mensagemFalha;
            return ObterMedicaoTanquesPFCBI(tanquesPassiveisMedicao, true, out mensagemFalha);
        }

        /// <summary>
        /// Utilizado para solicitar a medição de tanques consultada através do PF CBI,
        /// sem envolvimento de popup aguarde.
        /// </summary>
        public static ConsultaMedicaoFisica ObterMedicaoTanquesPFCBI(List<Tanque> tanquesPassiveisMedicao, bool mostrarMsgFalha, out string mensagemFalha)
        {
            // On success mensagemFalha stays empty. On any failure it holds the reason and the
            // method returns null, showing a dialog only when mostrarMsgFalha is true.
            mensagemFalha = string.Empty;
            string enderecoPFCBI = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IPPFCBI);
            string portaPFCBI = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaPFCBIOpcional);
            if (Util.IsNullOrTrimEmpty(enderecoPFCBI))
            {
                Util.GerarLog(TiposLog.Erro, "Erro ao consultar a medição de tanques no PFCBI: O endereço do PFCBI não foi configurado");
                mensagemFalha = "O endereço do PFCBI não foi configurado.";
                if(mostrarMsgFalha)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar a medição dos tanques." + Environment.NewLine +
                                                                  Environment.NewLine + "Detalhes:" + Environment.NewLine + mensagemFalha);
                return null;
            }
            // The port is appended only when it parses to a positive number. For a configured port
            // of 8080 the host becomes the address followed by ":8080"; a blank or zero port keeps
            // the bare host.
            if (Util.ToInt32(portaPFCBI) > 0)
                enderecoPFCBI += ":" + portaPFCBI;
            string senhaPFCBI = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaPFCBIOpcional);
            // The stored password is decrypted only when one is configured; otherwise the empty
            // value is used as it is.
            if (!Util.IsNullOrTrimEmpty(senhaPFCBI))
                senhaPFCBI = Sistema.DescriptografarSenha(senhaPFCBI);

            string url = "http://" + enderecoPFCBI + "/medicoes_tanques.xml";
            string conteudo = string.Empty;
            try
            {
                XmlDocument xmlConsulta = new XmlDocument();
                // In development mode, an existing fixed local XML file replaces the HTTP request,
                // so readings can be exercised without a gauge service.
                if (Sistema.ModoDesenvolvimento && File.Exists("C:\\medicoes_tanques.xml"))
                {
                    xmlConsulta.Load("C:\\medicoes_tanques.xml");
                    Util.GerarLog(TiposLog.Informacao, "Dados lidos do arquivo C:\\medicoes_tanques.xml:\\r\\n" + 
                        (xmlConsulta.InnerXml ?? "NULO"));
                }
                else
                {
                    using (ExtendedWebClient wb = new ExtendedWebClient())
                    {
                        // The timeout from the profile applies only when it is a positive number of
                        // seconds. Otherwise the client keeps its own default, which is the value the
                        // following log line reports.
                        int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TimeoutArquivoRespostaOpcional));
                        if (timeout > 0)
                            wb.TimeoutInSeconds = timeout;
                        Util.GerarLog(TiposLog.Informacao, string.Format("Iniciando consulta da medição dos tanques através do PFCBI - time-out configurado: {0} segundos", 
                                wb.TimeoutInSeconds));

                        wb.UseDefaultCredentials = true;
                        wb.Credentials = new NetworkCredential(" ", senhaPFCBI);
                        // DownloadString blocks until the reply arrives or the timeout expires. The
                        // raw text is logged before parsing so that unreadable replies can still be
                        // inspected.
                        conteudo = wb.DownloadString(url);
                        Util.GerarLog(TiposLog.Informacao, "Dados recebidos do PFCBI ref. Medição Tanques:\r\n" + 
                            (conteudo ?? "NULO"));

                        xmlConsulta.LoadXml(conteudo);
                    }
                }

                // The document's third child node is treated as the payload root. When that node
                // is named Exception, its message attribute is rethrown, so it reaches the catch
                // below like any other failure.
                if (xmlConsulta.ChildNodes.Count == 3 && xmlConsulta.ChildNodes[2].Name == "Exception")
                {
                    string exMessage = xmlConsulta.ChildNodes[2].Attributes["message"].InnerText;
                    throw new Exception(exMessage);
                }

                ConsultaMedicaoFisica consultaMedicaoTanques = new ConsultaMedicaoFisica();
                consultaMedicaoTanques.DataHoraConsulta = DateTime.Now;
                // Date, register number and shift come from the last register, not from the gauge
                // reply; only the finish time and the online-error flag are read from the root
                // attributes.
                consultaMedicaoTanques.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                consultaMedicaoTanques.NumeroPDV = (int)Sistema.UltimoCaixa.NumeroPDV;
                consultaMedicaoTanques.Turno = (int)Sistema.UltimoCaixa.Turno;
                consultaMedicaoTanques.DataHoraTerminoLeitura = Util.ToDateTime(xmlConsulta.ChildNodes[2].Attributes["date_finished"].Value);
                XmlAttribute attErroLeituraOnline = xmlConsulta.ChildNodes[2].Attributes["erro_leitura_online"];
                // The online-error flag is set only when the attribute exists and equals 1. Any
                // other value, or a missing attribute, leaves the default.
                if (attErroLeituraOnline != null && Util.ToInt32(attErroLeituraOnline.Value) == 1)
                    consultaMedicaoTanques.ErroLeituraOnline = true;
                int numeroSequenciaItem = 0;
                // Each child node becomes one item. The sequence counter is increased before the
                // skip checks, so skipped children leave gaps; for example, three readings where
                // the second has an unknown tank yield items numbered 1 and 3.
                foreach (object node in xmlConsulta.ChildNodes[2].ChildNodes)
                {
                    XmlElement medicaoTanque = node as XmlElement;
                    Data.ItemConsultaMedicaoFisica itemConsultaMedicaoTanque = new Data.ItemConsultaMedicaoFisica();
                    itemConsultaMedicaoTanque.SequenciaItem = numeroSequenciaItem = numeroSequenciaItem + 1;
                    // A missing tanque_id, volume, volume_complementar or data_hora attribute
                    // throws here or below. The catch then discards the whole reading, not just
                    // that tank.
                    itemConsultaMedicaoTanque.CodigoAutomacao = medicaoTanque.Attributes["tanque_id"].Value.ToString();
                    if (Util.IsNullOrEmpty(itemConsultaMedicaoTanque.CodigoAutomacao))
                        continue;
                    // Only tanks in the caller's list can match; readings for any other tank are
                    // logged and dropped.
                    itemConsultaMedicaoTanque.Tanque = encontrarTanquePorCodigoAutomacao(tanquesPassiveisMedicao, itemConsultaMedicaoTanque.CodigoAutomacao);
                    if (itemConsultaMedicaoTanque.Tanque == null)
                    {
                        Util.GerarLog(TiposLog.Informacao, "Não encontrou tanque cadastrado ativo com o código de automação: " + itemConsultaMedicaoTanque.CodigoAutomacao);
                        continue;
                    }
                    // The fuel is taken from the matched tank, not from the reply.
                    itemConsultaMedicaoTanque.Combustivel = itemConsultaMedicaoTanque.Tanque.Combustivel;
                    itemConsultaMedicaoTanque.ConsultaMedicaoFisica = consultaMedicaoTanques;
                    itemConsultaMedicaoTanque.Volume = Util.ToDouble(medicaoTanque.Attributes["volume"].Value);
                    itemConsultaMedicaoTanque.VolumeComplementar = Util.ToDouble(medicaoTanque.Attributes["volume_complementar"].Value);
                    itemConsultaMedicaoTanque.DataHoraLeitura = Util.ToDateTime(medicaoTanque.Attributes["data_hora"].Value);
                    consultaMedicaoTanques.Itens.Add(itemConsultaMedicaoTanque);
                }

                // The header and items are returned unsaved; SalvarConsultaMedicao is the method
                // that inserts such a header with its items.
                return consultaMedicaoTanques;
            }
            catch (Exception e) 
            {
                Util.GerarLog(TiposLog.Informacao, "Erro ao consultar a medição de tanques no PFCBI: " + Util.GetExceptionDetails(e));
                Util.GerarLog(TiposLog.Erro, "Erro ao consultar a medição de tanques no PFCBI: " + Util.GetExceptionDetails(e));
                mensagemFalha = Util.GetExceptionDetails(e);
                if (mostrarMsgFalha)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar a medição dos tanques." + Environment.NewLine +
                                                                  Environment.NewLine + "Detalhes:" + Environment.NewLine + mensagemFalha);
                return null;
            }
        }

        /// <summary>
        /// Resolves a gauge tank code to a registered tank. An exact string match wins and stops
        /// the scan. Otherwise, when both codes are digits only, they are compared as integers, so
        /// gauge code 7 matches a tank coded 007. Because the scan continues after a numeric match,
        /// a later exact match still takes precedence, and among several numeric matches the last
        /// one is kept.
        /// </summary>
        private static Tanque encontrarTanquePorCodigoAutomacao(List<Tanque> tanquesPassiveisMedicao, string codigoAutomacao)
        {
            Tanque tanquePorExatidao = null;
            Tanque tanquePorNumero = null;
            {
                foreach (var tanquePassiveisMedicao in tanquesPassiveisMedicao)
                {
                    if (tanquePassiveisMedicao.CodigoAutomacao == codigoAutomacao)
                    {
                        tanquePorExatidao = tanquePassiveisMedicao;
                        break;
                    }

                    // The digits-only test compares each code with its digits-only form, so codes
                    // containing letters or spaces never take part in the numeric comparison.
                    if (Util.ObterApenasNumeros(tanquePassiveisMedicao.CodigoAutomacao) == tanquePassiveisMedicao.CodigoAutomacao && 
                        Util.ObterApenasNumeros(codigoAutomacao) == codigoAutomacao)
                    {
                        if (Util.ToInt32(tanquePassiveisMedicao.CodigoAutomacao) == Util.ToInt32(codigoAutomacao))
                            tanquePorNumero = tanquePassiveisMedicao;
                    }
                }
            }
            Tanque ret = null;
            if (tanquePorExatidao != null)
                ret = tanquePorExatidao;
            else
                ret = tanquePorNumero;

            // When the chosen tank's fuel or fuel type is missing or has a non-positive id, the
            // tank is fetched again by id through DAO.RecuperarUnico.
            if(ret != null && ret.Id > 0 && (ret.Combustivel == null || ret.Combustivel.Id <= 0 || ret.Combustivel.Tipo == null || ret.Combustivel.Tipo.Id <= 0))
            {
                ret = DAO.RecuperarUnico<Tanque>(ret.Id);
            }
            return ret;
        }

        /// <summary>
        /// Lists the tanks holding the given fuel that are not deactivated as of the last
        /// register's date and shift; installation date is not checked here.
        /// </summary>
        public static List<Tanque> RecuperarTanquesCombustivel(Data.Combustivel combustivel)
        {
            // A tank counts as active when its deactivation date is null, earlier than the fixed
            // cutoff, later than the movement date, or equal to it with a deactivation shift after
            // the current one.
            ICriteria consulta = Sistema.Sessao.CreateCriteria<Tanque>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("DataDesativacao"))
                    .Add(Restrictions.Lt("DataDesativacao", new DateTime(2000, 1, 1)))
                    .Add(Restrictions.Gt("DataDesativacao", Sistema.UltimoCaixa.DataMovimento))
                    .Add(Restrictions.And(
                            Restrictions.Eq("DataDesativacao", Sistema.UltimoCaixa.DataMovimento),
                            Restrictions.Gt("TurnoDesativacao", (int)Sistema.UltimoCaixa.Turno))));
            return consulta.List<Tanque>().ToList();
        }

        /// <summary>
        /// Looks up the price for exactly one fuel, date and shift; the shift is cast to short to
        /// match the mapped Turno type.
        /// </summary>
        public static PrecoCombustivel RecuperarPrecoCombustivel(Data.Combustivel combustivel, DateTime dataMovimento, int turno)
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Eq("DataMovimento", dataMovimento))
                .Add(Restrictions.Eq("Turno", (short)turno));

            PrecoCombustivel preco = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, consulta, 3);
            return preco;
        }

        /// <summary>
        /// Returns the most recent price on or before the date. A shift of zero or less drops the
        /// shift bound; otherwise only the given date is limited to prices with a shift up to the
        /// given one, while earlier dates keep every shift.
        /// Sorting by date and then by shift, both descending, picks the first row.
        /// </summary>
        public static PrecoCombustivel RecuperarPrecoCombustivelPorDataTurnoIgualOuAnterior(Data.Combustivel combustivel, DateTime dataMovimento, int turno)
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Le("DataMovimento", dataMovimento));
            if(turno > 0)
                consulta.Add(Restrictions.Or(Restrictions.Lt("DataMovimento", dataMovimento),
                    Restrictions.And(Restrictions.Eq("DataMovimento", dataMovimento), Restrictions.Le("Turno", (short)turno))));
            consulta.AddOrder(Order.Desc("DataMovimento"))
                .AddOrder(Order.Desc("Turno"))
                .SetMaxResults(1);
            PrecoCombustivel preco = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, consulta, 3);
            return preco;
        }

        /// <summary>
        /// Obtém uma lista dos preços de combustível vigentes.
        /// </summary>
        /// <returns>Uma lista dos preços de combustível vigentes.</returns>
        public static IList<PrecoCombustivel> RecuperarPrecoVigente()
        {
            // Performs one current-price lookup per fuel in use, in the order the fuels are
            // returned; when no fuel is in use, the list stays empty.
            IList<PrecoCombustivel> precos = new List<PrecoCombustivel>();

            IList<Data.Combustivel> combustiveis = RecuperarCombustiveisVigentes();

            if (!Util.IsNullOrEmpty(combustiveis))
            {
                foreach (Data.Combustivel combustivel in combustiveis)
                {
                    precos.Add(RecuperarPrecoVigente(combustivel));
                }
            }

            return precos;
        }

        /// <summary>
        /// Obtém o preço do combustível informado que está vigente atualmente.<br />
        /// - Se existe algum preço com a mesma data e turno do último caixa, retorna este
        ///   preço;<br />
        /// - Caso contrário, recupera com isnull o último preço conhecido antes da vigência
        ///   atual.
        /// </summary>
        /// <param name="combustivel">O combustível em questão.</param>
        /// <returns>Preço vigente do combustível informado</returns>
        public static PrecoCombustivel RecuperarPrecoVigente(Data.Combustivel combustivel)
        {
            return RecuperarPrecoVigente(combustivel, false);
        }

        /// <summary>
        /// Obtém o CBSIBS do combustível no UF informado.
        /// </summary>
        /// <param name="combustivel">O combustível em questão.</param>
        /// <returns>CBSIBS do combustível no UF informado</returns>
        public static CBSIBS RecuperarCBSIBS(Data.Combustivel combustivel, string uf)
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria<CBSIBS>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Eq("UF", uf));

            CBSIBS cbsibs = DAO.RecuperarObjetoUnicoComCriteria<CBSIBS>(Sistema.Sessao, consulta);
            return cbsibs;
        }


        /// <summary>
        /// Obtém o CBSIBS do combustível no UF informado.
        /// </summary>
        /// <param name="combustivel">O combustível em questão.</param>
        /// <returns>CBSIBS do combustível no UF informado</returns>
        public static CBSIBSDiferido RecuperarCBSIBSDiferido(Data.Combustivel combustivel, string uf)
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria<CBSIBSDiferido>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Eq("UF", uf));

            CBSIBSDiferido cbsibs = DAO.RecuperarObjetoUnicoComCriteria<CBSIBSDiferido>(Sistema.Sessao, consulta);
            return cbsibs;
        }

        /// <summary>
        /// Obtém o preço do combustível informado que está vigente atualmente.<br />
        /// - Se existe algum preço com a mesma data e turno do último caixa, retorna este
        ///   preço;<br />
        /// - Caso contrário, recupera com isnull o último preço conhecido antes da vigência
        ///   atual.
        /// </summary>
        /// <param name="combustivel">O combustível em questão.</param>
        /// <returns>Preço vigente do combustível informado</returns>
        public static PrecoCombustivel RecuperarPrecoVigente(Data.Combustivel combustivel, bool utilizarPDVResponsavelFechamento)
        {
            // With no register at all, there is no current date and shift to price against, so
            // null is returned.
            if (Sistema.UltimoCaixa == null)
                return null;

            //Caso o parâmetro PDVResponsavelFechamento esteja habilitado, irá capturar a última Data/Turno no qual
            //o PDV Responsável pelo Fechamento foi fechado para calcular o Preço Combustível.
            Data.Caixa caixaFechado;
            // When the flag is set, the date and shift come from the last closing of the PDV
            // responsible for closing; if no such closing is found, the last register is used
            // instead.
            if (!utilizarPDVResponsavelFechamento)
                caixaFechado = Sistema.UltimoCaixa;
            else
            {
                caixaFechado = PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(false, true);
                if (caixaFechado == null)
                    caixaFechado = Sistema.UltimoCaixa;
            }

            // Correção para cenários onde sessão é nula, entre 
            // tela de venda e a tela de sangria POS Wi-Fi.
            if (Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                Sistema.ConfigurarSessao(Sistema.Conexao);
           
            // The first attempt looks for a price on exactly the chosen date and shift, taking the
            // lowest id when several exist.
            ICriteria consulta = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.And(
                    Restrictions.Eq("DataMovimento", caixaFechado.DataMovimento),
                    Restrictions.Eq("Turno", caixaFechado.Turno)))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1);
            PrecoCombustivel preco = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, consulta, 3);

            if (preco != null)
                return preco;

            // The fallback takes the latest price before that date and shift, ordered by date,
            // then shift, then id, all descending. Example: for day D shift 2 with prices at D
            // shift 1 and D-1 shift 3, the D shift 1 price is returned; with no earlier price at
            // all, the result is null.
            consulta = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Or(
                    Restrictions.And(
                        Restrictions.Eq("DataMovimento", caixaFechado.DataMovimento),
                        Restrictions.Lt("Turno", caixaFechado.Turno)
                        ),
                    Restrictions.Lt("DataMovimento", caixaFechado.DataMovimento)
                    ))
                .AddOrder(new Order("DataMovimento", false))
                .AddOrder(new Order("Turno", false))
                .AddOrder(new Order("Id", false))
                .SetMaxResults(1);
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, consulta, 3);
        }

        /// <summary>
        /// Recupera os combustíveis vigentes (que possuem um bico registrado nas
        /// informações de cada caixa).
        /// </summary>
        /// <returns>Os combustíveis vigentes.</returns>
        public static List<Data.Combustivel> RecuperarCombustiveisVigentes()
        {
            return RecuperarCombustiveisVigentes(null, false);
        }

        /// <summary>
        /// Recupera os combustíveis vigentes (que possuem um bico registrado nas
        /// informações de cada caixa).
        /// </summary>
        /// <returns>Os combustíveis vigentes.</returns>
        public static List<Data.Combustivel> RecuperarCombustiveisVigentes(List<Data.Bico> bicos, bool recuperarDadosCompletos)
        {
            // A null nozzle list loads all nozzles; when that leaves no nozzles, null is returned
            // rather than an empty list.
            if (bicos == null)
                bicos = Bico.RecuperarTodos(false);

            if (Util.IsNullOrEmpty(bicos))
                return null;

            List<Data.Combustivel> combustiveisUtilizados = new List<Data.Combustivel>();
            foreach (Data.Bico bico in bicos)
            {
                // Nozzles without a tank, or whose tank has no fuel, are skipped, and a fuel
                // already collected is not added again.
                if (bico.Tanque == null || bico.Tanque.Combustivel == null || combustiveisUtilizados.Contains(bico.Tanque.Combustivel))
                    continue;
                combustiveisUtilizados.Add(bico.Tanque.Combustivel);
            }

            // Without full data, the fuels come straight from the nozzle graph, ordered by id.
            if (!recuperarDadosCompletos)
                return combustiveisUtilizados.OrderBy(c => c.Id).ToList();

            // With full data, the fuels are read again by id with their type joined.
            // CreateCriteria uses an inner join, so a fuel with no type is left out of this
            // result.
            ICriteria consulta = Sistema.Sessao.CreateCriteria<Data.Combustivel>()
                .Add(Restrictions.In("Id", combustiveisUtilizados.Select(c => c.Id).ToArray()))
                .AddOrder(new Order("Id", true))
                .CreateCriteria("this.Tipo", "Tipo");

            return consulta.List<Data.Combustivel>().ToList();
        }

        /// <summary>
        /// Recupera todos os combustíveis registrados.
        /// </summary>
        /// <returns>Todos os combustíveis registrados.</returns>
        public static List<Data.Combustivel> RecuperarTodos()
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria<Data.Combustivel>();

            return consulta.List<Data.Combustivel>().ToList();
        }

        /// <summary>
        /// Recupera o combustível por ID.
        /// </summary>
        /// <param name="id">O ID do combustível.</param>
        /// <returns>O combustível com ID informado.</returns>
        public static Data.Combustivel RecuperarPorId(int id)
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria<Data.Combustivel>()
                .Add(Restrictions.IdEq(id));

            return consulta.UniqueResult<Data.Combustivel>();
        }

        /// <summary>
        /// Recupera o Tipo de Combustível. Ex.: Gasolina Tipo C.
        /// </summary>
        /// <param name="id">O ID do Tipo de Combustível.</param>
        /// <returns>O Tipo de Combustível com ID informado.</returns>
        public static TipoCombustivel RecuperaTipoCombustivelPorId(int id)
        {
            return DAO.RecuperarUnico<TipoCombustivel>(id);
        }

        public static List<MedicaoFisica> RecuperarMedicoesFisicasPorPeriodoCombustiveis(DateTime dataInicial, DateTime dataFinal, List<Data.Combustivel> combustiveis)
        {
            // The session is cleared first so the list is read fresh from the database rather than
            // from entities already held in the session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria consulta = Sistema.Sessao.CreateCriteria<MedicaoFisica>();
            // Both date bounds are inclusive, and only measurements for the listed fuels are
            // returned.
            consulta
                .Add(Restrictions.Ge("this.DataMovimento", dataInicial))
                .Add(Restrictions.Le("this.DataMovimento", dataFinal))
                .Add(Restrictions.In("this.Combustivel", combustiveis));

            List<MedicaoFisica> listaArquivosAbecsDePara = consulta.List<MedicaoFisica>().ToList();
            return listaArquivosAbecsDePara;
        }

        /// <summary>
        /// Takes the reference date and shift from the last register. With no register, asking for
        /// active tanks gives an empty list. Asking for all tanks still proceeds with
        /// DateTime.MinValue and shift 0, values the overload only uses when the activity filter is
        /// on.
        /// </summary>
        public static List<Tanque> RecuperarTodosTanques(bool apenasTanquesAtivos, bool apenasTanquesQuePermitemControleEstoque, bool limparSessao)
        {
            DateTime dataMovimento = DateTime.MinValue;
            int turnoMovimento = 0;
            if (Sistema.UltimoCaixa == null)
            {
                if (apenasTanquesAtivos)
                    return new List<Tanque>();
            }
            else
            {
                dataMovimento = Sistema.UltimoCaixa.DataMovimento;
                turnoMovimento = Sistema.UltimoCaixa.Turno;
            }
            return RecuperarTodosTanques(apenasTanquesAtivos, apenasTanquesQuePermitemControleEstoque, limparSessao, dataMovimento, turnoMovimento);
        }

        public static List<Tanque> RecuperarTodosTanques(bool apenasTanquesAtivos, bool apenasTanquesQuePermitemControleEstoque, bool limparSessao,
                                                         DateTime dataMovimento, int turnoMovimento)
        {
            if (limparSessao)
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // These CreateCriteria calls are inner joins, so tanks lacking a fuel, a fuel type or
            // a tank type never appear in the result, whatever the flags.
            ICriteria consulta = Sistema.Sessao.CreateCriteria<Tanque>();
            consulta.CreateCriteria("this.Combustivel", "Combustivel");
            consulta.CreateCriteria("this.Combustivel.Tipo", "TipoCombustivel");
            consulta.CreateCriteria("this.Tipo");

            #region Restricao tipos de combustíveis que permitem controle de estoque 
            if (apenasTanquesQuePermitemControleEstoque)
            {
                // Tanks whose fuel type id is 4 are excluded when only stock-controlled tanks are
                // wanted.
                consulta.Add(Restrictions.Not(Restrictions.Eq("TipoCombustivel.Id", 4)));
            }
            #endregion
            if (apenasTanquesAtivos)
            {
                // A tank counts as installed when it has no installation date, was installed on an
                // earlier day, or was installed on the same day in this or an earlier shift.
                // Example: a tank installed on the movement day in shift 2 is active from shift 2
                // onward.
                consulta.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("this.DataInstalacao"))
                    .Add(Restrictions.Lt("this.DataInstalacao", dataMovimento.Date))
                    .Add(Restrictions.And(
                            Restrictions.Eq("this.DataInstalacao", dataMovimento.Date),
                            Restrictions.Le("this.TurnoInstalacao", turnoMovimento))
                            ));
                // A tank counts as not deactivated when it has no deactivation date, a date before
                // the fixed cutoff, a later day, or the same day with a later deactivation shift.
                // Example: deactivation on the movement day in shift 2 keeps the tank active in
                // shift 1 but not in shift 2.
                consulta.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("this.DataDesativacao"))
                    .Add(Restrictions.Lt("this.DataDesativacao", new DateTime(1950, 1, 1)))
                    .Add(Restrictions.Gt("this.DataDesativacao", dataMovimento.Date))
                    .Add(Restrictions.And(
                            Restrictions.Eq("this.DataDesativacao", dataMovimento.Date),
                            Restrictions.Gt("this.TurnoDesativacao", turnoMovimento))
                            ));
            }
            consulta.AddOrder(new Order("this.Id", true));
            return consulta.List<Tanque>().ToList();
        }

        /// <summary>
        /// Warns the user about active, stock-controlled tanks that have no physical measurement in
        /// the recent window. It only shows a message and changes no data.
        /// </summary>
        public static void VerificarExistenciaMedicoesFisicasRecentes()
        {
            /* verifica se todos tanques possuem medicoes recentes (ultimos 3 dias) */
            if (Sistema.UltimoCaixa == null)
                return;

            // The subquery collects tanks measured on or after three days before the last
            // register's date; for movement day D, measurements from D-3 through D count.
            DetachedCriteria subqueryIdTanques = DetachedCriteria.For<MedicaoFisica>()
                .SetProjection(Extensions.SetAlias("this.Tanque.Id"))
                .Add(Restrictions.Ge("this.DataMovimento", Sistema.UltimoCaixa.DataMovimento.AddDays(-3)));

            ICriteria consultaTanquesSemMedicao = Sistema.Sessao.CreateCriteria<Tanque>();
            consultaTanquesSemMedicao.CreateCriteria("this.Combustivel", "Combustivel");
            consultaTanquesSemMedicao.CreateCriteria("this.Combustivel.Tipo", "TipoCombustivel");
            consultaTanquesSemMedicao.Add(Restrictions.Not(Restrictions.Eq("TipoCombustivel.Id", 4)));
            // Unlike RecuperarTodosTanques, a tank installed on the movement day counts only when
            // its installation shift is strictly earlier than the current one, so a tank installed
            // in this shift is not flagged.
            consultaTanquesSemMedicao.Add(Restrictions.Disjunction()
                .Add(Restrictions.IsNull("this.DataInstalacao"))
                .Add(Restrictions.Lt("this.DataInstalacao", Sistema.UltimoCaixa.DataMovimento.Date))
                .Add(Restrictions.And(
                        Restrictions.Eq("this.DataInstalacao", Sistema.UltimoCaixa.DataMovimento.Date),
                        Restrictions.Lt("this.TurnoInstalacao", (int)Sistema.UltimoCaixa.Turno))
                        ));
            consultaTanquesSemMedicao.Add(Restrictions.Disjunction()
                .Add(Restrictions.IsNull("this.DataDesativacao"))
                .Add(Restrictions.Lt("this.DataDesativacao", new DateTime(1950, 1, 1)))
                .Add(Restrictions.Gt("this.DataDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                .Add(Restrictions.And(
                        Restrictions.Eq("this.DataDesativacao", Sistema.UltimoCaixa.DataMovimento.Date),
                        Restrictions.Gt("this.TurnoDesativacao", (int)Sistema.UltimoCaixa.Turno))
                        ));
            // Only tanks whose id is absent from the recent-measurement subquery are kept.
            consultaTanquesSemMedicao.Add(Subqueries.PropertyNotIn("Id", subqueryIdTanques))
                .AddOrder(new Order("Id", true));
            // The session is cleared just before the query runs, so tanks and fuels are read
            // fresh.
            DAO.LimparSessaoAcessoBancoDados();

            List<Tanque> tanquesSemMedicaoFisicaRecenteDefinitivo = consultaTanquesSemMedicao.List<Tanque>().ToList();
            if (!Util.IsNullOrEmpty(tanquesSemMedicaoFisicaRecenteDefinitivo))
            {
                string textoListaTanques = string.Empty;
                foreach (Tanque tanque in tanquesSemMedicaoFisicaRecenteDefinitivo)
                {
                    if (!Util.IsNullOrTrimEmpty(textoListaTanques))
                        textoListaTanques += Environment.NewLine;
                    textoListaTanques += string.Format("Tanque {0} - {1}", tanque.Id, tanque.Combustivel.Descricao);
                }

                // The profile value "s" switches to the stricter wording, which says sales from
                // these tanks are blocked; any other value only asks for the measurement to be
                // entered.
                var solicitarMedicao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SolicitarMedicaoQuandoPossuirTanquesDesatualizados) == "s";

                // The format slots fill in the Portuguese plural or singular endings depending on
                // whether more than one tank is listed, and the tank list is appended after the
                // text.
                if (solicitarMedicao)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        string.Format("ATENÇÃO! O{0} tanque{0} abaixo não possu{1} lançamento de medição física nos últimos 3 dias." + Environment.NewLine +
                                      "O estoque está desatualizado, portanto não será possível fazer vendas de combustíve{2} desse{0} tanque{0} enquanto a medição física não for lançada." +
                                      Environment.NewLine + Environment.NewLine, (tanquesSemMedicaoFisicaRecenteDefinitivo.Count > 1 ? "s" : ""), (tanquesSemMedicaoFisicaRecenteDefinitivo.Count > 1 ? "em" : "i"), (tanquesSemMedicaoFisicaRecenteDefinitivo.Count > 1 ? "is" : "l")) + textoListaTanques,
                        TiposMensagem.Aviso);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        string.Format("ATENÇÃO! O{0} tanque{0} abaixo não possu{1} lançamento de medição física nos últimos 3 dias." + Environment.NewLine +
                                      "Solicite o lançamento da medição física para que o controle de estoque não fique desatualizado." + Environment.NewLine + Environment.NewLine, 
                        (tanquesSemMedicaoFisicaRecenteDefinitivo.Count > 1 ? "s" : ""), (tanquesSemMedicaoFisicaRecenteDefinitivo.Count > 1 ? "em" : "i")) + textoListaTanques,
                        TiposMensagem.Aviso); 
            }
        }

        public static bool VerificarExistenciaMedicaoFisicaRecente(Tanque tanque)
        {
            // Without a last register the check cannot be made, so the tank is treated as
            // measured.
            if (Sistema.UltimoCaixa == null)
                return true;

            ICriteria consulta = Sistema.Sessao.CreateCriteria<MedicaoFisica>()
                .SetProjection(Extensions.SetAlias("this.Id"))
                .Add(Restrictions.Eq("this.Tanque.Id", tanque.Id))
                .Add(Restrictions.Ge("this.DataMovimento", Sistema.UltimoCaixa.DataMovimento.AddDays(-3)))
                .SetMaxResults(1);

            // Fetches at most one measurement id for the tank within the same three-day window. No
            // row gives 0, and therefore false.
            int id = consulta.UniqueResult<int?>() ?? 0;

            return id > 0;
        }

        /// <summary>
        /// Runs once to move the gauge connection settings into the tank-measurement profiles; it
        /// is skipped in the PDA application.
        /// </summary>
        public static void AcertarConfiguracaoPFCBIMedicaoTanques()
        {
            if (CacheDados.ExecutandoAplicativoPDA)
                return;

            // A stored flag of 1 means the move has already run.
            if (Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.PfcbiMedTanquesConfiguradoPorFortuna) == "1")
                return;

            //Se parametro rAcertarConfPFCBIMedicaoTQs == s E enderecoIP esta em branco (apenas sistemas recem-atualizados) e rEnderecoServidorPFCBI existir, então atualiza dados do parametro para novo parametro específico de med Tanques
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AcertarConfiguracaoPFCBIMedicaoTanques) == "s" &&
                (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IPPFCBI)) ||
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IPPFCBI) == "127.0.0.1") &&
                !Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnderecoServidorPFCBIOpcional)))
            {
                string enderecoServidorPFCBIMedTanques = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnderecoServidorPFCBIOpcional);
                string portaPFCBIMedTanques = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaServidorPFCBIOpcional);
                string senhaPFCBIMedTanques = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaServidorPFCBIOpcional);
                // Copies address, port and password from the general server profiles into the
                // tank-measurement ones; the password is copied as stored, without decrypting.
                Perfil.AtualizarValorPerfil(PerfisLogicos.IPPFCBI, 0, enderecoServidorPFCBIMedTanques);
                Perfil.AtualizarValorPerfil(PerfisLogicos.PortaPFCBIOpcional, 0, portaPFCBIMedTanques);
                Perfil.AtualizarValorPerfil(PerfisLogicos.SenhaPFCBIOpcional, 0, senhaPFCBIMedTanques);

                // Recarrega memória do sistema com perfil atualizado
                Perfil.RecarregarConteudoPerfisMemoria();
            }

            // The flag is written whether or not anything was copied, so later calls return at the
            // flag check even when the copy conditions never held.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.PfcbiMedTanquesConfiguradoPorFortuna, "1");
        }

        #region Métodos Internos

        internal static int ObterIdTipoCombustivelAPartirItensVendidos(Iesi.Collections.Generic.ISet<ItemVenda> itensVenda, int idCombustivel)
        {
            // Takes the first sold item for that fuel id. The result is 0 when no such item exists
            // or its fuel has no type.
            ItemVenda itemVenda = itensVenda.FirstOrDefault(iv => iv.Combustivel != null && iv.Combustivel.Id == idCombustivel);

            if (itemVenda == null || itemVenda.Combustivel.Tipo == null)
                return 0;
            else
                return itemVenda.Combustivel.Tipo.Id;
        }

        #endregion Métodos Internos

        public static void RegistrarMedicaoTanquesDuranteTurno()
        {
            // Requires Sistema.UltimoCaixa to be set. Any measurement already stored for the
            // current date and shift blocks a new registration.
            ICriteria consulta = Sistema.Sessao.CreateCriteria<MedicaoFisica>()
                .Add(Restrictions.Eq("DataMovimento", Sistema.UltimoCaixa.DataMovimento))
                .Add(Restrictions.Eq("IdTurno", (int)Sistema.UltimoCaixa.Turno));
            List<MedicaoFisica> medicoesTurno = consulta.List<MedicaoFisica>().ToList();
            if (medicoesTurno.Count > 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("As medições físicas deste turno já foram registradas.", TiposMensagem.Informacao, "Medição Fisica");
                return;
            }

            // Only an OK answer from the measurement dialog continues; any other result leaves the
            // data unchanged.
            var retorno = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques();
            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
            {
                List<MedicaoFisica> medicoes = retorno.Conteudo as List<MedicaoFisica>;
                // Finalization saves and reports the measurements. Tank stock is then recalculated
                // for the current date and shift with the physical-measurement reason, while a
                // status message is shown.
                FinalizarRegistroMedicoesFisicasTurno(Sistema.UltimoCaixa, medicoes);
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recalculando estoque dos tanques");
                EstoqueTanqueCombustivel.RecalcularBaseCalculoEstoqueTanque(Sistema.UltimoCaixa, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, null,
                    TiposMotivoRecalculoEstoqueTanque.MedicaoFisica, false);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Obtém o número de casas decimais do preço de combustível vigente na data informada.
        /// Caso não haja configuração para a data, retorna 2.
        /// </summary>
        public static int NumeroCasasDecimaisPrecoCombustivel(DateTime data)
        {
            // Falls back to 2 decimal places when no configuration exists, when it cannot be
            // parsed, or when no range covers the date.
            List<NumeroCasasDecimaisCombustivel> listaNumCasasDecimaisCombustivel = null;
            try
            {
                listaNumCasasDecimaisCombustivel = GetParamNumeroCasasDecimais();
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.AVISO, "Erro ao verificar o número de casas decimais do preço de combustível:" + Util.GetExceptionDetails(e));
            }

            if (!Util.IsNullOrEmpty(listaNumCasasDecimaisCombustivel))
            {
                foreach (NumeroCasasDecimaisCombustivel numeroCasas in listaNumCasasDecimaisCombustivel)
                {
                    // Ranges are inclusive at both ends and are parsed with DateTime.Parse under
                    // the current culture. When ranges overlap, the first one covering the date
                    // wins.
                    if (data >= DateTime.Parse(numeroCasas.DataInicio) && data <= DateTime.Parse(numeroCasas.DataFim))
                        return numeroCasas.NumCasas;
                }
            }
            return 2;
        }

        /// <summary>
        /// Método chamado quando o caixa for encerrado, caso tiver medições físicas em situação
        /// SituacoesReplicacaoParaPFWin.AguardandoAberturaTurno, irá descartá-las para não causar problema
        /// caso algum evento enviado pelo POS tenha enviado medição física (Evento POSWiFiLimitePagamentosEmDispositivoExcedido)
        /// </summary>
        /// <param name="caixaAnterior"></param>
        internal static void DescartarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(Data.Caixa caixaAnterior)
        {
            // Deletes, in one transaction, every measurement of the given register that is still
            // waiting for shift opening; when none is found, nothing is executed.
            List<MedicaoFisica> medicoes = RecuperarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(caixaAnterior);
            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (MedicaoFisica medicao in medicoes)
                comandos.Add(new ComandoBD(medicao, TipoComandoBD.Excluir));
            if (comandos.Count > 0)
                DAO.ExecutarComandosTransacionados(comandos);
        }

        internal static List<EncerranteTurno> RecuperarMovimentacaoCombustiveisPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // Returns the shift closing records whose movement date lies inside the inclusive
            // range.
            ICriteria consulta = Sistema.Sessao.CreateCriteria<EncerranteTurno>()
                .Add(Restrictions.Ge("DataMovimento", dataInicial))
                .Add(Restrictions.Le("DataMovimento", dataFinal));
            return consulta.List<EncerranteTurno>().ToList();
        }

        public static void SalvarPrecoCombustivel(IList<PrecoCombustivel> listaPrecoCombustivel)
        {
            var comandos = new List<ComandoBD>();

            // A null or empty list returns without touching the database; otherwise every price is
            // saved in one transaction.
            if (Util.IsNullOrEmpty(listaPrecoCombustivel))
                return;

            foreach (var precoCombustivel in listaPrecoCombustivel)
                comandos.Add(new ComandoBD(precoCombustivel, TipoComandoBD.Salvar));

            if (comandos.Count > 0)
                DAO.ExecutarComandosTransacionados(comandos);
        }
    }
}
