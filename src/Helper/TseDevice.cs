/*
 * Guards a native WORM context handle so only one holder uses it at a time: Lock waits on a
 * one-slot semaphore, getNewLockToken numbers the session, and Unlock ends it and frees the slot.
 * startTimer arms a 30-second one-shot timer that unlocks the device if the holder has not.
 */
using System;
using System.Threading;

namespace GardaRio.Helper
{

    public class TseDevice
      {

          private readonly IntPtr _wormContext;
          private Timer aTimer;

          private const int timeoutValue = 30000;

          public string UniqueExportId { get; set; }

          public uint TotalBlocks { get; set; }

          public uint ProcessedBlocks { get; set; }

          public string SerialNumber { get; }

          /// <summary>
          /// Created with no free slot and a maximum of one; the constructor's Release makes the
          /// device start unlocked.
          /// </summary>
          private readonly Semaphore _pool = new Semaphore(0, 1);

          private ulong sessionToken = 0;
          private bool sessionActive = false;


          public TseDevice(IntPtr wormContext, string serialNumber)
          {
              _wormContext = wormContext;
              SerialNumber = serialNumber;
              _pool.Release();

              aTimer = new Timer(OnTimedEvent, this, Timeout.Infinite, Timeout.Infinite);
          }

          public void CleanUp()
          {
            try {
                // Any exception from disposal or native cleanup is swallowed.
                aTimer.Dispose();
                TSE.Modules.LibraryManagement.worm_cleanup(_wormContext);
              }
            catch {;}
          }

          public IntPtr GetPointer()
          {
              return _wormContext;
          }

          public void Lock()
          {
              _pool.WaitOne();
          }

          public ulong getNewLockToken()
          {
            // Each session advances the token, e.g. 0 to 1, then 2, so an older token no longer
            // matches getCurrentLockToken.
            sessionToken++;
            sessionActive = true;

            return sessionToken;
          }

          public ulong getCurrentLockToken()
          {
              return sessionToken;
          }

          public bool getSessionActive()
          {
              return sessionActive;
          }

          public void Unlock()
          {
            try {
              stopTimer();
              sessionActive = false;
              // A second Release exceeds the semaphore maximum and throws; the catch swallows it.
              _pool.Release();
            }
            catch {;}
          }

          public void startTimer()
          {
              // Fires once after 30000 ms; the period Infinite disables repeats.
              aTimer.Change(timeoutValue, Timeout.Infinite);
          }

          public void stopTimer()
          {
             aTimer.Change(Timeout.Infinite, Timeout.Infinite);
          }

          private void OnTimedEvent(Object state)
          {
              TseDevice c = (TseDevice)state;

              Program.WriteLine("\n" + DateTime.Now.ToString("o"));
              Program.WriteLine(" Timeout session " + c.getCurrentLockToken().ToString() + "!\n");
              c.Unlock();
          }


      }

}
