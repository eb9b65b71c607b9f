/*
 * Wraps a Process for LockedFile results, exposing its ID and names and treating two instances as
 * equal when their process IDs match.
 */
using System;
using System.Diagnostics;

namespace LockedFiles
{
    public class ProcessInfo
    {
        private readonly Process _process;

        internal ProcessInfo(Process process)
        {
            _process = process;
        }

        public int ID => _process.Id;
        public string Name => _process.ProcessName;
        /// <summary>
        /// Recomputed through GetFriendlyName on every read.
        /// </summary>
        public string FriendlyName => _process.GetFriendlyName();

        public override int GetHashCode()
        {
            return _process.Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null or non-ProcessInfo argument yields a null int?, so the result is false.
            return _process.Id.Equals((obj as ProcessInfo)?._process.Id);
        }
    }
}
