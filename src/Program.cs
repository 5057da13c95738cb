/*
 * With --cli as the first argument, Main hands all arguments and the executable's folder to
 * Cli.Run and returns its exit code. Anything else prints usage and returns 2.
 */
using System;
using System.IO;
using System.Reflection;

namespace IxdeVio
{
    public static class Program
    {
        // 只有 --cli; 窗口不在这份代码里
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--cli")
                return Cli.Run(args, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            Console.Error.WriteLine("usage: Launcher.exe --cli install|update|repair|verify|announce|config|sizes|setsize|getsize|dirinfo "
                + "[--base URL] [--install DIR] [--log FILE] [--report FILE] [--no-resume] [--retries N]");
            return 2;
        }
    }
}
