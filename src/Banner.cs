/*
 * Data holder with four public string fields, each initialized empty instead of null.
 */
namespace ZalraRa
{
    internal class Banner
    {
        public string Cat = "";
        public string Titulo = "";
        public string Sub = "";
        public string Link = "";
    }
}
