using CompanionLib;

namespace SentinelSystemControl.File
{
    class Html
    {
        public Html()
        {
        }
    }
}
