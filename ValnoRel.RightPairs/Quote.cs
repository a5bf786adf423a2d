/*
 * Scrapes a finance website's HTML pages for ticker lookups and daily historical prices, turning
 * regex matches into Ticker and HistoricalQuote objects. QuoteSourceBase holds three events and
 * the protected helpers that raise them. YahooQuote downloads each page with WebClient, raises a
 * message before every download, and raises GotTicker or GotQuote for each new item as it collects
 * them. Both fetches follow the page's Next link until none is found, so one call can make many
 * requests in sequence. Results come back as a TickerList keyed by code or as a HistoricalData
 * keyed and sorted by date.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Net;
using System.Globalization;

namespace ValnoRel.RightPairs
{
    public class RPDBStatus
    {
        public DateTime time;
        public int jobsDoing;
        public int jobsWaiting;
        public string valueName;
    }

    /// <summary>
    /// Pairs an instrument with one dated value; InstDateValueCollection keys such records by
    /// string.
    /// </summary>
    public class InstDateValue
    {
        public Inst inst;
        public DateTime date;
        public double value;
    }

    public class InstDateValueCollection : Dictionary<string, InstDateValue>
    {

    }

    public class TickerList : Dictionary<string, Ticker>
    {
        /// <summary>
        /// Merges another list into this one. A code already present keeps its existing Ticker, so
        /// the first source wins; Dictionary.Add would throw on the duplicate instead.
        /// </summary>
        public void Add(TickerList tc)
        {
            foreach (Ticker t in tc.Values)
            {
                if (!ContainsKey(t.Code)) Add(t.Code, t);
            }

        }
    }

    public class Ticker
    {
        public string Code;
        public string Name;

        public Ticker(string code, string name)
        {
            Code = code;
            Name = name;
        }
    }

    /// <summary>
    /// Holds one day's prices as parsed from a historical-price row. GetHistoricalData fills every
    /// field except OpenInterest, which stays 0.
    /// </summary>
    public class HistoricalQuote
    {
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;
        public double OpenInterest;
        public double AdjClose;

    }

    /// <summary>
    /// Keyed by quote date, so enumeration runs oldest to newest whatever order the pages arrive
    /// in, with one quote per date.
    /// </summary>
    public class HistoricalData : SortedDictionary<DateTime, HistoricalQuote>
    {
    }

    public class GotTickerEventArgs : EventArgs
    {
        public Ticker Ticker;
        public GotTickerEventArgs(Ticker TickerData)
        {
            Ticker = TickerData;
        }
    }

    public class GotQuoteEventArgs : EventArgs
    {
        public HistoricalQuote quote;
        public Ticker ticker;
        public GotQuoteEventArgs(Ticker tickerData, HistoricalQuote quoteData)
        {
            ticker = tickerData;
            quote = quoteData;
        }
    }

    public class QuoteSourceMessageEventArgs : EventArgs
    {
        public string Message;

        public QuoteSourceMessageEventArgs(string msg)
        {
            Message = msg;
        }

    }

    /// <summary>
    /// Base for quote sources: subclasses implement the two fetch methods and report progress
    /// through the protected raise helpers. Each helper builds its event args and invokes the event
    /// synchronously on the caller's thread, and only when at least one handler is attached.
    /// </summary>
    public abstract class QuoteSourceBase
    {
        public delegate void QuoteSourceMessageEventHandler(object sender, QuoteSourceMessageEventArgs e);
        public event QuoteSourceMessageEventHandler QuoteSourceMessage;

        public delegate void GotTickerEventHandler(object sender, GotTickerEventArgs e);
        public event GotTickerEventHandler GotTicker;

        public delegate void GotQuoteEventHandler(object sender, GotQuoteEventArgs e);
        public event GotQuoteEventHandler GotQuote;

        protected void MessageEvent(object sender, string msg)
        {
            QuoteSourceMessageEventArgs e = new QuoteSourceMessageEventArgs(msg);
            if (QuoteSourceMessage != null) QuoteSourceMessage(sender, e);
        }

        protected void GotTickerEvent(object sender, Ticker Ticker)
        {
            GotTickerEventArgs e = new GotTickerEventArgs(Ticker);
            if (GotTicker != null) GotTicker(sender, e);
        }

        protected void GotQuoteEvent(object sender, Ticker ticker, HistoricalQuote quote)
        {
            GotQuoteEventArgs e = new GotQuoteEventArgs(ticker, quote);
            if (GotQuote != null) GotQuote(sender, e);
        }

        /// <summary>
        /// Returns the tickers matching the given search text, keyed by code.
        /// </summary>
        public abstract TickerList GetTicker(string name);

        public abstract HistoricalData GetHistoricalData(Ticker ticker, DateTime startDate, DateTime endDate);
    }

    public class YahooQuote : QuoteSourceBase
    {
        /// <summary>
        /// Captures a lookup result row by skipping fixed numbers of tags to reach the code, name,
        /// market and industry cells; only code and name are read. A code cell containing an
        /// apostrophe does not match.
        /// </summary>
        private Regex reTicker = new Regex(@"<tr([^>]*>){3}(?<code>[^<']+)([^>]*>){3}(?<name>[^<]*)([^>]*>){2}(?<market>[^<]*)([^>]*>){2}(?<industry>[^<]*)([^>]*>){5}</tr>");
        /// <summary>
        /// Takes the href that directly precedes one whitespace character and the word Next; the
        /// price-page pattern below makes that whitespace optional.
        /// </summary>
        private Regex reTickerNext = new Regex(@"href=\""(?<url>[^""]*)\"">\sNext");

        /// <summary>
        /// Matches one price row whose first cell starts with a digit, followed by the open, high,
        /// low, close, volume and adjusted-close cells; rows whose first cell starts otherwise are
        /// not matched.
        /// </summary>
        private Regex reQuote = new Regex(@"<tr><td class=\""yfnc_tabledata1[^>]*>(?<date>\d[^<]*)([^>]*>){2}(?<open>[^<]*)([^>]*>){2}(?<high>[^<]*)([^>]*>){2}(?<low>[^<]*)([^>]*>){2}(?<close>[^<]*)([^>]*>){2}(?<volume>[^<]*)([^>]*>){2}(?<adjclose>[^<]*)</td></tr>");

        private Regex reQuoteNext = new Regex(@"href=\""(?<url>[^""]*)\"">\s?Next");

        /// <summary>
        /// Collects daily quotes between the two dates by paging through the result pages. Up to
        /// three full passes are made while no row has matched at all. A retry starts from the last
        /// URI requested, which is the first page unless a Next link was followed.
        /// </summary>
        public override HistoricalData GetHistoricalData(Ticker ticker, DateTime startDate, DateTime endDate)
        {
            CultureInfo cul = new CultureInfo("en-us");

            HistoricalData ret = new HistoricalData();

            // Months go into the query zero-based while days and years are sent as they are: a
            // start of 5 March 2010 gives a=02, b=05, c=2010.
            int mm1 = startDate.Month - 1;
            int mm2 = endDate.Month - 1;
            int attempts = 3;
            // Counts matched rows across every page of all passes; it stays 0 only if nothing
            // matched, and that is what triggers another pass.
            int noOfQuotes = 0;
            Uri uri = new Uri(String.Concat("http://finance.yahoo.com/q/hp?s=", ticker.Code, "&a=", mm1.ToString("00"), "&b=", startDate.Day.ToString("00"), "&c=", startDate.Year.ToString("0000"), "&d=", mm2.ToString("00"), "&e=", endDate.Day.ToString("00"), "&f=", endDate.Year.ToString("0000"), "&g=d"));
            bool stop = false;

            while (attempts-- > 0 && noOfQuotes == 0)
            {
                // A fresh WebClient is created for each pass and disposed once that pass's paging
                // ends.
                WebClient c = new WebClient();
                stop = false;
                while (!stop)
                {
                    MessageEvent(this, "Getting " + uri.AbsoluteUri);
                    string s = c.DownloadString(uri);

                    // Numbers and dates are parsed in en-US, whatever the current culture.
                    foreach (Match q in reQuote.Matches(s))
                    {
                        HistoricalQuote quote = new HistoricalQuote();
                        quote.Time = DateTime.Parse(q.Groups["date"].Value, cul);
                        quote.Open = Double.Parse(q.Groups["open"].Value, cul);
                        quote.High = Double.Parse(q.Groups["high"].Value, cul);
                        quote.Low = Double.Parse(q.Groups["low"].Value, cul);
                        quote.Close = Double.Parse(q.Groups["close"].Value, cul);
                        quote.Volume = Double.Parse(q.Groups["volume"].Value, cul);
                        quote.AdjClose = Double.Parse(q.Groups["adjclose"].Value, cul);

                        // A later row with an already seen date is dropped and raises no GotQuote,
                        // but it still counts toward noOfQuotes.
                        if (!ret.ContainsKey(quote.Time))
                        {
                            ret.Add(quote.Time, quote);
                            GotQuoteEvent(this, ticker, quote);
                        }
                        noOfQuotes++;
                    }


                    // With no Next link the match fails and its url group is empty, which ends
                    // paging. Otherwise the href, with &amp; turned back into &, is resolved
                    // against the current page's URI.
                    Match mn = reQuoteNext.Match(s);
                    if (mn == null) stop = true;
                    else if (mn.Groups["url"].Value.Length > 0) uri = new Uri(uri, mn.Groups["url"].Value.Replace("&amp;", "&"));
                    else stop = true;
                }
                c.Dispose();
            }
            return ret;
        }

        /// <summary>
        /// Asset classes for the lookup. All is never sent to the site; it is expanded into one
        /// lookup per other value.
        /// </summary>
        public enum TickerType
        {
            All,
            Stocks,
            ETFs,
            Indices,
            MutualFunds,
            Futures
        }

        /// <summary>
        /// Market scope. All likewise expands into a NorthAmerica lookup and a Worldwide lookup.
        /// </summary>
        public enum MarketType
        {
            All,
            NorthAmerica,
            Worldwide
        }

        /// <summary>
        /// Looks up tickers matching the search text. Either All value makes the method call itself
        /// once per concrete value, type first, and merge the results with TickerList.Add: All and
        /// All gives 5 types times 2 markets, 10 page sequences. Each leaf call has its own list,
        /// so GotTicker can fire more than once for a code that several leaves find, though the
        /// merged list holds it once.
        /// </summary>
        public TickerList GetTicker(string name, TickerType type, MarketType market)
        {
            TickerList ret = new TickerList();

            if (type == TickerType.All)
            {
                foreach (TickerType t in Enum.GetValues(typeof(TickerType)))
                {
                    if (t != TickerType.All) ret.Add(GetTicker(name, t, market));
                }

            }
            else if (market == MarketType.All)
            {
                foreach (MarketType m in Enum.GetValues(typeof(MarketType)))
                {
                    if (m != MarketType.All) ret.Add(GetTicker(name, type, m));
                }
            }
            else
            {
                // Both type and market are concrete here, because either All value was expanded
                // above; each maps to a short query code.
                String t="", m="";
                switch (type)
                {
                    case TickerType.ETFs:
                        t = "E";
                        break;
                    case TickerType.Futures:
                        t = "F";
                        break;
                    case TickerType.Indices:
                        t = "I";
                        break;
                    case TickerType.MutualFunds:
                        t = "M";
                        break;
                    case TickerType.Stocks:
                        t = "S";
                        break;
                    default:
                        break;
                }
                switch (market)
                {
                    case MarketType.NorthAmerica:
                        m = "US";
                        break;
                    case MarketType.Worldwide:
                        m = "ALL";
                        break;
                    default:
                        break;
                }

                // The search text is URL-encoded; the type and market codes are inserted as they
                // are.
                Uri uri = new Uri("http://finance.yahoo.com/lookup?s=" + HttpUtility.UrlEncode(name) + "&t=" + t + "&m=" + m);
                bool stop = false;
                WebClient c = new WebClient();

                while (!stop)
                {
                    MessageEvent(this, "Getting " + uri.AbsoluteUri);
                    string s = c.DownloadString(uri);

                    foreach (Match m0 in reTicker.Matches(s))
                    {
                        // Cell text is HTML-decoded, so an entity such as &amp; in a name becomes
                        // &.
                        String Code = HttpUtility.HtmlDecode(m0.Groups["code"].Value);
                        String Name = HttpUtility.HtmlDecode(m0.Groups["name"].Value);
                        Ticker t0 = new Ticker(Code, Name);
                        if (!ret.ContainsKey(t0.Code))
                        {
                            ret.Add(t0.Code, t0);
                            GotTickerEvent(this, t0);
                        }

                    }

                    Match mn = reTickerNext.Match(s);
                    if (mn == null) stop = true;
                    else if (mn.Groups["url"].Value.Length > 0) uri = new Uri(uri, mn.Groups["url"].Value.Replace("&amp;", "&"));
                    else stop = true;

                }
                c.Dispose();
            }
            // Raised by every call, nested ones included, so an All/All lookup reports finished 16
            // times: once per each of the 10 leaves, once per each of the 5 types and once at the
            // top.
            MessageEvent(this, "GetTicker finished");

            return ret;
        }

        /// <summary>
        /// Searches every type in every market.
        /// </summary>
        public override TickerList GetTicker(string name)
        {
            return GetTicker(name, TickerType.All, MarketType.All);
        }

    }
}
