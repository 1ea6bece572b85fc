/*
 * These tests drive the console program end to end. Each test writes sample files into its
 * temporary folder and feeds a sequence of menu answers through Run. It then checks the files on
 * disk, the printed summary and the results.txt log. Across the calls, the answers begin with the
 * mode (1 encrypts, 2 decrypts), then the target kind (1 a file, 2 a folder), the path, a file
 * pattern, the extension and the password. Folder runs take further answers after these.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace 暗号化くん.Tests
{
    // Each test runs the built program as a child process in its own temporary folder.
    public class ProgramTests : IDisposable
    {
        const string Password = "pass-word-42";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets an empty folder of its
        /// own, and Dispose removes it recursively.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("暗号化くん").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // Writes the answers to the program's standard input and returns all it printed. Its last
        // line, Console.ReadKey(), throws on redirected input, so the exit code is not judged.
        string Run(params string[] answers)
        {
            // The program runs with dir as its working directory, so relative paths and a log
            // written there land inside the test folder.
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "暗号化くん.dll"));
            using var process = Process.Start(start);
            // The trailing newline completes the last answer as a whole line.
            process.StandardInput.Write(string.Join("\n", answers) + "\n");
            // Closing the input gives end-of-file to any read beyond the supplied answers, instead
            // of leaving the child waiting.
            process.StandardInput.Close();
            // Standard output is read asynchronously while standard error is read synchronously.
            // If both were read one after the other, a full error pipe could block the child while
            // the test waits on output.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output.Result + error;
        }

        string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            // This creates parent folders, so nested names such as "d/sub/b.txt" can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void EncryptOneFile()
        {
            var path = Write("a.txt", "plain text");

            var output = Run("1", "1", path, "*", ".enc", Password);

            Assert.False(File.Exists(path));
            Assert.DoesNotContain("plain text", File.ReadAllText(path + ".enc"));
            Assert.Contains("1個のファイルを暗号化しました。", output);
            // For a single file, the log appears in the working directory.
            var log = File.ReadAllText(Path.Combine(dir, "results.txt"));
            Assert.Contains("モード :暗号化", log);
            Assert.Contains("パスワード :********", log);
            // Only top-level files are checked, the log included. None of them may hold the
            // password in clear text.
            Assert.All(Directory.GetFiles(dir), file => Assert.DoesNotContain(Password, File.ReadAllText(file)));
        }

        [Fact]
        public void DecryptOneFile()
        {
            var path = Write("a.txt", "plain text");
            // The original bytes are kept so the round trip can be compared byte for byte.
            var before = File.ReadAllBytes(path);
            Run("1", "1", path, "*", ".enc", Password);

            var output = Run("2", "1", path + ".enc", "*", ".enc", Password);

            Assert.Equal(before, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".enc"));
            Assert.Contains("1個のファイルを復号化しました。", output);
            Assert.Contains("モード :復号化", File.ReadAllText(Path.Combine(dir, "results.txt")));

            // A file that lacks the given extension is left as it is.
            Run("2", "1", path, "*", ".enc", Password);
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        // The folder is given by its name relative to the working directory.
        [Fact]
        public void EncryptFolder()
        {
            var folder = Path.Combine(dir, "d");
            Write("d/a.txt", "top");
            Write("d/sub/b.txt", "nested");
            Write("d/limit.txt", new string('x', 1000000));
            Write("d/note.md", "not matched");

            var output = Run("1", "2", "d", "*.txt", ".enc", Password, "1", "1");

            Assert.True(File.Exists(Path.Combine(folder, "a.txt.enc")));
            Assert.True(File.Exists(Path.Combine(folder, "sub", "b.txt.enc")));
            Assert.False(File.Exists(Path.Combine(folder, "a.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "sub", "b.txt")));
            Assert.Equal(1000000, new FileInfo(Path.Combine(folder, "limit.txt")).Length);
            Assert.Equal("not matched", File.ReadAllText(Path.Combine(folder, "note.md")));
            Assert.Contains("2個のファイルを暗号化しました。", output);
            // For a folder run, the log is written inside the target folder rather than the
            // working directory.
            var log = File.ReadAllText(Path.Combine(folder, "results.txt"));
            // Logged paths are relative to the working directory and each ends with a newline.
            Assert.Contains(Path.Combine("d", "a.txt") + "\n", log);
            Assert.Contains(Path.Combine("d", "sub", "b.txt") + "\n", log);
            Assert.Contains("2個のファイルを処理しました。", log);

            Run("2", "2", "d", "*", ".enc", Password, "1");
            Assert.Equal("top", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));

            // The files the run writes are not matched again, however many the folder holds.
            for (var i = 0; i < 2000; i++)
            {
                Write($"many/{i}.txt", "x");
            }
            // Enough files are used that encrypted outputs written during the walk would be picked
            // up again if the listing were not fixed first.
            output = Run("1", "2", "many", "*", ".enc", Password, "2", "1");
            Assert.Contains("2000個のファイルを暗号化しました。", output);
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "many"), "*.enc.enc"));
        }

        [Fact]
        public void DecryptFolder()
        {
            var folder = Path.Combine(dir, "d");
            Write("d/a.txt", "top a");
            Write("d/b.txt", "top b");
            Write("d/sub/c.txt", "nested");
            // Here the folder is given as a full path.
            Run("1", "2", folder, "*.txt", ".enc", Password, "1", "5");
            Write("d/note.md", "other");
            Write("d/other.txt", "other password");
            // This file is encrypted under a different password, so it fails in the folder
            // decryption below.
            Run("1", "1", Path.Combine(folder, "other.txt"), "*", ".enc", "another");

            var output = Run("2", "2", folder, "*", ".enc", Password, "2");

            // Only the two files that decrypt are counted; the run goes on past the others.
            Assert.Contains("2個のファイルを復号化しました。", output);
            Assert.True(File.Exists(Path.Combine(folder, "other.txt.enc")));
            Assert.False(File.Exists(Path.Combine(folder, "other.txt")));

            Assert.Equal("top a", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("top b", File.ReadAllText(Path.Combine(folder, "b.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "a.txt.enc")));
            // With this run's answers, the nested file stays encrypted while the top-level ones
            // are restored.
            Assert.True(File.Exists(Path.Combine(folder, "sub", "c.txt.enc")));
            Assert.False(File.Exists(Path.Combine(folder, "sub", "c.txt")));
            Assert.Equal("other", File.ReadAllText(Path.Combine(folder, "note.md")));
        }

        [Fact]
        public void WrongPasswordKeepsTheEncryptedFileAndAnExistingOutput()
        {
            var path = Write("a.txt", "plain text");
            Run("1", "1", path, "*", ".enc", Password);
            var encrypted = File.ReadAllBytes(path + ".enc");
            // The plain file is recreated, so a failed decryption must not overwrite an existing
            // output.
            Write("a.txt", "newer text");

            var output = Run("2", "1", path + ".enc", "*", ".enc", "wrong");

            Assert.Contains("0個のファイルを復号化しました。", output);
            Assert.Equal(encrypted, File.ReadAllBytes(path + ".enc"));
            Assert.Equal("newer text", File.ReadAllText(path));
            // A count of three shows the failed run left no extra or partial file.
            Assert.Equal(3, Directory.GetFiles(dir).Length);
        }
    }
}
