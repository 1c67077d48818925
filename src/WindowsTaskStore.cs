/*
 * Wraps the Windows Task Scheduler COM object, created from its ProgID and called late-bound
 * through dynamic. The constructor connects and caches the service and its root folder, and every
 * task method then works on that cached folder, so it must succeed before any other call and
 * Dispose ends all use. Each task or run object fetched inside a method is released in a finally
 * block. SessionAccount separately checks whether the current account is an administrator and
 * turns an account name into a SID string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FenroVik
{
    // Windows Task Scheduler through the Schedule.Service COM object, bound at run time.
    public sealed class WindowsTaskStore : ITaskStore, IDisposable
    {
        /// <summary>
        /// Set once by the constructor and released and nulled by Dispose; each task method
        /// dereferences folder, so calling one after Dispose fails.
        /// </summary>
        private object service;
        private object folder;

        public WindowsTaskStore()
        {
            try
            {
                // Passing true makes GetTypeFromProgID throw when the ProgID is not registered,
                // which the catch below wraps.
                service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
                ((dynamic)service).Connect();
                folder = ((dynamic)service).GetFolder("\\");
            }
            catch (Exception e)
            {
                // Releases whatever was acquired before the failure, for example a connected
                // service when GetFolder threw. Release skips nulls, so partly set fields are
                // fine.
                Dispose();
                throw new InvalidOperationException("Cannot connect to Windows Task Scheduler. Check that its service is running. " + e.Message, e);
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime reference to the COM object at once. Null and
        /// non-COM values are skipped, so finally blocks can pass variables that were never
        /// assigned.
        /// </summary>
        private static void Release(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                Marshal.FinalReleaseComObject(o);
            }
        }

        public TaskSnapshot Read(string name)
        {
            object t = null;
            try
            {
                // Only the three exception types below are caught, so a failing cast of a
                // late-bound property escapes unwrapped.
                t = ((dynamic)folder).GetTask(name);
                dynamic d = t;
                return new TaskSnapshot
                {
                    Name = name,
                    Xml = (string)d.Xml,
                    State = (int)d.State,
                    NextRun = (DateTime)d.NextRunTime,
                    LastRun = (DateTime)d.LastRunTime,
                    LastResult = (int)d.LastTaskResult
                };
            }
            catch (FileNotFoundException)
            {
                return new TaskSnapshot { Name = name };
            }
            catch (DirectoryNotFoundException)
            {
                return new TaskSnapshot { Name = name };
            }
            catch (COMException e)
            {
                // 0x80070002 and 0x80070003 are the Win32 "file not found" and "path not found"
                // HRESULTs; like the two catches above, a missing task or folder gives a snapshot
                // with only Name set.
                if (e.ErrorCode == unchecked((int)0x80070002) || e.ErrorCode == unchecked((int)0x80070003))
                {
                    return new TaskSnapshot { Name = name };
                }
                throw new InvalidOperationException("Cannot read '" + name + "': " + e.Message, e);
            }
            finally
            {
                // The snapshot holds only converted strings, ints and DateTimes, so t can be
                // released after the return value is built.
                Release(t);
            }
        }

        public void Validate(string name, string xml)
        {
            object task = null;
            try
            {
                // Validate and Register pass identical arguments except the flag after xml, 1 here
                // and 38 there. The returned task is released at once, so only success or an
                // exception matters, and exceptions reach the caller unwrapped.
                task = ((dynamic)folder).RegisterTask(name, xml, 1, null, null, 3, null);
            }
            finally
            {
                Release(task);
            }
        }

        public void Register(string name, string xml)
        {
            object task = null;
            try
            {
                task = ((dynamic)folder).RegisterTask(name, xml, 38, null, null, 3, null);
            }
            finally
            {
                Release(task);
            }
        }

        /// <summary>
        /// Unlike Read, a missing task is not turned into a result here; the COM error propagates.
        /// </summary>
        public void Delete(string name)
        {
            ((dynamic)folder).DeleteTask(name, 0);
        }

        public void SetEnabled(string name, bool enabled)
        {
            object task = null;
            try
            {
                task = ((dynamic)folder).GetTask(name);
                ((dynamic)task).Enabled = enabled;
            }
            finally
            {
                Release(task);
            }
        }

        public void Run(string name)
        {
            object task = null;
            object run = null;
            try
            {
                task = ((dynamic)folder).GetTask(name);
                // Null passes no run parameters. The running instance is released before its task.
                run = ((dynamic)task).Run(null);
            }
            finally
            {
                Release(run);
                Release(task);
            }
        }

        public void Dispose()
        {
            Release(folder);
            Release(service);
            folder = null;
            service = null;
        }
    }

    // The Windows account this process runs as, and the accounts that tasks run as.
    public static class SessionAccount
    {
        public static bool IsAdmin()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                // The check runs against the group membership of the current process token.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static string Sid(string account)
        {
            try
            {
                // Returns the SID in its "S-1-…" string form. Any failure, including an unknown
                // account, is rewrapped with a hint about the expected name format.
                return ((SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier))).Value;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("The Windows account '" + account + "' was not found. Enter an existing account, such as COMPUTER\\POSUser.", e);
            }
        }
    }
}
