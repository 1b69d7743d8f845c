using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TellaDor.Services
{
    /// <summary>
    /// Gives the texts of the locutions file, a key=value line each, read once.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly Dictionary<string, string> texts = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Locutions.txt"))
            .Select(line => line.Split(new[] { '=' }, 2))
            .ToDictionary(pair => pair[0], pair => pair[1]);

        /// <summary>
        /// The text of a locution key.
        /// </summary>
        public string Get(string key)
        {
            return texts[key];
        }
    }
}
