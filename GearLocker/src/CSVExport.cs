using System;

// Added Includes for GearData and IO
using GearData;
using System.IO;

namespace GearLocker
{
    /// <summary>
    /// Export folders only; never writes CSV content. The tracking data comes from the constructor,
    /// or is an empty new GlobalTracking.
    /// </summary>
    public class CSVExport
    {
        // Default folder for CSV export
        string CSVExportFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Decal Plugins\\GearFoundry\\CSVExport\\";
        string CSVExtension = ".csv";

        // Global tracking data holding the servers, character inventories and storage
        GlobalTracking cGlobalTracking = new GlobalTracking();

        internal CSVExport() { }

        /// <summary>
        /// Keeps the passed reference, not a copy, so later changes to that tracking object show up
        /// in the export.
        /// </summary>
        internal CSVExport(GlobalTracking cloneGlobalTracking)
        {
            this.cGlobalTracking = cloneGlobalTracking;
        }

        /// <summary>
        /// Call before BuildServerFolders, which builds its paths under this folder.
        /// </summary>
        internal void BuildFolder()
        {
            // Check main CSV folder
            if (!Directory.Exists(CSVExportFolder))
            {
                Directory.CreateDirectory(CSVExportFolder);
            }

        }

        internal void BuildServerFolders()
        {
            // Loop building a server base folder for character inventory and storage
            foreach (ServerTracking cServerTracking in cGlobalTracking.ServerTrackingList)
            {
                // Temp variables built out ahead of time for folder paths
                string CharInvFolder;
                string StorageFolder;

                foreach (CharacterInventoryTracking cCharInv in cServerTracking.CharacterInventoryHash)
                {
                    // Character inventory directories.  Folder set by server.
                    CharInvFolder = CSVExportFolder + "/" + cCharInv.ServerKey;
                    if (!Directory.Exists(CharInvFolder))
                    {
                        Directory.CreateDirectory(CharInvFolder);
                    }

                    // Loop body is empty, so items are only enumerated.
                    foreach (InventoryObject cItem in cCharInv.InventoryItems)
                    {

                    }

                }

                foreach (ServerStorageTracking cServerStorage in cServerTracking.ServerStorageHash)
                {
                    // Storage directories.  Folder set by server.
                    StorageFolder = CSVExportFolder + "/" + cServerStorage.ServerKey;

                    if (!Directory.Exists(StorageFolder))
                    {
                        Directory.CreateDirectory(StorageFolder);
                    }


                    foreach (InventoryObject cItem in cServerStorage.StorageChestItems)
                    {

                    }

                }
            }
        }
    }
}
