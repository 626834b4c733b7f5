namespace KillFutureTime
{
    partial class MainWindow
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
            this.tb_IP = new System.Windows.Forms.TextBox();
            this.bu_Start = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cb_Port = new System.Windows.Forms.ComboBox();
            this.rb_Eth = new System.Windows.Forms.RadioButton();
            this.rb_USB = new System.Windows.Forms.RadioButton();
            this.p_Eth = new System.Windows.Forms.Panel();
            this.p_USB = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.cb_USB = new System.Windows.Forms.ComboBox();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.p_Eth.SuspendLayout();
            this.p_USB.SuspendLayout();
            this.SuspendLayout();
            // 
            // tb_IP
            // 
            this.tb_IP.Location = new System.Drawing.Point(34, 2);
            this.tb_IP.Name = "tb_IP";
            this.tb_IP.Size = new System.Drawing.Size(92, 20);
            this.tb_IP.TabIndex = 0;
            // 
            // bu_Start
            // 
            this.bu_Start.Location = new System.Drawing.Point(18, 95);
            this.bu_Start.Name = "bu_Start";
            this.bu_Start.Size = new System.Drawing.Size(121, 23);
            this.bu_Start.TabIndex = 3;
            this.bu_Start.Text = "Start";
            this.bu_Start.UseVisualStyleBackColor = true;
            this.bu_Start.Click += new System.EventHandler(this.bu_Start_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(17, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "IP";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(2, 31);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(26, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Port";
            // 
            // cb_Port
            // 
            this.cb_Port.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cb_Port.FormattingEnabled = true;
            this.cb_Port.Items.AddRange(new object[] {
            "21062",
            "21063"});
            this.cb_Port.Location = new System.Drawing.Point(34, 28);
            this.cb_Port.Name = "cb_Port";
            this.cb_Port.Size = new System.Drawing.Size(92, 21);
            this.cb_Port.TabIndex = 1;
            // 
            // rb_Eth
            // 
            this.rb_Eth.AutoSize = true;
            this.rb_Eth.Location = new System.Drawing.Point(16, 12);
            this.rb_Eth.Name = "rb_Eth";
            this.rb_Eth.Size = new System.Drawing.Size(65, 17);
            this.rb_Eth.TabIndex = 0;
            this.rb_Eth.TabStop = true;
            this.rb_Eth.Text = "Ethernet";
            this.rb_Eth.UseVisualStyleBackColor = true;
            this.rb_Eth.CheckedChanged += new System.EventHandler(this.rb_Eth_CheckedChanged);
            // 
            // rb_USB
            // 
            this.rb_USB.AutoSize = true;
            this.rb_USB.Location = new System.Drawing.Point(87, 12);
            this.rb_USB.Name = "rb_USB";
            this.rb_USB.Size = new System.Drawing.Size(47, 17);
            this.rb_USB.TabIndex = 1;
            this.rb_USB.TabStop = true;
            this.rb_USB.Text = "USB";
            this.rb_USB.UseVisualStyleBackColor = true;
            this.rb_USB.CheckedChanged += new System.EventHandler(this.rb_USB_CheckedChanged);
            // 
            // p_Eth
            // 
            this.p_Eth.Controls.Add(this.label1);
            this.p_Eth.Controls.Add(this.tb_IP);
            this.p_Eth.Controls.Add(this.label2);
            this.p_Eth.Controls.Add(this.cb_Port);
            this.p_Eth.Location = new System.Drawing.Point(12, 35);
            this.p_Eth.Name = "p_Eth";
            this.p_Eth.Size = new System.Drawing.Size(133, 54);
            this.p_Eth.TabIndex = 7;
            // 
            // p_USB
            // 
            this.p_USB.Controls.Add(this.label4);
            this.p_USB.Controls.Add(this.cb_USB);
            this.p_USB.Location = new System.Drawing.Point(12, 35);
            this.p_USB.Name = "p_USB";
            this.p_USB.Size = new System.Drawing.Size(133, 54);
            this.p_USB.TabIndex = 2;
            this.p_USB.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(3, 5);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(26, 13);
            this.label4.TabIndex = 3;
            this.label4.Text = "Port";
            // 
            // cb_USB
            // 
            this.cb_USB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cb_USB.FormattingEnabled = true;
            this.cb_USB.Location = new System.Drawing.Point(35, 2);
            this.cb_USB.Name = "cb_USB";
            this.cb_USB.Size = new System.Drawing.Size(92, 21);
            this.cb_USB.TabIndex = 0;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            // 
            // MainWindow
            // 
            this.AcceptButton = this.bu_Start;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(148, 131);
            this.Controls.Add(this.p_USB);
            this.Controls.Add(this.p_Eth);
            this.Controls.Add(this.rb_USB);
            this.Controls.Add(this.rb_Eth);
            this.Controls.Add(this.bu_Start);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainWindow";
            this.Text = "Sitelink Patch";
            this.p_Eth.ResumeLayout(false);
            this.p_Eth.PerformLayout();
            this.p_USB.ResumeLayout(false);
            this.p_USB.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.TextBox tb_IP;
        private System.Windows.Forms.Button bu_Start;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cb_Port;
        private System.Windows.Forms.RadioButton rb_Eth;
        private System.Windows.Forms.RadioButton rb_USB;
        private System.Windows.Forms.Panel p_Eth;
        private System.Windows.Forms.Panel p_USB;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox cb_USB;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
    }
}
