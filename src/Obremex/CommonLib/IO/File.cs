using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obremex.CommonLib.IO
{
    public class File
    {
        //
        // 摘要:
        //     Reads a whole GBK text file; a missing file reads as empty.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string readEntireFileContent(string path)
        {
            if (!System.IO.File.Exists(path))
                return "";
            return System.IO.File.ReadAllText(path, Encoding.GetEncoding("GBK"));
        }

        //
        // 摘要:
        //     Writes the bytes, making missing folders. Returns false on failure.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool WriteFileContent(string path, byte[] content, bool append)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (FileStream stream = new FileStream(path, append ? FileMode.Append : FileMode.Create))
                {
                    stream.Write(content, 0, content.Length);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
