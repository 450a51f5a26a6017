/*
 * Builds the main window, restores its saved size and records its native handle in user settings,
 * so a second launch can find the window and bring it forward. On Load it hands the web view to
 * the presenter through InitWebview and moves the window back onto the primary screen's working
 * area. Every resize that is not a minimize writes the size and maximized flag back to settings,
 * and the next start reads them. InvokeInForeground runs an action on the UI thread through a
 * short-lived HideForm.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NordaDex.Core.Logging;
using NordaDex.Forms.Mvp;
using NordaDex.Presenter;
using NordaDex.Properties;
using NordaDex.Views;
using Microsoft.Toolkit.Forms.UI.Controls;

namespace NordaDex
{
    [PresenterBinding(typeof(MainPresenter))]
    public partial class MainForm : MvpForm, IMainView
    {
        public MainForm()
        {
            // Must run first: it sets the designer size and attaches the SizeChanged handler, and
            // RestoreWindowSize then overrides that size.
            this.InitializeComponent();
            this.RestoreWindowSize();
            // Reading Handle creates the native window here in the constructor, so the saved value
            // is a real handle before the form is shown.
            this.SaveCurrentWindowHandle();
        }

        private void RestoreWindowSize()
        {
            try
            {
                // Stays false until the first saved resize, so a first launch keeps the designer
                // size of 1200 by 672.
                if (Settings.Default.MainFormSizeOverride)
                {
                    
                    
                    if (Settings.Default.MainFormIsMax)
                    {
                        this.WindowState = FormWindowState.Maximized;
                    }
                    else
                    {
                        // Setting Size raises SizeChanged, which writes the same values back to
                        // settings.
                        this.Size = new Size(Settings.Default.MainFormWidth, Settings.Default.MainFormHeight);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Exception("Restore fail", ex);
            }
        }
        private void SaveCurrentWindowHandle()
        {
            try
            {
                Properties.Settings.Default.LastWindowHandle = (int)this.Handle;
                Properties.Settings.Default.Save();
            }
            catch(System.Exception ex)
            {
                Logger.Exception("Save window handle fail", ex);
            }
            
        }

        private void OnMainFormLoad(object sender, System.EventArgs e)
        {
            this.InitWebview?.Invoke(this.webView);

            //if the bottom of form is outside the working area, move it up to fit on the screen
            if (this.Bottom > Screen.PrimaryScreen.WorkingArea.Bottom)
            {
                // Example: working area from 0 to 1040, Top 500 and height 672 give Bottom 1172, so
                // Top becomes max(0, 500 - 1172 + 1040) = 368 and the bottom edge lands at 1040; a
                // form taller than the working area is pinned at the working area's top.
                this.Top = Math.Max(Screen.PrimaryScreen.WorkingArea.Top, this.Top - this.Bottom + Screen.PrimaryScreen.WorkingArea.Bottom);
            }

            //if the right of form is outside the working area, move it left to fit on the screen
            if (this.Right > Screen.PrimaryScreen.WorkingArea.Right)
            {
                this.Left = Math.Max(Screen.PrimaryScreen.WorkingArea.Left, this.Left - this.Right + Screen.PrimaryScreen.WorkingArea.Right);
            }
        }
        private void OnMainFormSizeChanged(object sender, System.EventArgs e)
        {
            try
            {
                // Returning early keeps the minimized size and state from overwriting the size
                // that will be restored.
                if (this.WindowState == FormWindowState.Minimized)
                {
                    return;
                }

                Settings.Default.MainFormSizeOverride = true;
                Settings.Default.MainFormWidth = this.Width;
                Settings.Default.MainFormHeight = this.Height;
                // While maximized, the saved width and height are the maximized ones;
                // RestoreWindowSize reads only the flag in that case.
                Settings.Default.MainFormIsMax = (this.WindowState == FormWindowState.Maximized);
                Settings.Default.Save();
            }
            catch (System.Exception ex)
            {
                Logger.Exception("Save size change fail", ex);
            }
            
        }

        public void InvokeInForeground(System.Action action)
        {
            this.BeginInvoke(new Action(() => 
            {
                try
                {
                    // The HideForm is disposed as soon as Show returns, and the whole call runs
                    // later on the UI thread because it is queued with BeginInvoke.
                    using (HideForm f = new HideForm(action))
                    {
                        f.Show();
                    }
                }
                catch(System.Exception ex)
                {
                    Logger.Exception("Create hide window failed.", ex);
                }
            }));
        }
    }
}
