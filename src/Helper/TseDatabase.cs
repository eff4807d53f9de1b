/*
 * Keeps the process-wide registries used by the REST routes. TseDatabase indexes each connected
 * device twice, by serial number and by mount point, so routes can find it from the serial in the
 * URL while removal works from the mount point. It can also print or list the current set.
 * ClientDatabase counts distinct client IP addresses in ten-minute windows. Once more than three
 * clients per registered device have been seen, it slows every further tracked request by up to
 * 750 ms.
 */
using System.Collections.Generic;
using System.Linq;
using GardaRio.TSE;
using System.Threading;
using System;
using System.Collections;

namespace GardaRio.Helper
{
    public static class TseDatabase
    {
        /// <summary>
        /// Serial number to device; its keys are what the tses route returns and what route paths
        /// name.
        /// </summary>
        private static readonly Dictionary<string, TseDevice> Tses = new Dictionary<string, TseDevice>();
        /// <summary>
        /// Mount point to the same device object, kept in step with Tses by AddTse and
        /// RemoveTseByMountPoint.
        /// </summary>
        private static readonly Dictionary<string, TseDevice> MountPoints = new Dictionary<string, TseDevice>();

        public static void AddTse(string serialNumber, TseDevice tse, string mountpoint)
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so a serial number or
            // mount point can be registered only once.
            Tses.Add(serialNumber, tse);
            MountPoints.Add(mountpoint, tse);
        }

        public static TseDevice GetTse(string serialNumber)
        {
            // Throws KeyNotFoundException for an unknown serial; BaseRouter.GetTse calls
            // ContainsTse first.
            return Tses[serialNumber];
        }

        public static TseDevice GetTseByMountPoint(string mountPoint)
        {
            return MountPoints[mountPoint];
        }

        public static void RemoveTseByMountPoint(string mountPoint)
        {
            // An unknown mount point leaves tse null and the call does nothing.
            MountPoints.TryGetValue(mountPoint, out TseDevice tse);
            if (tse == null) return;
            foreach (KeyValuePair<string, TseDevice> entry in Tses)
            {
                // The device is cleaned up and dropped only if its serial number is still a key in
                // Tses.
                if (entry.Key == tse.SerialNumber)
                {
                    tse.CleanUp();
                    Tses.Remove(tse.SerialNumber);
                    MountPoints.Remove(mountPoint);
                    // Returning right after the removals stops the foreach before it advances over
                    // the modified dictionary, which would throw InvalidOperationException.
                    return;
                }
            }
        }

        /// <summary>
        /// Reverse lookup by linear scan comparing with ==; returns null when the device has no
        /// mount point entry.
        /// </summary>
        private static string getMountPointByTse(TseDevice tse)
        {
            foreach (KeyValuePair<string, TseDevice> entry in MountPoints)
            {
                if (tse == entry.Value)
                {
                    return entry.Key;
                }
            }

            return null;
        }

        public static void PrintTseList()
        {
            if (Tses.Count() == 0)
            {
                Program.PrintLine(
                    "TSE List\t"
                    + "MOUNT POINT:\t"
                    + "TSE SERIAL NUMBER\n"
                    + "\n\t\tno TSE connected!\n");
            }
            else
            {
                Program.PrintLine(
                    "TSE List\t"
                    + "MOUNT POINT:\t"
                    + "TSE SERIAL NUMBER\n");
                foreach (KeyValuePair<string, TseDevice> entry in Tses)
                {
                    string tsenum = entry.Key;

                    // A null mount point concatenates as empty text, leaving that column blank.
                    string mp = getMountPointByTse(entry.Value);
                    Program.PrintLine("\t\t"
                        + mp
                        + "\t\t"
                        + tsenum);
                }
            }
        }

        public static int Length()
        {
            return Tses.Count();
        }

        /// <summary>
        /// Get the list of all TSE keys (= TSE Serial numbers)
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAllTseKeys()
        {
            return Tses.Keys.ToList();
        }

        public static List<TseDevice> GetAllTseValues()
        {
            return Tses.Values.ToList();
        }

        public static bool ContainsTse(string key)
        {
            return Tses.ContainsKey(key);
        }

        
    }

    public static class ClientDatabase
    {
        /// <summary>
        /// Starts at 0 with a maximum of 1, so Wait runs out its full timeout until TrackClient
        /// releases it at a window reset; that one count lets a single later Wait return at once.
        /// </summary>
        private static readonly SemaphoreSlim clientTarPit = new SemaphoreSlim(0, 1);
        /// <summary>
        /// IP addresses seen in the current window, used as a set; the stored values are empty
        /// strings.
        /// </summary>
        private static readonly Hashtable clientList = new Hashtable();
        /// <summary>
        /// Start of the current ten-minute window.
        /// </summary>
        private static DateTime start = DateTime.UtcNow;
        /// <summary>
        /// Set once the overload warning is printed, so it appears once per window.
        /// </summary>
        private static bool bWarned = false;

        public static void TrackClient(string ipNumber)
        {
            lock (clientList)
            {
                // Elapsed time since the window began; for example 10.5 minutes triggers the reset
                // below, exactly 10 does not.
                var t = DateTime.UtcNow - start;
                try
                {
                    if (t.TotalMinutes > 10)
                    {
                        start = DateTime.UtcNow;
                        clientList.Clear();
                        if (clientTarPit.CurrentCount == 0) clientTarPit.Release();
                        Program.Print(".");
                        bWarned = false;
                    }
                
                    // Hashtable.Add throws ArgumentException for an IP already in the window and
                    // the empty catch swallows it, so each address is logged once per window.
                    clientList.Add(ipNumber, "");
                    Program.WriteLine("IP "+ipNumber+" detected");
                }
                catch
                {
                    // IP already existing
                }
            }
            
            // Example: with 2 devices registered the limit is 6, so from the seventh distinct IP
            // on, every call before the next window reset takes this branch, including calls from
            // addresses already known.
            if (clientList.Count > 3*TseDatabase.Length())
            {
                if (!bWarned)
                {
                    bWarned = true;
                    Program.PrintLine("Warning: Too many POS-Clients connected! (supported "+3*TseDatabase.Length()+")");
                }
                // Blocks the request thread for up to 750 ms; it returns at once only when a
                // window reset has left a count to take.
                clientTarPit.Wait(750);
            }
        }
    }
}
