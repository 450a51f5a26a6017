/*
 * Serves as a base form that applies its designer defaults, creates the presenter named by its
 * binding attribute, then darkens the title bar through the desktop window manager. A scale factor
 * fixed at construction lets subclasses convert pixel sizes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace NordaDex.Forms.Mvp
{
    public class MvpForm : Form, IView
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private readonly PresenterBinder presenterBinder = new PresenterBinder();
        /// <summary>
        /// Primary screen width in Forms units over WPF device-independent units; for example, 1920
        /// / 1280 gives 1.5.
        /// </summary>
        private double scaleFactor = Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;

        public MvpForm()
        {
            InitializeComponent();

            // Binding after InitializeComponent hands the presenter an already laid-out view.
            presenterBinder.PerformBinding(this);
            UseImmersiveDarkMode();
        }

        protected System.Drawing.Size TransformPixelSize(int width, int height)
        {
            // Fractions are truncated: with a factor of 1.5, (201, 100) becomes (301, 150).
            return new System.Drawing.Size((int)(width * scaleFactor), (int)(height * scaleFactor));
        }

        protected void UseImmersiveDarkMode()
        {
            var trueValue = 0x01;
            DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref trueValue, sizeof(int));
        }

        private System.ComponentModel.IContainer components;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MvpForm));
            SuspendLayout();
            //
            // MvpForm
            //
            ClientSize = new System.Drawing.Size(292, 212);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "NordaDex";
            Text = "NordaDex";
            ResumeLayout(false);

        }
        #endregion
    }
}
