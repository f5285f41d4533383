using Obremex.CommonLib.App;
using Obremex.LiveUpdate;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiveUpdate.Tests
{
    public class UpdateTests : IDisposable
    {
        private static readonly Encoding Gbk = Encoding.GetEncoding("GBK");
        private readonly TestServer server = new TestServer();
        private readonly string work = Path.Combine(Path.GetTempPath(), "liveupdate-" + Guid.NewGuid().ToString("N"));
        // The entries' localFolder: unique, under the test host's folder, which is Application.StartupPath.
        private readonly string folder = "test-" + Guid.NewGuid().ToString("N");
        private RequestHelper helper;

        public UpdateTests()
        {
            Directory.CreateDirectory(this.work);
            this.server.Files["/"] = new byte[0];
        }

        public void Dispose()
        {
            if (this.helper != null)
                this.helper.close();
            this.server.Dispose();
            Directory.Delete(this.work, true);
            if (Directory.Exists(this.Local(null)))
                Directory.Delete(this.Local(null), true);
        }

        private string LocalList
        {
            get { return Path.Combine(this.work, "VersionList.xml"); }
        }

        private string Local(string name)
        {
            return Path.Combine(Application.StartupPath, this.folder, name ?? "");
        }

        private string Entity(string name, string file, int version, string localFolder = null)
        {
            return string.Format("<entity><name>{0}</name><localFolder>{1}</localFolder><serverUrl>{2}{3}</serverUrl><serverVersion>{4}</serverVersion><LocalVersion>{4}</LocalVersion></entity>\r\n",
                name, localFolder ?? this.folder, this.server.Url, file, version);
        }

        // Serves the list, points the settings at the test server and makes the helper as Program.Main does.
        private RequestHelper Prepare(string localList, string serverList, bool siteUp = true)
        {
            if (localList != null)
                System.IO.File.WriteAllBytes(this.LocalList, Gbk.GetBytes(localList));
            if (serverList != null)
                this.server.Files["/list.xml"] = Gbk.GetBytes(serverList);
            string config = Path.Combine(this.work, "config.ini");
            string site = siteUp ? this.server.Url : "http://127.0.0.1:" + TestServer.FreePort() + "/";
            System.IO.File.WriteAllText(config, "TimethreadCheckSleepmsNum=50\r\nOfficalSiteUrl=" + site + "\r\n");
            Global.config = new Config(config);
            this.helper = new RequestHelper();
            this.helper.ServerVersionUrl = this.server.Url + "list.xml";
            this.helper.LocalVersionListFilepath = this.LocalList;
            return this.helper;
        }

        private static UpdateStatus WaitForEnd(RequestHelper helper)
        {
            for (int i = 0; i < 300 && helper.Status == UpdateStatus.None; i++)
                Thread.Sleep(50);
            return helper.Status;
        }

        [Fact]
        public void UpdatesNewerAndNewFilesAndSavesTheServerList()
        {
            string serverList = this.Entity("a.txt", "a", 2) + this.Entity("b.txt", "b", 1) + this.Entity("新.txt", "new", 1);
            this.server.Files["/a"] = Encoding.ASCII.GetBytes("a v2");
            this.server.Files["/b"] = Encoding.ASCII.GetBytes("b v1");
            this.server.Files["/new"] = Encoding.ASCII.GetBytes("new v1");
            RequestHelper helper = this.Prepare(this.Entity("a.txt", "a", 1) + this.Entity("b.txt", "b", 1), serverList);

            helper.LaunchTask();

            Assert.Equal(UpdateStatus.Successed, WaitForEnd(helper));
            Assert.Equal("更新成功,请重新进入游戏", helper.CurrentProcessMessage);
            Assert.Equal("a v2", System.IO.File.ReadAllText(this.Local("a.txt")));
            Assert.Equal("new v1", System.IO.File.ReadAllText(this.Local("新.txt")));
            Assert.Equal(0, this.server.Count("/b"));
            Assert.False(System.IO.File.Exists(this.Local("b.txt")));
            Assert.Equal(Gbk.GetBytes(serverList), System.IO.File.ReadAllBytes(this.LocalList));
        }

        [Fact]
        public void AFailedDownloadFailsTheUpdateAndKeepsTheLocalList()
        {
            string localList = this.Entity("a.txt", "a", 1);
            RequestHelper helper = this.Prepare(localList, this.Entity("a.txt", "missing", 2));

            helper.LaunchTask();

            Assert.Equal(UpdateStatus.Failed, WaitForEnd(helper));
            Assert.Equal(localList, Gbk.GetString(System.IO.File.ReadAllBytes(this.LocalList)));
        }

        [Fact]
        public void AnEntryLeadingOutsideTheProgramFolderFailsAndWritesNothing()
        {
            string name = "outside-" + Guid.NewGuid().ToString("N");
            this.server.Files["/a"] = Encoding.ASCII.GetBytes("x");
            RequestHelper helper = this.Prepare("", this.Entity(name, "a", 1, ".."));

            helper.LaunchTask();

            Assert.Equal(UpdateStatus.Failed, WaitForEnd(helper));
            Assert.False(System.IO.File.Exists(Path.Combine(Application.StartupPath, "..", name)));
            Assert.Equal(0, this.server.Count("/a"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WithTheSiteDownOrNoServerListTheTaskKeepsTryingAndFetchesNothing(bool siteUp)
        {
            this.server.Files["/a"] = Encoding.ASCII.GetBytes("x");
            RequestHelper helper = this.Prepare("", siteUp ? null : this.Entity("a.txt", "a", 1), siteUp);

            helper.LaunchTask();
            Thread.Sleep(1000);

            Assert.Equal(UpdateStatus.None, helper.Status);
            Assert.Equal(0, this.server.Count("/a"));
            Assert.Equal("", System.IO.File.ReadAllText(this.LocalList));
            // Up, the site lets the task ask for the list again and again; down, never.
            Assert.Equal(siteUp, this.server.Count("/list.xml") > 1);
        }

        [Fact]
        public void PauseHoldsTheTaskUntilResumed()
        {
            this.server.Files["/a"] = Encoding.ASCII.GetBytes("x");
            RequestHelper helper = this.Prepare("", this.Entity("a.txt", "a", 1));

            helper.PauseOrResumeTask();
            helper.LaunchTask();
            Thread.Sleep(500);
            Assert.Equal(UpdateStatus.None, helper.Status);
            Assert.Empty(this.server.Requests);

            helper.PauseOrResumeTask();
            Assert.Equal(UpdateStatus.Successed, WaitForEnd(helper));
        }

        [Fact]
        public void ACancelledDownloadKeepsTheOldFileAndListAndFailsAndTheNextUpdateRuns()
        {
            string localList = this.Entity("a.txt", "a", 1);
            this.server.Files["/a"] = Encoding.ASCII.GetBytes("a v2");
            Directory.CreateDirectory(this.Local(null));
            System.IO.File.WriteAllText(this.Local("a.txt"), "a v1");
            RequestHelper helper = this.Prepare(localList, this.Entity("a.txt", "a", 2));
            // Cancel while the file's download is under way, as the window's Cancel does.
            this.server.OnRequest = path => { if (path == "/a") helper.CancelDownload = true; };

            helper.LaunchTask();

            Assert.Equal(UpdateStatus.Failed, WaitForEnd(helper));
            Assert.Equal("a v1", System.IO.File.ReadAllText(this.Local("a.txt")));
            Assert.Equal(localList, Gbk.GetString(System.IO.File.ReadAllBytes(this.LocalList)));

            this.server.OnRequest = null;
            helper.LaunchTask();

            Assert.Equal(UpdateStatus.Successed, WaitForEnd(helper));
            Assert.Equal("a v2", System.IO.File.ReadAllText(this.Local("a.txt")));
        }

        [Fact]
        public void TheWindowShowsTheFinalMessageOnceTheUpdateHasEnded()
        {
            RequestHelper.Instance.Status = UpdateStatus.Successed;
            RequestHelper.Instance.CurrentProcessMessage = "更新成功,请重新进入游戏";
            using (MainForm form = new MainForm())
            {
                form.RefreshStatus();
                Assert.Contains(form.Controls[0].Controls.Cast<Control>(), c => c.Text == "更新成功,请重新进入游戏");
            }
        }

        [Fact]
        public void TheLoaderGivesTheHelperLibraryPackedInTheExe()
        {
            Type type = typeof(RequestHelper).Assembly.GetType("Bootstrap.EmbeddedAssemblyLoader");
            object loader = Activator.CreateInstance(type, true);
            MethodInfo resolve = type.GetMethod("OnAssemblyResolve", BindingFlags.Instance | BindingFlags.NonPublic);

            Assembly packed = (Assembly)resolve.Invoke(loader, new object[] { null, new ResolveEventArgs("Obremex.CommonLib, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null") });

            Assert.NotNull(packed.GetType("Obremex.CommonLib.App.Global"));
            Assert.Null(resolve.Invoke(loader, new object[] { null, new ResolveEventArgs("Unknown.Library") }));
        }
    }
}
