/*
 * Blocks the calling thread, re-checking a condition every retryRateDelay milliseconds until it
 * returns true, and throws TimeoutException with the given message once the elapsed wall-clock
 * time reaches the timeout.
 */
using System;
using System.Threading;

namespace mileVioMacTray.Login.ConcreteClasses {
  public static class Waiter {
    public static void For(Func<bool> condition, int timeoutMilliSeconds = 60000,
                           string exceptionMessage = "Timeout exceeded.", int retryRateDelay = 250) {
      var start = DateTime.Now;

      while (!condition()) {
        var current = DateTime.Now;
        var elapsed = (current - start).TotalMilliseconds;
        // The timeout is checked only after a failed check, so a condition that is already true
        // returns at once; with the defaults, about 240 sleeps of 250 ms fit into 60000 ms.
        if (elapsed >= timeoutMilliSeconds) throw new TimeoutException(exceptionMessage);
        Thread.Sleep(retryRateDelay);
      }
    }
  }
}
