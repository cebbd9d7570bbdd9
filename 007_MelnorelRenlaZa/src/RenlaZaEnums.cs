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
        Replicador = 15
    }

    public enum TiposLogComunicacao
    {
        Nenhum = 0,
        Enviando = 1,
        Recebendo = 2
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
