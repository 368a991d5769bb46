/*
 * Runs the company and device-registration queries of the everyWhere database through the ADO.NET
 * base classes, so one body serves SQL Server CE, SQL Server and the OLE DB fallback chosen by
 * typeDB. OpenDB opens a fresh connection for each job, Command binds name/value pairs as
 * parameters, and ExecuteDB runs a single scalar or non-query statement, turning any exception
 * into errorT and a null result. chargeOptions must run first: it sets ok to 1, and while ok is
 * anything else the public queries return a neutral value ("0", "not ok" or false). Device
 * registration caps new rows with the count that licenceCount derives from the company key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace everyWhereDatabase
{
    /// <summary>
    /// One row of mapBoxMTItems, filled column by column: compteur from column 0, param from column
    /// 1, and value from column 2, left null when that column is NULL.
    /// </summary>
    public class mapBoxMTItem
    {
        public int compteur;
        public string param, value;
    }

    /// <summary>
    /// The SQL Server CE (typeDB 1) and SQL Server (typeDB 2) twins of the Jet jobs. Both back ends
    /// speak ADO.NET with named parameters, so each pair of twins runs one body.
    /// </summary>
    public partial class BraraLinEveryWhereDatabase
    {
        /// <summary>
        /// typeDB 1 picks SQL Server CE, 2 picks SQL Server, and any other value picks OLE DB; the
        /// connection is returned already open, and the caller must dispose it.
        /// </summary>
        DbConnection OpenDB()
        {
            DbConnection myConnection;
            if (typeDB == 1) myConnection = new SqlCeConnection(myConnectionString);
            else if (typeDB == 2) myConnection = new SqlConnection(myConnectionString);
            else myConnection = new OleDbConnection(myConnectionString);
            myConnection.Open();
            return myConnection;
        }

        static DbCommand Command(DbConnection myConnection, string sql, params object[] nameValues)
        {
            DbCommand myCommand = myConnection.CreateCommand();
            myCommand.CommandText = sql;
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                DbParameter p = myCommand.CreateParameter();
                p.ParameterName = (string)nameValues[i];
                p.Value = nameValues[i + 1] ?? "";
                myCommand.Parameters.Add(p);
            }
            return myCommand;
        }

        /// <summary>Runs one statement on its own connection; reads the first column of the first row when read is set.</summary>
        object ExecuteDB(bool read, ref string errorT, string sql, params object[] nameValues)
        {
            object result = null;
            try
            {
                using (DbConnection myConnection = OpenDB())
                using (DbCommand myCommand = Command(myConnection, sql, nameValues))
                {
                    // ExecuteScalar yields null when no row matches and DBNull.Value when the
                    // first column is NULL. ExecuteNonQuery yields the affected-row count, boxed,
                    // so a write that touches no row still returns 0 rather than null.
                    if (read) result = myCommand.ExecuteScalar();
                    else result = myCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                errorT = e.Message;
            }
            return result;
        }

        public string updateDatabaseDefinitionSQL(ref string errorT)
        {
            int myVersion = 8;
            try
            {
                // The cast makes this path SQL Server only: with another typeDB the cast throws,
                // and the message lands in errorT.
                using (SqlConnection myConnection = (SqlConnection)OpenDB())
                {
                    QuaviZo.sources.BraraLinLocalDatabase.createTablesSQL(myConnection, "everyWhere.sql", AjouteDebug);
                    object currentVersion = Command(myConnection, "SELECT version FROM databaseVersion;").ExecuteScalar();
                    // With no row yet (null), the version is inserted; a NULL column or a lower
                    // number is raised to it; an equal or higher one is left alone, e.g. 6 becomes
                    // 8 and 9 stays 9.
                    if (currentVersion == null)
                        Command(myConnection, "INSERT INTO databaseVersion([version]) VALUES (@version);", "@version", myVersion).ExecuteNonQuery();
                    else if (currentVersion == DBNull.Value || Convert.ToInt32(currentVersion) < myVersion)
                        Command(myConnection, "UPDATE databaseVersion SET [version]=@version;", "@version", myVersion).ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                errorT = e.Message;
            }
            return errorT;
        }

        /// <summary>
        /// Loads the options that the database holds, in order, into bufSX and bufVX; ok is 1 once they are read.
        /// </summary>
        public void chargeOptions(ref string errorT)
        {
            try
            {
                using (DbConnection myConnection = OpenDB())
                using (DbDataReader myReader = Command(myConnection, "SELECT * FROM Options ORDER BY compteur;").ExecuteReader())
                {
                    // Rows fill the buffers by position in compteur order, stopping at
                    // optionsNumber or at the last row, whichever comes first; with fewer rows,
                    // the rest of bufSX and bufVX is untouched.
                    for (int i = 0; i < optionsNumber && myReader.Read(); i++)
                    {
                        // Column 1 goes to the string buffer and column 2 to the number buffer; a
                        // NULL keeps the slot's earlier value.
                        if (!myReader.IsDBNull(1)) bufSX[i] = myReader.GetString(1);
                        if (!myReader.IsDBNull(2)) bufVX[i] = myReader.GetInt32(2);
                    }
                }
                // Reached only when the read did not throw, so after an error ok keeps its value
                // and the other queries keep refusing work.
                ok = 1;
            }
            catch (Exception e)
            {
                errorT = e.Message;
            }
        }

        public List<mapBoxMTItem> getMapBoxMTItemSQL(string param, ref string errorT)
        {
            List<mapBoxMTItem> items = new List<mapBoxMTItem>();
            try
            {
                using (DbConnection myConnection = OpenDB())
                using (DbDataReader myReader = Command(myConnection, "SELECT * FROM mapBoxMTItems WHERE [param]=@param ORDER BY compteur;", "@param", param).ExecuteReader())
                {
                    while (myReader.Read())
                    {
                        mapBoxMTItem item = new mapBoxMTItem();
                        item.compteur = myReader.GetInt32(0);
                        item.param = myReader.GetString(1);
                        if (!myReader.IsDBNull(2)) item.value = myReader.GetString(2);
                        items.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                // On an error mid-read, the rows gathered so far are still returned, alongside the
                // message in errorT.
                errorT = e.Message;
            }
            return items;
        }

        public int myIntParse(string s)
        {
            return int.Parse(s);
        }

        /// <summary>
        /// Decodes the licence fields of a company key. The key format is not known here, so every
        /// key is refused and the device counts stay at their minimum.
        /// </summary>
        public bool extraitMatru(string key, ref string var1, ref string var2, ref string var3, ref string var4, ref string var5, ref string buf_var7Decode, ref string buf_var8Decode, ref string errorT)
        {
            errorT = "extraitMatru: key not recognised";
            return false;
        }

        public string ConnectCE(string myPassword, string myCompany, ref string errorT) { return ConnectDB(myPassword, myCompany, ref errorT); }
        public string ConnectSQL(string myPassword, string myCompany, ref string errorT) { return ConnectDB(myPassword, myCompany, ref errorT); }

        string ConnectDB(string myPassword, string myCompany, ref string errorT)
        {
            if (ok != 1) return "0";
            object id = ExecuteDB(true, ref errorT, "SELECT companyID FROM Companies WHERE (((Companies.Name)=@Name) AND ((Companies.password)=@password));", "@Name", myCompany, "@password", myPassword);
            // No matching row gives null and so "0", the same answer as when options are not
            // loaded; a found ID comes back as its text, e.g. 12 becomes "12".
            return id == null ? "0" : id.ToString();
        }

        public string searchKeyCE(int id, ref string errorT) { return searchKeyDB(id, ref errorT); }
        public string searchKeySQL(int id, ref string errorT) { return searchKeyDB(id, ref errorT); }

        string searchKeyDB(int id, ref string errorT)
        {
            if (ok != 1) return "0";
            object key = ExecuteDB(true, ref errorT, "SELECT [key] FROM Companies WHERE companyID=@id;", "@id", id);
            // "0" marks both a missing company and unloaded options; licenceCount treats it as
            // having no key.
            return key == null ? "0" : key.ToString();
        }

        public string changeCompanyCE(int id, string company, string password, ref string errorT) { return changeCompanyDB(id, company, password, ref errorT); }
        public string changeCompanySQL(int id, string company, string password, ref string errorT) { return changeCompanyDB(id, company, password, ref errorT); }

        string changeCompanyDB(int id, string company, string password, ref string errorT)
        {
            if (ok != 1) return "not ok";
            ExecuteDB(false, ref errorT, "UPDATE Companies SET [Name]=@Name, [password]=@password WHERE companyID=@id;", "@Name", company, "@password", password, "@id", id);
            // The reply is the same whether or not the update ran; only errorT shows a failure.
            return "OK changeCompany";
        }

        public bool forceCompanyCE(string company, string password, string key, ref string error) { return forceCompanyDB(company, password, key, ref error); }
        public bool forceCompanySQL(string company, string password, string key, ref string error) { return forceCompanyDB(company, password, key, ref error); }

        bool forceCompanyDB(string company, string password, string key, ref string error)
        {
            error = "";
            if (ok != 1) return false;
            // With no WHERE clause, the update sets name, password and key on every row of
            // Companies. True means the statement ran without an exception, even if it changed no
            // row.
            return ExecuteDB(false, ref error, "UPDATE Companies SET [Name]=@Name, [password]=@password, [key]=@key;", "@Name", company, "@password", password, "@key", key) != null;
        }

        public string changeKeyCE(int id, string name, ref string errorT) { return changeKeyDB(id, name, ref errorT); }
        public string changeKeySQL(int id, string name, ref string errorT) { return changeKeyDB(id, name, ref errorT); }

        string changeKeyDB(int id, string name, ref string errorT)
        {
            if (ok != 1) return "not ok";
            ExecuteDB(false, ref errorT, "UPDATE Companies SET [key]=@key WHERE companyID=@id;", "@key", name, "@id", id);
            return "OK changeCompany";
        }

        public string findCompanyRegisterPasswordCE(int myCompanyID, ref string errorT) { return findCompanyRegisterPasswordDB(myCompanyID, ref errorT); }
        public string findCompanyRegisterPasswordSQL(int myCompanyID, ref string errorT) { return findCompanyRegisterPasswordDB(myCompanyID, ref errorT); }

        string findCompanyRegisterPasswordDB(int myCompanyID, ref string errorT)
        {
            if (ok != 1) return "0";
            object pass = ExecuteDB(true, ref errorT, "SELECT passwordforRegister FROM Companies WHERE companyID=@id;", "@id", myCompanyID);
            return pass == null ? "0" : pass.ToString();
        }

        /// <summary>
        /// The device count that the company key allows: field var2 (Android) or var3 (PCs), at least 2.
        /// </summary>
        int licenceCount(int myCompanyID, bool android, ref string errorT)
        {
            // This is both the starting value and the floor: the count is never below 2, whatever
            // the key holds.
            int licence = 2;
            string key = searchKey(myCompanyID, ref errorT);
            string var1 = "", var2 = "", var3 = "", var4 = "", var5 = "", buf_var7Decode = "", buf_var8Decode = "";
            // The key is decoded only when searchKey returned something other than "0".
            if (key != "0" && extraitMatru(key, ref var1, ref var2, ref var3, ref var4, ref var5, ref buf_var7Decode, ref buf_var8Decode, ref errorT))
            {
                try
                {
                    // Android devices read field var2 and PCs read var3; text that does not parse
                    // throws in myIntParse and is swallowed, leaving 2.
                    licence = myIntParse(android ? var2 : var3);
                }
                catch
                {
                }
            }
            // For example, "5" gives 5, "1" or "-3" is raised to 2, and "abc" keeps 2.
            return licence < 2 ? 2 : licence;
        }

        public string insertPlayerPCCE(string machineCode, string nameComplet, int type, int myCompanyID, ref string errorT) { return insertPlayerPCDB(machineCode, nameComplet, type, myCompanyID, ref errorT); }
        public string insertPlayerPCSQL(string machineCode, string nameComplet, int type, int myCompanyID, ref string errorT) { return insertPlayerPCDB(machineCode, nameComplet, type, myCompanyID, ref errorT); }

        string insertPlayerPCDB(string machineCode, string nameComplet, int type, int myCompanyID, ref string errorT)
        {
            int myCompID = 0;
            if (ok != 1) return myCompID.ToString();
            try
            {
                // nameComplet holds a base name and optional extra names separated by '¤', e.g.
                // "Hall¤A¤B" yields Hall, A and B.
                string[] names = nameComplet.Split('¤');
                // The cap is fetched first, through the company key, whether or not the device
                // turns out to be new.
                int licenseComputers = licenceCount(myCompanyID, false, ref errorT);
                using (DbConnection myConnection = OpenDB())
                {
                    // A device already registered with the same base name, machine code and type
                    // gets its existing counterID back, and nothing is inserted.
                    object found = Command(myConnection, "SELECT counterID FROM Computers WHERE (((Computers.PCName)=@PCName) AND ((Computers.machineCode)=@machineCode) AND ((Computers.type)=@type));",
                        "@PCName", names[0], "@machineCode", machineCode, "@type", type).ExecuteScalar();
                    if (found != null)
                    {
                        myCompID = Convert.ToInt32(found);
                    }
                    else
                    {
                        int numD = 0;
                        try
                        {
                            // The count covers every row of this type, whatever the company. If
                            // the count fails, numD stays 0, so the cap check below lets the
                            // insert go ahead while errorT keeps the count error.
                            numD = Convert.ToInt32(Command(myConnection, "SELECT Count(Computers.counterID) as amount FROM Computers WHERE ((Computers.type)=@type);", "@type", type).ExecuteScalar());
                        }
                        catch (Exception e)
                        {
                            errorT = "insertPlayerPC error getting number of devices in Computers " + e.Message;
                        }
                        // At or above the cap, nothing is inserted and 0 is returned, e.g. 2
                        // existing devices against a cap of 2 are refused.
                        if (numD >= licenseComputers)
                        {
                            errorT = "insertPlayerPC error inserting Device: too many devices! (" + numD.ToString() + "/" + licenseComputers.ToString() + ")";
                        }
                        else
                        {
                            // Each name becomes a row: the first keeps the base name and the
                            // others are prefixed with it, so "Hall¤A¤B" inserts Hall, Hall-A and
                            // Hall-B.
                            for (int i = 0; i < names.Length; i++)
                            {
                                DbCommand myCommand = Command(myConnection, "INSERT INTO Computers([PCName], [machineCode],[type],[company_ID]) VALUES (@PCName, @machineCode, @type, @company);",
                                    "@PCName", i == 0 ? names[0] : names[0] + "-" + names[i], "@machineCode", machineCode, "@type", type, "@company", myCompanyID);
                                myCommand.ExecuteNonQuery();
                                if (i == 0)
                                {
                                    // Reusing the command keeps the same connection, so @@Identity
                                    // reads the counterID just generated for the first row; only
                                    // that ID is returned.
                                    myCommand.CommandText = "Select @@Identity";
                                    myCompID = Convert.ToInt32(myCommand.ExecuteScalar());
                                }
                                myCommand.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorT = e.Message;
            }
            return myCompID.ToString();
        }

        public string findAndroidCE(string name, string machineCode, string mac, int myCompanyID, string ipC, ref bool mustSetIP, ref string errorT) { return findAndroidDB(name, machineCode, mac, myCompanyID, ipC, ref mustSetIP, ref errorT); }
        public string findAndroidSQL(string name, string machineCode, string mac, int myCompanyID, string ipC, ref bool mustSetIP, ref string errorT) { return findAndroidDB(name, machineCode, mac, myCompanyID, ipC, ref mustSetIP, ref errorT); }

        string findAndroidDB(string name, string machineCode, string mac, int myCompanyID, string ipC, ref bool mustSetIP, ref string errorT)
        {
            int AndroidID = 0;
            // An empty machine code becomes "Android", which the check below accepts against any
            // stored code.
            if (machineCode == "") machineCode = "Android";
            int type = 2;
            if (ok != 1) return AndroidID.ToString();
            int licenseAndroidPlayers = licenceCount(myCompanyID, true, ref errorT);
            try
            {
                using (DbConnection myConnection = OpenDB())
                {
                    string var = null, buf_var7 = null, buf_var8 = null;
                    using (DbDataReader myReader = Command(myConnection, "SELECT counterID, machineCode, S4, S5 FROM Computers WHERE (((Computers.PCName)=@PCName) AND ((Computers.type)=@type));",
                        "@PCName", name, "@type", type).ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            AndroidID = myReader.GetInt32(0);
                            var = myReader.IsDBNull(1) ? "" : myReader.GetString(1);
                            buf_var7 = myReader.IsDBNull(2) ? "" : myReader.GetString(2);
                            buf_var8 = myReader.IsDBNull(3) ? "" : myReader.GetString(3);
                        }
                    }
                    // var stays null only when no row matched, because a found row turns a NULL
                    // column into an empty string.
                    if (var != null)
                    {
                        // A code clash sets errorT, but AndroidID is still returned. A stored or
                        // given "Android" matches anything: stored X1 and given X2 clash, while
                        // stored Android and given X2 do not.
                        if (machineCode != "Android" && machineCode != var && var != "Android")
                        {
                            errorT = "findAndroid error: same device name, but not the same uniqueID in database. Cannot connect.";
                        }
                        if (buf_var7 != "")
                        {
                            // mustSetIP asks the caller to store the address again when field 4 of
                            // S4 differs from ipC, or when S4 is empty and an address was given;
                            // an empty ipC never sets it here.
                            if (ipC != "" && getArgument(buf_var7, 4) != ipC) mustSetIP = true;
                        }
                        else if (ipC != "")
                        {
                            mustSetIP = true;
                        }
                        // For every found row, the MAC is compared with field 1 of S5, so an empty
                        // S5 or a different mac also sets mustSetIP.
                        if (mac != getArgument(buf_var8, 1)) mustSetIP = true;
                    }
                    else
                    {
                        int numD = 0;
                        try
                        {
                            // New Android rows are capped against types 2, 4 and 5 together,
                            // across all companies.
                            numD = Convert.ToInt32(Command(myConnection, "SELECT Count(Computers.counterID) as amount FROM Computers WHERE ((Computers.type=2) OR (Computers.type=4) OR (Computers.type=5));").ExecuteScalar());
                        }
                        catch (Exception e)
                        {
                            errorT = " findAndroid error getting number of device in Computers " + e.Message;
                        }
                        if (numD >= licenseAndroidPlayers)
                        {
                            errorT = " findAndroid error inserting Device: too many android devices! (" + numD.ToString() + "/" + licenseAndroidPlayers.ToString() + ")";
                        }
                        else
                        {
                            // Set before the insert, so the flag is raised even if the insert then
                            // fails.
                            mustSetIP = true;
                            try
                            {
                                DbCommand myCommand = Command(myConnection, "INSERT INTO Computers([PCName], [machineCode],[type],[company_ID]) VALUES (@PCName, @machineCode, @type, @company);",
                                    "@PCName", name, "@machineCode", machineCode, "@type", type, "@company", myCompanyID);
                                myCommand.ExecuteNonQuery();
                                myCommand.CommandText = "Select @@Identity";
                                AndroidID = Convert.ToInt32(myCommand.ExecuteScalar());
                                myCommand.Dispose();
                            }
                            catch (Exception e)
                            {
                                errorT = " findAndroid error inserting Device: must be already inserted with a different company or different machine code error=" + e.Message;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorT = "findAndroid " + e.Message;
            }
            // 0 means options not loaded, refused or failed; a clash with the stored machine code
            // still returns the found ID.
            return AndroidID.ToString();
        }
    }
}
