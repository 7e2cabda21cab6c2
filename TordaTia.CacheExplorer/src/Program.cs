/*
 * Hands the command-line arguments to the shared studio entry point, selecting the cache explorer
 * product.
 */
using System;
using TordaTia.Core;
using TordaTia.Studio;

namespace TordaTia.CacheExplorer;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => TordaTia.Studio.Program.Run(Product.CacheExplorer, args);
}
