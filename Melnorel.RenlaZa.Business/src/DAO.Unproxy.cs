namespace Melnorel.RenlaZa.Business
{
    public static partial class DAO
    {
        /// <summary>
        /// Profundidade (maxDepth) com que os métodos ...EUnproxyTree tiram os proxies das associações.
        /// </summary>
        public enum TiposProxiesUnproxy
        {
            UnproxyUmPonto = 1
        }
    }
}
