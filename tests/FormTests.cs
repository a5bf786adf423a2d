/*
 * Drives FrmMain, FrmAddPairs and FrmYahooQuote through their named controls, each test on a main
 * window built from a temporary project file. Helpers find controls, answer message boxes from a
 * timer, click buttons when a status text appears, and pump messages until a condition holds or 60
 * seconds pass. The quote tests compare stored values with what YahooQuote returns for the same
 * ranges.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValnoRel.RightPairs.Tests
{
    /// <summary>
    /// The screens driven through their own controls under Xvfb, on a main window of their own.
    /// </summary>
    [Collection("Yahoo stand-in")]
    public class FormTests
    {
        static FrmMain Main(string name)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Stand.ProjectXml(name));
            // Show raises Load, which starts the worker threads and the first status refresh.
            FrmMain main = new FrmMain(file);
            main.Show();
            return main;
        }

        static T Find<T>(Form form, string name) where T : Control
        {
            // Searches all nested controls and takes the first match by name.
            return (T)form.Controls.Find(name, true)[0];
        }

        static string Status(Form form)
        {
            // Each screen has its own statusStrip1 with a label named status, so this reads
            // whichever form is given.
            return Find<StatusStrip>(form, "statusStrip1").Items["status"].Text;
        }

        /// <summary>
        /// Clicks the button, answering each message box it shows; returns how many were shown.
        /// </summary>
        static int Click(Button button, DialogResult answer)
        {
            // PerformClick blocks while a modal message box runs its own loop; the timer keeps
            // ticking in that loop and closes each visible box by setting DialogResult.
            int shown = 0;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                // Copied to a list because closing a form changes OpenForms while it is being
                // read.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name == "MessageBoxForm" && f.Visible)
                    {
                        shown++;
                        f.DialogResult = answer;
                    }
            };
            timer.Start();
            button.PerformClick();
            timer.Dispose();
            return shown;
        }

        /// <summary>
        /// Clicks the buttons once the status first shows the text, as a user's clicks are taken
        /// while the status is shown.
        /// </summary>
        static void ClickWhenStatus(Form form, string text, params Button[] buttons)
        {
            ToolStripItem label = Find<StatusStrip>(form, "statusStrip1").Items["status"];
            // Declared first so the handler can unsubscribe itself; only the first matching text
            // triggers the clicks.
            EventHandler click = null;
            click = (s, e) =>
            {
                if (!label.Text.Contains(text)) return;
                label.TextChanged -= click;
                foreach (Button button in buttons) button.PerformClick();
            };
            label.TextChanged += click;
        }

        static void WaitFor(Func<bool> done)
        {
            // DoEvents lets status updates queued by BeginInvoke from worker threads take effect;
            // the final assert fails once 60 seconds pass.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        [Fact]
        public void AddPairsListsByPatternAndMakesOneAndAllAndCrossPairs()
        {
            FrmMain main = Main("addpairs");
            foreach (string code in new[] { "AAA", "AAB", "XAC", "BBB" }) main.agent.AddInst(code, code + " Inc.");
            main.agent.RefreshInsts();
            FrmAddPairs form = new FrmAddPairs(main);
            form.MdiParent = main;
            form.Show();
            TextBox text = Find<TextBox>(form, "txtInst");
            Button add = Find<Button>(form, "btnAdd");
            DataTable list = ((DataSet)Find<DataGridView>(form, "dgInst").DataSource).Tables[0];

            // Going from "x" back to empty text raises TextChanged, which leaves Add disabled.
            text.Text = "x";
            text.Text = "";
            Assert.False(add.Enabled);
            // "^a" lists AAA and AAB but not XAC, so the match is anchored and ignores case. The
            // text clears after a successful add.
            text.Text = "^a";
            add.PerformClick();
            Assert.Equal(new[] { "AAA", "AAB" }, list.Rows.Cast<DataRow>().Select(r => (string)r["instcode"]).OrderBy(c => c));
            Assert.Equal("", text.Text);
            // "(" is not a valid pattern; the error shows in the status, and the list keeps its 2
            // rows.
            text.Text = "(";
            add.PerformClick();
            Assert.StartsWith("Add inst error: ", Status(form));
            Assert.Equal(2, list.Rows.Count);

            text.Text = "BBB";
            // One confirmation answered Yes pairs BBB with the 2 listed codes.
            Assert.Equal(1, Click(Find<Button>(form, "btnOneAndAll"), DialogResult.Yes));
            Assert.Equal(2, (int)Stand.Scalar(main.agent, "select count(*) from pairs where inst2='BBB'"));

            Button cross = Find<Button>(form, "btnCreatePairs");
            // Answered No, nothing is made and the list stays. Answered Yes, the listed AAA and
            // AAB become one more pair, which makes 3, and the list clears.
            Assert.Equal(1, Click(cross, DialogResult.No));
            Assert.Equal(2, list.Rows.Count);
            Assert.Equal(1, Click(cross, DialogResult.Yes));
            Assert.Equal(3, (int)Stand.Scalar(main.agent, "select count(*) from pairs"));
            Assert.Equal(0, list.Rows.Count);
            // The pair message shows up in the main window's status.
            WaitFor(() => Status(main) == "Pair added.");
            main.Dispose();
        }

        [Fact]
        public void YahooQuoteUpdatesManuallyAndAutomatically()
        {
            FrmMain main = Main("yahoo");
            RPAgent agent = main.agent;
            DateTime last = new DateTime(2026, 10, 1);
            foreach (string code in new[] { "AAPL", "MSFT", "SPY" }) agent.AddInst(code, code);
            agent.RefreshInsts();
            FrmYahooQuote form = new FrmYahooQuote(main);
            form.Show();
            Find<DateTimePicker>(form, "dtpStart").Value = last.AddDays(-7);
            Find<DateTimePicker>(form, "dtpEnd").Value = last;
            Button update = Find<Button>(form, "btnUpdate");
            // With no ticker, and then with the unknown ticker NONE, each update shows one message
            // box.
            Assert.Equal(1, Click(update, DialogResult.OK));
            Find<TextBox>(form, "txtTicker").Text = "NONE";
            Assert.Equal(1, Click(update, DialogResult.OK));

            // Manual update stores the adjusted closes of the range, replacing what was there.
            agent.AddQuote("SPY", last.AddDays(-1), 1);
            Find<TextBox>(form, "txtTicker").Text = "SPY";
            // A known ticker shows no box; the download runs in the background until the status
            // reports completion.
            Assert.Equal(0, Click(update, DialogResult.OK));
            WaitFor(() => Status(form) == "GetQuote completed.");
            YahooQuote yahoo = new YahooQuote();
            HistoricalData spy = yahoo.GetHistoricalData(new Ticker("SPY", ""), last.AddDays(-7), last);
            // The quote of 1 stored earlier inside the range has been replaced by the downloaded
            // adjusted closes.
            Assert.Equal(spy.Values.Select(q => q.AdjClose), agent.GetDataSeries("SPY").Values);

            // MSFT's stored adjusted close no longer matches, so its whole window is fetched again.
            agent.AddQuote("MSFT", last, 1);
            agent.AddQuote("MSFT", last.AddDays(-1), 1);
            Button now = Find<Button>(form, "btnAutoUpdateNow");
            now.PerformClick();
            // The button reads "&Stop" while the auto update runs and goes back afterwards.
            Assert.Equal("&Stop", now.Text);
            WaitFor(() => Status(form) == "GetQuote completed." && now.Text == "&Auto Update Now");
            // Auto update fetches from today minus 1.5 × noOfData days; SPY keeps the range stored
            // before, so its series starts at that earlier start.
            DateTime start = DateTime.Today.AddDays(-agent.config.preference.noOfData * 1.5);
            Assert.Equal(yahoo.GetHistoricalData(new Ticker("AAPL", ""), start, DateTime.Today).Values.Select(q => q.AdjClose), agent.GetDataSeries("AAPL").Values);
            Assert.Equal(yahoo.GetHistoricalData(new Ticker("MSFT", ""), start, DateTime.Today).Values.Select(q => q.AdjClose), agent.GetDataSeries("MSFT").Values);
            Assert.Equal(yahoo.GetHistoricalData(new Ticker("SPY", ""), last.AddDays(-7), DateTime.Today).Values.Select(q => q.AdjClose), agent.GetDataSeries("SPY").Values);
            main.Dispose();
        }

        [Fact]
        public void AutoUpdateStopsWhenStoppedStartsAgainAndReportsADownloadError()
        {
            FrmMain main = Main("autostop");
            RPAgent agent = main.agent;
            foreach (string code in new[] { "AAPL", "MSFT", "SPY" }) agent.AddInst(code, code);
            agent.RefreshInsts();
            FrmYahooQuote form = new FrmYahooQuote(main);
            form.Show();
            Button now = Find<Button>(form, "btnAutoUpdateNow");
            Button update = Find<Button>(form, "btnUpdate");
            Find<TextBox>(form, "txtTicker").Text = "MSFT";

            // Stop clicked while the ticker list is prepared: nothing is fetched but the manual update after it.
            ClickWhenStatus(form, "Preparing ticker list...", now);
            now.PerformClick();
            Assert.Equal("&Auto Update Now", now.Text);
            update.PerformClick();
            WaitFor(() => Status(form) == "GetQuote completed.");
            // AAPL got nothing, because the run stopped before any download.
            Assert.Empty(agent.GetDataSeries("AAPL"));

            // Stop and start clicked while AAPL downloads, before that run has ended: the update
            // still reaches SPY.
            ClickWhenStatus(form, "Getting AAPL", now, now);
            // The two clicks stop the run and then start it again while AAPL downloads.
            now.PerformClick();
            WaitFor(() => Status(form) == "GetQuote completed." && now.Text == "&Auto Update Now");
            DateTime start = DateTime.Today.AddDays(-agent.config.preference.noOfData * 1.5);
            Assert.Equal(new YahooQuote().GetHistoricalData(new Ticker("SPY", ""), start, DateTime.Today).Values.Select(q => q.AdjClose), agent.GetDataSeries("SPY").Values);

            // Yahoo out of reach: the error is shown.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // The default proxy points at a closed local port, so requests fail; it is restored in
            // finally so later tests reach the network.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                update.PerformClick();
                WaitFor(() => Status(form).StartsWith("GetQuote error: "));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            main.Dispose();
        }

        [Fact]
        public void ScheduledAutoUpdateRunsAtTheHourAndEveryIntervalAndKeepsItsSettings()
        {
            FrmMain main = Main("schedule");
            FrmYahooQuote form = new FrmYahooQuote(main);
            form.Show();
            DateTime day = new DateTime(2026, 12, 14);
            // With auto update unchecked, no time triggers a run.
            Assert.False(form.RunSchedule(day.AddHours(10)));

            Find<CheckBox>(form, "chkAutoUpdate").Checked = true;
            Find<NumericUpDown>(form, "numHour").Value = 10;
            Find<NumericUpDown>(form, "numInterval").Value = 3;
            Find<CheckBox>(form, "chkAdjClose").Checked = false;
            KeyValueConfigurationCollection settings = main.config.AppSettings.Settings;
            // Each control change is written into the app settings at once, stored as text.
            Assert.Equal(new[] { "True", "10", "3", "False" },
                new[] { "isAutoUpdate", "autoUpdateHour", "autoUpdateInterval", "isCheckAdjClose" }.Select(k => settings[k].Value));

            // The run is at hour 10 and then every 3 hours: 9.9 is too early, 10.1 runs, 10.9 has
            // already run, 12 is off the interval, 13 runs, and the next day's 10 runs again.
            Assert.False(form.RunSchedule(day.AddHours(9.9)));
            Assert.True(form.RunSchedule(day.AddHours(10.1)));
            Assert.False(form.RunSchedule(day.AddHours(10.9)));
            Assert.False(form.RunSchedule(day.AddHours(12)));
            Assert.True(form.RunSchedule(day.AddHours(13)));
            Assert.True(form.RunSchedule(day.AddDays(1).AddHours(10)));
            Find<NumericUpDown>(form, "numInterval").Value = 0;
            // With an interval of 0, only the hour run happens, so 13 the next day does not run.
            Assert.False(form.RunSchedule(day.AddDays(1).AddHours(13)));
            // Waits for the runs started above to finish before the window is disposed.
            WaitFor(() => Status(form) == "GetQuote completed.");
            main.Dispose();
        }
    }
}
