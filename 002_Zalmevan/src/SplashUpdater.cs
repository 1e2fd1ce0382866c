/*
 * Launches a splash process and streams status text lines to it over an outbound named pipe. One
 * static pipe client is shared by every method and guarded by a single lock. The expected order is
 * InvokeSplashScreen to start the process and connect, then any number of UpdateStatus calls, then
 * CloseSplash, which sends a final command, kills the splash processes and discards the pipe.
 * UpdateStatus reconnects on its own when the pipe is missing or broken, so a call made after
 * ClosePipeConnection starts a fresh connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Zalmevan.Common.Utils;

public class SplashUpdater
{
    public static string SplashUpdaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Splash.exe");
    public static string StatusFilePath = Path.Combine(Path.GetTempPath(), "status.info");
    /// <summary>
    /// Process name without the extension, as GetProcessesByName expects; it matches every running
    /// process of that name, not only the one this class started.
    /// </summary>
    public const string SplashExeName = "Splash";
    private static NamedPipeClientStream? _pipeClient;
    private static readonly object _lock = new();

    public static void InvokeSplashScreen()
    {
        ExceptionUtil.JustTry(() =>
        {
            if (!File.Exists(SplashUpdaterPath))
            {
                Log.Error($"Splash executable not found at {SplashUpdaterPath}");
                return;
            }

            Log.Info("Starting Splash.exe...");

            var proc = Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = SplashUpdaterPath
            });

            if (proc == null)
            {
                Log.Error("Failed to start Splash.exe.");
                return;
            }

            // Waits until the new process can take input, then pauses a further two seconds, which
            // gives its pipe server time to start listening before the connect attempts.
            proc.WaitForInputIdle();
            Thread.Sleep(2000);
            Log.Info("Splash.exe started successfully.");
        });

        // Runs outside the launch block, so a connection is attempted even when the executable was
        // missing or failed to start.
        EnsureConnected();
    }

    public static void Disconnect()
    {
        try
        {
            _pipeClient!.Close();
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    private static void EnsureConnected()
    {
        lock (_lock)
        {
            if (_pipeClient != null && _pipeClient.IsConnected)
                return;

            // Each attempt waits up to 10 s for the server, and a timeout adds a 2 s pause, so
            // five timeouts take about 60 s. Any other error ends the loop at once and leaves the
            // client unconnected.
            const int maxRetries = 5;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    Log.Info($"Attempt {i + 1}: Connecting to named pipe...");
                    _pipeClient = new NamedPipeClientStream(".", "AdInstlSplash", PipeDirection.Out, PipeOptions.Asynchronous);
                    _pipeClient.Connect(10000);
                    Log.Info("Connected to splash.");
                    return;
                }
                catch (TimeoutException)
                {
                    Log.Warn("Pipe connection timed out. Retrying...");
                    Thread.Sleep(2000);
                }
                catch (Exception ex)
                {
                    Log.Error("Pipe connection failed: " + ex.Message);
                    break;
                }
            }

            Log.Error("Failed to connect to Splash.exe after multiple attempts.");
        }
    }

    public static void UpdateStatus(string content)
    {
        lock (_lock)
        {
            // The lock is reentrant for the same thread, so calling EnsureConnected while this
            // method already holds it does not deadlock.
            if (_pipeClient == null || !_pipeClient.IsConnected)
            {
                Log.Warn("Pipe is disconnected. Attempting reconnection...");
                EnsureConnected();
            }

            try
            {
                // leaveOpen keeps the shared pipe open when this per-call writer is disposed. No
                // byte-order mark: each writer would send one before its line, mid-stream.
                using var writer = new StreamWriter(_pipeClient!, new UTF8Encoding(false), 1024, leaveOpen: true);
                writer.AutoFlush = true;
                writer.WriteLine(content);
                Log.Info("Sent to splash: " + content);
            }
            catch (IOException)
            {
                Log.Warn("Pipe broken. Reconnecting...");
                EnsureConnected();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to send update to splash: " + ex.Message);
            }
        }
    }

    public static void CloseSplash()
    {
        UpdateStatus("endprocess");

        ExceptionUtil.JustTry(() =>
        {
            var processes = Process.GetProcessesByName(SplashExeName);

            foreach (var process in processes)
            {
                Log.Info("Closing Splash.exe...");
                process.Kill();
                process.WaitForExit();
            }
        });

        ClosePipeConnection();
    }

    public static void ClosePipeConnection()
    {
        lock (_lock)
        {
            if (_pipeClient != null)
            {
                Log.Info("Closing pipeline connection...");
                _pipeClient.Close();
                _pipeClient.Dispose();
                _pipeClient = null;
            }
        }
    }
}
