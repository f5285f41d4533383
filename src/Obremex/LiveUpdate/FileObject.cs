using System.Runtime.CompilerServices;

namespace Obremex.LiveUpdate
{
    //
    // 摘要:
    //     一个版本列表条目
    public class FileObject
    {
        private string _Name = null;
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._Name; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _Name = value; }
        }

        private string _LocalFolder = null;
        public string LocalFolder
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._LocalFolder; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _LocalFolder = value; }
        }

        private string _ServerUrl = null;
        public string ServerUrl
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._ServerUrl; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ServerUrl = value; }
        }

        private string _LocalVersion = null;
        public string LocalVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._LocalVersion; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _LocalVersion = value; }
        }

        private string _ServerVersion = null;
        public string ServerVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._ServerVersion; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ServerVersion = value; }
        }

        private bool _IsNeedUpdate = false;
        public bool IsNeedUpdate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._IsNeedUpdate; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _IsNeedUpdate = value; }
        }
    }
}
