/*
 * PAF-ECF XML file kinds. Callers combine them with | and test them with HasFlag, so each is a bit
 * and Todos holds them all.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    [Flags]
    public enum TiposArquivoXmlPAF
    {
        Estoque = 1,
        EstoqueMensal = 2,
        EstoqueMensalPAF = 4,
        EstoqueMensalPAFECF = 8,
        EstoquePeriodoMensal = 16,
        PAFECFEstoqueMensal = 32,
        PAFECFReducaoZ = 64,
        ReducaoZ = 128,
        ReducaoZPAF = 256,
        Todos = 511
    }
}
