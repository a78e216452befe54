using CompanionLib;

namespace SentinelSystemControl.Infomation
{
    /// <summary>
    /// Groups the information objects, currently only the date/time methods, under "Information".
    /// </summary>
    class InfoGroup : ApiObjectGroup
    {
        private CompanionClass m_Companion;

        public InfoGroup(CompanionClass companion, string ownerName)
            : base(companion.Client, "Information", ownerName)
        {
            m_Companion = companion;

            TryToAddObject(new DateTimeMethods(m_Companion, ownerName));
        }
    }
}
