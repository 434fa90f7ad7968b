using System;
using System.IO;
using System.Net;

namespace WebBrowserPlugin
{
    static class HttpFileDownload
    {
        public delegate void notify(string msg, int state);

        public const int ERROR = -1;
        public const int DOWNLOADING = 0;
        public const int FINISHED = 1;

        /// <summary>
        /// Saves what the URL answers into the file. notify hears DOWNLOADING with the bytes
        /// received so far while it runs, then FINISHED with the file, or ERROR with the reason.
        /// </summary>
        public static bool DeownloadFile(string file, string url, notify nt)
        {
            try
            {
                using (WebResponse response = WebRequest.Create(url).GetResponse())
                using (Stream body = response.GetResponseStream())
                using (FileStream output = File.Create(file))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    nt(received.ToString(), DOWNLOADING);
                    for (int read; (read = body.Read(buffer, 0, buffer.Length)) > 0;)
                    {
                        output.Write(buffer, 0, read);
                        received += read;
                        nt(received.ToString(), DOWNLOADING);
                    }
                }
                nt(file, FINISHED);
                return true;
            }
            catch (Exception e)
            {
                nt(e.Message, ERROR);
                return false;
            }
        }
    }
}
