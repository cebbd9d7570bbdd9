namespace Melnorel.RenlaZa.Business
{
    public static class VariaveisSistema
    {
        /// <summary>
        /// Tentativas de senha do cliente conveniado antes de oferecer a liberação do supervisor
        /// ("Terceira tentativa com senha inválida").
        /// </summary>
        public const int ERRO_SENHA_NUMERO_TENTATIVAS_CLIENTE_CONVENIADO = 3;
    }
}
