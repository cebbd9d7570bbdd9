/*
 * Data-only record that pairs a Script with a conditional query, the result that query is expected
 * to return, and a purpose text.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ScriptPFWin
    {
        public int Id { get; set; }
        public string QueryCondicional { get; set; }
        public string ResultadoEsperadoQueryCondicional { get; set; }
        public string Finalidade { get; set; }
        public string Script { get; set; }
    }
}
