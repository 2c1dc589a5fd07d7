// Stand-in for the current Windows account on systems other than Windows, where the account
// service behind the framework's WindowsIdentity is missing (Mono leaves its User unimplemented).
// Holds only what Program.cs calls: the account of this process, whose SID is the usual form of
// a Unix user's, S-1-22-1-<uid>, built from the real user id.
using System.IO;
using System.Linq;

namespace System.Security.Principal
{
    internal class WindowsIdentity
    {
        public SecurityIdentifier User { get; private set; }

        public static WindowsIdentity GetCurrent()
        {
            // "Uid:" is followed by the real, effective, saved and file-system user ids.
            string uid = File.ReadLines("/proc/self/status")
                .First(l => l.StartsWith("Uid:", StringComparison.Ordinal))
                .Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
            return new WindowsIdentity { User = new SecurityIdentifier("S-1-22-1-" + uid) };
        }
    }
}
