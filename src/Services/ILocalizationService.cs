namespace TellaDor.Services
{
    /// <summary>
    /// Gives the texts of the user's language.
    /// </summary>
    public interface ILocalizationService
    {
        /// <summary>
        /// The text of a locution key.
        /// </summary>
        string Get(string key);
    }
}
