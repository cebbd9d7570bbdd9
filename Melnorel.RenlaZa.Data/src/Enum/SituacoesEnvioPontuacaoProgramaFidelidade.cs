namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Sending state of a loyalty scoring (PONTUACAO_FIDELIDADE.SITUACAO_ENVIO): a new scoring is
    /// pending (0) until its programme's batch sends it.
    /// </summary>
    public enum SituacoesEnvioPontuacaoProgramaFidelidade
    {
        Pendente = 0,
        Enviada = 1
    }
}
