namespace RemediationManagerUI
{
  partial class RemMgr
  {
    private System.ComponentModel.IContainer components = null;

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
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemMgr));
      this.label1 = new System.Windows.Forms.Label();
      this.lstClients = new System.Windows.Forms.ComboBox();
      this.btnRefresh = new System.Windows.Forms.Button();
      this.btnQuarantine = new System.Windows.Forms.Button();
      this.btnDelete = new System.Windows.Forms.Button();
      this.btnRestore = new System.Windows.Forms.Button();
      this.btnPermDelete = new System.Windows.Forms.Button();
      this.btnOptions = new System.Windows.Forms.Button();
      this.strpStatus = new System.Windows.Forms.StatusStrip();
      this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
      this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
      this.barProgress = new System.Windows.Forms.ToolStripProgressBar();
      this.lblProgressPct = new System.Windows.Forms.ToolStripStatusLabel();
      this.btnImport = new System.Windows.Forms.Button();
      this.grdQuarantineFiles = new System.Windows.Forms.DataGridView();
      this.mnuGridContext = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.restoreToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.deletePermanentlyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.btnClearFilters = new System.Windows.Forms.Button();
      this.pictureBox1 = new System.Windows.Forms.PictureBox();
      this.pictureBox2 = new System.Windows.Forms.PictureBox();
      this.pictureBox3 = new System.Windows.Forms.PictureBox();
      this.strpStatus.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.grdQuarantineFiles)).BeginInit();
      this.mnuGridContext.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.BackColor = System.Drawing.Color.FromArgb(31, 42, 61);
      this.label1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
      this.label1.ForeColor = System.Drawing.SystemColors.ControlLightLight;
      this.label1.Location = new System.Drawing.Point(2, 9);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(39, 13);
      this.label1.TabIndex = 0;
      this.label1.Text = "Blade";
      // 
      // lstClients
      // 
      this.lstClients.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.lstClients.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.lstClients.FormattingEnabled = true;
      this.lstClients.Location = new System.Drawing.Point(41, 5);
      this.lstClients.Name = "lstClients";
      this.lstClients.Size = new System.Drawing.Size(121, 21);
      this.lstClients.TabIndex = 1;
      this.lstClients.SelectedIndexChanged += new System.EventHandler(this.lstClients_SelectedIndexChanged);
      // 
      // btnRefresh
      // 
      this.btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnRefresh.Location = new System.Drawing.Point(168, 4);
      this.btnRefresh.Name = "btnRefresh";
      this.btnRefresh.Size = new System.Drawing.Size(75, 23);
      this.btnRefresh.TabIndex = 2;
      this.btnRefresh.Text = "Refresh";
      this.btnRefresh.UseVisualStyleBackColor = true;
      this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
      // 
      // btnQuarantine
      // 
      this.btnQuarantine.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
      this.btnQuarantine.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnQuarantine.Location = new System.Drawing.Point(850, 4);
      this.btnQuarantine.Name = "btnQuarantine";
      this.btnQuarantine.Size = new System.Drawing.Size(75, 23);
      this.btnQuarantine.TabIndex = 4;
      this.btnQuarantine.Text = "Quarantine";
      this.btnQuarantine.UseVisualStyleBackColor = true;
      this.btnQuarantine.Visible = false;
      this.btnQuarantine.Click += new System.EventHandler(this.btnQuarantine_Click);
      // 
      // btnDelete
      // 
      this.btnDelete.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
      this.btnDelete.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnDelete.Location = new System.Drawing.Point(931, 4);
      this.btnDelete.Name = "btnDelete";
      this.btnDelete.Size = new System.Drawing.Size(75, 23);
      this.btnDelete.TabIndex = 5;
      this.btnDelete.Text = "Delete";
      this.btnDelete.UseVisualStyleBackColor = true;
      this.btnDelete.Visible = false;
      this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
      // 
      // btnRestore
      // 
      this.btnRestore.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
      this.btnRestore.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnRestore.Location = new System.Drawing.Point(3, 393);
      this.btnRestore.Name = "btnRestore";
      this.btnRestore.Size = new System.Drawing.Size(112, 23);
      this.btnRestore.TabIndex = 6;
      this.btnRestore.Text = "Restore";
      this.btnRestore.UseVisualStyleBackColor = true;
      this.btnRestore.Visible = false;
      this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
      // 
      // btnPermDelete
      // 
      this.btnPermDelete.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
      this.btnPermDelete.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnPermDelete.Location = new System.Drawing.Point(121, 393);
      this.btnPermDelete.Name = "btnPermDelete";
      this.btnPermDelete.Size = new System.Drawing.Size(112, 23);
      this.btnPermDelete.TabIndex = 7;
      this.btnPermDelete.Text = "Permanently Delete";
      this.btnPermDelete.UseVisualStyleBackColor = true;
      this.btnPermDelete.Visible = false;
      this.btnPermDelete.Click += new System.EventHandler(this.btnPermDelete_Click);
      // 
      // btnOptions
      // 
      this.btnOptions.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
      this.btnOptions.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnOptions.Location = new System.Drawing.Point(931, 393);
      this.btnOptions.Name = "btnOptions";
      this.btnOptions.Size = new System.Drawing.Size(75, 23);
      this.btnOptions.TabIndex = 8;
      this.btnOptions.Text = "Options";
      this.btnOptions.UseVisualStyleBackColor = true;
      this.btnOptions.Click += new System.EventHandler(this.btnOptions_Click);
      // 
      // strpStatus
      // 
      this.strpStatus.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.lblStatus,
            this.barProgress,
            this.lblProgressPct});
      this.strpStatus.Location = new System.Drawing.Point(0, 420);
      this.strpStatus.Name = "strpStatus";
      this.strpStatus.Size = new System.Drawing.Size(1008, 22);
      this.strpStatus.SizingGrip = false;
      this.strpStatus.TabIndex = 9;
      this.strpStatus.Text = "statusStrip1";
      // 
      // toolStripStatusLabel1
      // 
      this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
      this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
      // 
      // lblStatus
      // 
      this.lblStatus.AutoSize = false;
      this.lblStatus.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
      this.lblStatus.Name = "lblStatus";
      this.lblStatus.Size = new System.Drawing.Size(400, 17);
      this.lblStatus.Text = "Initializing...";
      this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // barProgress
      // 
      this.barProgress.AutoSize = false;
      this.barProgress.MarqueeAnimationSpeed = 0;
      this.barProgress.Name = "barProgress";
      this.barProgress.Size = new System.Drawing.Size(100, 16);
      this.barProgress.Step = 5;
      this.barProgress.Value = 100;
      this.barProgress.Visible = false;
      // 
      // lblProgressPct
      // 
      this.lblProgressPct.AutoSize = false;
      this.lblProgressPct.Name = "lblProgressPct";
      this.lblProgressPct.Size = new System.Drawing.Size(35, 17);
      this.lblProgressPct.Text = "100%";
      this.lblProgressPct.Visible = false;
      // 
      // btnImport
      // 
      this.btnImport.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
      this.btnImport.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnImport.Location = new System.Drawing.Point(769, 4);
      this.btnImport.Name = "btnImport";
      this.btnImport.Size = new System.Drawing.Size(75, 23);
      this.btnImport.TabIndex = 10;
      this.btnImport.Text = "Import";
      this.btnImport.UseVisualStyleBackColor = true;
      this.btnImport.Visible = false;
      this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
      // 
      // grdQuarantineFiles
      // 
      this.grdQuarantineFiles.AllowUserToAddRows = false;
      this.grdQuarantineFiles.AllowUserToDeleteRows = false;
      this.grdQuarantineFiles.AllowUserToOrderColumns = true;
      this.grdQuarantineFiles.AllowUserToResizeRows = false;
      this.grdQuarantineFiles.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.grdQuarantineFiles.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
      this.grdQuarantineFiles.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
      this.grdQuarantineFiles.BackgroundColor = System.Drawing.SystemColors.ButtonFace;
      this.grdQuarantineFiles.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
      this.grdQuarantineFiles.Location = new System.Drawing.Point(3, 32);
      this.grdQuarantineFiles.Name = "grdQuarantineFiles";
      this.grdQuarantineFiles.ReadOnly = true;
      this.grdQuarantineFiles.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
      this.grdQuarantineFiles.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
      this.grdQuarantineFiles.RowTemplate.ReadOnly = true;
      this.grdQuarantineFiles.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
      this.grdQuarantineFiles.ShowCellErrors = false;
      this.grdQuarantineFiles.ShowCellToolTips = false;
      this.grdQuarantineFiles.ShowEditingIcon = false;
      this.grdQuarantineFiles.ShowRowErrors = false;
      this.grdQuarantineFiles.Size = new System.Drawing.Size(1003, 356);
      this.grdQuarantineFiles.TabIndex = 11;
      this.grdQuarantineFiles.ContextMenuStrip = this.mnuGridContext;
      this.grdQuarantineFiles.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.grdQuarantineFiles_ColumnHeaderMouseClick);
      this.grdQuarantineFiles.SelectionChanged += new System.EventHandler(this.grdQuarantineFiles_SelectionChanged);
      // 
      // mnuGridContext
      // 
      this.mnuGridContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyToolStripMenuItem,
            this.restoreToolStripMenuItem,
            this.deletePermanentlyToolStripMenuItem});
      this.mnuGridContext.Name = "contextMenuStrip1";
      this.mnuGridContext.Size = new System.Drawing.Size(178, 70);
      // 
      // copyToolStripMenuItem
      // 
      this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
      this.copyToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
      this.copyToolStripMenuItem.Text = "Copy";
      this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
      // 
      // restoreToolStripMenuItem
      // 
      this.restoreToolStripMenuItem.Name = "restoreToolStripMenuItem";
      this.restoreToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
      this.restoreToolStripMenuItem.Text = "Restore";
      this.restoreToolStripMenuItem.Click += new System.EventHandler(this.restoreToolStripMenuItem_Click);
      // 
      // deletePermanentlyToolStripMenuItem
      // 
      this.deletePermanentlyToolStripMenuItem.Name = "deletePermanentlyToolStripMenuItem";
      this.deletePermanentlyToolStripMenuItem.Size = new System.Drawing.Size(177, 22);
      this.deletePermanentlyToolStripMenuItem.Text = "Delete Permanently";
      this.deletePermanentlyToolStripMenuItem.Click += new System.EventHandler(this.deletePermanentlyToolStripMenuItem_Click);
      // 
      // btnClearFilters
      // 
      this.btnClearFilters.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
      this.btnClearFilters.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.btnClearFilters.Location = new System.Drawing.Point(239, 393);
      this.btnClearFilters.Name = "btnClearFilters";
      this.btnClearFilters.Size = new System.Drawing.Size(112, 23);
      this.btnClearFilters.TabIndex = 12;
      this.btnClearFilters.Text = "Clear Filters";
      this.btnClearFilters.UseVisualStyleBackColor = true;
      this.btnClearFilters.Click += new System.EventHandler(this.btnClearFilters_Click);
      // 
      // pictureBox1
      // 
      this.pictureBox1.Image = global::RemediationManagerUI.Properties.Resources.top_center;
      this.pictureBox1.Location = new System.Drawing.Point(330, -4);
      this.pictureBox1.Margin = new System.Windows.Forms.Padding(0);
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.Size = new System.Drawing.Size(425, 41);
      this.pictureBox1.TabIndex = 13;
      this.pictureBox1.TabStop = false;
      // 
      // pictureBox2
      // 
      this.pictureBox2.BackgroundImage = global::RemediationManagerUI.Properties.Resources.top_left;
      this.pictureBox2.Location = new System.Drawing.Point(0, -4);
      this.pictureBox2.Margin = new System.Windows.Forms.Padding(0);
      this.pictureBox2.Name = "pictureBox2";
      this.pictureBox2.Size = new System.Drawing.Size(399, 41);
      this.pictureBox2.TabIndex = 14;
      this.pictureBox2.TabStop = false;
      // 
      // pictureBox3
      // 
      this.pictureBox3.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
      this.pictureBox3.BackgroundImage = global::RemediationManagerUI.Properties.Resources.top_right;
      this.pictureBox3.Location = new System.Drawing.Point(420, -4);
      this.pictureBox3.Margin = new System.Windows.Forms.Padding(0);
      this.pictureBox3.Name = "pictureBox3";
      this.pictureBox3.Size = new System.Drawing.Size(588, 41);
      this.pictureBox3.TabIndex = 15;
      this.pictureBox3.TabStop = false;
      // 
      // RemMgr
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.SystemColors.Control;
      this.BackgroundImage = global::RemediationManagerUI.Properties.Resources.bg;
      this.ClientSize = new System.Drawing.Size(1004, 438);
      this.Controls.Add(this.btnClearFilters);
      this.Controls.Add(this.grdQuarantineFiles);
      this.Controls.Add(this.btnImport);
      this.Controls.Add(this.strpStatus);
      this.Controls.Add(this.btnOptions);
      this.Controls.Add(this.btnPermDelete);
      this.Controls.Add(this.btnRestore);
      this.Controls.Add(this.btnDelete);
      this.Controls.Add(this.btnQuarantine);
      this.Controls.Add(this.btnRefresh);
      this.Controls.Add(this.lstClients);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.pictureBox1);
      this.Controls.Add(this.pictureBox2);
      this.Controls.Add(this.pictureBox3);
      this.DoubleBuffered = true;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
      this.MaximizeBox = false;
      this.MaximumSize = new System.Drawing.Size(1024, 480);
      this.MinimumSize = new System.Drawing.Size(1024, 480);
      this.Name = "RemMgr";
      this.Text = "Quarantine Management";
      this.Load += new System.EventHandler(this.RemMgr_Load);
      this.strpStatus.ResumeLayout(false);
      this.strpStatus.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.grdQuarantineFiles)).EndInit();
      this.mnuGridContext.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ComboBox lstClients;
    private System.Windows.Forms.Button btnRefresh;
    private System.Windows.Forms.Button btnQuarantine;
    private System.Windows.Forms.Button btnDelete;
    private System.Windows.Forms.Button btnRestore;
    private System.Windows.Forms.Button btnPermDelete;
    private System.Windows.Forms.Button btnOptions;
    private System.Windows.Forms.StatusStrip strpStatus;
    private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
    private System.Windows.Forms.Button btnImport;
    private System.Windows.Forms.DataGridView grdQuarantineFiles;
    private System.Windows.Forms.ToolStripStatusLabel lblStatus;
    private System.Windows.Forms.ToolStripProgressBar barProgress;
    private System.Windows.Forms.ToolStripStatusLabel lblProgressPct;
    private System.Windows.Forms.Button btnClearFilters;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.PictureBox pictureBox2;
    private System.Windows.Forms.PictureBox pictureBox3;
    private System.Windows.Forms.ContextMenuStrip mnuGridContext;
    private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem restoreToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem deletePermanentlyToolStripMenuItem;
  }
}
