/*
 * Turns extra IPv4 addresses in the 169.254.55.x range on or off for every adapter that is up, by
 * running netsh.exe and reading its text output. Main takes the first argument as the requested
 * state and hands it to runNetShCmds. A shared map from adapter name to its address in that range
 * is rebuilt from netsh output by FindLLaddress. The add path uses this map to skip adapters that
 * already hold an address and to avoid reusing one held by another adapter. Each change is a
 * two-step netsh sequence: the DHCP/static coexistence setting is switched first, and the address
 * is added or deleted only if that step reports "ok" or prints nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenlaTor
{
    class Program
    {
        /// <summary>
        /// Maps each adapter name to at most one 169.254.55.x address: either the first one
        /// FindLLaddress finds on the adapter, or the one added during this run.
        /// </summary>
        private static IDictionary<string, string> _linkLocalAddresses = new Dictionary<string, string>();
        static void Main(string[] args)
        {
            // With no argument the program does nothing.
            if (args.Length > 0)
            {
                string state = args[0];
                _linkLocalAddresses.Clear();
                FindLLaddress();

                // This is a case-sensitive substring test, so "True" or "IsTrue" enables, while
                // "true" or any other text disables.
                if (state.Contains("True"))
                {
                    Console.WriteLine("Enabling Link Local");
                    runNetShCmds(true);
                }
                else
                {
                    Console.WriteLine("Disabling Link Local");
                    runNetShCmds(false);
                }
            }
        }
        /// <summary>
        /// Strips double quotes so the adapter name can be wrapped in quotes on the netsh command
        /// line; a null name is returned as null.
        /// </summary>
        private static string safeName(string name)
        {
            return name == null ? name : name.Replace("\"", "");
        }
        /// <summary>
        /// Returns 1 only when both netsh steps succeed, and 0 on a failed step or any exception.
        /// Success means the trimmed, lowercased output contains "ok", or there is no output at
        /// all.
        /// </summary>
        private static int addAddress(String interfacename, String ipaddress)
        {
            int ret = 0;
            try {
                Console.WriteLine("add: " + interfacename + " ipaddress: " + ipaddress);
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.Arguments = " interface ipv4 set interface interface=\""+ safeName(interfacename) + "\"  dhcpstaticipcoexistence=enabled";
                p.StartInfo.FileName = @"C:\Windows\System32\netsh.exe";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                // ReadToEnd blocks until netsh closes its output, so the process has finished
                // before the text is tested.
                string result = p.StandardOutput.ReadToEnd();
                p.Close();
                if(result.Trim().ToLower().Contains("ok") || result.Trim().Length == 0)
                {
                    System.Diagnostics.Process p2 = new System.Diagnostics.Process();
                    p2.StartInfo.Arguments = "  interface ipv4 add address \"" + safeName(interfacename) + "\" " + ipaddress + " 255.255.0.0  store=active";
                    p2.StartInfo.FileName = @"C:\Windows\System32\netsh.exe";
                    p2.StartInfo.UseShellExecute = false;
                    p2.StartInfo.CreateNoWindow = true;
                    p2.StartInfo.RedirectStandardOutput = true;
                    p2.Start();
                    result = p2.StandardOutput.ReadToEnd();
                    p2.Close();
                    Console.WriteLine("results: " + result.Trim()+"x=>" + result.Trim().Length);
                    if (result.Trim().ToLower().Contains("ok") || result.Trim().Length == 0)
                    {
                        ret = 1;
                        // Pauses half a second after a successful add before control returns to
                        // runNetShCmds.
                        Thread.Sleep(500);
                    }
                }
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }
        /// <summary>
        /// Mirrors addAddress in reverse: coexistence is switched off first, and the address is
        /// deleted only if that step reports "ok" or no output. If the first step fails, the
        /// address stays and the method returns 0.
        /// </summary>
        private static int delAddress(String interfacename, String ipaddress)
        {
            int ret = 0;
            try
            {
                Console.WriteLine("del: " + interfacename + " ipaddress: " + ipaddress);
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.Arguments = " interface ipv4 set interface interface=\"" + safeName(interfacename) + "\"  dhcpstaticipcoexistence=disabled";
                p.StartInfo.FileName = @"C:\Windows\System32\netsh.exe";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;

                p.Start();
                string result = p.StandardOutput.ReadToEnd();
                p.Close();
                if (result.Trim().ToLower().Contains("ok") || result.Trim().Length == 0)
                {
                    System.Diagnostics.Process p2 = new System.Diagnostics.Process();
                    p2.StartInfo.Arguments = "   interface ipv4 del address \"" + safeName(interfacename) + "\" " + ipaddress + " 255.255.0.0";
                    p2.StartInfo.FileName = @"C:\Windows\System32\netsh.exe";
                    p2.StartInfo.UseShellExecute = false;
                    p2.StartInfo.CreateNoWindow = true;
                    p2.StartInfo.RedirectStandardOutput = true;
                    p2.Start();
                    result = p2.StandardOutput.ReadToEnd();
                    p2.Close();
                    Console.WriteLine("results: " + result.Trim() + "x=>" + result.Trim().Length);
                    if (result.Trim().ToLower().Contains("ok") || result.Trim().Length == 0)
                    {
                        ret = 1;
                        Thread.Sleep(500);
                    }
                }
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }
        /// <summary>
        /// Checks whether any adapter in the shared map already holds the candidate address, by a
        /// linear scan over a snapshot list of the entries.
        /// </summary>
        private static bool isIpaddressUsed(String ipaddress)
        {
            bool ret = false;
            foreach (KeyValuePair<string, string> entry in _linkLocalAddresses.ToList())
            {
                if (ipaddress.Equals(entry.Value))
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }
        private static bool isIpaddressAdded(String interfacename,String ipaddress)
        {
            bool ret = false;
            try { 
            
                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                    p.StartInfo.Arguments = " interface ip show address \"" + safeName(interfacename) + "\" ";
                    p.StartInfo.FileName = @"C:\Windows\System32\netsh.exe";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = true;
                Thread.Sleep(1000);
                    p.Start();
                    string result = p.StandardOutput.ReadToEnd();
                    Console.WriteLine("search: "+ result);
                    if (result.Contains(ipaddress))
                    {
                    ret = true;
                    }
                    p.Close();
            }
            catch (Exception)
            {
            
            }
            return ret;
        }
        /// <summary>
        /// Rescans the adapters with FindLLaddress, then makes one pass over those that are up,
        /// either adding one address to each adapter without one or deleting the recorded address
        /// from each adapter with one.
        /// </summary>
        private static int runNetShCmds(Boolean startUp)
        {
            // The return value follows the requested state: 1 for enable, 0 for disable, unless a
            // failure path gives the opposite.
            int ret = 1;
            if (startUp == false)
                ret = 0;

            // Counts successful adds in this run and shifts the seed range for the next adapter.
            int cnt = 0;
            Boolean found = false;
            IDictionary<string, string> addedAddresses = new Dictionary<string, string>();
            FindLLaddress();
            foreach (NetworkInterface checkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {

                if (checkInterface.OperationalStatus == OperationalStatus.Up)
                {

                    string interfacename = checkInterface.Name;


                    if (startUp)
                    {
                        found = false;

                        // Adapters that already show a 169.254.55.x address are left as they are.
                        if (!_linkLocalAddresses.ContainsKey(interfacename))
                        {
                            for (int x = 0; x < 10; x++)
                            {
                                // The seed is cnt + x, so the first adapter tries seeds 0–9. After
                                // one success the next adapter tries seeds 1–10. Since a seeded
                                // Random is deterministic, those candidates repeat from run to
                                // run. Candidates already held by another adapter are skipped by
                                // isIpaddressUsed.
                                String ipaddress = randomLinkLocal(cnt + x);
                                if (isIpaddressUsed(ipaddress) == false)
                                {
                                    // When the add fails, delAddress is called on the same
                                    // candidate to undo whatever part of the two-step sequence
                                    // took effect.
                                    if (addAddress(interfacename, ipaddress) == 1)
                                    {
                                        // What this run has added is recorded apart, so the
                                        // failure path below can remove every address it applied
                                        // before giving up.
                                        _linkLocalAddresses.Add(interfacename, ipaddress);
                                        addedAddresses.Add(interfacename, ipaddress);
                                        cnt++;
                                        found = true;
                                        break;
                                    }
                                    else
                                        delAddress(interfacename, ipaddress);
                                }
                            }
                            // If all ten candidates on one adapter fail, every address this run
                            // added is removed, while ones found on adapters before this run
                            // stay, and the method returns 0 without visiting the remaining
                            // adapters.
                            if (found == false)
                            {
                                foreach (KeyValuePair<string, string> entry in addedAddresses)
                                {
                                    delAddress(entry.Key, entry.Value);
                                    _linkLocalAddresses.Remove(entry.Key);
                                }
                                return 0;
                            }

                        }
                    }
                    else
                    {
                        found = false;
                        // Only adapters with a recorded address are touched when disabling.
                        if (_linkLocalAddresses.ContainsKey(interfacename))
                        {

                            // Up to ten attempts are made, each deleting the same recorded address
                            // again.
                            for (int x = 0; x < 10; x++)
                            {
                                string ipaddressval = _linkLocalAddresses[interfacename];
                                if (delAddress(interfacename, ipaddressval) == 1)
                                {
                                    _linkLocalAddresses.Remove(interfacename);
                                    found = true;
                                    break;
                                }
                            }
                            // A failed removal makes the method return 1, after the walk has
                            // gone on to the later adapters.
                            if (found == false)
                                ret = 1;

                        }
                    }
                }
            }


            return ret;
        }
        /// <summary>
        /// Writes the netsh command lines for every up adapter into a batch file in the roaming
        /// AppData folder, named with a new GUID, runs it once through cmd /c, then deletes it.
        /// Candidate addresses come from seeds 0, 1, 2… with no collision check. The map entry is
        /// written before any command runs. If starting the batch throws, the result is 0 for
        /// enable and 1 for disable. Command failures inside the batch do not change the result.
        /// </summary>
        private static int runNetShCmds_old(Boolean startUp)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Guid.NewGuid().ToString() + ".bat";
            int ret = 1;
            if (startUp == false)
                ret = 0;
            Boolean runFile = false;
            int cnt = 0;
            FindLLaddress();

            using (StreamWriter streamWriter = new StreamWriter(path))
            {
                foreach (NetworkInterface checkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {

                    if (checkInterface.OperationalStatus == OperationalStatus.Up)
                    {

                        string interfacename = checkInterface.Name;


                        if (startUp == true)
                        {
                            if (!_linkLocalAddresses.ContainsKey(interfacename))
                            {
                                String ipaddress = randomLinkLocal(cnt);


                                _linkLocalAddresses.Add(interfacename, ipaddress);

                                var netsh = @"C:\Windows\System32\netsh.exe interface ipv4 set interface interface=""" + safeName(interfacename) + @"""  dhcpstaticipcoexistence=enabled";
                                var args = @"C:\Windows\System32\netsh.exe interface ipv4 add address """ + safeName(interfacename) + @""" " + _linkLocalAddresses[interfacename] + " 255.255.0.0";
                                streamWriter.WriteLine(netsh);
                                streamWriter.WriteLine(args);
                                runFile = true;
                                cnt++;
                                Console.WriteLine("add: " + args);
                            }
                        }
                        else
                        {
                            if (_linkLocalAddresses.ContainsKey(interfacename))
                            {
                                var args = @"C:\Windows\System32\netsh.exe interface ipv4 del address """ + safeName(interfacename) + @""" " + _linkLocalAddresses[interfacename] + " 255.255.0.0";
                                streamWriter.WriteLine(args);
                                runFile = true;
                                Console.WriteLine("del: " + args);
                            }
                        }
                    }
                }

            }
            // The batch only runs when at least one command line was written.
            if (runFile == true)
            {
                var process = new Process();

                var startInfo = new ProcessStartInfo("cmd.exe", "/c \"" + path + "\" ");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;
                startInfo.Verb = "RunAs";
                try
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    String result = process.StandardOutput.ReadToEnd();
                    Console.WriteLine("results: " + result);
                    process.Close();
                }
                catch (Exception)
                {
                    ret = 0;
                    if (startUp == false)
                        ret = 1;
                }

            }
            // The file always exists at this point because the using block created it, so it is
            // removed whether or not it ran.
            File.Delete(path);
            return ret;
        }

        private static String randomLinkLocal(int seed)
        {
            var rd = new Random(seed);

            return String.Format("169.254.55.{0}", rd.Next(2, 255));
        }

        /// <summary>
        /// Clears the shared map, then asks netsh for the addresses of each up adapter. It records
        /// the first dotted quad containing "169.254.55." and returns how many adapters got an
        /// entry. An exception stops the scan but keeps the entries found so far.
        /// </summary>
        private static int FindLLaddress()
        {
            string intName;
            int ret = 0;
            _linkLocalAddresses.Clear();
            try
            {
                foreach (NetworkInterface checkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (checkInterface.OperationalStatus == OperationalStatus.Up)
                    {

                        intName = checkInterface.Name;
                        Process p = new System.Diagnostics.Process();
                        p.StartInfo.Arguments = " interface ip show ipaddresses \"" + safeName(intName) + "\" ";
                        p.StartInfo.FileName = @"C:\Windows\System32\netsh.exe";
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.Start();
                        String result = p.StandardOutput.ReadToEnd();
                        // A cheap substring check skips the regex for adapters with no address in
                        // the range.
                        if (result.Contains("169.254.55."))
                        {
                                // The pattern takes one to three digits per part without range
                                // checks, so any four dotted numbers match. The filter below keeps
                                // only those in the range.
                                Regex re = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
                                MatchCollection mc = re.Matches(result);
                                if (mc.Count > 0)
                                {
                                    for (int j = 0; j < mc.Count; j++)
                                    {
                                        string address = mc[j].Value;
                                        // The ContainsKey test keeps only the first matching
                                        // address per adapter, so a second one in the range is not
                                        // recorded.
                                        if (address.Contains("169.254.55.")&&!_linkLocalAddresses.ContainsKey(intName))
                                        {
                                            _linkLocalAddresses.Add(intName, address);
                                            ret++;
                                        }
                                    }

                                }
                        }
                        p.Close();
                    }
                }

            }
            catch (Exception)
            {

            }
            return ret;
        }
    }
}
