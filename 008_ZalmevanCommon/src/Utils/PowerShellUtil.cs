#region

using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Zalmevan.Common.Extensions;

#endregion

namespace Zalmevan.Common.Utils
{
    public class PowerShellUtil
    {
        /// <summary>
        /// Handler meant for an Error stream DataAdded event; it logs every error as it is written.
        /// </summary>
        public static void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            Log.Info(
                $"An error was written to the Error stream! index:{e.Index} id:{e.PowerShellInstanceId} -- Full Error details: {e.ToJsonString()}");
        }

        /// <summary>
        ///     PowerShell throws an exception when RunSpace is not assigned. This is the workaround function which assigns
        ///     RunSpace automatically before Invoke. Note: If you want to call powershell.Invoke multiple times after this
        ///     function call, the output might include duplication(because powershell.Streams.Clear() doesn't flush the output).
        ///     If you want to invoke powershell instance multiple times, you could set clearStreamsAfterInvoke=true or you could clone
        ///     the powershell instance and aggregate the output results manually. e.g. Do powershellInstanceObject.Clone().Invoke()
        /// </summary>
        /// <param name="powershell"></param>
        /// <param name="clearStreamsAfterInvoke"> Determines whether to clear powershell.Streams after invoke </param>
        /// <returns></returns>
        public static Collection<PSObject> CustomInvoke(PowerShell powershell, bool clearStreamsAfterInvoke = false)
        {
            // A runspace created here is opened and left attached to the instance; this method
            // never disposes it.
            if (powershell.Runspace == null)
            {
                var runSpace = RunspaceFactory.CreateRunspace();
                runSpace.Open();
                powershell.Runspace = runSpace;
            }

            var result = powershell.Invoke();
            // Clearing afterwards keeps a later Invoke on the same instance from returning stream
            // data from this run again.
            if (clearStreamsAfterInvoke) powershell.Streams.ClearStreams();
            return result;
        }

        /// <summary>
        /// Returns only the error text, one error per line; verbose and warning records are logged
        /// and then cleared along with everything else.
        /// </summary>
        public static string PrintStreamsAndClear(PowerShell powerShell)
        {
            var errorTrace = "";

            foreach (var item in powerShell.Streams.Error)
            {
                Log.Error(item.ToString());
                errorTrace += item.ToString() + "\n";
            }

            foreach (var item in powerShell.Streams.Verbose) Log.Enabled(item.ToString());

            foreach (var item in powerShell.Streams.Warning) Log.Enabled(item.ToString());

            powerShell.Streams.ClearStreams();
            return errorTrace;
        }

        /// <summary>
        ///     Collects the reasons of the errors in the Error stream. The streams are not cleared here; the caller should
        ///     clear them to avoid data being added indefinitely to the powershell object.
        /// </summary>
        /// <param name="powershell"></param>
        /// <returns></returns>
        public static string GetStreamException(PowerShell powershell)
        {
            var streamMsg = "";

            try
            {
                // If a record's CategoryInfo access throws, the reasons gathered before it are
                // still returned.
                foreach (var item in powershell.Streams.Error)
                    streamMsg += item.CategoryInfo.Reason;
            }
            catch (Exception e)
            {
                Log.Info($"Exception occurred : {e.GetBaseException()}");
            }

            return streamMsg;
        }

        /// <summary>
        ///     Collects the errors in the Error stream with their reasons. The streams are not cleared here; the caller should
        ///     clear them to avoid data being added indefinitely to the powershell object.
        /// </summary>
        /// <param name="powershell"></param>
        /// <returns></returns>
        public static string GetErrorMessage(PowerShell powershell)
        {
            var errorMsg = "";

            try
            {
                // Each line is the error's text followed directly by its reason, with no separator
                // between them.
                foreach (var item in powershell.Streams.Error)
                    errorMsg += item + item.CategoryInfo.Reason + "\n";
            }
            catch (Exception e)
            {
                Log.Info($"Exception occurred : {e.GetBaseException()}");
            }

            return errorMsg;
        }

        public static bool UnblockFolder(string folderPath)
        {
            try
            {
                Log.Info("Unbl: " + folderPath);
                using (var powershell = PowerShell.Create())
                {
                    // Pipes every file under the folder, recursively, into Unblock-File.
                    powershell.AddCommand("Get-ChildItem").AddParameter("Path", folderPath).AddParameter("Recurse")
                        .AddCommand("Unblock-File");
                    // Errors written by the commands go to the streams rather than throwing, so
                    // true can be returned even when some files were not unblocked.
                    powershell.Invoke();
                    powershell.Streams.ClearStreams();
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
