/*
 * Each test builds a fresh temp tree with served, work and data folders, points the current
 * directory and XDG_DATA_HOME into it, then invokes the program in-process and captures its
 * console text. Assertions check both the printed messages and which files the run left behind,
 * and Dispose deletes the whole tree.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace norvemex.Tests
{
    // Runs the program's Main against an HttpListener that serves the files of a temp folder.
    public class ProgramTests : IDisposable
    {
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly HttpListener listener = new HttpListener();
        readonly string url, served, saved;

        public ProgramTests()
        {
            // Binding to port 0 lets the OS pick a free loopback port, which the HttpListener then
            // takes after the probe stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            url = prefix + "rules.txt";
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The accept loop runs unawaited for the life of the instance.
            Task.Run(Listen);
            served = Directory.CreateDirectory(Path.Combine(root, "served")).FullName;
            // The program writes rules.txt into the current directory, so the tests read it from
            // the work folder.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(root, "work")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
            // This is where the program keeps the last upstream hash it saw, as the assertions
            // below check.
            saved = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\rules.txt.md5";
        }

        public void Dispose()
        {
            listener.Stop();
            // Leaves root first, because the work folder inside it is the current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(root, true);
        }

        async Task Listen()
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // A request path like /rules.txt maps to served/rules.txt; anything not written by
                // Serve gets a 404.
                string file = Path.Combine(served, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                    context.Response.Close(File.ReadAllBytes(file), true);
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
        }

        void Serve(string name, string content) => File.WriteAllText(Path.Combine(served, name), content);

        static string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // The argument array is wrapped once more because Invoke spreads an object[] into
            // Main's parameters.
            Assembly.Load("norvemex").EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        [Fact]
        public void DownloadsOnlyWhenUpstreamHashChanges()
        {
            Serve("rules.txt", "one");
            Serve("rules.txt.md5", "aaa");
            Assert.Contains("does not exist", Run(url));
            Assert.Equal("one", File.ReadAllText("rules.txt"));
            Assert.Equal("aaa", File.ReadAllText(saved));

            // The local edit survives because the decision rests on the saved hash, not the file's
            // content.
            File.WriteAllText("rules.txt", "mine");
            Assert.Contains("Hashes are identical", Run(url));
            Assert.Equal("mine", File.ReadAllText("rules.txt"));

            Serve("rules.txt", "two");
            Serve("rules.txt.md5", "bbb");
            Assert.Contains("Mismatch", Run(url));
            Assert.Equal("two", File.ReadAllText("rules.txt"));
            Assert.Equal("bbb", File.ReadAllText(saved));
        }

        [Fact]
        public void NoUrlWritesNothing()
        {
            Assert.Contains("URL was not given", Run());
            Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void FailedDownloadSavesNoHash()
        {
            Serve("rules.txt.md5", "aaa");
            // Only the hash is served, so fetching rules.txt gets a 404.
            Assert.Contains("Error downloading rule files:", Run(url));
            Assert.False(File.Exists(saved));
        }
    }
}
