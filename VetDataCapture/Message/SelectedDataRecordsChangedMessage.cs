using System.Collections.Generic;
using VetDataCapture.DataDisplay;

namespace VetDataCapture.Message
{
    /// <summary>
    /// A message that pertains to a selection of data records that has changed.
    /// </summary>
    internal class SelectedDataRecordsChangedMessage : TinyMessenger.GenericTinyMessage<IEnumerable<DataRecordViewModel>>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SelectedDataRecordsChangedMessage"/> class.
        /// </summary>
        /// <param name="sender">The instance that sent the message.</param>
        /// <param name="content">The selected data records.</param>
        public SelectedDataRecordsChangedMessage(object sender, IEnumerable<DataRecordViewModel> content)
            : base(sender, content)
        {
        }
    }
}
