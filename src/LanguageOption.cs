using System;

namespace FrameTranslatePc
{
    /// <summary>
    /// A translation target: Key is stored in the settings, Label is shown to the user and
    /// DeepLCode is sent as target_lang. The languages are the ones the OCR reads.
    /// </summary>
    internal sealed class LanguageOption
    {
        public static readonly LanguageOption[] Supported = new LanguageOption[]
        {
            new LanguageOption("ja", "日本語", "JA"),
            new LanguageOption("en", "English", "EN-US"),
            new LanguageOption("ko", "한국어", "KO"),
            new LanguageOption("zh-Hans", "中文(简体)", "ZH-HANS"),
            new LanguageOption("zh-Hant", "中文(繁體)", "ZH-HANT")
        };

        public readonly string Key;
        public readonly string Label;
        public readonly string DeepLCode;

        private LanguageOption(string key, string label, string deepLCode)
        {
            Key = key;
            Label = label;
            DeepLCode = deepLCode;
        }

        /// <summary>
        /// A null or unknown key gives the first option, Japanese.
        /// </summary>
        public static LanguageOption FromKey(string key)
        {
            foreach (LanguageOption option in Supported)
            {
                if (string.Equals(option.Key, key, StringComparison.Ordinal))
                {
                    return option;
                }
            }
            return Supported[0];
        }
    }
}
