/*
 * Shows a WPF splash window with a looping animation and a status line that another process
 * updates by sending text lines over a named pipe. The constructor creates the view model, starts
 * the pipe loop on a thread-pool task and begins the storyboard. The loop serves one client at a
 * time and passes each non-empty line to UpdateStatus, where "endprocess" shuts the application
 * down. OnClosed clears _isRunning, which both loops check between steps.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace Splash
{
    public partial class SplashScreenWindow : Window
    {
        /// <summary>
        /// Read by the background pipe loop on every pass and set false only in OnClosed.
        /// </summary>
        private bool _isRunning = true;

        public SplashScreenWindow()
        {
            InitializeComponent();
            this.DataContext = new SplashScreenViewModel { };

            SplashScreenViewModel viewModel = (SplashScreenViewModel)this.DataContext;
            viewModel.StatusText = "Extracting Installation Files";

            // Runs off the UI thread so waiting for a client never blocks the window.
            Task.Run(async () => await StartPipeServer(viewModel));

            // Start the loading animation
            var storyboard = (Storyboard)this.TryFindResource("LoadingAnimation");
            storyboard.Begin();
        }

        private async Task StartPipeServer(SplashScreenViewModel viewModel)
        {
            while (_isRunning)
            {
                try
                {
                    // Allows up to 5 instances of this pipe name; each outer pass makes a fresh
                    // instance after the previous client disconnects.
                    using (NamedPipeServerStream pipeServer = new NamedPipeServerStream("AdInstlSplash", PipeDirection.InOut, 5, PipeTransmissionMode.Message, PipeOptions.Asynchronous))
                    {
                        await pipeServer.WaitForConnectionAsync();
                        using (StreamReader reader = new StreamReader(pipeServer))
                        {
                            // The pending read survives timeouts, so a new read starts only after
                            // the last one completes and no line is lost.
                            Task<string> readLineTask = null;
                            while (_isRunning && pipeServer.IsConnected)
                            {
                                if (readLineTask == null)
                                    readLineTask = reader.ReadLineAsync();
                                // The one-second delay lets the loop recheck _isRunning and the
                                // connection even when no line arrives.
                                if (await Task.WhenAny(readLineTask, Task.Delay(1000)) == readLineTask)
                                {
                                    // The task has already completed, so Result does not block; at
                                    // end of stream it is null and skipped below.
                                    string message = readLineTask.Result;
                                    readLineTask = null;
                                    if (!string.IsNullOrEmpty(message))
                                        UpdateStatus(viewModel, message);
                                }

                                if (!pipeServer.IsConnected)
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After logging, the loop waits 500 ms and creates a new pipe.
                    Console.WriteLine($"Pipe Server Error: {ex.Message}");
                }

                await Task.Delay(500);
            }
        }

        public void UpdateStatus(SplashScreenViewModel model, string message)
        {
            if (message.Equals("endprocess", StringComparison.OrdinalIgnoreCase))
            {                 
               // UpdateStatus runs on the pipe task, so Shutdown is marshalled to the UI thread;
               // the message is still assigned to StatusText afterwards.
               Application.Current.Dispatcher.Invoke(() =>
               {
                   Application.Current.Shutdown();
                });                
            }

            model.StatusText = message;          
        }

        protected override void OnClosed(EventArgs e)
        {
            _isRunning = false;
            base.OnClosed(e);
        }

    }
}
