/*
 * Loads the program's settings from an XML file in the local folder, opens the local SQL Server
 * and everyWhere databases when the settings ask for them, and offers small shared utilities
 * around that state. The helper constructor does the loading. It points the masterTELREVEXClass
 * instance at the folders and log file, deserializes TVTOptions into the singletonForTVT holder,
 * copies the company and machine IDs across, and builds the connection strings with the decrypted
 * SQL password only when typeBase is 2. Later calls such as AjouteDebug, creeTousDirectory and
 * updateThumbnail go through that same TVT instance, so they rely on the folders the constructor
 * set.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using everyWhereDatabase;
using QuaviZo.sources;

namespace QuaviZo.Helper
{
    /// <summary>The settings of &lt;local folder&gt;\QuaviZoOptions.xml; secrets are stored encrypted.</summary>
    public class TVTOptions
    {
        /// <summary>
        /// Only the value 2 makes the constructor open databases; with any other value, loading
        /// still succeeds but no database is opened.
        /// </summary>
        public int typeBase;
        public string dataSource = "", database = "", sqlUser = "", sqlPassword = "";
        public int companyID, IDMachine;
        public string serverURL = "", serviceUser = "", servicePassword = "", serverPassword = "", serverCompany = "";
    }

    public class logWriter
    {
        public void WriteLine(string file, string message)
        {
            try
            {
                // The lock serializes writes from threads that share this one logWriter instance.
                // Any failure, such as a missing folder or a locked file, is swallowed, so writing
                // a log line never throws to the caller.
                lock (this) File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    public class singletonForTVT
    {
        public TVTOptions myTVTOptions = new TVTOptions();
        public logWriter log = new logWriter();
    }

    public class helper
    {
        public static string QuaviZoName = "QuaviZo";
        public string BraraLinOptionsDir;
        public masterTELREVEXClass TVT = new masterTELREVEXClass();
        public singletonForTVT mySingletonForTVT = new singletonForTVT();

        /// <summary>
        /// Reads the settings from localDir, logs to localDir\logName.txt and opens the databases;
        /// ok tells whether it succeeded, err why not.
        /// </summary>
        public helper(string localDir, string dir, string logName, ref string err, ref bool ok)
        {
            // These four assignments come before the try, so the folders and the log file are set
            // even when reading the settings fails.
            BraraLinOptionsDir = dir;
            TVT.BraraLinDir = dir;
            TVT.BraraLinLocalDirectory = localDir;
            TVT.logFile = Path.Combine(localDir, logName + ".txt");
            try
            {
                // A missing or malformed options file throws here and lands in the catch with ok
                // false; the default TVTOptions created by singletonForTVT then stays in place.
                using (StreamReader r = new StreamReader(Path.Combine(localDir, "QuaviZoOptions.xml")))
                    mySingletonForTVT.myTVTOptions = (TVTOptions)new XmlSerializer(typeof(TVTOptions)).Deserialize(r);
                TVTOptions o = mySingletonForTVT.myTVTOptions;
                TVT.myCompanyID = o.companyID;
                TVT.selectedCompaniesLevel = o.companyID;
                TVT.IDMachine = o.IDMachine;
                if (o.typeBase == 2)
                {
                    // The password is decrypted only here, just before it goes into the connection
                    // string; the same login is then reused for the everyWhere database.
                    string login = "User ID=" + o.sqlUser + ";Password=" + Decrypt(o.sqlPassword);
                    string cs = "Data Source=" + o.dataSource + ";Initial Catalog=" + o.database + ";" + login;
                    TVT.tvtEVW = new BraraLinLocalDatabase(TVT, cs, cs);
                    string errorEVW = null;
                    TVT.tvt.tvto = new BraraLinEveryWhereDatabase(o.dataSource, o.typeBase, login, ref errorEVW);
                    // A failure of the everyWhere database is only logged and does not set ok to
                    // false.
                    if (errorEVW != null) AjouteDebug("everyWhere database: " + errorEVW);
                }
                ok = true;
            }
            catch (Exception e)
            {
                // err is written only on failure, so callers keep the value they passed in when ok
                // comes back true.
                err = e.Message;
                ok = false;
            }
        }

        public void AjouteDebug(string s)
        {
            TVT.AjouteDebug(s);
        }

        /// <summary>Creates every folder of the path of this file.</summary>
        public void creeTousDirectory(string path)
        {
            TVT.creeTousDirectory(path);
        }

        public object DeserializeObjectString(string text, object o)
        {
            // o only supplies the runtime type to deserialize; a new object is returned and o
            // itself is not filled in.
            using (StringReader r = new StringReader(text))
                return new XmlSerializer(o.GetType()).Deserialize(r);
        }

        /// <summary>Decrypts a stored secret (hex AES, the cipher of the player files).</summary>
        public string Decrypt(string source)
        {
            // A null or empty secret returns an empty string without calling the cipher.
            if (string.IsNullOrEmpty(source)) return "";
            Chilkat.Crypt2 crypt = new Chilkat.Crypt2();
            crypt.CryptAlgorithm = "aes";
            crypt.CipherMode = "cbc";
            crypt.KeyLength = 256;
            crypt.PaddingScheme = 0;
            crypt.EncodingMode = "hex";
            crypt.SetEncodedIV("000102030405060708090A0B0C0D0E0F", "hex");
            crypt.SetEncodedKey("000102030405060708090C0A0C0D0E0F101112131415161718191A1B1C1D1E1F", "hex");
            return crypt.DecryptStringENC(source);
        }

        public string decryptString(string source)
        {
            return Decrypt(source);
        }

        /// <summary>Writes the thumbnail of an image media item to videos\thumbs\&lt;id&gt;.jpg (160 pixels wide).</summary>
        public void updateThumbnail(MediaItems mi, string file, int mode)
        {
            try
            {
                // Width is fixed at 160 and height keeps the ratio: 1920x1080 gives 1080*160/1920
                // = 90. Math.Max keeps very wide images at least 1 pixel high, since 4000x10 would
                // otherwise give 0.
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(file.Replace('\\', Path.DirectorySeparatorChar)))
                using (System.Drawing.Image thumb = image.GetThumbnailImage(160, Math.Max(1, image.Height * 160 / image.Width), null, IntPtr.Zero))
                {
                    // The path is built with backslashes and converted to the platform separator
                    // only when saving; the file is named after the media item's compteur.
                    string target = TVT.BraraLinDir + "\\videos\\thumbs\\" + mi.compteur + ".jpg";
                    creeTousDirectory(target);
                    thumb.Save(target.Replace('\\', Path.DirectorySeparatorChar), System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (Exception e)
            {
                // Any failure, including an unreadable image file, is logged rather than thrown.
                AjouteDebug("updateThumbnail " + file + ": " + e.Message);
            }
        }

        public bool getBitFromValue(int value, int bit)
        {
            // Bits are counted from 0: value 6 gives true for bit 1 and false for bit 0. C# masks
            // the shift count to 5 bits, so bit 33 acts as bit 1.
            return (value & (1 << bit)) != 0;
        }
    }
}
