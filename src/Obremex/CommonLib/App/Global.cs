using Obremex.CommonLib.Net;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Obremex.CommonLib.App
{
    public class Global
    {
        private static Config _config = new Config(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"));
        //
        // 摘要:
        //     The program's settings, from config.ini beside it.
        public static Config config
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Global._config; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { Global._config = value; }
        }

        private static Global _Instance;
        public static Global Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (Global._Instance == null)
                    Global._Instance = new Global();
                return Global._Instance;
            }
        }

        //
        // 摘要:
        //     Whether the official site, whose URL is the setting OfficalSiteUrl, answers now.
        public bool OfficalSiteIsOK
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return PIWebRequest.getByteData(Global.config.getValue("OfficalSiteUrl"), null, 1, 5000) != null; }
        }
    }
}
