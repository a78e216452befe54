using CompanionLib;
using System.IO;
using System.Windows.Forms;

namespace SentinelSystemControl.File
{
    class Folder
    {
        public Folder()
        {

        }
    }
}
