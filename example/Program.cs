using System;
using System.Linq;
using LockedFiles;

// Lists every process that holds files open, with the paths of those files under it.
foreach (IGrouping<ProcessInfo, LockedFile> process in LockedFile.GetAll().GroupBy(file => file.ProcessInfo))
{
    Console.WriteLine($"{process.Key.ID} {process.Key.Name} ({process.Key.FriendlyName})");
    foreach (LockedFile file in process)
    {
        Console.WriteLine($"    {file.FilePath}");
    }
}
