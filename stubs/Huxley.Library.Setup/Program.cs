// Stand-in for Huxley.Library.Setup.exe, the setup tool of the library's Windows service: an outside
// program that can't be had here. It takes the arguments the utility passes,
// /repair /sp=<service exe> /rf="<folder>" /force-root, and records the new library root for that
// service in LibraryRoot.txt beside itself (the folder's full path, then the service name).
using System;
using System.IO;
using System.Linq;

namespace Huxley.Library.Setup
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string Value(string name) => args.Where(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(name.Length).Trim('"')).FirstOrDefault();

            var service = Value("/sp=");
            var root = Value("/rf=");
            var error = !args.Contains("/repair", StringComparer.OrdinalIgnoreCase) ? "/repair is missing."
                : string.IsNullOrEmpty(service) ? "/sp= is missing."
                : string.IsNullOrEmpty(root) ? "/rf= is missing."
                : !Directory.Exists(root) ? "The library folder does not exist: " + root
                : null;
            if (error != null)
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibraryRoot.txt"), new[] { Path.GetFullPath(root), service });
            return 0;
        }
    }
}
