/*
 * Checks the quotes provider through real files: reading tests wrap a quote fragment in a
 * query/results/quote envelope in a temporary file and parse it into a fresh case-insensitive
 * dictionary. They pin the key and address format, typed and renamed values, -1 for bad input or
 * unreadable files, and null for unparsable numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RenlaLix.Tests
{
    public class YahooFinanceQuotesDataProviderTests
    {
        private static YahooFinanceQuotesDataProvider CreateProvider()
        {
            YahooFinanceQuotesDataProvider provider = new YahooFinanceQuotesDataProvider();
            provider.Initialize(new Dictionary<string, object>());
            return provider;
        }

        /// <summary>
        /// Returns the status for a file holding only the fragment under symbol MSFT; finally
        /// deletes the temporary file even if parsing throws.
        /// </summary>
        private static int Read(string quote, Dictionary<string, object> values)
        {
            string fileName = Path.GetTempFileName();
            try
            {
                File.WriteAllText(fileName, "<query><results><quote symbol=\"MSFT\">" + quote + "</quote></results></query>");
                return CreateProvider().GetDataFromFile(new[] { "MSFT" }, values, fileName);
            }
            finally
            {
                File.Delete(fileName);
            }
        }

        private static Dictionary<string, object> NewValues()
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void GetDataKey_IsFirstSymbolWithXmlExtension()
        {
            YahooFinanceQuotesDataProvider provider = CreateProvider();

            // Only the first symbol names the file, so MSFT and IBM give MSFT.xml; no symbols give
            // null.
            Assert.Equal("MSFT.xml", provider.GetDataKey(new[] { "MSFT", "IBM" }));
            Assert.Null(provider.GetDataKey(new string[0]));
        }

        [Fact]
        public void GetDataUrl_QueriesFirstSymbol()
        {
            YahooFinanceQuotesDataProvider provider = CreateProvider();

            string url = provider.GetDataUrl(new[] { "MSFT", "IBM" });

            Assert.StartsWith("http://query.yahooapis.com/v1/public/yql?q=select%20*%20from%20yahoo.finance.quotes", url);
            Assert.Contains("symbol%20in%20%28%22MSFT%22%29&", url);
            Assert.DoesNotContain("IBM", url);
            Assert.Null(provider.GetDataUrl(new string[0]));
        }

        [Fact]
        public void GetDataUrl_EscapesSymbol()
        {
            string url = CreateProvider().GetDataUrl(new[] { "M&M.NS" });

            // The ampersand inside the symbol is encoded as %26 so it cannot end the query
            // parameter early.
            Assert.Contains("symbol%20in%20%28%22M%26M.NS%22%29&diagnostics=false&", url);
        }

        [Fact]
        public void GetDataFromFile_ReadsTypedValuesAndAliases()
        {
            Dictionary<string, object> values = NewValues();

            int status = Read("<Ask>31.5</Ask><Volume>1234567</Volume><ChangeinPercent>+1.25%</ChangeinPercent>" +
                "<LastTradeDate>3/5/2012</LastTradeDate><LastTradeTime>4:00pm</LastTradeTime>" +
                "<DaysHigh>32.25</DaysHigh><Name>Microsoft Corpora</Name><Notes/><DividendPayDate>Jan 1</DividendPayDate>", values);

            Assert.Equal(0, status);
            Assert.Equal(31.5, values["Ask"]);
            Assert.Equal(1234567, values["Volume"]);
            // A signed percent string becomes a fraction: +1.25% gives 1.25 / 100 = 0.0125,
            // compared to ten decimal places.
            Assert.Equal(0.0125, (double)values["ChangeinPercent"], 10);
            Assert.Equal(new DateTime(2012, 3, 5), values["LastTradeDate"]);
            // Date 3/5/2012 and time 4:00pm are combined into one value, 16:00 on March 5.
            Assert.Equal(new DateTime(2012, 3, 5, 16, 0, 0), values["LastTradeDateTime"]);
            // DaysHigh and Name are stored under the other keys High and CompanyName.
            Assert.Equal(32.25, values["High"]);
            Assert.Equal("Microsoft Corpora", values["CompanyName"]);
            Assert.Equal("", values["Notes"]);
            DateTime payDate = (DateTime)values["DividendPayDate2"];
            Assert.Equal(1, payDate.Month);
            Assert.Equal(1, payDate.Day);
            // A month-and-day string without a year, Jan 1, is expected to land in the year after
            // the current one under the key DividendPayDate2.
            Assert.Equal(DateTime.Now.Year + 1, payDate.Year);
            Assert.False(values.ContainsKey("quote"));
        }

        [Fact]
        public void GetDataFromFile_ReturnsMinusOneOnInvalidArgumentsOrMissingFile()
        {
            YahooFinanceQuotesDataProvider provider = CreateProvider();
            string[] keys = new[] { "MSFT" };
            string missingFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            string missingFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "MSFT.xml");

            Assert.Equal(-1, provider.GetDataFromFile(null, NewValues(), "MSFT.xml"));
            Assert.Equal(-1, provider.GetDataFromFile(new string[0], NewValues(), "MSFT.xml"));
            Assert.Equal(-1, provider.GetDataFromFile(keys, null, "MSFT.xml"));
            // An empty path counts as invalid input, as do null or empty symbols and a null
            // dictionary.
            Assert.Equal(-1, provider.GetDataFromFile(keys, NewValues(), ""));
            Assert.Equal(-1, provider.GetDataFromFile(keys, NewValues(), missingFile));
            // A missing file or folder yields -1 instead of an exception.
            Assert.Equal(-1, provider.GetDataFromFile(keys, NewValues(), missingFolder));
            // The unclosed tag makes the XML unreadable, which also gives -1.
            Assert.Equal(-1, Read("<Ask>1.5</Ask", NewValues()));
        }

        [Fact]
        public void GetDataFromFile_StoresUnparsableNumberAsNull()
        {
            Dictionary<string, object> values = NewValues();

            Assert.Equal(0, Read("<Ask>n/a</Ask><Bid>1.5</Bid><DividendPayDate/>", values));
            // An unparsable number keeps its key with a null value, while the other elements still
            // parse.
            Assert.True(values.ContainsKey("Ask"));
            Assert.Null(values["Ask"]);
            Assert.Equal(1.5, values["Bid"]);
            Assert.False(values.ContainsKey("DividendPayDate2"));
        }

        [Fact]
        public void GetDataFromFile_ReadsFileWithoutDividendPayDate()
        {
            Dictionary<string, object> values = NewValues();

            Assert.Equal(0, Read("<Ask>1.5</Ask>", values));
            Assert.Equal(1.5, values["Ask"]);
            Assert.False(values.ContainsKey("DividendPayDate2"));
        }
    }
}
