/*
 * Runs a background update pass that compares a local version list with one fetched from a server,
 * then downloads every file whose server version number is higher. LaunchTask registers
 * execute_task with a MultiThreadManager and starts it. Each pass merges both lists into the
 * shared checkFiles collection, flags the entries to update, downloads them one by one and, only
 * if all succeed, replaces the local list with the server copy. Progress goes into shared
 * properties such as Status, CurrentProcessMessage, CurrentFileLength and
 * CurrentFileDownloadedLength, which the pass overwrites as it goes. CancelDownload is checked
 * between reads, and stop or close removes the worker and disables the pass.
 */
using Obremex.CommonLib.App;
using Obremex.CommonLib.IO;
using Obremex.CommonLib.Net;
using Obremex.CommonLib.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using File = Obremex.CommonLib.IO.File;

namespace Obremex.LiveUpdate
{
    /// <summary>
    /// The constructor is public, so instances beyond Instance can be created, and each has its own
    /// worker and checkFiles list.
    /// </summary>
    public class RequestHelper
    {
        private static RequestHelper _Instance;
        /// <summary>
        /// Created on the first read of Instance and returned unchanged on every later read.
        /// </summary>
        public static RequestHelper Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (RequestHelper._Instance == null)
                    RequestHelper._Instance = new RequestHelper();
                return RequestHelper._Instance;
            }
        }

        /// <summary>
        /// Worker that calls execute_task on a background thread; LaunchTask sets its sleep
        /// interval from configuration.
        /// </summary>
        private MultiThreadManager mtmExecute;
        /// <summary>
        /// Merged entries from the local and server version lists; this class only ever adds to it
        /// and never removes, so each pass of ReadVersionList appends the local entries again.
        /// </summary>
        protected List<FileObject> checkFiles;

        /// <summary>
        /// EnableRunTask starts false, so execute_task does nothing until LaunchTask has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RequestHelper()
        {
            this.mtmExecute = new MultiThreadManager();
            this.checkFiles = new List<FileObject>();
            this.EnableRunTask = false;
        }

        //
        // 摘要:
        //     开始更新线程
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LaunchTask()
        {
            // Resets status, message and cancel flag so a new launch does not inherit the outcome
            // of a previous pass.
            this.Status = UpdateStatus.None;
            this.CurrentProcessMessage = "";
            this.CancelDownload = false;

            int iTimeOut = 0;
            // The sleep interval in milliseconds comes from the TimethreadCheckSleepmsNum setting;
            // a missing or empty value gives 1000, while a non-numeric value makes int.Parse throw
            // before any thread is added.
            string sTimeOut = Obremex.CommonLib.App.Global.config.getValue("TimethreadCheckSleepmsNum");
            iTimeOut = string.IsNullOrEmpty(sTimeOut) ? 1000 : int.Parse(sTimeOut);

            this.mtmExecute.ChangeSleepTimeOut(iTimeOut);
            this.mtmExecute.AddThread(new ExecuteCallbackFunction(this.execute_task), null, 1, null, null);
            this.mtmExecute.Start();

            // This is set after Start, so if the worker calls execute_task before this line runs,
            // it sees false and returns true without doing any work.
            this.EnableRunTask = true;
        }

        //暂停或恢复线程
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PauseOrResumeTask()
        {
            // Toggles on the manager's own IsPause flag, so two calls bring it back to its
            // starting state.
            if (this.mtmExecute.IsPause)
                this.mtmExecute.Resume();
            else
                this.mtmExecute.Pause();
        }

        private bool _EnableRunTask = false;
        public bool EnableRunTask
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._EnableRunTask; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _EnableRunTask = value; }
        }

        #region 更新属性
        private bool _IsCheckVersion = false;
        public bool IsCheckVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._IsCheckVersion; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _IsCheckVersion = value; }
        }

        private bool _HasNewVersion = false;
        public bool HasNewVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._HasNewVersion; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _HasNewVersion = value; }
        }

        private string _LocalVersionListFilepath = null;
        public string LocalVersionListFilepath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._LocalVersionListFilepath; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _LocalVersionListFilepath = value; }
        }

        private string _ServerVersionUrl = null;
        public string ServerVersionUrl
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._ServerVersionUrl; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _ServerVersionUrl = value; }
        }
        #endregion

        /// <summary>
        /// Counts the entries flagged by check_need_update; the flags are only computed for a pass
        /// once UpdateFiles has started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNeedUpdateFileCount()
        {
            int iRet = 0;
            foreach (FileObject item in this.checkFiles)
            {
                if (item.IsNeedUpdate)
                    iRet++;
            }
            return iRet;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddFile(FileObject item)
        {
            // Appends without checking for an existing entry with the same name.
            this.checkFiles.Add(item);
        }

        /// <summary>
        /// Taken from the response ContentLength, which is -1 when the server sends no length; for
        /// a gzip response it is the compressed size.
        /// </summary>
        private long _CurrentFileLength = 0;
        public long CurrentFileLength
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._CurrentFileLength; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _CurrentFileLength = value; }
        }

        /// <summary>
        /// Counts bytes after decompression, so for a gzip response it can exceed
        /// CurrentFileLength.
        /// </summary>
        private long _CurrentFileDownloadedLength = 0;
        public long CurrentFileDownloadedLength
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._CurrentFileDownloadedLength; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _CurrentFileDownloadedLength = value; }
        }

        private string _CurrentFileName = null;
        public string CurrentFileName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._CurrentFileName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _CurrentFileName = value; }
        }

        /// <summary>
        /// UpdateFile checks this before each 10 KB read; setting it true ends the current download
        /// as a failure and leaves the target file unchanged. LaunchTask clears it.
        /// </summary>
        private bool _CancelDownload = false;
        public bool CancelDownload
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._CancelDownload; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _CancelDownload = value; }
        }

        /// <summary>
        /// Set to Successed or Failed only when execute_task completes a full pass; a caught
        /// exception leaves it as it was.
        /// </summary>
        private UpdateStatus _Status = UpdateStatus.None;
        public UpdateStatus Status
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._Status; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _Status = value; }
        }

        private string _CurrentProcessMessage = null;
        public string CurrentProcessMessage
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._CurrentProcessMessage; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _CurrentProcessMessage = value; }
        }
        //
        // 摘要:
        //     读取本地配置在一个List
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void read_local_version_list()
        {
            // Appends one entry per entity block in the local list file with no name check, so a
            // name repeated in the file gives two entries, and ReadVersionList later updates only
            // the first of them.
            string sContent = File.readEntireFileContent(this.LocalVersionListFilepath);
            // The lazy [\w\W]*? with Singleline ends each block at the nearest closing tag, even
            // across lines; match.Value keeps the outer tags, which the inner patterns do not
            // need.
            MatchCollection mc = RegexHelper.Match(sContent, @"<entity>([\w\W]*?)</entity>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string sSingle, name, localFolder, serverUrl, LocalVersion;
            foreach (Match match in mc)
            {
                sSingle = match.Value;
                name = RegexHelper.MatchOnceMultiLine(sSingle, @"<name>([\w\W]*?)</name>");
                localFolder = RegexHelper.MatchOnceMultiLine(sSingle, @"<localFolder>([\w\W]*?)</localFolder>");
                serverUrl = RegexHelper.MatchOnceMultiLine(sSingle, @"<serverUrl>([\w\W]*?)</serverUrl>");
                LocalVersion = RegexHelper.MatchOnceMultiLine(sSingle, @"<LocalVersion>([\w\W]*?)</LocalVersion>");
                FileObject item = new FileObject();
                item.Name = name;
                item.LocalFolder = localFolder;
                item.ServerUrl = serverUrl;
                item.LocalVersion = LocalVersion;
                this.AddFile(item);
            }
        }
        
        //
        // 摘要:
        //     当网络查询过后,获取远程配置
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadVersionList()
        {
            // Needs LocalVersionListFilepath and ServerVersionUrl set beforehand; local entries
            // are loaded first so that server entries can be merged onto them by name.
            this.CurrentProcessMessage = "ReadInfo";
            this.read_local_version_list();

            this.CurrentProcessMessage = "check version";
            PIWebRequest webRequest = new PIWebRequest();
            //下载网上的配置信息
            string sXmlContent = webRequest.getStringData(this.ServerVersionUrl, null, "GBK", 2);
            MatchCollection mc = RegexHelper.Match(sXmlContent, @"<entity>([\w\W]*?)</entity>", 
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string sSingle, name, localFolder, serverUrl, serverVersion;
            bool bFind;
            foreach (Match match in mc)
            {
                sSingle = match.Value;
                name = RegexHelper.MatchOnceMultiLine(sSingle, @"<name>([\w\W]*?)</name>");
                localFolder = RegexHelper.MatchOnceMultiLine(sSingle, @"<localFolder>([\w\W]*?)</localFolder>");
                serverUrl = RegexHelper.MatchOnceMultiLine(sSingle, @"<serverUrl>([\w\W]*?)</serverUrl>");
                serverVersion = RegexHelper.MatchOnceMultiLine(sSingle, @"<serverVersion>([\w\W]*?)</serverVersion>");
                bFind = false;
                // The name comparison is exact and case-sensitive; the first matching entry takes
                // the server folder, URL and version but keeps its LocalVersion.
                foreach (FileObject file in this.checkFiles)
                {
                    if (file.Name == name)
                    {
                        file.LocalFolder = localFolder;
                        file.ServerVersion = serverVersion;
                        file.ServerUrl = serverUrl;
                        bFind = true;
                        break;
                    }
                }
                // A server entry with no local counterpart gets an empty LocalVersion, which
                // check_need_update treats as 0, so any positive server version makes it download.
                // Local entries absent from the server list are left untouched.
                if (!bFind)
                {
                    FileObject fileObject = new FileObject();
                    fileObject.Name = name;
                    fileObject.LocalFolder = localFolder;
                    fileObject.ServerUrl = serverUrl;
                    fileObject.LocalVersion = "";
                    fileObject.ServerVersion = serverVersion;
                    this.AddFile(fileObject);
                }
            }
        }

        //
        // 摘要:
        //     更新文件。返回true表示成功，反之失败
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool UpdateFiles()
        {
            // Every flag is computed before anything is downloaded, so GetNeedUpdateFileCount
            // gives the full count during the downloads.
            this.CurrentProcessMessage = "start update";
            foreach (FileObject item in this.checkFiles)
            {
                this.check_need_update(item);
            }

            this.CurrentProcessMessage = "获取需要更新的文件列表";
            // Stops at the first failed file and returns false; files already written stay
            // replaced and later ones are not tried. An empty list returns true.
            foreach (FileObject item in this.checkFiles)
            {
                if (item.IsNeedUpdate)
                {
                    this.CurrentProcessMessage = "Update";
                    if (!UpdateFile(item))
                    {
                        return false;
                    }
                }                
            }
            return true;
        }

        /// <summary>
        /// The final comparison decides IsNeedUpdate; an empty or non-numeric version parses as 0.
        /// Examples: server 12 and local empty gives 12 &gt; 0, so update; server 10 and local 10
        /// gives no update; a missing server version with local 5 gives 0 &gt; 5, so no update.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void check_need_update(FileObject file)
        {
            string serverVersion = file.ServerVersion;
            string localVersion = file.LocalVersion;
            if (string.IsNullOrEmpty(serverVersion))
                file.IsNeedUpdate = false;
            if (string.IsNullOrEmpty(localVersion))
                file.IsNeedUpdate = true;

            long dServerVersion = 0, dLocalVersion = 0;
            if (!long.TryParse(serverVersion, out dServerVersion))
                file.IsNeedUpdate = false;
            if (!long.TryParse(localVersion, out dLocalVersion))
                file.IsNeedUpdate = false;
            //如果服务器版本较新，则更新
            if (dServerVersion > dLocalVersion)
                file.IsNeedUpdate = true;
            else
                file.IsNeedUpdate = false;
        }

        //
        // 摘要:
        //     更新一个文件。返回true表示成功，反之失败
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool UpdateFile(FileObject file)
        {
            // Resets the progress fields first so they describe only this file, even when the
            // download fails early.
            this.CurrentFileLength = 0;
            this.CurrentFileDownloadedLength = 0;
            this.CurrentFileName = file.Name;
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            Stream srmReadData = null;
            MemoryStream mStream = null;
            bool isOK = false;
            string sServerUrl = file.ServerUrl;
            // The target is StartupPath/LocalFolder/Name, built from values taken from the version
            // lists.
            string sCurrentItemFullname = string.Format("{0}/{1}/{2}", Application.StartupPath, file.LocalFolder, file.Name);
            // Refuses any target that resolves outside the startup folder, for example a
            // LocalFolder of ..\other, before any request is made.
            if (!IsUnderFolder(Application.StartupPath, sCurrentItemFullname))
            {
                string strLog = "更新文件出错: " + file.Name;
                this.CurrentProcessMessage = strLog;
                Log.OutputError(strLog);
                return false;
            }
            try
            {
                request = (HttpWebRequest)HttpWebRequest.Create(sServerUrl);
                request.Method = "GET";
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                // DefaultConnectionLimit is a process-wide setting, so this affects every later
                // HTTP connection in the application, not only this request.
                System.Net.ServicePointManager.DefaultConnectionLimit = System.Int32.MaxValue;
                ServicePoint point = request.ServicePoint;
                point.ConnectionLimit = System.Int32.MaxValue;
                // A null Proxy sends the request directly and ignores any system proxy.
                request.Proxy = null;
                response = (HttpWebResponse)request.GetResponse();
                this.CurrentFileLength = response.ContentLength;
                srmReadData = response.GetResponseStream();
                // Wraps the stream when the response declares gzip, so the written file holds
                // decompressed bytes.
                if (response.ContentEncoding.ToLower().Contains("gzip"))
                {
                    srmReadData = new GZipStream(srmReadData, CompressionMode.Decompress);
                }
                // The whole body is buffered in memory and written only after the last read, so a
                // cancel or read error mid-download never writes a partial body.
                mStream = new MemoryStream();

                int n = 0;
                byte[] buffer = new byte[10240];
                while (true)
                {
                    // Returning here still runs the finally block, which closes the streams and
                    // aborts the request.
                    if (this.CancelDownload == true)
                        return false;
                    //下载，一次都是10KB
                    n = srmReadData.Read(buffer, 0, buffer.Length);
                    mStream.Write(buffer, 0, n);
                    if (n <= 0)
                        break;
                    this.CurrentFileDownloadedLength += n;
                }

                if (!File.WriteFileContent(sCurrentItemFullname, mStream.ToArray(), false))
                {
                    string strLog = "更新文件出错: " + file.Name;
                    this.CurrentProcessMessage = strLog;
                    Log.OutputError(strLog);
                    isOK = false;
                }
                else
                {
                    isOK = true;
                }
            }
            catch (WebException e)
            {
                // Both handlers log the exception and the URL and show the exception message;
                // either way the method returns false.
                Log.OutputException(e);
                Log.OutputInfo(sServerUrl);
                this.CurrentProcessMessage = e.Message;

                isOK = false;
            }
            catch (Exception e)
            {
                Log.OutputException(e);
                Log.OutputInfo(sServerUrl);
                this.CurrentProcessMessage = e.Message;

                isOK = false;
            }
            finally
            {
                // Closes in reverse order of creation; Abort releases the request even when no
                // response was obtained.
                if (mStream != null)
                    mStream.Close();
                if (srmReadData != null)
                    srmReadData.Close();
                if (response != null)
                    response.Close();
                if (request != null)
                    request.Abort();
            }
            return isOK;
        }

        /// <summary>
        /// GetFullPath resolves .. segments in both paths before they are compared. The root gets
        /// exactly one trailing separator, so C:\App does not accept C:\AppData\x. The comparison
        /// ignores case, and any path GetFullPath rejects returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsUnderFolder(string baseFolder, string path)
        {
            try
            {
                string root = System.IO.Path.GetFullPath(baseFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the local list file with a download of the server list; it runs only after
        /// every flagged file was written, so a failed pass keeps the old local versions.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateLocalVersionList()
        {
            this.CurrentProcessMessage = "更新配置";
            Download.Download2File(ServerVersionUrl, LocalVersionListFilepath, 2, 10);
        }

        //
        // 摘要:
        //     真正具体执行的更新方式
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool execute_task(object param)
        {
            // Returns true without doing work when the task is disabled, when Global reports the
            // site unavailable, or when an exception is caught; returns false after a full pass,
            // whether it succeeded or failed. The order matters: the lists are merged before flags
            // are computed, and the local list is replaced only after all downloads.
            try
            {
                if (!this.EnableRunTask)
                    return true;

                if (!Global.Instance.OfficalSiteIsOK) return true;

                //解析
                this.ReadVersionList();

                //更新文件
                if (this.UpdateFiles())
                {
                    this.UpdateLocalVersionList();
                    CurrentProcessMessage = "更新成功,请重新进入游戏";
                    Status = UpdateStatus.Successed;
                }
                else
                {
                    Status = UpdateStatus.Failed;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.OutputInfo("线程报告出现异常");
                Log.OutputException(ex);
                return true;
            }
        }

        /// <summary>
        /// Removes the worker before clearing EnableRunTask and stopping the manager; LaunchTask
        /// can register it again afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void stop()
        {
            this.mtmExecute.RemoveAllThread();
            this.EnableRunTask = false;
            this.mtmExecute.Stop();
        }

        /// <summary>
        /// Only delegates to stop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void close()
        {
            this.stop();
        }
    }
}
