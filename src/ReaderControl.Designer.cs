namespace KePubReaderControl
{
    partial class ReaderControl
    {

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label _designerPlacementLabel;
        private System.Windows.Forms.Panel _viewPanel;

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The embedded browser is not part of components, so it is not disposed here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._designerPlacementLabel = new System.Windows.Forms.Label();
            this._viewPanel = new System.Windows.Forms.Panel();
            this._viewPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _designerPlacementLabel
            // 
            this._designerPlacementLabel.AutoSize = true;
            this._designerPlacementLabel.Location = new System.Drawing.Point(155, 120);
            this._designerPlacementLabel.Name = "_designerPlacementLabel";
            this._designerPlacementLabel.Size = new System.Drawing.Size(198, 13);
            this._designerPlacementLabel.TabIndex = 0;
            this._designerPlacementLabel.Text = "This is the Welnemex ePub Reader control";
            // 
            // _viewPanel
            // 
            this._viewPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._viewPanel.Controls.Add(this._designerPlacementLabel);
            this._viewPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._viewPanel.Location = new System.Drawing.Point(0, 0);
            this._viewPanel.Name = "_viewPanel";
            this._viewPanel.Size = new System.Drawing.Size(492, 262);
            this._viewPanel.TabIndex = 1;
            // 
            // ReaderControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._viewPanel);
            this.Name = "ReaderControl";
            this.Size = new System.Drawing.Size(492, 262);
            this._viewPanel.ResumeLayout(false);
            this._viewPanel.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
