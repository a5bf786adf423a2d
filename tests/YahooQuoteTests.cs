using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValnoRel.RightPairs.Tests
{
    /// <summary>
    /// Runs against the Yahoo Finance stand-in, reached through http_proxy.
    /// </summary>
    [Collection("Yahoo stand-in")]
    public class YahooQuoteTests
    {
        [Fact]
        public void GetTickerMergesEveryTypeAndMarketAndFollowsNextPages()
        {
            YahooQuote yahoo = new YahooQuote();
            List<string> found = new List<string>();
            List<string> pages = new List<string>();
            yahoo.GotTicker += (s, e) => found.Add(e.Ticker.Code);
            yahoo.QuoteSourceMessage += (s, e) => pages.Add(e.Message);

            TickerList all = yahoo.GetTicker("s");
            // Ordinal order puts digits before capitals and '^' after them, so the caret symbol
            // comes last.
            Assert.Equal(new[] { "005930.KS", "MSFT", "SPY", "^GSPC" }, all.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("S&P 500", all["^GSPC"].Name);
            // Codes may be raised more than once across the merged lookups, so only the distinct
            // set must match the keys.
            Assert.Equal(all.Keys.OrderBy(k => k), found.Distinct().OrderBy(k => k));

            pages.Clear();
            TickerList stocks = yahoo.GetTicker("a", YahooQuote.TickerType.Stocks, YahooQuote.MarketType.Worldwide);
            Assert.Equal(3, stocks.Count);
            Assert.Equal(3, pages.Count);
            // The second message is the follow-up page request, which shows next-page links are
            // followed.
            Assert.Contains("b=2", pages[1]);
            Assert.Equal(new[] { "AAPL", "MSFT" }, yahoo.GetTicker("a", YahooQuote.TickerType.Stocks, YahooQuote.MarketType.NorthAmerica).Keys.OrderBy(k => k));
        }

        [Fact]
        public void GetHistoricalDataReturnsTheRangeOverSeveralPagesOneQuoteADay()
        {
            YahooQuote yahoo = new YahooQuote();
            int events = 0, pages = 0;
            yahoo.GotQuote += (s, e) => events++;
            yahoo.QuoteSourceMessage += (s, e) => pages++;
            HistoricalData data = yahoo.GetHistoricalData(new Ticker("MSFT", "Microsoft"), new DateTime(2026, 6, 1), new DateTime(2026, 9, 30));
            Assert.Equal(2, pages);
            // Events equal the count despite the duplicated day, so the dropped duplicate raises
            // no GotQuote.
            Assert.Equal(88, data.Count);
            Assert.Equal(88, events);
            // Keys run in ascending date order and both range ends are included.
            Assert.Equal(new DateTime(2026, 6, 1), data.Keys.First());
            Assert.Equal(new DateTime(2026, 9, 30), data.Keys.Last());
            // 1 Sep is listed twice; the first row listed is kept.
            HistoricalQuote q = data[new DateTime(2026, 9, 1)];
            Assert.Equal(461.03, q.AdjClose);
            Assert.Equal(452.37, q.Open);
            Assert.Equal(3494821, q.Volume);
            // Prices are read the same under a culture that writes 461,03.
            Stand.InCulture("de-DE", () => q = yahoo.GetHistoricalData(new Ticker("MSFT", ""), q.Time, q.Time)[q.Time]);
            Assert.Equal(461.03, q.AdjClose);

            // A range with no quotes is asked for three times.
            pages = 0;
            Assert.Empty(yahoo.GetHistoricalData(new Ticker("NONE", ""), new DateTime(2026, 6, 1), new DateTime(2026, 6, 30)));
            // Each attempt raises one message, so three messages mean three requests for the empty
            // range.
            Assert.Equal(3, pages);
        }
    }
}
