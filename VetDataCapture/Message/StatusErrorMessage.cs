namespace VetDataCapture.Message
{
    /// <summary>
    /// A message that is presented on notification status that an operation has failed.
    /// </summary>
    internal class StatusErrorMessage : TinyMessenger.GenericTinyMessage<string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusErrorMessage"/> class.
        /// </summary>
        /// <param name="sender">The instance that sent the message.</param>
        /// <param name="content">The status message.</param>
        public StatusErrorMessage(object sender, string content)
            : base(sender, content)
        {
        }
    }
}
