namespace ExportTool
{
    partial class ExportForm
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
            this.lblOutputFolder = new System.Windows.Forms.Label();
            this.txtOutputFolder = new System.Windows.Forms.TextBox();
            this.btnSmExport = new System.Windows.Forms.Button();
            this.btnRsExport = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblOutputFolder
            // 
            this.lblOutputFolder.AutoSize = true;
            this.lblOutputFolder.Location = new System.Drawing.Point(12, 15);
            this.lblOutputFolder.Name = "lblOutputFolder";
            this.lblOutputFolder.Size = new System.Drawing.Size(75, 13);
            this.lblOutputFolder.TabIndex = 0;
            this.lblOutputFolder.Text = "Output folder :";
            // 
            // txtOutputFolder
            // 
            this.txtOutputFolder.Location = new System.Drawing.Point(100, 12);
            this.txtOutputFolder.Name = "txtOutputFolder";
            this.txtOutputFolder.Size = new System.Drawing.Size(372, 20);
            this.txtOutputFolder.TabIndex = 1;
            // 
            // btnSmExport
            // 
            this.btnSmExport.Location = new System.Drawing.Point(12, 45);
            this.btnSmExport.Name = "btnSmExport";
            this.btnSmExport.Size = new System.Drawing.Size(225, 30);
            this.btnSmExport.TabIndex = 2;
            this.btnSmExport.Text = "Export System Manager database";
            this.btnSmExport.UseVisualStyleBackColor = true;
            this.btnSmExport.Click += new System.EventHandler(this.btnSmExport_Click);
            // 
            // btnRsExport
            // 
            this.btnRsExport.Location = new System.Drawing.Point(247, 45);
            this.btnRsExport.Name = "btnRsExport";
            this.btnRsExport.Size = new System.Drawing.Size(225, 30);
            this.btnRsExport.TabIndex = 3;
            this.btnRsExport.Text = "Export Recording Server database";
            this.btnRsExport.UseVisualStyleBackColor = true;
            this.btnRsExport.Click += new System.EventHandler(this.btnRsExport_Click);
            // 
            // ExportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 87);
            this.Controls.Add(this.lblOutputFolder);
            this.Controls.Add(this.txtOutputFolder);
            this.Controls.Add(this.btnSmExport);
            this.Controls.Add(this.btnRsExport);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "ExportForm";
            this.Text = "SSM 1.60 Export Tool";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblOutputFolder;
        private System.Windows.Forms.TextBox txtOutputFolder;
        private System.Windows.Forms.Button btnSmExport;
        private System.Windows.Forms.Button btnRsExport;
    }
}
