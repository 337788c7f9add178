namespace Dalrotia.Speedup.ServiceProfiler
{
    using System;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using System.Windows;

    using static Dalrotia.Speedup.Common.Log;
    using Dalrotia.Speedup.WinServices;

    /// <summary>
    /// Interaction logic for Compare.xaml
    /// </summary>
    public partial class Compare : Window
    {
        /// <summary>
        /// Timer to update the compare window
        /// </summary>
        private System.Windows.Forms.Timer update = new System.Windows.Forms.Timer();

        /// <summary>
        /// Contains the original state of the program
        /// </summary>
        private Dictionary<string, IServiceBase> orgState;

        /// <summary>
        /// Profiles object
        /// </summary>
        private ProfileManager profiles;

        /// <summary>
        /// If permanent the program will use the persistent service information
        /// </summary>
        private bool permanent;

        /// <summary>
        /// Initializes a new instance of the <see cref="Compare"/> class. 
        /// </summary>
        /// <param name="orgState"> The original state of the program
        /// </param>
        /// <param name="profiles"> Profiles object
        /// </param>
        /// <param name="permanent"> If permanent the program will use the persistent service information
        /// </param>
        /// <param name="title"> The window title
        /// </param>
        public Compare(Dictionary<string, IServiceBase> orgState, ProfileManager profiles, bool permanent, string title)
        {
            // InitializeComponent must run first so diffList and the other named elements exist
            // before the timer can tick and bind to them.
            this.InitializeComponent();

            this.Title = title;

            this.orgState = orgState;
            this.profiles = profiles;
            this.permanent = permanent;

            // The interval is in milliseconds, so the difference is recomputed once a second. A
            // Windows Forms timer raises Tick on the thread that created it, so the handler can
            // touch WPF elements without dispatching.
            this.update.Interval = 1000;
            this.update.Tick += new EventHandler(this.Update_Tick);
            // Closing the window disposes the timer, which stops it.
            this.update.Start();
            this.Closed += (sender, e) => this.update.Dispose();
        }

        /// <summary>
        /// Primitive data binding
        /// </summary>
        /// <param name="sender">
        /// Sender object
        /// </param>
        /// <param name="e">
        /// Event args
        /// </param>
        private void Update_Tick(object sender, EventArgs e)
        {
            // The whole difference is rebuilt on every tick rather than patched in place. The
            // original state passed in at construction is the fixed baseline each time.
            Dictionary<string, IServiceDiff> diff = this.profiles.GetDifference(this.orgState, this.permanent, LogLevel.Debug);
            // Replacing the DataContext makes the ListBox re-read ItemsSource from a fresh
            // collection each second. The list is fully regenerated rather than updated item by
            // item.
            this.diffList.DataContext = diff.Values;
        }
    }
}
