namespace Sage.Utilities.Globalization
{
    /// <summary>
    /// Gives the text for a code in one culture, or null when the code has none.
    /// </summary>
    public interface ITranslationProvider
    {
        string TranslateString(string sourceString);
    }
}
