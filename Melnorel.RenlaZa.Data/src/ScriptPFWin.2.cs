/*
 * Plain record of a script, a conditional query with its expected result, and a stated purpose; it
 * has no behavior.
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
