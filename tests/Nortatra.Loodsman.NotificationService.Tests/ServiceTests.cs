/*
 * Tests the service's start without a HASP key, the licence classes, the application token cipher,
 * the database list read from the ini file the registry points to, NotificationMessage
 * serialisation and the Telegram add-on's assembly resolver. The tests change machine-wide state
 * (the settings files under CommonApplicationData, a registry value and message queues), so the
 * assembly attribute below runs all tests one at a time. FileBackup, which DispatcherTests also
 * uses, keeps a file's bytes and restores them on Dispose.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Common.Utils;
using Nortatra.Loodsman.NotificationService.Core.Providers;
using Nortatra.Loodsman.NotificationService.WinService;
using Welletec.Plm.Common.Protect;
using Xunit;

// The tests share the settings files under CommonApplicationData, the registry and the queue.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nortatra.Loodsman.NotificationService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void Service_WithoutHaspKey_FailsItsStartWithTheRefusedLicenceLogged()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Mono's event log then writes its entries as files under a new empty folder, so the
            // entries read back belong to this test alone.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            var service = new Service();

            // Start fails for want of a licence; Stop is still called so that its entry is logged,
            // giving Start, the error, then Stop.
            Assert.Throws<UnauthorizedAccessException>(() => service.OnDebugMode_Start());
            service.OnDebugMode_Stop();

            var entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToList();
            Assert.Equal(new[] { "Information", "Error", "Information" }, entries.Select(x => x.EntryType.ToString()));
            Assert.StartsWith("Start ", entries[0].Message);
            Assert.Contains("UnauthorizedAccessException", entries[1].Message);
            Assert.StartsWith("Stop ", entries[2].Message);
        }

        [Fact]
        public void HaspLicense_WithoutKey_RefusesWithMessage()
        {
            var licence = new HaspLicense(661);

            var error = Record.Exception(() => licence.Lock());

            // The refusal message mentions hasp, and the licence stays unlocked.
            Assert.Contains("hasp", error.Message);
            Assert.False(licence.IsLocked);
        }

        [Fact]
        public void ServerLicense_WithoutKey_ReportsStatusAndNoLicence()
        {
            using (var licence = new ServerLicense(661))
            {
                licence.Acquire();
                // Status may be set after Acquire returns, so it is polled every 50 ms for up to
                // 100 rounds, about 5 seconds.
                for (var i = 0; i < 100 && licence.Status == null; i++)
                    Thread.Sleep(50);

                Assert.Contains("hasp", licence.Status);
                Assert.False(licence.IsLicenseAcquired);
            }
        }

        [Fact]
        public void ApplicationToken_DecryptsWhatItEncrypted()
        {
            // The non-ASCII characters check that the cipher keeps characters beyond ASCII.
            var text = "licence 661; user ÿ\u00e9; 2026-12-13";

            var encrypted = ApplicationTokenCryptoAlgorithm.Encrypt("application-key", text);

            // Encrypt must change the text, not just pass it through.
            Assert.NotEqual(text, encrypted);
            Assert.Equal(text, ApplicationTokenCryptoAlgorithm.Decrypt("application-key", encrypted));
        }

        [Fact]
        public void LoodsmanDbInfoProvider_ListsDatabasesOfIniInRegistryFolder()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var ini = Path.Combine(dir, "LoodsmanCommon.ini");
            // Only the Databases section is listed, in file order, as name and instance: TestDb
            // with SRV\SQL and Archive with SRV2.
            File.WriteAllText(ini, "[Common]\nLanguage=ru\n[Databases]\nTestDb=SRV\\SQL\nArchive=SRV2\n");
            // The CommonPath value names the folder holding LoodsmanCommon.ini; the value is
            // removed in finally, but the key itself stays.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\WELLETEC\Loodsman"))
            {
                key.SetValue("CommonPath", dir);
                try
                {
                    var provider = new LoodsmanDbInfoProvider();

                    Assert.Equal(new[] { "TestDb=SRV\\SQL", "Archive=SRV2" }, provider.GetDataBases().Select(x => x.DataBase + "=" + x.Instance));
                    File.Delete(ini);
                    // With the file gone the list is empty, so GetDataBases reads the file on each
                    // call rather than keeping the first result.
                    Assert.Empty(provider.GetDataBases());
                }
                finally
                {
                    key.DeleteValue("CommonPath");
                }
            }
        }

        [Fact]
        public void NotificationMessage_RoundTripsThroughBytesAndXml()
        {
            var message = new NotificationMessage { Text = "Тема: отчёт", User = new LoodsmanUserInfo { IntId = 7, GuidId = Guid.NewGuid(), Name = "ann" } };

            // The message goes to bytes and back, then through XML and back, so both conversions
            // must keep the text and the user.
            var fromBytes = NotificationMessageToByteArrayUtil.ConvertToNotificationMessage(NotificationMessageToByteArrayUtil.ConvertToByteArray(message));
            var fromXml = SerializeUtil.DeserializeFromString<NotificationMessage>(SerializeUtil.SerializeToString(fromBytes));

            Assert.Equal(message.Text, fromXml.Text);
            Assert.Equal(message.User.GuidId, fromXml.User.GuidId);
            Assert.Equal("ann", fromXml.User.Name);
            // Bytes that are not a message give null rather than an exception.
            Assert.Null(NotificationMessageToByteArrayUtil.ConvertToNotificationMessage(new byte[] { 1, 2 }));
        }

        [Fact]
        public void AssemblyResolver_LoadsAssemblyFromItsFolderOnceSubscribed()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var name = "Probe" + Guid.NewGuid().ToString("N");
            // A one-class assembly with a random name, compiled into a fresh temp folder, can be
            // found through that folder alone.
            var result = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(dir, name + ".dll") }, "public class Probe {}");
            Assert.Empty(result.Errors);
            // The resolver's type lives in the add-on's assembly, so it is reached by reflection
            // and used through dynamic.
            dynamic resolver = DispatcherTests.AddonType().Assembly
                .GetType("Nortatra.Loodsman.NotificationService.Telegram.Addon.AssemblyResolver").GetProperty("Default").GetValue(null);
            resolver.ExecutingPath = dir;

            resolver.Subscribe();
            try
            {
                // The load by bare name is expected to come from dir through the subscribed
                // resolver.
                Assert.Equal(Path.Combine(dir, name + ".dll"), Assembly.Load(name).Location);
            }
            finally
            {
                // Unsubscribing in finally keeps the resolver from serving loads in later tests.
                resolver.Unsubscribe();
            }
        }
    }

    /// <summary>
    /// Keeps a file's content and puts it back (or removes the file) on Dispose.
    /// </summary>
    sealed class FileBackup : IDisposable
    {
        private readonly string _path;
        private readonly byte[] _content;

        public FileBackup(string path)
        {
            _path = path;
            // null marks a file that did not exist.
            _content = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void Dispose()
        {
            // A file that did not exist is deleted again, so a file the test created does not stay
            // behind.
            if (_content == null) File.Delete(_path);
            else File.WriteAllBytes(_path, _content);
        }
    }
}
