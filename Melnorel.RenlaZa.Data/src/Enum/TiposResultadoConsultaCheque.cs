/*
 * Result of the internal cheque consultation (Cheque.ConsultarCheque): nothing found (SemOcorrencia),
 * open cheques but within the limits (ComOcorrenciaAlerta) or a blocking occurrence
 * (ComOcorrenciaRegente). The screens and the consultation history show the same three results as
 * NadaConsta (green), NaoConsta/NadaConstaComSaldoNegativo/Alerta (NADA CONSTA in amber) and
 * Consta/ConstaOcorrencia/AlertaEncontrouCPFouCNPJ/Bloqueado (CONSTA), and the older copy of the
 * consultation writes them AprovadoSemRestricao, AprovadoComRestricao and Reprovado, so each result
 * has one number. Branco is no consultation.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposResultadoConsultaCheque
    {
        Alerta = ComOcorrenciaAlerta,
        AlertaEncontrouCPFouCNPJ = ComOcorrenciaRegente,
        AprovadoComRestricao = ComOcorrenciaAlerta,
        AprovadoSemRestricao = SemOcorrencia,
        Bloqueado = ComOcorrenciaRegente,
        Branco = 5,
        ComOcorrenciaAlerta = 6,
        ComOcorrenciaRegente = 7,
        Consta = ComOcorrenciaRegente,
        ConstaOcorrencia = ComOcorrenciaRegente,
        MensagemOperadorCpfCnpj = 10,
        NadaConsta = SemOcorrencia,
        NadaConstaComSaldoNegativo = ComOcorrenciaAlerta,
        NaoConsta = ComOcorrenciaAlerta,
        Reprovado = ComOcorrenciaRegente,
        SemOcorrencia = 15
    }
}
