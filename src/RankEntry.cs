/*
 * One ranking entry, with integer position and level, four string fields and an Image that starts
 * null.
 */
using System.Drawing;

namespace ZalraRa
{
    internal class RankEntry
    {
        public int Pos;
        public string Name = "";
        public int Level;
        public string Job = "";
        public string Guild = "";
        public string Avatar = "";
        public Image Img;
    }
}
