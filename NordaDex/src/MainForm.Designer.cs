/*
 * Holds the designer part of the main form: a web view docked to fill the window, the Load and
 * SizeChanged handlers, and a starting and minimum size of 1200 by 672 set through
 * TransformPixelSize. UIInvoke queues work onto the form's UI thread without waiting for it.
 */
using NordaDex.Core.Logging;
using NordaDex.Forms.Mvp;
using NordaDex.Presenter;
using NordaDex.Properties;
using NordaDex.Views;
using Microsoft.Toolkit.Forms.UI.Controls;
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Toolkit.Win32.UI.Controls;

namespace NordaDex
{
    public partial class MainForm : MvpForm, IMainView
    {
        private System.ComponentModel.IContainer components;
        private Microsoft.Toolkit.Forms.UI.Controls.WebView webView;
        /// <summary>
        /// Raised once per Load with the docked web view; MainPresenter subscribes in its
        /// constructor.
        /// </summary>
        public event Action<IWebView> InitWebview;


        public void UIInvoke(Action action)
        {
            try
            {
                // BeginInvoke returns at once without waiting for the action, and it throws if the
                // form's handle does not exist yet; the catch logs that case instead of passing it
                // to the caller.
                BeginInvoke(action);
            }
            catch (Exception ex)
            {
                Logger.Exception("UIInvoke fail", ex);
            }
        }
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
            this.webView = new Microsoft.Toolkit.Forms.UI.Controls.WebView();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).BeginInit();
            this.SuspendLayout();
            // 
            // webView
            // 
            this.webView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.MinimumSize = new System.Drawing.Size(20, 20);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(1200, 720);
            this.webView.TabIndex = 0;  
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.webView);
            this.Load += new EventHandler(this.OnMainFormLoad);
            ((System.ComponentModel.ISupportInitialize)(this.webView)).EndInit();
            this.ResumeLayout(false);

            this.Size = this.TransformPixelSize(1200, 672);
            this.MinimumSize = this.TransformPixelSize(1200, 672);
            this.SizeChanged += OnMainFormSizeChanged;
        }

        #endregion
    }
}
