namespace VetDataCapture.Message
{
    /// <summary>
    /// A message that is presented on notification status.
    /// </summary>
    internal class StatusUpdateMessage : TinyMessenger.GenericTinyMessage<string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusUpdateMessage"/> class.
        /// </summary>
        /// <param name="sender">The instance that sent the message.</param>
        /// <param name="content">The status message.</param>
        public StatusUpdateMessage(object sender, string content)
            : base(sender, content)
        {
        }
    }
}
