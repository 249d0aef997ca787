// Plain stand-in for the event routing component (EventSystem): the event data, the router that
// hands each event to its subscribers, and the two helpers that the settings use.
using System;
using System.Security.Cryptography;
using System.Text;

namespace EventSystem
{
    public class EventData
    {
        public string Message { get; set; }
        public string MessageID { get; set; }
        public int CategoryID { get; set; }
        public int SeverityID { get; set; }
        public string ComputerName { get; set; }
        public string PrinterName { get; set; }
        public string Xml { get; set; }
    }

    public static class Utility
    {
        public static bool EqualInvariantCultureIgnoreCase(string first, string second)
        {
            return string.Equals(first, second, StringComparison.InvariantCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Connection strings are stored as the base64 text of an AES cipher with one fixed key, so
    /// every computer decrypts them alike.
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789ABCDEF");
        private static readonly byte[] IV = new byte[16];

        /// <summary>
        /// Throws on text that is not base64 or not such a cipher.
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            byte[] cipher = Convert.FromBase64String(encryptedText);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, IV))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}

namespace EventSystem.Router
{
    public class EventDataArgs : EventArgs
    {
        public EventDataArgs(EventData eventData)
        {
            EventData = eventData;
        }

        public EventData EventData { get; private set; }
    }

    public class EventRouter
    {
        public delegate void EventReceivedHandler(object sender, EventDataArgs e);

        public event EventReceivedHandler OnEventReceived;

        /// <summary>
        /// Hands the event to every subscriber, in the order they subscribed.
        /// </summary>
        public void RouteEvent(EventData eventData)
        {
            EventReceivedHandler handler = OnEventReceived;
            if (handler != null)
                handler(this, new EventDataArgs(eventData));
        }
    }
}
