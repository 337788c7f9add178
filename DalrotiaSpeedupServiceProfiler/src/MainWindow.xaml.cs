/*
 * Shows service profiles and the machine's Windows services, and runs profile activation,
 * deactivation and restore. One ProfileManager backs every handler: it loads the profiles into
 * RuleList, supplies the services bound to both service views, and holds the current profile. A
 * timer updates each service and refreshes the shared view. Long operations first open a Progress
 * window via showProgress, subscribe p_ActivationProgress, then run on a new thread, whose reports
 * are marshalled back to the UI thread through the progress window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dalrotia.Speedup.Common;
using Dalrotia.Speedup.WinServices;
using SpeedupInfo;
using WinForm = System.Windows.Forms;

namespace Dalrotia.Speedup.ServiceProfiler
{
    /// <summary>
    /// Service manager UI
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every handler; CurrentProfile read here decides what UpdateProfile and
        /// DeactivateClick show and act on.
        /// </summary>
        readonly ProfileManager profiles = new ProfileManager(new ServiceConfigurator());
        /// <summary>
        /// Filled once in Window_Loaded and bound to both service views, so a single view refresh
        /// in the timer handler covers both.
        /// </summary>
        public ObservableCollection<IWinService> Services1 = new ObservableCollection<IWinService>();
        /// <summary>
        /// A WinForms timer raises Tick on the thread that started it, here the UI thread, so the
        /// service updates and view refresh need no dispatcher.
        /// </summary>
        readonly WinForm.Timer serviceStateUpdate = new WinForm.Timer();
        /// <summary>
        /// Null until the first operation; each showProgress replaces it, and p_ActivationProgress
        /// always reports to the most recent window.
        /// </summary>
        Progress progress = null;
        
        public MainWindow()
        {
            InitializeComponent();

            // Each item's Tag keeps its IProfile so the selection handlers and ActivateClick can
            // cast it back.
            RuleList.Items.Clear();
            foreach (IProfile profile in profiles.LoadProfiles(new DefinitionFileLoaderClass(), new RegistryServiceSettings()).Values)
            {
                ListBoxItem item = new ListBoxItem();
                item.Content = profile.Name;
                item.Tag = profile;
                RuleList.Items.Add(item);
            }

            Services_1.DataContext = Services1;
            ServicesTree.DataContext = Services1;
        }

        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Dbg(Log.LogLevel.Trace, "Window_Loaded");
            // Runs before the services load so the active profile name and permanence flag show at
            // once.
            UpdateProfile();

            Log.Dbg(Log.LogLevel.Trace, "load...");
            foreach (IWinService ws in profiles.GetWindowsServices().Values)
            {
                Services1.Add(ws);
            }
            Log.Dbg(Log.LogLevel.Trace, "...load");

            // Started only after the collection is filled, so every tick (each 1700 ms) has
            // services to update.
            serviceStateUpdate.Interval = 1700;
            serviceStateUpdate.Tick += serviceStateUpdate_Tick;
            serviceStateUpdate.Start();
        }

       
        private void serviceStateUpdate_Tick(object sender, EventArgs e)
        {
            Log.Dbg(Log.LogLevel.Trace, "serviceStateUpdate_Tick...");
            
            foreach (IWinService ws in Services1)
            {
                ws.Update();
            }

            // ObservableCollection only signals adds and removes, not changes inside an item, so
            // the collection's view, which both lists share, is refreshed to show the new states,
            // and listeners are told that the state of the services was refreshed.
            CollectionViewSource.GetDefaultView(Services1).Refresh();
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Services1"));
            }

            Log.Dbg(Log.LogLevel.Trace, "...serviceStateUpdate_Tick");
        }


        private void RuleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cleared before the check so a selection that adds nothing leaves the list empty.
            Services.Items.Clear();
            if (e.AddedItems.Count > 0)
            {
                // Only the first newly selected profile is listed.
                IProfile profile = (IProfile)((ListBoxItem)e.AddedItems[0]).Tag;
                foreach (IServiceBase service in profile.Services.Values)
                {
                    ListBoxItem item = new ListBoxItem();
                    item.Content = service.Name;
                    item.Tag = service;
                    Services.Items.Add(item);
                }
            }
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Called on the UI thread, from Window_Loaded and inside each dispatched progress report,
        /// so the display follows CurrentProfile while a profile is being switched.
        /// </summary>
        private void UpdateProfile()
        {
            Log.Dbg(Log.LogLevel.Trace, "UpdateProfile...");
            if (profiles == null)
            {
                Log.Dbg(Log.LogLevel.Error, "UpdateProfile no manager");
                return;
            }

            if (profiles.CurrentProfile == null)
            {
                // With no current profile the display is blanked, not left showing a previous one.
                Active.Text = "";
                Permanent.IsChecked = false;
                Log.Dbg(Log.LogLevel.Trace, "UpdateProfile no profile");
                return;
            }
            
            Active.Text = profiles.CurrentProfile.Name;
            // Overwrites whatever the user had ticked, so after an activation the box shows the
            // stored flag.
            Permanent.IsChecked = profiles.CurrentProfile.IsPermanent;

            Log.Dbg(Log.LogLevel.Trace, "...UpdateProfile");
        }


        private void DeactivateClick(object sender, RoutedEventArgs e)
        {
            if (profiles.CurrentProfile == null)
            {
                return;
            }

            showProgress();
            // Subscribed before the thread starts so no early progress report is lost.
            profiles.CurrentProfile.ActivationProgress += p_ActivationProgress;

            Thread thread = new Thread(() => 
            {
                profiles.CurrentProfile.Deactivate();
            });
            thread.Start();
        }

        private void showProgress()
        {
            // show progress
            progress = new Progress();
            progress.WindowStartupLocation = WindowStartupLocation.Manual;
            // The point (0, ActualHeight) is the control's bottom-left corner, so the window opens
            // just below Permanent in screen coordinates.
            Point pos = Permanent.PointToScreen(new Point(0, Permanent.ActualHeight));
            progress.Top = pos.Y;
            progress.Left = pos.X;
            progress.Show();
        }


        private void ActivateClick(object sender, RoutedEventArgs e)
        {
            if (RuleList.SelectedIndex < 0)
            {
                return;
            }

            showProgress();

            // Read here on the UI thread because the worker thread cannot read WPF controls; the
            // lambda captures the plain bool.
            bool permanent = Permanent.IsChecked == true;
            IProfile selection = (IProfile)((ListBoxItem)RuleList.SelectedItem).Tag;
            selection.ActivationProgress += p_ActivationProgress;

            Thread thread = new Thread(() => 
            {
                selection.Activate(permanent);
            });
            thread.Start();
        }


        /// <summary>
        /// Handle progress changes
        /// </summary>
        void p_ActivationProgress(IProfileBase sender, int percentage, bool start, IServiceBase service)
        {
            Log.Dbg(Log.LogLevel.Trace, "p_ActivationProgress...");
            // Invoked from the worker thread; Invoke blocks it until the window and profile
            // display are updated, keeping reports in order.
            progress.Dispatcher.Invoke(() =>
            {
                progress.Update(percentage, start, service);
                UpdateProfile();
            });
            // Each click adds the handler again, so removing it after a run reports 100 keeps one
            // subscription per run of a profile.
            if (percentage == 100)
            {
                sender.ActivationProgress -= p_ActivationProgress;
            }
            Log.Dbg(Log.LogLevel.Trace, "...p_ActivationProgress");
        }


        private void Services_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Dependencies.Items.Clear();
            if (e.AddedItems.Count > 0)
            {
                IWinService ws;
                // The list item's Content is the service name set in RuleList_SelectionChanged; a
                // name without an installed service leaves Dependencies empty.
                if (profiles.GetWindowsServices().TryGetValue((string)((ListBoxItem)e.AddedItems[0]).Content, out ws))
                {
                    foreach (IWinService dep in ws.Dependencies.Values)
                    {
                        Dependencies.Items.Add(dep.Name);
                    }
                }
            }
        }


        // Export all known services into a file
        private void Export1_Click(object sender, RoutedEventArgs e)
        {
            WinForm.SaveFileDialog saveDialog = new WinForm.SaveFileDialog();
            // For a machine named PC1 this suggests services.PC1.csv.
            saveDialog.FileName = "services." + Environment.MachineName + ".csv";
            saveDialog.Filter = "Exported services (*.csv)|*.csv";
            if (saveDialog.ShowDialog() == WinForm.DialogResult.OK)
            {
                // Writes the states held in memory, as last refreshed by the timer.
                ProfileManager.ExportServicesToFile(Services1, saveDialog.FileName);                
            }
        }

        // Restore original service settings
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            showProgress();

            RestoreFile rf = new RestoreFile(profiles);
            // Restore reports through the same handler as activation, so the same progress window
            // and display update apply.
            rf.ActivationProgress += p_ActivationProgress;
            Thread thread = new Thread(() => 
            {
                rf.RestoreFullBackup();
            });
            thread.Start();
        }


        // Compare active profile with an exported state
        private void Compare_Click(object sender, RoutedEventArgs e)
        {
            WinForm.OpenFileDialog openDialog = new WinForm.OpenFileDialog();
            openDialog.Filter = "Exported services (*.csv)|*.csv|Restore profiles (*.srp)|*.srp";
            if (openDialog.ShowDialog() == WinForm.DialogResult.OK)
            {
                // Both file kinds offered in the filter are read by the same loader.
                Dictionary<string, IServiceBase> services = ProfileManager.LoadServicesFromExportFile(openDialog.FileName);
                Compare cw = new Compare(services, profiles, Permanent.IsChecked == true, openDialog.FileName);
                cw.Show();
            }
        }


        // Compare profile defintion with current one
        private void CompareToProfile_Click(object sender, RoutedEventArgs e)
        {
            if (RuleList.SelectedIndex < 0)
            {
                return;
            }

            IProfile profile = (IProfile)((ListBoxItem)RuleList.SelectedItem).Tag;
            Dictionary<string, IServiceBase> definitionServices = new Dictionary<string,IServiceBase>();
            
            // Keyed by service name; two services with the same name in one profile make Add
            // throw.
            foreach (IServiceBase sb in profile.Services.Values)
            {
                definitionServices.Add(sb.Name, sb);
            }

            // The profile name takes the place that a file name has in Compare_Click.
            Compare cw = new Compare(definitionServices, profiles, Permanent.IsChecked == true, profile.Name);
            cw.Show();
        }
    }
}
