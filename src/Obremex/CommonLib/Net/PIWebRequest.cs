using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obremex.CommonLib.Net
{
    public class PIWebRequest
    {
        //
        // 摘要:
        //     Fetches a page as text in the named encoding, with tryCount tries. Returns null when all fail.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getStringData(string url, string referer, string encoding, int tryCount)
        {
            byte[] data = PIWebRequest.getByteData(url, referer, tryCount, 5000);
            return data == null ? null : Encoding.GetEncoding(encoding).GetString(data);
        }

        //
        // 摘要:
        //     Fetches a URL's body with tryCount tries of at most timeout ms each. Returns null when all fail.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] getByteData(string url, string referer, int tryCount, int timeout)
        {
            for (int i = 0; i < tryCount; i++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Referer = referer;
                    request.Timeout = timeout;
                    request.ReadWriteTimeout = timeout;
                    request.Proxy = null;
                    using (WebResponse response = request.GetResponse())
                    using (MemoryStream data = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(data);
                        return data.ToArray();
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }
}
