/*
 * Wraps a discovered monitor for display, turning its MAC bytes into text while keeping the
 * original MonitorInfo to hand back to the monitor service.
 */
namespace VetDataCapture.DataAcquisition
{
    using System.ComponentModel;
    using System.Linq;
    using Communication.Data;

    internal class MonitorInfoViewModel : INotifyPropertyChanged
    {
        private readonly MonitorInfo _original;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }
        public string Address { get; }
        public int Rssi { get; }

        public MonitorInfoViewModel( MonitorInfo monitor )
        {
            this.Name = monitor.Name;
            // Convert all the bytes for each byte in the unsigned 8bit array to a 2digit hex string..
            this.Address = monitor.MacAddress == null ? "(none)" : string.Join( " : ", monitor.MacAddress.Select( o => o.ToString( "X2" ) ) );
            this.Rssi = monitor.Rssi;
            this._original = monitor;
        }

        public override string ToString()
        {
            // Example: name M1, bytes 0x0A and 0xFF and RSSI -60 give "M1 (0A : FF) : RSSI -60".
            return $"{this.Name} ({this.Address}) : RSSI {this.Rssi}";
        }

        internal MonitorInfo FetchOriginalMonitorInfo()
        {
            return this._original;
        }
    }
}
