using UnityEngine;

namespace TellaDor.Services
{
    /// <summary>
    /// Shows messages to the user.
    /// </summary>
    public class GUIService : IGUIService
    {
        /// <summary>
        /// Shows a popup with a title and a message for some seconds: the stand-in engine only has the console for it.
        /// </summary>
        public void ShowMessageInPopupForSeconds(string title, string message, float seconds)
        {
            Debug.Log(title + ": " + message);
        }
    }
}
