/*
 * Turns a saved quote XML file into a typed name-to-value dictionary for one symbol, and builds
 * the file name and query URL used to obtain that file. GetDataKey and GetDataUrl both use only
 * the first key. GetDataFromFile streams the file through GetValues, which hands each element's
 * text to AddValue for conversion by the type listed in ColumnTypes. After reading,
 * GetDataFromFile adds derived entries: a combined last-trade timestamp, alias copies taken from
 * ColumnSynonyms, and a next dividend pay date. The two static tables are filled once in the
 * static constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.VisualBasic;
using System.Xml;

namespace RenlaLix
{
    public class YahooFinanceQuotesDataProvider : IDataProvider2
    {
        /// <summary>
        /// Maps each recognised element name, case-insensitively, to the conversion AddValue
        /// applies; elements not listed here are never stored.
        /// </summary>
        private static Dictionary<string, string> ColumnTypes;
        /// <summary>
        /// Maps a stored name to an extra alias key; GetDataFromFile copies the value under the
        /// alias, e.g. a DaysHigh of 12.5 also appears as High.
        /// </summary>
        private static Dictionary<string, string> ColumnSynonyms;

        static YahooFinanceQuotesDataProvider()
        {
            ColumnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ColumnTypes.Add("DividendPayDate", "String");
            ColumnTypes.Add("ExDividendDate", "String");
            ColumnTypes.Add("MarketCapitalization", "String");
            ColumnTypes.Add("Name", "String");
            ColumnTypes.Add("StockExchange", "String");
            ColumnTypes.Add("Symbol", "String");
            ColumnTypes.Add("Commission", "String");
            ColumnTypes.Add("DaysRange", "String");
            ColumnTypes.Add("DaysRangeRealtime", "String");
            ColumnTypes.Add("EBITDA", "String");
            ColumnTypes.Add("MarketCapRealtime", "String");
            ColumnTypes.Add("Notes", "String");
            ColumnTypes.Add("YearRange", "String");
            ColumnTypes.Add("Volume", "Integer");
            ColumnTypes.Add("AverageDailyVolume", "Integer");
            ColumnTypes.Add("Ask", "Double");
            ColumnTypes.Add("AskRealtime", "Double");
            ColumnTypes.Add("Bid", "Double");
            ColumnTypes.Add("BidRealtime", "Double");
            ColumnTypes.Add("BookValue", "Double");
            ColumnTypes.Add("Change", "Double");
            ColumnTypes.Add("ChangeFromFiftydayMovingAverage", "Double");
            ColumnTypes.Add("ChangeFromTwoHundreddayMovingAverage", "Double");
            ColumnTypes.Add("ChangeFromYearHigh", "Double");
            ColumnTypes.Add("ChangeFromYearLow", "Double");
            ColumnTypes.Add("ChangeRealtime", "Double");
            ColumnTypes.Add("DaysHigh", "Double");
            ColumnTypes.Add("DaysLow", "Double");
            ColumnTypes.Add("DividendYield", "Double");
            ColumnTypes.Add("DividendShare", "Double");
            ColumnTypes.Add("EarningsShare", "Double");
            ColumnTypes.Add("EPSEstimateCurrentYear", "Double");
            ColumnTypes.Add("EPSEstimateNextQuarter", "Double");
            ColumnTypes.Add("EPSEstimateNextYear", "Double");
            ColumnTypes.Add("FiftydayMovingAverage", "Double");
            ColumnTypes.Add("LastTradePriceOnly", "Double");
            ColumnTypes.Add("OneyrTargetPrice", "Double");
            ColumnTypes.Add("Open", "Double");
            ColumnTypes.Add("PEGRatio", "Double");
            ColumnTypes.Add("PERatio", "Double");
            ColumnTypes.Add("PERatioRealtime", "Double");
            ColumnTypes.Add("PreviousClose", "Double");
            ColumnTypes.Add("PriceBook", "Double");
            ColumnTypes.Add("PriceEPSEstimateCurrentYear", "Double");
            ColumnTypes.Add("PriceEPSEstimateNextYear", "Double");
            ColumnTypes.Add("PriceSales", "Double");
            ColumnTypes.Add("ShortRatio", "Double");
            ColumnTypes.Add("TwoHundreddayMovingAverage", "Double");
            ColumnTypes.Add("YearHigh", "Double");
            ColumnTypes.Add("YearLow", "Double");
            ColumnTypes.Add("ChangeinPercent", "Percent");
            ColumnTypes.Add("PercebtChangeFromYearHigh", "Percent");
            ColumnTypes.Add("PercentChange", "Percent");
            ColumnTypes.Add("PercentChangeFromFiftydayMovingAverage", "Percent");
            ColumnTypes.Add("PercentChangeFromTwoHundreddayMovingAverage", "Percent");
            ColumnTypes.Add("PercentChangeFromYearLow", "Percent");
            ColumnTypes.Add("LastTradeDate", "DateTime");
            ColumnTypes.Add("TradeDate", "DateTime");
            ColumnTypes.Add("LastTradeTime", "TimeSpan");

            ColumnSynonyms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ColumnSynonyms.Add("DaysHigh", "High");
            ColumnSynonyms.Add("DaysLow", "Low");
            ColumnSynonyms.Add("LastTradePriceOnly", "Last");
            ColumnSynonyms.Add("PercebtChangeFromYearHigh", "PercentChangeFromYearHigh");
            ColumnSynonyms.Add("PreviousClose", "PrevClose");
            ColumnSynonyms.Add("FiftydayMovingAverage", "MA50");
            ColumnSynonyms.Add("TwoHundredDayMovingAverage", "MA200");
            ColumnSynonyms.Add("ChangeFromFiftyDayMovingAverage", "ChangeFromMA50");
            ColumnSynonyms.Add("ChangeFromTwoHundredDayMovingAverage", "ChangeFromMA200");
            ColumnSynonyms.Add("PercentChangeFromFiftyDayMovingAverage", "PercentChangeFromMA50");
            ColumnSynonyms.Add("PercentChangeFromTwoHundredDayMovingAverage", "PercentChangeFromMA200");
            ColumnSynonyms.Add("OneYrTargetPrice", "OneYearTargetPrice");
            ColumnSynonyms.Add("PERatio", "PE");
            ColumnSynonyms.Add("PEGRatio", "PEG");
            ColumnSynonyms.Add("EPSEstimateCurrentYear", "EPSEstCurrentYear");
            ColumnSynonyms.Add("EPSEstimateNextQuarter", "EPSEstNextQuarter");
            ColumnSynonyms.Add("EPSEstimateNextYear", "EPSEstNextYear");
            ColumnSynonyms.Add("MarketCapitalization", "MarketCap");
            ColumnSynonyms.Add("PriceEPSEstimateCurrentYear", "PriceEPSEstCurrentYear");
            ColumnSynonyms.Add("PriceEPSEstimateNextYear", "PriceEPSEstNextYear");
            ColumnSynonyms.Add("Name", "CompanyName");
            // Because this alias is PercentChange, a ChangeinPercent value read from the file
            // replaces any PercentChange value also read from it.
            ColumnSynonyms.Add("ChangeInPercent", "PercentChange");
        }

        public YahooFinanceQuotesDataProvider()
            : base()
        {
        }

        /// <summary>
        /// Settings are accepted and ignored; no other method here depends on this call having been
        /// made.
        /// </summary>
        public void Initialize(System.Collections.Generic.IDictionary<string, object> settings)
        {
        }

        public string GetDataKey(System.Collections.Generic.IList<string> keys)
        {
            if (keys == null || keys.Count == 0)
            {
                return null;
            }

            // Only the first key matters: ["ABC", "XYZ"] gives "ABC.xml", and a null or empty list
            // gives null.
            return keys[0] + ".xml";
        }

        public string GetDataUrl(System.Collections.Generic.IList<string> keys)
        {
            if (keys == null || keys.Count == 0)
            {
                return null;
            }

            // The first key is percent-escaped before it is placed inside the quoted symbol list
            // of the query, so "A B" becomes "A%20B"; formatting is culture-invariant.
            return string.Format(CultureInfo.InvariantCulture, "http://query.yahooapis.com/v1/public/yql?q=select%20*%20from%20yahoo.finance.quotes%20where%20symbol%20in%20%28%22{0}%22%29&diagnostics=false&env=store%3A%2F%2Fdatatables.org%2Falltableswithkeys", Uri.EscapeDataString(keys[0]));
        }

        /// <summary>
        /// Returns -1 on invalid arguments or a missing, unreadable or malformed file, 0 otherwise;
        /// values is filled in place.
        /// </summary>
        public int GetDataFromFile(System.Collections.Generic.IList<string> keys, System.Collections.Generic.IDictionary<string, object> values, string fileName)
        {
            // keys is only checked here; the file alone decides which values are read.
            if (keys == null || keys.Count == 0)
            {
                return -1;
            }

            if (values == null)
            {
                return -1;
            }

            if (string.IsNullOrEmpty(fileName))
            {
                return -1;
            }

            try
            {
                XmlTextReader reader = null;
                try
                {
                    reader = new XmlTextReader(fileName);
                    // Clearing the resolver stops the reader from fetching any external DTD or
                    // entity the file refers to.
                    reader.XmlResolver = null;
                    GetValues(reader, values);
                }
                finally
                {
                    // The reader is closed even when GetValues throws; the outer catch then
                    // returns -1, but values keeps whatever entries were stored before the
                    // failure.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }

                // Derived entries are only added when at least one recognised element was stored.
                if (values.Count > 0)
                {
                    if (values.ContainsKey("LastTradeDate") && values.ContainsKey("LastTradeTime"))
                    {
                        if (values["LastTradeDate"] is System.DateTime)
                        {
                            // AddValue stores TimeSpan-typed columns as a DateTime on
                            // DateTime.MinValue's date, so only its time of day is used: a date at
                            // midnight plus 4:05PM gives 16:05 on that date.
                            if (values["LastTradeTime"] is DateTime)
                            {
                                values["LastTradeDateTime"] = ((DateTime)values["LastTradeDate"]).Add(((DateTime)values["LastTradeTime"]).TimeOfDay);
                            }
                            else if (values["LastTradeTime"] is TimeSpan)
                            {
                                // A value already held as a TimeSpan is added directly.
                                values["LastTradeDateTime"] = ((DateTime)values["LastTradeDate"]).Add((System.TimeSpan)(values["LastTradeTime"]));
                            }
                        }
                    }

                    // Names are matched with the comparer of values, not the case-insensitive one
                    // of ColumnSynonyms, and the original key stays next to its alias.
                    foreach (string name in ColumnSynonyms.Keys)
                    {
                        if (values.ContainsKey(name))
                        {
                            values[ColumnSynonyms[name]] = values[name];
                        }
                    }

                    // Conversions.ToString accepts any stored object; a null or empty result skips
                    // the derived date.
                    string value = values.ContainsKey("DividendPayDate") ? Microsoft.VisualBasic.CompilerServices.Conversions.ToString(values["DividendPayDate"]) : null;


                    if (!string.IsNullOrEmpty(value))
                    {
                        DateTime date = DateTime.MinValue;
                        // If parsing fails, no DividendPayDate2 entry is written.
                        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        {
                            // A pay date earlier than the current local time moves one year
                            // forward, e.g. a day two months ago becomes the same day ten months
                            // ahead; the shift happens once, so a date more than a year old stays
                            // in the past.
                            if (DateTime.Compare(date, Microsoft.VisualBasic.DateAndTime.Now) < 0)
                            {
                                date = date.AddYears(1);
                            }

                            values["DividendPayDate2"] = date;
                        }
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                // Only the exception types listed here map to -1; any other exception propagates
                // to the caller.
                return -1;
            }
            catch (DirectoryNotFoundException ex)
            {
                return -1;
            }
            catch (UriFormatException ex)
            {
                return -1;
            }
            catch (InvalidOperationException ex)
            {
                return -1;
            }
            catch (NotSupportedException ex)
            {
                return -1;
            }
            catch (XmlException ex)
            {
                return -1;
            }
            catch (IOException ex)
            {
                return -1;
            }
            catch (UnauthorizedAccessException ex)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Flattens the whole document: every element name becomes the current column, and later
        /// occurrences of a name overwrite earlier ones in values.
        /// </summary>
        private static void GetValues(System.Xml.XmlTextReader reader, System.Collections.Generic.IDictionary<string, object> values)
        {
            string colname = null;

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case System.Xml.XmlNodeType.Element:
                        // colname is not reset on end tags, so each Text node is credited to the
                        // most recently opened element.
                        colname = reader.Name;
                        if (reader.IsEmptyElement)
                        {
                            // An empty element such as <Bid/> has no Text node, so it is recorded
                            // here as having no value.
                            AddValue(values, colname, null);
                        }
                        break;
                    // Whitespace between tags arrives as Whitespace nodes rather than Text, and
                    // CDATA nodes are not handled, so neither reaches AddValue.
                    case System.Xml.XmlNodeType.Text:
                        AddValue(values, colname, reader.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Converts one raw string by its ColumnTypes entry and stores it under name; unknown names
        /// are ignored, and a value that fails to convert is stored as null, replacing any earlier
        /// value.
        /// </summary>
        private static void AddValue(System.Collections.Generic.IDictionary<string, object> values, string name, string value)
        {
            object newval = null;
            string type = null;

            try
            {
                if (ColumnTypes.TryGetValue(name, out type))
                {
                    if (value != null)
                    {
                        switch (type)
                        {
                            case "String":
                                newval = value;
                                break;
                            case "Integer":
                                // XmlConvert parsing is culture-invariant and rejects group
                                // separators, so "1,234" raises FormatException and a number
                                // beyond the Int32 range raises OverflowException, both ending as
                                // null.
                                newval = System.Xml.XmlConvert.ToInt32(value);
                                break;
                            case "Double":
                                newval = System.Xml.XmlConvert.ToDouble(value);
                                break;
                            case "Percent":
                                // The percent sign is stripped and the number scaled to a
                                // fraction: "1.25%" becomes 0.0125 and "-0.5%" becomes -0.005.
                                newval = System.Xml.XmlConvert.ToDouble(value.Replace("%", "")) / 100.0;
                                break;
                            case "DateTime":
                                // The M/d/yyyy format takes a one- or two-digit month and day with
                                // a four-digit year; any other shape raises FormatException.
                                newval = System.Xml.XmlConvert.ToDateTime(value, "M/d/yyyy");
                                break;
                            case "DateTimeSQL":
                                newval = System.Xml.XmlConvert.ToDateTime(value, "yyyy-MM-dd");
                                break;
                            case "TimeSpan":
                                // Only the time of day is kept, placed on DateTime.MinValue's
                                // date: "4:05PM" gives 16:05 with no meaningful date.
                                newval = System.DateTime.MinValue.Date.Add(System.Xml.XmlConvert.ToDateTime(value, "h:mmtt").TimeOfDay);
                                break;
                            default:
                                newval = value;
                                break;
                        }
                    }
                    else
                    {
                        // A missing value becomes an empty string for text columns and null for
                        // all others, e.g. an empty <Name/> stores "" but an empty <Bid/> stores
                        // null.
                        if (type == "String")
                        {
                            newval = string.Empty;
                        }
                        else
                        {
                            newval = null;
                        }
                    }

                    values[name] = newval;
                }
            }
            catch (NullReferenceException ex)
            {
                // Conversion failures leave the name present with a null value instead of dropping
                // it.
                values[name] = null;
            }
            catch (ArgumentNullException ex)
            {
                values[name] = null;
            }
            catch (FormatException ex)
            {
                values[name] = null;
            }
            catch (OverflowException ex)
            {
                values[name] = null;
            }
        }
    }
}
