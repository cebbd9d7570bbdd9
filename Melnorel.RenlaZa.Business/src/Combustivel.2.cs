/*
 * Records physical tank measurements for a shift, reads tank readings from the PFCBI and answers
 * tank, fuel and price queries, all through the shared NHibernate session in Sistema.Sessao and
 * the current caixa in Sistema.UltimoCaixa. Measurements entered during a shift go from
 * RegistrarMedicaoTanquesDuranteTurno to FinalizarRegistroMedicoesFisicasTurno. That method
 * replaces earlier readings of the same tank and saves the new ones with an opening-shift
 * consultation header in one transactional batch of ComandoBD objects. It then sends an e-mail
 * notice and may print a loss report, comparing against stock read before the batch ran.
 * ObterMedicaoTanquesPFCBI fetches an XML reply over HTTP and maps its readings to registered
 * tanks by automation code. The other queries choose active tanks and fuels by installation and
 * deactivation date and shift, and find the price in force for a date and shift, falling back to
 * the latest earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// The class holds no fields and every member is static, so the only state its methods share is
    /// Sistema.Sessao, Sistema.UltimoCaixa, the profile values read through LeituraPerfis and their
    /// own arguments.
    /// </summary>
    public class Combustivel
    {
        #region métodos de instância estáticos
        /// <summary>
        /// Recupera medicoes fisicas aguardando registro após abertura turno por caixa
        /// </summary>
        /// <param name="caixa"></param>
        /// <returns></returns>
        public static List<MedicaoFisica> RecuperarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(Data.Caixa caixa)
        {
            var criteria = Sistema.Sessao.CreateCriteria<MedicaoFisica>();

            // Joins each MedicaoFisica to its Caixa under the alias "Caixa" so the next
            // restriction can filter by that Caixa's id.
            criteria.CreateCriteria("this.Caixa", "Caixa");

            criteria.Add(Restrictions.Eq("Caixa.Id", caixa.Id));
            // The situation is matched through its numeric property, so the enum value is cast to
            // short to match that property's type; an empty list comes back when nothing matches.
            criteria.Add(Restrictions.Eq("SituacaoReplicacaoParaPFWinNumerica",
                (short)SituacoesReplicacaoParaPFWin.AguardandoAberturaTurno));

            return criteria.List<MedicaoFisica>().ToList();
        }

        /// <summary>
        /// For each measurement that passes the fuel-type filter it queues three commands: a delete
        /// of the earlier reading of the same tank and fuel in that date and shift, an
        /// insert-or-update of the measurement, and an insert-or-update of a matching consultation
        /// item. The consultation header is queued last. Stock is read before the batch runs so
        /// tratarImpressaoRelatorioPerdaEstoquePAFECF can compare old and new volumes. The e-mail
        /// and report steps come after the batch, so an exception from it ends the method before
        /// either runs.
        /// </summary>
        public static void FinalizarRegistroMedicoesFisicasTurno(Data.Caixa caixaAtual, List<MedicaoFisica> medicoes)
        {
            // A null or empty list returns before any query, so no consultation header is created
            // or reused.
            if (Util.IsNullOrEmpty(medicoes))
            {
                return;
            }

            // Reuses the opening-shift header already stored for this date and shift, so repeated
            // registrations in one shift update a single header instead of adding another.
            // SetMaxResults(1) limits the query to one row before UniqueResult reads it.
            ConsultaMedicaoFisica consulta = Sistema.Sessao.CreateCriteria<ConsultaMedicaoFisica>()
                .Add(Restrictions.Eq("DataMovimento", caixaAtual.DataMovimento))
                .Add(Restrictions.Eq("Turno", (int)caixaAtual.Turno))
                .Add(Restrictions.Eq("MedicaoAberturaTurno", true))
                .SetMaxResults(1)
                .UniqueResult<ConsultaMedicaoFisica>();
            if (consulta == null) consulta = new ConsultaMedicaoFisica();

            // The header time comes from the first measurement's DataInclusao; a null value
            // becomes DateTime.MinValue through GetValueOrDefault. The reading end time is set to
            // the same instant.
            consulta.DataHoraConsulta = medicoes[0].DataInclusao.GetValueOrDefault();
            consulta.DataHoraTerminoLeitura = consulta.DataHoraConsulta;
            consulta.DataMovimento = caixaAtual.DataMovimento;
            consulta.NumeroPDV = (int)caixaAtual.NumeroPDV;
            consulta.Turno = (int)caixaAtual.Turno;
            // One electronically read measurement anywhere in the list is enough to mark the whole
            // header as MedidorEletronico.
            consulta.TipoMedicao = verificarSeContemMedicaoLidaMedidorEletronico(medicoes)
                ? TiposMedicaoTanque.MedidorEletronico
                : TiposMedicaoTanque.Fisica;
            consulta.MedicaoAberturaTurno = true;

            // sequenciaItem counts only measurements that pass the fuel-type filter, so with three
            // measurements where the second is filtered out, the items written get 1 and 2.
            int sequenciaItem = 0;
            List<ComandoBD> listaComandos = new List<ComandoBD>();
            foreach (MedicaoFisica medicao in medicoes)
            {
                // Measurements failing this test are neither stored nor given an item, yet they
                // still appear in the e-mail, whose loop runs over the whole list.
                if (medicao.Combustivel.Tipo.Id != 4) // Diferente de Óleo LUBRIFICANTE
                {
                    //Verificar se existe medição anterior (Após PDV Online não deve existir)
                    MedicaoFisica medicaoAnterior = Sistema.Sessao.CreateCriteria<MedicaoFisica>()
                        .Add(Restrictions.Eq("DataMovimento", caixaAtual.DataMovimento))
                        .Add(Restrictions.Eq("IdTurno", (int)caixaAtual.Turno))
                        .Add(Restrictions.Eq("Combustivel.Id", medicao.Combustivel.Id))
                        .Add(Restrictions.Eq("Tanque.Id", medicao.Tanque.Id))
                        .SetMaxResults(1).UniqueResult<MedicaoFisica>();

                    // SetMaxResults(1) fetches at most one earlier reading per tank and fuel. It
                    // is queued for deletion ahead of the new measurement, so the batch replaces
                    // the tank's reading for the shift rather than adding a second one.
                    if (medicaoAnterior != null)
                    {
                        //Excluir medições anteriores para o combustível no referido turno
                        listaComandos.Add(new ComandoBD { Objeto = medicaoAnterior, TipoComando = TipoComandoBD.Excluir });
                    }
                    // The measurement is stamped with the date and shift of caixaAtual and set to
                    // Aguardando rather than AguardandoAberturaTurno.
                    medicao.DataMovimento = caixaAtual.DataMovimento;
                    medicao.IdTurno = (int)caixaAtual.Turno;
                    medicao.SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.Aguardando;

                    listaComandos.Add(new ComandoBD { Objeto = medicao, TipoComando = TipoComandoBD.InserirOuAtualizar });

                    // Searches the header's items for the same tank and fuel. A match is
                    // overwritten in place; otherwise a new item is created and added. If the list
                    // holds two measurements of one tank and fuel, the second finds the item the
                    // first added and overwrites it.
                    ItemConsultaMedicaoFisica itemConsulta = null;
                    bool existeAnterior = false;
                    foreach (ItemConsultaMedicaoFisica itemPesquisa in consulta.Itens)
                    {
                        if (itemPesquisa.Tanque.Id == medicao.Tanque.Id &&
                            itemPesquisa.Combustivel.Id == medicao.Combustivel.Id)
                        {
                            itemConsulta = itemPesquisa;
                            existeAnterior = true;
                            break;
                        }
                    }

                    if (itemConsulta == null) itemConsulta = new ItemConsultaMedicaoFisica();
                    // Sequence numbers are reassigned on every call, so a reused item takes the
                    // position of its measurement in this run, not its stored number.
                    itemConsulta.SequenciaItem = ++sequenciaItem;

                    itemConsulta.CodigoAutomacao = medicao.Tanque.CodigoAutomacao;
                    itemConsulta.DataHoraLeitura = medicao.DataInclusao.GetValueOrDefault();
                    itemConsulta.Tanque = medicao.Tanque;
                    itemConsulta.Combustivel = medicao.Combustivel;

                    // A null Quantidade is stored as volume 0.
                    itemConsulta.Volume = medicao.Quantidade.GetValueOrDefault();
                    itemConsulta.VolumeComplementar = medicao.VolumeComplementar;

                    // The back-reference is set before the item is queued, so the saved item
                    // points to this header.
                    itemConsulta.ConsultaMedicaoFisica = consulta;
                    if (!existeAnterior) consulta.Itens.Add(itemConsulta);

                    listaComandos.Add(new ComandoBD(itemConsulta, TipoComandoBD.InserirOuAtualizar));
                }
            }

            // Adiciona o comando de salvamento da Consulta se ela tiver itens
            if (!Util.IsNullOrEmpty(consulta.Itens))
            {
                // The header is queued after its items. It is not saved at all when no item was
                // written and none was already attached to a reused header.
                listaComandos.Add(new ComandoBD(consulta, TipoComandoBD.InserirOuAtualizar));
            }

            //Salvar o estoque anterior, caso exista quebra/perda
            List<Data.EstoqueTanqueCombustivel> estoquesAntesMedicao = EstoqueTanqueCombustivel.RecuperarEstoqueTanquesCombustiveis();

            // All queued commands run in one transaction through
            // DAO.ExecutarComandosTransacionados. The count check only matters when every
            // measurement was filtered out and no header was queued.
            if (listaComandos.Count > 0)
                DAO.ExecutarComandosTransacionados(listaComandos);

            //Verificar envio de email de medição física
            enviarEmailMedicaoFisica(medicoes);

            //Verificar impressão do relatório automático de perda/quebra
            tratarImpressaoRelatorioPerdaEstoquePAFECF(estoquesAntesMedicao, medicoes);
        }

        /// <summary>
        /// Envia e-mail de aviso de medição física
        /// </summary>
        /// <param name="medicoes"></param>
        private static void enviarEmailMedicaoFisica(List<MedicaoFisica> medicoes)
        {
            // The notice is skipped without any message when e-mail sending is not configured or
            // the pf402 profile holds no destination.
            if (!Sistema.EnvioEmailConfigurado)
            {
                return;
            }

            string emailDestino = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf402);

            if (Util.IsNullOrTrimEmpty(emailDestino))
            {
                return;
            }

            // Every line is laid out for 48 columns: the three banner lines are centred to that
            // width and each separator row is 48 dashes.
            const int QuantidadeCaracteres = 48;
            string msgEmail = string.Empty;

            msgEmail += Util.CentralizarTexto("===========================", QuantidadeCaracteres) + "\n";
            msgEmail += Util.CentralizarTexto("MEDICAO FÍSICA DE TANQUES", QuantidadeCaracteres) + "\n";
            msgEmail += Util.CentralizarTexto("===========================", QuantidadeCaracteres) + "\n";

            msgEmail += "\n";
            // Date and shift are read from the first measurement, which
            // FinalizarRegistroMedicoesFisicasTurno has just stamped with the caixa's values if it
            // passed the fuel-type filter.
            msgEmail += "Data Mov.: " + medicoes[0].DataMovimento.ToString("dd/MM/yyyy") + "     Turno: " + medicoes[0].IdTurno + "\n";
            msgEmail += new string('-', QuantidadeCaracteres) + "\n";

            msgEmail += "TANQUE                        VOLUME MEDIDO (LT)\n";
            msgEmail += new string('-', QuantidadeCaracteres) + "\n";

            foreach (MedicaoFisica medicao in medicoes)
            {
                // Each row is "T", the tank id in two digits, a hyphen, then the description of
                // the tank's fuel through Util.SubstringEx(30) padded to 30. A space follows, then
                // the quantity with three decimals in the current culture, through
                // Util.SubstringEx(13) and right-aligned to 13. For tank 3 holding 1234.5 litres
                // the row starts T03- and ends "     1234.500", 48 characters in all while the id
                // stays below 100.
                msgEmail += string.Format("T{0:00}-{1} {2}", medicao.Tanque.Id,
                    Util.SubstringEx(medicao.Tanque.Combustivel.Descricao, 30).PadRight(30),
                    Util.SubstringEx(medicao.Quantidade.GetValueOrDefault().ToString("0.000"), 13).PadLeft(13)) + "\n";
            }

            // The e-mail task is dated with the first measurement's DataInclusao and tagged with
            // the local terminal number and the MedicaoFisicaTanques purpose.
            EnvioEmail.CriarTarefaEnvioEmail(false, "Medição Física de Tanques", "Aviso de Medição Física de Tanques",
                true, null,
                msgEmail, emailDestino, medicoes[0].DataInclusao.GetValueOrDefault(), Sistema.NumeroTerminal, 0,
                FinalidadesEnvioEmail.MedicaoFisicaTanques);
        }

        /// <summary>
        /// Verifica se ocorreu perda/quebra no período para impressão do relatório gerencial automático PAF-ECF ('PE')
        /// </summary>
        /// <param name="estoquesAntesMedicao">estoques anteriores à medição</param>
        /// <param name="medicoes">medições efetuadas</param>
        private static void tratarImpressaoRelatorioPerdaEstoquePAFECF(List<Data.EstoqueTanqueCombustivel> estoquesAntesMedicao,
            List<MedicaoFisica> medicoes)
        {
            // Loss printing applies only when Sistema.VersaoClientePadraoNacional is set, and
            // needs a stock snapshot to compare against.
            if (!Sistema.VersaoClientePadraoNacional)
            {
                // impressão do controle de perda somente para PAF-ECF .NET
                return;
            }

            if (Util.IsNullOrEmpty(estoquesAntesMedicao))
            {
                return;
            }

            // The width reported by ComunicacaoECF is used below to cut every report line, so no
            // line is longer than the printer allows.
            int colsImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            List<string> msgPerda = new List<string>();

            // output do relatório gerencial PAF-ECF de perdas deve conter o número do tanque e volume perdido no tanque, assim cada tanque desse terá uma linha no documento
            // output do relatório gerencial PAF-ECF de perdas sempre inicia com a frase “PERDA DE COMBUSTÍVEIS”
            // output do relatório gerencial PAF-ECF de perdas por combustível separados por linha
            // o tamanho das linhas jamais pode passar do tamanho máximo de impressão do ECF usado
            foreach (MedicaoFisica medicao in medicoes)
            {
                // Prior stock is matched by both tank id and fuel id. Measurements with no
                // matching stock row add no lines.
                Data.EstoqueTanqueCombustivel estoqueAnterior = estoquesAntesMedicao.FirstOrDefault(e => e.IdTanque == medicao.Tanque.Id && e.IdCombustivel == medicao.Combustivel.Id);

                if (estoqueAnterior != null)
                {
                    // Delta is the measured volume minus the prior stock, rounded to three
                    // decimals; only a negative delta is a loss, so a gain or an exact match
                    // prints nothing. For example, prior 5000 L and measured 4987.25 L gives
                    // -12.75, which the format below writes as 00,012.750 under en-US separators.
                    double delta = Math.Round(medicao.Quantidade.GetValueOrDefault() - estoqueAnterior.Quantidade, 3);

                    if (delta < 0)
                    {
                        // Each loss adds two lines. The first holds the fuel's fiscal item code
                        // from CacheDados and its description. The second is the "#PE:" line with
                        // the two-digit tank id, the absolute lost volume and the description
                        // again. Both are cut to the printer width.
                        msgPerda.Add(Util.SubstringEx(string.Format("{0}-{1}", CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, medicao.Combustivel), medicao.Combustivel.Descricao), colsImpressao));

                        msgPerda.Add(Util.SubstringEx(string.Format("#PE:TQ= {0:00} VOL= {1} {2}", medicao.Tanque.Id, Math.Abs(delta).ToString("00,000.000"), medicao.Combustivel.Descricao), colsImpressao));
                    }
                }
            }

            if (msgPerda.Count > 0)
            {
                // The title comes first and all lines are joined with CRLF. One report is printed
                // under the stock report index from Fiscal; nothing is printed when no tank lost
                // volume.
                string msgPerdaTotal = "PERDA DE COMBUSTÍVEIS" + "\r\n" + string.Join("\r\n", msgPerda);

                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, msgPerdaTotal);
            }

        }

        /// <summary>
        /// Recupera o Tanque Combustivel pelo identificador
        /// </summary>
        /// <param name="idTanque"></param>
        /// <returns></returns>
        public static Tanque RecuperarTanque(int idTanque)
        {
            // Returns null when no tank has that id.
            var tanque = Sistema.Sessao.QueryOver<Tanque>().Where(t => t.Id == idTanque).SingleOrDefault();

            return tanque;
        }

        private static bool verificarSeContemMedicaoLidaMedidorEletronico(List<MedicaoFisica> medicoes)
        {
            // True as soon as any measurement has LidaAtravesMedidorEletronico set; false for an
            // empty list.
            return medicoes.Any(m => m.LidaAtravesMedidorEletronico);
        }

        /// <summary>
        /// Retorna as ultimas consultas da medição de tanques (medida pelo PFCBI) realizadas pelo sistema
        /// </summary>
        /// <param name="quantidade">Quantidade máxima de registros que devem retornar</param>
        /// <returns></returns>
        public static List<ConsultaMedicaoFisica> ObterUltimasConsultas(int quantidade)
        {
            // Newest first: sorted descending by reading end time, with ties broken by
            // consultation time, and limited to quantidade rows.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ConsultaMedicaoFisica>()
                .SetMaxResults(quantidade)
                .AddOrder(new Order("DataHoraTerminoLeitura", false))
                .AddOrder(new Order("DataHoraConsulta", false));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ConsultaMedicaoFisica>(Sistema.Sessao, criteria, 3);
        }

        /// <summary>
        /// Salva a consulta da medição de tanques no banco de dados do PDV
        /// </summary>
        /// <param name="consultaMedicaoTanques"></param>
        public static void SalvarConsultaMedicao(ConsultaMedicaoFisica consultaMedicaoTanques)
        {
            // The header goes first, then each item with its back-reference set. All are Inserir
            // commands rather than InserirOuAtualizar, executed in one transaction.
            List<ComandoBD> lComandos = new List<ComandoBD>();

            lComandos.Add(new ComandoBD { Objeto = consultaMedicaoTanques, TipoComando = TipoComandoBD.Inserir });

            foreach (ItemConsultaMedicaoFisica itemConsulta in consultaMedicaoTanques.Itens)
            {
                itemConsulta.ConsultaMedicaoFisica = consultaMedicaoTanques;
                lComandos.Add(new ComandoBD { Objeto = itemConsulta, TipoComando = TipoComandoBD.Inserir });
            }

            DAO.ExecutarComandosTransacionados(lComandos);
        }

        /// <summary>
        /// Obtém a medição física de tanques pelo PFCBI
        /// </summary>
        /// <param name="tanquesPassiveisMedicao">Lista de tanques que podem ser medidos no atual contexto</param>
        /// <returns></returns>
        public static ConsultaMedicaoFisica ObterMedicaoTanquesPFCBI(List<Tanque> tanquesPassiveisMedicao)
        {
            string msgFalha;
            // Convenience overload: failures are shown to the user in a dialog and the failure
            // text is discarded.
            return Combustivel.ObterMedicaoTanquesPFCBI(tanquesPassiveisMedicao, true, out msgFalha);
        }

        /// <summary>
        /// Obtém a medição física de tanques pelo PFCBI
        /// </summary>
        /// <param name="tanquesPassiveisMedicao">Lista de tanques que podem ser medidos no atual contexto</param>
        /// <returns></returns>
        public static ConsultaMedicaoFisica ObterMedicaoTanquesPFCBI(List<Tanque> tanquesPassiveisMedicao, bool mostrarMsgFalha, out string mensagemFalha)
        {
            // Every failure returns null. mensagemFalha then holds the reason, and when
            // mostrarMsgFalha is set the same reason is shown in a dialog. On success
            // mensagemFalha stays empty. Host, port and password come from pf238, pf239 and pf240.
            mensagemFalha = string.Empty;

            // Informações de conexão
            string ipPFCBI = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf238);
            string porta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf239);

            // Without a host nothing is requested: the error is logged and null returned.
            if (Util.IsNullOrTrimEmpty(ipPFCBI))
            {
                Util.GerarLog(TiposLog.Erro, "Erro ao consultar a medição de tanques no PFCBI: O endereço do PFCBI não foi configurado");
                mensagemFalha = "O endereço do PFCBI não foi configurado.";

                if (mostrarMsgFalha)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar a medição dos tanques." + Environment.NewLine + Environment.NewLine + "Detalhes:" + Environment.NewLine + mensagemFalha);
                }

                return null;
            }
            else
            {
                // The port is appended only when Util.ToInt32 gives a positive number, so a host H
                // with port 8080 becomes H:8080, while a blank or zero port leaves the host alone.
                if (Util.ToInt32(porta) > 0) ipPFCBI += ":" + porta;
            }

            // The stored password goes through Sistema.DescriptografarSenha only when it is not
            // blank; a blank value is passed as it is.
            string senha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf240);
            if (!Util.IsNullOrTrimEmpty(senha))
            {
                senha = Sistema.DescriptografarSenha(senha);
            }

            // Readings always come from medicoes_tanques.xml at the root of the configured host
            // over plain HTTP.
            string urlFinal = "http://" + ipPFCBI + "/medicoes_tanques.xml";
            string saidaRecebidaPFCBI = string.Empty;

            try
            {
                XmlDocument xmlRetorno = new XmlDocument();
                // With XmlResolver set to null, loading resolves no external DTDs or entities.
                xmlRetorno.XmlResolver = null;

                // In development mode an existing local file replaces the HTTP request, so the
                // parsing below can run without contacting the PFCBI.
                if (Sistema.ModoDesenvolvimento && File.Exists(@"C:\medicoes_tanques.xml"))
                {
                    xmlRetorno.Load(@"C:\medicoes_tanques.xml");
                    Util.GerarLog(TiposLog.Informacao, "Dados lidos do arquivo C:\\medicoes_tanques.xml:\\r\\n" + (xmlRetorno.InnerXml ?? "NULO"));
                }
                else
                {
                    using (ExtendedWebClient client = new ExtendedWebClient())
                    {
                        // The timeout in seconds comes from pf248. A value that does not convert
                        // to a positive integer leaves the client's own default, which the log
                        // line below reports.
                        int timeoutSegundos = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf248));
                        if (timeoutSegundos > 0)
                        {
                            client.TimeoutInSeconds = timeoutSegundos;
                        }

                        Util.GerarLog(TiposLog.Informacao,
                            $"Iniciando consulta da medição dos tanques através do PFCBI - time-out configurado: {client.TimeoutInSeconds} segundos");

                        client.UseDefaultCredentials = true;
                        client.Credentials = new NetworkCredential(" ", senha);

                        // The raw reply is logged before parsing, so a malformed reply is recorded
                        // before LoadXml throws into the catch.
                        saidaRecebidaPFCBI = client.DownloadString(urlFinal);
                    
                        Util.GerarLog(TiposLog.Informacao, "Dados recebidos do PFCBI ref. Medição Tanques:" + "\r\n" + (saidaRecebidaPFCBI ?? "NULO"));
                        xmlRetorno.LoadXml(saidaRecebidaPFCBI);
                    }
                }

                // The reply is read by position, with the data in the third top-level node. When
                // there are exactly three nodes and the third is named Exception, its message
                // attribute is rethrown, and the catch reports it like any other failure.
                if (xmlRetorno.ChildNodes.Count == 3 && xmlRetorno.ChildNodes[2].Name == "Exception")
                {
                    throw new Exception(xmlRetorno.ChildNodes[2].Attributes["message"].InnerText);
                }

                ConsultaMedicaoFisica consultaMedicaoFisica = new ConsultaMedicaoFisica();
                
                // The header takes the current time and the date, PDV number and shift of
                // Sistema.UltimoCaixa. The reading end time comes from date_finished. A missing
                // attribute or a null caixa raises an exception that ends in the catch.
                consultaMedicaoFisica.DataHoraConsulta = DateTime.Now;
                consultaMedicaoFisica.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                consultaMedicaoFisica.NumeroPDV = (int)Sistema.UltimoCaixa.NumeroPDV;
                consultaMedicaoFisica.Turno = (int)Sistema.UltimoCaixa.Turno;

                consultaMedicaoFisica.DataHoraTerminoLeitura = Util.ToDateTime(xmlRetorno.ChildNodes[2].Attributes["date_finished"].Value);

                // erro_leitura_online is optional. Only the value 1 (through Util.ToInt32) sets
                // ErroLeituraOnline; a missing attribute leaves the property untouched.
                XmlAttribute atributoBooleanErroLeituraOnline = xmlRetorno.ChildNodes[2].Attributes["erro_leitura_online"];
                if (atributoBooleanErroLeituraOnline != null && Util.ToInt32(atributoBooleanErroLeituraOnline.Value) == 1)
                {
                    consultaMedicaoFisica.ErroLeituraOnline = true;
                }

                int sequenciaItem = 0;
                foreach (object item in xmlRetorno.ChildNodes[2].ChildNodes)
                {
                    XmlElement node = item as XmlElement;

                    ItemConsultaMedicaoFisica itemConsultaMedicaoFisica = new ItemConsultaMedicaoFisica();

                    // The sequence grows before the code is checked, so skipped readings leave
                    // gaps. If the second of three readings has an empty tanque_id or an unknown
                    // tank, the stored items are numbered 1 and 3.
                    itemConsultaMedicaoFisica.SequenciaItem = ++sequenciaItem;

                    itemConsultaMedicaoFisica.CodigoAutomacao = node.Attributes["tanque_id"].Value.ToString();

                    if (!Util.IsNullOrEmpty(itemConsultaMedicaoFisica.CodigoAutomacao))
                    {
                        // Only tanks in tanquesPassiveisMedicao can match; an unmatched code is
                        // logged and the reading dropped. For a match, the fuel comes from the
                        // tank, and volume, complementary volume and reading time come from the
                        // node's attributes.
                        itemConsultaMedicaoFisica.Tanque = encontrarTanquePorCodigoAutomacao(tanquesPassiveisMedicao, itemConsultaMedicaoFisica.CodigoAutomacao);
                        if (itemConsultaMedicaoFisica.Tanque == null)
                        {
                            Util.GerarLog(TiposLog.Informacao, "Não encontrou tanque cadastrado ativo com o código de automação: " + itemConsultaMedicaoFisica.CodigoAutomacao);
                        }
                        else
                        {
                            itemConsultaMedicaoFisica.Combustivel = itemConsultaMedicaoFisica.Tanque.Combustivel;

                            itemConsultaMedicaoFisica.ConsultaMedicaoFisica = consultaMedicaoFisica;
                            itemConsultaMedicaoFisica.Volume = Util.ToDouble(node.Attributes["volume"].Value);
                            itemConsultaMedicaoFisica.VolumeComplementar = Util.ToDouble(node.Attributes["volume_complementar"].Value);
                            itemConsultaMedicaoFisica.DataHoraLeitura = Util.ToDateTime(node.Attributes["data_hora"].Value);

                            consultaMedicaoFisica.Itens.Add(itemConsultaMedicaoFisica);
                        }
                    }
                }

                // The result can have no items when no reading matched a listed tank.
                return consultaMedicaoFisica;
            }
            catch (Exception ex)
            {
                // Any exception in the request, the parsing or the mapping lands here. Its details
                // go to the log and become mensagemFalha.
                Util.GerarLog(TiposLog.Informacao, "Erro ao consultar a medição de tanques no PFCBI: " + Util.GetExceptionDetails(ex));

                Util.GerarLog(TiposLog.Erro,
                    "Erro ao consultar a medição de tanques no PFCBI: " + Util.GetExceptionDetails(ex));

                mensagemFalha = Util.GetExceptionDetails(ex);

                if (mostrarMsgFalha)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar a medição dos tanques." + Environment.NewLine + Environment.NewLine + "Detalhes:" + Environment.NewLine + mensagemFalha);
                }

                return null;
            }
        }

        /// <summary>
        /// Prefers an exact text match on CodigoAutomacao and stops there. Otherwise, when both
        /// codes equal their own Util.ObterApenasNumeros result, they are compared as Util.ToInt32
        /// values, so "07" and "7" match if both convert to 7. Among several such numeric matches
        /// the last in the list is kept, and an exact match found later still wins.
        /// </summary>
        private static Tanque encontrarTanquePorCodigoAutomacao(List<Tanque> tanquesPassiveisMedicao, string codigoAutomacao)
        {
            Data.Tanque tanqueEncontradoComMesmoTexto = null;
            Data.Tanque tanqueEncontradoPorConversao = null;
            foreach (Tanque t in tanquesPassiveisMedicao)
            {
                if (t.CodigoAutomacao == codigoAutomacao)
                {
                    tanqueEncontradoComMesmoTexto = t;
                    break;
                }
                else if (Util.ObterApenasNumeros(t.CodigoAutomacao) == t.CodigoAutomacao)
                {
                    if (Util.ObterApenasNumeros(codigoAutomacao) == codigoAutomacao)
                    {
                        if (Util.ToInt32(t.CodigoAutomacao) == Util.ToInt32(codigoAutomacao))
                        {
                            tanqueEncontradoPorConversao = t;
                        }
                    }
                }
            }

            var tanqueEncontrado = tanqueEncontradoComMesmoTexto ?? tanqueEncontradoPorConversao;

            // Only a found tank with a positive id is checked. It is reloaded through
            // DAO.RecuperarUnico when its fuel or its fuel type is missing or has a non-positive
            // id.
            if (tanqueEncontrado != null && tanqueEncontrado.Id > 0)
            {
                //! Em casos de NHibernate ser Lazy e existir cache daqueles que tenham o código A tornarem se do código B, é mais confiável
                //! consultar o banco de dados quando o retorno da pesquisa não estiver confiável. *NÃO* seria ideal retornar o banco de dados
                //! no caso anterior porque a lista é FILTRADA.
                if (tanqueEncontrado.Combustivel == null || tanqueEncontrado.Combustivel.Id <= 0 || tanqueEncontrado.Combustivel.Tipo == null || tanqueEncontrado.Combustivel.Tipo.Id <= 0)
                {
                    tanqueEncontrado = DAO.RecuperarUnico<Tanque>(tanqueEncontrado.Id);
                }
            }

            // Null when nothing matched.
            return tanqueEncontrado;
        }

        /// <summary>
        /// Recupera os tanques do combustivel informado
        /// </summary>
        /// <param name="combustivel"></param>
        /// <returns></returns>
        public static List<Tanque> RecuperarTanquesCombustivel(Data.Combustivel combustivel)
        {
            // A tank counts as in use for the fuel if its deactivation date is missing, earlier
            // than 2000-01-01, or after the last caixa's movement date. A tank deactivated on that
            // same date still counts while its deactivation shift is later than the current one:
            // deactivated in shift 3 with the caixa in shift 2, it is listed. Sistema.UltimoCaixa
            // must be set.
            var criteria = Sistema.Sessao.CreateCriteria<Tanque>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(
                    Restrictions.Disjunction()
                        .Add(Restrictions.IsNull("DataDesativacao"))
                        .Add(Restrictions.Lt("DataDesativacao", new DateTime(2000, 1, 1)))
                        .Add(Restrictions.Gt("DataDesativacao", Sistema.UltimoCaixa.DataMovimento))
                        .Add(Restrictions.And(
                            Restrictions.Eq("DataDesativacao", Sistema.UltimoCaixa.DataMovimento),
                            Restrictions.Gt("TurnoDesativacao", (int)Sistema.UltimoCaixa.Turno))));

            return criteria.List<Tanque>().ToList();
        }

        /// <summary>
        /// Recupera o preço do combustivel informado
        /// </summary>
        /// <param name="combustivel"></param>
        /// <param name="dataMovimento"></param>
        /// <param name="turno"></param>
        /// <returns></returns>
        public static PrecoCombustivel RecuperarPrecoCombustivel(Data.Combustivel combustivel, DateTime dataMovimento, int turno)
        {
            // Exact match on fuel, date and shift; the shift is cast to short to match the mapped
            // property.
            var criteria = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Eq("DataMovimento", dataMovimento))
                .Add(Restrictions.Eq("Turno", (short)turno));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, criteria);
        }

        /// <summary>
        /// Recupera o último preço do combustivel informado, até da data e turno informados
        /// </summary>
        /// <param name="combustivel"></param>
        /// <param name="dataMovimento"></param>
        /// <param name="turno"></param>
        /// <returns></returns>
        public static PrecoCombustivel RecuperarPrecoCombustivelPorDataTurnoIgualOuAnterior(Data.Combustivel combustivel, DateTime dataMovimento, int turno)
        {
            var criteria = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Le("DataMovimento", dataMovimento));

            // A shift of zero or less searches every shift up to the given date; a positive shift
            // limits only the given date by that shift number, while earlier dates keep every shift.
            if (turno > 0)
            {
                criteria.Add(Restrictions.Or(
                    Restrictions.Lt("DataMovimento", dataMovimento),
                    Restrictions.And(
                        Restrictions.Eq("DataMovimento", dataMovimento),
                        Restrictions.Le("Turno", (short)turno))));
            }

            // Sorting by date, then shift, both descending, and keeping one row gives the latest
            // qualifying price. With prices on day 9 shift 3 and day 10 shifts 1 and 2, asking for
            // day 10 shift 1 returns day 10 shift 1, and asking for day 10 shift 0 returns day 10
            // shift 2.
            criteria
                .AddOrder(Order.Desc("DataMovimento"))
                .AddOrder(Order.Desc("Turno"))
                .SetMaxResults(1);

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, criteria);
        }

        /// <summary>
        /// Recupera os últimos preços dos combustiveis vigentes
        /// </summary>
        /// <returns></returns>
        public static IList<PrecoCombustivel> RecuperarPrecoVigente()
        {
            // Returns an empty list, never null, when no fuel is in use. Otherwise it holds one
            // entry per fuel in ascending fuel id, and an entry is null when that fuel has no
            // price up to the current shift.
            IList<PrecoCombustivel> listaRetorno = new List<PrecoCombustivel>();

            IList<Data.Combustivel> combustiveisVigentes = Combustivel.RecuperarCombustiveisVigentes();

            if (Util.IsNullOrEmpty(combustiveisVigentes))
            {
                return listaRetorno;
            }

            foreach (Data.Combustivel c in combustiveisVigentes)
            {
                listaRetorno.Add(Combustivel.RecuperarPrecoVigente(c));
            }

            return listaRetorno;
        }

        /// <summary>
        /// Recupera o último preco do combustivel informado até/antes da data e turno atual
        /// </summary>
        /// <param name="combustivel"></param>
        /// <returns></returns>
        public static PrecoCombustivel RecuperarPrecoVigente(Data.Combustivel combustivel)
        {
            return Combustivel.RecuperarPrecoVigente(combustivel, false);
        }

        /// <summary>
        /// Recupera o último preco do combustivel informado até/antes da data e turno atual
        /// </summary>
        /// <param name="combustivel"></param>
        /// <returns></returns>
        public static PrecoCombustivel RecuperarPrecoVigente(Data.Combustivel combustivel, bool utilizarPDVResponsavelFechamento)
        {
            // Without a current caixa there is no date and shift to search from, so null is
            // returned.
            if (Sistema.UltimoCaixa == null)
            {
                return null;
            }

            Data.Caixa caixaVigente;

            // With utilizarPDVResponsavelFechamento set, date and shift come from the caixa
            // returned by PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes, falling
            // back to Sistema.UltimoCaixa when that call returns null.
            if (!utilizarPDVResponsavelFechamento)
            {
                caixaVigente = Sistema.UltimoCaixa;
            }
            else
            {
                caixaVigente = PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(false, true);

                if (caixaVigente == null)
                {
                    caixaVigente = Sistema.UltimoCaixa;
                }
            }

            // First pass: a price stored for exactly this date and shift. Ascending Id picks the
            // earliest one stored when several exist.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.And(
                Restrictions.Eq("DataMovimento", caixaVigente.DataMovimento),
                Restrictions.Eq("Turno", caixaVigente.Turno)))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1);

            PrecoCombustivel preco = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, criteria);

            if (preco != null)
            {
                return preco;
            }

            // Second pass, reached only when the first finds nothing: any earlier shift of the
            // same day or any earlier day, ordered by newest date, then highest shift, then
            // highest Id. For a caixa on day 10 shift 2 with prices on day 10 shift 1 and day 9
            // shift 3, the day 10 shift 1 price wins. The result is null when neither pass finds a
            // row.
            criteria = Sistema.Sessao.CreateCriteria<PrecoCombustivel>()
                .Add(Restrictions.Eq("Combustivel", combustivel))
                .Add(Restrictions.Or(
                Restrictions.And(
                Restrictions.Eq("DataMovimento", caixaVigente.DataMovimento),
                Restrictions.Lt("Turno", caixaVigente.Turno)),
                Restrictions.Lt("DataMovimento", caixaVigente.DataMovimento)))
                .AddOrder(new Order("DataMovimento", false))
                .AddOrder(new Order("Turno", false))
                .AddOrder(new Order("Id", false))
                .SetMaxResults(1);

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<PrecoCombustivel>(Sistema.Sessao, criteria);
        }

        /// <summary>
        /// Recupera os combustiveis vigentes
        /// </summary>
        /// <returns></returns>
        public static List<Data.Combustivel> RecuperarCombustiveisVigentes()
        {
            return RecuperarCombustiveisVigentes(null, false);
        }

        /// <summary>
        /// Recupera os combustiveis vigentes
        /// </summary>
        /// <param name="recuperarDadosCompletos">se falso, retorna os combustíveis obtidos dos tanques dos bicos, sem nova consulta ao banco de dados</param>
        /// <returns></returns>
        public static List<Data.Combustivel> RecuperarCombustiveisVigentes(List<Data.Bico> bicos, bool recuperarDadosCompletos)
        {
            // A null bicos argument loads every Bico through Bico.RecuperarTodos(false). If the
            // result is null or empty, the method returns null rather than an empty list.
            if (bicos == null)
            {
                bicos = Bico.RecuperarTodos(false);
            }

            if (Util.IsNullOrEmpty(bicos))
            {
                return null;
            }

            List<Data.Combustivel> results = new List<Data.Combustivel>();

            foreach (Data.Bico bico in bicos)
            {
                // Fuels are gathered from each Bico's tank, skipping Bico records without a tank
                // or fuel; List.Contains drops repeats using the fuel entity's equality.
                if (bico.Tanque != null && bico.Tanque.Combustivel != null && !results.Contains(bico.Tanque.Combustivel))
                {
                    results.Add(bico.Tanque.Combustivel);
                }
            }

            // The quick path returns those same fuel objects, sorted by ascending id, with no
            // further query.
            if (!recuperarDadosCompletos)
            {
                return results.OrderBy(c => c.Id).ToList();
            }

            // The full path reloads the gathered ids in one query ordered by id and joins each
            // fuel's Tipo. NHibernate's CreateCriteria joins are inner by default, so a fuel
            // without a Tipo is left out here.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Combustivel>()
                .Add(Restrictions.In("Id", results.Select(c => c.Id).ToArray()))
                .AddOrder(new Order("Id", true))
                .CreateCriteria("this.Tipo", "Tipo");

            return criteria.List<Data.Combustivel>().ToList();
        }

        /// <summary>
        /// Recupera todos os combustiveis
        /// </summary>
        /// <returns></returns>
        public static List<Data.Combustivel> RecuperarTodos()
        {
            // Every fuel, with no filter and no ordering.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Combustivel>();
            return criteria.List<Data.Combustivel>().ToList();
        }

        /// <summary>
        /// Recupera o combustivel específico, conforme o identificador passado
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static Data.Combustivel RecuperarPorId(int id)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.Combustivel>();
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));

            // Null when no fuel has that id.
            return criteria.UniqueResult<Data.Combustivel>();
        }

        /// <summary>
        /// Recupera as medicoes fisicas de acordo com o periodo inicial e final e a lista dos combustiveis informado
        /// </summary>
        /// <param name="dataInicial"></param>
        /// <param name="dataFinal"></param>
        /// <param name="combustiveis"></param>
        /// <returns></returns>
        public static List<MedicaoFisica> RecuperarMedicoesFisicasPorPeriodoCombustiveis(DateTime dataInicial,
            DateTime dataFinal, List<Data.Combustivel> combustiveis)
        {
            // The session is passed to DAO.LimparSessaoAcessoBancoDados before the query. Both
            // period bounds are inclusive on DataMovimento, and only measurements of the listed
            // fuels are returned.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<MedicaoFisica>();
            criteria.Add(Restrictions.Ge("this.DataMovimento", dataInicial))
                .Add(Restrictions.Le("this.DataMovimento", dataFinal))
                .Add(Restrictions.In("this.Combustivel", combustiveis));

            return criteria.List<MedicaoFisica>().ToList();
        }

        /// <summary>
        /// Caso apenasTanquesAtivos, Verifica anteriormente se os tanques eram ativos com base no último caixa unicamente.
        /// </summary>
        public static List<Data.Tanque> RecuperarTodosTanques(bool apenasTanquesAtivos, bool apenasTanquesQuePermitemControleEstoque, bool limparSessao)
        {
            // The defaults only matter when apenasTanquesAtivos is false, because date and shift
            // are used solely by the active filter. With no caixa and that flag set, an empty list
            // is returned without a query.
            DateTime dataMovimentoDefault = DateTime.MinValue;
            int turnoDefault = 0;

            if (Sistema.UltimoCaixa == null)
            {
                //! Sem caixa não há como verificar os tanques ativos: retornar lista vazia.
                if (apenasTanquesAtivos)
                {
                    return new List<Data.Tanque>();
                }
            }
            else
            {
                dataMovimentoDefault = Sistema.UltimoCaixa.DataMovimento;
                turnoDefault = Sistema.UltimoCaixa.Turno;
            }

            return RecuperarTodosTanques(apenasTanquesAtivos, apenasTanquesQuePermitemControleEstoque, limparSessao, dataMovimentoDefault, turnoDefault);
        }

        public static List<Data.Tanque> RecuperarTodosTanques(bool apenasTanquesAtivos, bool apenasTanquesQuePermitemControleEstoque, bool limparSessao, DateTime dataMovimento, int turnoMovimento)
        {
            if (limparSessao)
            {
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            }

            // Tanks are joined to their fuel, the fuel's type and the tank's Tipo with
            // NHibernate's default inner joins, so a tank missing any of them never appears.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Tanque>();
            criteria.CreateCriteria("this.Combustivel", "Combustivel");
            criteria.CreateCriteria("this.Combustivel.Tipo", "TipoCombustivel");

            criteria.CreateCriteria("this.Tipo");

            if (apenasTanquesQuePermitemControleEstoque)
            {
                // Stock-control mode drops tanks whose fuel type is
                // TiposCombustivel.OleoLubrificante.
                criteria.Add(Restrictions.Not(Restrictions.Eq("TipoCombustivel.Id", (int)TiposCombustivel.OleoLubrificante)));
            }

            // A tank installed in the current shift counts, because TurnoInstalacao only needs to
            // be at most turnoMovimento. A tank deactivated in the current shift does not, because
            // TurnoDesativacao must be greater. For day D shift 2, a tank installed on D shift 2
            // and deactivated on D shift 3 is returned.
            if (apenasTanquesAtivos)
            {
                //(DataInstalacao == NULL) OR (DataInstalacao < data atual) OR ((DataInstalacao = data atual) AND (TurnoInstalacao <= turno atual))
                criteria.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("this.DataInstalacao"))
                    .Add(Restrictions.Lt("this.DataInstalacao", dataMovimento.Date))
                    .Add(Restrictions.And(
                        Restrictions.Eq("this.DataInstalacao", dataMovimento.Date),
                        Restrictions.Le("this.TurnoInstalacao", turnoMovimento)
                    )));

                //(DataDesativacao == NULL) OR (DataDesativacao < 01/01/1950) OR (DataDesativacao > data atual) OR ((DataDesativacao == data atual) AND (TurnoDesativacao > turno atual))
                criteria.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("this.DataDesativacao"))
                    .Add(Restrictions.Lt("this.DataDesativacao", new DateTime(1950, 1, 1)))
                    .Add(Restrictions.Gt("this.DataDesativacao", dataMovimento.Date))
                    .Add(Restrictions.And(
                        Restrictions.Eq("this.DataDesativacao", dataMovimento.Date),
                        Restrictions.Gt("this.TurnoDesativacao", turnoMovimento)
                    )));
            }

            // Results are in ascending tank id.
            criteria.AddOrder(new Order("this.Id", true));

            return criteria.List<Data.Tanque>().ToList();
        }

        /// <summary>
        /// Verifica se existem tanques de combustíveis ativos que NÃO POSSUEM medição física nos últimos 3 dias.
        /// Neste caso, avisa o operador para solicitar lançamento manual da medição na EXPERT, caso o perfil esteja configurado
        /// para impedir a venda de combustível a partir de estoque neste caso
        /// </summary>
        public static void VerificarExistenciaMedicoesFisicasRecentes()
        {
            // Nothing is checked without a current caixa.
            if (Sistema.UltimoCaixa == null)
            {
                return;
            }

            // The subquery lists tank ids with any measurement dated from three days before the
            // caixa's movement date onward; for movement date day 10 that is day 7 onward,
            // inclusive.
            DetachedCriteria subQueryMedicoesRecentes = DetachedCriteria.For<MedicaoFisica>()
                .SetProjection(Data.Extensions.SetAlias("this.Tanque.Id"))
                .Add(Restrictions.Ge("this.DataMovimento", Sistema.UltimoCaixa.DataMovimento.AddDays(-3)));

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Tanque>();
            criteria.CreateCriteria("this.Combustivel", "Combustivel");
            criteria.CreateCriteria("this.Combustivel.Tipo", "TipoCombustivel");

            // The lubricant exclusion and deactivation rule match RecuperarTodosTanques, but
            // installation uses a strict shift comparison, so a tank installed during the current
            // shift is not reported.
            criteria.Add(Restrictions.Not(Restrictions.Eq("TipoCombustivel.Id", (int)TiposCombustivel.OleoLubrificante)));

            //(DataInstalacao == NULL) OR (DataInstalacao < data atual) OR ((DataInstalacao = data atual) AND (TurnoInstalacao < turno atual))
            criteria.Add(Restrictions.Disjunction()
                .Add(Restrictions.IsNull("this.DataInstalacao"))
                .Add(Restrictions.Lt("this.DataInstalacao", Sistema.UltimoCaixa.DataMovimento.Date))
                .Add(Restrictions.And(
                    Restrictions.Eq("this.DataInstalacao", Sistema.UltimoCaixa.DataMovimento.Date),
                    Restrictions.Lt("this.TurnoInstalacao", (int) Sistema.UltimoCaixa.Turno)
                )));

            //(DataDesativacao == NULL) OR (DataDesativacao < 01/01/1950) OR (DataDesativacao > data atual) OR ((DataDesativacao == data atual) AND (TurnoDesativacao > turno atual))
            criteria.Add(Restrictions.Disjunction()
                .Add(Restrictions.IsNull("this.DataDesativacao"))
                .Add(Restrictions.Lt("this.DataDesativacao", new DateTime(1950, 1, 1)))
                .Add(Restrictions.Gt("this.DataDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                .Add(Restrictions.And(
                    Restrictions.Eq("this.DataDesativacao", Sistema.UltimoCaixa.DataMovimento.Date),
                    Restrictions.Gt("this.TurnoDesativacao", (int)Sistema.UltimoCaixa.Turno)
                )));

            // Keeps only active tanks whose id is absent from the recent-measurement subquery.
            criteria.Add(Subqueries.PropertyNotIn("Id", subQueryMedicoesRecentes));
            criteria.AddOrder(new Order("Id", true));

            DAO.LimparSessaoAcessoBancoDados();

            List<Data.Tanque> tanquesCombustiveisSemMedicaoRecente = criteria.List<Data.Tanque>().ToList();

            // Nothing is shown when every active tank has a recent measurement. Otherwise one
            // alert lists each tank as "Tanque id - fuel description" on its own line.
            if (!Util.IsNullOrEmpty(tanquesCombustiveisSemMedicaoRecente))
            {
                //Informa quais tanques estão sem medição
                string detalhes = string.Empty;
                foreach (Data.Tanque ct in tanquesCombustiveisSemMedicaoRecente)
                {
                    if (!Util.IsNullOrTrimEmpty(detalhes)) detalhes += "\r\n";
                    detalhes += String.Format("Tanque {0} - {1}", ct.Id, ct.Combustivel.Descricao);
                }

                //Verificar se as operações de saída de combustível devem ser bloqueadas
                string permiteVendaSemMedicao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf175);

                // A pf175 value of "s" selects the text saying fuel sales from those tanks are
                // unavailable; any other value selects the plain request to record the
                // measurement. Either way this method only shows the alert. The format arguments
                // switch the Portuguese wording between singular and plural by tank count.
                if (permiteVendaSemMedicao == "s")
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        String.Format(
                            "ATENÇÃO! O{0} tanque{0} abaixo não possu{1} lançamento de medição física nos últimos 3 dias." + Environment.NewLine +
                            "O estoque está desatualizado, portanto não será possível fazer vendas de combustíve{2} desse{0} tanque{0} enquanto a medição física não for lançada." + Environment.NewLine + Environment.NewLine,
                            tanquesCombustiveisSemMedicaoRecente.Count > 1 ? "s" : "",
                            tanquesCombustiveisSemMedicaoRecente.Count > 1 ? "em" : "i",
                            tanquesCombustiveisSemMedicaoRecente.Count > 1 ? "is" : "l") + detalhes,
                        TiposMensagem.Alerta);
                }
                else
                {
                    //Avisa operador sobre a necessidade de lançar as medições físicas para controle de estoque
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        String.Format(
                            "ATENÇÃO! O{0} tanque{0} abaixo não possu{1} lançamento de medição física nos últimos 3 dias." + Environment.NewLine +
                            "Solicite o lançamento da medição física para que o controle de estoque não fique desatualizado." + Environment.NewLine + Environment.NewLine,
                            tanquesCombustiveisSemMedicaoRecente.Count > 1 ? "s" : "",
                            tanquesCombustiveisSemMedicaoRecente.Count > 1 ? "em" : "i") + detalhes,
                        TiposMensagem.Alerta);
                }
            }
        }

        /// <summary>
        /// Verifica se o tanque possui medição no período de 3 dias.
        /// </summary>
        /// <param name="tanque"></param>
        /// <returns></returns>
        public static bool VerificarExistenciaMedicaoFisicaRecente(Data.Tanque tanque)
        {
            if (Sistema.UltimoCaixa == null)
            {
                // Without a current caixa the tank is treated as recently measured.
                return true;
            }

            // Projects only the measurement id and fetches at most one row. No row gives null,
            // which GetValueOrDefault turns into 0 and so false. The window is the same three days
            // back from the caixa's movement date as in
            // VerificarExistenciaMedicoesFisicasRecentes.
            return Sistema.Sessao.CreateCriteria<MedicaoFisica>()
                .SetProjection(Data.Extensions.SetAlias("this.Id"))
                .Add(Restrictions.Eq("this.Tanque.Id", tanque.Id))
                .Add(Restrictions.Ge("this.DataMovimento", Sistema.UltimoCaixa.DataMovimento.AddDays(-3)))
                .SetMaxResults(1)
                .UniqueResult<int?>().GetValueOrDefault() > 0;
        }

        public static void AcertarConfiguracaoPFCBIMedicaoTanques()
        {
            // The whole step is skipped in the PDA application, and also once
            // FlagReplicacaoPFCBIMedicaoTanquesParaPDVs reads "1".
            if (CacheDados.ExecutandoAplicativoPDA) return;

            if (Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.FlagReplicacaoPFCBIMedicaoTanquesParaPDVs) == "1")
            {
                return;
            }

            // When pf188 is "s" and pf238 is blank or holds the loopback value compared here,
            // pf48, pf49 and pf50 are copied into pf238, pf239 and pf240. The in-memory profiles
            // are then reloaded so later reads see the new values. Nothing is copied when pf48 is
            // blank.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf188) == "s")
            {
                //Se o IP do PFCBI não está configurado ou está como 127.0.0.1, realiza a migração para os novos perfis
                if (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf238)) || LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf238) == "127.0.0.1")
                {
                    if (!Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf48)))
                    {
                        string ip = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf48);
                        string porta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf49);
                        string senha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.pf50);

                        Perfil.AtualizarValorPerfil(PerfisLogicos.pf238, 0, ip);
                        Perfil.AtualizarValorPerfil(PerfisLogicos.pf239, 0, porta);
                        Perfil.AtualizarValorPerfil(PerfisLogicos.pf240, 0, senha);
                        Perfil.RecarregarConteudoPerfisMemoria();
                    }
                }
            }

            // The flag is written whatever happened above, so the copy is not attempted again once
            // the flag is stored, even if nothing was migrated.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.FlagReplicacaoPFCBIMedicaoTanquesParaPDVs, "1");
        }

        /// <summary>
        /// Obtém o IdTipoCombustivel a partir dos itens vendidos; caso não encontre, retorna 0
        /// </summary>
        /// <param name="itensVenda"></param>
        /// <param name="idCombustivel"></param>
        /// <returns></returns>
        internal static int ObterIdTipoCombustivelAPartirItensVendidos(Iesi.Collections.Generic.ISet<ItemVenda> itensVenda, int idCombustivel)
        {
            // The first sold item with the given fuel id, in the set's iteration order, decides. 0
            // is returned when there is none or its fuel has no Tipo.
            ItemVenda itenVendidoCombustivel = itensVenda.FirstOrDefault(iv => iv.Combustivel != null && iv.Combustivel.Id == idCombustivel);

            if (itenVendidoCombustivel == null || itenVendidoCombustivel.Combustivel.Tipo == null)
            {
                return 0;
            }

            return itenVendidoCombustivel.Combustivel.Tipo.Id;
        }

        /// <summary>
        /// Este método verifica se há medições físicas para o turno. Se houver, avisa o operador de que já foram registradas.
        /// Caso contrário, inicia o processo de registro das medições físicas dos tanques.
        /// </summary>
        public static void RegistrarMedicaoTanquesDuranteTurno()
        {
            // Verifica se alguma medição física já foi feita durante este turno
            if (Sistema.Sessao.CreateCriteria<MedicaoFisica>()
                    .Add(Restrictions.Eq("DataMovimento", Sistema.UltimoCaixa.DataMovimento))
                    .Add(Restrictions.Eq("IdTurno", (int)Sistema.UltimoCaixa.Turno))
                    .List<MedicaoFisica>().ToList().Count > 0)
            {
                // Se um ou mais tanques já foram medidos durante o turno, avisa ao usuário
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("As medições físicas deste turno já foram registradas.",
                    TiposMensagem.Informacao, "Medição Fisica");
                return;
            }

            // Reached only when no measurement exists yet for the current date and shift. The
            // check above reads Sistema.UltimoCaixa directly, so a current caixa is required.
            RetornoComunicacaoUsuario resultMedicaoFisica = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques();
            if (resultMedicaoFisica.Resultado == TiposRetornoComunicacaoUsuario.Ok)
            {
                // The dialog's content is read as a list of MedicaoFisica. If it is not one, the
                // list is null: FinalizarRegistroMedicoesFisicasTurno returns at once, while the
                // stock recalculation below still runs.
                List<MedicaoFisica> lMedicoes = resultMedicaoFisica.Conteudo as List<MedicaoFisica>;

                // Salva as medições, registrando os estoques de combustíveis
                FinalizarRegistroMedicoesFisicasTurno(Sistema.UltimoCaixa, lMedicoes);

                // Recalcula o estoque dos combustíveis
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recalculando estoque dos tanques");

                // The recalculation runs after the save, for the caixa's own date and shift, with
                // motive NaoDefinido. The status message is shown before it and hidden after.
                EstoqueTanqueCombustivel.RecalcularBaseCalculoEstoqueTanque(Sistema.UltimoCaixa, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, null, TiposMotivoRecalculoEstoqueTanque.NaoDefinido, false);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        internal static void DescartarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(Data.Caixa caixaAnterior)
        {
            // Deletes, in one transaction, every measurement of caixaAnterior still waiting for
            // the shift opening; no transaction runs when there are none.
            List<MedicaoFisica> medicoesAguardandoReplicacao = Combustivel.RecuperarMedicoesFisicasAguardandoAberturaTurnoParaReplicacao(caixaAnterior);

            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (var medicao in medicoesAguardandoReplicacao)
            {
                comandos.Add(new ComandoBD(medicao, TipoComandoBD.Excluir));
            }

            if (comandos.Count > 0)
            {
                DAO.ExecutarComandosTransacionados(comandos);
            }
        }

        internal static List<EncerranteTurno> RecuperarMovimentacaoCombustiveisPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // Both date bounds are inclusive and no ordering is applied.
            return Sistema.Sessao.CreateCriteria<EncerranteTurno>()
                .Add(Restrictions.Ge("DataMovimento", dataInicial))
                .Add(Restrictions.Le("DataMovimento", dataFinal)).List<EncerranteTurno>().ToList();
        }

        public static void SalvarPrecoCombustivel(IList<PrecoCombustivel> listaPrecoCombustivel)
        {
            // Null or empty input returns with no database access. Otherwise each price is
            // inserted or updated, all in one transaction.
            List<ComandoBD> lComandos = new List<ComandoBD>();

            if (Util.IsNullOrEmpty(listaPrecoCombustivel))
            {
                return;
            }

            foreach (PrecoCombustivel p in listaPrecoCombustivel)
            {
                lComandos.Add(new ComandoBD(p, TipoComandoBD.InserirOuAtualizar));
            }

            if (lComandos.Count > 0)
                DAO.ExecutarComandosTransacionados(lComandos);
        }

        #endregion

    }
}
