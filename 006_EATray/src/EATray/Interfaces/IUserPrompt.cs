namespace EATray.Interfaces
{
    /// <summary>
    /// Asks the user a question or tells them something.
    /// </summary>
    public interface IUserPrompt
    {
        bool Confirm(string title, string text);

        void Inform(string title, string text, bool isError);
    }
}
