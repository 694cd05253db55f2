namespace VetDataCapture.Message
{
    /// <summary>
    /// A message that pertains to an operation's progress.
    /// </summary>
    internal class ProgressMessage : TinyMessenger.GenericTinyMessage<(int current, int total)>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressMessage"/> class.
        /// </summary>
        /// <param name="sender">The instance that sent the message.</param>
        /// <param name="content">The progress report.</param>
        public ProgressMessage(object sender, (int current, int total) content)
            : base(sender, content)
        {
        }
    }
}
