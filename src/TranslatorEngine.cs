/*
 * Sends text to the DeepL translate endpoint over HTTP POST and extracts the first translation
 * from the JSON reply. Translate never lets a request error escape. With no key, or on failure, it
 * returns a message followed by the original text and uses sourceLabel to report which path
 * produced the result. TestDeepL calls the same request code with a fixed sample text and Japanese
 * target, but lets errors propagate so a caller can report them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace FrameTranslatePc
{
    internal sealed class TranslatorEngine
    {
        public string Translate(string text, LanguageOption target, string deepLApiKey, out string sourceLabel)
        {
            if (string.IsNullOrWhiteSpace(deepLApiKey))
            {
                sourceLabel = "OCR";
                // No request is made; the original text is returned after a fixed message.
                return "DeepL APIキーが未設定です。\r\n\r\n" + text;
            }

            try
            {
                sourceLabel = "DeepL";
                return RequestDeepL(text, target, deepLApiKey.Trim());
            }
            catch (Exception ex)
            {
                sourceLabel = "DeepL失敗 -> OCR";
                return "DeepL翻訳に失敗しました: " + ShortReason(ex.Message) + "\r\n\r\n" + text;
            }
        }

        public string TestDeepL(string deepLApiKey)
        {
            if (string.IsNullOrWhiteSpace(deepLApiKey))
            {
                throw new InvalidOperationException("APIキーが未入力です");
            }

            // Returns the translated sample on success; any failure propagates from RequestDeepL.
            return RequestDeepL("DeepL connection test", LanguageOption.FromKey("ja"), deepLApiKey.Trim());
        }

        private string RequestDeepL(string text, LanguageOption target, string apiKey)
        {
            // Keys ending in ":fx", compared without regard to case, go to the free-tier host; all
            // other keys go to the paid host.
            string endpoint = apiKey.EndsWith(":fx", StringComparison.OrdinalIgnoreCase)
                ? "https://api-free.deepl.com/v2/translate"
                : "https://api.deepl.com/v2/translate";
            // DEEPL_API_URL, when set, points the request at another server, such as the stand-in
            // in stubs/deepl.
            string endpointSetting = Environment.GetEnvironmentVariable("DEEPL_API_URL");
            if (!string.IsNullOrEmpty(endpointSetting))
            {
                endpoint = endpointSetting;
            }

            // This setting is process-wide and applies to every later request made through
            // ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            // Both limits are in milliseconds, so the request gives up after 20 seconds.
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.Headers["Authorization"] = "DeepL-Auth-Key " + apiKey;
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

            // Both values are percent-encoded so that characters such as '&', '=' or '+' in the
            // text cannot break the form fields.
            string body = "text=" + Uri.EscapeDataString(text) +
                          "&target_lang=" + Uri.EscapeDataString(target.DeepLCode);

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // The length is the UTF-8 byte count, not the string length, because non-ASCII
            // characters take several bytes.
            request.ContentLength = bytes.Length;

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    return ParseTranslatedText(json);
                }
            }
            catch (WebException ex)
            {
                string detail = "";
                // For an HTTP error status the server's response body is kept, so the message
                // shows the server's own explanation; without a response the exception's message
                // is used.
                if (ex.Response != null)
                {
                    using (Stream stream = ex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        detail = reader.ReadToEnd();
                    }
                }

                throw new InvalidOperationException(detail.Length == 0 ? ex.Message : detail);
            }
        }

        private string ParseTranslatedText(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> rootObject = (Dictionary<string, object>)serializer.DeserializeObject(json);
            // Only the first translation is used; any others are ignored.
            object[] translations = rootObject["translations"] as object[];

            if (translations == null || translations.Length == 0)
            {
                throw new InvalidOperationException("No translation");
            }

            Dictionary<string, object> first = translations[0] as Dictionary<string, object>;
            if (first == null || !first.ContainsKey("text"))
            {
                throw new InvalidOperationException("No translation text");
            }

            return Convert.ToString(first["text"]);
        }

        private string ShortReason(string value)
        {
            // Line breaks become spaces so the reason fits on one line. Text over 120 characters
            // is cut to 120 plus "...", and an empty reason becomes a fixed fallback message.
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length > 120)
            {
                return value.Substring(0, 120) + "...";
            }

            return value.Length == 0 ? "不明なエラー" : value;
        }
    }
}
