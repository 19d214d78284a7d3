/*
 * Panel that enables double buffering at construction, reducing flicker during repaints.
 */
using System.Windows.Forms;

namespace ZalraRa
{
    internal class DPanel : Panel
    {
        public DPanel() { this.DoubleBuffered = true; }
    }
}
