using CompanionLib;

namespace SentinelSystemControl.File
{
    /// <summary>
    /// Groups the file-system API objects under "FileSystem"; each child is registered with the
    /// same owner name as the group.
    /// </summary>
    class FileGroup : ApiObjectGroup
    {
        internal const string FILENAME_KEY = "name";

        private CompanionClass m_Companion;

        /// <summary>
        /// Executable, Image and File are added in that order.
        /// </summary>
        public FileGroup(CompanionClass companion, string ownerName)
            : base(companion.Client, "FileSystem", ownerName)
        {
            m_Companion = companion;

            TryToAddObject(new Executable(m_Companion, OwnerName));
            TryToAddObject(new Image(m_Companion, OwnerName));
            TryToAddObject(new File(m_Companion, OwnerName));
        }
    }
}
