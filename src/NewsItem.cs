/*
 * Data holder of three string fields, each initialized empty rather than null.
 */
namespace ZalraRa
{
    internal class NewsItem
    {
        public string Hora = "";
        public string Nome = "";
        public string Msg = "";
    }
}
