using System.Windows;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Progress and message output of a running operation, handed in by the view or the host
    /// </summary>
    public interface IProgressIndicator
    {
        /// <summary>
        /// Shows the progress in percent; a null text keeps the current text
        /// </summary>
        void ShowProgress(int percent, string text);

        MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage image);

        void LogMessage(string text);
    }
}
