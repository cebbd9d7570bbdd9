/*
 * Decrypts a licence certificate and maps it onto the properties of Registro for one company,
 * chosen by that company's CNPJ or CPF serial. The decrypted text is made of [section] headers
 * followed by KEY=VALUE lines. CarregarDadosCertificado decrypts the stored serial and the
 * certificate text. ExtrairDadosCertificado then resets the fields through Limpar, parses the
 * text, turns company serials into ids and calls Validar, which records the first failed rule in
 * Situacao; callers read the outcome through ContemErro and MensagemSituacao.
 * CarregarListaEmpresasCertificado builds Empresas from every numeric section, and both the id
 * resolution and the company choice in GravarRegistroBancoDados depend on that list. The static
 * methods read and write the single certificate row through an NHibernate session, rewrite the two
 * licence dates, and move the encrypted text to and from files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// One instance holds the result of the most recent load. Each load overwrites the parsed
    /// fields and sets Situacao again, so read the properties only after checking ContemErro.
    /// </summary>
    public class Registro
    {
        /// <summary>
        /// Backing field for UF. Every assignment goes through the UF setter, including the empty
        /// values written by the constructor and by Limpar, so the configuration-file override
        /// applies to all of them.
        /// </summary>
        private string uf = null;

        /// <summary>
        /// Starts every string at empty rather than null. Validar tests emptiness with
        /// string.Empty.Equals, which returns false for null, so a null field would pass the check.
        /// Dates start at DateTime.MinValue, which Validar treats as missing.
        /// </summary>
        public Registro()
        {
            // Created once here and afterwards only filled one field at a time. It is never null
            // after construction, and the software-house parsing writes into it without checking.
            InformacoesAplicativo = new DadosSoftwareHouseRegistro();
            VersaoCertificado = new Version(0, 0, 0);
            NumerosSerieECF = new List<Data.ImpressoraRegistro>();
            Situacao = SituacaoRegistro.SemErro;
            ForcarRenovacao = false;
            Empresas = new List<Empresa>();
            NumeroSerieRegistroPdv = string.Empty;
            RazaoSocial = string.Empty;
            NomeFantasia = string.Empty;
            Endereco = string.Empty;
            Bairro = string.Empty;
            ComplementoEndereco = string.Empty;
            CodigoVinculacaoACSAT_Melnorel = string.Empty;
            CodigoVinculacaoACSAT_Beltaro = string.Empty;
            ChaveClienteInvoicy_NFCe = string.Empty;
            TokenSefaz_CSC_NFCe = string.Empty;
            IDTokenSefaz_CSC_NFCe = string.Empty;
            Cidade = string.Empty;
            // Goes through the setter, so when the configuration file is present a new instance
            // already carries the configured UF instead of an empty one.
            UF = string.Empty;
            CEP = 0;
            DataExpiracaoAluguel = DateTime.MinValue;
            DataGeracaoCertificado = DateTime.MinValue;
            NomeArquivoBackup = string.Empty;
            DataPrevistaBaixaCNPJMelnorel = DateTime.MinValue;
            IdVeloe = string.Empty;
            Bandeira = string.Empty;
        }

        /// <summary>
        ///     Número de série do equipamento que esta rodando o PDV. Ele está no registro para controlar a quantidade de equipamentos
        ///     registrado.
        /// </summary>
        public string NumeroSerieRegistroPdv { get; set; }

        /// <summary>
        ///     Retorna a razão social da empresa
        /// </summary>
        public string RazaoSocial { get; set; }

        /// <summary>
        /// Falls back to NomeFantasia when RazaoSocial is null, empty or only whitespace.
        /// NomeFantasia is returned as it stands, so it can itself be empty.
        /// </summary>
        public string RazaoSocialOuNomeFantasia
        {
            get
            {
                if (!Util.IsNullOrTrimEmpty(RazaoSocial))
                    return RazaoSocial;
                else
                    return NomeFantasia;
            }
        }

        /// <summary>
        ///     Retorna o nome fantasia da empresa
        /// </summary>
        public string NomeFantasia { get; set; }

        /// <summary>
        ///     Retorna o endereco da empresa
        /// </summary>
        public string Endereco { get; set; }

        /// <summary>
        /// Rua, Numero, InscricaoEstadual and CidadeId are filled only from the company-section
        /// keys RUA, NUMERO, IE and CIDADE_ID. CidadeId goes through Util.ToInt32.
        /// </summary>
        public string Rua { get; set; }
        public string Numero { get; set; }
        public string InscricaoEstadual { get; set; }
        public int CidadeId { get; set; }

        /// <summary>
        ///     Retorna o bairro do endereco da empresa
        /// </summary>
        public string Bairro { get; set; }

        public string ComplementoEndereco { get; set; }

        /// <summary>
        ///     Retorna o nome da cidade onde a empresa esta localizada
        /// </summary>
        public string Cidade { get; set; }

        /// <summary>
        ///     Retorna o codigo do estado onde a empresa esta localizada
        /// </summary>
        public string UF
        {
            get
            {
                return this.uf;
            }
            set
            {
                // When the configuration flag is set and the UF entry of SemprePAF.cfg next to the
                // executable is not blank, that entry replaces whatever value is being assigned,
                // trimmed and upper-cased; a configured " sp " becomes "SP". A blank configured
                // entry lets the assigned value through unchanged.
                if (CacheDados.ExisteArquivoSemprePAFCFG)
                {
                    var UFSemprePAFCFG = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "SemprePAF.cfg"), "UF");
                    if (!Util.IsNullOrTrimEmpty(UFSemprePAFCFG))
                        value = UFSemprePAFCFG.Trim().ToUpper();
                }
                this.uf = value;
            }
        }

        /// <summary>
        ///     Retorna o cep onde a empresa esta localizada
        /// </summary>
        public int CEP { get; set; }

        /// <summary>
        ///     Retorna as informacoes do aplicativo da software house
        /// </summary>
        public DadosSoftwareHouseRegistro InformacoesAplicativo { get; set; }

        /// <summary>
        ///     Retorna a versão do perfil abaixo da qual não pode abrir o registro do cliente
        /// </summary>
        public Version VersaoCertificado { get; set; }

        /// <summary>
        ///     Retorna a data de expiração do aluguel da empresa
        /// </summary>
        public DateTime DataExpiracaoAluguel { get; set; }

        /// <summary>
        ///     Retorna a data de geração do certificado da empresa
        /// </summary>
        public DateTime DataGeracaoCertificado { get; set; }

        /// <summary>
        ///     Retorna o nome do arquivo de backup da empresa
        /// </summary>
        public string NomeArquivoBackup { get; set; }

        /// <summary>
        ///     Retorna se deve forçar renovação do certificado
        /// </summary>
        public bool ForcarRenovacao { get; set; }

        /// <summary>
        ///     Código da empresa
        /// </summary>
        public long IdEmpresa { get; set; }

        /// <summary>
        ///     Código da empresa no CRM
        /// </summary>
        public string CodigoCRM { get; set; }

        /// <summary>
        /// Set only by ATIVO=SIM in the company section. Validar reports NaoPossuiContratoAtivo
        /// when it is false, and it checks this last.
        /// </summary>
        public bool ContratoAtivo { get; set; }

        /// <summary>
        ///     Indica se o registro tem licença para usar o PDV
        /// </summary>
        public bool PossuiLicencaCFWinPDV { get; set; }

        /// <summary>
        ///     IdEmpresa para controlar o cadastro de clientes
        /// </summary>
        public long IdEmpresaClientes { get; set; }

        /// <summary>
        ///     IdEmpresa para controlar a quitacao de notas a prazo
        /// </summary>
        public long IdEmpresaQuitacaoNotas { get; set; }

        /// <summary>
        ///     IdEmpresa para controlar a quitacao cartao e cheque pre
        /// </summary>
        public long IdEmpresaQuitacaoCheques { get; set; }

        /// <summary>
        ///     IdEmpresa para controlar o cadastro de contas correntes
        /// </summary>
        public long IdEmpresaContasCorrentes { get; set; }

        /// <summary>
        ///     IdEmpresa para controlar o cadastro de contas a pagar de compras
        /// </summary>
        public long IdEmpresaPagamentoCompras { get; set; }

        /// <summary>
        ///     Lista de empresas
        /// </summary>
        public List<Empresa> Empresas { get; set; }

        /// <summary>
        ///     Valor criptografado do registro do cliente
        /// </summary>
        public string StringCriptografada { get; set; }

        /// <summary>
        ///     Valor descriptografado do registro do cliente
        /// </summary>
        public string StringDescriptografada { get; set; }

        /// <summary>
        ///     Situacao do processo de gerar a descriptografia e a extracao dos dados do registro
        /// </summary>
        public SituacaoRegistro Situacao { get; set; }

        /// <summary>
        ///     Retorna a mensagem correspondendo em texto  do erro da criptografia e do erro da extracao de dados do registro
        /// </summary>
        public string MensagemSituacao
        {
            get
            {
                // Maps each SituacaoRegistro to a fixed Portuguese message. Any value not listed
                // returns an empty string instead of throwing, so a new enum member shows no text
                // until a case is added here.
                switch (Situacao)
                {
                    case SituacaoRegistro.SemErro:
                        return "Sem erro";
                    case SituacaoRegistro.StringVazia:
                        return "String vazia";
                    case SituacaoRegistro.ErroCriptografia:
                        return "Erro de criptografia";
                    case SituacaoRegistro.StringInvalida:
                        return "String inválida";
                    case SituacaoRegistro.NumeroSerieVazio:
                        return "O número de série está vazio";
                    case SituacaoRegistro.NumeroSerieInvalido:
                        return "O número de série está inválido";
                    case SituacaoRegistro.NomeEmpresaVazio:
                        return "O nome da empresa está vazio";
                    case SituacaoRegistro.EnderecoEmpresaVazio:
                        return "O endereço da empresa está vazio";
                    case SituacaoRegistro.EstadoEmpresaVazio:
                        return "A UF da empresa está vazia";
                    case SituacaoRegistro.CidadeEmpresaVazio:
                        return "A cidade da empresa está vazia";
                    case SituacaoRegistro.BairroEmpresaVazio:
                        return "O bairro da empresa está vazio";
                    case SituacaoRegistro.CEPEmpresaVazio:
                        return "O CEP da empresa está vazio";
                    case SituacaoRegistro.DataExpiracaoVazia:
                        return "A data de expiração do certificado está vazia";
                    case SituacaoRegistro.DataGeracaoCertificadoVazia:
                        return "A data de geração do certificado está vazia";
                    case SituacaoRegistro.NomeArquivoBackupVazio:
                        return "O nome do arquivo de backup está vazio";
                    case SituacaoRegistro.DataExpiracaoAtrasada:
                        return "A data de expiração do certificado está atrasada";
                    case SituacaoRegistro.IdentificacaoEmpresaInvalida:
                        return "A identificação da empresa está inválida";
                    case SituacaoRegistro.DataLicencaExpirada:
                        return "A data de licença do certificado está expirada";
                    case SituacaoRegistro.DataLiberacaoInvalida:
                        return "A data de validade do certificado está expirada";
                    case SituacaoRegistro.NaoPossuiLicencaCFWinPDV:
                        return "O certificado não possui licença do Caixa Fácil Windows";
                    case SituacaoRegistro.NaoPossuiLicencaCFWinPDA:
                        return "O certificado não possui licença para Pontos de Atendimento (PDA)";
                    case SituacaoRegistro.NaoPossuiContratoAtivo:
                        return "O certificado não contém um contrato ativo";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        ///     Indica se ocorreu erro ao extrair os dados do registro
        /// </summary>
        public bool ContemErro
        {
            // True for every state other than SemErro. This includes the decryption and format
            // errors that are set before any parsing happens.
            get { return !Situacao.Equals(SituacaoRegistro.SemErro); }
        }

        /// <summary>
        ///     Indica se o registro possui preço especial multi pontos
        /// </summary>
        public bool PrecoEspecialCentralizado { get; set; }

        /// <summary>
        ///     Indica se o registro possui licença do modulo de nota fiscal eletrônica
        /// </summary>
        public bool PossuiLicencaNotaFiscalEletronica { get; set; }

        /// <summary>
        ///     Retorna se o registro possui licença do módulo de consulta cheque do Banco Federal
        /// </summary>
        public bool PossuiLicencaConsultaFederalCheque { get; set; }

        /// <summary>
        ///     Código do cliente do módulo Consulta Federal Cheque
        /// </summary>
        public string CodigoClienteFederalCheque { get; set; }

        /// <summary>
        ///     Código do usuário do módulo Consulta Federal Cheque
        /// </summary>
        public string CodigoUsuarioFederalCheque { get; set; }

        /// <summary>
        ///     Senha do usuário do módulo Consulta Federal Cheque
        /// </summary>
        public string SenhaUsuarioFederalCheque { get; set; }

        /// <summary>
        ///     Retorna a quantidade de terminais PDA Licenciados
        /// </summary>
        public int QuantidadeTerminaisPDALicenciados { get; set; }

        /// <summary>
        ///     Retorna a lista de ImpressoraRegistro das ECFs Autorizadas
        /// </summary>
        public List<Data.ImpressoraRegistro> NumerosSerieECF { get; set; }

        /// <summary>
        ///     Indica se o registro possui licença do módulo de TEF PayAndGo
        /// </summary>
        public bool PossuiLicencaTEFPayAndGo { get; set; }

        /// <summary>
        ///     Indica se o registro possui licença do módulo de TEF Discado
        /// </summary>
        public bool PossuiLicencaTEFDiscado { get; set; }

        /// <summary>
        ///     Indica se o registro possui licença do componente Cappta
        /// </summary>
        public bool PossuiLicencaTEFCappta { get; set; }

        /// <summary>
        ///     Indica se o registro possui licença do componente Auttar
        /// </summary>
        public bool PossuiLicencaTEFAuttar { get; set; }

        /// <summary>
        ///     Indica se o registro possui licença do componente Sitef
        /// </summary>
        public bool PossuiLicencaTEFSitef { get; set; }

        /// <summary>
        ///     Indica se o registro possui licença do componente da DTEF_SOLUCOES
        /// </summary>
        public bool PossuiLicencaTEFDTEF { get; set; }

        /// <summary>
        /// Indica se o Registro Possui Licença do componente Sitef X25
        /// </summary>
        public bool PossuiLicencaSitefX25 { get; set; }

        /// <summary>
        /// Indica se o registro possui licença de conexão Lyra
        /// </summary>
        public bool PossuiLicencaConexaoLyra { get; set; }

        /// <summary>
        /// Indica se o registro possui licença do SiTef Lyra
        /// </summary>
        public bool PossuiLicencaSitefLyra { get; set; }
        /// <summary>
        /// Set from POS_DTEF by a plain overwrite, unlike the shared TEF flag, so the last POS_DTEF
        /// line in the section decides it.
        /// </summary>
        public bool PossuiLicensaPOSDTEF { get; set; }

        /// <summary>
        /// Each of these module flags is set from one company-section key whose value must be
        /// exactly SIM after upper-casing. Any other value, such as NAO or S, sets the flag to
        /// false.
        /// </summary>
        public bool PossuiLicencaIFoodMercado { get; set; }
        public bool PossuiLicencaIfood { get; set; }
        public bool PossuiLicencaQRBeltaro { get; set; }
        public bool PossuiLicencaVeloe { get; set; }
        public bool PossuiIntegracaoIpiranga { get; set; }
        public bool PossuiPlanoMarketing { get; set; }
        /// <summary>
        /// Only ever switched on by its integration key: once true, a later NAO line leaves it set.
        /// Limpar does not reset it, so on a reused instance it also stays true across loads.
        /// </summary>
        public bool PossuiLicencaSmartPos { get; set; }
        public bool PossuiLicencaAutoAtendimento { get; set; }
        
        public bool PossuiLicencaApp99 { get; set; }

        /// <summary>
        /// Set from VALIDA_LIC_SMART_POS=SIM. The parser does not combine it with
        /// PossuiLicencaSmartPos, so the two flags are independent.
        /// </summary>
        public bool ValidaLicSmartPos { get; set; }

        #region Métodos Públicos

        /// <summary>
        ///     Preenche a lista de empresas do registro
        /// </summary>
        /// <param name="certificadoEmpresas">String de certificado das empresas</param>
        public void CarregarListaEmpresasCertificado(string certificadoEmpresas)
        {
            // Cleared first because ExtrairDadosEmpresasCertificado parses only while Situacao is
            // SemErro. Without this, an error left by an earlier load would keep the list from
            // being built.
            Situacao = SituacaoRegistro.SemErro;

            string certificadoDescriptografado = null;

            // Null, empty or whitespace-only input ends with StringVazia and leaves Empresas
            // untouched.
            if (!Util.IsNullOrTrimEmpty(certificadoEmpresas))
            {
                try
                {
                    // Any exception from decryption is turned into ErroCriptografia.
                    // StringCriptografada is updated only after decryption succeeds, so it keeps
                    // its old value on failure.
                    certificadoDescriptografado = Sistema.DescriptografarRegistro(certificadoEmpresas);
                    StringCriptografada = certificadoEmpresas;
                }
                catch
                {
                    Situacao = SituacaoRegistro.ErroCriptografia;
                    return;
                }
            }
            else
            {
                Situacao = SituacaoRegistro.StringVazia;
                return;
            }

            // The decrypted text must begin with the [GERAL] header, compared case-insensitively.
            // Any other text is treated as undecryptable data, is not stored in
            // StringDescriptografada and ends with StringInvalida.
            if (certificadoDescriptografado.ToUpper().StartsWith("[GERAL]"))
            {
                StringDescriptografada = certificadoDescriptografado;

                // Appends to the existing Empresas list and does not clear it first.
                ExtrairDadosEmpresasCertificado();
            }
            else
            {
                Console.WriteLine(certificadoDescriptografado);
                Situacao = SituacaoRegistro.StringInvalida;
            }
        }

        /// <summary>
        ///     Converte o certificado criptografado em uma string descriptografada e depois extrai os dados do registro
        /// </summary>
        /// <param name="certificadoPDV">Objeto do certificado</param>
        public void CarregarDadosCertificado(Data.Certificado certificadoPDV)
        {
            // Delegates with validation on, so the rental date, release date, licence and contract
            // checks also run.
            CarregarDadosCertificado(certificadoPDV, true);
        }

        /// <summary>
        ///     Converte o certificado criptografado em uma string descriptografada e depois extrai os dados do registro
        /// </summary>
        /// <param name="certificadoPDV">Objeto do certificado</param>
        public void CarregarDadosCertificado(Data.Certificado certificadoPDV, bool validarDados)
        {
            // Reset for the same reason as in CarregarListaEmpresasCertificado:
            // ExtrairDadosCertificado parses only while Situacao is SemErro.
            Situacao = SituacaoRegistro.SemErro;

            string certificadoDescriptografado = null;
            // A null row is reported as StringVazia. ObterRegistroBancoDados returns null both
            // when the table is empty and when the query fails.
            if (certificadoPDV != null)
            {
                try
                {
                    // The row's Empresa column holds the encrypted serial (CNPJ or CPF) of the
                    // company this installation is licensed for. It decides which company section
                    // of the certificate is parsed.
                    NumeroSerieRegistroPdv = Sistema.DescriptografarRegistro(certificadoPDV.Empresa);
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.INFORMACAO, "Encontrou número de série registrado no BD: " + NumeroSerieRegistroPdv);
                    // Both decryptions share one catch. If the certificate text fails after the
                    // serial succeeded, NumeroSerieRegistroPdv keeps the newly decrypted serial
                    // while Situacao reports ErroCriptografia.
                    certificadoDescriptografado = Sistema.DescriptografarRegistro(certificadoPDV.CertificadoEmpresa);
                    StringCriptografada = certificadoPDV.CertificadoEmpresa;
                }
                catch
                {
                    Situacao = SituacaoRegistro.ErroCriptografia;
                    return;
                }
            }
            else
            {
                Situacao = SituacaoRegistro.StringVazia;
                return;
            }
            if (certificadoDescriptografado.ToUpper().StartsWith("[GERAL]"))
            {
                StringDescriptografada = certificadoDescriptografado;

                // Parsing can itself change NumeroSerieRegistroPdv through the NUM_SERIE_REGISTO
                // key. Whatever value is left after parsing is the one written to the auxiliary
                // file next.
                ExtrairDadosCertificado(validarDados);

                // Runs whether or not parsing or validation recorded an error, so the auxiliary
                // file receives the serial even for an expired or incomplete certificate.
                gravarCNPJClienteArquivoAuxiliar(NumeroSerieRegistroPdv);

            }
            else
            {
                Console.WriteLine(certificadoDescriptografado);

                Situacao = SituacaoRegistro.StringInvalida;
            }
        }

        private void gravarCNPJClienteArquivoAuxiliar(string cnpj)
        {
            string erro;
            // A failed write is only logged, with NULO standing in when no error text came back.
            // It does not change Situacao and does not stop the load.
            if (!Util.GravarCNPJClienteArquivoAuxiliar(cnpj, out erro))
                Util.GerarLog(TiposLog.INFORMACAO, "ERRO ao tentar atualizar o arquivo RegCliente.sys: " + (erro ?? "NULO"));
        }

        /// <summary>
        ///     Extrai os dados da string de certificado descriptografada
        /// </summary>
        protected void ExtrairDadosCertificado()
        {
            // Validating overload. GravarRegistroBancoDados calls it after choosing a company for
            // a first installation.
            ExtrairDadosCertificado(true);
        }

        /// <summary>
        ///     Extrai os dados da string de certificado descriptografada
        /// </summary>
        /// <param name="validarDados">Indica se deve validar os dados depois de carregados</param>
        protected void ExtrairDadosCertificado(bool validarDados)
        {
            // Lines before the first header are skipped, because key lines are acted on only
            // inside a recognised section.
            var secao = SecaoRegistro.Ignorada;

            // Without a serial there is no company section to match. The method returns before
            // Limpar, leaving every field and Situacao as they were and skipping Validar.
            if (Util.IsNullOrEmpty(NumeroSerieRegistroPdv))
                return;

            // Parses only when no earlier step has recorded an error. Both public loaders reset
            // Situacao before decrypting.
            if (Situacao.Equals(SituacaoRegistro.SemErro))
            {
                // Clears the licence fields before reading, so a key missing from the new
                // certificate does not keep a value from an earlier load on this instance.
                Limpar();

                string linha = string.Empty;
                string chave = string.Empty;
                string valor = string.Empty;
                // A copy of the non-empty lines, still untrimmed and in their original case.
                var registro = new List<string>(obterLinhasCertificadoDescriptografado());
                bool servicos_ = false;
                // Keys whose values must keep their original case; every other line is upper-cased
                // whole, value included. The match is a prefix test, so the longer AC-SAT linking
                // key must stay ahead of the shorter key it begins with. Otherwise the shorter key
                // would match first, only part of the longer key would be upper-cased, and no
                // branch would recognise it.
                var exceções = new List<string>(
                        new string[] {
                            "codigo_vinculacao_ac_sat_beltaro",
                            "codigo_vinculacao_ac_sat",
                            "chave_cliente_invoicy",
                            "token_sefaz",
                            "mensagem_plantao_suporte_adicional",
                            "mensagem_plantao_sabados",
                            "mensagem_plantao_domingos_e_feriados"}
                        );
                for (int i = 0; i < registro.Count; i++)
                {
                    // Reset for every line. It only tags log messages and has no effect on which
                    // section is chosen.
                    servicos_ = false;
                    bool flagEncontrou= false;
                    string caract = string.Empty;


                    foreach (string p in exceções)
                    {
                        if (registro[i].StartsWith(p, StringComparison.OrdinalIgnoreCase))
                        {
                            flagEncontrou = true;
                            caract = p;
                            break;
                        }
                    }

                    // For a listed key, only the lower-case spelling of the key is upper-cased and
                    // the value is left as written. token_sefaz=AbC1 becomes TOKEN_SEFAZ=AbC1,
                    // while ID_TOKEN_SEFAZ does not start with a listed key, so its whole line,
                    // value included, is upper-cased.
                    if (flagEncontrou)
                    {
                        linha = registro[i].Trim();
                        linha = linha.Replace(caract, caract.ToUpper());
                    }
                    else
                        linha = registro[i].Trim().ToUpper();

                    // Every header first drops back to Ignorada. Keys under an unknown header, or
                    // under another company's header, are skipped until a matching header appears.
                    if (linha.StartsWith("["))
                    {
                        secao = SecaoRegistro.Ignorada;
                        if (linha.ToUpper().StartsWith("[GERAL]"))
                            secao = SecaoRegistro.Geral;
                        else if (linha.ToUpper().StartsWith("[SOFTWARE_HOUSE]"))
                            secao = SecaoRegistro.SoftwareHouse;
                        else if (linha.ToUpper().StartsWith("[IMPRESSORAS_FISCAIS]"))
                            secao = SecaoRegistro.Impressoras;
                        else if (linha.ToUpper().EndsWith("]"))
                        {
                            // Takes the text between the brackets. The line starts with '[', so
                            // IndexOf("]") - 1 is the inner length: a header of 14 digits in
                            // brackets has its ']' at index 15 and yields the 14-digit serial.
                            string serie = linha.Substring(linha.IndexOf("[") + 1, linha.IndexOf("]") - 1);
                            // Removes a SERVICOS_ prefix, so a services section for the same
                            // serial is parsed as the company section too. Keys in either section
                            // overwrite each other in the order they appear in the file.
                            if(serie.Contains("SERVICOS_"))
                            {
                                serie = serie.Replace("SERVICOS_", "");
                                servicos_ = true;                                 
                            }
                            // Only a header made entirely of digits that passes the CNPJ or CPF
                            // check can open a section. It becomes the Empresa section only if it
                            // also equals the installation's serial; other companies' sections
                            // stay Ignorada.
                            if (Util.ObterApenasNumeros(serie) == serie && (Util.CNPJValido(serie) || Util.CPFValido(serie)))
                            {
                                if (Sistema.GerarLogsAdicionais) 
                                    Util.GerarLog(TiposLog.INFORMACAO, "Encontrou número de série: " + serie + (servicos_ ? " - SERVIÇOS": string.Empty));
                                if (serie.Equals(NumeroSerieRegistroPdv))
                                {
                                    secao = SecaoRegistro.Empresa;
                                    if (Sistema.GerarLogsAdicionais)
                                        Util.GerarLog(TiposLog.INFORMACAO, "Encontrou seção EMPRESA" + (servicos_ ? " - SERVIÇOS" : string.Empty));
                                }
                            }
                        }

                        if(secao == SecaoRegistro.Ignorada && Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.INFORMACAO, "Encontrou seção ignorada: " + linha);
                    }
                    else
                    {
                        // Splits at the first '=' only, so a value may itself contain '='. Key and
                        // value are both trimmed.
                        if (linha.Contains("="))
                        {
                            chave = (linha.Substring(0, linha.IndexOf("="))).Trim();
                            valor = (linha.Substring(linha.IndexOf("=") + 1)).Trim();
                        }
                        else
                            chave = linha;

                        // Keys are compared in upper case. An unknown key in any section is
                        // skipped without error.
                        switch (secao)
                        {
                            case SecaoRegistro.Geral:
                                // NUM_SERIE_REGISTO replaces the serial that was decrypted from
                                // the database row. Company headers that come later in the text
                                // are then matched against the new value. The three
                                // support-message keys reach this point with their values in
                                // original case, because they are in the exception list.
                                if (chave == "VERSAO_PERFIL_REGISTRO")
                                    VersaoCertificado = Util.ToVersion(valor);
                                else if (chave == "FORCAR_RENOVACAO")
                                    ForcarRenovacao = valor == "SIM";
                                else if (chave == "NUM_SERIE_REGISTO")
                                    NumeroSerieRegistroPdv = valor;
                                else if (chave == "MENSAGEM_PLANTAO_SUPORTE_ADICIONAL")
                                    this.MensagemPlantaoSuporteAdicional = valor;
                                else if (chave == "MENSAGEM_PLANTAO_SABADOS")
                                    this.MensagemPlantaoSabado = valor;
                                else if (chave == "MENSAGEM_PLANTAO_DOMINGOS_E_FERIADOS")
                                    this.MensagemPlantaoDomingoFeriado = valor;
                                else if (chave == "DATA_BAIXA_CNPJ_MELNOREL")
                                {
                                    if (Sistema.GerarLogsAdicionais)
                                        Util.GerarLog(TiposLog.INFORMACAO, "Encontrou data prevista baixa CNPJ Melnorel: " + valor);
                                    DateTime dataEncontradaBaixaCNPJ;
                                    // Parsed strictly as two-digit day, two-digit month and
                                    // four-digit year separated by slashes, in the invariant
                                    // culture. If parsing fails, the property keeps the MinValue
                                    // set by Limpar.
                                    if (DateTime.TryParseExact(valor, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dataEncontradaBaixaCNPJ))
                                    {
                                        DataPrevistaBaixaCNPJMelnorel = dataEncontradaBaixaCNPJ;
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.INFORMACAO, "Conseguiu converter data prevista baixa CNPJ Beltaro: " + dataEncontradaBaixaCNPJ.ToString("dd/MM/yyyy"));
                                    }
                                    else
                                    {
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.INFORMACAO, "Não conseguiu converter data prevista baixa CNPJ Beltaro: " + dataEncontradaBaixaCNPJ.ToString("dd/MM/yyyy"));
                                    }
                                }
                                break;
                            // Company keys. A repeated key overwrites its earlier value unless a
                            // branch says otherwise.
                            case SecaoRegistro.Empresa:
                                if (chave == "NOME")
                                    RazaoSocial = valor;
                                else if (chave == "NOME_FANTASIA")
                                    NomeFantasia = valor;
                                else if (chave == "ENDERECO")
                                    Endereco = valor;
                                else if (chave == "RUA")
                                    Rua = valor;
                                else if (chave == "NUMERO")
                                    Numero = valor;
                                else if (chave == "IE")
                                    InscricaoEstadual = valor;
                                else if (chave == "CIDADE_ID")
                                    CidadeId = Util.ToInt32(valor);
                                else if (chave == "BAIRRO")
                                    Bairro = valor;
                                else if (chave == "COMPLEMENTO")
                                    ComplementoEndereco = valor;
                                else if (chave == "CIDADE")
                                    Cidade = valor;
                                else if (chave == "UF")
                                {
                                    // Assigned through the setter first, so the value copied to
                                    // CacheDados.UFRegistroCliente is the effective one, already
                                    // replaced when the configuration file sets a UF.
                                    UF = valor;
                                    CacheDados.UFRegistroCliente = this.UF;
                                }
                                else if (chave == "CEP")
                                    CEP = Util.ToInt32(valor);
                                else if (chave == "DATA_EXPIRACAO_ALUGUEL")
                                {
                                    if (Sistema.GerarLogsAdicionais)
                                        Util.GerarLog(TiposLog.INFORMACAO, "Encontrou data expiração aluguel: " + valor);
                                    DateTime dataEncontrada;
                                    // Same strict day/month/year parse. If it fails,
                                    // DataExpiracaoAluguel stays at MinValue and Validar reports
                                    // DataExpiracaoVazia.
                                    if (DateTime.TryParseExact(valor, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dataEncontrada))
                                    {
                                        DataExpiracaoAluguel = dataEncontrada;
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.INFORMACAO, "Conseguiu converter data de expiração aluguel: " + dataEncontrada.ToString("dd/MM/yyyy"));
                                    }
                                    else
                                    {
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.INFORMACAO, "Não conseguiu converter data de expiração aluguel: " + dataEncontrada.ToString("dd/MM/yyyy"));
                                    }
                                }
                                else if (chave == "DATA_ULTIMA_LIBERACAO")
                                {
                                    if (Sistema.GerarLogsAdicionais)
                                        Util.GerarLog(TiposLog.INFORMACAO, "Encontrou data última liberação: " + valor);
                                    DateTime dataEncontrada;
                                    // DATA_ULTIMA_LIBERACAO feeds DataGeracaoCertificado. A failed
                                    // parse leaves MinValue, which Validar reports as
                                    // DataGeracaoCertificadoVazia.
                                    if (DateTime.TryParseExact(valor, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dataEncontrada))
                                    {
                                        DataGeracaoCertificado = dataEncontrada;
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.INFORMACAO, "Conseguiu converter data última liberação: " + dataEncontrada.ToString("dd/MM/yyyy"));
                                    }
                                    else
                                    {
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.INFORMACAO, "Não conseguiu converter data última liberação: " + dataEncontrada.ToString("dd/MM/yyyy"));
                                    }
                                }
                                else if (chave == "NOME_ARQUIVO_BACKUP")
                                    NomeArquivoBackup = valor;
                                else if (chave == "EMPRESA_ID")
                                    IdEmpresa = Util.ToInt64(valor);
                                else if (chave == "CODIGO_CRM")
                                    CodigoCRM = valor;
                                else if (chave == "ATIVO")
                                    ContratoAtivo = valor == "SIM";
                                else if (chave == "EMPRESA_CADASTRO_PESSOA")
                                    IdEmpresaClientes = Util.ToInt64(valor);
                                else if (chave == "EMPRESA_QUITACAO_NOTA_PRAZO")
                                    IdEmpresaQuitacaoNotas = Util.ToInt64(valor);
                                else if (chave == "EMPRESA_QUITACAO_CARTAO_CHEQUE_PRE")
                                    IdEmpresaQuitacaoCheques = Util.ToInt64(valor);
                                else if (chave == "EMPRESA_CADASTRO_CONTA_CORRENTE")
                                    IdEmpresaContasCorrentes = Util.ToInt64(valor);
                                else if (chave == "EMPRESA_CONTAS_PAGAR_COMPRA")
                                    IdEmpresaPagamentoCompras = Util.ToInt64(valor);
                                else if (chave == "TIPO_RENLAZA")
                                {
                                    // WIN is the only value that grants the desktop PDV licence.
                                    // The terminal count is raised to one only when nothing has
                                    // set it yet, so a CERTIFICADO_CAIXA_ADD line that appeared
                                    // earlier keeps its count.
                                    PossuiLicencaCFWinPDV = valor == "WIN";
                                    if (QuantidadeTerminaisPDVLicenciados == 0)
                                        QuantidadeTerminaisPDVLicenciados = 1;
                                }
                                else if (chave == "PRECO_ESPECIAL_CENTRALIZADO")
                                    PrecoEspecialCentralizado = valor == "SIM";
                                else if (chave == "NFE")
                                    PossuiLicencaNotaFiscalEletronica = valor == "SIM";
                                else if (chave == "FEDERAL_CHEQUE")
                                    PossuiLicencaConsultaFederalCheque = valor == "SIM";
                                else if (chave == "COD_FEDERAL_CHEQUE")
                                    CodigoClienteFederalCheque = valor;
                                else if (chave == "COD_US_FEDERAL_CHEQUE")
                                    CodigoUsuarioFederalCheque = valor;
                                else if (chave == "SENHA_US_FEDERAL_CHEQUE")
                                    SenhaUsuarioFederalCheque = valor;
                                else if (chave == "CERTIFICADO_PONTO_ATENDIMENTO")
                                {
                                    // Only the second comma-separated field is used, as the PDA
                                    // terminal count: X,4 gives 4. A value without a comma leaves
                                    // the count unchanged.
                                    string[] versoes = valor.Split(new char[] { ',' });
                                    if (versoes.Length > 1)
                                        QuantidadeTerminaisPDALicenciados = Util.ToInt32(versoes[1]);
                                }
                                else if (chave == "CERTIFICADO_CAIXA_ADD")
                                {
                                    // The second field counts additional terminals, so one is
                                    // added for the base PDV: X,2 gives 3. When this line comes
                                    // after TIPO_RENLAZA, it replaces that default of 1.
                                    string[] versoes = valor.Split(new char[] { ',' });
                                    if (versoes.Length > 1)
                                        QuantidadeTerminaisPDVLicenciados = Util.ToInt32(versoes[1]) + 1;
                                }
                                else if (chave.Contains("NUMERO_SERIE_AUTORIZADO_"))
                                {
                                    // Every key containing NUMERO_SERIE_AUTORIZADO_ adds one
                                    // authorised printer holding the raw upper-cased value, so the
                                    // list grows in file order.
                                    Data.ImpressoraRegistro impressora = new Data.ImpressoraRegistro();
                                    impressora.StringImpressoraECF = valor;
                                    NumerosSerieECF.Add(impressora);
                                }
                                else if (chave == "TEF_PAYGO")
                                    PossuiLicencaTEFPayAndGo = valor == "SIM";
                                else if (chave == "TEF_DISCADO")
                                    PossuiLicencaTEFDiscado = valor == "SIM";
                                else if (chave == "TEF_CAPPTA")
                                    PossuiLicencaTEFCappta = valor == "SIM";
                                else if (chave == "TEF_AUTTAR")
                                    PossuiLicencaTEFAuttar = valor == "SIM";
                                else if (chave == "TEF_SITEF")
                                    PossuiLicencaTEFSitef = valor == "SIM";
                                else if (chave == "TEF_DTEF" || chave == "TEL_DTEF" || chave == "TEF_DTEF_ILIMITADO")
                                {
                                    // The three TEF keys here share one flag that can only be
                                    // switched on: once any of them says SIM, a later NAO for
                                    // another of them leaves the flag set.
                                    if (!PossuiLicencaTEFDTEF)
                                    {
                                        PossuiLicencaTEFDTEF = valor == "SIM";
                                    }
                                }
                                else if (chave == "POS_DTEF")
                                    PossuiLicensaPOSDTEF = valor == "SIM";
                                else if (chave == "SITEF_X25")
                                    PossuiLicencaSitefX25 = valor == "SIM";
                                else if (chave == "CONEXAO_LYRA")
                                    PossuiLicencaConexaoLyra = valor == "SIM";
                                else if (chave == "SITEF_LYRA")
                                    PossuiLicencaSitefLyra = valor == "SIM";
                                else if (chave == "SAT_FISCAL_LOCAL" || chave == "SAT_FISCAL_BELTARO")
                                {
                                    // Same one-way rule for the two SAT keys: either one set to
                                    // SIM grants PossuiLicencaSAT.
                                    if (!PossuiLicencaSAT)
                                        PossuiLicencaSAT = (valor == "SIM");
                                }
                                else if (chave == "CODIGO_VINCULACAO_AC_SAT")
                                    CodigoVinculacaoACSAT_Melnorel = valor;
                                else if (chave == "CODIGO_VINCULACAO_AC_SAT_BELTARO")
                                    CodigoVinculacaoACSAT_Beltaro = valor;
                                else if (chave == "NFCE_NUVEM")
                                    PossuiLicencaNFCeNuvem = valor == "SIM";
                                else if (chave == "NFCE_LOCAL")
                                    PossuiLicencaNFCeLocal = valor == "SIM";
                                else if (chave == "CHAVE_CLIENTE_INVOICY")
                                    ChaveClienteInvoicy_NFCe = valor;
                                else if (chave == "ID_TOKEN_SEFAZ")
                                    IDTokenSefaz_CSC_NFCe = valor;
                                else if (chave == "TOKEN_SEFAZ")
                                    TokenSefaz_CSC_NFCe = valor;
                                else if (chave == "NFSE_NUVEM")
                                    PossuiLicencaNFSeNuvem = valor == "SIM";
                                else if (chave == "POSTO_GARAGEM")
                                    PostoGaragem = valor == "SIM";
                                else if (chave == "SUPORTE_ESTENDIDO_22HS")
                                    PossuiSuporteEstendido = valor == "SIM";
                                else if (chave == "AUTOMACAO_BOMBAS")
                                    PossuiLicencaAutomacaoBombasOuTanques = valor == "SIM";
                                else if (chave == "NFE_CONJUGADA")
                                    EmitirNFeConjugada = valor == "SIM";
                                else if (chave == "INTEGRACAO_IFOOD_MERCADO")
                                    PossuiLicencaIFoodMercado = valor == "SIM";
                                else if (chave == "INTEGRACAO_IFOOD")
                                    PossuiLicencaIfood = valor == "SIM";
                                else if (chave == "INTEGRACAO_QR_BELTARO")
                                    PossuiLicencaQRBeltaro = valor == "SIM";
                                else if (chave == "INTEGRACAO_VELOE")
                                {
                                    // This integration key also switches on the shared TEF flag
                                    // when it is SIM, but never clears it.
                                    PossuiLicencaVeloe = valor == "SIM";
                                    if (!PossuiLicencaTEFDTEF)
                                        PossuiLicencaTEFDTEF = valor == "SIM";
                                }
                                else if (chave == "ID_VELOE")
                                    IdVeloe = valor;
                                else if (chave == "INTEGRACAO_IPIRANGA")
                                    PossuiIntegracaoIpiranga = valor == "SIM";
                                else if (chave == "PLANO_MARKETING")
                                    PossuiPlanoMarketing = valor == "SIM";
                                else if (chave == "BANDEIRA")
                                    Bandeira = valor;
                                else if (chave == "INTEGRACAO_SMART_POS_BELTARO")
                                {
                                    // One-way, like the shared TEF flag: repeated keys cannot
                                    // switch it back off.
                                    if (!PossuiLicencaSmartPos)
                                        PossuiLicencaSmartPos = valor == "SIM";
                                }
                                else if (chave == "VALIDA_LIC_SMART_POS")
                                    ValidaLicSmartPos = valor == "SIM";
                                else if (chave == "MODO_AUTOATENDIMENTO")
                                    PossuiLicencaAutoAtendimento = valor == "SIM";
                                //App99
                                else if (chave == "LIC_MENSAL_INTEGRACAO_99_APP")
                                    PossuiLicencaApp99 = valor == "SIM";
                                break;
                            case SecaoRegistro.SoftwareHouse:
                                // Software-house keys fill InformacoesAplicativo. That object is
                                // created once and never replaced by Limpar, so its values persist
                                // across loads until a key overwrites them.
                                if (chave == "RAZAO_SOCIAL")
                                    InformacoesAplicativo.RazaoSocial = valor;
                                else if (chave == "NOME_FANTASIA")
                                    InformacoesAplicativo.NomeFantasia = valor;
                                else if (chave == "TELEFONE")
                                    InformacoesAplicativo.Telefone = valor;
                                else if (chave == "WEB_SITE")
                                    InformacoesAplicativo.WebSite = valor;
                                else if (chave == "EMAIL_SUPORTE")
                                    InformacoesAplicativo.EMailSuporte = valor;
                                else if (chave == "SENHA_EMAIL_SUPORTE")
                                    InformacoesAplicativo.SenhaEMailSuporte = valor;
                                else if (chave == "TELEFONE")
                                    InformacoesAplicativo.ServidoSMTP = valor;
                                else if (chave == "MENSAGEM_APLICATIVO_LINHA1")
                                    InformacoesAplicativo.MensagemAplicativoLinha1 = valor;
                                else if (chave == "MENSAGEM_APLICATIVO_LINHA2")
                                    InformacoesAplicativo.MensagemAplicativoLinha2 = valor;
                                break;
                            case SecaoRegistro.Ignorada:
                                break;
                        }
                    }
                }

                #region Verifica se deve ler as empresas de cadastro de cliente quando a mesma for definida por número de série

                // IdEmpresaClientes may hold either a company id or a company's numeric serial;
                // this loop turns a serial into that company's IdEmpresa. A value equal to the
                // digits of the company whose EMPRESA_ID is 7 becomes 7, and a value already equal
                // to some IdEmpresa is kept. Companies are checked in list order and the first
                // match stops the search.
                if (IdEmpresaClientes > 0)
                {
                    // The company list is loaded only on first need, from the same encrypted text.
                    // That call resets Situacao and can set an error such as ErroCriptografia.
                    // Validar never sets SemErro, so such an error survives validation.
                    if (Util.IsNullOrEmpty(Empresas)) CarregarListaEmpresasCertificado(StringCriptografada);
                    foreach (var empresa in Empresas)
                    {
                        if (IdEmpresaClientes == empresa.IdEmpresa)
                            break;

                        if (IdEmpresaClientes == Util.ToInt64(empresa.NumeroSerieRegistro))
                        {
                            IdEmpresaClientes = empresa.IdEmpresa;
                            break;
                        }
                    }
                }

                #endregion

                #region Verifica se deve ler as empresas de contas correntes quando a mesma for definida por número de série

                // Same serial-to-id resolution for the current-accounts company.
                if (IdEmpresaContasCorrentes > 0)
                {
                    if (Util.IsNullOrEmpty(Empresas)) CarregarListaEmpresasCertificado(StringCriptografada);
                    foreach (var empresa in Empresas)
                    {
                        if (IdEmpresaContasCorrentes == empresa.IdEmpresa)
                            break;

                        if (IdEmpresaContasCorrentes == Util.ToInt64(empresa.NumeroSerieRegistro))
                        {
                            IdEmpresaContasCorrentes = empresa.IdEmpresa;
                            break;
                        }
                    }
                }

                #endregion

                #region Verifica se deve ler as empresas de pagamentos de compras quando a mesma for definida por número de série

                // Same serial-to-id resolution for the purchase-payments company.
                if (IdEmpresaPagamentoCompras > 0)
                {
                    if (Util.IsNullOrEmpty(Empresas)) CarregarListaEmpresasCertificado(StringCriptografada);
                    foreach (var empresa in Empresas)
                    {
                        if (IdEmpresaPagamentoCompras == empresa.IdEmpresa)
                            break;

                        if (IdEmpresaPagamentoCompras == Util.ToInt64(empresa.NumeroSerieRegistro))
                        {
                            IdEmpresaPagamentoCompras = empresa.IdEmpresa;
                            break;
                        }
                    }
                }

                #endregion

                #region Verifica se deve ler as empresas de quitacoes de cheque quando a mesma for definida por número de série

                // Same serial-to-id resolution for the card and cheque settlement company.
                if (IdEmpresaQuitacaoCheques > 0)
                {
                    if (Util.IsNullOrEmpty(Empresas)) CarregarListaEmpresasCertificado(StringCriptografada);
                    foreach (var empresa in Empresas)
                    {
                        if (IdEmpresaQuitacaoCheques == empresa.IdEmpresa)
                            break;

                        if (IdEmpresaQuitacaoCheques == Util.ToInt64(empresa.NumeroSerieRegistro))
                        {
                            IdEmpresaQuitacaoCheques = empresa.IdEmpresa;
                            break;
                        }
                    }
                }

                #endregion

                #region Verifica se deve ler as empresas de quitacoes quando a mesma for definida por número de série

                // Same serial-to-id resolution for the note settlement company.
                if (IdEmpresaQuitacaoNotas > 0)
                {
                    if (Util.IsNullOrEmpty(Empresas)) CarregarListaEmpresasCertificado(StringCriptografada);
                    foreach (var empresa in Empresas)
                    {
                        if (IdEmpresaQuitacaoNotas == empresa.IdEmpresa)
                            break;

                        if (IdEmpresaQuitacaoNotas == Util.ToInt64(empresa.NumeroSerieRegistro))
                        {
                            IdEmpresaQuitacaoNotas = empresa.IdEmpresa;
                            break;
                        }
                    }
                }

                #endregion

                // Validation runs after the id resolution, so it sees final values. Without
                // validation, only parse and decryption errors ever reach Situacao.
                if (validarDados)
                    Validar();
            }
        }

        /// <summary>
        /// Turns CRLF and lone CR into LF, then drops empty entries so callers never see blank
        /// lines. Lines keep their surrounding spaces and original case. StringDescriptografada
        /// must already be set.
        /// </summary>
        private string[] obterLinhasCertificadoDescriptografado()
        {
            string stringCertificado = StringDescriptografada.Replace("\r\n", "\n").Replace("\r", "\n");

            return stringCertificado.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        ///     Extrai os dados da string de certificado descriptografada
        /// </summary>
        protected void ExtrairDadosEmpresasCertificado()
        {
            // Starts in Geral, so nothing before the first numeric header is read. Unlike
            // ExtrairDadosCertificado, it keeps every numeric section: there is no CNPJ or CPF
            // check and no comparison with the installation's serial.
            var secao = SecaoRegistro.Geral;
            if (Situacao.Equals(SituacaoRegistro.SemErro))
            {
                string linha = string.Empty;
                string[] chaveValor = null;
                string chave = string.Empty;
                string valor = string.Empty;

                var registro = new List<string>(obterLinhasCertificadoDescriptografado());

                // The company currently being filled. It is added to Empresas when a later header
                // closes it, or after the loop.
                Empresa empresa = new Empresa();
                for (int i = 0; i < registro.Count; i++)
                {
                    // verifica se a linha atual define uma nova seção
                    linha = registro[i].Trim().ToUpper();
                    if (linha.StartsWith("[") && linha.EndsWith("]"))
                    {
                        // Inner text of the header, taken with the same bracket arithmetic as in
                        // ExtrairDadosCertificado.
                        valor = linha.Substring(linha.IndexOf("[") + 1, linha.IndexOf("]") - 1);
                        // verifica se a linha é um número de série
                        if (Util.ObterApenasNumeros(valor) == valor)
                        {
                            // A numeric header closes the current company and opens a new one. A
                            // header that repeats the serial of the current company replaces it
                            // with an empty Empresa, so the data read under the first header is
                            // dropped.
                            if (empresa.NumeroSerieRegistro != null && empresa.NumeroSerieRegistro != valor)
                                Empresas.Add(empresa);
                            empresa = new Empresa();
                            secao = SecaoRegistro.Empresa;
                            empresa.NumeroSerieRegistro = valor;
                        }
                        else if (empresa.NumeroSerieRegistro != null && !Empresas.Contains(empresa) && empresa.NumeroSerieRegistro != valor)
                        {
                            // A non-numeric header such as [SOFTWARE_HOUSE] or a SERVICOS_ section
                            // also closes the current company, but secao stays Empresa. The fresh
                            // Empresa has no serial, so the keys that follow fill an object that
                            // is never added.
                            Empresas.Add(empresa);
                            empresa = new Empresa();
                        }
                    }
                    else
                    {
                        // verifica em qual secao esta procura a chave e o valor
                        if (secao == SecaoRegistro.Empresa)
                        {
                            if (linha.Contains("="))
                            {
                                // Splits at every '=', so only the text between the first and
                                // second '=' becomes the value. Neither part is trimmed, so a line
                                // such as NOME = X does not match NOME.
                                chaveValor = linha.Split(new string[] { "=" }, StringSplitOptions.None);
                                chave = chaveValor[0];
                                valor = chaveValor[1];
                            }
                            else
                                chave = linha;
                        }
                        else
                            chave = linha;

                        switch (secao)
                        {
                            case SecaoRegistro.Empresa:
                                if (chave == "NOME")
                                    empresa.RazaoSocial = valor;
                                else if (chave == "NOME_FANTASIA")
                                    empresa.NomeFantasia = valor;
                                else if (chave == "EMPRESA_ID")
                                    empresa.IdEmpresa = Util.ToInt64(valor);
                                else if (chave == "CODIGO_CRM")
                                    empresa.CodigoCRM = Util.ToInt64(valor);
                                else if (chave == "TIPO_EMPRESA")
                                {
                                    // Compared case-insensitively. After accents are removed,
                                    // anything beginning with unic counts as UNICA. An unknown
                                    // value leaves Tipo as it was.
                                    if (valor.ToLower() == "matriz")
                                        empresa.Tipo = Data.Enum.TiposEmpresa.MATRIZ;
                                    else if (valor.ToLower() == "filial")
                                        empresa.Tipo = Data.Enum.TiposEmpresa.FILIAL;
                                    else if (Util.RemoverAcentos(valor).ToLower().StartsWith("unic"))
                                        empresa.Tipo = Data.Enum.TiposEmpresa.UNICA;
                                }
                                break;
                        }
                    }
                }
                // Adds the last company, which no later header closed.
                if (empresa.NumeroSerieRegistro != null && !Empresas.Contains(empresa))
                    Empresas.Add(empresa);
            }
        }

        /// <summary>
        ///     Limpa as informacoes do registro
        /// </summary>
        protected void Limpar()
        {
            // Covers the fields the company section usually sets. ContratoAtivo, ForcarRenovacao,
            // VersaoCertificado, Rua, Numero, InscricaoEstadual, CidadeId, the integration and
            // module flags declared after PossuiLicensaPOSDTEF, Empresas and InformacoesAplicativo
            // are not reset here.
            RazaoSocial = string.Empty;
            NomeFantasia = string.Empty;
            Endereco = string.Empty;
            Bairro = string.Empty;
            Cidade = string.Empty;
            // Goes through the setter, so a configured UF survives the reset.
            UF = string.Empty;
            CEP = 0;
            DataExpiracaoAluguel = DateTime.MinValue;
            DataGeracaoCertificado = DateTime.MinValue;
            NomeArquivoBackup = string.Empty;
            IdEmpresa = 0;
            IdEmpresaClientes = 0;
            IdEmpresaQuitacaoNotas = 0;
            IdEmpresaQuitacaoCheques = 0;
            IdEmpresaContasCorrentes = 0;
            IdEmpresaPagamentoCompras = 0;

            // A new list rather than Clear, so a reference to the previous list keeps its entries.
            NumerosSerieECF = new List<Data.ImpressoraRegistro>();

            PossuiLicencaAutomacaoBombasOuTanques = false;
            PossuiLicencaCFWinPDV = false;
            PossuiLicencaConexaoLyra = false;
            PossuiLicencaConsultaFederalCheque = false;
            PossuiLicencaNFCeLocal = false;
            PossuiLicencaNFCeNuvem = false;
            PossuiLicencaNFSeNuvem = false;
            PossuiLicencaNotaFiscalEletronica = false;
            PossuiLicencaSAT = false;
            PossuiLicencaSitefLyra = false;
            PossuiLicencaSitefX25 = false;
            PossuiLicencaTEFAuttar = false;
            PossuiLicencaTEFCappta = false;
            PossuiLicencaTEFDiscado = false;
            PossuiLicencaTEFPayAndGo = false;
            PossuiLicencaTEFSitef = false;
            PossuiLicencaTEFDTEF = false;
            PossuiLicensaPOSDTEF = false;
            PossuiSuporteEstendido = false;
            PostoGaragem = false;
            QuantidadeTerminaisPDALicenciados = 0;
            QuantidadeTerminaisPDVLicenciados = 0;
            CodigoVinculacaoACSAT_Melnorel = string.Empty;
            CodigoVinculacaoACSAT_Beltaro = string.Empty;
            DataPrevistaBaixaCNPJMelnorel = DateTime.MinValue;
        }

        /// <summary>
        ///     Valida os campos obrigatorios do registro
        /// </summary>
        protected void Validar()
        {
            // Copies RazaoSocial into an empty NomeFantasia before any check, so this fallback
            // happens even when a later check fails.
            if (string.Empty.Equals(NomeFantasia))
                NomeFantasia = this.RazaoSocial;

            // Checks run in a fixed order and only the first failure is recorded. Situacao is
            // never set back to SemErro here, so an earlier error remains when every check passes.
            if (string.Empty.Equals(NumeroSerieRegistroPdv))
            {
                Situacao = SituacaoRegistro.NumeroSerieVazio;
            }
            else if (!Util.CNPJValido(NumeroSerieRegistroPdv) && !Util.CPFValido(NumeroSerieRegistroPdv))
            {
                // The serial must be a valid CNPJ or a valid CPF.
                Situacao = SituacaoRegistro.NumeroSerieInvalido;
            }
            else if (DataExpiracaoAluguel.Equals(DateTime.MinValue))
            {
                Situacao = SituacaoRegistro.DataExpiracaoVazia;
            }
            else if (DataGeracaoCertificado.Equals(DateTime.MinValue))
            {
                Situacao = SituacaoRegistro.DataGeracaoCertificadoVazia;
            }
            else if (string.Empty.Equals(RazaoSocial))
            {
                Situacao = SituacaoRegistro.NomeEmpresaVazio;
            }
            else if (string.Empty.Equals(Endereco))
            {
                Situacao = SituacaoRegistro.EnderecoEmpresaVazio;
            }
            else if (string.Empty.Equals(Bairro))
            {
                Situacao = SituacaoRegistro.BairroEmpresaVazio;
            }
            else if (string.Empty.Equals(Cidade))
            {
                Situacao = SituacaoRegistro.CidadeEmpresaVazio;
            }
            else if (string.Empty.Equals(UF))
            {
                Situacao = SituacaoRegistro.EstadoEmpresaVazio;
            }
            else if (!(CEP > 0))
            {
                // Any CEP of zero or below fails here.
                Situacao = SituacaoRegistro.CEPEmpresaVazio;
            }
            else if (IdEmpresa == 0)
            {
                Situacao = SituacaoRegistro.IdentificacaoEmpresaInvalida;
            }
            else if ((CacheDados.ExecutandoAplicativoPDA && Sistema.ObterDiaUtil(DataExpiracaoAluguel.AddDays(30)) < DateTime.Today) || (!CacheDados.ExecutandoAplicativoPDA && (Sistema.ObterDiaUtil(DataExpiracaoAluguel) < DateTime.Today)))
            {
                // A PDA run compares ObterDiaUtil(rental expiry + 30 days) with today; any other
                // run compares ObterDiaUtil(rental expiry). The check fails only when that result
                // is strictly before today, so a result equal to today still passes.
                Situacao = SituacaoRegistro.DataLicencaExpirada;
                // The log is skipped while data replication runs, but Situacao is set either way.
                if (!CacheDados.ProcessandoReplicacaoDados)
                    Util.GerarLog(TiposLog.INFORMACAO, "Erro no certificado - Data de licença expirada: " + (CacheDados.ExecutandoAplicativoPDA ? Sistema.ObterDiaUtil(DataExpiracaoAluguel.AddDays(30)) : Sistema.ObterDiaUtil(DataExpiracaoAluguel)).ToString("dd/MM/yyyy"));
            }
            else if (Sistema.ObterDataExpiracaoCertificado(DataGeracaoCertificado) < DateTime.Today)
            {
                // The certificate's own validity date is derived from its release date by
                // Sistema.ObterDataExpiracaoCertificado. The check fails once that date is before
                // today.
                Situacao = SituacaoRegistro.DataLiberacaoInvalida;
                if (!CacheDados.ProcessandoReplicacaoDados)
                    Util.GerarLog(TiposLog.INFORMACAO, "Erro no certificado - Data de validade expirada. Gerado em " + DataGeracaoCertificado.ToString("dd/MM/yyyy"));
            }
            else if (CacheDados.ExecutandoAplicativoPDV && !PossuiLicencaCFWinPDV)
            {
                // The licence checks depend on which application the CacheDados flags say is
                // running. A process that is neither PDV nor PDA skips both checks.
                Situacao = SituacaoRegistro.NaoPossuiLicencaCFWinPDV;
            }
            else if (CacheDados.ExecutandoAplicativoPDA && (QuantidadeTerminaisPDALicenciados <= 0))
            {
                Situacao = SituacaoRegistro.NaoPossuiLicencaCFWinPDA;
            }
            else if (!ContratoAtivo)
            {
                // Checked last, so an inactive contract is reported only when every other rule
                // passes.
                Situacao = SituacaoRegistro.NaoPossuiContratoAtivo;
            }
        }

        /// <summary>
        ///     Retorna o código da empresa do cadastro de clientes ou o código da empresa principal
        ///     do registro do cliente caso o primeiro não esteja definido.
        /// </summary>
        public long ObterIdEmpresaClientes()
        {
            // Zero means not configured and falls back to IdEmpresa. After parsing, a value given
            // as a serial has already been turned into an id. The four methods below follow the
            // same rule.
            return IdEmpresaClientes == 0 ? IdEmpresa : IdEmpresaClientes;
        }

        /// <summary>
        ///     Retorna o código da empresa das quitações de notas pré-pagas ou o código da empresa principal
        ///     do registro do cliente caso o primeiro não esteja definido.
        /// </summary>
        public long ObterIdEmpresaQuitacaoNotas()
        {
            return IdEmpresaQuitacaoNotas == 0 ? IdEmpresa : IdEmpresaQuitacaoNotas;
        }

        /// <summary>
        ///     Retorna o código da empresa das quitações de cheques e cartões pré-datados ou o código da empresa principal
        ///     do registro do cliente caso o primeiro não esteja definido.
        /// </summary>
        public long ObterIdEmpresaQuitacaoCheques()
        {
            return IdEmpresaQuitacaoCheques == 0 ? IdEmpresa : IdEmpresaQuitacaoCheques;
        }

        /// <summary>
        ///     Retorna o código da empresa do cadastro de contas correntes ou o código da empresa principal
        ///     do registro do cliente caso o primeiro não esteja definido.
        /// </summary>
        public long ObterIdEmpresaContasCorrentes()
        {
            return IdEmpresaContasCorrentes == 0 ? IdEmpresa : IdEmpresaContasCorrentes;
        }

        /// <summary>
        ///     Retorna o código da empresa do cadastro de contas a pagar de compras ou o código da empresa principal
        ///     do registro do cliente caso o primeiro não esteja definido.
        /// </summary>
        public long ObterIdEmpresaPagamentoCompras()
        {
            return IdEmpresaPagamentoCompras == 0 ? IdEmpresa : IdEmpresaPagamentoCompras;
        }

        /// <summary>
        ///     Carrega o REGISTRO da tabela NFC armazenado na base de dadoss
        /// </summary>
        /// <returns>REGISTRO armazenado na base de dados</returns>
        public static Data.Certificado ObterRegistroBancoDados(ISession sessao)
        {
            Data.Certificado certificado = null;

            try
            {
                // Reads at most one row with no ordering, so the table is treated as holding a
                // single certificate. UniqueResult gives null when the table is empty.
                ICriteria criteria = sessao.CreateCriteria<Data.Certificado>();
                criteria.SetMaxResults(1);
                certificado = criteria.UniqueResult<Data.Certificado>();
            }
            catch (Exception e)
            {
                // A query failure is only logged and the method returns null, so callers cannot
                // tell an empty table from a failed query.
                Sistema.RegistrarEvento(string.Format("Erro ao recuperar certificado do Banco de dados ({0})", Util.GetExceptionDetails(e)));
            }

            return certificado;
        }

        /// <summary>
        /// Rewrites DATA_EXPIRACAO_ALUGUEL and DATA_ULTIMA_LIBERACAO in the registro's decrypted
        /// text, encrypts it again and saves it without the company check. The registro must
        /// already be loaded, because the text and the serial both come from it. Its Situacao is
        /// not recomputed, so if the last load recorded any error, GravarRegistroBancoDados throws.
        /// The date properties keep their old values until the next load.
        /// </summary>
        public static bool AtualizarDatasCertificado(Registro registro, DateTime dataLiberacao, DateTime dataAluguel)
        {
            var certificado = registro.obterLinhasCertificadoDescriptografado();

            string valor = string.Empty;
            string[] chaveValor = null;
            string chave = string.Empty;
            string chaveValorAlterados = string.Empty;
            SecaoRegistro secao = SecaoRegistro.Geral;

            string linhaAlterada;

            // Lines are used as stored: untrimmed and in original case. Each is copied back
            // unchanged unless it is rewritten below.
            foreach (var linha in certificado)
            {
                // verifica se a linha atual define uma nova seção
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                {
                    // Headers are recognised on the raw line, so a header with surrounding spaces
                    // is not seen as one and the previous section continues.
                    valor = linha.Substring(linha.IndexOf("[") + 1, linha.IndexOf("]") - 1).ToUpper();
                    // verifica se a seção é de alguma das seções informadas, caso contrário ignora os dados do registro
                    if (valor.Equals("GERAL") || valor.Equals("SOFTWARE_HOUSE") || valor.Equals("IMPRESSORAS_FISCAIS"))
                    {
                        // The named sections are skipped.
                        secao = SecaoRegistro.Ignorada;
                    }
                    else
                    {
                        // A numeric header opens Empresa only when it equals the installation's
                        // serial and is a valid CNPJ or CPF. A SERVICOS_ header for the same
                        // company does not match, so the dates in that section are not rewritten.
                        if ((valor.Equals(registro.NumeroSerieRegistroPdv)) && (Util.CNPJValido(valor) || Util.CPFValido(valor)))
                            secao = SecaoRegistro.Empresa;
                        else
                            secao = SecaoRegistro.Ignorada;
                    }
                }

                // The header line itself also reaches this branch, but it has no '=' and is copied
                // unchanged.
                if (secao == SecaoRegistro.Empresa)
                {
                    if (linha.Contains("="))
                    {
                        // The key is upper-cased for comparison only. A rewritten line is written
                        // out as the upper-case key, '=' and the new date as day/month/year. The
                        // key is not trimmed, so a key with spaces before '=' is left alone.
                        chaveValor = linha.ToUpper().Split(new string[] { "=" }, StringSplitOptions.None);
                        chave = chaveValor[0];
                        valor = chaveValor[1];

                        if (chave == "DATA_EXPIRACAO_ALUGUEL")
                            linhaAlterada = chave + "=" + dataAluguel.ToString("dd/MM/yyyy");
                        else if (chave == "DATA_ULTIMA_LIBERACAO")
                            linhaAlterada = chave + "=" + dataLiberacao.ToString("dd/MM/yyyy");
                        else
                            linhaAlterada = linha;
                    }
                    else
                        linhaAlterada = linha;
                }
                else
                    linhaAlterada = linha;


                // Every line is joined back with CRLF. Blank lines dropped during the split do not
                // return.
                chaveValorAlterados = chaveValorAlterados + linhaAlterada + "\r\n";
            }

            // Guarda a nova String do certificado descriptografada
            registro.StringDescriptografada = chaveValorAlterados;

            //Pega a String nova que foi armazenada na propriedade StringDescriptografada e guarda a string registro criptografada
            registro.StringCriptografada = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaRegistro, registro.StringDescriptografada);

            //Pega a String nova que foi armazenada registro.StringCriptografada e guarda dentro da propridade StringCriptografada e grava no BD
            return GravarRegistroBancoDados(registro, Sistema.Sessao, false);
        }

        /// <summary>
        /// Same query using the shared Sistema.Sessao.
        /// </summary>
        public static Data.Certificado ObterRegistroBancoDados()
        {
            return ObterRegistroBancoDados(Sistema.Sessao);
        }

        /// <summary>
        ///     Grava o registro do cliente na tabela de registros
        /// </summary>
        /// <param name="registro">Registro do cliente</param>
        /// <param name="sessao">Sessão ativa de acesso ao banco de dados</param>
        public static bool GravarRegistroBancoDados(Registro registro, ISession sessao, bool validarEmpresa)
        {
            // Refuses to save a registro whose last load or validation failed. This throws before
            // any transaction is opened.
            if (registro.ContemErro)
                throw new Exception(string.Format("Problema com o certificado: {0}", registro.MensagemSituacao));

            // Reads at most one row, as ObterRegistroBancoDados does, but query errors are not
            // caught here.
            var filtro = sessao.CreateCriteria<Data.Certificado>();
            filtro.SetMaxResults(1);
            var certificado = filtro.UniqueResult<Data.Certificado>();

            DAO.LimparSessaoAcessoBancoDados(sessao);

            // Everything from here on runs in one transaction. Any exception rolls it back and is
            // rethrown as a new Exception built from Util.GetExceptionDetails.
            var transacao = sessao.BeginTransaction();
            try
            {
                // A missing row, or a row with an empty serial or empty certificate, is treated as
                // a first installation. A new row is built, and a company must be chosen from
                // registro.Empresas, which CarregarListaEmpresasCertificado is expected to have
                // filled.
                if (certificado == null || Util.IsNullOrEmpty(certificado.CertificadoEmpresa) || Util.IsNullOrEmpty(certificado.Empresa))
                {
                    // Grava o registro do cliente no banco de dados
                    certificado = new Data.Certificado();
                    var empresa = new Empresa();
                    // With exactly one company it is taken without asking. Otherwise the user
                    // picks one from a grid of serial and razão social, and cancelling returns
                    // false before anything is saved or committed.
                    if (registro.Empresas.Count == 1)
                        empresa = registro.Empresas[0];
                    else
                    {
                        // Mostra uma janela de opções para a seleção da empresa
                        List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                        colunas.Add(new ColunaGridSelecao() { Descricao = "Número de Série", Propriedade = "NumeroSerieRegistro", TipoCampo = TiposCampoPesquisa.Inteiro, LarguraMinima = 100 });
                        colunas.Add(new ColunaGridSelecao() { Descricao = "Razão Social", Propriedade = "RazaoSocial", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 400 });
                        var retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Empresas", colunas, registro.Empresas, "Selecione a empresa :");

                        if (retorno.Resultado.Equals(TiposRetornoComunicacaoUsuario.Cancelado))
                            return false;
                        empresa = retorno.Conteudo as Empresa;
                    }

                    // The chosen serial becomes the installation's serial, and the certificate is
                    // parsed and validated again for that company, so an expired or incomplete
                    // section aborts the save.
                    registro.NumeroSerieRegistroPdv = empresa.NumeroSerieRegistro;
                    registro.ExtrairDadosCertificado();
                    if (registro.ContemErro)
                        throw new Exception(string.Format("Problema com o certificado: {0}", registro.MensagemSituacao));

                    // Stores the serial encrypted with the registry key, in the form
                    // CarregarDadosCertificado later decrypts from the Empresa column.
                    certificado.Empresa = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaRegistro, empresa.NumeroSerieRegistro);
                    certificado.CertificadoEmpresa = registro.StringCriptografada;
                    certificado.ForcarRenovacao = false;
                    sessao.Save(certificado);
                }
                else
                {
                    // An existing row keeps its stored serial and only receives the new
                    // certificate text. ForcarRenovacao is cleared in both branches.
                    certificado.CertificadoEmpresa = registro.StringCriptografada;
                    certificado.ForcarRenovacao = false;
                    if (validarEmpresa)
                    {
                        // The row already holds the new text at this point, so registroBD parses
                        // the new certificate for the company whose serial is stored in the row.
                        var registroBD = new Registro();
                        registroBD.CarregarDadosCertificado(certificado);
                        // The stored company must appear among the new certificate's companies. If
                        // it does not, the user is shown its serial formatted as CNPJ or CPF, with
                        // its trade name or razão social, and false is returned without updating
                        // the row.
                        if (registro.Empresas.Where(n => n.NumeroSerieRegistro.Equals(registroBD.NumeroSerieRegistroPdv)).Count() == 0)
                        {
                            string razaoeNomeFantasiaBD = registroBD.NomeFantasia;
                            if (Util.IsNullOrTrimEmpty(razaoeNomeFantasiaBD))
                                razaoeNomeFantasiaBD = registroBD.RazaoSocial;

                            string cnpjCliente = registroBD.NumeroSerieRegistroPdv;
                            if (Util.CNPJValido(cnpjCliente))
                                cnpjCliente = Util.FormatarCNPJ(cnpjCliente);
                            else if (Util.CPFValido(cnpjCliente))
                                cnpjCliente = Util.FormatarCPF(cnpjCliente);

                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A empresa licenciada no " +
                                                                               Util.ModuloName + " (" +
                                                                               cnpjCliente +
                                                                               (Util.IsNullOrTrimEmpty(razaoeNomeFantasiaBD) ? string.Empty : " - " + razaoeNomeFantasiaBD) +
                                                                               ") não consta no certificado informado.\nEntre em contato com o suporte técnico.",
                                                                               Data.Enum.TiposMensagem.Erro);
                            return false;
                        }
                        else
                        {
                            // Parses the new text once more for the stored company and throws on
                            // any error, which rolls the update back.
                            var registroTeste = new Registro();
                            registroTeste.CarregarDadosCertificado(certificado);
                            if (registroTeste.ContemErro)
                                throw new Exception(string.Format("Problema com o certificado: {0}", registroTeste.MensagemSituacao));
                        }
                    }
                    sessao.Update(certificado);
                }

                transacao.Commit();
                return true;
            }
            catch (Exception e)
            {
                // Undoes the insert or update before rethrowing. The early cancel and
                // company-mismatch returns leave this block without reaching Commit.
                transacao.Rollback();
                throw new Exception(string.Format(Util.GetExceptionDetails(e)));
            }
        }

        /// <summary>
        ///     Obtém o REGISTRO do cliente salvo como arquivo
        /// </summary>
        /// <param name="caminho">Local do arquivo a ser lido</param>
        public static string ObterRegistroArquivo(string caminho)
        {
            // A missing file raises a plain Exception with a Portuguese message.
            if (!File.Exists(caminho))
                throw new Exception("O local do arquivo informado não existe.");

            // Reads the whole file using the system's default ANSI code page and returns the text
            // unchanged. The text is still encrypted, and no decryption happens here.
            using (var arquivo = new StreamReader(caminho, Encoding.Default))
            {
                string certificado = arquivo.ReadToEnd();
                arquivo.Close();
                return certificado;
            }
        }

        /// <summary>
        ///     Grava o REGISTRO do cliente salvo como arquivo
        /// </summary>
        /// <param name="certificadoDescriptografado">String de certificado do cliente</param>
        /// <param name="caminho">Local do arquivo a ser salvo</param>
        public static void GravarRegistroArquivo(string certificadoDescriptografado, string caminho)
        {
            // Uses Criptografar, not the Criptografar_e_Confirmar variant that
            // AtualizarDatasCertificado uses.
            string certificado = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaRegistro, certificadoDescriptografado);
            // FileMode.Create replaces the contents of an existing file.
            using (var arquivo = new FileStream(caminho, FileMode.Create, FileAccess.ReadWrite))
            {
                arquivo.Write(Encoding.Default.GetBytes(certificado), 0, certificado.Length);
                arquivo.Flush();
                arquivo.Close();
            }
        }

        #endregion Métodos Públicos

        #region Campos Específicos do Registro de SP

        /// <summary>
        /// Código de Vinculação do AC-SAT Melnorel
        /// </summary>
        public string CodigoVinculacaoACSAT_Melnorel { get; set; }

        /// <summary>
        /// Código de Vinculação do AC-SAT Beltaro
        /// </summary>
        public string CodigoVinculacaoACSAT_Beltaro { get; set; }

        /// <summary>
        /// Data prevista da baixa de CNPJ da Melnorel
        /// </summary>
        public DateTime DataPrevistaBaixaCNPJMelnorel { get; set; }

        /// <summary>
        /// Indica se é um posto garagem
        /// </summary>
        public bool PostoGaragem { get; set; }

        #endregion

        #region Campos com licenças SP

        /// <summary>
        /// Indica se é possui licença local do SAT
        /// </summary>
        public bool PossuiLicencaSAT { get; set; }

        /// <summary>
        /// Indica se é possui licenca na nuvem da NFC-e
        /// </summary>
        public bool PossuiLicencaNFCeNuvem { get; set; }

        /// <summary>
        /// Indica se é possui licenca local da NFC-e
        /// </summary>
        public bool PossuiLicencaNFCeLocal { get; set; }

        /// <summary>
        /// String de chave cliente para validar a chave do cliente
        /// </summary>
        public string ChaveClienteInvoicy_NFCe { get; set; }

        /// <summary>
        /// Filled from TOKEN_SEFAZ, whose value keeps its case because that key is in the exception
        /// list.
        /// </summary>
        public string TokenSefaz_CSC_NFCe { get; set; }

        /// <summary>
        /// Filled from ID_TOKEN_SEFAZ, which is not in the exception list, so the value arrives
        /// upper-cased.
        /// </summary>
        public string IDTokenSefaz_CSC_NFCe { get; set; }

        #endregion

        #region Campos de Licença RS

        /// <summary>
        /// Mensagem exibida após cadastro do cliente para falar sobre o plantão adicional de suporte
        /// </summary>
        public string MensagemPlantaoSuporteAdicional { get; set; }

        /// <summary>
        /// Mensagem exibida após cadastro do cliente para falar sobre o plantão adicional de suporte do sábado
        /// </summary>
        public string MensagemPlantaoSabado { get; set; }

        /// <summary>
        /// Mensagem exibida após cadastro do cliente para falar sobre o plantão adicional de suporte dos domingos e feriados
        /// </summary>
        public string MensagemPlantaoDomingoFeriado { get; set; }

        /// <summary>
        /// Indica se o registro possui licença de suporte estendido
        /// </summary>
        public bool PossuiSuporteEstendido { get; set; }

        /// <summary>
        /// Indica se possui licença de automação de bombas
        /// </summary>
        public bool PossuiLicencaAutomacaoBombasOuTanques { get; set; }

        /// <summary>
        /// Indica a quantidade de PDVs licenciados pelo Caixa Fácil. Sempre incrementa 1 no valor do registro, pois o registro NUNCA deve indicar 0 PDVs licenciados
        /// </summary>
        public int QuantidadeTerminaisPDVLicenciados { get; set; }

        /// <summary>
        /// Indica se possui licença para emitir NFS-e na nuvem
        /// </summary>
        public bool PossuiLicencaNFSeNuvem { get; set; }

        /// <summary>
        /// Indica se emite NFe conjugada também
        /// </summary>
        public bool EmitirNFeConjugada { get; private set; }

        #endregion

        #region Veloe / Ipiranga
        /// <summary>
        /// Filled from its ID_ key in the company section, upper-cased like every value outside the
        /// exception list. Limpar does not reset it.
        /// </summary>
        public string IdVeloe { get; set; }
        /// <summary>
        /// Filled from BANDEIRA, also upper-cased and not reset by Limpar.
        /// </summary>
        public string Bandeira { get; set; }
        #endregion
    }
}
