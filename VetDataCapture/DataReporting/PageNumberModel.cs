namespace VetDataCapture.DataReporting
{
    /// <summary>
    /// Holds page number information.
    /// </summary>
    internal class PageNumberModel
    {
        /// <summary>
        /// Gets or sets the page number.
        /// </summary>
        public int PageNumber { get; set; }
    }
}
