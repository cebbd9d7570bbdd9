/*
 * Plain read records that LeituraPerfis builds and queries: a profile id and its text value, plus
 * the PDV, fuel or nozzle id that scopes it, where 0 means no scope.
 */
namespace Melnorel.RenlaZa.Data
{
    public class LeituraPerfilGenerico
    {
        public int IdPerfil
        {
            get;
            set;
        }
        public string Valor
        {
            get;
            set;
        }
        public int IdPDV
        {
            get;
            set;
        }
    }

    class LeituraPerfilCombustivel : LeituraPerfilGenerico
    {
        public int IdCombustivel
        {
            get;
            set;
        }
    }

    class LeituraPerfilBico : LeituraPerfilGenerico
    {
        public int IdBico
        {
            get;
            set;
        }
    }
}
