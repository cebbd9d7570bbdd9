/*
 * Loads licence data from an encrypted INI-like certificate into properties, validates it and
 * writes it back. CarregarDadosCertificado decrypts a stored Certificado row into a serial and a
 * text, checks that the text starts with [GERAL], and calls ExtrairDadosCertificado. That method
 * clears fields with Limpar, reads [GERAL], [SOFTWARE_HOUSE] and the section named by that serial,
 * resolves the central-company ids and runs Validar. CarregarListaEmpresasCertificado instead
 * fills Empresas from every numeric section. GravarRegistroBancoDados and
 * AtualizarDatasCertificado save the encrypted text through an NHibernate transaction. Situacao is
 * the shared error state: each load resets it, and parsing only goes on while it is SemErro.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Parsed state of one licence certificate. Most properties are plain settable values. UF has a
    /// setter that can replace what is assigned, and RazaoSocialOuNomeFantasia, MensagemSituacao
    /// and ContemErro are computed. One instance can be loaded more than once, so each parse
    /// depends on Limpar to clear what the previous load left.
    /// </summary>
    public class Registro
    {

        /// <summary>
        /// Sets the starting values that the parser and Validar expect. Fields that Validar
        /// compares with String.Empty get empty strings instead of null. Dates that Validar treats
        /// as missing get MinValue, and CEP gets zero. Empresas starts as an empty list, so the
        /// first central-company lookup triggers CarregarListaEmpresasCertificado.
        /// </summary>
        public Registro()
        {
            InformacoesAplicativo = new DadosSoftwareHouseRegistro();
            // Version 0.0.0 marks a certificate with no VERSAO_PERFIL_REGISTRO until the [GERAL]
            // section sets one.
            VersaoCertificado = new System.Version(0, 0, 0);
            NumerosSerieECF = new System.Collections.Generic.List<ImpressoraRegistro>();
            // Starts as SemErro, so ContemErro is false on a fresh instance even though nothing
            // has been loaded or validated yet.
            Situacao = SituacaoRegistro.SemErro;
            ForcarRenovacao = false;

            Empresas = new List<Empresa>();

            //POR PADRÃO, O SISTEMA ASSUMIRÁ ESTAS ALTERNATIVAS:
            NumeroSerieRegistroPdv = String.Empty;
            RazaoSocial = String.Empty;
            NomeFantasia = String.Empty;
            Endereco = String.Empty;
            Bairro = String.Empty;
            ComplementoEndereco = String.Empty;
            CodigoVinculacaoACSAT_Melnorel = String.Empty;
            CodigoVinculacaoACSAT_Beltaro = String.Empty; // Credenciais antigas
            ChaveClienteInvoicy_NFCe = String.Empty; // Invoicy Credenciais vigentes
            TokenSefaz_CSC_NFCe = String.Empty;
            IDTokenSefaz_CSC_NFCe = String.Empty;
            Cidade = String.Empty;
            // Goes through the UF setter, so when SemprePAF.cfg exists with a non-blank UF entry,
            // that entry replaces the empty string even here.
            UF = String.Empty;
            CEP = 0;
            // MinValue is the marker Validar reads as a missing date. It gives DataExpiracaoVazia
            // for this date and DataGeracaoCertificadoVazia for the generation date below.
            DataExpiracaoAluguel = DateTime.MinValue;
            DataGeracaoCertificado = DateTime.MinValue;
            NomeArquivoBackup = String.Empty;
            DataPrevistaBaixaCNPJMelnorel = DateTime.MinValue;
        }
        
        
#region PROPRIEDADES DO CERTIFICADO
        
        /// <summary>
        /// Número de série / registro do PDV (CNPJ ou CPF da empresa, ex. 00000000000000)
        /// </summary>
        public string NumeroSerieRegistroPdv { get; set; }
        
        /// <summary>
        /// Razão social da empresa.
        /// </summary>
        public string RazaoSocial { get; set; }
        
        /// <summary>
        /// Razão social ou nome fantasia (se não houver a primeira).
        /// </summary>
        public string RazaoSocialOuNomeFantasia
        {
            // Returns RazaoSocial unless IsNullOrTrimEmpty reports it blank. Otherwise it returns
            // NomeFantasia as it is, which may itself be empty or null.
            get
            {
                if (!RazaoSocial.IsNullOrTrimEmpty())
                    return RazaoSocial;
                else
                   return NomeFantasia;
            }
        }
        
        /// <summary>
        /// Nome fantasia da empresa.
        /// </summary>
        public string NomeFantasia { get; set; }
        
        /// <summary>
        /// Endereço da empresa.
        /// </summary>
        public string Endereco { get; set; }
        
        /// <summary>
        /// Rua, Numero, InscricaoEstadual and CidadeId are filled from the company section. They
        /// are neither set by the constructor nor cleared by Limpar, so they start as null or zero
        /// and otherwise keep the last parsed value.
        /// </summary>
        public string Rua { get; set; }
        public string Numero { get; set; }
        public string InscricaoEstadual { get; set; }
        public int CidadeId { get; set; }
        
        /// <summary>
        /// Bairro da empresa.
        /// </summary>
        public string Bairro { get; set; }

        /// <summary>
        /// Complemento do endereço da empresa.
        /// </summary>
        public string ComplementoEndereco { get; set; }
        
        /// <summary>
        /// Cidade da empresa.
        /// </summary>
        public string Cidade { get; set; }
        
        /// <summary>
        /// Unidade Federativa da empresa.
        /// </summary>
        private string uf;
        /// <summary>
        /// The value read back is not always the one assigned, because the setter below can replace
        /// it.
        /// </summary>
        public string UF
        {
            get { return uf; }
            // When CacheDados.ExisteArquivoSemprePAFCFG is true and the UF entry of SemprePAF.cfg
            // in the executable folder is not blank, that entry, trimmed and upper-cased, replaces
            // the incoming value. For example, assigning "MG" while the file holds " sp" stores
            // "SP". The same override also applies to the empty string written by the constructor
            // and by Limpar.
            set 
            {
                // Verificação adicional de UF via SemprePAF.cfg (Erro no SAT Fiscal).
                if (CacheDados.ExisteArquivoSemprePAFCFG)
                {
                    // LerCFG is called again on every assignment, including those from the
                    // constructor, Limpar and the parser.
                    string ufSemprePAFCfg = Util.LerCFG(System.IO.Path.Combine(Util.PastaExecutavel, @"SemprePAF.cfg"), "UF");
                    if (!Util.IsNullOrTrimEmpty(ufSemprePAFCfg))
                        value = ufSemprePAFCfg.Trim().ToUpper();
                }

                // Without the configuration entry, the assigned value is stored exactly as given,
                // with no trimming or upper-casing here.
                uf = value; 
            }
        }        
        
        /// <summary>
        /// CEP da empresa.
        /// </summary>
        public int CEP { get; set; }

        /// <summary>
        /// Informações para apresentar na lista de opções de suporte do Caixa-Fácil.
        /// </summary>
        public DadosSoftwareHouseRegistro InformacoesAplicativo { get; set; }
        
        /// <summary>
        /// Versão da configuração do Aluguel
        /// </summary>
        public System.Version VersaoCertificado { get; set; }

        /// <summary>
        /// Filled from CODIGO_VINCULACAO_AC_SAT and CODIGO_VINCULACAO_AC_SAT_BELTARO in the company
        /// section. Both values keep their original case because the keys are listed in
        /// ListaPropriedadesComMaiusculas.
        /// </summary>
        public string CodigoVinculacaoACSAT_Melnorel { get; set; }
        public string CodigoVinculacaoACSAT_Beltaro { get; set; }
        /// <summary>
        /// Read from DATA_BAIXA_CNPJ_MELNOREL in [GERAL] in the dd/MM/yyyy layout. It stays
        /// MinValue when the key is missing or the text does not parse.
        /// </summary>
        public System.DateTime DataPrevistaBaixaCNPJMelnorel { get; set; }

        /// <summary>
        /// Data de expiração do aluguel.
        /// </summary>
        public System.DateTime DataExpiracaoAluguel { get; set; }
        
        /// <summary>
        /// Data em que o certificado foi gerado.
        /// </summary>
        public System.DateTime DataGeracaoCertificado { get; set; }

        /// <summary>
        /// Comes from NOME_ARQUIVO_BACKUP in the company section. Validar does not check it,
        /// although MensagemSituacao has a text for an empty one.
        /// </summary>
        public string NomeArquivoBackup { get; set; }
        /// <summary>
        /// True only when FORCAR_RENOVACAO in [GERAL] reads SIM, in any case, because the line is
        /// upper-cased before the comparison. Limpar does not reset it.
        /// </summary>
        public bool ForcarRenovacao { get; set; }
        /// <summary>
        /// Comes from EMPRESA_ID in the company section. Validar reports
        /// IdentificacaoEmpresaInvalida while it is zero, and each ObterIdEmpresa method returns it
        /// when its own id is zero.
        /// </summary>
        public long IdEmpresa { get; set; }
        /// <summary>
        /// Copied from CODIGO_CRM with the whole line upper-cased. Limpar does not clear it.
        /// </summary>
        public string CodigoCRM { get; set; }
        /// <summary>
        /// Set from ATIVO. Validar's last rule gives NaoPossuiContratoAtivo while it is false, and
        /// Limpar does not reset it.
        /// </summary>
        public bool ContratoAtivo { get; set; }

        /// <summary>
        /// True when POSTO_GARAGEM reads SIM in the company section.
        /// </summary>
        public bool PostoGaragem { get; set; }

        /// <summary>
        /// Indica se o aplicativo pode executar no Windows (PDV/Sistema internos)
        /// </summary>
        public bool PossuiLicencaCFWinPDV { get; set; }

        /// <summary>
        /// True when SAT_FISCAL_LOCAL reads SIM.
        /// </summary>
        public bool PossuiLicencaSAT { get; set; }
        
        /// <summary>
        /// True when NFCE_NUVEM reads SIM.
        /// </summary>
        public bool PossuiLicencaNFCeNuvem { get; set; }

        /// <summary>
        /// True when NFCE_LOCAL reads SIM.
        /// </summary>
        public bool PossuiLicencaNFCeLocal { get; set; }

        /// <summary>
        /// Keeps the case of its value because CHAVE_CLIENTE_INVOICY is in the mixed-case key list.
        /// Limpar does not clear it.
        /// </summary>
        public string ChaveClienteInvoicy_NFCe { get; set; }

        /// <summary>
        /// TOKEN_SEFAZ keeps the case of its value. ID_TOKEN_SEFAZ does not start with any listed
        /// key, so the value behind it is upper-cased whole.
        /// </summary>
        public string TokenSefaz_CSC_NFCe { get; set; }

        public string IDTokenSefaz_CSC_NFCe { get; set; }

        /// <summary>
        /// The three support-shift messages are read from [GERAL] with their case kept, and Limpar
        /// does not clear them.
        /// </summary>
        public string MensagemPlantaoSuporteAdicional { get; set; }

        public string MensagemPlantaoSabado { get; set; }

        public string MensagemPlantaoDomingoFeriado { get; set; }

        /// <summary>
        /// True when SUPORTE_ESTENDIDO_22HS reads SIM.
        /// </summary>
        public bool PossuiSuporteEstendido { get; set; }

        /// <summary>
        /// True when AUTOMACAO_BOMBAS reads SIM.
        /// </summary>
        public bool PossuiLicencaAutomacaoBombasOuTanques { get; set; }
        
        /// <summary>
        /// These five ids start as the raw numbers written in the company section. After parsing,
        /// each positive one is looked up in Empresas and may be replaced by a company's
        /// EMPRESA_ID. Zero makes the matching ObterIdEmpresa method fall back to IdEmpresa.
        /// </summary>
        public long IdEmpresaClientes { get; set; }
        public long IdEmpresaQuitacaoNotas { get; set; }
        public long IdEmpresaQuitacaoCheques { get; set; }
        public long IdEmpresaContasCorrentes { get; set; }
        public long IdEmpresaPagamentoCompras { get; set; }
        
        /// <summary>
        /// Lista de empresas que constam registradas neste certificado.
        /// </summary>
        public List<Empresa> Empresas { get; set; }
           
        /// <summary>
        /// String criptografada do certificado (descriptografa pela classe Registro)
        /// </summary>
        public string StringCriptografada { get; set; }
        
        /// <summary>
        /// Sting descriptografada do certificado (criptografa pela classa Registro)
        /// </summary>
        public string StringDescriptografada { get; set; }
                
        /// <summary>
        /// Situação do certificado.
        /// </summary>
        public SituacaoRegistro Situacao { get; set; }

        /// <summary>
        /// Mensagem de validação do certificado
        /// </summary>
        public string MensagemSituacao
        {
            // Maps each known SituacaoRegistro to the Portuguese text used in messages, such as
            // the exception text thrown by GravarRegistroBancoDados.
            get
            {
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
                    // Validar sets this state when Sistema.ObterDataExpiracaoCertificado, applied
                    // to the generation date, gives a day before today. That is why this text
                    // speaks of validity rather than of the rental date.
                    case SituacaoRegistro.DataLiberacaoInvalida:
                        return "A data de validade do certificado está expirada";
                    case SituacaoRegistro.NaoPossuiLicencaCFWinPDV:
                        return "O certificado não possui licença do Caixa Fácil Windows";
                    case SituacaoRegistro.NaoPossuiLicencaCFWinPDA:
                        return "O certificado não possui licença para Pontos de Atendimento (PDA)";
                    case SituacaoRegistro.NaoPossuiContratoAtivo:
                        return "O certificado não contém um contrato ativo";
                    // Any value not listed above, including one added to the enum later, gives an
                    // empty message.
                    default:
                        return String.Empty;
                }
                
            }
        }

        /// <summary>
        /// Indica se o certificado contém erro.
        /// </summary>
        public bool ContemErro
        {
            get
            {
                // Any state other than SemErro counts as an error, so every failed load and every
                // broken rule in Validar makes this true.
                return Situacao != SituacaoRegistro.SemErro;
            }
        }

        /// <summary>
        /// Indica se foi informado que utiliza o recurso de preços especiais centralizado no certificado
        /// </summary>
        public bool PrecoEspecialCentralizado { get; set; }
        
        /// <summary>
        /// Indica se foi informado que utiliza Nota Fiscal ou deve constar no certificado a licença para não exibir a mensagem de alerta
        /// </summary>
        public bool PossuiLicencaNotaFiscalEletronica { get; set; }

        /// <summary>
        /// Only the NFE_CONJUGADA key of the company section changes it, and Limpar does not reset
        /// it.
        /// </summary>
        public bool EmitirNFeConjugada { get; private set; }

        /// <summary>
        /// Indica se foi informado que o cliente utiliza os serviço de Consulta de Cheque Federal,
        /// caso o aplicativo solicitar consulta e o valor não estiver informado na indicação, será exibida a mensagem informando que o sistema NÃO PODE PROSSEGUIR pois a licença não consta no certificado
        /// </summary>
        public bool PossuiLicencaConsultaFederalCheque { get; set; }
        
        /// <summary>
        /// Indica o código do cliente para a Consulta de Cheque Federal, se não existir, utilizará o do parametro 113
        /// </summary>
        public string CodigoClienteFederalCheque { get; set; }

        /// <summary>
        /// Indica o código do usuario para a Consulta de Cheque Federal, se não existir, utilizará o do parametro 114
        /// </summary>
        public string CodigoUsuarioFederalCheque { get; set; }

        /// <summary>
        /// Indica a senha do usuario para a Consulta de Cheque Federal, se não existir, utilizará o do parametro 115
        /// </summary>
        public string SenhaUsuarioFederalCheque { get; set; }
            
        /// <summary>
        /// Indica a quantidade de terminais PDA que podem ser utilizados no sistema
        /// </summary>
        public int QuantidadeTerminaisPDALicenciados { get; set; }

        /// <summary>
        /// Includes the Windows PDV. TIPO_RENLAZA raises it to at least 1, and
        /// CERTIFICADO_CAIXA_ADD sets it to the number of additional tills plus one.
        /// </summary>
        public int QuantidadeTerminaisPDVLicenciados { get; set; }

        /// <summary>
        /// Holds one entry per NUMERO_SERIE_AUTORIZADO_ key in the company section, in file order.
        /// Limpar replaces the list with a new empty one before each parse.
        /// </summary>
        public System.Collections.Generic.List<ImpressoraRegistro> NumerosSerieECF { get; set; }

        /// <summary>
        /// True when NFSE_NUVEM reads SIM.
        /// </summary>
        public bool PossuiLicencaNFSeNuvem { get; set; }

        /// <summary>
        /// Each TEF and Sitef flag comes from its own key in the company section and is true only
        /// for SIM.
        /// </summary>
        public bool PossuiLicencaTEFPayAndGo { get; set; }
        public bool PossuiLicencaTEFDiscado { get; set; }
        public bool PossuiLicencaTEFCappta { get; set; }
        public bool PossuiLicencaTEFAuttar { get; set; }
        public bool PossuiLicencaTEFSitef { get; set; }
        public bool PossuiLicencaTEFDTEF { get; set; }
        public bool PossuiLicencaSitefX25 { get; set; }
        public bool PossuiLicencaConexaoLyra { get; set; }
        public bool PossuiLicencaSitefLyra { get; set; }
        
        
#endregion
        
#region METODOS DA CLASSE
        
        
        /// <summary>
        /// Carrega a lista de empresas que constam no certificado informado.
        /// </summary>
        /// <param name="certificadoEmpresas"></param>
        public void CarregarListaEmpresasCertificado(string certificadoEmpresas)
        {
            // Resets Situacao first so that an earlier failure does not block
            // ExtrairDadosEmpresasCertificado, which only runs while Situacao is SemErro.
            Situacao = SituacaoRegistro.SemErro;
            // Stays null when the input is blank, and the method returns StringVazia before the
            // null could be used.
            String registroDecodificado = null;

            // DESCRIPTOGRAFA O CERTIFICADO
            if (!certificadoEmpresas.IsNullOrTrimEmpty())
            {
                // Null or blank input, as judged by IsNullOrTrimEmpty, skips this block and ends
                // with StringVazia, leaving Empresas untouched.
                try
                {
                    // Any exception from decryption is swallowed and becomes ErroCriptografia.
                    // StringCriptografada is only updated after a successful decrypt, so after a
                    // failure it still holds the previous certificate.
                    registroDecodificado = Sistema.DescriptografarRegistro(certificadoEmpresas);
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
            
            // VALIDA A INFORMAÇÃO REGISTRADA
            if (registroDecodificado.ToUpper().StartsWith("[GERAL]"))
            {
                // The decrypted text must begin with [GERAL], in any case. Any other text is
                // treated as invalid: it is marked StringInvalida and written to the console.
                StringDescriptografada = registroDecodificado;
                
                // Adds the numeric sections of this text to Empresas without clearing the list
                // first. It does not touch NumeroSerieRegistroPdv and does not call Validar.
                ExtrairDadosEmpresasCertificado();
            }
            else
            {
                Situacao = SituacaoRegistro.StringInvalida;
                System.Console.WriteLine(registroDecodificado);
            }
        }
        
        /// <summary>
        /// Carrega os dados do certificado informado.
        /// </summary>
        /// <param name="certificadoPDV"></param>
        public void CarregarDadosCertificado(Certificado certificadoPDV)
        {
            // Loads with validation on, so Situacao ends up holding the first broken rule found by
            // Validar.
            CarregarDadosCertificado(certificadoPDV, true);
        }

        /// <summary>
        /// Decrypts two columns of the stored row: Empresa gives the serial that selects the
        /// company section, and CertificadoEmpresa gives the certificate text. With validarDados
        /// false the fields are parsed but Validar is skipped, so an expired or incomplete
        /// certificate still reads as SemErro. A null row gives StringVazia.
        /// </summary>
        public void CarregarDadosCertificado(Certificado certificadoPDV, bool validarDados)
        {
            Situacao = SituacaoRegistro.SemErro;
            String registroDecodificado = null;
            
            // DESCRIPTOGRAFA O CERTIFICADO
            if (certificadoPDV != null)
            {
                // An exception in either decryption, or in the logging between them, ends as
                // ErroCriptografia. NumeroSerieRegistroPdv may already hold the new serial when
                // the second decryption fails.
                try
                {
                    // The serial must be decrypted before parsing, because ExtrairDadosCertificado
                    // returns at once when it is empty and only reads the section whose header
                    // equals it.
                    NumeroSerieRegistroPdv = Sistema.DescriptografarRegistro(certificadoPDV.Empresa);
                    
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Padrao, "Encontrou número de série registrado no BD: " + NumeroSerieRegistroPdv);
                        
                    registroDecodificado = Sistema.DescriptografarRegistro(certificadoPDV.CertificadoEmpresa);
                    // Keeps the encrypted text so that central-company resolution can reload
                    // Empresas and GravarRegistroBancoDados can store it again.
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
            
            // VALIDA A INFORMAÇÃO REGISTRADA
            if (registroDecodificado.ToUpper().StartsWith("[GERAL]"))
            {
                // Same [GERAL] check as in CarregarListaEmpresasCertificado, followed by the full
                // parse instead of the company list.
                StringDescriptografada = registroDecodificado;
                
                ExtrairDadosCertificado(validarDados);
            }
            else
            {
                Situacao = SituacaoRegistro.StringInvalida;
                System.Console.WriteLine(registroDecodificado);
            }
        }
        
        /// <summary>
        /// Extrai os dados da string descriptografada do certificado.
        /// </summary>
        protected void ExtrairDadosCertificado()
        {
            // Parses with validation on.
            ExtrairDadosCertificado(true);
        }

        /// <summary>
        /// Extrai os dados da string descriptografada do certificado.
        /// </summary>
        protected void ExtrairDadosCertificado(bool validarDados)
        {
            // Lines before the first header are treated as Ignorada and skipped.
            SecaoRegistro secao = SecaoRegistro.Ignorada;
            
            // Returns without clearing, parsing or validating, so Situacao keeps whatever the
            // caller set, which is SemErro after a successful decrypt.
            if (NumeroSerieRegistroPdv.IsNullOrEmpty())
                return;
            
            if (Situacao == SituacaoRegistro.SemErro)
            {
                // Clears the previous load's values so that keys missing from this certificate do
                // not keep old data. Empresas is not cleared here.
                Limpar();
                
                string linha = string.Empty;
                string propriedade = string.Empty;
                string valor = string.Empty;
                
                // EXTRAI E VALIDA AS INFORNAÇÕES REFERENTE AO PDV
                List<string> linhas = new List<string>(obterLinhasCertificadoDescriptografado());

                bool isServicos = false;

                // These keys keep the case of their values. Every other line is upper-cased whole,
                // so values such as NOME or the software house e-mail arrive in capitals.
                List<string> ListaPropriedadesComMaiusculas = new List<string>()
                {
                    "codigo_vinculacao_ac_sat_beltaro",
                    "codigo_vinculacao_ac_sat",
                    "chave_cliente_invoicy",
                    "token_sefaz",
                    "mensagem_plantao_suporte_adicional",
                    "mensagem_plantao_sabados",
                    "mensagem_plantao_domingos_e_feriados"
                };

                for (int i = 0; i < linhas.Count; i++)
                {
                    // isServicos only tags log messages. It is reset on every line, so it is only
                    // true while the header that set it is being handled.
                    isServicos = false;
                    bool possuiPropriedadeMaiusculas = false;

                    string propriedadeMaiuscula = string.Empty;
                    // The match is a prefix test. "codigo_vinculacao_ac_sat_beltaro" is listed before
                    // "codigo_vinculacao_ac_sat" so the longer key wins. If the order were
                    // swapped, the _BELTARO line would match the shorter key and stay partly lower
                    // case, so it would never equal "CODIGO_VINCULACAO_AC_SAT_BELTARO".
                    foreach (string item in ListaPropriedadesComMaiusculas)
                    {
                        if (linhas[i].StartsWith(item, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            possuiPropriedadeMaiusculas = true;
                            propriedadeMaiuscula = item;
                            break;
                        }
                    }

                    if (possuiPropriedadeMaiusculas == true)
                    {
                        // Only the key part is upper-cased. Replace is case-sensitive, so this
                        // works when the key is written in lower case, and a key already in
                        // capitals is left as it is. For example, "token_sefaz=AbC9" becomes
                        // "TOKEN_SEFAZ=AbC9". Replace changes every occurrence of the lower-case
                        // key in the line, including any inside the value.
                        linha = linhas[i].Trim();
                        linha = linha.Replace(propriedadeMaiuscula, propriedadeMaiuscula.ToUpper());
                    }
                    else
                    {
                        // Lines without a listed key are trimmed and upper-cased whole. All
                        // comparisons below therefore use capital keys, and a value of "sim"
                        // equals "SIM".
                        linha = linhas[i].Trim().ToUpper();
                    }

                    // Each header line resets the section to Ignorada. Only the headers recognised
                    // below switch parsing back on, so any other header ends the current section.
                    if (linha.StartsWith("["))
                    {
                        // INICIA UMA NOVA SEÇÃO
                        secao = SecaoRegistro.Ignorada;
                        
                        // LICENÇAS GERAIS
                        if (linha.ToUpper().StartsWith("[GERAL]"))
                            secao = SecaoRegistro.Geral;
                        
                        // INFORMAÇÕES DA SOFTWARE HOUSE
                        else if (linha.ToUpper().StartsWith("[SOFTWARE_HOUSE]"))
                            secao = SecaoRegistro.SoftwareHouse;
                        
                        // IDENTIFICADO UM BLOCO A SER IGNORADO
                        else if (linha.ToUpper().StartsWith("[IMPRESSORAS_FISCAIS]"))
                            secao = SecaoRegistro.Impressoras;
                        else if (linha.ToUpper().EndsWith("]"))
                        {
                            // The line starts with "[", so the start index is 1 and the length
                            // IndexOf("]") - 1 takes exactly the text between the brackets. For
                            // example, "[SERVICOS_123]" gives "SERVICOS_123".
                            string identificador = linha.Substring(linha.IndexOf("[") + 1, linha.IndexOf("]") - 1);

                            if (identificador.Contains("SERVICOS_") == true)
                            {
                                // Removing the prefix makes a [SERVICOS_serial] header select the
                                // same company section. Its keys are then applied on top of those
                                // from the plain [serial] section, and the later values win.
                                identificador = identificador.Replace("SERVICOS_", "");
                                isServicos = true;
                            }

                            // VALIDA SE A SEÇÃO É UMA EMPRESA
                            if (Util.ObterApenasNumeros(identificador) ==  identificador)
                            {
                                // Only a header that Util.ObterApenasNumeros leaves unchanged and
                                // that passes the CNPJ or CPF check can become the company
                                // section. Every other header stays Ignorada.
                                if (Util.CNPJValido(identificador) || Util.CPFValido(identificador))
                                {
                                    if (Sistema.GerarLogsAdicionais)
                                        Util.GerarLog(TiposLog.Padrao, "Encontrou número de série: " + identificador + (isServicos == true ? " - SERVIÇOS" : ""));
                                        
                                    // This is an exact string comparison: the serial decrypted
                                    // from the database must be written with the same digits as
                                    // the header. Sections of other companies in the same
                                    // certificate are skipped.
                                    if (identificador.Equals(NumeroSerieRegistroPdv))
                                    {
                                        secao = SecaoRegistro.Empresa;

                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.Padrao, "Encontrou seção EMPRESA"  + (isServicos == true ? " - SERVIÇOS" : ""));
                                    }
                                }
                            }
                        }
                        
                        if (secao == SecaoRegistro.Ignorada)
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Padrao, "Encontrou seção ignorada: " + linha);
                    }
                    else
                    {
                        // Splits at the first "=" and trims both sides. For example, "TOKEN_SEFAZ
                        // = ab=c" gives the property TOKEN_SEFAZ and the value "ab=c".
                        if (linha.Contains("="))
                        {
                            propriedade = linha.Substring(0, linha.IndexOf("=")).Trim();
                            valor = linha.Substring(linha.IndexOf("=") + 1).Trim();
                        }
                        else
                        {
                            // Without "=", the whole line becomes the property, and valor keeps
                            // the value from an earlier line.
                            propriedade = linha;
                        }
                        
                        switch (secao)
                        {
                            case SecaoRegistro.Impressoras: // SEÇÃO IGNORADA
                                break;

                            case SecaoRegistro.Ignorada: // SEÇÃO IGNORADA
                                break;
                            
                            // The keys of [GERAL] are read here. NUM_SERIE_REGISTO replaces the
                            // serial taken from the database, so any company header read after
                            // that line is compared with the new value.
                            case SecaoRegistro.Geral: // SEÇÃO ATUAL
                                
                                // PRINCIPAIS PROPRIEDADES DA EMPRESA
                                if (propriedade == "VERSAO_PERFIL_REGISTRO")
                                    VersaoCertificado = valor.ToVersion();
                                else if (propriedade == "FORCAR_RENOVACAO")
                                    ForcarRenovacao = valor == "SIM";
                                else if (propriedade == "NUM_SERIE_REGISTO")
                                    NumeroSerieRegistroPdv = valor;
                                else if (propriedade == "MENSAGEM_PLANTAO_SUPORTE_ADICIONAL")
                                    MensagemPlantaoSuporteAdicional = valor;
                                else if (propriedade == "MENSAGEM_PLANTAO_SABADOS")
                                    MensagemPlantaoSabado = valor;
                                else if (propriedade == "MENSAGEM_PLANTAO_DOMINGOS_E_FERIADOS")
                                    MensagemPlantaoDomingoFeriado = valor;
                                else if (propriedade == "DATA_BAIXA_CNPJ_MELNOREL")
                                {
                                    if (Sistema.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Padrao, "Encontrou data prevista baixa CNPJ Melnorel: " + valor);

                                  DateTime dataBaixaConvertida;
		                          // Uses the exact dd/MM/yyyy layout with the invariant culture.
		                          // Any other layout, such as a two-digit year, leaves the date at
		                          // the MinValue set by Limpar.
		                          if (DateTime.TryParseExact(valor,  "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dataBaixaConvertida))
	                              {
                                      DataPrevistaBaixaCNPJMelnorel = dataBaixaConvertida;
                                      if (Sistema.GerarLogsAdicionais)
                                          Util.GerarLog(TiposLog.Padrao, "Conseguiu converter data prevista baixa CNPJ Melnorel: " + dataBaixaConvertida.ToString("dd/MM/yyyy"));
                                  }
                                  else
                                  {
                                      if (Sistema.GerarLogsAdicionais)
                                          Util.GerarLog(TiposLog.Padrao, "Não conseguiu converter data prevista baixa CNPJ Melnorel: " + dataBaixaConvertida.ToString("dd/MM/yyyy"));
                                  }
                                }
                                
                                break;

                            // The selected company's keys follow. Their values are upper-cased
                            // unless the key is in the mixed-case list.
                            case SecaoRegistro.Empresa: // SEÇÃO ATUAL
                                
                                // PRINCIPAIS PROPRIEDADES DA EMPRESA
                                if (propriedade == "NOME")
                                    RazaoSocial = valor;
                                else if (propriedade == "NOME_FANTASIA")
                                    NomeFantasia = valor;
                                else if (propriedade == "ENDERECO")
                                    Endereco = valor;
                                else if (propriedade == "RUA")
                                    Rua = valor;
                                else if (propriedade == "NUMERO")
                                    Numero = valor;
                                else if (propriedade == "IE")
                                    InscricaoEstadual = valor;
                                else if (propriedade == "CIDADE_ID")
                                    CidadeId = valor.ToInt32();
                                else if (propriedade == "BAIRRO")
                                    Bairro = valor;
                                else if (propriedade == "COMPLEMENTO")
                                    ComplementoEndereco = valor;
                                else if (propriedade == "CIDADE")
                                    Cidade = valor;
                                else if (propriedade == "UF")
                                {
                                    // The setter may replace this value with the SemprePAF.cfg
                                    // entry.
                                    UF = valor;
                                    // Reads UF back rather than using valor, so CacheDados
                                    // receives the configuration value whenever the setter
                                    // replaced it.
                                    CacheDados.UFRegistroCliente = UF;
                                }
                                else if (propriedade == "CEP")
                                    CEP = valor.ToInt32();
                                else if (propriedade == "DATA_EXPIRACAO_ALUGUEL")
                                {
                                    if (Sistema.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Padrao, "Encontrou data expiração aluguel: " + valor);

                                    DateTime dataConvertida;
		                            // Uses the same strict parse as above. A missing or unparsable
		                            // expiration date reaches Validar as MinValue and gives
		                            // DataExpiracaoVazia.
		                            if (DateTime.TryParseExact(valor,  "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dataConvertida))
	                                {
                                        DataExpiracaoAluguel = dataConvertida;
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.Padrao, "Conseguiu converter data de expiração aluguel: " + dataConvertida.ToString("dd/MM/yyyy"));
                                    }
                                    else
                                    {
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.Padrao, "Não conseguiu converter data de expiração aluguel: " + dataConvertida.ToString("dd/MM/yyyy"));
                                    }
                                }
                                else if (propriedade == "DATA_ULTIMA_LIBERACAO")
                                {
                                    if (Sistema.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Padrao, "Encontrou data última liberação: " + valor);

                                    DateTime dataConvertida;
		                            // DATA_ULTIMA_LIBERACAO fills DataGeracaoCertificado, the date
		                            // that Validar passes to
		                            // Sistema.ObterDataExpiracaoCertificado.
		                            if (DateTime.TryParseExact(valor,  "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dataConvertida))
	                                {
                                        DataGeracaoCertificado = dataConvertida;
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.Padrao, "Conseguiu converter data última liberação: " + dataConvertida.ToString("dd/MM/yyyy"));
                                    }
                                    else
                                    {
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.Padrao, "Não conseguiu converter data última liberação: " + dataConvertida.ToString("dd/MM/yyyy"));
                                    }
                                }
                                else if (propriedade == "NOME_ARQUIVO_BACKUP")
                                    NomeArquivoBackup = valor;
                                else if (propriedade == "EMPRESA_ID")
                                    IdEmpresa = valor.ToInt64();
                                else if (propriedade == "CODIGO_CRM")
                                    CodigoCRM = valor;
                                else if (propriedade == "ATIVO")
                                    ContratoAtivo = valor == "SIM";

                                else if (propriedade == "EMPRESA_CADASTRO_PESSOA")
                                    IdEmpresaClientes = valor.ToInt64();
                                else if (propriedade == "EMPRESA_QUITACAO_NOTA_PRAZO")
                                    IdEmpresaQuitacaoNotas = valor.ToInt64();
                                else if (propriedade == "EMPRESA_QUITACAO_CARTAO_CHEQUE_PRE")
                                    IdEmpresaQuitacaoCheques = valor.ToInt64();
                                else if (propriedade == "EMPRESA_CADASTRO_CONTA_CORRENTE")
                                    IdEmpresaContasCorrentes = valor.ToInt64();
                                else if (propriedade == "EMPRESA_CONTAS_PAGAR_COMPRA")
                                    IdEmpresaPagamentoCompras = valor.ToInt64();

                                else if (propriedade == "TIPO_RENLAZA")
                                {
                                    // Only the exact value WIN grants the Windows licence. The
                                    // terminal count is raised to 1 only when it is still 0, so a
                                    // count set by an earlier CERTIFICADO_CAIXA_ADD line is kept.
                                    PossuiLicencaCFWinPDV = valor == "WIN";
                                    if (QuantidadeTerminaisPDVLicenciados == 0)
                                    {
                                        QuantidadeTerminaisPDVLicenciados = 1;
                                    }
                                }

                                else if (propriedade == "PRECO_ESPECIAL_CENTRALIZADO")
                                    PrecoEspecialCentralizado = valor == "SIM";
                                else if (propriedade == "NFE")
                                    PossuiLicencaNotaFiscalEletronica = valor == "SIM";
                                else if (propriedade == "FEDERAL_CHEQUE")
                                    PossuiLicencaConsultaFederalCheque = valor == "SIM";
                                else if (propriedade == "COD_FEDERAL_CHEQUE")
                                    CodigoClienteFederalCheque = valor;
                                else if (propriedade == "COD_US_FEDERAL_CHEQUE")
                                    CodigoUsuarioFederalCheque = valor;
                                else if (propriedade == "SENHA_US_FEDERAL_CHEQUE")
                                    SenhaUsuarioFederalCheque = valor;
                                else if (propriedade == "CERTIFICADO_PONTO_ATENDIMENTO")
                                {
                                    // The count is the second comma-separated field, so "SIM,4"
                                    // gives 4 PDA terminals. A value without a comma leaves the
                                    // count at 0, and Validar then rejects a PDA run with
                                    // NaoPossuiLicencaCFWinPDA.
                                    string[] partes = valor.Split(new char[] { ',' });
                                    if (partes.Length > 1)
                                        QuantidadeTerminaisPDALicenciados = partes[1].ToInt32();
                                }
                                else if (propriedade == "CERTIFICADO_CAIXA_ADD")
                                {
                                    string[] partes = valor.Split(new char[] { ',' });
                                    // The second field counts additional tills, and one is added
                                    // for the Windows PDV. For example, "SIM,2" gives 3. This
                                    // overwrites the default of 1 from TIPO_RENLAZA, whichever
                                    // of the two keys comes first.
                                    if (partes.Length > 1)
                                        QuantidadeTerminaisPDVLicenciados = partes[1].ToInt32() + 1; // + 1 é o windows
                                }

                                else if (propriedade.Contains("NUMERO_SERIE_AUTORIZADO_"))
                                {
                                    // Each matching line adds one printer entry holding the raw
                                    // value. The key only has to contain NUMERO_SERIE_AUTORIZADO_,
                                    // so any suffix is accepted.
                                    var impRegistro = new ImpressoraRegistro();
                                    impRegistro.StringImpressoraECF = valor;
                                    this.NumerosSerieECF.Add(impRegistro);
                                }
                                else if (propriedade == "TEF_PAYGO")
                                    PossuiLicencaTEFPayAndGo = valor == "SIM";
                                else if (propriedade == "TEF_DISCADO")
                                {
                                    PossuiLicencaTEFDiscado = valor == "SIM";
                                }
                                else if (propriedade == "TEF_CAPPTA")
                                    PossuiLicencaTEFCappta = valor == "SIM";
                                else if (propriedade == "TEF_AUTTAR")
                                    PossuiLicencaTEFAuttar = valor == "SIM";
                                else if (propriedade == "TEF_SITEF")
                                    PossuiLicencaTEFSitef = valor == "SIM";
                                else if (propriedade == "TEF_DTEF")
                                    PossuiLicencaTEFDTEF = valor == "SIM";
                                else if (propriedade == "SITEF_X25")
                                    PossuiLicencaSitefX25 = valor == "SIM";
                                else if (propriedade == "CONEXAO_LYRA")
                                    PossuiLicencaConexaoLyra = valor == "SIM";
                                else if (propriedade == "SITEF_LYRA")
                                    PossuiLicencaSitefLyra = valor == "SIM";
                                else if (propriedade == "SAT_FISCAL_LOCAL")
                                    PossuiLicencaSAT = valor == "SIM";
                                else if (propriedade == "CODIGO_VINCULACAO_AC_SAT")
                                    CodigoVinculacaoACSAT_Melnorel = valor;
                                else if (propriedade == "CODIGO_VINCULACAO_AC_SAT_BELTARO")
                                    CodigoVinculacaoACSAT_Beltaro = valor;      //AC da beltaro Credenciais antigas
                                else if (propriedade == "NFCE_NUVEM")
                                    PossuiLicencaNFCeNuvem = valor == "SIM";
                                else if (propriedade == "NFCE_LOCAL")
                                    PossuiLicencaNFCeLocal = valor == "SIM";
                                else if (propriedade == "CHAVE_CLIENTE_INVOICY")
                                    ChaveClienteInvoicy_NFCe = valor;
                                else if (propriedade == "ID_TOKEN_SEFAZ")
                                    IDTokenSefaz_CSC_NFCe = valor;
                                else if (propriedade == "TOKEN_SEFAZ")
                                    TokenSefaz_CSC_NFCe = valor;
                                else if (propriedade == "NFSE_NUVEM")
                                    PossuiLicencaNFSeNuvem = valor == "SIM";
                                else if (propriedade == "POSTO_GARAGEM")
                                    PostoGaragem = valor == "SIM";
                                else if (propriedade == "SUPORTE_ESTENDIDO_22HS")
                                    PossuiSuporteEstendido = valor == "SIM";
                                else if (propriedade == "AUTOMACAO_BOMBAS")
                                    PossuiLicencaAutomacaoBombasOuTanques = valor == "SIM";
                                else if (propriedade == "NFE_CONJUGADA")
                                    EmitirNFeConjugada = valor == "SIM";


                                break;
                                
                            // Values in [SOFTWARE_HOUSE] are upper-cased whole, because none of
                            // these keys is in ListaPropriedadesComMaiusculas. NOME_FANTASIA is
                            // also a company key, and the current section decides which object
                            // receives it.
                            case SecaoRegistro.SoftwareHouse: // SEÇÃO ATUAL
                                
                                // PRINCIPAIS PROPRIEDADES DA SOFTWARE
                                if (propriedade == "RAZAO_SOCIAL")
                                    InformacoesAplicativo.RazaoSocial = valor;
                                else if (propriedade == "NOME_FANTASIA")
                                    InformacoesAplicativo.NomeFantasia = valor;
                                else if (propriedade == "TELEFONE")
                                    InformacoesAplicativo.Telefone = valor;
                                else if (propriedade == "WEB_SITE")
                                    InformacoesAplicativo.WebSite = valor;
                                else if (propriedade == "EMAIL_SUPORTE")
                                    InformacoesAplicativo.EMailSuporte = valor;
                                else if (propriedade == "SENHA_EMAIL_SUPORTE")
                                    InformacoesAplicativo.SenhaEMailSuporte = valor;
                                else if (propriedade == "TELEFONE")
                                    InformacoesAplicativo.ServidoSMTP = valor;
                                else if (propriedade == "MENSAGEM_APLICATIVO_LINHA1")
                                    InformacoesAplicativo.MensagemAplicativoLinha1 = valor;
                                else if (propriedade == "MENSAGEM_APLICATIVO_LINHA2")
                                    InformacoesAplicativo.MensagemAplicativoLinha2 = valor;
                                
                                break;
                        }
                    }
                }

                // VERIFICA SE O REGISTRO UTILIZA O RECURSO DE EMPRESAS CENTRALIZADAS
                if (IdEmpresaClientes > 0)
                {
                    // Central-company resolution starts here and is repeated below for each of the
                    // five ids. Empresas is loaded from the same encrypted string when it is still
                    // empty. The list is walked in order: a company whose IdEmpresa equals the id
                    // ends the search with the id unchanged, and a company whose serial, read as a
                    // number, equals it ends the search with the id replaced by that company's
                    // IdEmpresa. When nothing matches, the raw number stays.
                    if (Empresas.IsNullOrEmpty())
                        CarregarListaEmpresasCertificado(StringCriptografada);
                    
                    foreach (Empresa empresaNova in Empresas)
                    {
                        if (IdEmpresaClientes == empresaNova.IdEmpresa)
                        {
                            break;
                        }
                        else if (IdEmpresaClientes == empresaNova.NumeroSerieRegistro.ToInt64())
                        {
                            IdEmpresaClientes = empresaNova.IdEmpresa;
                            break;
                        }
                    }
                }
                
                // Same resolution for the EMPRESA_CADASTRO_CONTA_CORRENTE id.
                if (IdEmpresaContasCorrentes > 0)
                {
                    if (Empresas.IsNullOrEmpty())
                        CarregarListaEmpresasCertificado(StringCriptografada);
                    
                    foreach (Empresa empresaNova in Empresas)
                    {
                        if (IdEmpresaContasCorrentes == empresaNova.IdEmpresa)
                        {
                            break;
                        }
                        else if (IdEmpresaContasCorrentes == empresaNova.NumeroSerieRegistro.ToInt64())
                        {
                            IdEmpresaContasCorrentes = empresaNova.IdEmpresa;
                            break;
                        }
                    }
                }
                
                // Same resolution for the EMPRESA_CONTAS_PAGAR_COMPRA id.
                if (IdEmpresaPagamentoCompras > 0)
                {
                    if (Empresas.IsNullOrEmpty())
                        CarregarListaEmpresasCertificado(StringCriptografada);
                    
                    foreach (Empresa empresaNova in Empresas)
                    {
                        if (IdEmpresaPagamentoCompras == empresaNova.IdEmpresa)
                        {
                            break;
                        }
                        else if (IdEmpresaPagamentoCompras == empresaNova.NumeroSerieRegistro.ToInt64())
                        {
                            IdEmpresaPagamentoCompras = empresaNova.IdEmpresa;
                            break;
                        }
                    }
                }
                
                // Same resolution for the EMPRESA_QUITACAO_CARTAO_CHEQUE_PRE id.
                if (IdEmpresaQuitacaoCheques > 0)
                {
                    if (Empresas.IsNullOrEmpty())
                        CarregarListaEmpresasCertificado(StringCriptografada);
                    
                    foreach (Empresa empresaNova in Empresas)
                    {
                        if (IdEmpresaQuitacaoCheques == empresaNova.IdEmpresa)
                        {
                            break;
                        }
                        else if (IdEmpresaQuitacaoCheques == empresaNova.NumeroSerieRegistro.ToInt64())
                        {
                            IdEmpresaQuitacaoCheques = empresaNova.IdEmpresa;
                            break;
                        }
                    }
                }
                
                // Same resolution for the EMPRESA_QUITACAO_NOTA_PRAZO id.
                if (IdEmpresaQuitacaoNotas > 0)
                {
                    if (Empresas.IsNullOrEmpty())
                        CarregarListaEmpresasCertificado(StringCriptografada);
                    
                    foreach (Empresa empresaNova in Empresas)
                    {
                        if (IdEmpresaQuitacaoNotas == empresaNova.IdEmpresa)
                        {
                            break;
                        }
                        else if (IdEmpresaQuitacaoNotas == empresaNova.NumeroSerieRegistro.ToInt64())
                        {
                            IdEmpresaQuitacaoNotas = empresaNova.IdEmpresa;
                            break;
                        }
                    }
                }
                
                // Validation runs last, after the ids are resolved. Validar only sets error
                // states, so a state set by a reload above would remain.
                if (validarDados)
                    Validar();
            }
        }
        
        /// <summary>
        /// Turns CRLF and lone CR into LF, then splits and drops empty lines. For example,
        /// "A\r\n\r\nB\rC" gives A, B and C. Lines made only of spaces are kept and only become
        /// empty when trimmed later.
        /// </summary>
        private string[] obterLinhasCertificadoDescriptografado()
        {
            return StringDescriptografada.Replace("\r\n","\n").Replace("\r","\n").Split(new char[]{'\n'}, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Extrai os dados da string descriptografada do certificado.
        /// </summary>
        protected void ExtrairDadosEmpresasCertificado()
        {
            // Starts outside any company, so key lines before the first numeric header are
            // ignored. The section only changes on numeric headers.
            SecaoRegistro secao = SecaoRegistro.Geral;
            
            // Builds Empresas from every numeric header, keeping only NOME as RazaoSocial and
            // EMPRESA_ID. Unlike ExtrairDadosCertificado, it neither checks the serial as a CNPJ
            // or CPF nor compares it with NumeroSerieRegistroPdv. Lines are trimmed and
            // upper-cased whole, so the names arrive in capitals.
            if (Situacao == SituacaoRegistro.SemErro)
            {
                string linha = string.Empty;
                string propriedade = string.Empty;
                string valor = string.Empty;
                
                // EXTRAI E VALIDA AS INFORNAÇÕES REFERENTE AO PDV
                List<string> linhas = new List<string>(obterLinhasCertificadoDescriptografado());

                
                // The company currently being filled. It is added to Empresas when the next header
                // closes it or after the last line.
                Empresa empresa = new Empresa();

                for (int i = 0; i < linhas.Count; i++)
                {
                    linha = linhas[i].Trim().ToUpper();
                    
                    if (linha.StartsWith("[") && linha.EndsWith("]"))
                    {
                        // EXTRAI O VALOR ENTRE OS COLCHETES
                        valor = linha.Substring(linha.IndexOf("[") + 1, linha.IndexOf("]") - 1);
                        
                        // INICIA UMA NOVA SEÇÃO
                        if (Util.ObterApenasNumeros(valor) ==  valor) // SE O TEXTO ENTRE OS COLCHETES FOR APENAS O NÚMERO DE SÉRIE, É IGNORADA.
                        {
                            // A numeric header closes the current company and adds it, unless its
                            // serial equals the new header. A repeated section therefore drops the
                            // first block and keeps the second: "[111]" followed later by "[111]"
                            // yields one Empresa built only from the second block.
                            if (empresa.NumeroSerieRegistro != null)
                            {
                                if (empresa.NumeroSerieRegistro != valor)
                                {
                                    Empresas.Add(empresa);
                                }
                            }
                            
                            empresa = new Empresa();
                            secao = SecaoRegistro.Empresa;
                            empresa.NumeroSerieRegistro = valor;
                        }
                        else
                        {
                            // A non-numeric header such as [SOFTWARE_HOUSE] or [SERVICOS_serial]
                            // also closes the current company, but the section stays Empresa. When
                            // the company is added, the keys that follow go to a fresh Empresa
                            // with a null serial, which is never added. When the company was
                            // already in the list, the same object keeps receiving keys.
                            if (empresa.NumeroSerieRegistro != null)
                            {
                                if (!Empresas.Contains(empresa))
                                {
                                    if (empresa.NumeroSerieRegistro != valor)
                                    {
                                        Empresas.Add(empresa);
                                        empresa = new Empresa();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (secao == SecaoRegistro.Empresa)
                        {
                            if (linha.Contains("="))
                            {
                                // Splits on every "=" without trimming. The value is the text
                                // between the first and second "=", and a space before "=" stops
                                // the key from matching: "NOME =X" gives the key "NOME ".
                                string[] partes = linha.Split(new string[] { "=" }, StringSplitOptions.None);
                                propriedade = partes[0];
                                valor = partes[1];
                            }
                            else
                            {
                                propriedade = linha;
                            }
                            
                            if (propriedade == "NOME")
                                empresa.RazaoSocial = valor;
                            else if (propriedade == "EMPRESA_ID")
                                empresa.IdEmpresa = valor.ToInt64();
                        }
                    }
                }
                
                
                // Adds the last open company. The Contains check stops an object that was already
                // added from being added twice.
                if (empresa.NumeroSerieRegistro != null)
                {
                    if (!Empresas.Contains(empresa))
                    {
                        Empresas.Add(empresa);
                    }
                }
            }
        }


        
        /// <summary>
        /// Limpa os dados do certificado.
        /// </summary>
        protected void Limpar()
        {
            // Resets the address, dates, ids, most licence flags, terminal counts and SAT codes
            // before a parse, and gives NumerosSerieECF a new list. Members not assigned here keep
            // what the last load set, including NumeroSerieRegistroPdv, ContratoAtivo, CodigoCRM,
            // ForcarRenovacao, VersaoCertificado, PrecoEspecialCentralizado, the Federal Cheque
            // codes, the NFC-e keys and EmitirNFeConjugada.
            RazaoSocial = String.Empty;
            NomeFantasia = String.Empty;
            Endereco = String.Empty;
            Bairro = String.Empty;
            Cidade = String.Empty;
            // Goes through the UF setter, so the SemprePAF.cfg override applies here as well.
            UF = String.Empty;
            CEP = 0;
            DataExpiracaoAluguel = DateTime.MinValue;
            DataGeracaoCertificado = DateTime.MinValue;
            NomeArquivoBackup = String.Empty;
            IdEmpresa = 0;
            IdEmpresaClientes = 0;
            IdEmpresaQuitacaoNotas = 0;
            IdEmpresaQuitacaoCheques = 0;
            IdEmpresaContasCorrentes = 0;
            IdEmpresaPagamentoCompras = 0;
            // A new list rather than a cleared one, so a list obtained from an earlier load keeps
            // its old entries.
            NumerosSerieECF = new List<ImpressoraRegistro>();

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
            PossuiSuporteEstendido = false;
            PostoGaragem = false;
            
            QuantidadeTerminaisPDALicenciados = 0;
            QuantidadeTerminaisPDVLicenciados = 0;

            CodigoVinculacaoACSAT_Melnorel = string.Empty;
            CodigoVinculacaoACSAT_Beltaro = string.Empty;
            DataPrevistaBaixaCNPJMelnorel = DateTime.MinValue;
        }
        
        /// <summary>
        /// Efetua a validação dos dados do certificado
        /// </summary>
        protected void Validar()
        {
            // This is the only field Validar changes: an empty NomeFantasia takes RazaoSocial. A
            // null one is left as it is, because String.Empty.Equals(null) is false.
            if (String.Empty.Equals(NomeFantasia))
                NomeFantasia = RazaoSocial;
            
            // The rules run in this order, and the first broken one sets Situacao, so later rules
            // are not checked. Validar never sets SemErro itself, so it relies on the load having
            // reset Situacao. The empty-string checks treat null as present. The last rules depend
            // on which application CacheDados says is running: the PDV needs TIPO_RENLAZA=WIN, and
            // the PDA needs a positive PDA count.
            if (String.Empty.Equals(NumeroSerieRegistroPdv))
                Situacao = SituacaoRegistro.NumeroSerieVazio;
            else if (!NumeroSerieRegistroPdv.CNPJValido() && !NumeroSerieRegistroPdv.CPFValido())
                Situacao = SituacaoRegistro.NumeroSerieInvalido;
            else if (DataExpiracaoAluguel.Equals(DateTime.MinValue))
                Situacao = SituacaoRegistro.DataExpiracaoVazia;
            else if (DataGeracaoCertificado.Equals(DateTime.MinValue))
                Situacao = SituacaoRegistro.DataGeracaoCertificadoVazia;
            else if (String.Empty.Equals(RazaoSocial))
                Situacao = SituacaoRegistro.NomeEmpresaVazio;
            else if (String.Empty.Equals(Endereco))
                Situacao = SituacaoRegistro.EnderecoEmpresaVazio;
            else if (String.Empty.Equals(Bairro))
                Situacao = SituacaoRegistro.BairroEmpresaVazio;
            else if (String.Empty.Equals(Cidade))
                Situacao = SituacaoRegistro.CidadeEmpresaVazio;
            else if (String.Empty.Equals(UF))
                Situacao = SituacaoRegistro.EstadoEmpresaVazio;
            else if (CEP <= 0)
                Situacao = SituacaoRegistro.CEPEmpresaVazio;
            else if (IdEmpresa == 0)
                Situacao = SituacaoRegistro.IdentificacaoEmpresaInvalida;

            else if ((CacheDados.ExecutandoAplicativoPDA && Sistema.ObterDiaUtil(DataExpiracaoAluguel.AddDays(30)) < DateTime.Today) ||
                     (!CacheDados.ExecutandoAplicativoPDA && Sistema.ObterDiaUtil(DataExpiracaoAluguel) < DateTime.Today))

            {
                // The PDA application gets 30 extra days. For the PDA, the rental date plus 30
                // days is adjusted by Sistema.ObterDiaUtil; for any other run, the rental date
                // itself is. The result is then compared with today. A rental date ten days in the
                // past therefore fails a PDV run but can still pass a PDA run. The log line is
                // skipped while CacheDados reports data replication.
                Situacao = SituacaoRegistro.DataLicencaExpirada;
                if (CacheDados.ProcessandoReplicacaoDados == false)
                    Util.GerarLog(TiposLog.Padrao, "Erro no certificado - Data de licença expirada: " + (CacheDados.ExecutandoAplicativoPDA ? Sistema.ObterDiaUtil(DataExpiracaoAluguel.AddDays(30)) : Sistema.ObterDiaUtil(DataExpiracaoAluguel)).ToString("dd/MM/yyyy"));
            }

            else if (Sistema.ObterDataExpiracaoCertificado(DataGeracaoCertificado) < DateTime.Today)
            {
                // Set when the generation date, passed through
                // Sistema.ObterDataExpiracaoCertificado, gives a day before today. This check is
                // only reached when the rental date is still valid.
                Situacao = SituacaoRegistro.DataLiberacaoInvalida;
                if (CacheDados.ProcessandoReplicacaoDados == false)
                    Util.GerarLog(TiposLog.Padrao, "Erro no certificado - Data de validade expirada. Gerado em " + DataGeracaoCertificado.ToString("dd/MM/yyyy"));
            }
            else if (CacheDados.ExecutandoAplicativoPDV && !PossuiLicencaCFWinPDV)
                Situacao = SituacaoRegistro.NaoPossuiLicencaCFWinPDV;
            else if (CacheDados.ExecutandoAplicativoPDA && QuantidadeTerminaisPDALicenciados <= 0)
                Situacao = SituacaoRegistro.NaoPossuiLicencaCFWinPDA;
            else if (ContratoAtivo == false)
                Situacao = SituacaoRegistro.NaoPossuiContratoAtivo;
        }
        
        /// <summary>
        /// Zero means the certificate named no separate customer company, so the main EMPRESA_ID is
        /// used. Any non-zero value, including a negative one, is returned as it is.
        /// </summary>
        public long ObterIdEmpresaClientes()
        {
            if (IdEmpresaClientes != 0)
                return IdEmpresaClientes;
            else
                return IdEmpresa;
        }
        
        /// <summary>
        /// Same zero fallback to IdEmpresa, for the note-settlement company.
        /// </summary>
        public long ObterIdEmpresaQuitacaoNotas()
        {
            if (IdEmpresaQuitacaoNotas != 0)
                return IdEmpresaQuitacaoNotas;
            else
                return IdEmpresa;
        }
        
        /// <summary>
        /// Same zero fallback to IdEmpresa, for the cheque-settlement company.
        /// </summary>
        public long ObterIdEmpresaQuitacaoCheques()
        {
            if (IdEmpresaQuitacaoCheques != 0)
                return IdEmpresaQuitacaoCheques;
            else
                return IdEmpresa;
        }
        
        /// <summary>
        /// Same zero fallback to IdEmpresa, for the current-account company.
        /// </summary>
        public long ObterIdEmpresaContasCorrentes()
        {
            if (IdEmpresaContasCorrentes != 0)
                return IdEmpresaContasCorrentes;
            else
                return IdEmpresa;
        }
        
        /// <summary>
        /// Same zero fallback to IdEmpresa, for the purchase-payment company.
        /// </summary>
        public long ObterIdEmpresaPagamentoCompras()
        {
            if (IdEmpresaPagamentoCompras != 0)
                return IdEmpresaPagamentoCompras;
            else
                return IdEmpresa;
        }
        
        /// <summary>
        /// Reads the first Certificado row the criteria returns. Any exception is logged through
        /// Sistema.RegistrarEvento and swallowed, so null means either that there is no row or that
        /// the query failed.
        /// </summary>
        public static Certificado ObterRegistroBancoDados(ISession sessao)
        {
            Certificado certificado = null;
            
            try
            {
                ICriteria criteria = sessao.CreateCriteria<Certificado>();
                criteria.SetMaxResults(1);
                certificado = criteria.UniqueResult<Certificado>();
            }
            catch (Exception ex)
            {
                Sistema.RegistrarEvento(string.Format("Erro ao recuperar certificado do Banco de dados ({0})", Util.GetExceptionDetails(ex)));
            }

            return certificado;
        }

        /// <summary>
        /// Rewrites the DATA_EXPIRACAO_ALUGUEL and DATA_ULTIMA_LIBERACAO lines of the registro's
        /// own company section in its decrypted text, re-encrypts the whole text and saves it
        /// without the company check. The registro must already be loaded and must not report an
        /// error, because GravarRegistroBancoDados throws when ContemErro is true. Its date
        /// properties are not updated; only a reload parses the new dates.
        /// </summary>
        public static bool AtualizarDatasCertificado(Registro registro, DateTime dataLiberacao, DateTime dataAluguel)
        {
                // Lines are used raw, neither trimmed nor upper-cased, and every other line is
                // copied back exactly as it was.
                string[] linhas = registro.obterLinhasCertificadoDescriptografado();

                string linha = string.Empty;
                string propriedade = string.Empty;
                string valor = string.Empty;
                SecaoRegistro secao = SecaoRegistro.Geral;
                string certificadoAtualizado = string.Empty;

                foreach(string linhaAuxiliar in linhas)
                {
                    linha = linhaAuxiliar;

                    // The header test runs on the raw line, so a header with leading or trailing
                    // spaces is not recognised and the current section carries on.
                    if (linha.StartsWith("[") && linha.EndsWith("]"))
                    {
                        // EXTRAI O VALOR ENTRE OS COLCHETES
                        valor = linha.Substring(linha.IndexOf("[") + 1, linha.IndexOf("]") - 1).ToUpper();
                        
                        // A header opens the section to rewrite only when it equals the registro's
                        // serial and passes the CNPJ or CPF check. [GERAL], [SOFTWARE_HOUSE],
                        // [IMPRESSORAS_FISCAIS], [SERVICOS_serial] and other companies' sections
                        // are left alone.
                        if (!valor.Equals("GERAL") && !valor.Equals("SOFTWARE_HOUSE") && !valor.Equals("IMPRESSORAS_FISCAIS"))
                            if (valor.Equals(registro.NumeroSerieRegistroPdv) && (Util.CNPJValido(valor) || Util.CPFValido(valor)))
                                secao = SecaoRegistro.Empresa;
                            else
                                secao = SecaoRegistro.Ignorada;
                        else
                            secao = SecaoRegistro.Ignorada;
                    }
                    
                        // Inside the matching section, a line is replaced only when the text
                        // before its first "=", untrimmed and upper-cased, equals one of the two
                        // date keys. The new line writes the key in capitals followed by the new
                        // date in dd/MM/yyyy. For example, "data_ultima_liberacao=x" becomes
                        // "DATA_ULTIMA_LIBERACAO=" followed by dataLiberacao.
                        if (secao == SecaoRegistro.Empresa)
                        {
                            if ((linha.ToUpper().Contains("=")) )
                            {
                                string[] partes = linha.ToUpper().Split(new string[] { "=" }, StringSplitOptions.None);
                                propriedade = partes[0];
                                valor = partes[1];
                                if (propriedade == "DATA_EXPIRACAO_ALUGUEL")
                                    linha = propriedade + "=" + dataAluguel.ToString("dd/MM/yyyy");
                                else if (propriedade == "DATA_ULTIMA_LIBERACAO")
                                    linha = propriedade + "=" + dataLiberacao.ToString("dd/MM/yyyy");
                            }
                    }
                    // Lines are joined again with CRLF, with one added after the last line as
                    // well. obterLinhasCertificadoDescriptografado drops the trailing empty entry
                    // when the text is parsed again.
                    certificadoAtualizado += linha + "\r\n";
                }


                registro.StringDescriptografada = certificadoAtualizado;
                // Encrypts the text with Criptografar_e_Confirmar and the registration key. The
                // result becomes the text stored in CertificadoEmpresa.
                registro.StringCriptografada = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaRegistro, registro.StringDescriptografada);

                // With validarEmpresa false, the serial already stored in the row is kept without
                // checking it against Empresas.
                return GravarRegistroBancoDados(registro, Sistema.Sessao, false);
        }
        
        public static Certificado ObterRegistroBancoDados()
        {
            // Uses the shared Sistema.Sessao.
            return ObterRegistroBancoDados(Sistema.Sessao);
        }
        
        /// <summary>
        /// Saves the registro's encrypted text into the single Certificado row and throws at once
        /// if the registro reports an error. When there is no row, or either encrypted column is
        /// empty, a new row is built for a company taken from registro.Empresas, so that list must
        /// be loaded first. Otherwise the existing row gets the new text, optionally after checking
        /// that its company is still in the new certificate. Returns false when the user cancels or
        /// that check fails, and true after the commit.
        /// </summary>
        public static bool GravarRegistroBancoDados(Registro registro, ISession sessao, bool validarEmpresa)
        {
            if (registro.ContemErro)
            {
                throw new System.Exception(string.Format("Problema com o certificado: {0}", registro.MensagemSituacao));
            }
            
            ICriteria criteria = sessao.CreateCriteria<Certificado>();
            criteria.SetMaxResults(1);
            // This row is read before the transaction below begins.
            Certificado certificado = criteria.UniqueResult<Certificado>();

            DAO.LimparSessaoAcessoBancoDados(sessao);
            // From here on, any exception rolls the transaction back and is thrown again as a
            // plain Exception holding the Util.GetExceptionDetails text, so callers lose the
            // original exception type.
            ITransaction transaction = sessao.BeginTransaction();

            try
            {
                // SE NÃO EXISTIR O CERTIFICADO, INSERIR
                if (certificado == null || certificado.CertificadoEmpresa.IsNullOrEmpty() || certificado.Empresa.IsNullOrEmpty())
                {
                    certificado = new Certificado();
                    // With exactly one company it is used without asking. With zero or several,
                    // the user picks one from a grid that shows the serial and the name.
                    Empresa empresa = new Empresa();
                    
                    // CASO O CADASTRO TENHA MAIS DE UMA EMPRESA, REQUERER QUE O USUÁRIO SELECIONE UMA PARA UTILIZAR NO ECF.
                    if (registro.Empresas.Count == 1)
                    {
                        empresa = registro.Empresas[0];
                    }
                    else
                    {
                        List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
                        colunasGrid.Add(new ColunaGridSelecao() {Descricao="Número de Série",    Propriedade="NumeroSerieRegistro", TipoCampo=TiposCampoPesquisa.Texto  , LarguraMinima=100});
                        colunasGrid.Add(new ColunaGridSelecao() {Descricao="Razão Social",      Propriedade="RazaoSocial"        , TipoCampo=TiposCampoPesquisa.Descricao, LarguraMinima=400});
                        
                        RetornoComunicacaoUsuario resposta = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Empresas", colunasGrid, registro.Empresas, "Selecione a empresa :");
                        // Cancelling the grid stops the save and returns false.
                        if (resposta.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                            return false;
                        
                        empresa = resposta.Conteudo as Empresa;
                    }


                    // Switching the serial and parsing again with validation makes the chosen
                    // company's section the source of the registro's fields. An invalid result
                    // aborts the insert through the catch below.
                    registro.NumeroSerieRegistroPdv = empresa.NumeroSerieRegistro;
                    registro.ExtrairDadosCertificado();
                    if (registro.ContemErro)
                    {
                        throw new System.Exception(string.Format("Problema com o certificado: {0}", registro.MensagemSituacao));
                    }



                    // The serial is stored encrypted with Criptografar, which
                    // CarregarDadosCertificado later reverses to find the company section.
                    certificado.Empresa = Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaRegistro, empresa.NumeroSerieRegistro);
                    certificado.CertificadoEmpresa = registro.StringCriptografada;
                    sessao.Save(certificado);
                }
                else
                {
                    // The new text is assigned before the check below, so registroBD reads the new
                    // certificate through the serial already stored in the row.
                    certificado.CertificadoEmpresa = registro.StringCriptografada;

                    if (validarEmpresa)
                    {
                        Registro registroBD = new Registro();
                        registroBD.CarregarDadosCertificado(certificado);

                        // The company stored in the row must appear in the new certificate's
                        // Empresas. If it does not, the user is shown that company as a formatted
                        // CNPJ or CPF with its name, and the method returns false.
                        if (registro.Empresas.Where(n => n.NumeroSerieRegistro.Equals(registroBD.NumeroSerieRegistroPdv)).Count() == 0)
                        {
                            // Uses NomeFantasia first, and RazaoSocial when that is blank.
                            string nomeEmpresa = registroBD.NomeFantasia;
                            if (nomeEmpresa.IsNullOrTrimEmpty())
                                nomeEmpresa = registroBD.RazaoSocial;

                            string numeroSerieFormatado = registroBD.NumeroSerieRegistroPdv;
                            if (numeroSerieFormatado.CNPJValido())
                                numeroSerieFormatado = Util.FormatarCNPJ(numeroSerieFormatado);
                            else if (numeroSerieFormatado.CPFValido())
                                numeroSerieFormatado = Util.FormatarCPF(numeroSerieFormatado);

                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A empresa licenciada no " + Util.ModuloName + " (" + numeroSerieFormatado + (nomeEmpresa.IsNullOrTrimEmpty() ? String.Empty : " - " + nomeEmpresa) + ") não consta no certificado informado.\nEntre em contato com o suporte técnico.", TiposMensagem.Falha);
                            return false;
                        }

                        // Loads the same row again, with validation. A failure, such as an expired
                        // rental date for the stored company, throws, and the catch then rolls the
                        // transaction back.
                        Registro registroAtualizar = new Registro();
                        registroAtualizar.CarregarDadosCertificado(certificado);
                        
                        if (registroAtualizar.ContemErro)
                            throw new System.Exception(string.Format("Problema com o certificado: {0}", registroAtualizar.MensagemSituacao));
                    }

                    sessao.Update(certificado);
                }

                
                // Only reached after an insert or update without errors.
                transaction.Commit();

                return true;
            }
            catch (System.Exception ex)
            {
                transaction.Rollback();
                throw new System.Exception(string.Format(Util.GetExceptionDetails(ex)));
            }
        }
        
        public static string ObterRegistroArquivo(string caminho)
        {
            // A missing path throws a plain Exception before the file is opened.
            if (!System.IO.File.Exists(caminho))
                throw new Exception("O local do arquivo informado não existe.");
            
            // Reads the whole file as one string with Encoding.Default and returns it unchanged.
            using (System.IO.StreamReader sr = new System.IO.StreamReader(caminho, System.Text.Encoding.Default))
            {
                string certificado = sr.ReadToEnd();
                sr.Close();
                
                return certificado;
            }
        }
        #endregion
        
        
    }
}
