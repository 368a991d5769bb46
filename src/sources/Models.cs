/*
 * Plain data holders for the service, with public fields and non-null string defaults where given.
 * masterTELREVEXClass carries the shared directories, the database object, company and machine
 * ids, and the debug log that the data layer writes to. capteur packs its battery-alarm fields
 * into Param1 and unpacks them with metArgument and faitArgument. IPX800's general-lighting fields
 * are filled from Flags1 and Flags2 when buildings are loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaviZo.sources
{
    /// <summary>
    /// Debug logger shared by the data layer (field TELREVEX, also reached as TVT).
    /// </summary>
    public class masterTELREVEXClass
    {
        public bool traceDuration;
        public string logFile;
        public string BraraLinDir, BraraLinLocalDirectory;
        public BraraLinLocalDatabase tvtEVW;
        public TVTObjects tvt = new TVTObjects();
        public int selectedCompaniesLevel, myCompanyID, IDMachine;

        public void creeTousDirectory(string path)
        {
            // Backslashes become the platform separator and the path is made absolute. Only the
            // parent directory of path is created, so "logs\a.txt" creates "logs" under the
            // current directory; nothing happens if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar))));
        }

        public void AjouteDebug(string s)
        {
            // Logging is off while logFile is null.
            if (logFile == null) return;
            // The lock keeps appends from several threads from interleaving within one logger.
            // Each line starts with a timestamp to the second.
            lock (this) File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s + Environment.NewLine);
        }
    }

    /// <summary>The users and the everyWhere database (company options) of the running service.</summary>
    public class TVTObjects
    {
        public List<TVTUser> TVTUserL = new List<TVTUser>();
        public everyWhereDatabase.BraraLinEveryWhereDatabase tvto;
    }

    public class logs
    {
        public DateTime dt;
        public int idElt, idUser, type;
        public string Param1 = "";
    }

    public class logsStats
    {
        public int id, idUser;
        public DateTime dt;
        public int compteur1, compteur2, compteur3, compteur4;
        public string Param1 = "", Param2 = "";
    }

    public class CCFUniteNotable
    {
        public int compteur;
        public string Name = "";
        public DateTime dt;
        public string unite = "", Objet = "";
        public int Color, styleText, order;
    }

    public class GCMSite
    {
        public int compteur;
        public string Name = "", Centre = "", Designation = "";
        public string Centre1, fermetures, jour, specialite, horaire, telephone;
    }

    public class GCMSiteUser
    {
        public int compteur, idSite, idUser;
    }

    public class capteur
    {
        public int id;
        public string IEEE = "", name = "";
        public int batID, roomID, bat;
        public DateTime batDate;
        public int occupancy;
        public DateTime occupancyDate, lastMessage;
        public string Param1 = "", Param2 = "", Param3 = "", Param4 = "", Param5 = "";
        public int Flags, ctype, ipx800ID, ipx800Port;
        public int alarmSentValue;
        public DateTime alarmSentDate;

        /// <summary>Param1 keeps the battery alarm sent: 1 its value, 2 its date.</summary>
        public void metArgument()
        {
            // TryParse leaves 0 when the value at position 1 is missing or not a number.
            int.TryParse(argument.get(Param1, 1), out alarmSentValue);
            // A missing or unparsable date leaves alarmSentDate at DateTime.MinValue.
            DateTime.TryParse(argument.get(Param1, 2), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out alarmSentDate);
        }

        public void faitArgument()
        {
            // Rebuilds the whole of Param1 from the two fields, in the positions metArgument
            // reads; anything else in Param1 is replaced.
            Param1 = argument.make(alarmSentValue.ToString(), alarmSentDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public capteur copie()
        {
            // Every field is a value type or a string, so this shallow copy shares nothing mutable
            // with the original.
            return (capteur)MemberwiseClone();
        }
    }

    public class IPX800
    {
        public int id, batimentId;
        public string name = "", description = "";
        public int Flags1, Flags2;
        public string Param1 = "", Param2 = "", Param3 = "", Param4 = "", Param5 = "";
        public int state;
        public DateTime stateLastModified;
        public int output1, output2, input1, input2;
        public DateTime valsLastModified;
        public bool generalLumFL;
        /// <summary>
        /// Filled by getBatimentSQL: generalLumFL from Flags1 bit 0 and generalLumOutput from
        /// Flags2.
        /// </summary>
        public int generalLumOutput;
    }

    public class ScheduledJobs
    {
        public int compteur, level, type, recurType, recurInterval;
        public string name = "", Param1 = "", Param2 = "", Param3 = "", Param4 = "", Param5 = "";
        /// <summary>
        /// null means the date is not set.
        /// </summary>
        public DateTime? beginDate, endDate, jobDate, lastExecuted;
    }

    public class TVTLangue
    {
        public int compteur;
        public string name, extension;
        public int Default;
        public string filename;
        public int order;
    }

    public class HeadTVTLangue
    {
        public List<TVTLangue> ldi = new List<TVTLangue>();
        public List<TVTLangue> ldiD = new List<TVTLangue>();
    }

    public class TVTUserGroup
    {
        public int Compteur;
        public string Name, description;
        public int log;
        /// <summary>
        /// 40 rights, all false until set.
        /// </summary>
        public bool[] Rights = new bool[40];
    }

    public class Schedule
    {
        public int CompteurS;
        public string SName;
        public DateTime SDay;
        public int SDefaultSchedule, SType;
        public DateTime SDValid;
        public int SLevel;
        public DateTime lastModified;
        public int STypeTrouve, TrouveCompteurS, tempId, tempLevelId;
    }

    public class SElement
    {
        public int CompteurSE, ScheduleID, scheduleLevel, tempId;
    }

    public class SEItem
    {
        public int CompteurSEI, SEID, MediaItemID, scheduleLevel;
    }

    public class ScheduleLevels
    {
        public int compteur, level, masterLevel, tempId, tempLevelId;
        public string name = "", paramSL = "";
    }

    public class MediaItems
    {
        /// <summary>
        /// compteur is the database identity; 0 means the item was not stored.
        /// </summary>
        public int compteur, tempId, level, dirType, type;
        public string name = "", title = "", realName = "";
        public DateTime lastModified;
    }

    public class exportDatabaseParameters
    {
        public List<ScheduleLevels> scheduleLevels = new List<ScheduleLevels>();
        public List<int> scheduleLevelIDs = new List<int>();
        public int destScheduleLevel;
        public List<Schedule> schedules = new List<Schedule>();
        public List<SElement> selements = new List<SElement>();
        public List<SEItem> seitems = new List<SEItem>();
        public List<MediaItems> mediaItems = new List<MediaItems>();
    }
}
