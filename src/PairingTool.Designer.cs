namespace Configurator
{
    partial class PairingTool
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

        private void InitializeComponent()
        {
            System.Windows.Forms.Label label3;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PairingTool));
            this.lbl_ComPort = new System.Windows.Forms.Label();
            this.btn_Connect = new System.Windows.Forms.Button();
            this.cbo_Devices = new System.Windows.Forms.ComboBox();
            this.txt_Serial1 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txt_Pin = new System.Windows.Forms.TextBox();
            this.btn_Commission = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.rtb_Output = new System.Windows.Forms.RichTextBox();
            this.prg_ProgressBar = new System.Windows.Forms.ProgressBar();
            this.txt_CfgFile = new System.Windows.Forms.TextBox();
            this.btn_CfgFile = new System.Windows.Forms.Button();
            this.btn_KeyFile = new System.Windows.Forms.Button();
            this.txt_KeyFile = new System.Windows.Forms.TextBox();
            this.txt_Serial2 = new System.Windows.Forms.TextBox();
            this.txt_Serial3 = new System.Windows.Forms.TextBox();
            this.txt_Serial4 = new System.Windows.Forms.TextBox();
            this.btn_Config_Edit = new System.Windows.Forms.Button();
            label3 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label4 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(label4, "label4");
            label4.Name = "label4";
            // 
            // lbl_ComPort
            // 
            resources.ApplyResources(this.lbl_ComPort, "lbl_ComPort");
            this.lbl_ComPort.Name = "lbl_ComPort";
            // 
            // btn_Connect
            // 
            resources.ApplyResources(this.btn_Connect, "btn_Connect");
            this.btn_Connect.Name = "btn_Connect";
            this.btn_Connect.UseVisualStyleBackColor = true;
            this.btn_Connect.Click += new System.EventHandler(this.btn_Connect_Click);
            // 
            // cbo_Devices
            // 
            resources.ApplyResources(this.cbo_Devices, "cbo_Devices");
            this.cbo_Devices.FormattingEnabled = true;
            this.cbo_Devices.Name = "cbo_Devices";
            // 
            // txt_Serial1
            // 
            resources.ApplyResources(this.txt_Serial1, "txt_Serial1");
            this.txt_Serial1.Name = "txt_Serial1";
            this.txt_Serial1.TextChanged += new System.EventHandler(this.txt_Serial1_TextChanged);
            this.txt_Serial1.Enter += new System.EventHandler(this.txt_Serial1_Enter);
            this.txt_Serial1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txt_Serial1_KeyPress);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // txt_Pin
            // 
            resources.ApplyResources(this.txt_Pin, "txt_Pin");
            this.txt_Pin.Name = "txt_Pin";
            this.txt_Pin.Enter += new System.EventHandler(this.txt_Pin_Enter);
            // 
            // btn_Commission
            // 
            resources.ApplyResources(this.btn_Commission, "btn_Commission");
            this.btn_Commission.Name = "btn_Commission";
            this.btn_Commission.UseVisualStyleBackColor = true;
            this.btn_Commission.Click += new System.EventHandler(this.btn_Commission_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.rtb_Output);
            this.groupBox1.Controls.Add(this.prg_ProgressBar);
            this.groupBox1.Controls.Add(this.btn_Commission);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // rtb_Output
            // 
            resources.ApplyResources(this.rtb_Output, "rtb_Output");
            this.rtb_Output.Name = "rtb_Output";
            // 
            // prg_ProgressBar
            // 
            resources.ApplyResources(this.prg_ProgressBar, "prg_ProgressBar");
            this.prg_ProgressBar.Maximum = 7;
            this.prg_ProgressBar.Name = "prg_ProgressBar";
            this.prg_ProgressBar.Step = 1;
            // 
            // txt_CfgFile
            // 
            resources.ApplyResources(this.txt_CfgFile, "txt_CfgFile");
            this.txt_CfgFile.Name = "txt_CfgFile";
            // 
            // btn_CfgFile
            // 
            resources.ApplyResources(this.btn_CfgFile, "btn_CfgFile");
            this.btn_CfgFile.Name = "btn_CfgFile";
            this.btn_CfgFile.UseVisualStyleBackColor = true;
            this.btn_CfgFile.Click += new System.EventHandler(this.btn_CfgFile_Click);
            // 
            // btn_KeyFile
            // 
            resources.ApplyResources(this.btn_KeyFile, "btn_KeyFile");
            this.btn_KeyFile.Name = "btn_KeyFile";
            this.btn_KeyFile.UseVisualStyleBackColor = true;
            this.btn_KeyFile.Click += new System.EventHandler(this.btn_KeyFile_Click);
            // 
            // txt_KeyFile
            // 
            resources.ApplyResources(this.txt_KeyFile, "txt_KeyFile");
            this.txt_KeyFile.Name = "txt_KeyFile";
            // 
            // txt_Serial2
            // 
            resources.ApplyResources(this.txt_Serial2, "txt_Serial2");
            this.txt_Serial2.Name = "txt_Serial2";
            this.txt_Serial2.TextChanged += new System.EventHandler(this.txt_Serial2_TextChanged);
            this.txt_Serial2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txt_Serial2_KeyPress);
            // 
            // txt_Serial3
            // 
            resources.ApplyResources(this.txt_Serial3, "txt_Serial3");
            this.txt_Serial3.Name = "txt_Serial3";
            this.txt_Serial3.TextChanged += new System.EventHandler(this.txt_Serial3_TextChanged);
            this.txt_Serial3.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txt_Serial3_KeyPress);
            // 
            // txt_Serial4
            // 
            resources.ApplyResources(this.txt_Serial4, "txt_Serial4");
            this.txt_Serial4.Name = "txt_Serial4";
            this.txt_Serial4.TextChanged += new System.EventHandler(this.txt_Serial4_TextChanged);
            // 
            // btn_Config_Edit
            // 
            resources.ApplyResources(this.btn_Config_Edit, "btn_Config_Edit");
            this.btn_Config_Edit.Name = "btn_Config_Edit";
            this.btn_Config_Edit.UseVisualStyleBackColor = true;
            this.btn_Config_Edit.Click += new System.EventHandler(this.btn_Config_Edit_Click);
            // 
            // PairingTool
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btn_Config_Edit);
            this.Controls.Add(this.txt_Serial4);
            this.Controls.Add(this.txt_Serial3);
            this.Controls.Add(this.txt_Serial2);
            this.Controls.Add(label4);
            this.Controls.Add(this.btn_KeyFile);
            this.Controls.Add(this.txt_KeyFile);
            this.Controls.Add(label3);
            this.Controls.Add(this.btn_CfgFile);
            this.Controls.Add(this.txt_CfgFile);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txt_Pin);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txt_Serial1);
            this.Controls.Add(this.btn_Connect);
            this.Controls.Add(this.lbl_ComPort);
            this.Controls.Add(this.cbo_Devices);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "PairingTool";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button btn_Connect;
        private System.Windows.Forms.ComboBox cbo_Devices;
        private System.Windows.Forms.TextBox txt_Serial1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txt_Pin;
        private System.Windows.Forms.Button btn_Commission;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.RichTextBox rtb_Output;
        private System.Windows.Forms.ProgressBar prg_ProgressBar;
        private System.Windows.Forms.TextBox txt_CfgFile;
        private System.Windows.Forms.Button btn_CfgFile;
        private System.Windows.Forms.Button btn_KeyFile;
        private System.Windows.Forms.TextBox txt_KeyFile;
        private System.Windows.Forms.TextBox txt_Serial2;
        private System.Windows.Forms.TextBox txt_Serial3;
        private System.Windows.Forms.TextBox txt_Serial4;
        private System.Windows.Forms.Button btn_Config_Edit;
        private System.Windows.Forms.Label lbl_ComPort;
    }
}
