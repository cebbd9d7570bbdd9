/* ----------------------------------------------------------------------------------
 * Este arquivo contém informações específicas de cada aplicativos referentes aos 
 * números de versão desejados (AssemblyFileVersion, AssemblyInformationalVersion e 
 * AssemblyVersion) e os últimos números da versão da mesma são gerados pelo atributo:
 * [assembly: AssemblyVersion("1.0.*")] 
 * DO ARQUIVO AssemblyInfo.cs CORRESPONDENTE E ESTE ARQUIVO LIDA COM INFORMAÇÕES ADICIONAIS
 * DE CADA APLICATIVO.
 * A presença deste arquivo é necessária, pois o atributo AssemblyVersion costuma gerar
 * o número da versão conforme a data da compilação, e nem sempre essa data é muito precisa,
 * pois pode ter um erro de horas por questões de fuso horário.
 * 
 * ANOTE a última versão do último software publicado, para manter os números de versão
 * sequenciais a partir da versão anterior à atual, para facilitar suporte.
 * --------------------------------------------------------------------------------*/
using System;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Holds build information as public static fields that are not readonly: the build date, a
    /// far-off special expiry date and a flag for showing the build number. Each is set by a field
    /// initializer, and any code in the process can reassign it at run time, which changes what
    /// every later reader sees. The build date is kept here as a plain value, so it never follows
    /// the compile-time version that AssemblyVersion generates. The flag is a process-wide setting
    /// shared by all windows that read it.
    /// </summary>
    public static class AssemblyExtraInfo
    {
        /// <summary>
        /// Informa a data de compilação da versão. Essa data deve ser definida na data
        /// efetiva da compilação de cada aplicativo, pois assim teremos DataBuild 
        /// e evitaremos problemas em que a versão gerada pelo .Net fica uma data 
        /// diferente da real, o que pode ocorrer devido a questões de fuso-horário.
        /// </summary>
        public static DateTime BuildDate = new DateTime(2026, 4, 14);

        /// <summary>
        /// Data que não expira até 31 de dezembro de 2099. Por padrão, todas versões 
        /// possuem data de expiração após 15 meses da data de build, mas pode-se usar
        /// esta data por opção, se for desejado. Por exemplo, quando o aplicativo é usado
        /// por um cliente com licenciamento vitalício, que não paga mensalidades reduzidas.
        /// </summary>
        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);

        /// <summary>
        /// Informa se o número da versão do programa deve ser exibido na janela Sobre. Atualmente,
        /// este parâmetro é utilizado pelo aplicativo Expedição, que precisa decodificar o caixa.cfg
        /// de cada Posto, e é impossível uma versão decodificar arquivo gerado por versão acima (atualização
        /// é feita ao contrário, nos PDVs depois nos demais postos).
        /// No caso das demais aplicações, a versão é exibida, mas este controle é enviado para false
        /// para que a versão não apareça para os usuários. No caso do Expedição, esta opção está como true
        /// para termos controle da versão de cada instalação.
        /// </summary>
        public static bool MostrarNumeroBuildVersao = false;
    }
}
