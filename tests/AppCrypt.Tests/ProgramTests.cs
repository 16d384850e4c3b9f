/*
 * Runs the built AppCrypt program as a separate dotnet process inside a temporary "My App" folder
 * and checks the files it leaves behind. A run with no arguments mirrors the folder: each file
 * goes encrypted, with a ".crypt" suffix, to GitHub/MyApp and as a plain copy to GitHub/Compare.
 * README.md is copied unencrypted, and bin and .git are skipped. A run with a password argument
 * decrypts into GitHub/Restored/MyApp. Each test gets its own root folder, which Dispose deletes
 * with everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AppCrypt.Tests
{
    // Each test starts the built program as a user does, in a fresh folder named "My App".
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The password the restore runs pass. It only succeeds where the mirror run used the
        /// unchanged AppCrypt.pass setting.
        /// </summary>
        const string Pass = "CHANGE_ME_PASSWORD";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, unique root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly because one test moves the app folder; At and Run read this field at call
        /// time.
        /// </summary>
        string app;

        public ProgramTests()
        {
            app = Path.Combine(root, "My App");
            Directory.CreateDirectory(app);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        void Write(string file, string text)
        {
            string path = At(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        string At(string file)
        {
            return Path.Combine(app, file);
        }

        (int code, string output) Run(params string[] args)
        {
            // The working directory is the app folder, so the program acts on the folder the test
            // filled.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = app, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AppCrypt.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using Process process = Process.Start(start);
            // Stderr is read asynchronously while stdout is read to its end, so neither pipe can
            // fill and block the child process.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Stdout comes first, then stderr, so assertions can search both in one string.
            return (process.ExitCode, output + error.Result);
        }

        [Fact]
        public void MirrorEncryptsAllButReadmeAndSkipsExcludedFolders()
        {
            Write("a.cs", "class A {}");
            Write("Comparers/b.cs", "class B {}");
            Write("README.md", "# My App");
            Write("bin/x.dll", "binary");
            Write(".git/config", "[core]");

            Assert.Equal(0, Run().code);

            foreach (string file in new[] { "a.cs", "Comparers/b.cs" })
            {
                Assert.NotEqual(File.ReadAllBytes(At(file)), File.ReadAllBytes(At("GitHub/MyApp/" + file + ".crypt")));
                Assert.Equal(File.ReadAllText(At(file)), File.ReadAllText(At("GitHub/Compare/" + file)));
            }
            Assert.Equal("# My App", File.ReadAllText(At("GitHub/MyApp/README.md")));
            // The pattern also matches "x.dll.crypt", so no form of the bin file may reach the
            // mirror.
            Assert.Empty(Directory.GetFileSystemEntries(At("GitHub/MyApp"), "*x.dll*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFileSystemEntries(At("GitHub"), "*config*", SearchOption.AllDirectories));
        }

        [Fact]
        public void RestoreDecryptsWithThePasswordOnly()
        {
            Write("a.cs", "class A {}");
            Write("sub/b.cs", "class B {}");
            // The setting file sits beside the built program; finally puts its old text back so
            // later tests see the usual password.
            string setting = Path.Combine(AppContext.BaseDirectory, "AppCrypt.pass");
            string saved = File.ReadAllText(setting);
            File.WriteAllText(setting, "my own password");
            try
            {
                Assert.Equal(0, Run().code);
            }
            finally
            {
                File.WriteAllText(setting, saved);
            }

            // A wrong password must fail with a nonzero exit code and leave no restored file
            // behind.
            Assert.NotEqual(0, Run(Pass).code);
            Assert.Empty(Directory.GetFiles(At("GitHub/Restored"), "*", SearchOption.AllDirectories));

            Assert.Equal(0, Run("my own password").code);
            Assert.Equal("class A {}", File.ReadAllText(At("GitHub/Restored/MyApp/a.cs")));
            Assert.Equal("class B {}", File.ReadAllText(At("GitHub/Restored/MyApp/sub/b.cs")));
        }

        [Fact]
        public void MirrorAndRestoreStayInsideASolutionInAFolderNamedGitHub()
        {
            // The app is nested under folders named GitHub and Compare; output must still land
            // under the app's own GitHub folder.
            app = Path.Combine(root, "GitHub", "Compare", "GitHub", "MyApp");
            Write("a.cs", "class A {}");

            Assert.Equal(0, Run().code);
            Assert.True(File.Exists(At("GitHub/MyApp/a.cs.crypt")));
            Assert.Equal("class A {}", File.ReadAllText(At("GitHub/Compare/a.cs")));

            Assert.Equal(0, Run(Pass).code);
            Assert.Equal("class A {}", File.ReadAllText(At("GitHub/Restored/MyApp/a.cs")));
        }

        [Fact]
        public void RerunWritesChangedFilesAndDeletesRemovedOnes()
        {
            Write("a.cs", "class A {}");
            Write("b.cs", "class B {}");
            Write("sub/b.cs", "class SubB {}");
            Write("README.md", "# My App");
            Assert.Equal(0, Run().code);

            Write("a.cs", "class A2 {}");
            Write("README.md", "# My App 2");
            File.Delete(At("sub/b.cs"));
            var second = Run();

            Assert.Equal(0, second.code);
            Assert.Contains("a.cs.crypt", second.output);
            Assert.Contains("MyApp" + Path.DirectorySeparatorChar + "README.md", second.output);
            // Deleting a source file makes the rerun report DEL with the full path of its ".crypt"
            // file.
            Assert.Contains("DEL " + At("GitHub/MyApp/sub/b.cs.crypt"), second.output);
            Assert.Equal("# My App 2", File.ReadAllText(At("GitHub/MyApp/README.md")));
            Assert.False(File.Exists(At("GitHub/Compare/sub/b.cs")));
            Assert.True(File.Exists(At("GitHub/Compare/b.cs")));

            var third = Run();
            Assert.Equal(0, third.code);
            // A third run with nothing changed writes no file and deletes none.
            Assert.DoesNotContain(" ++ ", third.output);
            Assert.DoesNotContain("DEL", third.output);
        }
    }
}
