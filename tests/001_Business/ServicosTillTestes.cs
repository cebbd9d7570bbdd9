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
    public class ServicosTillTestes
    {
        /// <summary>
        /// A stand-in's data folder with the files given (name, content).
        /// </summary>
        static string PastaDados(string nome, params (string Arquivo, string Conteudo)[] arquivos)
        {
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
            var administracao = new ServicoAdministracaoRemota.ServidorAdministracaoRemota("http://localhost:8215/", PastaDados("administracao",
                ("User_BELTAROGetCep.json", "{\"Nome\":\"posto\",\"Usuario\":\"posto\",\"Senha\":\"senha-cep\",\"Email\":\"posto@teste.com.br\",\"Url\":\"http://localhost:8212/apicep/\"}")));
            var servidor = new ServicoApiCep.ServidorApiCep("http://localhost:8212/apicep/", PastaDados("apicep",
                ("usuarios.cfg", "posto=senha-cep\n"), ("ceps.cfg", "01001000=Praça;da Sé;Sé;São Paulo;SP;3550308\n")));
            administracao.Iniciar();
            servidor.Iniciar();
            try
            {
                var posto = new PostoTeste("t26_apicep");
                posto.Iniciar();
                Assert.Null(posto.Entrar("CAIXA", "4321"));
                Configuracao.IniProfile.SetValue("RENLAZA", "UrlAdministracaoRemota", "http://localhost:8215/");
                var pais = new Pais { Id = 1058, Nome = "BRASIL" };
                Melnorel.RenlaZa.Business.DAO.Salvar(pais);
                Melnorel.RenlaZa.Business.DAO.Salvar(new Cidade { Id = 3550308, Codigo = 50308, Nome = "SAO PAULO", UF = "SP", Pais = pais });

                Data.ApiCep_Json_Classes.ApiCepResponse resposta = Melnorel.RenlaZa.Business.ApiCep.ConsultarCep("01001000");

                Assert.Equal(System.Net.HttpStatusCode.OK, resposta?.Status);
                Assert.Equal("da Sé", resposta.BeltaroCep.Logradourooficial);
                Assert.Equal("Sé", resposta.BeltaroCep.Bairro);
                Assert.Equal("SAO PAULO", CidadePais.RecuperarCidadePorCodigoIBGE(Util.ToInt32(resposta.BeltaroCep.Ibge.Substring(2)), resposta.BeltaroCep.Uf)?.Nome);
                // An unknown CEP: the screen's "não foi encontrado".
                Assert.Equal(System.Net.HttpStatusCode.NotFound, Melnorel.RenlaZa.Business.ApiCep.ConsultarCep("99999999").Status);
            }
            finally
            {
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
                Assert.Equal("SAO PAULO", CidadePais.RecuperarCidadePorCodigoIBGE(Util.ToInt32(resposta.Address.Municipality.Substring(2)), resposta.Address.State)?.Nome);
                Assert.Equal("contato@estrela.com.br", resposta.Emails[0].Address);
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
    }
}
