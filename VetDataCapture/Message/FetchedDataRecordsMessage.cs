using System.Collections.Generic;
using VetDataCapture.Communication.Data;

namespace VetDataCapture.Message
{
    /// <summary>
    /// Message sent when data records have been fetched.
    /// </summary>
    internal class FetchedDataRecordsMessage : TinyMessenger.GenericTinyMessage<IEnumerable<Record>>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FetchedDataRecordsMessage"/> class.
        /// </summary>
        /// <param name="sender">The instance that sent the message.</param>
        /// <param name="content">The fetched records.</param>
        public FetchedDataRecordsMessage(object sender, IEnumerable<Record> content)
            : base(sender, content)
        {
        }
    }
}
