namespace SentinelSystemControl.Video
{
    /// <summary>
    /// An empty type with no members.
    /// </summary>
    class VideoGroup
    {

        public VideoGroup()
        {

        }
    }
}
