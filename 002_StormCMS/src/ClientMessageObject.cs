/*
 * Holds the title, message text, image URL and timeout of one message; the constructor sets all
 * four fields, so the field defaults are replaced.
 */
using System;

namespace StormCMS
{
    [Serializable]
    public class ClientMessageObject
    {
        public string Title = " ";
        public string Message = "";
        public string ImageUrl = "";
        public int Timeout;
        public ClientMessageObject(string title, string message, string imageUrl, int timeout)
        {
            this.Title = title;
            this.Message = message;
            this.ImageUrl = imageUrl;
            this.Timeout = timeout;
        }
    }
}
