/*
 * Declares WormAPI entry points for raw access: the info object's raw bytes, sending a command
 * buffer and receiving a response whose length is passed by reference, and writing or reading the
 * WORM store at an offset for a number of blocks.
 */
using System;
using System.Runtime.InteropServices;

namespace GardaRio.TSE.Modules
{
    public static class RawAccess
    {
        [DllImport("WormAPI")]
        public static extern void worm_info_raw(IntPtr info, IntPtr[] data, out int length);

        [DllImport("WormAPI")]
        public static extern int sendCommandWithLength(IntPtr context, byte[] command, int commandLength,
            byte[] response, ref int responseLength);

        [DllImport("WormAPI")]
        public static extern int writeWormStore(IntPtr context, ulong offset, byte[] data, ulong numberOfBlocks);

        /// <summary>
        /// The buffer comes before the offset here but after it in writeWormStore, so calls to the
        /// two cannot be written the same way.
        /// </summary>
        [DllImport("WormAPI")]
        public static extern int readWormStore(IntPtr context, byte[] data, ulong offset, ulong numberOfBlocks);
    }
}
