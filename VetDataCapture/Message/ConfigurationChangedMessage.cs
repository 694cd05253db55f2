using VetDataCapture.Configuration;

namespace VetDataCapture.Message
{
    /// <summary>
    /// Message sent when an application configuration has been changed.
    /// </summary>
    internal class ConfigurationChangedMessage : TinyMessenger.GenericTinyMessage<ApplicationConfiguration>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationChangedMessage"/> class.
        /// </summary>
        /// <param name="sender">The instance that sent the message.</param>
        /// <param name="content">The configuration.</param>
        public ConfigurationChangedMessage(object sender, ApplicationConfiguration content)
            : base(sender, content)
        {
        }
    }
}
