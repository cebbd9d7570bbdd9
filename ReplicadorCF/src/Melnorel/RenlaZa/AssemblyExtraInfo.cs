using System;

namespace Melnorel.RenlaZa
{
  /// <summary>
  /// Classe com propriedades que serão compartilhadas por todos os assemblies (arquivos DLL e EXE) do Posto Fácil.
  /// </summary>
  public static class AssemblyExtraInfo
  {
    /// <summary>
    /// Data do build dos assemblies.
    /// </summary>
    public static DateTime BuildDate   = new DateTime(2026, 4, 14);

    /// <summary>
    /// Data em que o sistema se torna incapaz de funcionar, caso a versão do BD seja inferior à versão da aplicação.
    /// </summary>
    public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);

    /// <summary>
    /// Indica se o número do build do assembly (campo "Repositório SVN" na aba "Sobre") deve ser mostrado ao usuário.
    /// </summary>
    public static bool MostrarNumeroBuildVersao = false;
  }
}
