/*
 * Checks the shared library: config lookup through AppCommonConfig, NLog-backed file logging,
 * RetryHelper's sync and async retry loops, the per-user named pipe client, AES file encryption,
 * and string clean-up helpers. Most tests use throwaway temp files, pipe names and GUID markers so
 * they do not collide. The config tests rely on TestConfig writing the file that
 * AppCommonConfig.ConfigPath points at, and on changing that static path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MIROVIA.BrareNor.SystemInformation.Common;
using MIROVIA.BrareNor.SystemInformation.Common.Communication;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using MIROVIA.BrareNor.SystemInformation.Common.Logger;
using MIROVIA.BrareNor.SystemInformation.Common.Secutiry;
using MIROVIA.BrareNor.SystemInformation.Common.Utils;
using Suite.Tests.Helpers;
using Xunit;

namespace Suite.Tests.Common
{
    public class CommonTests
    {
        [Fact]
        public void AppCommonConfig_ReadsKeysFromTheConfigFile()
        {
            // Only DB_PASSWORD is overridden; other keys such as INVENTORY_FILENAME keep the
            // values in the written config file.
            TestConfig.Use(("DB_PASSWORD", "pw-from-test"));

            Assert.Equal("pw-from-test", AppCommonConfig.GetValue("DB_PASSWORD"));
            Assert.Equal("htSysInfo.json", AppCommonConfig.GetValue("INVENTORY_FILENAME"));
            // A missing key gives null, but a blank key throws ArgumentNullException.
            Assert.Null(AppCommonConfig.GetValue("NO_SUCH_KEY"));
            Assert.Throws<ArgumentNullException>(() => AppCommonConfig.GetValue(" "));

            // After values were already read, pointing ConfigPath at a missing file still makes
            // the next lookup throw. So the file is read again on each lookup rather than kept
            // from earlier.
            AppCommonConfig.ConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.Throws<FileNotFoundException>(() => AppCommonConfig.GetValue("DB_PASSWORD"));
        }

        [Fact]
        public void LoggingService_WritesIntoTheLogFolderUnderFileName()
        {
            // FileName "suite/tests" ends up as the file "suite_tests.log": the slash becomes an
            // underscore and ".log" is added.
            var logFile = Path.Combine(SystemEnvironment.GetLogFolderFullName(), "suite_tests.log");
            // The singleton is cleared before FileName is set and cleared again at the end. This
            // way the logger used here is built with this name and is not left behind for other
            // tests.
            LoggingService.ClearInstance();
            LoggingService.FileName = "suite/tests";
            var marker = Guid.NewGuid().ToString("N");

            LoggingService.GetInstance().PrintInfoLog("marker {0}", marker);
            // Flushes NLog so buffered writes reach the file before it is read.
            NLog.LogManager.Flush();

            Assert.Contains("marker " + marker, File.ReadAllText(logFile));
            LoggingService.ClearInstance();
        }

        [Fact]
        public void RetryHelper_TriesRetryMaxCountTimesAndKeepsTheLastFailure()
        {
            var calls = 0;
            // With RetryMaxCount 3 the action runs exactly 3 times, Execute does not rethrow, and
            // LastException holds the third failure, "try 3".
            var helper = new RetryHelper { RetryMaxCount = 3, RetryInterval = 1 };
            helper.Execute(() => throw new InvalidOperationException("try " + ++calls));
            Assert.Equal(3, calls);
            Assert.Equal("try 3", helper.LastException.Message);

            calls = 0;
            // Even with RetryMaxCount 0 the action runs once.
            helper = new RetryHelper { RetryMaxCount = 0, RetryInterval = 1 };
            helper.Execute(() => throw new InvalidOperationException("try " + ++calls));
            Assert.Equal(1, calls);
            Assert.NotNull(helper.LastException);
        }

        [Fact]
        public async Task RetryHelper_ExecuteAsync_ReturnsTheFirstSuccessAndClearsTheFailure()
        {
            var counts = new List<int>();
            var helper = new RetryHelper { RetryMaxCount = 3, RetryInterval = 1 };
            var result = await helper.ExecuteAsync(async () =>
            {
                await Task.Yield();
                // CurrentRetryCount is 0 on the first call and 1 on the retry. The first call
                // throws and the second returns "ok", so counts is [0, 1] and success clears
                // LastException.
                counts.Add(helper.CurrentRetryCount);
                if (counts.Count < 2) { throw new IOException("first"); }
                return "ok";
            });
            Assert.Equal("ok", result);
            Assert.Equal(new[] { 0, 1 }, counts);
            Assert.Null(helper.LastException);

            // The same helper, still at 3 tries, fails every time. The result is null (the default
            // for string) and the last IOException is kept.
            var failed = await helper.ExecuteAsync<string>(() => throw new IOException("always"));
            Assert.Null(failed);
            Assert.IsType<IOException>(helper.LastException);
        }

        [Fact]
        public async Task NamedPipeClient_DeliversOneLineToTheUsersPipe()
        {
            var uid = "S-1-5-21-" + Guid.NewGuid().ToString("N");
            // The server listens on the base pipe name plus "_" and the user id, which is where a
            // client built with that id connects.
            using (var server = new NamedPipeServerStream(SystemEnvironment.GetBasePipeName() + "_" + uid, PipeDirection.In))
            {
                var received = Task.Run(() =>
                {
                    server.WaitForConnection();
                    // Reading one line is enough because the message arrives as a single line.
                    using (var reader = new StreamReader(server)) { return reader.ReadLine(); }
                });

                await new NamedPipeClient(uid) { ConnectTimeout = 5000, RetryCount = 1 }.SendMessageAsync("Toast 3");

                Assert.Equal("Toast 3", await received);
            }
        }

        [Fact]
        public void NamedPipeClient_WithNothingListening_ThrowsTheLastFailure()
        {
            // Nothing listens on this pipe. Each of the 2 tries waits up to 200 ms and tries are
            // 10 ms apart, then SendMessage throws.
            var client = new NamedPipeClient("nobody-" + Guid.NewGuid().ToString("N")) { ConnectTimeout = 200, RetryCount = 2, RetryInterval = 10 };
            Assert.ThrowsAny<Exception>(() => client.SendMessage("Exit"));
        }

        [Fact]
        public void AesFileEncryptor_WritesIvAndCiphertextWithTheRequestPassword()
        {
            TestConfig.Use();
            var source = Path.GetTempFileName();
            var destination = Path.GetTempFileName();
            File.WriteAllText(source, "{\"systemInfo\":{\"uuid\":\"A1\"}}");

            new AesFileEncryptor().EncryptFile(source, destination);

            var encrypted = File.ReadAllBytes(destination);
            Assert.NotEqual(File.ReadAllBytes(source), encrypted);
            // The output decrypts with REQUEST_AES_PASSWORD through the test server's helper, and
            // a wrong password makes decryption throw CryptographicException.
            var plain = AesTestServer.Decrypt(encrypted, AppCommonConfig.GetValue("REQUEST_AES_PASSWORD"));
            Assert.Equal("{\"systemInfo\":{\"uuid\":\"A1\"}}", Encoding.UTF8.GetString(plain));
            Assert.Throws<CryptographicException>(() => AesTestServer.Decrypt(encrypted, "wrong password"));
        }

        /// <summary>
        /// Hidden is internal, so the clean-up must also reach non-public string properties. Number
        /// is an int and is left alone.
        /// </summary>
        private class Inner { public string Name { get; set; } internal string Hidden { get; set; } public int Number { get; set; } }
        private class Outer { public string Title { get; set; } public Inner Child { get; set; } public List<Inner> Items { get; set; } public string Kept { get; set; } = "kept"; }

        [Fact]
        public void StringUtils_CleansNullStringsEverywhereAndTrimsTrailingBlanks()
        {
            // Title, Child.Name and both Hidden values start null. Items holds a null element,
            // which must not break the walk through the list.
            var target = new Outer { Child = new Inner(), Items = new List<Inner> { new Inner { Name = "x" }, null } };

            StringUtils.CleanNullValueAllStrings(target);
            // A null target is accepted without throwing.
            StringUtils.CleanNullValueAllStrings(null);

            Assert.Equal("", target.Title);
            Assert.Equal("", target.Child.Name);
            Assert.Equal("", target.Child.Hidden);
            Assert.Equal("x", target.Items[0].Name);
            Assert.Equal("", target.Items[0].Hidden);
            // Strings that are not null keep their values.
            Assert.Equal("kept", target.Kept);

            // The trailing space, CR, LF and ideographic space U+3000 are removed, while the
            // double space inside is kept.
            Assert.Equal("Notice  title", StringUtils.TrimEndAfterLastCharacter("Notice  title \r\n\u3000"));
            Assert.Null(StringUtils.TrimEndAfterLastCharacter(null));
        }
    }
}
