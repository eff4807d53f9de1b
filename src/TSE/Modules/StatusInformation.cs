/*
 * Declares the WormAPI status calls in the order Program uses them: worm_info_new makes an info
 * object for a context, worm_info_read fills it, worm_info_tseSerialNumber hands out a pointer and
 * length for the serial, and worm_info_free releases the object.
 */
using System;
using System.Runtime.InteropServices;

namespace GardaRio.TSE.Modules
{
    public static class StatusInformation
    {
        [DllImport("WormAPI")]
        public static extern IntPtr worm_info_new(IntPtr context);

        [DllImport("WormAPI")]
        public static extern int worm_info_read(IntPtr info);

        [DllImport("WormAPI")]
        public static extern void worm_info_free(IntPtr info);

        [DllImport("WormAPI")]
        public static extern int worm_info_tseSerialNumber(IntPtr info, out IntPtr serialNumber, out int length);
    }
}
