// Stand-in for WPF's PresentationFramework.dll, which Mono does not have. It holds only the one member
// that DBUtilities calls, MessageBox.Show(string, string), and prints the message instead of showing it.
// Only the tests bring it in; the program itself runs with the real WPF on Windows.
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
        /// <summary>
        /// Writes the caption and the text to standard error
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
            // Returns at once, while WPF's blocks until dismissed.
            return MessageBoxResult.OK;
        }
    }
}
