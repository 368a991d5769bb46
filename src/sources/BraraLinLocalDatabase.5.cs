/*
 * Part of the BraraLinLocalDatabase class that works with SQL Server. It creates missing tables
 * from an embedded schema, inserts log rows, and reads, inserts, updates, exports and copies
 * schedule elements and their items. Most methods take an open SqlConnection from the caller and
 * build their own SqlCommand on it, so opening, closing and transactions belong to the caller.
 * Only updateDatabaseDefinition opens its own connection from myConnectionString, and it records
 * failures in error rather than throwing. copyScheduleElementsSQL chains the others: it exports
 * the source schedule, then inserts new elements and items, using the identities the insert
 * methods write back.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace QuaviZo.sources
{
    public partial class BraraLinLocalDatabase
    {
        /// <summary>
        /// Creates every table of schema.sql that the database does not hold yet.
        /// </summary>
        public void updateDatabaseDefinition()
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                myConnection.Open();
                createTablesSQL(myConnection, "schema.sql", TELREVEX.AjouteDebug);
            }
            catch (Exception e)
            {
                // Failures are kept in error and logged rather than thrown, so a caller learns the
                // outcome only from error.
                error = e.Message;
                TELREVEX.AjouteDebug("updateDatabaseDefinition: error=" + error);
            }
            finally
            {
                // Runs whether or not the schema step failed, so the connection is released in
                // both cases.
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs each CREATE TABLE of the embedded T-SQL schema whose table the database lacks.
        /// </summary>
        public static void createTablesSQL(SqlConnection myConnection, string schemaName, Action<string> log)
        {
            string schema;
            // The schema is read from a resource embedded in the assembly, so schemaName must
            // match the resource name exactly. A missing resource gives a null stream, and the
            // StreamReader constructor then throws.
            using (Stream s = typeof(BraraLinLocalDatabase).Assembly.GetManifestResourceStream(schemaName))
            using (StreamReader r = new StreamReader(s))
                schema = r.ReadToEnd();
            // Statements are split on lines holding only GO with LF endings. A schema saved with
            // CRLF endings would not split and would run as one statement.
            foreach (string statement in schema.Split(new[] { "\nGO\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The table name is the text after the first "CREATE TABLE " up to a space or '(',
                // with brackets trimmed, so "CREATE TABLE [logs](" gives logs. Each statement must
                // contain CREATE TABLE for a name to be found.
                string table = statement.Substring(statement.IndexOf("CREATE TABLE ") + 13).Split(' ', '(')[0].Trim('[', ']');
                SqlCommand myCommand = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@name;", myConnection);
                myCommand.Parameters.Add("@name", SqlDbType.NVarChar, 255).Value = table;
                // Existence is checked by table name only; a table that already exists is left as
                // it is, even if its definition in the schema has changed.
                if (Convert.ToInt32(myCommand.ExecuteScalar()) == 0)
                {
                    log("updateDatabaseDefinition: create " + table);
                    // The same command is reused, so the @name parameter is cleared before the
                    // CREATE statement runs.
                    myCommand.Parameters.Clear();
                    myCommand.CommandText = statement;
                    myCommand.ExecuteNonQuery();
                }
                myCommand.Dispose();
            }
        }

        public Int32 logsInsertSQL(SqlConnection myConnection, logs myLog)
        {
            SqlCommand myCommand = new SqlCommand("INSERT INTO logs([idUser],[type],[dt],[idElt],[Param1]) VALUES (@idUser,@type,@dt,@idElt,@Param1);", myConnection);
            myCommand.Parameters.Add("@idUser", SqlDbType.Int).Value = myLog.idUser;
            myCommand.Parameters.Add("@type", SqlDbType.Int).Value = myLog.type;
            myCommand.Parameters.Add("@dt", SqlDbType.DateTime).Value = myLog.dt;
            myCommand.Parameters.Add("@idElt", SqlDbType.Int).Value = myLog.idElt;
            myCommand.Parameters.Add("@Param1", SqlDbType.NVarChar, 4000).Value = myLog.Param1;
            myCommand.ExecuteNonQuery();
            // @@Identity on this connection returns the last identity value generated in the
            // session, which is the new log's id unless a trigger inserted into another identity
            // table.
            myCommand.CommandText = "Select @@Identity";
            Int32 id = Convert.ToInt32(myCommand.ExecuteScalar());
            myCommand.Dispose();
            return id;
        }

        /// <summary>
        /// Reads by column position, so the query must return CompteurSE, ScheduleID and
        /// scheduleLevel in that order; a NULL level is simply not assigned.
        /// </summary>
        public SElement readSElementSQL(SqlDataReader myReader)
        {
            SElement myElement = new SElement();
            myElement.CompteurSE = myReader.GetInt32(0);
            myElement.ScheduleID = myReader.GetInt32(1);
            if (!myReader.IsDBNull(2)) myElement.scheduleLevel = myReader.GetInt32(2);
            return myElement;
        }

        /// <summary>
        /// Reads by position too, in the order CompteurSEI, SEID, MediaItemID, scheduleLevel; NULL
        /// columns are skipped.
        /// </summary>
        SEItem readSEItemSQL(SqlDataReader myReader)
        {
            SEItem myItem = new SEItem();
            myItem.CompteurSEI = myReader.GetInt32(0);
            myItem.SEID = myReader.GetInt32(1);
            if (!myReader.IsDBNull(2)) myItem.MediaItemID = myReader.GetInt32(2);
            if (!myReader.IsDBNull(3)) myItem.scheduleLevel = myReader.GetInt32(3);
            return myItem;
        }

        public void creeSElementSQL(ref SqlConnection myConnection, ref SElement mySE)
        {
            SqlCommand myCommand = new SqlCommand("INSERT INTO ScheduleElements([ScheduleID],[scheduleLevel]) VALUES (@ScheduleID,@scheduleLevel);", myConnection);
            myCommand.Parameters.Add("@ScheduleID", SqlDbType.Int).Value = mySE.ScheduleID;
            myCommand.Parameters.Add("@scheduleLevel", SqlDbType.Int).Value = mySE.scheduleLevel;
            myCommand.ExecuteNonQuery();
            // The new row's identity is written back into mySE, and copyScheduleElementsSQL needs
            // it to link the copied items.
            myCommand.CommandText = "Select @@Identity";
            mySE.CompteurSE = Convert.ToInt32(myCommand.ExecuteScalar());
            myCommand.Dispose();
        }

        public void updateSElementSQL(ref SqlConnection myConnection, ref SElement mySE)
        {
            SqlCommand myCommand = new SqlCommand("UPDATE ScheduleElements SET [ScheduleID]=@ScheduleID,[scheduleLevel]=@scheduleLevel WHERE CompteurSE=@id;", myConnection);
            myCommand.Parameters.Add("@ScheduleID", SqlDbType.Int).Value = mySE.ScheduleID;
            myCommand.Parameters.Add("@scheduleLevel", SqlDbType.Int).Value = mySE.scheduleLevel;
            myCommand.Parameters.Add("@id", SqlDbType.Int).Value = mySE.CompteurSE;
            myCommand.ExecuteNonQuery();
            myCommand.Dispose();
        }

        public void creeSEItemSQL(ref SqlConnection myConnection, ref SEItem myItem)
        {
            SqlCommand myCommand = new SqlCommand("INSERT INTO ScheduleElementItems([SEID],[MediaItemID],[scheduleLevel]) VALUES (@SEID,@MediaItemID,@scheduleLevel);", myConnection);
            myCommand.Parameters.Add("@SEID", SqlDbType.Int).Value = myItem.SEID;
            myCommand.Parameters.Add("@MediaItemID", SqlDbType.Int).Value = myItem.MediaItemID;
            myCommand.Parameters.Add("@scheduleLevel", SqlDbType.Int).Value = myItem.scheduleLevel;
            myCommand.ExecuteNonQuery();
            myCommand.CommandText = "Select @@Identity";
            myItem.CompteurSEI = Convert.ToInt32(myCommand.ExecuteScalar());
            myCommand.Dispose();
        }

        public void updateSEItemSQL(ref SqlConnection myConnection, ref SEItem myItem)
        {
            SqlCommand myCommand = new SqlCommand("UPDATE ScheduleElementItems SET [SEID]=@SEID,[MediaItemID]=@MediaItemID,[scheduleLevel]=@scheduleLevel WHERE CompteurSEI=@id;", myConnection);
            myCommand.Parameters.Add("@SEID", SqlDbType.Int).Value = myItem.SEID;
            myCommand.Parameters.Add("@MediaItemID", SqlDbType.Int).Value = myItem.MediaItemID;
            myCommand.Parameters.Add("@scheduleLevel", SqlDbType.Int).Value = myItem.scheduleLevel;
            myCommand.Parameters.Add("@id", SqlDbType.Int).Value = myItem.CompteurSEI;
            myCommand.ExecuteNonQuery();
            myCommand.Dispose();
        }

        /// <summary>
        /// Adds the elements of schedule compteurS, and their items, to the export.
        /// </summary>
        public void exportScheduleElementsSQL(ref SqlConnection myConnection, exportDatabaseParameters myParams, Int32 compteurS)
        {
            SqlCommand myCommand = new SqlCommand("SELECT * FROM ScheduleElements WHERE ScheduleID=" + compteurS + ";", myConnection);
            SqlDataReader myReader = myCommand.ExecuteReader();
            // myParams may already hold elements from earlier calls, so only the elements added
            // from index first onward have their items fetched.
            int first = myParams.selements.Count;
            while (myReader.Read()) myParams.selements.Add(readSElementSQL(myReader));
            // The reader is closed before the next query because SQL Server allows only one open
            // reader per connection unless MARS is enabled.
            myReader.Close();
            for (int i = first; i < myParams.selements.Count; i++)
            {
                // Items are appended in element order, so seitems can hold items of several
                // elements mixed together.
                myCommand.CommandText = "SELECT * FROM ScheduleElementItems WHERE SEID=" + myParams.selements[i].CompteurSE + ";";
                myReader = myCommand.ExecuteReader();
                while (myReader.Read()) myParams.seitems.Add(readSEItemSQL(myReader));
                myReader.Close();
            }
            myCommand.Dispose();
        }

        /// <summary>
        /// Copies the elements of schedule copyCompteurS, with their items, into schedule CompteurS,
        /// at scheduleLevelDest when it is set.
        /// </summary>
        public void copyScheduleElementsSQL(ref SqlConnection myConnection, Int32 copyCompteurS, Int32 CompteurS, Int32 idUser, Int32 mode, Int32 scheduleLevelDest)
        {
            // A fresh exportDatabaseParameters holds only the source schedule. All reading ends
            // before any insert, so copying a schedule onto itself duplicates each element once
            // rather than looping.
            exportDatabaseParameters myParams = new exportDatabaseParameters();
            exportScheduleElementsSQL(ref myConnection, myParams, copyCompteurS);
            foreach (SElement source in myParams.selements)
            {
                SElement mySE = new SElement();
                mySE.ScheduleID = CompteurS;
                // A scheduleLevelDest of 0 keeps the source level: a source level of 3 stays 3
                // with dest 0 and becomes 5 with dest 5.
                mySE.scheduleLevel = scheduleLevelDest != 0 ? scheduleLevelDest : source.scheduleLevel;
                creeSElementSQL(ref myConnection, ref mySE);
                foreach (SEItem item in myParams.seitems.FindAll(x => x.SEID == source.CompteurSE))
                {
                    SEItem myItem = new SEItem();
                    // Items point at the new element's identity and take the element's new level,
                    // not the level they had in the source.
                    myItem.SEID = mySE.CompteurSE;
                    myItem.MediaItemID = item.MediaItemID;
                    myItem.scheduleLevel = mySE.scheduleLevel;
                    creeSEItemSQL(ref myConnection, ref myItem);
                }
            }
        }

        /// <summary>
        /// Passes the statement and its parameters to executeSQL as alternating name and value
        /// arguments and returns its result.
        /// </summary>
        public int ScheduleLevelsAddSubLevelSQL(Int32 companyID, Int32 level, string name, string paramSL, Int32 masterLevel)
        {
            return executeSQL("ScheduleLevelsAddSubLevelSQL", "INSERT INTO ScheduleLevels([company_ID],[level],[name],[paramSL],[masterLevel]) VALUES (@company,@level,@name,@paramSL,@masterLevel);",
                "@company", companyID, "@level", level, "@name", name, "@paramSL", paramSL, "@masterLevel", masterLevel);
        }

        /// <summary>
        /// Changes only name and paramSL; level and masterLevel are changed separately by
        /// ScheduleLevelsUpdateLevelSQL.
        /// </summary>
        public void ScheduleLevelsUpdateSQL(ScheduleLevels mySL, Int32 idUser)
        {
            executeSQL("ScheduleLevelsUpdateSQL", "UPDATE ScheduleLevels SET [name]=@name,[paramSL]=@paramSL WHERE compteur=@id;",
                "@name", mySL.name, "@paramSL", mySL.paramSL, "@id", mySL.compteur);
        }

        /// <summary>
        /// Changes only level and masterLevel of the row whose compteur matches, leaving name and
        /// paramSL as they are.
        /// </summary>
        public void ScheduleLevelsUpdateLevelSQL(ScheduleLevels mySL, Int32 idUser)
        {
            executeSQL("ScheduleLevelsUpdateLevelSQL", "UPDATE ScheduleLevels SET [level]=@level,[masterLevel]=@masterLevel WHERE compteur=@id;",
                "@level", mySL.level, "@masterLevel", mySL.masterLevel, "@id", mySL.compteur);
        }
    }
}
