/*
 * Fetches daily historical quotes for a queue of tickers and stores them through the parent form's
 * agent. The queue holds either one ticker and date range entered by hand or every instrument the
 * database knows. Requests go into a shared work list that a background worker drains one ticker
 * at a time. Meanwhile the UI thread adds to the list, clears it on cancel, or restarts the worker
 * when items arrive late. A one-minute timer drives the daily schedule, the options are read from
 * and written back to the parent's app settings, and status text from either thread reaches the
 * label through the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;

namespace ValnoRel.RightPairs
{
    public class FrmYahooQuote : Form
    {
        private IContainer components = null;

        private CheckBox chkAdjClose;
        private Label label3;
        private Label label4;
        private Label label5;
        private Button btnAutoUpdateNow;
        private Label label6;
        private NumericUpDown numHour;
        private NumericUpDown numInterval;
        private CheckBox chkAutoUpdate;
        private GroupBox groupBox1;
        private Button btnUpdate;
        private TextBox txtTicker;
        private DateTimePicker dtpEnd;
        private DateTimePicker dtpStart;
        private Label label2;
        private Label label1;
        private Button btnClose;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel status;
        private GroupBox groupBox2;
        private FrmMain parent;

        /// <summary>
        /// Disposing components also disposes the schedule timer created in the constructor, which
        /// stops its ticks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.chkAdjClose = new CheckBox();
            this.label3 = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.btnAutoUpdateNow = new Button();
            this.label6 = new Label();
            this.numHour = new NumericUpDown();
            this.numInterval = new NumericUpDown();
            this.chkAutoUpdate = new CheckBox();
            this.groupBox1 = new GroupBox();
            this.btnUpdate = new Button();
            this.txtTicker = new TextBox();
            this.dtpEnd = new DateTimePicker();
            this.dtpStart = new DateTimePicker();
            this.label2 = new Label();
            this.label1 = new Label();
            this.btnClose = new Button();
            this.statusStrip1 = new StatusStrip();
            this.status = new ToolStripStatusLabel();
            this.groupBox2 = new GroupBox();
            ((ISupportInitialize)(this.numHour)).BeginInit();
            ((ISupportInitialize)(this.numInterval)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // chkAdjClose
            // 
            this.chkAdjClose.AutoSize = true;
            this.chkAdjClose.Location = new Point(12, 12);
            this.chkAdjClose.Name = "chkAdjClose";
            this.chkAdjClose.Size = new Size(127, 16);
            this.chkAdjClose.TabIndex = 5;
            this.chkAdjClose.Text = "Check Adjusted Close";
            this.chkAdjClose.UseVisualStyleBackColor = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(40, 49);
            this.label3.Name = "label3";
            this.label3.Size = new Size(75, 12);
            this.label3.TabIndex = 1;
            this.label3.Text = "Auto Update at";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(175, 49);
            this.label4.Name = "label4";
            this.label4.Size = new Size(38, 12);
            this.label4.TabIndex = 1;
            this.label4.Text = "o'clock";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(129, 83);
            this.label5.Name = "label5";
            this.label5.Size = new Size(31, 12);
            this.label5.TabIndex = 1;
            this.label5.Text = "hours";
            // 
            // btnAutoUpdateNow
            // 
            this.btnAutoUpdateNow.Location = new Point(200, 74);
            this.btnAutoUpdateNow.Name = "btnAutoUpdateNow";
            this.btnAutoUpdateNow.Size = new Size(112, 23);
            this.btnAutoUpdateNow.TabIndex = 4;
            this.btnAutoUpdateNow.Text = "&Auto Update Now";
            this.btnAutoUpdateNow.UseVisualStyleBackColor = true;
            this.btnAutoUpdateNow.Click += new EventHandler(this.btnAutoUpdateNow_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(39, 83);
            this.label6.Name = "label6";
            this.label6.Size = new Size(33, 12);
            this.label6.TabIndex = 1;
            this.label6.Text = "Every";
            // 
            // numHour
            // 
            this.numHour.Location = new Point(121, 47);
            this.numHour.Maximum = new decimal(new int[] { 23, 0, 0, 0 });
            this.numHour.Name = "numHour";
            this.numHour.Size = new Size(48, 22);
            this.numHour.TabIndex = 6;
            // 
            // numInterval
            // 
            this.numInterval.Location = new Point(75, 81);
            this.numInterval.Maximum = new decimal(new int[] { 23, 0, 0, 0 });
            this.numInterval.Name = "numInterval";
            this.numInterval.Size = new Size(48, 22);
            this.numInterval.TabIndex = 6;
            // 
            // chkAutoUpdate
            // 
            this.chkAutoUpdate.AutoSize = true;
            this.chkAutoUpdate.Location = new Point(18, 21);
            this.chkAutoUpdate.Name = "chkAutoUpdate";
            this.chkAutoUpdate.Size = new Size(108, 16);
            this.chkAutoUpdate.TabIndex = 7;
            this.chkAutoUpdate.Text = "Automatic Update";
            this.chkAutoUpdate.UseVisualStyleBackColor = true;
            this.chkAutoUpdate.CheckedChanged += new EventHandler(this.chkAutoUpdate_CheckedChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnUpdate);
            this.groupBox1.Controls.Add(this.txtTicker);
            this.groupBox1.Controls.Add(this.dtpEnd);
            this.groupBox1.Controls.Add(this.dtpStart);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(12, 170);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(362, 136);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Manual Update";
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new Point(203, 98);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new Size(109, 23);
            this.btnUpdate.TabIndex = 11;
            this.btnUpdate.Text = "&Manual Update";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new EventHandler(this.btnUpdate_Click);
            // 
            // txtTicker
            // 
            this.txtTicker.Location = new Point(82, 32);
            this.txtTicker.Name = "txtTicker";
            this.txtTicker.Size = new Size(100, 22);
            this.txtTicker.TabIndex = 9;
            // 
            // dtpEnd
            // 
            this.dtpEnd.Location = new Point(200, 60);
            this.dtpEnd.Name = "dtpEnd";
            this.dtpEnd.Size = new Size(112, 22);
            this.dtpEnd.TabIndex = 8;
            // 
            // dtpStart
            // 
            this.dtpStart.Location = new Point(82, 60);
            this.dtpStart.Name = "dtpStart";
            this.dtpStart.Size = new Size(112, 22);
            this.dtpStart.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(42, 65);
            this.label2.Name = "label2";
            this.label2.Size = new Size(35, 12);
            this.label2.TabIndex = 5;
            this.label2.Text = "Range";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(41, 35);
            this.label1.Name = "label1";
            this.label1.Size = new Size(35, 12);
            this.label1.TabIndex = 6;
            this.label1.Text = "Ticker";
            // 
            // btnClose
            // 
            this.btnClose.Location = new Point(249, 322);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 11;
            this.btnClose.Text = "&Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] { this.status });
            this.statusStrip1.Location = new Point(0, 359);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(386, 22);
            this.statusStrip1.TabIndex = 12;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // status
            // 
            this.status.Name = "status";
            this.status.Size = new Size(371, 17);
            this.status.Spring = true;
            this.status.Text = "Ok";
            this.status.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.chkAutoUpdate);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.numHour);
            this.groupBox2.Controls.Add(this.numInterval);
            this.groupBox2.Controls.Add(this.btnAutoUpdateNow);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Location = new Point(12, 44);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(362, 120);
            this.groupBox2.TabIndex = 13;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Scheduled Auto Update";
            // 
            // FrmYahooQuote
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(386, 381);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.chkAdjClose);
            this.Name = "FrmYahooQuote";
            this.Text = "FrmYahooQuote";
            this.Load += new EventHandler(this.FrmYahooQuote_Load);
            ((ISupportInitialize)(this.numHour)).EndInit();
            ((ISupportInitialize)(this.numInterval)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Running count of stored quotes, summed from AddQuote's results over the life of the
        /// form; nothing resets it between runs.
        /// </summary>
        private int totalQuotes = 0;
        private YahooQuote yahoo = new YahooQuote();
        /// <summary>
        /// The worker reads the head and removes it only after the fetch, so Count still includes
        /// the ticker in progress. Each read of the head and each add, remove or clear locks on the
        /// list itself.
        /// </summary>
        private List<GetHDataArgs> workList = new List<GetHDataArgs>();
        private class GetHDataArgs
        {
            public Ticker ticker;
            public DateTime start;
            public DateTime end;
            public Double startValue;

            public GetHDataArgs(Ticker tickerData, DateTime startDate,
                DateTime endDate)
            {
                ticker = tickerData;
                start = startDate;
                end = endDate;
            }
        }

        /// <summary>
        /// Written by the worker thread and by AutoUpdate, and read when the status text is built.
        /// </summary>
        private string currentTicker = "";
        private BackgroundWorker worker = new BackgroundWorker();

        /// <summary>
        /// isAutoUpdating follows the Auto Update Now / Stop toggle; isCancelled is set by
        /// CancelWork and polled by AutoUpdate's loop.
        /// </summary>
        private bool isAutoUpdating = false;
        private bool isCancelled = false;

        public FrmYahooQuote(FrmMain parentForm)
        {
            parent = parentForm;
            MdiParent = parentForm;
            InitializeComponent();
            RefreshControls();

            yahoo.GotQuote += new QuoteSourceBase.GotQuoteEventHandler(yahoo_GotQuote);

            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.WorkerSupportsCancellation = true;

            // The container is created after InitializeComponent and owns the timer, so Dispose
            // releases it. This is the Windows Forms timer, so Tick runs on the UI thread and
            // RunSchedule can read the controls directly.
            components = new Container();
            Timer scheduleTimer = new Timer(components);
            scheduleTimer.Interval = 60000;
            scheduleTimer.Tick += new EventHandler(scheduleTimer_Tick);
            scheduleTimer.Start();
        }

        /// <summary>
        /// Start of the hour in which the schedule last fired; MinValue means it has not fired yet.
        /// </summary>
        private DateTime lastScheduledRun = DateTime.MinValue;

        private void scheduleTimer_Tick(object sender, EventArgs e)
        {
            RunSchedule(DateTime.Now);
        }

        /// <summary>
        /// With Automatic Update ticked, starts AutoUpdate at the hour set and, when the interval
        /// is not 0, every interval hours after it that day; at most once in an hour.
        /// </summary>
        public bool RunSchedule(DateTime now)
        {
            int hour = (int)numHour.Value;
            int interval = (int)numInterval.Value;
            // Truncates now to its hour, e.g. 14:37 becomes 14:00, so the sixty ticks within one
            // hour compare equal to lastScheduledRun and fire once.
            DateTime thisHour = now.Date.AddHours(now.Hour);
            if (!chkAutoUpdate.Checked || thisHour == lastScheduledRun || now.Hour < hour)
                return false;
            // With hour 6 and interval 4 it runs at 6, 10, 14, 18 and 22; at 9, 3 % 4 is 1, so it
            // returns false; with interval 0 only hour 6 runs. Hours before 6 were rejected above,
            // so the difference is never negative.
            if (now.Hour != hour && (interval == 0 || (now.Hour - hour) % interval != 0))
                return false;
            lastScheduledRun = thisHour;
            AutoUpdate();
            return true;
        }

        private void Settings_Changed(object sender, EventArgs e)
        {
            // Relies on the four keys that the Load handler adds when absent; this handler is
            // attached only at the end of Load.
            KeyValueConfigurationCollection settings = parent.config.AppSettings.Settings;
            settings["isAutoUpdate"].Value = chkAutoUpdate.Checked.ToString();
            settings["autoUpdateHour"].Value = numHour.Value.ToString();
            settings["autoUpdateInterval"].Value = numInterval.Value.ToString();
            settings["isCheckAdjClose"].Value = chkAdjClose.Checked.ToString();
        }

        /// <summary>
        /// Stores each reported quote's adjusted close under its ticker code and date, then
        /// refreshes the count; the text goes through DispMessage, which moves to the UI thread
        /// when needed.
        /// </summary>
        private void yahoo_GotQuote(object sender, GotQuoteEventArgs e)
        {
            totalQuotes += parent.agent.AddQuote(e.ticker.Code, e.quote.Time, 
                e.quote.AdjClose);
            DispGotQuote();
        }

        private void DispGotQuote()
        {
            DispMessage("Got " + totalQuotes + 
                " quotes. " + currentTicker + ". " + workList.Count + 
                " tickers remains...");
        }

        private delegate void DispMessageDelegate(string s);
        /// <summary>
        /// A call from another thread is re-sent synchronously through Invoke onto the strip's
        /// thread, so the caller waits until the text is set.
        /// </summary>
        private void DispMessage(string msg)
        {
            if (statusStrip1.InvokeRequired)
            {
                DispMessageDelegate d = new DispMessageDelegate(DispMessage);
                statusStrip1.Invoke(d, new object[] { msg });
            }
            else
            {
                // Doubling & keeps it from being read as a mnemonic prefix. DoEvents lets the
                // label repaint while AutoUpdate holds the UI thread in its loop.
                status.Text = msg.Replace("&", "&&");
                Application.DoEvents();
            }
        }

        private void FrmYahooQuote_Load(object sender, EventArgs e)
        {
            Configuration config = parent.config;
            // add app settings if not exist
            if (config.AppSettings.Settings["isAutoUpdate"] == null)
            {
                // The four keys are added together, so the presence of isAutoUpdate stands for all
                // of them. Defaults are auto update off, hour 0, interval 0 and the adjusted-close
                // check on.
                config.AppSettings.Settings.Add("isAutoUpdate", "false");
                config.AppSettings.Settings.Add("autoUpdateHour", "0");
                config.AppSettings.Settings.Add("autoUpdateInterval", "0");
                config.AppSettings.Settings.Add("isCheckAdjClose", "true");
            }

            // Setting Checked fires the designer-wired chkAutoUpdate_CheckedChanged, so hour and
            // interval are enabled to match, while Settings_Changed is not yet attached. Stored
            // hour and interval must parse as integers from 0 to 23, the controls' range, or
            // setting Value throws.
            chkAutoUpdate.Checked = bool.Parse(
                config.AppSettings.Settings["isAutoUpdate"].Value);
            numHour.Value = int.Parse(
                config.AppSettings.Settings["autoUpdateHour"].Value);
            numInterval.Value = int.Parse(
                config.AppSettings.Settings["autoUpdateInterval"].Value);
            chkAdjClose.Checked = bool.Parse(
                config.AppSettings.Settings["isCheckAdjClose"].Value);
            // The manual range defaults to the last month up to today.
            dtpStart.Value = DateTime.Today.AddMonths(-1);
            dtpEnd.Value = DateTime.Today;
            // Written back once loaded, so the settings hold at the next start.
            chkAutoUpdate.CheckedChanged += new EventHandler(Settings_Changed);
            numHour.ValueChanged += new EventHandler(Settings_Changed);
            numInterval.ValueChanged += new EventHandler(Settings_Changed);
            chkAdjClose.CheckedChanged += new EventHandler(Settings_Changed);
        }

        private void RefreshControls()
        {
            // The constructor calls this before Load while the box is unchecked, so both controls
            // start disabled.
            numHour.Enabled = chkAutoUpdate.Checked;
            numInterval.Enabled = chkAutoUpdate.Checked;
        }

        private void chkAutoUpdate_CheckedChanged(object sender, EventArgs e)
        {
            RefreshControls();
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (txtTicker.Text.Length == 0)
            {
                MessageBox.Show("You must enter ticker code.");
                return;
            }
            // The Ticker takes the found instrument's code and name, not the raw text typed in.
            Inst inst = parent.agent.GetInst(txtTicker.Text);
            if (inst == null)
            {
                MessageBox.Show("Ticker not found!");
                return;
            }
            Ticker ticker = new Ticker(inst.Code, inst.Name);
            GetHDataArgs data = new GetHDataArgs(ticker, dtpStart.Value, 
                dtpEnd.Value);
            lock (workList) workList.Add(data);
            // If the worker is busy, its loop takes the new item; if it has just left its loop,
            // worker_RunWorkerCompleted sees the item and starts a new run.
            if (!worker.IsBusy) worker.RunWorkerAsync();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // A cancel takes effect only between tickers; a fetch in progress runs to its end.
            while((workList.Count > 0) & !worker.CancellationPending)
            {
                GetHDataArgs data;
                // The list is shared with the UI thread, which adds to it and clears it.
                lock (workList)
                {
                    // Checked again under the lock because CancelWork or AutoUpdate may clear the
                    // list between the while test and here.
                    if (workList.Count == 0) break;
                    data = workList[0];
                }
                currentTicker = "Getting " + data.ticker.Code + " " +
                    data.ticker.Name;
                // The stored quotes in the range are deleted first, so the range is refilled from
                // what the fetch reports.
                parent.agent.DeleteQuote(data.ticker.Code, data.start, 
                    data.end);
                yahoo.GetHistoricalData(data.ticker, data.start, 
                    data.end);
                // Removal is by reference, so if the list was cleared meanwhile nothing else is
                // removed.
                lock (workList) workList.Remove(data);
                DispGotQuote();
            }
            if (worker.CancellationPending)
            {
                DispMessage("Job cancelled.");
                // Setting Cancel makes the completed handler see Cancelled and leave the button to
                // CancelWork, which has already reset it.
                e.Cancel = true;
            }
            else
            {
                DispMessage("GetQuote completed.");
            }
        }

        /// <summary>
        /// Tickers queued while a cancelled run was ending get a run of their own. Otherwise a run
        /// that ends by itself or with an error ends the auto update; an error is shown and the
        /// remaining tickers are dropped.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lock (workList) workList.Clear();
                DispMessage("GetQuote error: " + e.Error.Message);
            }
            // Runs on the UI thread. After an error the list is empty here; otherwise items added
            // after DoWork's last check, such as a manual update or an AutoUpdate refill, start
            // the next run.
            if (workList.Count > 0)
            {
                worker.RunWorkerAsync();
            }
            else if (!e.Cancelled)
            {
                btnAutoUpdateNow.Text = "&Auto Update Now";
                isAutoUpdating = false;
            }
        }

        private void btnAutoUpdateNow_Click(object sender, EventArgs e)
        {
            // AutoUpdate pumps messages while it prepares the list, so a second click reaches this
            // handler mid-preparation and goes to CancelWork.
            isAutoUpdating = !isAutoUpdating;
            if (isAutoUpdating)
            {
                btnAutoUpdateNow.Text = "&Stop";
                AutoUpdate();
            }
            else
            {
                CancelWork();
            }
        }

        private void CancelWork()
        {
            // CancelAsync is called only while a run is active; the loop checks it between
            // tickers.
            if (worker.IsBusy)
            {
                worker.CancelAsync();
            }
            // After a cancel, the remaining tickers are dropped, so the next run starts from an
            // empty list; a list still being prepared stops there.
            lock (workList) workList.Clear();
            isCancelled = true;
            btnAutoUpdateNow.Text = "&Auto Update Now";
            isAutoUpdating = false;
        }

        public void AutoUpdate()
        {
            isCancelled = false;
            // Clearing drops anything still queued, manual requests included. A worker already
            // running then finds the list empty or picks up the new items.
            lock (workList) workList.Clear();
            // get last values from database
            DispMessage("Getting last values from database...");
            InstDateValueCollection data = parent.agent.GetLastDateValues();
            DispMessage("Preparing ticker list...");
            // An instrument whose last date equals this marker has no stored quotes.
            DateTime dtDefault = new DateTime(1900, 1, 1);
            // With noOfData 200, the start is 300 days before today. It applies to tickers with no
            // data or whose stored close no longer matches.
            DateTime start = DateTime.Today.AddDays(
                -parent.agent.config.preference.noOfData * 1.5);
            DateTime td = start;
            // this is logic for start date
            // if start date is empty, get from others
            // if close is unmatched, get from others
            // if close is matched, start is lastdate + 1
            DateTime maxDate = DateTime.Today;
            
            foreach (InstDateValue item in data.Values)
            {
                Application.DoEvents();
                // A Stop clicked while the list is prepared ends the preparation.
                if (isCancelled) break;
                Ticker ticker = new Ticker(item.inst.Code, item.inst.Name);
                if (item.date == dtDefault)
                {
                    // get from others
                    td = start;
                }
                else
                {
                    if (chkAdjClose.Checked == true)
                    {
                        currentTicker = "Checking " + ticker.Code + " " +
                            ticker.Name;
                        // Fetches only the last stored date to compare its adjusted close with the
                        // stored value; this request runs on the UI thread.
                        HistoricalData quotes = yahoo.GetHistoricalData(
                            ticker, item.date, item.date);
                        if (quotes.ContainsKey(item.date))
                        {
                            HistoricalQuote quote = quotes[item.date];
                            // compare
                            if (quote.AdjClose == item.value)
                            {
                                // On a match, only the days after the last stored date are
                                // fetched.
                                td = item.date.AddDays(1);
                            }
                            else
                            {
                                // get from others
                                parent.agent.DeleteQuote(ticker.Code);
                                // The DeleteQuote just before removed every stored quote for the
                                // ticker, not only a range, so the whole window from start is
                                // fetched again.
                                td = start;
                            }
                        }
                        else
                        {
                            // get from item.date
                            td = item.date;
                        }
                    }
                    else
                    {
                        td = item.date;
                    }
                }
                // A ticker whose last stored date is today gets tomorrow as its start and is
                // skipped; maxDate is today for every ticker.
                if (td <= maxDate)
                {
                    GetHDataArgs awork = new GetHDataArgs(
                        ticker, td, maxDate);
                    lock (workList) workList.Add(awork);
                }
            }

            // When the worker is already running, its loop picks up the new items on its own, or
            // they start a new run once it has ended.
            if (!isCancelled && !worker.IsBusy)worker.RunWorkerAsync();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
