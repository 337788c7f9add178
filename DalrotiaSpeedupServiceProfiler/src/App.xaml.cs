/*
 * Runs one service-profile action chosen by command-line switches, then ends the process with an
 * exit code. The constructor parses the arguments, builds a ProfileManager over a service
 * configurator and takes a full backup. It then tries the actions in a fixed priority order:
 * export, UI, restore, deactivate, a license check, then apply profile, and finally reports an
 * invalid parameter. Most outcomes exit with 3, including an invalid license or an unknown
 * profile. A missing action exits with 87, a failed profile activation with 1064 and any other
 * exception with 310. With /progressUI, the work goes on a thread handed to the Progress dialog,
 * and progress events are marshalled to that dialog's dispatcher.
 */
namespace Dalrotia.Speedup.ServiceProfiler
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using System.Windows;

	using Dalrotia.Speedup.Common;
	using Dalrotia.Speedup.WinServices;

	using SpeedupInfo;

	public partial class App : Application
	{
		bool showUI;
		bool showProgress;
		bool permanent;
		bool deactivate;
		bool exportCurrentServiceList;
		Progress progress;
		/// <summary>
		/// Set from /top= and /left=. Zero means not given or not parsable.
		/// </summary>
		int top;
		int left;
		/// <summary>
		/// Empty means no profile was requested, so the apply branch below is skipped.
		/// </summary>
		string profile = "";
		bool update;
		bool restoreOrgState;
		public App()
		{
			try
			{
				System.Console.WriteLine("started");
				Dalrotia.Speedup.Common.Log.Init("");
				this.ParseCommandLine();

				ProfileManager profiles = new ProfileManager(new Dalrotia.Speedup.WinServices.ServiceConfigurator());

				// Runs on every start, before any branch, so export and UI runs also take a
				// backup.
				RestoreFile.FullBackup(profiles);

				if (this.exportCurrentServiceList)
				{
					// The file name is relative, so it resolves against the current working
					// directory, e.g. services.PC01.csv.
					ProfileManager.ExportServicesToFile(profiles.GetWindowsServices().Values, "services." + Environment.MachineName + ".csv");
					Current.Shutdown(3);
					return;
				}

				if (showUI)
				{
					Log.Dbg(Log.LogLevel.INFO, "showUI");  
					MainWindow w = new MainWindow();
					w.ShowDialog();
					System.Console.WriteLine("success");
					Current.Shutdown(3);
					return;
				}

				// Create progress dialog
				if (showProgress)
				{
					Log.Dbg(Log.LogLevel.INFO, "showProgress");  
					this.progress = new Progress();
					// Both values must be nonzero. For example, /top=0 /left=200 keeps the default
					// placement.
					if (this.top != 0 && this.left != 0)
					{
						this.progress.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
						this.progress.Top = this.top;
						this.progress.Left = this.left;
					}
				}

				if (restoreOrgState)
				{
					RestoreFile rf = new RestoreFile(profiles);
					if (showProgress)
					{
						// Subscribed before the work starts, so every reported percentage reaches
						// the console and the dialog.
						rf.ActivationProgress += this.p_ActivationProgress;
						// The thread is stored in ThreadToStart and is not started here.
						// ShowDialog blocks until the dialog closes, so Shutdown runs only after
						// that.
						this.progress.ThreadToStart = new Thread(
							new ThreadStart(
								delegate {
									Log.Dbg(Log.LogLevel.DEBUG_NoLog, "Restore thread started");
									Log.Dbg(Log.LogLevel.INFO, "restore");  
									rf.RestoreFullBackup();
								}
							)
						);

						Log.Dbg(Log.LogLevel.DEBUG_NoLog, "Starting progress dialog");
						this.progress.ShowDialog();
					}
					else
					{
						Log.Dbg(Log.LogLevel.INFO, "restore");  
						rf.RestoreFullBackup();
					}

					Current.Shutdown(3);
					return;
				}

				if (deactivate)
				{
					Log.Dbg(Log.LogLevel.INFO, "deactivate");
					// Subscribed in both modes, so percentages are printed to the console even
					// without the dialog.
					profiles.CurrentProfile.ActivationProgress += this.p_ActivationProgress;
					if (showProgress)
					{
						this.progress.ThreadToStart = new Thread(
							new ThreadStart(
								delegate
									{
										Log.Dbg(Log.LogLevel.DEBUG_NoLog, "Deactivation thread started");
										profiles.CurrentProfile.Deactivate();
									}
							)
						);

						Log.Dbg(Log.LogLevel.DEBUG_NoLog, "Starting progress dialog");
						this.progress.ShowDialog();
					}
					else
					{
						profiles.CurrentProfile.Deactivate();
					}
					System.Console.WriteLine("success");
					Current.Shutdown(3);
					return;
				}

				//checks if the license is valid
				if (!License.IsValid)
				{
					Log.Dbg(Log.LogLevel.ERROR, "Invalid License: "+License.CurrentLicense);
					System.Console.WriteLine("failed: Invalid License: "+License.CurrentLicense);
					Current.Shutdown(3);
					return;
				}

				// apply profile
				if (profile.Length > 0)
				{
					Log.Dbg(Log.LogLevel.INFO, "apply profile");
					try
					{
						Dictionary<string, IProfile> p = profiles.LoadProfiles(new DefinitionFileLoaderClass(), new RegistryServiceSettings());
						// An unknown name throws KeyNotFoundException, which is caught below and
						// exits with 3.
						IProfile profileToBeActivated = p[profile];

						profileToBeActivated.ActivationProgress += this.p_ActivationProgress;
						if (showProgress)
						{
							this.progress.ThreadToStart = new Thread(
								new ThreadStart(
									delegate
										{
											Log.Dbg(Log.LogLevel.DEBUG_NoLog, "Activation thread started");
											if (update)
											{
												profileToBeActivated.Activate(permanent);
											}
											else
											{
												profileToBeActivated.Activate(permanent);
											}
										}
								)
							);

							Log.Dbg(Log.LogLevel.DEBUG_NoLog, "Starting progress dialog");
							this.progress.ShowDialog();
						}
						else
						{
							if (update)
							{
								profileToBeActivated.Activate(permanent);
							}
							else
							{
								profileToBeActivated.Activate(permanent);
							}
						}
					}
					catch (KeyNotFoundException)
					{
						System.Console.WriteLine("profile not found");
						Current.Shutdown(3);
						return;
					}
					catch (Exception e)
					{
						System.Console.WriteLine("Failed: " + e.Message);
						Current.Shutdown(1064);
						return;
					}

					System.Console.WriteLine("success");
					Current.Shutdown(3);
					return;
				}
				// Reached when no action switch was given and no /profile= value is present.
				System.Console.WriteLine("invalid parameter");
				Current.Shutdown(87);
			}
			catch(System.Exception e)
			{
				Log.Dbg(Log.LogLevel.ERROR, e.Message);
				System.Console.WriteLine("FatalError:"+ e.Message);
				var eventParameters = new Dictionary<string, string>();
				eventParameters.Add("Process", Process.GetCurrentProcess().ProcessName);
				eventParameters.Add("Message", e.Message);
				MixpanelReporting.SendEvent(MixpanelReporting.Events.ExceptionOccured, eventParameters);

				Current.Shutdown(310);
			}
		}

		private void ParseCommandLine()
		{
			System.Collections.Generic.List<string> args = new System.Collections.Generic.List<string>();

			// The first element is the executable path. It is scanned with the rest but matches no
			// switch.
			args.AddRange(Environment.GetCommandLineArgs());

			// optional params
			showUI = args.Contains("/ui", StringComparer.OrdinalIgnoreCase);
			showProgress = args.Contains("/progressUI", StringComparer.OrdinalIgnoreCase);
			permanent = args.Contains("/permanent", StringComparer.OrdinalIgnoreCase);
			deactivate = args.Contains("/deactivate", StringComparer.OrdinalIgnoreCase);
			exportCurrentServiceList = args.Contains("/exportCurrentServiceList", StringComparer.OrdinalIgnoreCase);

			update = args.Contains("/update", StringComparer.OrdinalIgnoreCase);
			restoreOrgState = args.Contains("/restore", StringComparer.OrdinalIgnoreCase);

			// Each prefix option is checked on every argument, so a repeated option keeps its last
			// value.
			foreach (string s in args)
			{
				if (s.StartsWith("/profile=", StringComparison.OrdinalIgnoreCase))
				{
					profile = s.Substring("/profile=".Length);
				}

				if (s.StartsWith("/top=", StringComparison.OrdinalIgnoreCase))
				{
					// On a parse failure TryParse stores 0. For example, "/top=abc" leaves top at
					// 0 and the dialog at its default position.
					int.TryParse(s.Substring("/top=".Length), out this.top);
				}

				if (s.StartsWith("/left=", StringComparison.OrdinalIgnoreCase))
				{
					int.TryParse(s.Substring("/left=".Length), out this.left);
				}
				if (s.StartsWith("/language=", StringComparison.OrdinalIgnoreCase))
				{
					// Stored in a static on Progress before any dialog is created, so the dialog
					// can read it when constructed.
					Progress.languageID = s.Substring("/language=".Length);
				}
			}

			System.Console.WriteLine("params: ");
			System.Console.WriteLine("showUI: " + showUI);
			System.Console.WriteLine("showProgress: " + showProgress);
			System.Console.WriteLine("permanent: " + permanent);
			System.Console.WriteLine("deactivate: " + deactivate);
			System.Console.WriteLine("exportCurrentServiceList: " + exportCurrentServiceList);
			System.Console.WriteLine("profile: " + profile);
			System.Console.WriteLine("top: " + top);
			System.Console.WriteLine("left: " + left);
			System.Console.WriteLine("language: " + Progress.languageID);
			System.Console.WriteLine("update: " + update);
			System.Console.WriteLine("restoreOrgState: " + restoreOrgState);

			Log.Dbg(Log.LogLevel.INFO, "params: ");
			Log.Dbg(Log.LogLevel.INFO, "showUI: " + showUI);
			Log.Dbg(Log.LogLevel.INFO, "showProgress: " + showProgress);
			Log.Dbg(Log.LogLevel.INFO, "permanent: " + permanent);
			Log.Dbg(Log.LogLevel.INFO, "deactivate: " + deactivate);
			Log.Dbg(Log.LogLevel.INFO, "exportCurrentServiceList: " + exportCurrentServiceList);
			Log.Dbg(Log.LogLevel.INFO, "profile: " + profile);
			Log.Dbg(Log.LogLevel.INFO, "top: " + top);
			Log.Dbg(Log.LogLevel.INFO, "left: " + left);
			Log.Dbg(Log.LogLevel.INFO, "language: " + Progress.languageID);
			Log.Dbg(Log.LogLevel.INFO, "update: " + update);
			Log.Dbg(Log.LogLevel.INFO, "restoreOrgState: " + restoreOrgState);
		}

		/// <summary>
		/// Runs on whatever thread raises ActivationProgress, which is the worker thread when the
		/// progress dialog is used. BeginInvoke queues the update on the dialog's own thread,
		/// because WPF controls may only be touched by the thread that owns them. Without the
		/// dialog, only the console line is written.
		/// </summary>
		private void p_ActivationProgress(IProfileBase sender, int percentage, bool start, IServiceBase service)
		{
			System.Console.WriteLine(percentage);

			if (this.showProgress)
			{
				this.progress.Dispatcher.BeginInvoke(
					new System.Action(
						(delegate {
							System.Console.WriteLine("update progress " + percentage);
							Log.Dbg(Log.LogLevel.INFO, "update progress " + percentage);
							this.progress.Update(percentage, start, service);
						}
						)
					)
				);
			}
		}
	}
}
