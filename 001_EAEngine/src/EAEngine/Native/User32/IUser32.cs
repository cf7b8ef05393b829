using System;

namespace EAEngine.Native.User32
{
    /// <summary>
    /// Message box wrapper; disposing releases native resources it holds.
    /// </summary>
    public interface IUser32 : IDisposable
    {
        /// <summary>
        /// Displays a message box which will appear on top of all other GUI applications or applications and shell of other sessions running on the same OS.
        /// </summary>
        /// <param name="owner">Assign ownership to the messagebox</param>
        /// <param name="message">Text displayed by the MessageBox.</param>
        /// <param name="caption">Title of the MessageBox</param>
        /// <param name="icon">Icon to display in MessageBox</param>
        /// <param name="buttons">Buttons to present in the messageBox</param>
        DialogResponse MessageBox(IntPtr owner, string message, string caption, MessageBoxIcons icon, MessageBoxButtons buttons);
    }
}
