using System.IO;
using System.IO.IsolatedStorage;
using System.Xml;
using System.Xml.Serialization;

namespace MegaTetris
{
    public static class SaveLoadManager
    {
        const string FileName = "data.cfg";

        public static void SaveData(Config data)
        {
            // Settings live in per-user, per-domain isolated storage under one fixed file name.
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForDomain();      
            try
            {
                // Check to see if the file exists
                if(!(isoStore.FileExists(FileName)))
                    isoStore.CreateFile(FileName).Dispose();

                // Create a stream with which to access the file.
                using(IsolatedStorageFileStream stream = isoStore.OpenFile(FileName, FileMode.Open, FileAccess.ReadWrite))
                {
                    // Create a serializer for the data.
                    XmlSerializer serializer = new XmlSerializer(typeof(Config));

                    // Writing starts at the beginning and the length is trimmed afterwards, so an
                    // older, longer file leaves no trailing bytes.
                    stream.Seek(0, SeekOrigin.Begin); // Set the start point for the data we write to the stream.

                    //Serialize the Config object into the saved file.
                    serializer.Serialize(stream, data);

                    //Be sure to set the stream length to the current position to trim the remains of any larger, previously stored data.
                    stream.SetLength(stream.Position);
                }
            }
            catch
            {
            }
            finally
            {
                // Any exception while saving is caught above, so SaveData never throws to the
                // caller.
                isoStore.Close();
            }
        }

        public static Config LoadData()
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForDomain();      
            try
            {
                // When no file exists, LoadData returns defaults without creating one.
                if(!(isoStore.FileExists(FileName)))
                    return new Config();

                // The reader prohibits DTDs and has no resolver, so no external entities or
                // resources are fetched while parsing.
                using(IsolatedStorageFileStream stream = isoStore.OpenFile(FileName, FileMode.Open, FileAccess.ReadWrite))
                using(XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    //Create a serializer to read the data.
                    XmlSerializer serializer = new XmlSerializer(typeof(Config));
                    //Deserialize the data into a Config object.
                    return (Config)serializer.Deserialize(reader);
                }
            }
            catch
            {
                // Any read or parse error falls back to a default Config, so a damaged file resets
                // the record and window settings.
                return new Config();
            }
            finally
            {
                isoStore.Close();
            }
        }
    }
}
