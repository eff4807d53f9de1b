/*
 * Starts the REST server from the stored configuration, then polls the system's drive roots every
 * three seconds and keeps TseDatabase in step with them. ScanMountPoints compares the current
 * roots with the static MountPoints map. A root that vanished is dropped, along with its TSE if it
 * had one. Each new root gets one worm_init attempt, and the outcome is remembered until the root
 * disappears. For a TSE, the serial number is read through the StatusInformation calls and
 * registered with a TseDevice that holds the native context. The static password and MountPoints
 * are shared by every caller in the process, the tests included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Grapevine.Server;
using GardaRio.Helper;
using GardaRio.TSE.Modules;

namespace GardaRio
{
    public class Program
    {
        public static string password;

        // Mount points seen so far, and whether each holds a TSE
        private static readonly Dictionary<string, bool> MountPoints = new Dictionary<string, bool>();

        /// <summary>
        /// Does one scan and prints the list, then loops forever. Each pass sleeps 3 s, rescans,
        /// and prints again only when ScanMountPoints reports a change, so an unchanged set of
        /// drives prints nothing.
        /// </summary>
        public static void Main(string[] args)
        {
            StartServer();
            ScanMountPoints(GetMountPoints());
            TseDatabase.PrintTseList();
            while (true)
            {
                Thread.Sleep(3000);
                if (ScanMountPoints(GetMountPoints()))
                {
                    TseDatabase.PrintTseList();
                }
            }
        }

        /// <summary>
        /// Returns the started server so a caller such as the tests can stop it later.
        /// </summary>
        public static RestServer StartServer()
        {
            password = new RandomGenerator().GenerateRandomString(32);
            var config = new ConfigurationFile().GetConfig();
            // The configured apiToken replaces the static password, so the last call to
            // StartServer sets it for every server in the process.
            password = config.apiToken;

            var server = new RestServer();
            // An empty or missing IP address or port leaves the server's own default in place.
            if (!string.IsNullOrEmpty(config.IpAddress)) server.Host = config.IpAddress;
            if (!string.IsNullOrEmpty(config.Port)) server.Port = config.Port;
            // With the Basic scheme, HttpListener answers 401 itself to requests that carry no
            // Authorization header.
            server.Advanced.AuthenticationSchemes = AuthenticationSchemes.Basic;
            server.Start();
            WriteLine("listening on " + server.Host + ":" + server.Port);
            return server;
        }

        private static List<string> GetMountPoints()
        {
            // One entry per drive root, for example "/" or "C:\", in the order DriveInfo lists
            // them.
            return DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName).ToList();
        }

        /// <summary>
        /// Adds the TSEs of new mount points and removes those whose mount point is gone.
        /// </summary>
        /// <returns>true where the TSE list changed</returns>
        public static bool ScanMountPoints(List<string> mountPoints)
        {
            var changed = false;
            // ToList takes a snapshot because Except is lazy, and removing keys from MountPoints
            // while it still enumerates them would throw.
            foreach (var gone in MountPoints.Keys.Except(mountPoints).ToList())
            {
                // Only roots that held a TSE touch TseDatabase. A root without one is still
                // forgotten, so it gets a fresh worm_init attempt if it reappears.
                if (MountPoints[gone])
                {
                    TseDatabase.RemoveTseByMountPoint(gone);
                    changed = true;
                }
                MountPoints.Remove(gone);
            }

            // The Where runs lazily, so a path listed twice is handled once: its first pass adds
            // the key, and ContainsKey then skips the duplicate.
            foreach (var mountPoint in mountPoints.Where(m => !MountPoints.ContainsKey(m)))
            {
                // A return of 0 counts as a TSE. Any other result is stored as false, the context
                // is not kept, and the root is not retried while it stays mounted.
                MountPoints[mountPoint] = LibraryManagement.worm_init(out var context, mountPoint) == 0;
                if (!MountPoints[mountPoint]) continue;

                var info = StatusInformation.worm_info_new(context);
                StatusInformation.worm_info_read(info);
                StatusInformation.worm_info_tseSerialNumber(info, out var serialPtr, out var length);
                var serial = new byte[length];
                // Copies the serial into managed memory before worm_info_free releases the info;
                // serialPtr is not used after that.
                Marshal.Copy(serialPtr, serial, 0, length);
                StatusInformation.worm_info_free(info);

                // Uppercase hex without separators, e.g. bytes 54 53 45 31 give "54-53-45-31" and
                // then "54534531".
                var serialNumber = BitConverter.ToString(serial).Replace("-", "");
                TseDatabase.AddTse(serialNumber, new TseDevice(context, serialNumber), mountPoint);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// All four helpers write through Console, so Console.SetOut captures their output, as the
        /// tests do when counting warnings.
        /// </summary>
        public static void Print(string text)
        {
            Console.Write(text);
        }

        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        public static void Write(string text)
        {
            Console.Write(text);
        }

        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
        }
    }
}
