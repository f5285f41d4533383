using System.Runtime.CompilerServices;
using File = Obremex.CommonLib.IO.File;

namespace Obremex.CommonLib.Net
{
    public class Download
    {
        //
        // 摘要:
        //     Saves a URL's body to a file, with tryCount tries of at most timeout seconds each.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Download2File(string url, string path, int tryCount, int timeout)
        {
            byte[] data = PIWebRequest.getByteData(url, null, tryCount, timeout * 1000);
            return data != null && File.WriteFileContent(path, data, false);
        }
    }
}
