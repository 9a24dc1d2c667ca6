/*
 * Takes a cache folder and symbols from the command line, prints the provider's key and address
 * for them, then parses the cached file named by that key and prints the status and each value
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RenlaLix;

namespace Example
{
    // Does the host's part: asks the provider for the key and the address, then reads the file of that
    // key from the cache folder. It downloads nothing.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Needs the folder plus at least one symbol; exit code 2 marks bad usage.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example <cache folder> <symbol> [<symbol> ...]");
                return 2;
            }

            string[] symbols = new string[args.Length - 1];
            Array.Copy(args, 1, symbols, 0, symbols.Length);

            YahooFinanceQuotesDataProvider provider = new YahooFinanceQuotesDataProvider();
            provider.Initialize(new Dictionary<string, object>());

            string key = provider.GetDataKey(symbols);
            Console.WriteLine(key);
            Console.WriteLine(provider.GetDataUrl(symbols));

            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The path is the folder joined with the key, e.g. cache/MSFT.xml when MSFT comes
            // first.
            int status = provider.GetDataFromFile(symbols, values, Path.Combine(args[0], key));
            Console.WriteLine(status);
            foreach (KeyValuePair<string, object> pair in values)
            {
                // Invariant culture prints decimals with a dot whatever the machine's locale.
                Console.WriteLine("{0}={1}", pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
            }

            return 0;
        }
    }
}
