/*
 * Describes screen resources and colour schemes for a card terminal as JSON-serialisable objects.
 * Each instance is filled by calling set-up methods. An image method writes the three reference
 * properties Origem, TipoArquivo and Nome. A style method writes all sixteen colour properties.
 * Every property is omitted from the JSON while it is null. So an object prepared by one image
 * method serialises only origem, tipoArquivo and nome. An object prepared by one style method
 * serialises only the colour keys. Calling one method of each kind on the same instance produces
 * both groups.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    // Usada no POS TEF no WiFi
    public class ParametrosTipoRecurso
    {
        /// <summary>
        /// The JSON key is the lower camel-case form given here, not the property name.
        /// NullValueHandling.Ignore drops the key entirely while the value is null. That is how
        /// image objects and style objects share one class without carrying each other's empty
        /// fields.
        /// </summary>
        [JsonProperty("origem", NullValueHandling = NullValueHandling.Ignore)]
        public string Origem { get; set; }

        /// <summary>
        /// Every image method in this class sets this to the same value, "imagem". Only Nome tells
        /// the resources apart.
        /// </summary>
        [JsonProperty("tipoArquivo", NullValueHandling = NullValueHandling.Ignore)]
        public string TipoArquivo { get; set; }

        /// <summary>
        /// This holds the resource key the terminal looks up. Each image method writes a different
        /// literal here, and the last method called wins. For example, calling
        /// ParametrosTipoRecursoImagemBico and then ParametrosTipoRecursoImagemBotaoSim leaves
        /// "botaoSim".
        /// </summary>
        [JsonProperty("nome", NullValueHandling = NullValueHandling.Ignore)]
        public string Nome { get; set; }

        /// <summary>
        /// This and the fifteen colour properties after it stay null until
        /// ParametrosTipoRecursoEstiloPrimario or ParametrosTipoRecursoEstiloSecundario runs. Both
        /// methods write all sixteen, so a style never leaves a partial set. The values are six
        /// hexadecimal digits with no leading '#'.
        /// </summary>
        [JsonProperty("corTextoStatus", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoStatus { get; set; }

        [JsonProperty("corFundoCorpo", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoCorpo { get; set; }

        [JsonProperty("corFundoTextoAmpulheta", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoTextoAmpulheta { get; set; }

        [JsonProperty("corFundoTextoSelecao", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoTextoSelecao { get; set; }

        [JsonProperty("corFundoCabecalho", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoCabecalho { get; set; }

        [JsonProperty("corFundoRodape", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoRodape { get; set; }

        [JsonProperty("corTextoAmpulheta", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoAmpulheta { get; set; }

        [JsonProperty("corFundoEditor", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoEditor { get; set; }

        [JsonProperty("corTextoBotao", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoBotao { get; set; }

        [JsonProperty("corTextoSelecao", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoSelecao { get; set; }

        [JsonProperty("corTextoEditor", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoEditor { get; set; }

        [JsonProperty("corFundoBotao", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoBotao { get; set; }

        [JsonProperty("corFundoStatus", NullValueHandling = NullValueHandling.Ignore)]
        public string CorFundoStatus { get; set; }

        [JsonProperty("corTextoCorpo", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoCorpo { get; set; }

        [JsonProperty("corTextoCabecalho", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoCabecalho { get; set; }

        [JsonProperty("corTextoRodape", NullValueHandling = NullValueHandling.Ignore)]
        public string CorTextoRodape { get; set; }

        // Tipo Recurso Imagem usadas no POS

        public void ParametrosTipoRecursoImagemBico()
        {
            // All image methods follow one pattern: Origem is "offline", TipoArquivo is "imagem"
            // and Nome varies. They overwrite these three fields and never touch the colour
            // properties, so they can be mixed with a style on the same instance.
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloBico";
        }

        /// <summary>
        /// The yes and no button images come as a separate pair. Each call sets only one Nome, so a
        /// screen showing both needs two instances.
        /// </summary>
        public void ParametrosTipoRecursoImagemBotaoSim()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoSim";
        }

        public void ParametrosTipoRecursoImagemBotaoNao()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoNao";
        }

        /// <summary>
        /// This starts the menu family of payment options: menuDebito, menuCredito, menuVoucher,
        /// menuServicos and menuDinheiro. Each name is the literal key the terminal looks up, so
        /// spelling must match exactly.
        /// </summary>
        public void ParametrosTipoRecursoImagemDebito()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "menuDebito";
        }

        public void ParametrosTipoRecursoImagemCredito()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "menuCredito";
        }

        public void ParametrosTipoRecursoImagemVoucher()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "menuVoucher";
        }

        public void ParametrosTipoRecursoImagemServicos()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "menuServicos";
        }

        public void ParametrosTipoRecursoImagemDinheiro()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "menuDinheiro";
        }

        public void ParametrosTipoRecursoImagemBotaoAvanco()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoAvanco";
        }

        public void ParametrosTipoRecursoImagemComunicacao()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "comunicacao";
        }

        public void ParametrosTipoRecursoBotaoOpcaoMenu()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoOpcaoMenu";
        }

        /// <summary>
        /// Names are grouped by literal prefix: titulo for headings, corpo for body images, botao
        /// for buttons, menu for options, cartao for card prompts and imagem for standalone
        /// pictures. The prefix is part of the key, not something added later.
        /// </summary>
        public void ParametrosTipoRecursoImagemOperacoes()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloOperacoes";
        }

        public void ParametrosTipoRecursoImagemValorPago()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloValorPago";
        } 

        public void ParametrosTipoRecursoImagemBotaoCancelar()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoCancelar";
        }

        public void ParametrosTipoRecursoImagemValorTroco()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloValorTroco";
        }

        public void ParametrosTipoRecursoImagemCartaoAprovado()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "cartaoAprovado";
        }

        public void ParametrosTipoRecursoImagemEntradaDados()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "corpoEntradaDados";
        }

        /// <summary>
        /// This heading, tituloImprimir2Via, pairs with the body image corpoImprimir2Via set by
        /// ParamtrosTipoRecursoImagemPerguntaImprimir2Via.
        /// </summary>
        public void ParametrosTipoRecursoImagemImprimir2Via()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloImprimir2Via";
        }

        public void ParametrosTipoRecursoImagemBotaoRetrocesso()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoRetrocesso";
        }

        public void ParametrosTipoRecursoImagemBotaoConfirmacao()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoConfirmacao";
        }

        public void ParametrosTipoRecursoImagemAbastecimento()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloAbastecimento";
        }

        public void ParametrosTipoRecursoImagemCartaoInsiraPasse()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "cartaoInsiraPasse";
        }

        public void ParametrosTipoRecursoImagemComunicacaoTEF()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "imagemComunicacaoTEF";
        }

        public void ParametrosTipoRecursoPOSTEFBotaoConfiguracoes()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "botaoConfiguracoes";
        }

        /// <summary>
        /// This method sets the body image corpoImprimir2Via for the second-copy question. Its name
        /// is spelt differently from the others, so callers must use it exactly as written.
        /// </summary>
        public void ParamtrosTipoRecursoImagemPerguntaImprimir2Via()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "corpoImprimir2Via";
        }

        public void ParametrosTipoRecursoImagemImprimirDocFiscal()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloImprimirDocFiscal";
        }

        public void ParametrosTipoRecursoImagemInsiraPasseCartao()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "imagemInsiraPasseCartao";
        }

        public void ParametrosTipoRecursoImagemTransacaoAprovada()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "imagemTransacaoAprovada";
        }

        public void ParametrosTipoRecursoImagemIdentificacaoCliente()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloIdentificacaoCliente";
        }

        /// <summary>
        /// This sets the body counterpart of tituloImprimirDocFiscal, following the same
        /// heading-and-body pairing as the second-copy images.
        /// </summary>
        public void ParametrosTipoRecursoImagemPerguntaImprimirDocFiscal()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "corpoImprimirDocFiscal";
        }

        public void ParametrosTipoRecursoImagemCartaoAproximeInsiraPasse()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "cartaoAproximeInsiraPasse";
        }

        public void ParametrosTipoRecursoImagemIdentificacaoFidelidade()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloIdentificacaoFidelidade";
        }

        public void ParametrosTipoRecursoImagemIdentificacaoFuncionario()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloIdentificacaoFuncionario";
        }

        public void ParametrosTipoRecursoImagemAbastecimentoSelecionado()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "tituloAbastecimentoSelecionado";
        }

        /// <summary>
        /// The Wi-Fi signal family runs from wifi0 to wifi5, six levels, plus wifiInativo. A caller
        /// that maps signal strength to an image picks one of these methods by index. Anything
        /// outside 0 to 5 has no method here.
        /// </summary>
        public void ParametrosTipoRecursoPOSTEFSinalWifi0()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "wifi0";
        }

        public void ParametrosTipoRecursoPOSTEFSinalWifi1()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "wifi1";
        }

        public void ParametrosTipoRecursoPOSTEFSinalWifi2()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "wifi2";
        }

        public void ParametrosTipoRecursoPOSTEFSinalWifi3()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "wifi3";
        }

        public void ParametrosTipoRecursoPOSTEFSinalWifi4()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "wifi4";
        }

        public void ParametrosTipoRecursoPOSTEFSinalWifi5()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "wifi5";
        }

        /// <summary>
        /// wifiInativo is the only Wi-Fi image that is not numbered. It stands apart from the wifi0
        /// to wifi5 range.
        /// </summary>
        public void ParametrosTipoRecursoPOSTEFWifiInativo()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "wifiInativo";
        }

        /// <summary>
        /// The battery family runs from bateria0 to bateria10, eleven images in all. The first two
        /// methods are spelt ParametrosTiporecurso with a lower-case r, and calls must match that
        /// exactly.
        /// </summary>
        public void ParametrosTiporecursoPOSTEFBateria0()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria0";
        }

        public void ParametrosTiporecursoPOSTEFBateria1()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria1";
        }

        public void ParametrosTipoRecursoPOSTEFBateria2()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria2";
        }

        public void ParametrosTipoRecursoPOSTEFBateria3()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria3";
        }

        public void ParametrosTipoRecursoPOSTEFBateria4()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria4";
        }

        public void ParametrosTipoRecursoPOSTEFBateria5()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria5";
        }

        public void ParametrosTipoRecursoPOSTEFBateria6()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria6";
        }

        public void ParametrosTipoRecursoPOSTEFBateria7()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria7";
        }

        public void ParametrosTipoRecursoPOSTEFBateria8()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria8";
        }

        public void ParametrosTipoRecursoPOSTEFBateria9()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria9";
        }

        public void ParametrosTipoRecursoPOSTEFBateria10()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "bateria10";
        }

        /// <summary>
        /// The hourglass family runs from ampulheta0 to ampulheta11, twelve frames. A caller
        /// cycling through frames must wrap after index 11, because there is no method for 12.
        /// </summary>
        public void ParametrosTipoRecursoPOSTEFAmpulheta0()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta0";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta1()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta1";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta2()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta2";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta3()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta3";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta4()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta4";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta5()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta5";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta6()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta6";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta7()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta7";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta8()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta8";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta9()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta9";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta10()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta10";
        }

        public void ParametrosTipoRecursoPOSTEFAmpulheta11()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "ampulheta11";
        }

        /// <summary>
        /// The mobile-signal family runs from celular0 to celular5. It has the same six levels as
        /// the Wi-Fi images but no inactive variant.
        /// </summary>
        public void ParametrosTipoRecursoPOSTEFSinalCelular0()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "celular0";
        }

        public void ParametrosTipoRecursoPOSTEFSinalCelular1()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "celular1";
        }

        public void ParametrosTipoRecursoPOSTEFSinalCelular2()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "celular2";
        }

        public void ParametrosTipoRecursoPOSTEFSinalCelular3()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "celular3";
        }

        public void ParametrosTipoRecursoPOSTEFSinalCelular4()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "celular4";
        }

        public void ParametrosTipoRecursoPOSTEFSinalCelular5()
        {
            Origem = "offline";
            TipoArquivo = "imagem";
            Nome = "celular5";
        }


        // Tipo Recursos Cores

        public void ParametrosTipoRecursoEstiloPrimario()
        {
            // This style writes every colour property and overwrites any earlier style on the same
            // instance, leaving the image fields alone. It uses "FFFFFF" for the body, header,
            // footer, editor and selection backgrounds. It uses "5B2E90" for the button, status
            // and hourglass-text backgrounds.
            CorTextoStatus = "FFFFFF";
            CorFundoCorpo = "FFFFFF";
            CorFundoTextoAmpulheta = "5B2E90";
            CorFundoTextoSelecao = "FFFFFF";
            CorFundoCabecalho = "FFFFFF";
            CorFundoRodape = "FFFFFF";
            CorTextoAmpulheta = "FFFFFF";
            CorFundoEditor = "FFFFFF";
            CorTextoBotao = "FFFFFF";
            CorTextoSelecao = "000000";
            CorTextoEditor = "000000";
            CorFundoBotao = "5B2E90";
            CorFundoStatus = "5B2E90";
            CorTextoCorpo = "000000";
            CorTextoCabecalho = "000000";
            CorTextoRodape = "000000";
        }

        /// <summary>
        /// Nine of the sixteen values differ from ParametrosTipoRecursoEstiloPrimario. The body,
        /// header and footer backgrounds become "5B2E90" with "FFFFFF" text. The button background
        /// becomes "FFFFFF" with "000000" text. Status, hourglass, selection and editor colours are
        /// identical to the primary style.
        /// </summary>
        public void ParametrosTipoRecursoEstiloSecundario()
        {
            CorTextoStatus = "FFFFFF";
            CorFundoCorpo = "5B2E90";
            CorFundoTextoAmpulheta = "5B2E90";
            CorFundoTextoSelecao = "FFFFFF";
            CorFundoCabecalho = "5B2E90";
            CorFundoRodape = "5B2E90";
            CorTextoAmpulheta = "FFFFFF";
            CorFundoEditor = "FFFFFF";
            CorTextoBotao = "000000";
            CorTextoSelecao = "000000";
            CorTextoEditor = "000000";
            CorFundoBotao = "FFFFFF";
            CorFundoStatus = "5B2E90";
            CorTextoCorpo = "FFFFFF";
            CorTextoCabecalho = "FFFFFF";
            CorTextoRodape = "FFFFFF";
        }
    }
}
