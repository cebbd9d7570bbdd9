using System;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Nome pelo qual um método público da camada de negócio é chamado de fora (por exemplo,
    /// "ImprimeUltimoCupom" ou "Venda.ReimprimirCupom").
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class AssemblyMethodAttribute : Attribute
    {
        public string Nome { get; private set; }

        public AssemblyMethodAttribute(string nome)
        {
            Nome = nome;
        }
    }
}
