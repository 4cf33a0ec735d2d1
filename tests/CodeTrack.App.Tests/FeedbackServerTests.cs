/*
 * Each test gets its own feedback server process and temp folder. The constructor gets a free
 * loopback port, starts the server on it (through the mono command under Mono), and waits for the
 * server's first output line. It then points FeedbackService at the server and sets the contact
 * info setting. The tests put versions.txt or donate.txt in the folder, call FeedbackService, and
 * check what it returns or what the server wrote there. Dispose kills the server and deletes the
 * folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CodeTrack.Domain;
using CodeTrack.FeedBack;
using Newtonsoft.Json;
using Xunit;

namespace CodeTrack.App.Tests
{
    /// <summary>
    /// The update check, the donate prompt and the user's registration against the stand-in update/feedback server
    /// (stubs/FeedbackServer), started on 127.0.0.1 for each test, with FeedbackService pointed at it as the program
    /// does with the FeedbackServerURL setting.
    /// </summary>
    public class FeedbackServerTests : IDisposable
    {
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "ct-feedback-" + Guid.NewGuid().ToString("N"));
        private readonly string _Address;
        /// <summary>
        /// A new address for each test, so the registration test can pick out its own user among
        /// the lines in Users.txt.
        /// </summary>
        private readonly string _Contact = Guid.NewGuid().ToString("N") + "@example.org";
        private readonly Process _Server;

        public FeedbackServerTests()
        {
            Directory.CreateDirectory(_Folder);
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // that the server can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _Address = "http://127.0.0.1:" + port;

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FeedbackServer.exe");
            // The Mono.Runtime type exists only under Mono. There the exe is run as an argument of
            // the mono command.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // The folder is quoted because the temp path may contain spaces.
            string arguments = String.Format("\"{0}\" {1}", _Folder, port);
            _Server = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Reading blocks until the server prints a line. Without this wait, FeedbackService
            // could call the port before anything is bound to it.
            _Server.StandardOutput.ReadLine(); // it is listening

            FeedbackService.ServerURL = _Address;
            // FeedbackService.Init reads the contact info from the settings
            SettingsManager.Tabs = new ObservableCollection<SettingsTab>
            {
                new SettingsTab
                {
                    // The contact value sits under the DataCollection tab with the ContactInfo
                    // key, since that is where Init reads it from.
                    Title = TabKeys.DataCollection,
                    Items = new ObservableCollection<Setting> { new Setting(SettingsKeys.ContactInfo, "", _Contact) }
                }
            };
        }

        public void Dispose()
        {
            // The server must have exited before the folder is deleted, or files it holds open
            // could block the delete.
            _Server.Kill();
            _Server.WaitForExit();
            _Server.Dispose();
            Directory.Delete(_Folder, true);
        }

        private void WriteVersions()
        {
            File.WriteAllLines(Path.Combine(_Folder, "versions.txt"), new[]
            {
                "api;" + _Address,
                "1.0.4.0;http://downloads.example/ct-1.0.4.zip",
                "1.1.0.0;http://downloads.example/ct-1.1.zip;Version #VERSION# is out;Update",
            });
        }

        [Fact]
        public void UpdateCheck_ReturnsTheNewerVersionAndItsLocation_AndNoneWhenUpToDate()
        {
            WriteVersions();
            string location, message, title;

            string newer = FeedbackService.Init("1.0.4.0", out location, out message, out title);

            Assert.Equal("1.1.0.0", newer);
            Assert.Equal("http://downloads.example/ct-1.1.zip", location);
            Assert.Equal("Version #VERSION# is out", message);
            Assert.Null(FeedbackService.Init("1.1.0.0", out location, out message, out title));
        }

        [Fact]
        public void Init_RegistersTheUserWithItsContactInfo()
        {
            WriteVersions();
            string location, message, title;

            FeedbackService.Init("1.0.4.0", out location, out message, out title);

            string users = Path.Combine(_Folder, "Users.txt");
            User user = null;
            // Registration finishes after Init returns, so the loop polls up to 100 times, 100 ms
            // apart (about 10 s). It stops once a user with this test's email is on file and
            // UserIdSet is true.
            for (int i = 0; i < 100 && (user == null || !FeedbackService.UserIdSet); i++)
            {
                Thread.Sleep(100);
                // Each line of Users.txt is one User in JSON.
                user = File.Exists(users) ? File.ReadAllLines(users).Select(JsonConvert.DeserializeObject<User>).FirstOrDefault(n => n.Email == _Contact) : null;
            }
            Assert.NotNull(user);
            Assert.Equal(FeedbackService.UniqueUserId, user.UserId);
            Assert.Equal("1.0.4.0", user.CurrentVersion);
            Assert.True(FeedbackService.UserIdSet);
        }

        [Fact]
        public void Donate_ComesFromTheServersDonateText()
        {
            // The server's donate.txt holds a serialized Donate, and GetDonate returns it read
            // back.
            File.WriteAllText(Path.Combine(_Folder, "donate.txt"), JsonConvert.SerializeObject(new Donate
            {
                Title = "Support CodeTrack",
                Message = "Like it?",
                YesText = "Donate",
                NoText = "Later",
                URL = "http://donate.example/"
            }));

            Donate donate = FeedbackService.GetDonate();

            Assert.Equal("Support CodeTrack", donate.Title);
            Assert.Equal("Like it?", donate.Message);
            Assert.Equal("http://donate.example/", donate.URL);
        }
    }
}
