/*
 * Launches the shared studio runner for the DbExplorer product, forwarding command-line arguments.
 */
using System;
using TordaTia.Core;
using TordaTia.Studio;

namespace TordaTia.DbExplorer;

static class Program
{
    /// <summary>
    /// Runs the main thread as a COM single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        TordaTia.Studio.Program.Run(TordaTia.Core.Product.DbExplorer, args);
    }
}
