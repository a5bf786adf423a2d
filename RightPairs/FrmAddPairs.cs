/*
 * Lets the user gather instruments into a list and then create pairs from that list. Typed text is
 * used as a case-insensitive pattern against the agent's instrument codes, and each match becomes
 * a row in a table keyed by code, which the grid displays. Cross Pairs hands every listed
 * instrument to the agent to be paired with the others. One and All instead pairs the instrument
 * whose exact code is in the text box with each listed row, one at a time. The agent comes from
 * the parent form, and the parent also shows the messages.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Collections.Generic;

using ValnoRel.RightPairs;

namespace ValnoRel.RightPairs
{
    public class FrmAddPairs : System.Windows.Forms.Form
    {
        /// <summary>
        /// The parent form supplies the agent once in the constructor and later receives status
        /// messages through DispMessage.
        /// </summary>
        private FrmMain parent;
        /// <summary>
        /// The agent is the source of the instruments and the target of the new pairs; it is never
        /// replaced after construction.
        /// </summary>
        private RPAgent agent;
        private SplitContainer splitContainer1;
        private Button btnAdd;
        private TextBox txtInst;

        int maxWorkers = 4;
        private Label label2;
        private Label label1;
        private DataGridView dgInst;
        private DataSet dsInsts;
        private Button btnCreatePairs;
        private DataColumn instcode;
        private DataColumn instname;
        /// <summary>
        /// Holds the listed instruments with instcode as primary key, and the grid shows these rows
        /// through dsInsts.
        /// </summary>
        private DataTable dtInsts;
        private ToolTip toolTip1;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel status;
        private Button btnOneAndAll;
        private DataGridViewTextBoxColumn instcodeDataGridViewTextBoxColumn;
        private DataGridViewTextBoxColumn instnameDataGridViewTextBoxColumn;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Reads parentForm.agent right away, so parentForm must be non-null and its agent already
        /// set.
        /// </summary>
        public FrmAddPairs(FrmMain parentForm)
        {
            InitializeComponent();
            parent = parentForm;
            agent = parent.agent;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            AddInst();
        }

        private void AddInst()
        {
            // Read from the agent on every add, so instruments the agent gained since the last add
            // are searched too.
            InstList insts = agent.Insts;

            // Case-insensitive, so the pattern "ab" also matches a code such as "AB12".
            RegexOptions options = RegexOptions.IgnoreCase;
            Regex r;
            try
            {
                r = new Regex(txtInst.Text, options);
            }
            catch (ArgumentException ex)
            {
                status.Text = "Add inst error: " + ex.Message;
                return;
            }

            foreach (Inst inst in insts.Values)
            {
                // The pattern is matched anywhere in the code, not anchored, so "AB" also adds
                // every code containing AB; an invalid pattern is reported above and adds nothing.
                if (r.IsMatch(inst.Code))
                {
                    // The grid is sorted by code before rows are added, and Cross Pairs and One
                    // and All later read codes by row index in this displayed order.
                    dgInst.Sort(dgInst.Columns[0], System.ComponentModel.ListSortDirection.Ascending);
                    DataRow dr = dtInsts.NewRow();
                    dr["instcode"] = inst.Code;
                    dr["instname"] = inst.Name;
                    try
                    {
                        // instcode is the table's primary key, so adding a code already listed
                        // throws; the catch turns that into a status message and the loop goes on.
                        dtInsts.Rows.Add(dr);
                        status.Text = inst.Name + " added.";
                    }
                    catch (Exception ex)
                    {
                        status.Text = "Add inst error: " + ex.Message;
                    }
                }
                // Pumps messages on each instrument so the status text repaints during a long
                // scan; clicks can also be handled mid-loop.
                System.Windows.Forms.Application.DoEvents();
            }
            // Clearing the text fires TextChanged, which disables the Add button until something
            // is typed again.
            txtInst.Text = "";
            txtInst.Focus();
        }


        /// <summary>
        /// Keeps Add enabled only while the box has text; Enter still reaches AddInst through
        /// KeyPress when the box is empty.
        /// </summary>
        private void txtInst_TextChanged(object sender, EventArgs e)
        {
            if (txtInst.Text.Length > 0)
                btnAdd.Enabled = true;
            else
                btnAdd.Enabled = false;
        }

        private void btnCreatePairs_Click(object sender, EventArgs e)
        {
            // Counts the rows in the table, which are the same rows shown in the grid.
            int instLen = dtInsts.Rows.Count;
            // Number of unordered pairs among the listed instruments, e.g. 5 listed gives 5*4/2 =
            // 10.
            int toAdd = instLen * (instLen - 1) / 2;
            if (instLen < 2)
                MessageBox.Show("You must enter more than 1 instrument.");
            else if (MessageBox.Show("I will create " + toAdd + " pairs in the list, do you want to continue?", "Create Pairs", MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
            {
                // No code can appear twice in this list, because instcode is the table's key.
                InstList l = new InstList();
                for (int i = 0; i < instLen; i++)
                {
                    // Reads codes from the grid in its displayed order; rows whose code no longer
                    // resolves are left out of the list passed on.
                    string s = (string)dgInst.Rows[i].Cells[0].Value;
                    Inst inst = agent.GetInst(s);
                    if (inst != null)
                        l.Add(s, inst);
                }
                // The pairing itself is done by the agent from the collected list.
                agent.AddCrossPairs(l);
                parent.DispMessage("Pair added.");
                // Only runs after a Yes; No or Cancel leaves the list and the text as they were.
                dtInsts.Clear();
                txtInst.Text = "";
            }
        }

        private void txtInst_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter runs the same search as the button; an empty pattern matches every code, so
            // Enter on an empty box lists every instrument.
            if (e.KeyChar == '\r')
            {
                AddInst();
            }
        }

        private void btnOneAndAll_Click(object sender, EventArgs e)
        {
            int instLen = dtInsts.Rows.Count;
            // One pair per listed instrument, so the count shown can include the text-box
            // instrument paired with itself if it is also listed.
            int toAdd = instLen;
            int createdCount = 0;
            int dupCount = 0;
            if (instLen < 2)
                MessageBox.Show("You must enter more than 1 instrument.");
            else if (MessageBox.Show("I will create " + toAdd + " pairs in the list, do you want to continue?", "Create Pairs", MessageBoxButtons.YesNoCancel) == DialogResult.Yes)
            {
                // The single instrument comes from the text box, taken as an exact code rather
                // than a pattern, so it must still hold a code when the button is clicked.
                Inst inst1 = agent.GetInst(txtInst.Text);
                if (inst1 == null)
                {
                    MessageBox.Show("No inst " + txtInst.Text + " found.");
                    return;
                }
                // A row whose code cannot be found shows a message box, and the loop then moves on
                // to the next row.
                for (int i = 0; i < instLen; i++)
                {
                    Inst inst2 = agent.GetInst((string)dgInst.Rows[i].Cells[0].Value);
                    if (inst2 == null)
                    {
                        MessageBox.Show("No inst " + dgInst.Rows[i].Cells[0].Value + " found.");
                    }
                    else
                    {
                        try
                        {
                            // AddPair reactivates a pair that exists; any exception is counted with
                            // the duplicates and its message shown.
                            agent.AddPair(inst1, inst2, "");
                            createdCount++;
                        }
                        catch (Exception ex)
                        {
                            dupCount++;
                            parent.DispMessage("AddPair error: " + ex.Message);
                        }
                    }
                    // Progress is shown as created out of the planned total, e.g. "3/5 created. 1
                    // duplicated."
                    status.Text = createdCount + "/" + toAdd + " created. " + dupCount + " duplicated.";
                    System.Windows.Forms.Application.DoEvents();
                }
                // The final counts add up to the planned total less the rows that were not found,
                // e.g. 5 listed with 1 missing, 3 created and 1 duplicated.
                status.Text = "Done. " + createdCount + "/" + toAdd + " created. " + dupCount + " duplicated.";
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the agent belongs to the parent and is
            // left alone.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls with Panel1 collapsed, so only Panel2's controls show. It also puts
        /// the unique key on instcode that AddInst relies on, and binds the grid only after the
        /// data objects finish EndInit.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.label2 = new System.Windows.Forms.Label();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.status = new System.Windows.Forms.ToolStripStatusLabel();
            this.btnCreatePairs = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.btnOneAndAll = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.dgInst = new System.Windows.Forms.DataGridView();
            this.dsInsts = new System.Data.DataSet();
            this.dtInsts = new System.Data.DataTable();
            this.instcode = new System.Data.DataColumn();
            this.instname = new System.Data.DataColumn();
            this.txtInst = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.instcodeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.instnameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgInst)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dsInsts)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtInsts)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.label2);
            this.splitContainer1.Panel1Collapsed = true;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.statusStrip1);
            this.splitContainer1.Panel2.Controls.Add(this.btnCreatePairs);
            this.splitContainer1.Panel2.Controls.Add(this.label1);
            this.splitContainer1.Panel2.Controls.Add(this.btnOneAndAll);
            this.splitContainer1.Panel2.Controls.Add(this.btnAdd);
            this.splitContainer1.Panel2.Controls.Add(this.dgInst);
            this.splitContainer1.Panel2.Controls.Add(this.txtInst);
            this.splitContainer1.Size = new System.Drawing.Size(420, 355);
            this.splitContainer1.SplitterDistance = 227;
            this.splitContainer1.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(-129, 170);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(32, 12);
            this.label2.TabIndex = 7;
            this.label2.Text = "Filter:";
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.status});
            this.statusStrip1.Location = new System.Drawing.Point(0, 333);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(420, 22);
            this.statusStrip1.TabIndex = 13;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // status
            // 
            this.status.Name = "status";
            this.status.Size = new System.Drawing.Size(405, 17);
            this.status.Spring = true;
            this.status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnCreatePairs
            // 
            this.btnCreatePairs.Location = new System.Drawing.Point(287, 49);
            this.btnCreatePairs.Name = "btnCreatePairs";
            this.btnCreatePairs.Size = new System.Drawing.Size(103, 23);
            this.btnCreatePairs.TabIndex = 12;
            this.btnCreatePairs.Text = "Cross Pairs";
            this.toolTip1.SetToolTip(this.btnCreatePairs, "Create pairs with each other in below");
            this.btnCreatePairs.UseVisualStyleBackColor = true;
            this.btnCreatePairs.Click += new System.EventHandler(this.btnCreatePairs_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 26);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(137, 12);
            this.label1.TabIndex = 11;
            this.label1.Text = "Input the code of instrument";
            // 
            // btnOneAndAll
            // 
            this.btnOneAndAll.Location = new System.Drawing.Point(287, 21);
            this.btnOneAndAll.Name = "btnOneAndAll";
            this.btnOneAndAll.Size = new System.Drawing.Size(103, 23);
            this.btnOneAndAll.TabIndex = 10;
            this.btnOneAndAll.Text = "&One and All";
            this.toolTip1.SetToolTip(this.btnOneAndAll, "Create pairs using the upper one and all in the below");
            this.btnOneAndAll.UseVisualStyleBackColor = true;
            this.btnOneAndAll.Click += new System.EventHandler(this.btnOneAndAll_Click);
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(177, 49);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(104, 23);
            this.btnAdd.TabIndex = 10;
            this.btnAdd.Text = "&Add to Below";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // dgInst
            // 
            this.dgInst.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgInst.AutoGenerateColumns = false;
            // Rows come from the pattern only; Mono's grid would take the last row for the new row.
            this.dgInst.AllowUserToAddRows = false;
            this.dgInst.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgInst.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.instcodeDataGridViewTextBoxColumn,
            this.instnameDataGridViewTextBoxColumn});
            this.dgInst.Location = new System.Drawing.Point(3, 89);
            this.dgInst.Name = "dgInst";
            this.dgInst.RowTemplate.Height = 24;
            this.dgInst.Size = new System.Drawing.Size(417, 241);
            this.dgInst.TabIndex = 0;
            // 
            // dsInsts
            // 
            this.dsInsts.DataSetName = "NewDataSet";
            this.dsInsts.Tables.AddRange(new System.Data.DataTable[] {
            this.dtInsts});
            // 
            // dtInsts
            // 
            this.dtInsts.Columns.AddRange(new System.Data.DataColumn[] {
            this.instcode,
            this.instname});
            this.dtInsts.Constraints.AddRange(new System.Data.Constraint[] {
            new System.Data.UniqueConstraint("Constraint1", new string[] {
                        "instcode"}, true)});
            this.dtInsts.PrimaryKey = new System.Data.DataColumn[] {
        this.instcode};
            this.dtInsts.TableName = "Table1";
            // 
            // instcode
            // 
            this.instcode.AllowDBNull = false;
            this.instcode.ColumnName = "instcode";
            // 
            // instname
            // 
            this.instname.ColumnName = "instname";
            // 
            // txtInst
            // 
            this.txtInst.Location = new System.Drawing.Point(19, 51);
            this.txtInst.Name = "txtInst";
            this.txtInst.Size = new System.Drawing.Size(152, 22);
            this.txtInst.TabIndex = 8;
            this.toolTip1.SetToolTip(this.txtInst, "Every possible combination of pairs will be added to Pair List");
            this.txtInst.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtInst_KeyPress);
            this.txtInst.TextChanged += new System.EventHandler(this.txtInst_TextChanged);
            // 
            // instcodeDataGridViewTextBoxColumn
            // 
            this.instcodeDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.instcodeDataGridViewTextBoxColumn.DataPropertyName = "instcode";
            this.instcodeDataGridViewTextBoxColumn.HeaderText = "instcode";
            this.instcodeDataGridViewTextBoxColumn.Name = "instcodeDataGridViewTextBoxColumn";
            this.instcodeDataGridViewTextBoxColumn.Width = 68;
            // 
            // instnameDataGridViewTextBoxColumn
            // 
            this.instnameDataGridViewTextBoxColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.instnameDataGridViewTextBoxColumn.DataPropertyName = "instname";
            this.instnameDataGridViewTextBoxColumn.HeaderText = "instname";
            this.instnameDataGridViewTextBoxColumn.Name = "instnameDataGridViewTextBoxColumn";
            // 
            // FrmAddPairs
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(420, 355);
            this.Controls.Add(this.splitContainer1);
            this.Name = "FrmAddPairs";
            this.Text = "FrmAddPairs";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgInst)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dsInsts)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dtInsts)).EndInit();
            // Bound once the data set holds the table: Mono adds it at EndInit and binds at once.
            this.dgInst.DataMember = "Table1";
            this.dgInst.DataSource = this.dsInsts;
            this.ResumeLayout(false);

        }
    }
}
