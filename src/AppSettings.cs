namespace FrameTranslatePc
{
    /// <summary>
    /// The values SettingsStore loads and saves. The defaults are what Load returns without a
    /// settings file; int.MinValue in a coordinate means no floating button position is saved.
    /// </summary>
    internal sealed class AppSettings
    {
        public string TargetLanguageKey = "ja";
        public string SelectionMode = "rectangle";
        public string DeepLApiKey = "";
        public int FloatingButtonX = int.MinValue;
        public int FloatingButtonY = int.MinValue;
    }
}
