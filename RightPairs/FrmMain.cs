/*
 * Loads the project XML into one RPAgent, starts a pool of background task-worker threads, and
 * shows agent and worker messages in the status bar. The pool size is the project's worker
 * preference times the processor count. A one-minute timer calls UpdateAgent and shows the
 * job-queue counts, and the same handler also runs once at load. App settings from the exe
 * configuration decide at load whether the Yahoo Quote screen opens, and the modified settings are
 * written back when the window closes.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace ValnoRel.RightPairs
{
    /// <summary>
    /// Main window: loads the project file, runs the agent and its task workers, and hosts the
    /// screens as MDI children.
    /// </summary>
    public class FrmMain : Form
    {
        /// <summary>
        /// Created once in the constructor; every worker thread and every screen opened from this
        /// window works through this same instance.
        /// </summary>
        public RPAgent agent;
        /// <summary>
        /// Its AppSettings hold the auto-update keys; screens change them through this field, and
        /// they are saved only when the window closes.
        /// </summary>
        public Configuration config;

        private MenuStrip menuStrip1;
        private ToolStripMenuItem mnuAddPairs;
        private ToolStripMenuItem mnuYahooQuote;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel status;
        private ToolStripStatusLabel queueStatus;
        private System.Windows.Forms.Timer timer1;

        public FrmMain(string projectFile)
        {
            InitializeComponent();
            config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            XmlDocument doc = new XmlDocument();
            doc.Load(projectFile);
            Text = "RightPairs - " + projectFile;
            agent = new RPAgent(doc);
            // Subscribed before Load so that messages raised while the workers start already reach
            // the status bar.
            agent.AgentMessage += new RPAgent.AgentMessageEventHandler(agent_AgentMessage);
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            // For example, a worker preference of 2 on 4 processors gives 8 threads numbered 1 to
            // 8; a preference of 0 starts none.
            int workers = agent.config.preference.worker * Environment.ProcessorCount;
            for (int i = 1; i <= workers; i++)
            {
                TaskWorker worker = new TaskWorker(agent, i);
                worker.TaskMessage += new TaskWorker.TaskMessageEventHandler(agent_AgentMessage);
                // Each thread polls forever and sleeps 5 seconds whenever DoNextJob returns false.
                // IsBackground lets the process exit while the threads are still looping.
                Thread t = new Thread(delegate ()
                {
                    while (true)
                        if (!worker.DoNextJob()) Thread.Sleep(5000);
                });
                t.IsBackground = true;
                t.Start();
            }
            // Runs the tick once at once, because the timer's first tick comes only after 60000
            // ms.
            timer1_Tick(this, EventArgs.Empty);
            // A scheduled auto update runs from the Yahoo Quote screen, so it is opened at start.
            KeyValueConfigurationElement auto = config.AppSettings.Settings["isAutoUpdate"];
            // A missing isAutoUpdate key means no auto update; a present value must parse as a
            // boolean.
            if (auto != null && bool.Parse(auto.Value))
                mnuYahooQuote_Click(this, EventArgs.Empty);
        }

        private void agent_AgentMessage(object sender, AgentMessageEventArgs e)
        {
            DispMessage(e.Message);
        }

        private delegate void DispMessageDelegate(string s);
        public void DispMessage(string msg)
        {
            // Agent and task messages come from worker threads as well as the UI thread; once the
            // window is closed they are dropped.
            if (IsDisposed)
                return;
            // Worker threads land here; BeginInvoke queues the update on the UI thread without
            // making the worker wait for it.
            if (statusStrip1.InvokeRequired)
            {
                statusStrip1.BeginInvoke(new DispMessageDelegate(DispMessage), new object[] { msg });
            }
            else
            {
                // The ampersand is doubled so the label shows it literally instead of treating it
                // as a mnemonic prefix.
                status.Text = msg.Replace("&", "&&");
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // An error from the database is shown in the status bar, and the timer keeps ticking.
            try
            {
                agent.UpdateAgent();
                RPDBStatus s = agent.GetRPDBStatus();
                queueStatus.Text = s.valueName + ": " + s.jobsWaiting + " jobs waiting, " + s.jobsDoing + " doing at " + s.time.ToLongTimeString();
            }
            catch (Exception ex)
            {
                DispMessage("Status error: " + ex.Message);
            }
        }

        private void mnuAddPairs_Click(object sender, EventArgs e)
        {
            FrmAddPairs f = new FrmAddPairs(this);
            f.MdiParent = this;
            f.Show();
        }

        private void mnuYahooQuote_Click(object sender, EventArgs e)
        {
            new FrmYahooQuote(this).Show();
        }

        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Modified writes back only the settings that changed during the session.
            config.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// The timer interval of 60000 ms gives the one-minute queue refresh. The Spring setting
        /// lets the message label take the spare width, which leaves queueStatus at the right.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new MenuStrip();
            this.mnuAddPairs = new ToolStripMenuItem();
            this.mnuYahooQuote = new ToolStripMenuItem();
            this.statusStrip1 = new StatusStrip();
            this.status = new ToolStripStatusLabel();
            this.queueStatus = new ToolStripStatusLabel();
            this.timer1 = new System.Windows.Forms.Timer();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] { this.mnuAddPairs, this.mnuYahooQuote });
            this.menuStrip1.Name = "menuStrip1";
            // 
            // mnuAddPairs
            // 
            this.mnuAddPairs.Name = "mnuAddPairs";
            this.mnuAddPairs.Text = "&Add Pairs";
            this.mnuAddPairs.Click += new EventHandler(this.mnuAddPairs_Click);
            // 
            // mnuYahooQuote
            // 
            this.mnuYahooQuote.Name = "mnuYahooQuote";
            this.mnuYahooQuote.Text = "&Yahoo Quote";
            this.mnuYahooQuote.Click += new EventHandler(this.mnuYahooQuote_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] { this.status, this.queueStatus });
            this.statusStrip1.Name = "statusStrip1";
            // 
            // status
            // 
            this.status.Name = "status";
            this.status.Spring = true;
            this.status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // queueStatus
            // 
            this.queueStatus.Name = "queueStatus";
            // 
            // timer1
            // 
            this.timer1.Interval = 60000;
            this.timer1.Enabled = true;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // FrmMain
            // 
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.IsMdiContainer = true;
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "FrmMain";
            this.Load += new EventHandler(this.FrmMain_Load);
            this.FormClosed += new FormClosedEventHandler(this.FrmMain_FormClosed);
        }
    }
}
