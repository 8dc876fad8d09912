// Stand-in for WPF's PresentationFramework under Mono, which has no WPF: only the MessageBox
// calls that the configuration loader makes, printed to the console. The program itself runs
// with the real assembly on Windows; this one is copied next to the tests and the simulator.
using System;

namespace System.Windows
{
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            Console.WriteLine($"MessageBox {caption}: {messageBoxText}");
            return MessageBoxResult.OK;
        }
    }
}
