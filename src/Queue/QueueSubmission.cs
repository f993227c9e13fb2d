namespace RiftbreakerTwitchChaos.Tray.Queue
{
    internal sealed class QueueSubmission
    {
        /// <summary>
        /// Position counts the item being delivered; Error is an outcome code when not accepted.
        /// </summary>
        public QueueSubmission(bool accepted, int position, string error)
        {
            Accepted = accepted;
            Position = position;
            Error = error;
        }

        public bool Accepted { get; private set; }
        public int Position { get; private set; }
        public string Error { get; private set; }
    }
}
