using Obremex.CommonLib.App;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Obremex.LiveUpdate
{
    internal class Program
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Main(string[] args)
        {
            RequestHelper.Instance.ServerVersionUrl = Global.config.getValue("ServerVersionUrl");
            RequestHelper.Instance.LocalVersionListFilepath = Path.Combine(Application.StartupPath, Global.config.getValue("LocalVersionListFilepath"));
            RequestHelper.Instance.LaunchTask();
            Application.Run(new MainForm());
            RequestHelper.Instance.close();
        }
    }
}
