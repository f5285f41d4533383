using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Obremex.CommonLib.App
{
    //
    // 摘要:
    //     A settings file of key=value lines; a missing file holds no settings.
    public class Config
    {
        private Dictionary<string, string> values;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Config(string path)
        {
            this.values = new Dictionary<string, string>();
            if (!System.IO.File.Exists(path))
                return;
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                int index = line.IndexOf('=');
                if (index > 0)
                    this.values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getValue(string key)
        {
            string value;
            return this.values.TryGetValue(key, out value) ? value : null;
        }
    }
}
