/*
 * Runs the built RenlaTor inside a fresh network namespace, builds veth pairs there with iproute2,
 * and checks each interface's IPv4 addresses afterwards. The constructor finds the netsh stub,
 * links it into a scratch working folder and creates the namespace, and Dispose removes both.
 * Every outside command goes through Run, which fails the test on a non-zero exit. xUnit builds a
 * new instance for each fact, so each test gets its own namespace and folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RenlaTor.Tests
{
    // Runs the built RenlaTor as its users do, inside a network namespace of the test's own, with
    // stubs/netsh standing in for Windows' netsh. Needs root and iproute2.
    public class LinkLocalTests : IDisposable
    {
        /// <summary>
        /// Eight hex digits of a new GUID keep parallel instances from sharing a namespace.
        /// </summary>
        private readonly string ns = "renlator-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string scratch = Directory.CreateTempSubdirectory("renlator").FullName;

        public LinkLocalTests()
        {
            // Process.Start looks for "C:\Windows\System32\netsh.exe", a plain file name on Linux,
            // in the working folder too.
            DirectoryInfo root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "netsh")))
                root = root.Parent;
            // On Linux the backslashes are plain name characters, so Path.Combine puts a single
            // file with that literal name directly in scratch.
            File.CreateSymbolicLink(Path.Combine(scratch, @"C:\Windows\System32\netsh.exe"),
                Path.Combine(root.FullName, "stubs", "netsh"));
            // The namespace is created last, so a failed stub search leaves no namespace behind.
            Run("ip", "netns", "add", ns);
        }

        public void Dispose()
        {
            Run("ip", "netns", "del", ns);
            Directory.Delete(scratch, true);
        }

        /// <summary>
        /// The first argument is the program. The rest go through ArgumentList as separate argv
        /// entries with no shell quoting, which keeps a name like q"b intact.
        /// </summary>
        private string Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo(args[0]);
            foreach (string arg in args.Skip(1))
                start.ArgumentList.Add(arg);
            start.WorkingDirectory = scratch;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // The message carries the command line and its stderr, so a failing ip or RenlaTor
            // call names itself.
            Assert.True(process.ExitCode == 0, string.Join(" ", args) + ": " + error);
            return output;
        }

        private string RenlaTor(params string[] args)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "RenlaTor.dll");
            // For example, RenlaTor("True") runs "ip netns exec renlator-xxxxxxxx dotnet
            // …/RenlaTor.dll True", so the tool sees only this namespace's interfaces.
            return Run(new[] { "ip", "netns", "exec", ns, "dotnet", dll }.Concat(args).ToArray());
        }

        // A veth pair with both ends up, which .NET reports as Up.
        private void Adapters(string name, string peer)
        {
            Run("ip", "-n", ns, "link", "add", name, "type", "veth", "peer", "name", peer);
            Run("ip", "-n", ns, "link", "set", name, "up");
            Run("ip", "-n", ns, "link", "set", peer, "up");
        }

        private void Address(string name, string address)
        {
            Run("ip", "-n", ns, "addr", "add", address, "dev", name);
        }

        private string[] Addresses(string name)
        {
            return Run("ip", "-n", ns, "-4", "-o", "addr", "show", "dev", name)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[3])
                .ToArray();
        }

        [Fact]
        public void EnableGivesEveryUpAdapterItsOwnAddress()
        {
            Adapters("va", "vb");

            Assert.Contains("Enabling Link Local", RenlaTor("True"));

            string a = Assert.Single(Addresses("va"));
            string b = Assert.Single(Addresses("vb"));
            Assert.Matches(@"^169\.254\.55\.\d+/16$", a);
            Assert.Matches(@"^169\.254\.55\.\d+/16$", b);
            Assert.NotEqual(a, b);
        }

        [Fact]
        public void EnableSkipsAnAdapterThatHasOneAndDisableRemovesOnlyThose()
        {
            Adapters("va", "vb");
            // This address is already in 169.254.55.x, so Enable must leave va alone. Disable must
            // still remove it, since it is in that range.
            Address("va", "169.254.55.200/16");
            // This address is outside 169.254.55.x, so vb still gets a 169.254.55 address. That
            // added address is the only one Disable takes off vb.
            Address("vb", "169.254.10.5/16");

            RenlaTor("True");
            Assert.Equal(new[] { "169.254.55.200/16" }, Addresses("va"));
            Assert.Contains("169.254.10.5/16", Addresses("vb"));
            Assert.Single(Addresses("vb"), address => address.StartsWith("169.254.55."));

            Assert.Contains("Disabling Link Local", RenlaTor("False"));
            Assert.Empty(Addresses("va"));
            Assert.Equal(new[] { "169.254.10.5/16" }, Addresses("vb"));
        }

        [Fact]
        public void NoArgumentChangesNothing()
        {
            Adapters("va", "vb");
            Address("va", "169.254.55.200/16");

            // With no argument the tool prints nothing and leaves every address as it was.
            Assert.Empty(RenlaTor());
            Assert.Equal(new[] { "169.254.55.200/16" }, Addresses("va"));
            Assert.Empty(Addresses("vb"));
        }

        [Fact]
        public void EnableRemovesWhatItAddedWhenAnAdapterTakesNone()
        {
            // A peer comes before its adapter, so vb and vc take an address before q"b, whose
            // quote is stripped from the name given to netsh, which then finds no such adapter.
            Adapters("va", "vb");
            Adapters("q\"b", "vc");
            Address("va", "169.254.55.200/16");

            RenlaTor("True");

            // Only va keeps an address, the one the test gave it. The addresses put on vb and vc
            // were taken off again after q"b got none.
            Assert.Equal(new[] { "169.254.55.200/16" }, Addresses("va"));
            Assert.Empty(Addresses("vb"));
            Assert.Empty(Addresses("vc"));
            Assert.Empty(Addresses("q\"b"));
        }
    }
}
