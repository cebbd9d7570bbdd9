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
    }
}
