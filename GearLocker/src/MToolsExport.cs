/*
 * Writes each tracked character inventory and storage chest to XML files in the Mag-Tools
 * inventory format, one subfolder per server. BuildServerFolders walks the GlobalTracking passed
 * to the constructor and turns each InventoryObject into a MyWorldObject. It then serializes each
 * list with one shared XmlSerializer into a file that replaces any earlier one. MyWorldObject
 * flattens an item's bool, double, long and string property lists into SerializableDictionary
 * fields. Those fields write themselves as item/key/value elements, because XmlSerializer cannot
 * handle a plain Dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.XPath;
using GearData;
using AetherFilter;

namespace GearLocker
{
    /// <summary>
    /// This allows output to an MToolsXML Inventory File Format (*.Inventory.xml)
    /// Used to exchange data between inventory tools for evaluation
    /// </summary>
    public class MToolsExport
    {
        /// <summary>
        /// Root folder under the user's Personal (Documents) folder; each server gets a subfolder
        /// in it named "GF" plus the server key.
        /// </summary>
        String MagToolsFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\Decal Plugins\Mag-Tools";
        String MExtension = ".Inventory.xml";        
        /// <summary>
        /// Created once and shared by both export loops, since every file has the same
        /// List&lt;MyWorldObject&gt; root type.
        /// </summary>
        XmlSerializer serializer = new XmlSerializer(typeof(List<MyWorldObject>));
		
		// Default constructor doesn't really do anything at the moment. 
		internal MToolsExport() {}
		/// <summary>
		/// The constructor that takes a tracking object replaces this instance; the default
		/// constructor leaves this freshly built one in place.
		/// </summary>
		GearData.GlobalTracking cGlobalTracking = new GearData.GlobalTracking();
		internal MToolsExport(GearData.GlobalTracking cloneGlobalTracking) { cGlobalTracking = cloneGlobalTracking;	}

        //Build folder for export if one doesn't exist
        internal void BuildFolder() //These functions simply build folders to export files if none exist
        {
            // Creates only the root folder. BuildServerFolders does not need it first, because
            // Directory.CreateDirectory also creates any missing parent folders.
            if (!System.IO.Directory.Exists(MagToolsFolder)) { System.IO.Directory.CreateDirectory(MagToolsFolder); }
        }
        internal void BuildServerFolders()
        {
            // For a server key of 3 and a character named Bob, the inventory lands in
            // Mag-Tools/GF3\Bob.Inventory.xml.
            foreach (ServerTracking cST in cGlobalTracking.ServerTrackingList)
            {
                //Export Individual Character Inventories
                foreach (CharacterInventoryTracking cIT in cST.CharacterInventoryHash)
                {
                    string serverfolder = MagToolsFolder + @"/GF" + cIT.ServerKey;
                    if (!System.IO.Directory.Exists(serverfolder)) { System.IO.Directory.CreateDirectory(serverfolder); }
                    List<MyWorldObject> newInventory = new List<MyWorldObject>();
                    // Character inventories leave out any item whose spell list contains 6147; the
                    // storage loop below keeps every item.
                    foreach (InventoryObject cIO in cIT.InventoryItems) { if (!cIO.aetherObject.Spells.Contains(6147)) { newInventory.Add(new MyWorldObject(cIO)); } }
                    XmlDocument xmlDoc = new XmlDocument();
                    XPathNavigator nav = xmlDoc.CreateNavigator();
                    // Serializing through the navigator fills xmlDoc in memory, so nothing reaches
                    // the disk until Save.
                    using (XmlWriter writer = nav.AppendChild()) { serializer.Serialize(writer, newInventory); }
                    string path = serverfolder + @"\" + cIT.CharacterName + MExtension;
                    // The old file is deleted before saving, so each export holds only the current
                    // list.
                    if (System.IO.File.Exists(path)) { System.IO.File.Delete(path); }
                    xmlDoc.Save(path);
                }

                //Export Storage Inventories
                foreach (ServerStorageTracking cSST in cST.ServerStorageHash)
                {
                    string storagefolder = MagToolsFolder + @"/GF" + cSST.ServerKey;
                    if (!System.IO.Directory.Exists(storagefolder)) { System.IO.Directory.CreateDirectory(storagefolder); }
                    List<MyWorldObject> newStorage = new List<MyWorldObject>();
                    foreach (InventoryObject cIO in cSST.StorageChestItems) { newStorage.Add(new MyWorldObject(cIO)); }
                    XmlDocument storageDoc = new XmlDocument();
                    XPathNavigator storageNav = storageDoc.CreateNavigator();
                    using (XmlWriter writer = storageNav.AppendChild()) { serializer.Serialize(writer, newStorage); }
                    // Storage files share the server folder with character files and are told
                    // apart by the suffix, e.g. "Bob's Storage.Inventory.xml".
                    string storagePath = storagefolder + @"\" + cSST.OwnerName + "'s Storage" + MExtension;
                    if (System.IO.File.Exists(storagePath)) { System.IO.File.Delete(storagePath); }
                    storageDoc.Save(storagePath);
                }
            }
        }

        #region MagTools Objects

        /// <summary>
        /// Flat copy of one item with public fields that XmlSerializer can write; the serializer
        /// needs the public parameterless constructor.
        /// </summary>
        [System.Serializable]
        public class MyWorldObject
        {
            public bool HasIdData ;
            public int Id ;
            /// <summary>
            /// Always written as 0; the copy constructor also sets it to 0.
            /// </summary>
            public int LastIdTime = 0;
            public int ObjectClass = 0;

            public SerializableDictionary<int, bool> BoolValues = new SerializableDictionary<int, bool>();
            public SerializableDictionary<int, double> DoubleValues = new SerializableDictionary<int, double>();
            public SerializableDictionary<int, int> IntValues = new SerializableDictionary<int, int>();
            public SerializableDictionary<int, string> StringValues = new SerializableDictionary<int, string>();

            public List<int> ActiveSpells = new List<int>();
            public List<int> Spells = new List<int>();

            public MyWorldObject() { }
            public MyWorldObject(GearData.InventoryObject io)
            {
                HasIdData = io.HasIdData;
                Id = io.Id;
                LastIdTime = 0;
                ObjectClass = (int)io.ObjectClass;

                // Dictionary.Add throws on a repeated key, so each key may appear only once in
                // each source list.
                foreach (KeyBool kBool in io.aetherObject.BoolVals) { BoolValues.Add(kBool.Key, kBool.Val); }
                foreach (KeyDouble kDouble in io.aetherObject.DoubleVals) { DoubleValues.Add(kDouble.Key, kDouble.Val); }
                // Long values are narrowed to int with a plain cast to fit the IntValues field.
                foreach (KeyLong kLong in io.aetherObject.LongVals) { IntValues.Add(kLong.Key, (int)kLong.Val); }
                foreach (KeyString kString in io.aetherObject.StringVals) { StringValues.Add(kString.Key, kString.Val); }

                // ToList builds new lists, so later changes to the source spell lists do not show
                // in this object.
                ActiveSpells = io.aetherObject.ActiveSpells.ToList();
                Spells = io.aetherObject.Spells.ToList();
            }        
        }
        #endregion 
        #region XmlSerializableDictionary
        /// <summary>
        /// Dictionary that XmlSerializer can read and write through IXmlSerializable, storing each
        /// entry as an item element holding a key and a value element.
        /// </summary>
        [System.Xml.Serialization.XmlRoot("dictionary")]
        public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, System.Xml.Serialization.IXmlSerializable
        {
            /// <summary>
            /// IXmlSerializable callers expect null here; no schema is supplied.
            /// </summary>
            public XmlSchema GetSchema() { return (null); }

            public void ReadXml(System.Xml.XmlReader reader)
            {
                XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
                XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

                // Read has to be checked beforehand: on an empty element like <BoolValues /> the
                // single Read consumes it, so the method returns with nothing added.
                bool wasEmpty = reader.IsEmptyElement;
                reader.Read();

                if (wasEmpty) { return; }

                // Each pass consumes one complete item, until the reader stands on the parent's
                // closing tag.
                while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
                {
                    reader.ReadStartElement("item");
                    reader.ReadStartElement("key");
                    TKey key = (TKey)keySerializer.Deserialize(reader);
                    reader.ReadEndElement();
                    reader.ReadStartElement("value");
                    TValue value = (TValue)valueSerializer.Deserialize(reader);
                    reader.ReadEndElement();
                    this.Add(key, value);
                    reader.ReadEndElement();
                    // Skips whitespace between items, so the loop test sees either the next item
                    // or the end element.
                    reader.MoveToContent();
                }
                // Consumes the dictionary's own closing tag, leaving the reader after it as the
                // calling serializer expects.
                reader.ReadEndElement();
            }

            public void WriteXml(System.Xml.XmlWriter writer)
            {
                XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
                XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

                // No wrapper element is written here; the caller supplies the surrounding element.
                // A key of 5 with value true becomes
                // <item><key><int>5</int></key><value><boolean>true</boolean></value></item>.
                foreach (TKey key in this.Keys)
                {
                    writer.WriteStartElement("item");
                    writer.WriteStartElement("key");
                    keySerializer.Serialize(writer, key);
                    writer.WriteEndElement();
                    writer.WriteStartElement("value");
                    TValue value = this[key];
                    valueSerializer.Serialize(writer, value);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }

        }
        #endregion
    }
}
