namespace TellaDor.Services
{
    /// <summary>
    /// Shows messages to the user.
    /// </summary>
    public interface IGUIService
    {
        /// <summary>
        /// Shows a popup with a title and a message for some seconds.
        /// </summary>
        void ShowMessageInPopupForSeconds(string title, string message, float seconds);
    }
}
