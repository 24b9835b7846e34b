using System.Text.Json;

namespace Administration.Data.Utility
{
    /// <summary>
    /// A text in several languages, keyed by language name. Its string form is its JSON text.
    /// </summary>
    public class TranslatedProperty : Dictionary<string, string>
    {
        public override string ToString() => JsonSerializer.Serialize(this);
    }
}
