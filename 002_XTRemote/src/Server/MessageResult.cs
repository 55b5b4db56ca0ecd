/*
 * Turns a JSON reply text into its UID, action, data, ret, code and message fields, and keeps the
 * untouched text for ToString. Tabs are swapped for four spaces before parsing, since JSON strings
 * may not hold raw tab characters. Data is kept as raw JSON text, so a string value keeps its
 * quotes. Missing properties stay null or zero, and malformed JSON still returns whatever was
 * filled before the error.
 */
using System;
using System.Text.Json;

namespace XTRemote.Server
{
    internal sealed class MessageResult
    {
        private const String Substitution = "    ";
        private const String Tabulator = "\t";
        private String completeMessage;

        public String Uid { get; private set; }
        public String Action { get; private set; }
        public String Data { get; private set; }
        public Int32 Ret { get; private set; }
        public Int32 Code { get; private set; }
        public String Message { get; private set; }
        private MessageResult(String message)
        {
            this.completeMessage = message;
        }

        public override String ToString()
        {
            return this.completeMessage;
        }

        /// <summary>
        /// Example: {"data":"a&lt;tab&gt;b"} is parsed as "a    b" and Data becomes the quoted text
        /// with the four spaces turned back into a tab. Any four spaces already in such a message
        /// are turned into a tab too.
        /// </summary>
        internal static MessageResult Parse(String value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            String normalized = value.Replace(Tabulator, Substitution);
            // The original value, not the normalized one, is stored so ToString returns the reply
            // exactly as received.
            MessageResult result = new MessageResult(value);
            try
            {
                using (JsonDocument document = JsonDocument.Parse(normalized))
                {
                    JsonElement root = document.RootElement;

                    if (root.TryGetProperty("UID", out JsonElement uid))
                        result.Uid = uid.GetString();

                    if (root.TryGetProperty("action", out JsonElement action))
                        result.Action = action.GetString();

                    // Spaces are turned back into tabs only when the message had tabs, so data
                    // without them keeps its own spaces.
                    if (root.TryGetProperty("data", out JsonElement data))
                        result.Data = value.Contains(Tabulator) ? data.GetRawText().Replace(Substitution, Tabulator) : data.GetRawText();

                    if (root.TryGetProperty("ret", out JsonElement ret))
                        result.Ret = ret.GetInt32();

                    if (root.TryGetProperty("code", out JsonElement code))
                        result.Code = code.GetInt32();

                    if (root.TryGetProperty("message", out JsonElement message))
                        result.Message = message.GetString();
                }
            }
            catch (JsonException)
            {
                // Malformed JSON, return partial result
            }
            // Reached after success or after a JsonException, so callers must check fields for
            // null or zero.
            return result;
        }
    }
}
