/*
 * The till's other functions that call an outside server (postal-code and CNPJ lookups, e-mail, the
 * pump-automation server), run as their screens run them against the server's stand-in in stubs/.
 */
using System;
using System.IO;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// Every test body runs inside PostoTeste.NoPrograma; the three tests that start a local server
    /// start it before their try block and stop it in the finally, together with any profile entry
    /// they set, so a failing assertion still frees the port and leaves the profile as it was.
    /// </summary>
    public class ServicosTillTestes
    {
        /// <summary>
        /// A stand-in's data folder with the files given (name, content).
        /// </summary>
        static string PastaDados(string nome, params (string Arquivo, string Conteudo)[] arquivos)
        {
            // The folder name is fixed for each caller, so reruns reuse the same folder:
            // CreateDirectory does nothing when it exists, WriteAllText overwrites each listed
            // file, and files left by earlier runs that are not listed stay in place.
            string pasta = Path.Combine(Path.GetTempPath(), "t26_" + nome);
            Directory.CreateDirectory(pasta);
            foreach (var arquivo in arquivos)
                File.WriteAllText(Path.Combine(pasta, arquivo.Arquivo), arquivo.Conteudo);
            return pasta;
        }

        /// <summary>
        /// The walk-in customer's screen (014 IdentificacaoClienteAvulso.ConsultarCep): the CEP typed is looked up
        /// with the credentials of the remote parameter User_BELTAROGetCep and its address and city fill the fields.
        /// </summary>
        [Fact]
        public void CepConsultadoPreencheEnderecoECidade() => PostoTeste.NoPrograma(() =>
        {
            // The remote-administration server gets one JSON file named after the parameter; its
            // Usuario and Senha pair matches the single usuarios.cfg line given to the CEP server
            // below, and its Url is that server's base address.
            var administracao = new ServicoAdministracaoRemota.ServidorAdministracaoRemota("http://localhost:8215/", PastaDados("administracao",
                ("User_BELTAROGetCep.json", "{\"Nome\":\"posto\",\"Usuario\":\"posto\",\"Senha\":\"senha-cep\",\"Email\":\"posto@teste.com.br\",\"Url\":\"http://localhost:8212/apicep/\"}")));
            // Each ceps.cfg line maps a CEP to semicolon-separated fields; the asserts below read
            // the second as Logradourooficial, the third as Bairro and the last, 3550308, as the
            // IBGE code.
            var servidor = new ServicoApiCep.ServidorApiCep("http://localhost:8212/apicep/", PastaDados("apicep",
                ("usuarios.cfg", "posto=senha-cep\n"), ("ceps.cfg", "01001000=Praça;da Sé;Sé;São Paulo;SP;3550308\n")));
            administracao.Iniciar();
            servidor.Iniciar();
            try
            {
                // Entrar yields null for a successful login, which the assertion requires before
                // any lookup is made.
                var posto = new PostoTeste("t26_apicep");
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                // Set after login and removed in the finally, so only this test sees the
                // remote-administration address.
                Configuracao.IniProfile.SetValue("RENLAZA", "UrlAdministracaoRemota", "http://localhost:8215/");
                // Country 1058 and city 3550308 are stored because the city check below finds the
                // city by its IBGE-derived Codigo and UF, and asserts the stored Nome rather than
                // the server's text.
                var pais = new Pais { Id = 1058, Nome = "BRASIL" };
                Melnorel.RenlaZa.Business.DAO.Salvar(pais);
                Melnorel.RenlaZa.Business.DAO.Salvar(new Cidade { Id = 3550308, Codigo = 50308, Nome = "SAO PAULO", UF = "SP", Pais = pais });

                Data.ApiCep_Json_Classes.ApiCepResponse resposta = Melnorel.RenlaZa.Business.ApiCep.ConsultarCep("01001000");

                // The null-conditional makes a null response fail as an unequal status instead of
                // a NullReferenceException; the lines after it rely on resposta being non-null.
                Assert.Equal(System.Net.HttpStatusCode.OK, resposta?.Status);
                Assert.Equal("da Sé", resposta.BeltaroCep.Logradourooficial);
                Assert.Equal("Sé", resposta.BeltaroCep.Bairro);
                // Substring(2) drops the first two digits of the seven-digit code: "3550308"
                // becomes "50308", ToInt32 gives 50308, and with UF "SP" that finds the Cidade
                // saved above, whose Nome "SAO PAULO" differs from the server's "São Paulo".
                Assert.Equal("SAO PAULO", CidadePais.RecuperarCidadePorCodigoIBGE(Util.ToInt32(resposta.BeltaroCep.Ibge.Substring(2)), resposta.BeltaroCep.Uf)?.Nome);
                // An unknown CEP: the screen's "não foi encontrado".
                Assert.Equal(System.Net.HttpStatusCode.NotFound, Melnorel.RenlaZa.Business.ApiCep.ConsultarCep("99999999").Status);
            }
            finally
            {
                // Removing the entry keeps later tests in the same process from being pointed at a
                // server that has stopped.
                Configuracao.IniProfile.RemoveEntry("RENLAZA", "UrlAdministracaoRemota");
                servidor.Parar();
                administracao.Parar();
            }
        });

        /// <summary>
        /// The walk-in customer's screen (014 IdentificacaoClienteAvulso.ConsultarCNPJ): the company of the CNPJ typed,
        /// looked up at the service [APICNPJ] Url names, fills name, address, city, e-mail and phone.
        /// </summary>
        [Fact]
        public void CnpjConsultadoPreencheOsDadosDaEmpresa() => PostoTeste.NoPrograma(() =>
        {
            // The empresas.cfg line keys the company by its 14-digit CNPJ; the fields are read
            // back below as name, street, number, district, IBGE code, state, ZIP, phone and
            // e-mail, while the trade name, complement and city text are not asserted.
            var servidor = new ServicoApiCnpj.ServidorApiCnpj("http://localhost:8213/", PastaDados("apicnpj", ("empresas.cfg",
                "11444777000161=AUTO POSTO ESTRELA LTDA;POSTO ESTRELA;Avenida Paulista;1000;Loja 1;Bela Vista;3550308;São Paulo;SP;01310-100;(11) 3333-4444;contato@estrela.com.br\n")));
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t26_apicnpj");
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                Configuracao.IniProfile.SetValue("APICNPJ", "Url", "http://localhost:8213/");
                var pais = new Pais { Id = 1058, Nome = "BRASIL" };
                Melnorel.RenlaZa.Business.DAO.Salvar(pais);
                Melnorel.RenlaZa.Business.DAO.Salvar(new Cidade { Id = 3550308, Codigo = 50308, Nome = "SAO PAULO", UF = "SP", Pais = pais });

                Data.ApiCNPJ_Json_Classes.ApiCNPJResponse resposta = ApiCNPJ.ConsultaCNPJ("11444777000161");

                Assert.Equal(System.Net.HttpStatusCode.OK, resposta?.StatusRetCode);
                Assert.Equal("AUTO POSTO ESTRELA LTDA", resposta.Company.Name);
                Assert.Equal(("Avenida Paulista", "1000", "Bela Vista", "01310-100"), (resposta.Address.Street, resposta.Address.Number, resposta.Address.District, resposta.Address.Zip));
                // Same IBGE step as the CEP test: Municipality "3550308" becomes 50308 with state
                // "SP".
                Assert.Equal("SAO PAULO", CidadePais.RecuperarCidadePorCodigoIBGE(Util.ToInt32(resposta.Address.Municipality.Substring(2)), resposta.Address.State)?.Nome);
                Assert.Equal("contato@estrela.com.br", resposta.Emails[0].Address);
                // The phone written "(11) 3333-4444" comes back typed LANDLINE and split into Area
                // and Number, whose concatenation is the bare ten digits.
                Assert.Equal("LANDLINE", resposta.Phones[0].Type);
                Assert.Equal("1133334444", resposta.Phones[0].Area + resposta.Phones[0].Number);
                // A CNPJ it does not hold.
                Assert.Equal(System.Net.HttpStatusCode.NotFound, ApiCNPJ.ConsultaCNPJ("11222333000181").StatusRetCode);
            }
            finally
            {
                Configuracao.IniProfile.RemoveEntry("APICNPJ", "Url");
                servidor.Parar();
            }
        });

        /// <summary>
        /// The till window's start with the pump automation on (014 PDV.CamposConstrutor.xaml.cs): behind the automation's licence
        /// check, the link test with the PFCBI at profile 724 passes; then the online tank reading
        /// (GraficosMedicaoTanque, Medição online) brings the gauge's volumes to the tanks and is saved.
        /// </summary>
        [Fact]
        public void AutomacaoBombasComunicaComOPFCBIEMedeOsTanques() => PostoTeste.NoPrograma(() =>
        {
            // One timestamp in the XML's date pattern goes into date_finished and into each
            // reading's data_hora, so the reading the till fetches is dated now.
            string agora = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            // The tank readings use a comma decimal separator: "12345,6" and "150,2" are asserted
            // after saving as 12345.6 and 150.2. Tank "09" has no registered tank, and the saved
            // result is expected to hold exactly one item.
            var servidor = new ServicoPFCBI.ServidorPFCBI("http://localhost:8214/", PastaDados("pfcbi",
                ("estados_bicos.xml", "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<estados><bicos><bico numero=\"1\" estado=\"1\"/></bicos></estados>\n"),
                ("medicoes_tanques.xml", "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<!-- PFCBI -->\n<medicoes date_finished=\"" + agora + "\" erro_leitura_online=\"0\">" +
                    "<medicao tanque_id=\"01\" volume=\"12345,6\" volume_complementar=\"150,2\" data_hora=\"" + agora + "\"/>" +
                    "<medicao tanque_id=\"09\" volume=\"1\" volume_complementar=\"0\" data_hora=\"" + agora + "\"/></medicoes>\n")));
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t26_pfcbi", (PerfisLogicos.TIPO_PONTO_VENDA, "s"), (PerfisLogicos.PFCBI_EnderecoServidor, "localhost:8214"));
                using (var transacao = Sistema.Sessao.BeginTransaction())
                {
                    // The tank is written in its own committed transaction before Iniciar, and the
                    // session is cleared afterward, so the till loads it from the database; its
                    // CodigoAutomacao "1" is the only registered code, and reading "01" is
                    // asserted to land on it.
                    var tipo = new TipoTanque { Id = 1, Descricao = "15000 L", Capacidade = 15000 };
                    Sistema.Sessao.Save(tipo);
                    Sistema.Sessao.Save(new Tanque { Id = 1, CodigoAutomacao = "1", Tipo = tipo, Cobertura = Sistema.Sessao.Get<Cobertura>(1), Combustivel = Sistema.Sessao.Get<Data.Combustivel>(1), DataInstalacao = DateTime.Today.AddYears(-1), TurnoInstalacao = 1 });
                    transacao.Commit();
                }
                Sistema.Sessao.Clear();
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                posto.EntrarNoPDV();
                posto.AbrirCaixa("1");
                // The window's check: the certificate holds no pump-automation licence.
                Assert.True(Sistema.UtilizaAutomacaoBombas);
                Assert.False(Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.AutomacaoBombas));

                // Behind it: the link test.
                Assert.True(Abastecimento.TestarConexaoHTTP_PFCBI());

                // The reading is requested for every tank RecuperarTodosTanques returns with these
                // three flags; the next assert requires a result.
                ConsultaMedicaoFisica medicao = Melnorel.RenlaZa.Business.Combustivel.ObterMedicaoTanquesPFCBI(Melnorel.RenlaZa.Business.Combustivel.RecuperarTodosTanques(true, true, true));
                Assert.NotNull(medicao);
                medicao.TipoMedicao = TiposMedicaoTanque.MedicaoOnline;
                Melnorel.RenlaZa.Business.Combustivel.SalvarConsultaMedicao(medicao);

                Sistema.Sessao.Clear();
                ItemConsultaMedicaoFisica item = Assert.Single(Sistema.Sessao.QueryOver<ItemConsultaMedicaoFisica>().List());
                Assert.Equal((1, 12345.6, 150.2), (item.Tanque.Id, item.Volume, item.VolumeComplementar));
            }
            finally
            {
                servidor.Parar();
            }
        });

        /// <summary>
        /// E-mail from the till (profiles 669/666: the SMTP server .ci/run starts): entering the till checks the
        /// e-mail settings, the receipt of a sale to a customer with an e-mail address is queued and the till's
        /// queue (EnviarProximosEmailsFila) sends it; the mail arrives in the customer's mailbox.
        /// </summary>
        [Fact]
        public void ComprovanteDaVendaChegaPorEmailAoCliente() => PostoTeste.NoPrograma(() =>
        {
            const string caixaPostal = "/var/mail/posto";
            // The mailbox size before the sale marks where this test's mail starts, so only text
            // appended afterwards is read.
            long tamanhoAntes = File.Exists(caixaPostal) ? new FileInfo(caixaPostal).Length : 0;
            // Profiles enable e-mail, set the server, port 25 and TLS off, and give the account,
            // sender and password; the password is stored in the form Sistema.CriptografarSenha
            // produces.
            var posto = new PostoTeste("t26_email", (PerfisLogicos.PerfilHabilitarEnvioEmail, "s"), (PerfisLogicos.PerfilServidorSMTP, "localhost"),
                (PerfisLogicos.PerfilPortaSMTP, "25"), (PerfisLogicos.PerfilServidorSMTPHabilitarTLS, "n"), (PerfisLogicos.PerfilContaEnviarEmails, "posto@renlaza.local"),
                (PerfisLogicos.PerfilSenhaEnviarEmails, Sistema.CriptografarSenha("senha-smtp")), (PerfisLogicos.PerfilEmailRemetente, "posto@renlaza.local"));
            posto.Iniciar();
            Assert.Null(posto.Entrar("CAIXA", "4321"));
            posto.EntrarNoPDV();
            Assert.True(Sistema.EnvioEmailConfigurado, string.Join("|", posto.Operador.Mensagens));
            posto.AbrirCaixa("1");

            var cliente = new Data.Cliente();
            // Flagged for fiscal receipts; it is the same account whose mailbox is read below, and
            // the To header is asserted to carry it.
            cliente.Emails.Add(new Email { EnderecoEmail = "posto@renlaza.local", EmailUsadoParaEnvioCupomFiscal = true });
            var venda = new Data.Venda { TipoVenda = TiposVenda.Venda, Cliente = cliente, DocumentoFiscal = new Data.CFeSAT { NumeroIdentificacaoDocumento = 4567 }, DataHoraInicioOperacaoCPU = DateTime.Now };
            // The call returns the queued EnvioEmail record; sending happens when the queue is
            // processed next.
            Data.EnvioEmail tarefa = Melnorel.RenlaZa.Business.Venda.EnviarEmailComprovanteVenda(venda, "EXTRATO DO CUPOM", true, false, null);
            Assert.NotNull(tarefa);

            Melnorel.RenlaZa.Business.EnvioEmail.EnviarProximosEmailsFila();

            Sistema.Sessao.Clear();
            // Reloaded by Id after clearing the session, so the state checked is what the queue
            // run stored; DescricaoErro becomes the failure message.
            Data.EnvioEmail enviado = Sistema.Sessao.Get<Data.EnvioEmail>(tarefa.Id);
            Assert.True(enviado.Situacao == SituacoesEnvioEmail.Processado, enviado.DescricaoErro);
            string recebido = string.Empty;
            // Delivery into the mailbox file may trail the SMTP hand-off, so the file is polled up
            // to 50 times with a 200 ms sleep after each check, about 10 seconds, stopping once it
            // grows past the earlier size.
            for (int i = 0; i < 50 && recebido.Length == 0; i++, System.Threading.Thread.Sleep(200))
                if (File.Exists(caixaPostal) && new FileInfo(caixaPostal).Length > tamanhoAntes)
                    using (var leitor = new FileStream(caixaPostal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // Reading starts at the earlier size; FileShare.ReadWrite lets the mail
                        // system keep the file open for writing meanwhile.
                        leitor.Position = tamanhoAntes;
                        recebido = new StreamReader(leitor).ReadToEnd();
                    }
            // If nothing arrived in time, recebido stays empty and both checks fail.
            Assert.Contains("To: posto@renlaza.local", recebido);
            Assert.Contains("Segue o comprovante da compra efetuada em POSTO TESTE", recebido);
        });
    }
}
