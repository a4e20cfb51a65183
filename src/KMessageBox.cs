using System.Windows;

namespace ObdeDor
{
    /// <summary>
    /// The program's message box, owned by one of its windows.
    /// </summary>
    internal static class KMessageBox
    {
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton buttons)
        {
            return MessageBox.Show(owner, text, caption, buttons);
        }
    }
}
