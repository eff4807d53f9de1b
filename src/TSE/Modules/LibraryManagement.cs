/*
 * Binds the native WormAPI calls that open a context for a mount point, where Program treats 0 as
 * success, and release it.
 */
using System;
using System.Runtime.InteropServices;

namespace GardaRio.TSE.Modules
{
    public static class LibraryManagement
    {
        [DllImport("WormAPI")]
        public static extern int worm_init(out IntPtr context, string mountPoint);

        [DllImport("WormAPI")]
        public static extern int worm_cleanup(IntPtr context);
    }
}
