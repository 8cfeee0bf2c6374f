using System.IO.Pipes;

namespace MeldaVan.ValneLio
{
    public class PipeClient
    {
        /// <summary>
        /// Must match PipeServer.PipeName exactly, or the client never finds the running copy and
        /// its arguments are dropped.
        /// </summary>
        public static string PipeName = "PRIVALINWizardPipe";

        /// <summary>
        /// Create a pipe to the super-instance
        /// </summary>
        public static void CreatePipe( string[] args)
        {
            if (args == null)
                return;

            using (NamedPipeClientStream npcs = new NamedPipeClientStream(
                ".",
                PipeName,
                System.IO.Pipes.PipeDirection.Out,
                System.IO.Pipes.PipeOptions.Asynchronous))
            {
                try
                {
                    // Waits at most 500 ms; if no copy is listening the arguments are silently
                    // discarded.
                    npcs.Connect(500);
                }
                catch
                {
                    return;
                }
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(npcs))
                {
                    // Each argument goes on its own line; the server adds each line as a file.
                    for (int i = 0; i < args.Length; i++)
                    {
                        sw.WriteLine(args[i]);
                    }
                }
            }
        }

    }
}
