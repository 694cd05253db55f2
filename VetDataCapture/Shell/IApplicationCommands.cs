using System.Windows.Input;

namespace VetDataCapture.Shell
{
    /// <summary>
    /// The commands the shell's menus call on the application.
    /// </summary>
    internal interface IApplicationCommands
    {
        ICommand ExitCommand { get; }
        ICommand ExportCommaSeparatedCommand { get; }
        ICommand ExportToPdfCommand { get; }
        ICommand PreviewReportCommand { get; }
        ICommand RetrieveDataCommand { get; }
    }
}
