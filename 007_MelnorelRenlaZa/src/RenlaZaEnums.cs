namespace Melnorel.RenlaZa
{
    public enum TiposLog
    {
        Geral = 0,
        ECF = 1,
        Inicializacao = 2,
        CliSiTef = 3,
        TEFDiscado = 4,
        PFCBI = 5,
        Replicacao = 6,
        UpdateCFWin = 7,
        NFCe = 8,
        SAT = 9,
        Impressora = 10,
        GerenciadorTarefas = 11,
        QueuePublisher = 12,
        QueueConsumer = 13,
        DTEF = 14,
        Replicador = 15,
        Erro = 16,
        Aplicacao = 17,
        Paa = 18,
        SmartPos = 19,
        ThreadsControl = 20,
        BancoInicializacao = 21,
        Debug = 22,
        Informacao = 23,
        NIVEL_DEBUG = 24,
        NIVEL_INFORMACOES = 25,
        Apenas_Comunicacao_SAT = 26,
        Completo_LogTodasRequisicoes = 27,
        EstadoServidor = 28,
        MFe = 29,
        MID_AtualizaSoftSAT = 30,
        MID_ConsultaNFCe = 31,
        MIDe = 32,
        MIDeCFe = 33,
        MIDeClient = 34,
        MIDeNFCE = 35,
        PdvContingencia = 36,
        Sistema = 37,
        Venda = 38,
        Principal = 39,
        Debug_TEF = 40,
        Padrao = 41,
        Desenvolvimento = 42,
        Inconsistencia = 43,
        Interno = 44
    }

    public enum TiposLogComunicacao
    {
        Nenhum = 0,
        Entrada = 1,
        Saida = 2,
        Retorno = 3,
        Parametro = 4,
        Dpos = 5,
        Sistema = 6,
        Solicitacao = 7
    }

    /// <summary>
    /// Values are powers of two so formats can be combined as bit flags.
    /// </summary>
    public enum FormatacoesTextoImpressao
    {
        Italico = 1,
        Negrito = 2,
        Comprimido = 4,
        Expandido = 8,
        AlturaDupla = 16,
        Sublinhado = 32,
        CodeBar128 = 64,
        QRCode = 128,
        ChaveAcessoSAT = 256
    }
}
