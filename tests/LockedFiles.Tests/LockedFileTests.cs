/*
 * Tests LockedFile.GetAll against files held open by this process and by a child process, and
 * against a held named pipe. xUnit builds HeldFiles once for the test class and hands the same
 * instance to each test, so every test reads one snapshot, Listed, taken after all handles are
 * open. Dispose stops the child and closes the streams before removing the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace LockedFiles.Tests
{
    /// <summary>
    /// Holds two temp files open in this process, starts a child that holds a third, holds a named
    /// pipe open, then lists the locked files once for the tests below.
    /// </summary>
    public sealed class HeldFiles : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("LockedFiles.Tests.").FullName;
        public FileStream First { get; }
        public FileStream Second { get; }
        public string ChildFile { get; }
        public Process Child { get; }
        public string PipePath { get; }
        public FileStream Pipe { get; }
        public List<LockedFile> Listed { get; }

        public HeldFiles()
        {
            First = File.Create(Path.Combine(Folder, "first.txt"));
            Second = File.Create(Path.Combine(Folder, "second.txt"));

            ChildFile = Path.Combine(Folder, "child.txt");
            File.WriteAllText(ChildFile, "ready\n");
            // Output is redirected so that the read below can block until tail has started.
            Child = Process.Start(new ProcessStartInfo("tail") { ArgumentList = { "-f", ChildFile }, RedirectStandardOutput = true });
            // tail prints the file's last line once it holds the file open.
            Child.StandardOutput.ReadLine();

            PipePath = Path.Combine(Folder, "pipe");
            // Waiting for mkfifo to exit ensures the FIFO exists before it is opened.
            Process.Start("mkfifo", PipePath).WaitForExit();
            // Read and write, so that opening the pipe doesn't wait for a writer.
            Pipe = new FileStream(PipePath, FileMode.Open, FileAccess.ReadWrite);

            // The snapshot is taken last, so it includes every handle opened above.
            Listed = LockedFile.GetAll().ToList();
        }

        /// <summary>
        /// Fails the calling test unless exactly one listed entry has this path, so a missing or
        /// duplicated entry both fail.
        /// </summary>
        public LockedFile Holding(string path) => Assert.Single(Listed, file => file.FilePath == path);

        /// <summary>
        /// The child is killed and waited for before the folder and everything in it are deleted.
        /// </summary>
        public void Dispose()
        {
            Child.Kill();
            Child.WaitForExit();
            Child.Dispose();
            First.Dispose();
            Second.Dispose();
            Pipe.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class LockedFileTests : IClassFixture<HeldFiles>
    {
        private readonly HeldFiles _held;

        public LockedFileTests(HeldFiles held)
        {
            _held = held;
        }

        [Fact]
        public void ListsEachFileThisProcessHolds()
        {
            // FileStream.Name gives the full path under Folder, the same form that FilePath is
            // compared against.
            foreach (string path in new[] { _held.First.Name, _held.Second.Name })
            {
                LockedFile file = _held.Holding(path);
                Assert.Equal(Environment.ProcessId, file.ProcessInfo.ID);
                Assert.Equal(path, file.ToString());
            }
        }

        [Fact]
        public void TellsWhichOtherProcessHoldsAFile()
        {
            ProcessInfo holder = _held.Holding(_held.ChildFile).ProcessInfo;
            Assert.Equal(_held.Child.Id, holder.ID);
            Assert.Equal("tail", holder.Name);
            Assert.Equal("tail", holder.FriendlyName);
        }

        [Fact]
        public void EntriesOfOneProcessHaveEqualProcessInfos()
        {
            ProcessInfo first = _held.Holding(_held.First.Name).ProcessInfo;
            ProcessInfo second = _held.Holding(_held.Second.Name).ProcessInfo;
            ProcessInfo child = _held.Holding(_held.ChildFile).ProcessInfo;
            // Two separate instances must compare equal with equal hash codes, which grouping by
            // ProcessInfo needs to put both files under one process.
            Assert.NotSame(first, second);
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            Assert.NotEqual(first, child);
            Assert.NotEqual(second, child);
        }

        [Fact]
        public void DropsANamedPipeThoughItHasAPath()
        {
            // The path is absolute, so leaving it out of the list cannot come from its form.
            Assert.StartsWith("/", _held.PipePath);
            Assert.DoesNotContain(_held.Listed, file => file.FilePath == _held.PipePath);
        }
    }
}
