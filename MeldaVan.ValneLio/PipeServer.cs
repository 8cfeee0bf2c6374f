using System;
using System.Text;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Pipes;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class PipeServer
    {
        /// <summary>
        /// Must match PipeClient.PipeName so a second launch can reach this copy.
        /// </summary>
        public static string PipeName = "PRIVALINWizardPipe";
        public static System.Windows.Window owner;

        protected static NamedPipeServerStream PipeStream { get; set; }

        /// <summary>
        /// Reads are chunked at 256 bytes; longer messages are joined across several reads.
        /// </summary>
        protected static readonly int BufferSize = 256;

        /// <summary>
        /// Stores the thread object created for receiving data through the named pipe.
        /// </summary>
        protected static Thread PipeThread = null;

        /// <summary>
        /// Start listening for named-pipe data with a separate thread.
        /// </summary>
        public static void CreatePipe()
        {
            try
            {
                // The listener blocks on WaitForConnection, so it runs off the UI thread.
                PipeThread = new Thread(new ThreadStart(PipeServerThread));
                PipeThread.Name = "PRIVALIN-FlashWizard Server Thread";
                PipeThread.Priority = ThreadPriority.BelowNormal;
                PipeThread.Start();
            }
            catch { }
        }

        /// <summary>
        /// Stop listening for named pipel data.
        /// </summary>
        public static void StopPipe()
        {
            try
            {
                if (PipeThread != null)
                {
                    // Abort is the only way out of a blocked WaitForConnection here; the loop
                    // itself only stops when App.Running is false.
                    PipeThread.Abort();
                    PipeThread = null;
                }
            }
            catch { }
        }



        /// <summary>
        /// Listen for data through the named-pipe
        /// </summary>
        public static void PipeServerThread()
        {
            // UTF-8, as the client's StreamWriter writes it.
            Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
            Byte[] buffer = new Byte[BufferSize];
            Char[] decodedChar = new Char[BufferSize];
            Int32 bytesRead = 0;
            StringBuilder sb = new StringBuilder();

            try
            {
                // Only one client instance is allowed, so a second sender must wait until
                // Disconnect frees the pipe.
                PipeStream = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,           // data flows only from the client to the server
                    1,                          // only accept one client
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);


                // App.Running is checked only between connections, so clearing it alone does not
                // end a pending wait.
                while (App.Running)
                {
                    PipeStream.WaitForConnection();
                    // Clear the StringBuilder that acts as a message buffer
                    sb.Clear();
                    sb.Length = 0;

                    // Receive all data from the client using the chosen encoding
                    do
                    {
                        // A read of 0 bytes means the client closed the pipe before sending
                        // anything.
                        bytesRead = PipeStream.Read(buffer, 0, BufferSize);
                        if (bytesRead > 0)
                        {
                            Int32 n = decoder.GetCharCount(buffer, 0, bytesRead);
                            // flush is false so a multi-byte character split across reads is held
                            // for the next chunk.
                            decoder.GetChars(buffer, 0, bytesRead, decodedChar, 0, false);
                            sb.Append(decodedChar, 0, n);
                        }
                    } while (bytesRead > 0 && !PipeStream.IsMessageComplete);

                    // Reset discards any partial character left over, so one message cannot leak
                    // into the next.
                    decoder.Reset();    // Reset the Decoder; ready to decode more data

                    // If we have some data then show it
                    if (bytesRead > 0)
                    {
                        // The client writes each argument on its own line.
                        String[] paths = sb.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                        Console.WriteLine(sb.ToString());

                        // Take the message from the pipe and post it
                        // asynchronously on the MainThread
                        App.CurrentPage.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            AppConfig.AddFiles(paths);      // Treat each command line argument as a file path
                        }));
                    }
                    // Tell the client we've done our bit
                    PipeStream.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Any pipe error ends the listener for the rest of the run; it is only logged.
                AppConfig.LogEntry(ex);
            }
            finally
            {
                // The server stream is closed however the listener ends, so the pipe handle is freed.
                if (PipeStream != null)
                    PipeStream.Dispose();
            }
        }
    }
}
