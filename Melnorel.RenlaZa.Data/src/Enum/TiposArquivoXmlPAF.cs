/*
 * PAF-ECF XML file kinds (Bloco X): the monthly stock file and the Z reading file. Callers combine
 * them with | and test them with HasFlag, so each is a bit and Todos holds both; the spellings of
 * each kind share its bit.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    [Flags]
    public enum TiposArquivoXmlPAF
    {
        Estoque = 1,
        EstoqueMensal = Estoque,
        EstoqueMensalPAF = Estoque,
        EstoqueMensalPAFECF = Estoque,
        EstoquePeriodoMensal = Estoque,
        PAFECFEstoqueMensal = Estoque,
        PAFECFReducaoZ = ReducaoZ,
        ReducaoZ = 2,
        ReducaoZPAF = ReducaoZ,
        Todos = Estoque | ReducaoZ
    }
}
