namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposResultadoConsultaCheque
    {
        Alerta = 0,
        AlertaEncontrouCPFouCNPJ = 1,
        AprovadoComRestricao = 2,
        AprovadoSemRestricao = 3,
        Bloqueado = 4,
        Branco = 5,
        ComOcorrenciaAlerta = 6,
        ComOcorrenciaRegente = 7,
        Consta = 8,
        ConstaOcorrencia = 9,
        MensagemOperadorCpfCnpj = 10,
        NadaConsta = 11,
        NadaConstaComSaldoNegativo = 12,
        NaoConsta = 13,
        Reprovado = 14,
        SemOcorrencia = 15
    }
}
