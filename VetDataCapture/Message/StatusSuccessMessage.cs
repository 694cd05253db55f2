namespace VetDataCapture.Message
{
    /// <summary>
    /// A message that is presented on notification status that an operation has succeeded.
    /// </summary>
    internal class StatusSuccessMessage : TinyMessenger.GenericTinyMessage<string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatusSuccessMessage"/> class.
        /// </summary>
        /// <param name="sender">The instance that sent the message.</param>
        /// <param name="content">The status message.</param>
        public StatusSuccessMessage(object sender, string content)
            : base(sender, content)
        {
        }
    }
}
