/*
 * Runs a local store for settings and inventory that client processes reach over a named pipe.
 * ExecuteOnStartup loads one MasterSettings object from a protobuf file, or from a backup, or from
 * embedded defaults. It then builds a per-server search index over stored items, starts a
 * 10-second timer and opens the WCF host. Client store calls only replace entries in static
 * staging buffers and set a flag; the timer tick merges those buffers into the master settings,
 * patches the index and rewrites the file. One static lock guards this shared state between pipe
 * threads, the timer, imports and exports.
 */
namespace GearLocker
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;
    using System.Timers;
    using System.Xml;
    using System.Xml.Serialization;


    using AetherEnums;
    using AetherFilter;

    using GearData;

    public class GearLockerMain
    {

        public const string DataService = "GearLocker";

        /// <summary>
        /// Hosts SendRecSettingsData on the pipe. OpenPipes creates and opens it and ClosePipes
        /// closes it, so ClosePipes needs OpenPipes to have run first.
        /// </summary>
        ServiceHost LockerHost;

        /// <summary>
        /// Shared by every XML export. ExecuteOnStartup turns on indenting and one attribute per
        /// line before the host or any export runs.
        /// </summary>
        XmlWriterSettings WriteXMLSettings = new XmlWriterSettings();

        /// <summary>
        /// The single in-memory copy of all settings and tracking. ReadMasterSettingsFile and
        /// ImportSettings replace the whole object, while the timer merge and several requests
        /// change it in place under SettingsLock.
        /// </summary>
        internal static MasterSettings sMasterSettings;

        /// <summary>
        /// Paths under the user's Documents folder, assigned in ExecuteOnStartup. Both logging
        /// methods build their file paths from GearDir.
        /// </summary>
        internal static string GearDir;
        internal static string MasterSettingsFile;
        internal static string BackupMasterSettingsFile;
        internal static string ImportExportFile;

        /// <summary>
        /// Runs CheckForQueuedSaves every 10000 ms on a thread-pool thread. It is kept in a field
        /// so ExecuteOnClose can stop it before the final flush.
        /// </summary>
        internal System.Threading.Timer ThreadTimer;

        private void OpenPipes()
        {
            this.LockerHost = new ServiceHost(typeof(SendRecSettingsData), new Uri[]{new Uri("net.pipe://localhost")});


            // WCF's default limits are far lower (65,536 bytes for a received message), so every
            // size limit and reader quota is raised to 100,000,000 bytes, about 95 MB. This lets
            // whole inventories and settings travel as one message. Infinite timeouts keep an idle
            // client channel open, and at most 15 connections are accepted at once.
            NetNamedPipeBinding BigBinding = new NetNamedPipeBinding();
                BigBinding.ReceiveTimeout = TimeSpan.MaxValue;
                BigBinding.SendTimeout = TimeSpan.MaxValue;
                BigBinding.MaxBufferPoolSize = 100000000;
                BigBinding.MaxBufferSize = 100000000;
                BigBinding.MaxReceivedMessageSize = 100000000;
                BigBinding.MaxConnections = 15;
                
                BigBinding.ReaderQuotas.MaxArrayLength = 100000000;
                BigBinding.ReaderQuotas.MaxBytesPerRead = 100000000;
                BigBinding.ReaderQuotas.MaxDepth = 100000000;
                BigBinding.ReaderQuotas.MaxNameTableCharCount = 100000000;
                BigBinding.ReaderQuotas.MaxStringContentLength = 100000000;


            this.LockerHost.AddServiceEndpoint(typeof(ISettingsData), BigBinding, "ISettingsData");
            // From here on, client threads can reach the static state. ExecuteOnStartup therefore
            // calls this only after settings are loaded and the index is staged.
            this.LockerHost.Open();
            OperationsLog("LockerHost Opened.");
        }

        private void ClosePipes()
        {
            // Closing stops the host from accepting further calls, so no client can stage data
            // after ExecuteOnClose's final merge.
            this.LockerHost.Close();
            OperationsLog("LockerHost Closed.");
        }

        /// <summary>
        /// Writes sMasterSettings to Transfer.gz as gzip-compressed protobuf, the format
        /// ImportSettings reads back. The object is serialized into memory under SettingsLock, so
        /// the lock is not held during file I/O. Any failure is only logged, and because the old
        /// file is deleted first, a failure can leave no transfer file at all.
        /// </summary>
        public void ExportSettings()
        {
            try
            {
                if(File.Exists(ImportExportFile))
                {
                    File.Delete(ImportExportFile);
                }

                using (MemoryStream stream = new MemoryStream())
                {
                    ProtoBuf.Serializer.PrepareSerializer <MasterSettings>();
                    lock (SettingsLock)
                    {
                        ProtoBuf.Serializer.Serialize<MasterSettings>(stream, sMasterSettings);
                    }
                    // Serialization leaves the position at the end of the data; Compress reads
                    // from the current position, so without this rewind it would compress nothing.
                    stream.Position = 0;
                    using (FileStream outputStream = File.Create(ImportExportFile))
                    {
                        Compress(stream, outputStream);
                        outputStream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Replaces the whole sMasterSettings with the contents of Transfer.gz and writes it out as
        /// the new settings file. It then re-seeds the staged general settings and profiles that
        /// clients are served and rebuilds the search index. All of this happens under
        /// SettingsLock, so no timer merge or request sees a half-swapped state. Without a transfer
        /// file, only a log line is written.
        /// </summary>
        public void ImportSettings()
        {
            try
            {
                if(File.Exists(ImportExportFile))
                {
                    MemoryStream stream = new MemoryStream();
                    using (FileStream inputStream = File.OpenRead(ImportExportFile))
                    {
                        Decompress(inputStream, stream);
                    }

                    // Decompress leaves the position after the last byte written; deserializing
                    // without the rewind would read an empty message.
                    stream.Position = 0;

                    ProtoBuf.Serializer.PrepareSerializer <MasterSettings>();
                    lock (SettingsLock)
                    {
                        sMasterSettings = ProtoBuf.Serializer.Deserialize<MasterSettings>(stream);
                        OperationsLog("Imported settings file from transfer file.");
                        SaveMasterSettingsFile();
                    
                        // The deep clones keep the staged copies and the master object from
                        // sharing any objects, the same split that ReadMasterSettingsFile sets up
                        // at startup.
                        tGeneralSettings = ProtoBuf.Serializer.DeepClone<GenSettings>(sMasterSettings.GeneralSettings);
                        tProfileTracking = ProtoBuf.Serializer.DeepClone<ProfileTrackingList>(sMasterSettings.Profiles);
                    

                        // Rebuilds the index from the imported data; without this, inventory
                        // queries would keep answering from the tracking that was just replaced.
                        InventoryAccess.Stage();
                    }
                }
                else
                {
                    OperationsLog("No transfer settings file exists.");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Compresses the supplied input stream, and transfers it to the output stream using the
        /// gzip compression algorithm.
        /// </summary>
        /// <param name="source">The stream supplying the uncompressed data.</param>
        /// <param name="destination">The stream receiving the compressed data.</param>
        private static void Compress(Stream source, Stream destination) 
        {
            // Disposing the GZipStream writes the gzip trailer. Because no leave-open flag is
            // passed, it also closes the destination stream.
            using (GZipStream outputStream = new GZipStream(destination,
                CompressionMode.Compress))
            {
                Pump(source, outputStream);
            }
        }

        
        /// <summary>
        /// The inverse of Compress: reads gzip data from source and writes the plain bytes to
        /// destination, whose position ends after the last byte. Disposing the GZipStream also
        /// closes source.
        /// </summary>
        private static void Decompress(Stream source, Stream destination) 
        {
            using (GZipStream inputStream = new GZipStream(source, CompressionMode.Decompress))
            {
                Pump(inputStream, destination);
            }

        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, which marks the end of the input. Each
        /// Write uses n rather than the buffer length because the last read is usually short:
        /// 10,000 bytes from a memory stream arrive as 4096, 4096 and 1808.
        /// </summary>
        private static void Pump(Stream input, Stream output) 
        {
            byte[] bytes = new byte[4096];
            int n;
            while ((n = input.Read(bytes, 0, bytes.Length)) != 0) 
            {
                output.Write(bytes, 0, n);
            }
        }

        //==================================================================
        //  Save Settings
        //==================================================================
        public void SaveMasterSettingsFile()
        {
            // Before the current file is overwritten, its contents are copied to the backup path,
            // replacing any older backup, so one previous generation is kept. This method takes no
            // lock itself: CheckForQueuedSaves and ImportSettings call it while holding
            // SettingsLock, while ReadMasterSettingsFile and ExecuteOnClose call it without the
            // lock.
            try
            {
                if (File.Exists(MasterSettingsFile))
                {
                    if(File.Exists(BackupMasterSettingsFile))
                    {
                        File.Delete(BackupMasterSettingsFile);
                    }
                    File.Copy(MasterSettingsFile, BackupMasterSettingsFile);
                }

                // File.Create truncates an existing file, so the new protobuf bytes replace the
                // old contents entirely.
                using (FileStream stream = File.Create(MasterSettingsFile))
                {
                    ProtoBuf.Serializer.PrepareSerializer<MasterSettings>();
                    ProtoBuf.Serializer.Serialize <MasterSettings>(stream, sMasterSettings);
                    stream.SetLength(stream.Position);
                }
                

            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        //==================================================================
        //  Read Settings
        //==================================================================
        public void ReadMasterSettingsFile()
        {
            
            // Loads sMasterSettings from the main file if it exists, else from the backup, else
            // from a new object filled with embedded defaults and saved at once. A failed read of
            // the main file is only logged; the backup is consulted only when the main file is
            // absent. Every branch that succeeds then adds the search list holder to an empty
            // profile list.
            try
            {
                if (File.Exists(MasterSettingsFile))
                {
                    OperationsLog("Found Master Settings File.");
                    try
                    {
                        using (FileStream stream = File.OpenRead(MasterSettingsFile))
                        {
                            ProtoBuf.Serializer.PrepareSerializer <MasterSettings>();
                            sMasterSettings = ProtoBuf.Serializer.Deserialize <MasterSettings>(stream);
                        }
                        // After loading, the profile list is never left empty; its first entry
                        // becomes the stored search list holder.
                        if (sMasterSettings.Profiles.ProfileTracking.Count == 0)
                        {
                            sMasterSettings.Profiles.ProfileTracking.Add(sMasterSettings.SearchListHolder);
                            OperationsLog("Added search list holder to profiles at index 0");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }
                else
                {
                    if (File.Exists(BackupMasterSettingsFile))
                    {
                        try
                        {
                            OperationsLog("Restored Settings File From Backup.");
                            using (FileStream stream = File.OpenRead(BackupMasterSettingsFile))
                            {
                                ProtoBuf.Serializer.PrepareSerializer <MasterSettings>();
                                sMasterSettings = ProtoBuf.Serializer.Deserialize <MasterSettings>(stream);
                            }

                            if (sMasterSettings.Profiles.ProfileTracking.Count == 0)
                            {
                                sMasterSettings.Profiles.ProfileTracking.Add(sMasterSettings.SearchListHolder);
                                OperationsLog("Added search list holder to profiles at index 0");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                    }
                    else
                    {
                        OperationsLog("Created New Settings File.");
                        // FillMasterSettingsFile must run before the holder check below, because
                        // it is what sets SearchListHolder from the embedded resource.
                        sMasterSettings = new MasterSettings();
                        FillMasterSettingsFile();

                        if (sMasterSettings.Profiles.ProfileTracking.Count == 0)
                        {
                            sMasterSettings.Profiles.ProfileTracking.Add(sMasterSettings.SearchListHolder);
                            OperationsLog("Added search list holder to profiles at index 0");
                        }

                        // Writing the new file right away means the next start takes the first
                        // branch instead of rebuilding from defaults.
                        SaveMasterSettingsFile();
                    }

                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            



            // The object is serialized here only so its size can be logged; the stream is then
            // discarded.
            try
            {
                using (Stream stream = new MemoryStream())
                {
                    ProtoBuf.Serializer.PrepareSerializer <MasterSettings>();
                    ProtoBuf.Serializer.Serialize <MasterSettings>(stream, sMasterSettings);
                    OperationsLog("Master settings protosize = " + stream.Length);
                    
                }

                OperationsLog("GearLocker Version: " + typeof(NotificationIcon).Assembly.GetName().Version.ToString());

                // Seeds the staged copies that RequestGeneralSettings and RequestProfiles return.
                // If this step fails, clients get the empty objects created by the field
                // initializers.
                tGeneralSettings = ProtoBuf.Serializer.DeepClone<GenSettings>(sMasterSettings.GeneralSettings);
                tProfileTracking = ProtoBuf.Serializer.DeepClone<ProfileTrackingList>(sMasterSettings.Profiles);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Fills a new MasterSettings from four protobuf resources embedded in the assembly:
        /// foundry settings, collect tasks, kill tasks and search lists. All four share one try
        /// block, so a failure on one skips the ones after it and leaves those fields at their
        /// defaults, with the error only logged.
        /// </summary>
        private void FillMasterSettingsFile()
        {
            try
            {
                using (Stream resource = this.GetType().Assembly.GetManifestResourceStream("FoundrySettings.proto"))
                {
                    ProtoBuf.Serializer.PrepareSerializer <FoundrySettings>();
                    sMasterSettings.GeneralSettings.FoundrySettings = ProtoBuf.Serializer.Deserialize <FoundrySettings>(resource);
                }

                using (Stream resource = this.GetType().Assembly.GetManifestResourceStream("CollectTasks.proto"))
                {
                    ProtoBuf.Serializer.PrepareSerializer <CollectTask>();
                    sMasterSettings.GeneralSettings.GearTaskerSettings.MasterCollectTaskHash = ProtoBuf.Serializer.Deserialize <HashSet<CollectTask>>(resource);
                }

                using (Stream resource = this.GetType().Assembly.GetManifestResourceStream("KillTasks.proto"))
                {
                    ProtoBuf.Serializer.PrepareSerializer <KillTask>();
                    sMasterSettings.GeneralSettings.GearTaskerSettings.MasterKillTaskHash = ProtoBuf.Serializer.Deserialize <HashSet<KillTask>>(resource);
                }

                using (Stream resource = this.GetType().Assembly.GetManifestResourceStream("SearchLists.proto"))
                {
                    ProtoBuf.Serializer.PrepareSerializer <SearchListHolder>();
                    sMasterSettings.SearchListHolder = ProtoBuf.Serializer.Deserialize <SearchListHolder>(resource);
                }
            }
            catch(Exception ex)
            {
                LogError(ex);
            }
            
        }

        internal void ExecuteOnStartup()
        {
            WriteXMLSettings.Indent = true;
            WriteXMLSettings.NewLineOnAttributes = true;
            
            // The paths must be set before the first OperationsLog call, since the log file lives
            // in GearDir.
            GearDir = (Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\GearFoundry");
            MasterSettingsFile = (GearDir + "\\Settings.proto");
            BackupMasterSettingsFile = (GearDir + "\\Settings.pbak");
            ImportExportFile = (GearDir + "\\Transfer.gz");

            OperationsLog("GearLocker Initialized.");

            
            // Settings load before the timer, the index and the pipe, all of which read
            // sMasterSettings.
            ReadMasterSettingsFile();
            
            // A due time of 0 runs the first check at once, then every 10 seconds after that. The
            // first tick usually finds the flag clear, since no client can connect until OpenPipes
            // runs.
            ThreadTimer = new System.Threading.Timer(new TimerCallback(CheckForQueuedSaves), null, 0, 10000);
  
            // Builds the per-server search index from the loaded tracking before any client can
            // query it.
            InventoryAccess.Stage();  
            
            OpenPipes();
        }
        
        internal void ExecuteOnClose()
        {
       
            ClosePipes();
            // The timer is stopped and what clients staged since its last tick is merged now, so
            // the final save holds it.
            ThreadTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Running the merge here catches anything staged since the last tick while the timer
            // is stopped, so a late tick cannot run during the final save.
            CheckForQueuedSaves(null);
            // Saves again even if the merge above has already saved, so the file matches
            // sMasterSettings at exit whether or not anything was staged.
            SaveMasterSettingsFile();
        }

        private void CheckForQueuedSaves(object timerstatus)
        {
            try
            {
                // Client calls only fill the staging buffers and set this flag; the 10-second
                // timer merges them into sMasterSettings here, so nothing reaches disk until a
                // tick, or the exit, runs.
                lock (SettingsLock)
                {
                    if (savesettings)
                    {
                        // The deep clones mean later client stores, which replace the staged
                        // objects, never share objects with the saved master copy.
                        sMasterSettings.Profiles = ProtoBuf.Serializer.DeepClone<ProfileTrackingList>(tProfileTracking);
                        sMasterSettings.GeneralSettings = ProtoBuf.Serializer.DeepClone<GenSettings>(tGeneralSettings);

                        // Each buffer is swapped for a new empty set before it is read; a client
                        // store waits for the lock and then goes into the new set for the next tick,
                        // so it is not cleared with this batch.
                        HashSet<ServerStorageTracking> tStorageList = StorageBuffer;
                        StorageBuffer = new HashSet<ServerStorageTracking>();

                        HashSet<CharacterInventoryTracking> tCharInvList = InventoryBuffer;
                        InventoryBuffer = new HashSet<CharacterInventoryTracking>();

                        HashSet<CharacterSettings> tCharSettingsHash = tCharacterSettingsHash;
                        tCharacterSettingsHash = new HashSet<CharacterSettings>();

                        HashSet<CharacterStatsTracking> tStatList = tCharStatsList;
                        tCharStatsList = new HashSet<CharacterStatsTracking>();

                        foreach(ServerStorageTracking sto in tStorageList.ToList())
                        {
                            // A server that no request has added yet is added here, so its upload
                            // is merged with the rest of the batch.
                            ServerTracking ST = TrackedServer(sto.ServerKey);
                            // Any older entry for the same chest GUID is removed first, so each
                            // server keeps one entry per chest and the newest upload wins.
                            ST.ServerStorageHash.RemoveWhere(x => x.StorageChestGUID == sto.StorageChestGUID);
                            ST.ServerStorageHash.Add(sto);

                            //Make sure inventory has updated storage.
                            InventoryAccess.StorageUpdate(sto);
                        
                            OperationsLog("Updated storage for " + sto.OwnerName);
                        }

                        // The set is already detached from the buffer field, so clearing it drops
                        // only its own references; the entries just moved into the master hashes
                        // stay there.
                        tStorageList.Clear();

                        foreach(CharacterInventoryTracking cht in tCharInvList)
                        {
                            ServerTracking ST = TrackedServer(cht.ServerKey);
                            // Keyed by CharacterKey, so each server holds one inventory per
                            // character.
                            ST.CharacterInventoryHash.RemoveWhere(x => x.CharacterKey == cht.CharacterKey);
                            ST.CharacterInventoryHash.Add(cht);

                            //Make sure inventory has updated character.
                            InventoryAccess.CharacterUpdate(cht);
                            OperationsLog("Update inventory for " + cht.CharacterKey);
                        }

                        tCharInvList.Clear();

                        foreach (CharacterSettings cset in tCharSettingsHash)
                        {
                            try
                            {
                                // Character settings live at the top level of sMasterSettings, not
                                // per server, and each is replaced whole by CharacterKey. A
                                // failure on one entry is logged and the loop goes on with the
                                // rest.
                                sMasterSettings.CharacterSettingsHash.RemoveWhere(x => x.CharacterKey == cset.CharacterKey);
                                sMasterSettings.CharacterSettingsHash.Add(cset);
                                OperationsLog("Updated character settings for " + cset.CharacterKey);
                            }
                            catch (Exception ex)
                            {
                                LogError(ex);
                            }
                        }

                        tCharSettingsHash.Clear();


                        foreach (CharacterStatsTracking cstat in tStatList)
                        {
                            ServerTracking ST = TrackedServer(cstat.ServerKey);
                            // Stats are kept per server and replaced whole by CharacterKey.
                            ST.CharacterTrackingHash.RemoveWhere(x => x.CharacterKey == cstat.CharacterKey);
                            ST.CharacterTrackingHash.Add(cstat);
                            OperationsLog("Updqated character stats for " + cstat.CharacterStats.Name + " on " + cstat.ServerKey);
                        }

                        tStatList.Clear();

                        OperationsLog("Saved Settings.");
                        SaveMasterSettingsFile();
                        // The flag is cleared only at the end of the block. If anything earlier in
                        // it throws, the catch logs the error and the flag stays set, so the next
                        // tick merges again.
                        savesettings = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// The server's tracking entry. A new server is added straight to sMasterSettings and not
        /// to a staging buffer, so the timer's server lookups can find it.
        /// </summary>
        private static ServerTracking TrackedServer(string ServerKey)
        {
            // Linear search by key; the first match is used.
            ServerTracking ST = sMasterSettings.GlobalTracking.ServerTrackingList.Find(x => x.ServerKey == ServerKey);
            if (ST == null)
            {
                ST = new ServerTracking(ServerKey);
                sMasterSettings.GlobalTracking.ServerTrackingList.Add(ST);
                OperationsLog("Added Server Inventory for " + ServerKey);
            }
            return ST;
        }


        //==================================================================
        //  Service Calls
        //==================================================================
        public void OutputInventory()
        {
            // Writes the whole GlobalTracking as indented XML to a fixed file, replacing any
            // earlier one. The serializer runs under SettingsLock, so the timer merge cannot
            // change the tracking lists mid-write.
            string FileToWriteTo = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\GearFoundry\\XMLInventory.xml";

            using (XmlWriter outfile = XmlWriter.Create(FileToWriteTo, this.WriteXMLSettings))
            {
                XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(GlobalTracking));
                lock (SettingsLock)
                {
                    serializer.Serialize(outfile, sMasterSettings.GlobalTracking);
                }
            }
        }

        public void OutputMagTools()
        {
            lock (SettingsLock)
            {
                // The exporter is handed a deep copy and builds its folders from it. The lock is
                // still held for the whole export, so client requests and the timer wait until it
                // finishes.
                MToolsExport MTE = new MToolsExport(ProtoBuf.Serializer.DeepClone<GlobalTracking>(sMasterSettings.GlobalTracking));
                MTE.BuildFolder();
                MTE.BuildServerFolders();
            }
        }

        public void OutputCSV()
        {
            lock (SettingsLock)
            {
                // Follows the same pattern as OutputMagTools, using the CSV exporter.
                CSVExport CSVE = new CSVExport(ProtoBuf.Serializer.DeepClone<GlobalTracking>(sMasterSettings.GlobalTracking));
                CSVE.BuildFolder();
                CSVE.BuildServerFolders();
            }
        }

        public void OutputGeneralSettings()
        {
            try
            {
                // Writes the master general settings, not the staged copy. Changes a client stored
                // since the last timer merge are therefore not in this file.
                string FileToWriteTo = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\GearFoundry\\GenSettings.xml";

                using (XmlWriter outfile = XmlWriter.Create(FileToWriteTo, this.WriteXMLSettings))
                {
                    XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(GenSettings));
                    serializer.Serialize(outfile, sMasterSettings.GeneralSettings);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OutputCharacterSettings()
        {
            try
            {
                string FileToWriteTo = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\GearFoundry\\CharSettings.xml";

                using (XmlWriter outfile = XmlWriter.Create(FileToWriteTo, this.WriteXMLSettings))
                {
                    XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<CharacterSettings>));
                    lock (SettingsLock)
                    {
                        // Sorting by CharacterKey into a list gives the XML a stable order, since
                        // a hash set's enumeration order is unspecified.
                        serializer.Serialize(outfile, sMasterSettings.CharacterSettingsHash.OrderBy(x => x.CharacterKey).ToList());
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void OutputSearchLists()
        {
            try
            {
                string FileToWriteTo = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\GearFoundry\\SearchLists.xml";
                using (XmlWriter outfile = XmlWriter.Create(FileToWriteTo, this.WriteXMLSettings))
                {
                    XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(SearchListHolder));
                    // Writes the search lists held in sMasterSettings.SearchListHolder, whatever
                    // the profile list contains.
                    serializer.Serialize(outfile, sMasterSettings.SearchListHolder);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }


        /// <summary>
        /// The search index over all stored items. Stage rebuilds it wholesale, and the timer merge
        /// patches it per character or per chest.
        /// </summary>
        private static GearLockerMain.InventoryObjectCollection InventoryAccess = new InventoryObjectCollection();

        /// <summary>
        /// Staging buffers that client store and request calls fill and CheckForQueuedSaves
        /// empties. Storage is keyed by chest GUID; inventories, character settings and stats are
        /// keyed by CharacterKey.
        /// </summary>
        private static HashSet<ServerStorageTracking> StorageBuffer = new HashSet<ServerStorageTracking>();
        private static HashSet<CharacterInventoryTracking> InventoryBuffer = new HashSet<CharacterInventoryTracking>();
        private static HashSet<CharacterSettings> tCharacterSettingsHash = new HashSet<CharacterSettings>();
        private static HashSet<CharacterStatsTracking> tCharStatsList = new HashSet<CharacterStatsTracking>();

        /// <summary>
        /// The latest general settings and profiles from clients. Requests serve these directly,
        /// and the timer copies them into sMasterSettings when the flag is set.
        /// </summary>
        private static ProfileTrackingList tProfileTracking = new ProfileTrackingList();
        private static GenSettings tGeneralSettings = new GenSettings();

        /// <summary>
        /// Set by client calls that staged something, and cleared by CheckForQueuedSaves after its
        /// save.
        /// </summary>
        private static bool savesettings = false;

        // Client calls on pipe threads, the timer's merge and an import all read and change the
        // staging buffers, the settings and the search index, and the menu's exports read the
        // settings, so each holds this lock meanwhile.
        private static readonly object SettingsLock = new object();

        /// <summary>
        /// Holds one BlockDictionary per server key: lookup tables from class, name, lowercase name
        /// word, holder and spell id to sets of items, plus a set of equippable items. Stage
        /// rebuilds the tables for every tracked server from deep copies of the master data.
        /// CharacterUpdate and StorageUpdate replace one holder's items in place. Every caller
        /// shown holds SettingsLock except the startup call to Stage.
        /// </summary>
        internal class InventoryObjectCollection
        {
            private Dictionary<string, BlockDictionary> _ServerKeyDictionary = new Dictionary<string, BlockDictionary>();

            internal bool Refreshing;

            /// <summary>
            /// Answers from the first filter that is set, in this order: class, name, spell ids,
            /// equippable. With none set, it returns every item on the server. An unknown server
            /// gives an empty set. The class, name and equippable results are the index's own sets,
            /// not copies, so a caller must finish with them while still holding SettingsLock.
            /// </summary>
            internal HashSet<InventoryObject> GetInventory(InventoryRequest IRequest)
            {
                if (!_ServerKeyDictionary.ContainsKey(IRequest.ServerKey))
                {
                    return new HashSet<InventoryObject>();
                }

                BlockDictionary WorkServer = _ServerKeyDictionary[IRequest.ServerKey];

                if (IRequest.ByClass != AObjectClass.Unknown)
                {
                    if (WorkServer._ClassKeyDictionary.ContainsKey(IRequest.ByClass))
                    {
                        return WorkServer._ClassKeyDictionary[IRequest.ByClass];
                    }
                    return new HashSet<InventoryObject>();
                }

                // A miss in the holder or fragment table falls through to the exact-name table.
                // For example, StringType 1 with a holder key that is absent tries that same
                // string as an item name. Fragment keys are lowercase, so a fragment lookup hits
                // only with a lowercase ByName.
                if (IRequest.ByName != string.Empty)
                {
                    if (IRequest.StringType == 1 && WorkServer._HolderDictionary.ContainsKey(IRequest.ByName))
                    {
                        return WorkServer._HolderDictionary[IRequest.ByName];
                    }

                    if (IRequest.StringType == 2 && WorkServer._FragmentDictionary.ContainsKey(IRequest.ByName))
                    {
                        return WorkServer._FragmentDictionary[IRequest.ByName];
                    }
                    else if (WorkServer._NameKeyDictionary.ContainsKey(IRequest.ByName))
                    {
                        return WorkServer._NameKeyDictionary[IRequest.ByName];
                    }

                    return new HashSet<InventoryObject>();
                }

                if (IRequest.BySpellId.Count > 0)
                {
                    //build unique spells

                    List<int> MatchingSpellIds = WorkServer._SpellIdDictionary.Keys.Intersect(IRequest.BySpellId).ToList();

                    if (MatchingSpellIds.Count == 0)
                    {
                        return new HashSet<InventoryObject>();
                    }
                    else
                    {
                        HashSet<InventoryObject> InvObj = new HashSet<InventoryObject>();
                        foreach(int SpellId in MatchingSpellIds)
                        {
                            InvObj.UnionWith(WorkServer._SpellIdDictionary[SpellId]);
                        }

                        return InvObj;
                    }
                }

                if (IRequest.ByEquippable)
                {
                    return WorkServer._EquipmentHash;
                }

                // With no filter set, every indexed item on the server is gathered from all holder
                // sets into a new set.
                HashSet<InventoryObject> Results = new HashSet<InventoryObject>();
                foreach(KeyValuePair<string, HashSet<InventoryObject>> holder in WorkServer._HolderDictionary)
                {
                        Results.UnionWith(holder.Value);
                }
                
                return Results;
            }

            #region Creation


            /// <summary>
            /// For each server in the master tracking list, this clears the tables and gathers deep
            /// copies of all chest and character items into one set. It then creates an empty set
            /// for every class, name, name word, holder and spell id found, and files each item
            /// under its keys. Because the index holds copies, later changes to the master objects
            /// do not show in query results until the next update.
            /// </summary>
            internal void Stage()
            {
                List<ServerTracking> sTracking = GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList;

                foreach (ServerTracking ST in sTracking)
                {
                    if(!_ServerKeyDictionary.ContainsKey(ST.ServerKey))
                    {
                        _ServerKeyDictionary.Add(ST.ServerKey, new BlockDictionary());
                    }

                    BlockDictionary WorkServerDictionary = _ServerKeyDictionary[ST.ServerKey];

                    WorkServerDictionary._ClassKeyDictionary.Clear();
                    WorkServerDictionary._HolderDictionary.Clear();
                    WorkServerDictionary._NameKeyDictionary.Clear();
                    WorkServerDictionary._FragmentDictionary.Clear();
                    WorkServerDictionary._SpellIdDictionary.Clear();
                    WorkServerDictionary._EquipmentHash.Clear();


                    HashSet<InventoryObject> ContainedObjects = new HashSet<InventoryObject>();

                    foreach (HashSet<InventoryObject> StorageChests in ST.ServerStorageHash.Select(x => x.StorageChestItems))
                    {
                        ContainedObjects.UnionWith(ProtoBuf.Serializer.DeepClone<HashSet<InventoryObject>>(StorageChests));
                    }

                    foreach (HashSet<InventoryObject> Characters in ST.CharacterInventoryHash.Select(x => x.InventoryItems))
                    {
                        ContainedObjects.UnionWith(ProtoBuf.Serializer.DeepClone<HashSet<InventoryObject>>(Characters));
                    }

                    // Keys are created in a first pass so the filing loop below can index the
                    // tables directly.
                    foreach (AObjectClass objclass in ContainedObjects.Select(x => x.ObjectClass).Distinct())
                    {
                        if (!WorkServerDictionary._ClassKeyDictionary.ContainsKey(objclass))
                        {
                            WorkServerDictionary._ClassKeyDictionary.Add(objclass, new HashSet<InventoryObject>());
                        }
                    }

                    foreach (string objName in ContainedObjects.Select(x => x.Name).Distinct())
                    {
                        if (!WorkServerDictionary._NameKeyDictionary.ContainsKey(objName))
                        {
                            WorkServerDictionary._NameKeyDictionary.Add(objName, new HashSet<InventoryObject>());
                        }

                        // Name words are the lowercased name split on single spaces: "Gold Ring"
                        // gives "gold" and "ring".
                        foreach (string fragment in objName.ToLower().Split(' '))
                        {
                            if (!WorkServerDictionary._FragmentDictionary.ContainsKey(fragment))
                            {
                                WorkServerDictionary._FragmentDictionary.Add(fragment, new HashSet<InventoryObject>());
                            }
                        }


                    }

                    foreach (string objOwner in ContainedObjects.Select(x => x.OwnerOrChest).Distinct())
                    {
                        if (!WorkServerDictionary._HolderDictionary.ContainsKey(objOwner))
                        {
                            WorkServerDictionary._HolderDictionary.Add(objOwner, new HashSet<InventoryObject>());
                        }
                    }

                    HashSet<int> AllSpellIds = new HashSet<int>();
                    foreach(HashSet<int> co in ContainedObjects.Select(x => x.aetherObject.Spells))
                    {
                        AllSpellIds.UnionWith(co);
                    }

                    foreach(int SpellId in AllSpellIds)
                    {
                        if(!WorkServerDictionary._SpellIdDictionary.ContainsKey(SpellId))
                        {
                            WorkServerDictionary._SpellIdDictionary.Add(SpellId, new HashSet<InventoryObject>());
                        }
                    }

                    

                    //Build assignment Dictionaries.
                    foreach (InventoryObject obj in ContainedObjects)
                    {
                        WorkServerDictionary._ClassKeyDictionary[obj.ObjectClass].Add(obj);
                        WorkServerDictionary._NameKeyDictionary[obj.Name].Add(obj);
                        WorkServerDictionary._HolderDictionary[obj.OwnerOrChest].Add(obj);

                        

                        foreach (string fragment in obj.aetherObject.Name.ToLower().Split(' '))
                        {
                            WorkServerDictionary._FragmentDictionary[fragment].Add(obj);
                        }

                        foreach (int spell in obj.aetherObject.Spells)
                        {
                            WorkServerDictionary._SpellIdDictionary[spell].Add(obj);
                        }

                        // Items with any slot other than EquipMask.Invalid count as equippable.
                        if(obj.EquipableSlot != EquipMask.Invalid)
                        {
                            WorkServerDictionary._EquipmentHash.Add(obj);
                        }
                        
                    }
                }

            }

            //Remove And Insert (Stage 2 for character update only.)
            internal void CharacterUpdate(CharacterInventoryTracking Character)
            {
                // Works on a deep copy so the index never shares objects with the master entry the
                // timer has just stored. Old items are matched to the character by OwnerOrChest
                // equal to CharacterName and removed from every table. Each new item is then filed
                // under its own keys, creating tables as needed. Keys whose sets become empty stay
                // in the tables and give empty results.
                CharacterInventoryTracking SafeCharacter = ProtoBuf.Serializer.DeepClone<CharacterInventoryTracking>(Character);

                //Always add server instance if it doesn't exist.
                if (!_ServerKeyDictionary.ContainsKey(SafeCharacter.ServerKey))
                {
                    _ServerKeyDictionary.Add(SafeCharacter.ServerKey, new BlockDictionary());
                }

                //Always assume we need to do a find.
                BlockDictionary WorkServerDictionary = _ServerKeyDictionary[SafeCharacter.ServerKey];

                //Remove character and all objects using it as the key name.
                WorkServerDictionary._HolderDictionary.Remove(SafeCharacter.CharacterName);

                //Remove all items with Character as owner from dictionaries
                foreach (KeyValuePair<AObjectClass, HashSet<InventoryObject>> dict in WorkServerDictionary._ClassKeyDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeCharacter.CharacterName);
                }

                foreach (KeyValuePair<string, HashSet<InventoryObject>> dict in WorkServerDictionary._NameKeyDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeCharacter.CharacterName);
                }

                foreach (KeyValuePair<string, HashSet<InventoryObject>> dict in WorkServerDictionary._FragmentDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeCharacter.CharacterName);
                }

                foreach (KeyValuePair<int, HashSet<InventoryObject>> dict in WorkServerDictionary._SpellIdDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeCharacter.CharacterName);
                }

                WorkServerDictionary._EquipmentHash.RemoveWhere(x => x.OwnerOrChest == SafeCharacter.CharacterName);

                //Now insert new holders
                foreach (InventoryObject Obj in SafeCharacter.InventoryItems)
                {
                    if (!WorkServerDictionary._HolderDictionary.ContainsKey(Obj.OwnerOrChest))
                    {
                        WorkServerDictionary._HolderDictionary.Add(Obj.OwnerOrChest, new HashSet<InventoryObject>());
                    }
                    WorkServerDictionary._HolderDictionary[Obj.OwnerOrChest].Add(Obj);

                    if (!WorkServerDictionary._ClassKeyDictionary.ContainsKey(Obj.ObjectClass))
                    {
                        WorkServerDictionary._ClassKeyDictionary.Add(Obj.ObjectClass, new HashSet<InventoryObject>());
                    }
                    WorkServerDictionary._ClassKeyDictionary[Obj.ObjectClass].Add(Obj);

                    if (!WorkServerDictionary._NameKeyDictionary.ContainsKey(Obj.Name))
                    {
                        WorkServerDictionary._NameKeyDictionary.Add(Obj.Name, new HashSet<InventoryObject>());
                    }
                    WorkServerDictionary._NameKeyDictionary[Obj.Name].Add(Obj);

                    foreach (String fragment in Obj.Name.ToLower().Split(' '))
                    {
                        if (!WorkServerDictionary._FragmentDictionary.ContainsKey(fragment))
                        {
                            WorkServerDictionary._FragmentDictionary.Add(fragment, new HashSet<InventoryObject>());
                        }
                        WorkServerDictionary._FragmentDictionary[fragment].Add(Obj);
                    }

                    foreach (Int32 spellId in Obj.aetherObject.Spells)
                    {
                        if (!WorkServerDictionary._SpellIdDictionary.ContainsKey(spellId))
                        {
                            WorkServerDictionary._SpellIdDictionary.Add(spellId, new HashSet<InventoryObject>());
                        }

                        WorkServerDictionary._SpellIdDictionary[spellId].Add(Obj);
                    }

                    if (Obj.EquipableSlot != EquipMask.Invalid)
                    {
                        WorkServerDictionary._EquipmentHash.Add(Obj);
                    }
                }
            }

            internal void StorageUpdate(ServerStorageTracking Storage)
            {
                // Uses the same remove-then-insert steps as CharacterUpdate. Old items are matched
                // by OwnerOrChest equal to the chest's ChestKey, and the chest's StorageChestItems
                // are filed in their place.
                ServerStorageTracking SafeStorage = ProtoBuf.Serializer.DeepClone<ServerStorageTracking>(Storage);

                //Always add server instance if it doesn't exist.
                if (!_ServerKeyDictionary.ContainsKey(SafeStorage.ServerKey))
                {
                    _ServerKeyDictionary.Add(SafeStorage.ServerKey, new BlockDictionary());
                }

                //Always assume we need to do a find.
                BlockDictionary WorkServerDictionary = _ServerKeyDictionary[SafeStorage.ServerKey];

                //Remove chest and all objects using it as the key name.
                WorkServerDictionary._HolderDictionary.Remove(SafeStorage.ChestKey);

                //Remove all items with chest as owner from dictionaries
                foreach (KeyValuePair<AObjectClass, HashSet<InventoryObject>> dict in WorkServerDictionary._ClassKeyDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeStorage.ChestKey);
                }

                foreach (KeyValuePair<string, HashSet<InventoryObject>> dict in WorkServerDictionary._NameKeyDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeStorage.ChestKey);
                }

                foreach (KeyValuePair<string, HashSet<InventoryObject>> dict in WorkServerDictionary._FragmentDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeStorage.ChestKey);
                }

                foreach (KeyValuePair<int, HashSet<InventoryObject>> dict in WorkServerDictionary._SpellIdDictionary)
                {
                    dict.Value.RemoveWhere(x => x.OwnerOrChest == SafeStorage.ChestKey);
                }

                WorkServerDictionary._EquipmentHash.RemoveWhere(x => x.OwnerOrChest == SafeStorage.ChestKey);

                //Now insert new holders
                foreach (InventoryObject Obj in SafeStorage.StorageChestItems)
                {
                    if (!WorkServerDictionary._HolderDictionary.ContainsKey(Obj.OwnerOrChest))
                    {
                        WorkServerDictionary._HolderDictionary.Add(Obj.OwnerOrChest, new HashSet<InventoryObject>());
                    }
                    WorkServerDictionary._HolderDictionary[Obj.OwnerOrChest].Add(Obj);

                    if (!WorkServerDictionary._ClassKeyDictionary.ContainsKey(Obj.ObjectClass))
                    {
                        WorkServerDictionary._ClassKeyDictionary.Add(Obj.ObjectClass, new HashSet<InventoryObject>());
                    }
                    WorkServerDictionary._ClassKeyDictionary[Obj.ObjectClass].Add(Obj);

                    if (!WorkServerDictionary._NameKeyDictionary.ContainsKey(Obj.Name))
                    {
                        WorkServerDictionary._NameKeyDictionary.Add(Obj.Name, new HashSet<InventoryObject>());
                    }
                    WorkServerDictionary._NameKeyDictionary[Obj.Name].Add(Obj);

                    foreach (String fragment in Obj.Name.ToLower().Split(' '))
                    {
                        if (!WorkServerDictionary._FragmentDictionary.ContainsKey(fragment))
                        {
                            WorkServerDictionary._FragmentDictionary.Add(fragment, new HashSet<InventoryObject>());
                        }
                        WorkServerDictionary._FragmentDictionary[fragment].Add(Obj);
                    }

                    foreach (Int32 spellId in Obj.aetherObject.Spells)
                    {
                        if (!WorkServerDictionary._SpellIdDictionary.ContainsKey(spellId))
                        {
                            WorkServerDictionary._SpellIdDictionary.Add(spellId, new HashSet<InventoryObject>());
                        }

                        WorkServerDictionary._SpellIdDictionary[spellId].Add(Obj);
                    }

                    if (Obj.EquipableSlot != EquipMask.Invalid)
                    {
                        WorkServerDictionary._EquipmentHash.Add(Obj);
                    }
                }
            }
            #endregion

            /// <summary>
            /// The six lookup tables for one server. An item appears in every table whose key it
            /// carries, so one object can sit in many sets at once.
            /// </summary>
            internal class BlockDictionary
            {
                internal Dictionary<AetherEnums.AObjectClass, HashSet<InventoryObject>> _ClassKeyDictionary = new Dictionary<AObjectClass, HashSet<InventoryObject>>();
                internal Dictionary<String, HashSet<InventoryObject>> _NameKeyDictionary = new Dictionary<string, HashSet<InventoryObject>>();
                internal Dictionary<String, HashSet<InventoryObject>> _FragmentDictionary = new Dictionary<string, HashSet<InventoryObject>>();
                internal Dictionary<String, HashSet<InventoryObject>> _HolderDictionary = new Dictionary<string, HashSet<InventoryObject>>();
                internal Dictionary<Int32, HashSet<InventoryObject>> _SpellIdDictionary = new Dictionary<Int32, HashSet<InventoryObject>>();
                internal HashSet<InventoryObject> _EquipmentHash = new HashSet<InventoryObject>();
            }

        }

        /// <summary>
        /// Implements the pipe contract. Requests return protobuf bytes; if serialization throws,
        /// the error is logged and the bytes written so far, possibly none, are returned. Store
        /// calls deserialize outside SettingsLock, then replace the matching staged entry and set
        /// savesettings under the lock. The data reaches sMasterSettings and disk only at the next
        /// timer tick.
        /// </summary>
        public class SendRecSettingsData : ISettingsData
        {

            public byte[] RequestGeneralSettings(string CharacterKey)
            {
                OperationsLog("General Settings Request recevied from " + CharacterKey);

                // Serves the staged general settings, which include any client store not yet
                // merged, rather than the master copy.
                using (MemoryStream stream = new MemoryStream())
                {
                    try
                    {
                        ProtoBuf.Serializer.PrepareSerializer <GenSettings>();
                        ProtoBuf.Serializer.Serialize <GenSettings>(stream, GearLockerMain.tGeneralSettings);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                    return stream.ToArray();
                }
            }

            public byte[] RequestProfiles(string CharacterKey )
            {
                OperationsLog("Search Lists Request recevied from " + CharacterKey);

                // Like the general settings, the staged profile list is served rather than the
                // master one.
                using (MemoryStream stream = new MemoryStream())
                {
                    try
                    {
                        ProtoBuf.Serializer.PrepareSerializer <ProfileTrackingList>();
                        ProtoBuf.Serializer.Serialize <ProfileTrackingList>(stream, GearLockerMain.tProfileTracking);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                    return stream.ToArray();
                }
            }

            public byte[] RequestCharacterSettings(string CharacterKey)
            {
                OperationsLog("Character Settings Request received from " + CharacterKey);

                lock (SettingsLock)
                {
                    // Looks only in the master set. Settings a client stored after the last merge
                    // are still in the staging set and are not returned here.
                    CharacterSettings CharSettings = GearLockerMain.sMasterSettings.CharacterSettingsHash.Where(x => x.CharacterKey == CharacterKey).FirstOrDefault();

                    // A first request for a key creates default settings, stages them and sets the
                    // flag, so they are saved on the next tick.
                    if (CharSettings == null)
                    {
                        CharSettings = new CharacterSettings(CharacterKey);
                        GearLockerMain.tCharacterSettingsHash.Add(CharSettings);
                        OperationsLog("Added Character Settings for " + CharSettings.CharacterKey);
                        savesettings = true;
                    }

                    using (MemoryStream stream = new MemoryStream())
                    {
                        try
                        {
                            ProtoBuf.Serializer.PrepareSerializer <CharacterSettings>();
                            ProtoBuf.Serializer.Serialize <CharacterSettings>(stream, CharSettings);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                        return stream.ToArray();

                    }
                }

            }

            public byte[] RequestCharacterInventory(string ServerKey, string CharacterKey)
            {
                OperationsLog("Character Inventory Request for " + ServerKey + " received from " + CharacterKey);

                lock (SettingsLock)
                {
                    // TrackedServer adds an unknown server to sMasterSettings at once, so this
                    // request alone can create a server entry.
                    ServerTracking ServerInventory = GearLockerMain.TrackedServer(ServerKey);

                    CharacterInventoryTracking character = ServerInventory.CharacterInventoryHash.Where(x => x.CharacterKey == CharacterKey).FirstOrDefault();
                
                    // A new character inventory is staged without setting savesettings. It is
                    // merged on the first tick after some other call sets the flag.
                    if (character == null)
                    {
                        character = new CharacterInventoryTracking(ServerKey, CharacterKey);
                        GearLockerMain.InventoryBuffer.Add(character);
                        OperationsLog("Added Character Inventory for" + character.CharacterKey);
                    }
                
                    using (MemoryStream stream = new MemoryStream())
                    {
                        try
                        {
                            ProtoBuf.Serializer.PrepareSerializer <CharacterInventoryTracking>();
                            ProtoBuf.Serializer.Serialize<CharacterInventoryTracking>(stream, character);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                        return stream.ToArray();

                    }
                }

            }

            public byte[] RequestStorage(string ServerKey, Int32 ChestId)
            {
                OperationsLog("Storge request for " + ChestId + " on " + ServerKey + "received.");

                lock (SettingsLock)
                {
                    ServerTracking ServerInventory = GearLockerMain.TrackedServer(ServerKey);
                
                    ServerStorageTracking Storage = ServerInventory.ServerStorageHash.Where(x => x.StorageChestGUID == ChestId).FirstOrDefault();
                
                    // As with inventories, a new chest is staged without setting the flag.
                    if (Storage == null)
                    {
                        Storage = new ServerStorageTracking(ServerKey, ChestId);
                        GearLockerMain.StorageBuffer.Add(Storage);
                        OperationsLog("Added storage for " + ChestId);
                    }
                
                    using (MemoryStream stream = new MemoryStream())
                    {
                        try
                        {
                            ProtoBuf.Serializer.PrepareSerializer <ServerStorageTracking>();
                            ProtoBuf.Serializer.Serialize <ServerStorageTracking>(stream, Storage);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                        return stream.ToArray();
                    }
                }
            }

            public byte[] RequestInventory(InventoryRequest IRequest)
            {
                lock (SettingsLock)
                {
                    // The returned set may be the index's own. Serializing it inside the lock
                    // keeps the timer's CharacterUpdate and StorageUpdate from changing it
                    // mid-write.
                    HashSet<InventoryObject> ReturnInventory = GearLockerMain.InventoryAccess.GetInventory(IRequest);

                    using (MemoryStream stream = new MemoryStream())
                    {
                        try
                        {
                            ProtoBuf.Serializer.PrepareSerializer <HashSet <InventoryObject>>();
                            ProtoBuf.Serializer.Serialize <HashSet<InventoryObject>>(stream, ReturnInventory);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                        return stream.ToArray();
                    }
                }
            }

            public byte[] RequestCharacterNames(string ServerKey)
            {
                HashSet<string> CharacterNames = new HashSet<string>();

                lock (SettingsLock)
                {
                    // Unlike the other server lookups, this one does not add a missing server, so
                    // an unknown key returns an empty set. Names are copied out under the lock and
                    // serialized after it is released.
                    ServerTracking ServerInventory = GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Where(x => x.ServerKey == ServerKey).FirstOrDefault();

                    if (ServerInventory != null)
                    {
                        CharacterNames.UnionWith(ServerInventory.CharacterInventoryHash.Select(x => x.CharacterName));
                    }
                }
                
                using (MemoryStream stream = new MemoryStream())
                {
                    try
                    {
                        ProtoBuf.Serializer.PrepareSerializer <HashSet<string>>();
                        ProtoBuf.Serializer.Serialize <HashSet<string>>(stream, CharacterNames);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                    return stream.ToArray();
                }
               
            }

            public void StoreGeneralSettings(byte[] gStreamByte, string CharacterKey)
            {
                try
                {
                    using (MemoryStream Stream = new MemoryStream(gStreamByte))
                    {
                        ProtoBuf.Serializer.PrepareSerializer <GenSettings>();
                        GenSettings GSettings = ProtoBuf.Serializer.Deserialize <GenSettings>(Stream);

                        lock (SettingsLock)
                        {
                            // The whole object is replaced, so the last store before a tick wins.
                            GearLockerMain.tGeneralSettings = GSettings;
                            savesettings = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }

            public void StoreProfiles(byte[] sListHolderByte, string CharacterKey)
            {
                try
                {
                    using (MemoryStream Stream = new MemoryStream(sListHolderByte))
                    {
                        ProtoBuf.Serializer.PrepareSerializer<List<SearchListHolder>>();

                        ProfileTrackingList SList = ProtoBuf.Serializer.Deserialize<ProfileTrackingList>(Stream);

                        lock (SettingsLock)
                        {
                            // The staged profile list is replaced wholesale, as with general
                            // settings.
                            GearLockerMain.tProfileTracking = SList;
                            savesettings = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }

            public void StoreCharacterSettings(byte[] cStreamByte)
            {
                try
                {
                    using (MemoryStream Stream = new MemoryStream(cStreamByte))
                    {
                        ProtoBuf.Serializer.PrepareSerializer <CharacterSettings>();
                        CharacterSettings chSettings = ProtoBuf.Serializer.Deserialize <CharacterSettings>(Stream);

                        lock (SettingsLock)
                        {
                            // The buffer keeps one staged entry per CharacterKey; a second store
                            // before the tick replaces the first.
                            GearLockerMain.tCharacterSettingsHash.RemoveWhere(x => x.CharacterKey == chSettings.CharacterKey);
                            GearLockerMain.tCharacterSettingsHash.Add(chSettings);
                            savesettings = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }

            public void StoreCharacterInventory(byte[] InventoryByte)
            {
                try
                {
                    using (MemoryStream Stream = new MemoryStream(InventoryByte))
                    {
                        ProtoBuf.Serializer.PrepareSerializer <CharacterInventoryTracking>();
                        CharacterInventoryTracking cInventory = ProtoBuf.Serializer.Deserialize <CharacterInventoryTracking>(Stream);

                        lock (SettingsLock)
                        {
                            // Likewise, one staged inventory per CharacterKey; the newest upload
                            // replaces any earlier one still waiting.
                            GearLockerMain.InventoryBuffer.RemoveWhere(x => x.CharacterKey == cInventory.CharacterKey);
                            GearLockerMain.InventoryBuffer.Add(cInventory);
                            savesettings = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }

            public void StoreCharacterStorage(byte[] InventoryByte, string SubmittingCharacter)
            {
                try
                {
                    using (MemoryStream Stream = new MemoryStream(InventoryByte))
                    {
                        ProtoBuf.Serializer.PrepareSerializer <ServerStorageTracking>();
                        ServerStorageTracking cStorage = ProtoBuf.Serializer.Deserialize <ServerStorageTracking>(Stream);

                        lock (SettingsLock)
                        {
                            // Keyed by chest GUID alone; the server key travels inside the object
                            // and is used by the merge.
                            GearLockerMain.StorageBuffer.RemoveWhere(x => x.StorageChestGUID == cStorage.StorageChestGUID);
                            GearLockerMain.StorageBuffer.Add(cStorage);
                            savesettings = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }

            public void StoreCharacterStats(byte[] CharStatByte)
            {
                try
                {
                    using (MemoryStream Stream = new MemoryStream(CharStatByte))
                    {
                        ProtoBuf.Serializer.PrepareSerializer <CharacterStatsTracking>();
                        CharacterStatsTracking cst = ProtoBuf.Serializer.Deserialize <CharacterStatsTracking>(Stream);

                        lock (SettingsLock)
                        {
                            // One staged stats entry per CharacterKey, replaced by each newer
                            // store.
                            GearLockerMain.tCharStatsList.RemoveWhere(x => x.CharacterKey == cst.CharacterKey);
                            GearLockerMain.tCharStatsList.Add(cst);
                            savesettings = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }

            public byte[] RequestCharacterStats(string ServerKey)
            {
                lock (SettingsLock)
                {
                    // Stats come from the master tracking only, so stats stored since the last
                    // tick are not included.
                    ServerTracking ST = GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Where(x => x.ServerKey == ServerKey).FirstOrDefault();

                    using (MemoryStream stream = new MemoryStream())
                    {
                        try
                        {
                            ProtoBuf.Serializer.PrepareSerializer <HashSet<CharacterStatsTracking>>();
                            ProtoBuf.Serializer.Serialize <HashSet<CharacterStatsTracking>>(stream, ST.CharacterTrackingHash);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                        return stream.ToArray();
                    }
                }
            }

            public bool RemoveCharacter(string Server, string Character)
            {
                try
                {
                    // Builds the key as server, underscore, character: "S1" and "Ann" give
                    // "S1_Ann". That key is removed from every staging buffer and from the master
                    // settings, inventories, stats and storage whose ChestKey equals it. The index
                    // is then rebuilt. Only removals from sMasterSettings make the result true; an
                    // entry found only in staging is dropped but the call still returns false. No
                    // flag is set, so the removal reaches disk with the next save.
                    lock (SettingsLock)
                    {
                        bool HasFoundCharacter = false;
                        string CharacterKey = Server + "_" + Character;

                        GearLockerMain.StorageBuffer.RemoveWhere(x => x.ChestKey == CharacterKey);
                        GearLockerMain.InventoryBuffer.RemoveWhere(x => x.CharacterKey == CharacterKey);

                        GearLockerMain.tCharacterSettingsHash.RemoveWhere(x => x.CharacterKey == CharacterKey);

                        GearLockerMain.tCharStatsList.RemoveWhere(x => x.CharacterKey == CharacterKey);

                        if (GearLockerMain.sMasterSettings.CharacterSettingsHash.RemoveWhere(x => x.CharacterKey == CharacterKey) > 0)
                        {
                            HasFoundCharacter = true;
                        }

                        ServerTracking ST = GearLockerMain.sMasterSettings.GlobalTracking.ServerTrackingList.Where(x => x.ServerKey == Server).FirstOrDefault();

                        if (ST != null)
                        {
                            if (ST.CharacterInventoryHash.RemoveWhere(x => x.CharacterKey == CharacterKey) > 0)
                            {
                                HasFoundCharacter = true;
                            }
                            if (ST.CharacterTrackingHash.RemoveWhere(x => x.CharacterKey == CharacterKey) > 0)
                            {
                                HasFoundCharacter = true;
                            }
                            if (ST.ServerStorageHash.RemoveWhere(x => x.ChestKey == CharacterKey) > 0)
                            {
                                HasFoundCharacter = true;
                            }
                        }

                        GearLockerMain.InventoryAccess.Stage();

                        return HasFoundCharacter;
                    }
                }
                catch (Exception ex)
                {
                    GearLockerMain.LogError(ex);
                    return false;
                }
            }

        }

        //==================================================================
        //  Extra Methods
        //==================================================================
        public static void OperationsLog(string message)
        {
            // Appends a timestamped line to GearLocker.log in GearDir. Once the file passes
            // 250,000 bytes it is deleted first, so it restarts empty instead of growing without
            // limit. Failures are passed to LogError.
            try
            {
                FileInfo LockerCheck = new FileInfo(GearDir + "\\GearLocker.log");
                if (LockerCheck.Exists && LockerCheck.Length > 250000)
                {
                    LockerCheck.Delete();
                }

                using (StreamWriter sw = new StreamWriter(GearDir + "\\GearLocker.log", true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " " + message);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public static void LogError(Exception ex)
        {
            
            // Appends a framed entry to LockerErr.txt with the time, version, message, source,
            // stack and one level of inner exception. Once the file passes 1,000,000 bytes it is
            // deleted first. Everything sits inside a catch-all, so this method never throws back
            // to its caller, and OperationsLog can call it without a loop.
            try
            {
                FileInfo LockerCheck = new FileInfo(GearDir + "\\LockerErr.txt");
                if (LockerCheck.Exists && LockerCheck.Length > 1000000)
                {
                    LockerCheck.Delete();
                }

                using (StreamWriter sw = new StreamWriter(GearDir + "\\LockerErr.txt", true))
                {
                    sw.WriteLine("============================================================================");
                    sw.WriteLine(DateTime.Now.ToString());
                    // The version line has its own catch, so a failure there does not lose the
                    // rest of the entry.
                    try
                    {
                        sw.WriteLine("Version: " + typeof(NotificationIcon).Assembly.GetName().Version);
                    }
                    catch
                    { }

                    sw.WriteLine("Error: " + ex.Message);
                    sw.WriteLine("Source: " + ex.Source);
                    sw.WriteLine("Stack: " + ex.StackTrace);
                    if(ex.InnerException != null)
                    {
                        sw.WriteLine("Inner: " + ex.InnerException.Message);
                        sw.WriteLine("Inner Stack: " + ex.InnerException.StackTrace);
                    }
                    sw.WriteLine("============================================================================");
                    sw.WriteLine("");
                    sw.Close();
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// The WCF contract served on the pipe. Payloads travel as protobuf byte arrays, apart from
        /// the InventoryRequest argument, which WCF serializes itself, and the bool result of
        /// RemoveCharacter.
        /// </summary>
        [ServiceContract]
        public interface ISettingsData
        {
            [OperationContract]
            byte[] RequestGeneralSettings(string CharacterKey);

            [OperationContract]
            byte[] RequestProfiles(string CharacterKey);

            [OperationContract]
            byte[] RequestCharacterSettings(string CharacterKey);

            [OperationContract]
            byte[] RequestCharacterInventory(string ServerKey, string CharacterKey);

            [OperationContract]
            byte[] RequestStorage(string ServerKey, Int32 ChestId);

            [OperationContract]
            byte[] RequestInventory(InventoryRequest IRequest);

            [OperationContract]
            byte[] RequestCharacterNames(string ServerKey);

            [OperationContract]
            void StoreGeneralSettings(byte[] genSettingsByte, string CharacterKey);

            [OperationContract]
            void StoreProfiles(byte[] sListHolderByte, string CharacterKey);

            [OperationContract]
            void StoreCharacterSettings(byte[] chSettingsByte);

            [OperationContract]
            void StoreCharacterInventory(byte[] InventoryByte);

            [OperationContract]
            void StoreCharacterStorage(byte[] InventoryByte, string SubmittingCharacterKey);


            [OperationContract]
            void StoreCharacterStats(byte[] CharStatByte);

            [OperationContract]
            byte[] RequestCharacterStats(string ServerKey);

            [OperationContract]
            bool RemoveCharacter(string Server, string Character);
        }
    }
}
