namespace Guardian.ClientSystemTray
{
    partial class frm_systemTray
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm_systemTray));
            btn_EditSave = new System.Windows.Forms.Button();
            txt_ipAddress = new System.Windows.Forms.TextBox();
            lbl_status = new System.Windows.Forms.Label();
            lbl_StatusConnection = new System.Windows.Forms.Label();
            lbl_ServerIp = new System.Windows.Forms.Label();
            guardianTimer = new System.Windows.Forms.Timer(components);
            groupBox1 = new System.Windows.Forms.GroupBox();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // btn_EditSave
            // 
            btn_EditSave.Location = new System.Drawing.Point(442, 56);
            btn_EditSave.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            btn_EditSave.Name = "btn_EditSave";
            btn_EditSave.Size = new System.Drawing.Size(116, 35);
            btn_EditSave.TabIndex = 0;
            btn_EditSave.Text = "Edit";
            btn_EditSave.UseVisualStyleBackColor = true;
            btn_EditSave.Click += btn_EditSave_Click;
            // 
            // txt_ipAddress
            // 
            txt_ipAddress.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            txt_ipAddress.Location = new System.Drawing.Point(211, 59);
            txt_ipAddress.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            txt_ipAddress.Name = "txt_ipAddress";
            txt_ipAddress.ReadOnly = true;
            txt_ipAddress.Size = new System.Drawing.Size(205, 28);
            txt_ipAddress.TabIndex = 1;
            // 
            // lbl_status
            // 
            lbl_status.AutoSize = true;
            lbl_status.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lbl_status.Location = new System.Drawing.Point(22, 33);
            lbl_status.Name = "lbl_status";
            lbl_status.Size = new System.Drawing.Size(67, 20);
            lbl_status.TabIndex = 2;
            lbl_status.Text = "Status:";
            // 
            // lbl_StatusConnection
            // 
            lbl_StatusConnection.AutoSize = true;
            lbl_StatusConnection.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lbl_StatusConnection.ForeColor = System.Drawing.Color.Red;
            lbl_StatusConnection.Location = new System.Drawing.Point(245, 28);
            lbl_StatusConnection.Name = "lbl_StatusConnection";
            lbl_StatusConnection.Size = new System.Drawing.Size(124, 20);
            lbl_StatusConnection.TabIndex = 3;
            lbl_StatusConnection.Text = "No connection";
            // 
            // lbl_ServerIp
            // 
            lbl_ServerIp.AutoSize = true;
            lbl_ServerIp.BackColor = System.Drawing.Color.Transparent;
            lbl_ServerIp.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lbl_ServerIp.Location = new System.Drawing.Point(22, 65);
            lbl_ServerIp.Name = "lbl_ServerIp";
            lbl_ServerIp.Size = new System.Drawing.Size(164, 20);
            lbl_ServerIp.TabIndex = 4;
            lbl_ServerIp.Text = "Server IP Address: ";
            // 
            // guardianTimer
            // 
            guardianTimer.Enabled = true;
            guardianTimer.Interval = 5000;
            guardianTimer.Tick += guardianTimer_Tick;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(btn_EditSave);
            groupBox1.Controls.Add(lbl_ServerIp);
            groupBox1.Controls.Add(txt_ipAddress);
            groupBox1.Controls.Add(lbl_StatusConnection);
            groupBox1.Controls.Add(lbl_status);
            groupBox1.Location = new System.Drawing.Point(22, 8);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(581, 107);
            groupBox1.TabIndex = 5;
            groupBox1.TabStop = false;
            // 
            // frm_systemTray
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            AutoSize = true;
            BackColor = System.Drawing.Color.WhiteSmoke;
            ClientSize = new System.Drawing.Size(623, 135);
            Controls.Add(groupBox1);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frm_systemTray";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Guardian Client System Tray";
            FormClosing += SystemTray_FormClosing;
            Load += SystemTray_Load;
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button btn_EditSave;
        private System.Windows.Forms.TextBox txt_ipAddress;
        private System.Windows.Forms.Label lbl_status;
        private System.Windows.Forms.Label lbl_StatusConnection;
        private System.Windows.Forms.Label lbl_ServerIp;
        private System.Windows.Forms.Timer guardianTimer;
        private System.Windows.Forms.GroupBox groupBox1;
    }
}
