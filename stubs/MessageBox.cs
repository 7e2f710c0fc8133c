// Stand-in for the message box enums of the WPF framework (System.Windows), which does not run here.
// Only the members the plug-in uses, with the framework's numbers.
namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum MessageBoxImage
    {
        Hand = 16,
        Warning = 48,
        Asterisk = 64
    }

    public enum MessageBoxResult
    {
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }
}
