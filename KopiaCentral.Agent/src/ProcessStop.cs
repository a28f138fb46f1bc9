/*
 * Stops a process as far as it can. It kills the whole process tree, falls back to killing just
 * the process, then waits up to waitMs. Every exception is swallowed.
 */
using System.Diagnostics;

namespace KopiaCentral.Agent;

internal static class ProcessStop
{
    public static void TryStop(Process? proc, int waitMs = 5000)
    {
        if (proc == null)
            return;
        try
        {
            if (proc.HasExited)
                return;
        }
        catch
        {
            // If HasExited throws, the method gives up without trying to kill.
            return;
        }

        try
        {
            proc.Kill(entireProcessTree: true);
        }
        catch
        {
            try
            {
                if (!proc.HasExited)
                    proc.Kill();
            }
            catch
            {
            }
        }

        try
        {
            // The wait is bounded, so the method returns after waitMs even if the process is still
            // alive.
            proc.WaitForExit(waitMs);
        }
        catch
        {
        }
    }
}
