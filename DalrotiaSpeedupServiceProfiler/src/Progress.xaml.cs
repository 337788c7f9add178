namespace Dalrotia.Speedup.ServiceProfiler
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Markup;

    using Dalrotia.Speedup.WinServices;

    /// <summary>
    /// Interaction logic for Progress.xaml
    /// </summary>
    public partial class Progress : Window
    {
        /// <summary>
        /// The language of the window, when not empty
        /// </summary>
        public static string languageID;

        /// <summary>
        /// Started once the window is shown
        /// </summary>
        public Thread ThreadToStart { get; set; }

        public Progress()
        {
            this.InitializeComponent();
            if (!string.IsNullOrEmpty(languageID))
            {
                this.Language = XmlLanguage.GetLanguage(languageID);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (this.ThreadToStart != null)
            {
                this.ThreadToStart.Start();
            }
        }

        /// <summary>
        /// Shows the step and the service at hand; closes the window at 100.
        /// </summary>
        public void Update(int percentage, bool start, IServiceBase service)
        {
            this.progressBar.Value = percentage;
            this.serviceName.Text = service == null ? "" : service.Name;
            if (percentage == 100)
            {
                this.Close();
            }
        }
    }
}
