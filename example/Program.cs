using System;
using System.IO;

using WindowsSearch;

namespace Example
{
    /// <summary>
    /// Searches FOLDER for files containing TEXT, with the extension EXTENSION if given:
    /// dotnet run --project example -- FOLDER TEXT [EXTENSION]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER TEXT [EXTENSION]");
                return 2;
            }

            WSearchApi search = new WSearchApi(args[1]);
            search.SearchPath = Path.GetFullPath(args[0]);
            search.FileExtension = args.Length > 2 ? args[2] : null;

            Console.WriteLine(search.Query);
            foreach (string itemUrl in search.Search())
            {
                Console.WriteLine(itemUrl);
            }

            return 0;
        }
    }
}
