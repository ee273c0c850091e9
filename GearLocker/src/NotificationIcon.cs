/*
 * Runs GearLocker as a single-instance tray application with no main window. Main takes a named
 * mutex, builds the NotificationIcon and runs the message loop until Exit is chosen. The
 * constructor hooks assembly resolution, builds the context menu and then starts GearLockerMain,
 * whose methods the menu handlers call directly. Assemblies the runtime cannot find by itself are
 * resolved by name: AetherFilter and Decal.Adapter from folders read from the registry,
 * protobuf-net from a resource embedded in this executable, and other referenced assemblies from a
 * fixed folder.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using GearData;
using ProtoBuf.Meta;
using ProtoSerializer = ProtoBuf.Serializer;
using AetherFilter;

namespace GearLocker {
	public sealed class NotificationIcon {
		private        NotifyIcon notifyIcon;
		private ContextMenu        notificationMenu;
		/// <summary>
		/// Field initializers run before the constructor body, so this GearLockerMain is built
		/// before the resolve handler is registered; only its ExecuteOnStartup call comes after.
		/// </summary>
		GearLockerMain             iGearLockerMain = new GearLockerMain();

		#region Initialize icon and menu
        public NotificationIcon() {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered first, so assemblies needed while building the icon, the menu and the
            // startup work can be resolved.
            currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);            
            notifyIcon = new NotifyIcon();
            notificationMenu = new ContextMenu(InitializeMenu());
            notifyIcon.DoubleClick += IconDoubleClick;
            ComponentResourceManager resources = new ComponentResourceManager(typeof (NotificationIcon));
            // The tray icon comes from the "GearLocker" entry in this class's resources.
            notifyIcon.Icon = (Icon) resources.GetObject("GearLocker");
            notifyIcon.ContextMenu = notificationMenu;
            // Startup work runs last, once resolution and the menu are in place.
            this.iGearLockerMain.ExecuteOnStartup();
        }

        /// <summary>
        /// Matches on the simple name, the text before the first comma: "AetherFilter, Version=...,
        /// Culture=neutral" becomes "AetherFilter". Returning null tells the runtime the assembly
        /// was not found.
        /// </summary>
        private Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            string strTempAssmbPath = string.Empty;
            Assembly parentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            AssemblyName[] arrAssemblies = parentAssembly.GetReferencedAssemblies();

            //This is a shitty way to do this.  When assemblies passed to this function are called, the registry returns null and it crashes.
            if (args.Name.Substring(0, args.Name.IndexOf(",")) == "AetherFilter")
            {
                string aetherPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Decal\NetworkFilters\{66ab7612-565b-4050-b5af-0401c8c06127}", "Path", null);
                // The name is appended with no separator, so the registry value must end with one
                // to point at a file inside that folder.
                strTempAssmbPath = aetherPath + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                return System.Reflection.Assembly.LoadFrom(strTempAssmbPath);
            }

            if (args.Name.Substring(0, args.Name.IndexOf(",")) == "protobuf-net")
            {
                string resourceName = new AssemblyName(args.Name).Name + ".dll";
                // The embedded resource is found by the suffix "protobuf-net.dll" rather than by
                // its exact name.
                var resource = System.Array.Find(this.GetType().Assembly.GetManifestResourceNames(), element => element.EndsWith(resourceName));

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    Byte[] assemblyData = new Byte[stream.Length];
                    // The whole resource is read into memory and loaded from bytes, so no file is
                    // written or read from disk.
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    GearLockerMain.OperationsLog("Proto-buf assembly loaded and bound.");
                    return System.Reflection.Assembly.Load(assemblyData);
                }            
            }
            if (args.Name.Substring(0, args.Name.IndexOf(",")) == "Decal.Adapter")
            {
                // Same pattern as AetherFilter, but the folder comes from the Decal Agent's
                // AgentPath registry value.
                string agentPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Decal\Agent", "AgentPath", null);
                strTempAssmbPath = agentPath + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                GearLockerMain.OperationsLog("Decal.Adapter assembly bound.");
                return System.Reflection.Assembly.LoadFrom(strTempAssmbPath);
            }

            // For any other referenced assembly the path is a fixed folder; an unreferenced name
            // leaves the path empty and gets null, so the runtime reports the name as not found.
            foreach (AssemblyName asmbly in arrAssemblies)
            {
                // Compares simple names, so any version of a referenced assembly matches.
                if (asmbly.FullName.Substring(0, asmbly.FullName.IndexOf(",")) == args.Name.Substring(0, args.Name.IndexOf(",")))
                {
                    strTempAssmbPath = @"C:\Myassemblies\" + args.Name.Substring(0, args.Name.IndexOf(",")) + ".dll";
                    break;
                }
            }

            if (strTempAssmbPath == string.Empty)
            {
                return null;
            }

            return System.Reflection.Assembly.LoadFrom(strTempAssmbPath);
        }

		/// <summary>
		/// The order of this array is the order the entries appear in the tray menu.
		/// </summary>
		private MenuItem[] InitializeMenu() {
		    // Every handler below is reachable from the menu.
		    MenuItem[] menuItems = new MenuItem[]
		                               {
		                                   new MenuItem("About", menuAboutClick),
		                                   new MenuItem("Export Settings and Inventory File", ExportSettings),
		                                   new MenuItem("Import Settings and Inventory File", ImportSettings),
		                                   new MenuItem("Export to Mag-SuitBuilder Format", ExportMagTools),
		                                   new MenuItem("Export Inventory to XML", ExportInventory),
		                                   new MenuItem("Export Inventory to CSV Folders", ExportCSV),
		                                   new MenuItem("Export Character Settings to XML", ExportCharacter),
		                                   new MenuItem("Export Search Lists to XML", ExportSearch),
		                                   new MenuItem("Export General Settings to XML", ExportGeneral),
		                                   new MenuItem("Exit", menuExitClick),
		                               };
			return menuItems;
		}

		/// <summary>
		/// Handles the main running thread.  Only one instance of GearLocker runs at a time. A system-level mutex is used.
		/// </summary>
		[STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // mutex is named to allow only one instance of GearLocker
            bool mutexCreated;
            {
                // The mutex is requested as initially owned. mutexCreated is false when another
                // process already holds the name, and Main then returns without showing anything.
                using(var mutex = new System.Threading.Mutex(true, "GearLocker", out mutexCreated))
                {
                    if(mutexCreated)
                    {
                        var notificationIcon = new NotificationIcon();
                        notificationIcon.notifyIcon.Visible = true;
                        // With no form, Application.Run loops until Application.Exit is called.
                        // The icon is then disposed so it leaves the tray.
                        Application.Run();
                        notificationIcon.notifyIcon.Dispose();
                    }
                }
            }
        }
		#endregion

		#region Menu controls
		private void menuAboutClick(Object sender, EventArgs e)
		{
		    // Static text; no state is read.
		    MessageBox.Show("GearLocker: " + "\n" +
		                    "A background data handler for GearFoundry.  " + "\n" +
		                    "GearLocker must remain open while"+"\n"+
		                    "GearFoundry is in use.");
		}

		/// <summary>
		/// Each export handler passes the click straight to a GearLockerMain method, with no
		/// arguments and no checks here.
		/// </summary>
		private void ExportInventory(object sender, EventArgs e)
        {
            iGearLockerMain.OutputInventory();
        }
        private void ExportMagTools(object sender, EventArgs e)
        {
            iGearLockerMain.OutputMagTools();
        }
        private void ExportCSV(object sender, EventArgs e)
        {
            iGearLockerMain.OutputCSV();
        }
        private void ExportCharacter(object sender, EventArgs e)
        {
            iGearLockerMain.OutputCharacterSettings();
        }
        private void ExportSearch(object sender, EventArgs e)
        {
            iGearLockerMain.OutputSearchLists();
        }
        private void ExportGeneral(object sender, EventArgs e)
        {
            iGearLockerMain.OutputGeneralSettings();
        }

	    private void menuExitClick(Object sender, EventArgs e) {
		    // ExecuteOnClose runs while the message loop is still alive. Exit then ends
		    // Application.Run in Main, which disposes the icon and releases the mutex.
		    iGearLockerMain.ExecuteOnClose();
			Application.Exit();
		}

        /// <summary>
        /// Settings export and import are handled entirely inside GearLockerMain.
        /// </summary>
        private void ExportSettings(object sender, EventArgs e) {
            this.iGearLockerMain.ExportSettings();
        }
		
        private void ImportSettings(object sender, EventArgs e) {
            this.iGearLockerMain.ImportSettings();
        }
		/// <summary>
		/// Double-clicking only shows a message box; all real actions are on the context menu.
		/// </summary>
		private void IconDoubleClick(object sender, EventArgs e) {
		    MessageBox.Show("The icon was double clicked");
		}
		#endregion
	}
}
