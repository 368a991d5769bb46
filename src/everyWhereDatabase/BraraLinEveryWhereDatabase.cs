/*
 * Builds a connection string for one of three database kinds and routes each company, key and
 * device operation either to a CE or SQL variant or to an inline OLE DB (JET) implementation. The
 * constructor fixes the database kind and connection string, then runs the schema check and option
 * loading. Each public JET operation opens its own connection, runs parameterised or concatenated
 * commands, and closes the connection in a finally block. It returns a sentinel value ("0", false
 * or a fixed text) and reports failures through the ref error string. The JET schema is created or
 * extended by the connection-based updateDatabaseDefinition overload, which is driven by a version
 * number stored in the databaseVersion table. Device registration checks a licence count decoded
 * from the company key before inserting rows into Computers.
 */
using System;
using System.Data.OleDb;
using System.Data;

using System.IO;

namespace everyWhereDatabase
{
    public partial class BraraLinEveryWhereDatabase
    {
        //connection to database
        private string dataSource;
        /// <summary>
        /// Only set on the JET path, where it names the OLE DB provider placed at the start of the
        /// connection string.
        /// </summary>
        private string provider;
        /// <summary>
        /// Only set on the JET path, where it becomes the user id part of the connection string.
        /// </summary>
        private string databaseUser;
        private string databasePassword;

        /// <summary>
        /// Built once by the constructor for the chosen database kind; every JET method opens a
        /// fresh OleDbConnection from this same string.
        /// </summary>
        private string myConnectionString;


        /// <summary>
        /// Set to 30 by the constructor, matching the length of the two option buffers below.
        /// </summary>
        private int optionsNumber;
        /// <summary>
        /// Allocated with 30 entries by the constructor, alongside bufSX.
        /// </summary>
        public int[] bufVX;
        public string[] bufSX;

        /// <summary>
        /// Every JET branch below returns its sentinel at once unless this equals 1. The
        /// constructor sets it to 0 before chargeOptions runs.
        /// </summary>
        public int ok;


        /// <summary>
        /// Appends one timestamped line to a fixed log file, creating the file when it is absent.
        /// Every exception is swallowed, so a logging failure (missing folder, locked file) never
        /// reaches the caller.
        /// </summary>
        public void AjouteDebug(string mes)
        {
            try
            {
                StreamWriter sw;

                string path = "c:\\braralin\\log.txt";

                // AppendText and CreateText both return a writer positioned at the end of the
                // file; the branch only decides whether the file must be created first.
                if (File.Exists(path))
                {
                    sw = File.AppendText(path);
                }
                else
                {
                    sw = File.CreateText(path);
                }

                // Each line has the form "<current date and time>:<message>", using the default
                // DateTime format of the running culture.
                sw.WriteLine(DateTime.Now.ToString() + ":" + mes);

                // Flush and Close are explicit because there is no using block; if WriteLine
                // throws, the writer is left for the garbage collector and the catch below hides
                // the error.
                sw.Flush();
                sw.Close();
            }
            catch
            { }

        }

        public string debugS = "";

        public int typeDB = 0;	            //type of the database to connect (1-CE, 2-SQL, other JET database)
        /// <summary>
        /// Chooses the connection string from type (1, 2 or any other value for JET), allocates the
        /// 30-entry option buffers, then runs the schema update and loads options. errorT works as
        /// an out-channel: chargeOptions runs only if errorT is still null afterwards. A caller
        /// that passes "" instead of null therefore skips option loading even when nothing failed.
        /// </summary>
        public BraraLinEveryWhereDatabase(string mdataSource, int type, string sqlOptions, ref string errorT)
        {
            typeDB = type;
            dataSource = mdataSource;

            string passDB = "DB_PASSWORD_PLACEHOLDER";
            switch (type)
            {
                case 1:	//(db file name with full path alone, no ODBC for CE ver 3.5)
                    passDB = "DB_PASSWORD_PLACEHOLDER";
                    myConnectionString = "Data Source=" + dataSource + ";";
                    myConnectionString += "Persist Security Info=false;password=" + passDB + ";";
                    break;
                case 2: //(server name alone, no ODBC)
                    myConnectionString = "Data Source = " + mdataSource;
                    // An empty sqlOptions falls back to Windows integrated security; otherwise the
                    // caller's text is spliced in verbatim between the data source and the fixed
                    // catalog name.
                    if (sqlOptions == "")
                    {
                        myConnectionString += "; Trusted_Connection = true; Initial Catalog = braralinEVW";
                    }
                    else
                    {
                        myConnectionString += ";" + sqlOptions + "; Initial Catalog = braralinEVW";
                    }
                    break;
                // Any type other than 1 or 2 uses the JET OLE DB provider with a fixed user and an
                // empty password.
                default:
                    provider = "Microsoft.Jet.OLEDB.4.0";
                    databaseUser = "admin";
                    passDB = "";

                    // Example: dataSource "d.mdb" yields "Provider=Microsoft.Jet.OLEDB.4.0;Data
                    // Source=d.mdb;Mode=3;user id=admin;password=;".
                    myConnectionString = "Provider=" + provider + ";";
                    myConnectionString += "Data Source=" + dataSource + ";";
                    myConnectionString += "Mode=3;";
                    myConnectionString += "user id=" + databaseUser + ";";
                    myConnectionString += "password=" + passDB + ";";
                    break;
            }
            // Both buffers are sized to the same 30 stored in optionsNumber below.
            bufSX = new string[30];
            bufVX = new int[30];
            ok = 0;
            optionsNumber = 30;


            // This parameterless overload only acts for SQL (type 2) and returns null otherwise.
            // For JET the schema work happens later, inside Connect, through the connection-based
            // overload.
            updateDatabaseDefinition(ref errorT);
            // Options are loaded only when the schema step left no error; a non-null errorT from
            // the SQL schema update skips chargeOptions.
            if (errorT == null)
            {
                chargeOptions(ref errorT);
            }
        }


        // Destructor
        ~BraraLinEveryWhereDatabase()
        {
        }


        /// <summary>
        /// Looks up a company by name and password and returns its companyID as text, or "0" when
        /// nothing matches or the JET path is not enabled. Types 1 and 2 delegate to their own
        /// variants. On JET, each call first runs the version-driven schema update on the newly
        /// opened connection, so tables are created before the lookup on a fresh database.
        /// </summary>
        public string Connect(string myPassword, string myCompany, ref string errorT)	// Return Property Value 
        {
            if (typeDB == 1)
            {
                return ConnectCE(myPassword, myCompany, ref errorT);
            }
            else
                if (typeDB == 2)
            {
                return ConnectSQL(myPassword, myCompany, ref errorT);
            }
            else
            {
                string myCompanyID = "0";
                OleDbConnection myConnection = null;

                // The "0" return is shared by three cases: ok not 1, no matching row, and an
                // exception (which also fills errorT).
                if (ok != 1)
                {
                    return myCompanyID;
                }

                try
                {
                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);
                    if (myConnection != null)
                    {
                        myConnection.Open();

                        // Runs the schema creation on this connection before the query. An
                        // exception from createTable inside it propagates to the catch below and
                        // becomes errorT.
                        updateDatabaseDefinition(ref myConnection, ref errorT);

                        //tries to connect
                        string SQL = "SELECT * FROM Companies WHERE (((Companies.Name)=?) AND ((Companies.password)=?));";

                        // OLE DB binds "?" placeholders by position, not by name, so the two
                        // parameters must be added in the same order as Name and password appear
                        // in the WHERE clause.
                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        // The (object) cast with ?? turns a null argument into an empty string,
                        // because AddWithValue with a null value would send no value at all.
                        myCommand.Parameters.AddWithValue("@Name", (object)myCompany ?? "");
                        myCommand.Parameters.AddWithValue("@password", (object)myPassword ?? "");
                        myCommand.Connection = myConnection;

                        // CloseConnection makes closing the reader also close the connection; the
                        // finally block covers the paths where no reader was created.
                        OleDbDataReader myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                        if (myReader.Read())
                        {
                            // Only the first matching row is used; if several companies share a
                            // name and password, the one the database returns first wins.
                            myCompanyID = myReader["companyID"].ToString();
                        }

                        myReader.Close();

                    }
                }
                catch (Exception e)
                {
                    errorT = e.Message;
                }
                finally
                {
                    // Guarded by State so a connection already closed by the reader, or never
                    // opened, is not closed twice.
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }
                return myCompanyID;
            }
        }


        /// <summary>
        /// Available only for SQL (type 2); every other database kind gets null rather than an
        /// empty list, so callers must check for null.
        /// </summary>
        public System.Collections.Generic.List<mapBoxMTItem> getMapBoxMTItem(string param, ref string errorT)
        {
            if (typeDB == 2)
            {
                return getMapBoxMTItemSQL(param, ref errorT);
            }
            else return null;
        }

        /// <summary>
        /// Returns the SQL variant's result for type 2 and null for every other kind. The
        /// constructor relies on this to leave errorT untouched on CE and JET.
        /// </summary>
        public string updateDatabaseDefinition(ref string errorT)
        {
            if (typeDB == 2)
            {
                return updateDatabaseDefinitionSQL(ref errorT);
            }
            else return null;
        }



        /// <summary>
        /// Asks the provider's schema collection "Tables" for rows whose table name equals tblName.
        /// A table counts as existing when at least one row comes back.
        /// </summary>
        public bool DoesTableExist(ref OleDbConnection myConnection, string tblName)
        {
            bool res = false;

            // The restriction slots are catalog, schema and table name; nulls leave the first two
            // unrestricted.
            string[] restrictions = new string[] { null, null, tblName };

            DataTable tables = myConnection.GetSchema("Tables", restrictions);

            if (tables.Rows.Count == 0)
            {
                res = false;
            }
            else
            {
                res = true;
            }

            tables.Dispose();

            return res;
        }
        /// <summary>
        /// Detects a column by reading at most one row of the table into a DataTable and looking
        /// the name up in its columns. Fill builds the column set even when the table has no rows,
        /// so an empty table still reports its fields. A missing table makes Fill throw, which this
        /// method does not catch.
        /// </summary>
        public bool DoesFieldExist(ref OleDbConnection myConnection, string tblName, string fldName)
        {
            bool res = false;

            System.Data.DataTable schem = new System.Data.DataTable();

            string queryString = "Select TOP 1 * from " + tblName;

            // Create Data Adapter to populate Table
            OleDbDataAdapter tableAdapter = new OleDbDataAdapter(queryString, myConnection);

            // Populate DataTable
            tableAdapter.Fill(schem);
            // IndexOf returns -1 when no column of that name was loaded.
            int index = schem.Columns.IndexOf(fldName);

            if (index == -1)
            {
                res = false;
            }
            else
            {
                res = true;
            }

            schem.Dispose();

            return res;
        }

        /// <summary>
        /// Creates tableName with a single auto-numbered primary-key column named indexName when
        /// the table is absent. Nothing is caught here, so a failing CREATE TABLE propagates to the
        /// caller.
        /// </summary>
        public void createTable(ref OleDbConnection myConnection, string tableName, string indexName)
        {
            if (!DoesTableExist(ref myConnection, tableName))
            {
                // Example: ("Customers", "compteur") produces "CREATE TABLE Customers ([compteur]
                // COUNTER CONSTRAINT ndxcompteur PRIMARY KEY);". The constraint name is "ndx"
                // followed by the column name.
                string SQL = "CREATE TABLE " + tableName + " ([" + indexName + "] COUNTER CONSTRAINT ndx" + indexName + " PRIMARY KEY);";
                OleDbCommand myCommand = new OleDbCommand(SQL);
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
            }
        }

        /// <summary>
        /// Adds one column of the given JET type when it is missing. Every exception, including one
        /// from the existence check when the table does not exist, is swallowed, so callers get no
        /// signal that a column was not added.
        /// </summary>
        public void createField(ref OleDbConnection myConnection, string tableName, string fieldName, string fieldType)
        {
            try
            {
                // The existence check keeps this idempotent, so the same list of createField calls
                // can run on every schema pass without duplicate-column errors.
                if (!DoesFieldExist(ref myConnection, tableName, fieldName))
                {
                    //add column
                    string SQL = "ALTER TABLE " + tableName + " ADD COLUMN [" + fieldName + "] " + fieldType + ";";
                    OleDbCommand myCommand = new OleDbCommand(SQL);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Keeps the JET schema at version 8. It stores the version in databaseVersion and builds
        /// or extends the application tables only in the pass where that stored version is created
        /// or raised. Trace on a new file: no row → insert 8 → changes = 1 → all tables built. On
        /// the next Connect: row holds 8 → changes stays 0 → table creation is skipped.
        /// </summary>
        public void updateDatabaseDefinition(ref OleDbConnection myConnection, ref string errorT)
        {
            // The version table itself is always ensured first, so the SELECT below can run on a
            // brand-new database file.
            createTable(ref myConnection, "databaseVersion", "compteur");
            createField(ref myConnection, "databaseVersion", "version", "Long");
            string SQL = "SELECT * FROM databaseVersion;";
            OleDbCommand myCommand = new OleDbCommand(SQL);
            myCommand.Connection = myConnection;
            // The target schema version; any stored value below it triggers the update and the
            // table-building block.
            int myVersion = 8;
            int currentVersion = 0;
            int changes = 0;
            try
            {
                // Any failure from here to the end of the try leaves changes at 0, so the
                // table-building block is skipped and only errorT records the problem.
                OleDbDataReader myReader = myCommand.ExecuteReader();
                if (myReader.Read())
                {
                    //Version existing
                    string vb = myReader["version"].ToString();
                    // Ordinal 1 is read as the version because createTable places the counter
                    // column first and createField appends version after it.
                    if (!myReader.IsDBNull(1))
                        currentVersion = myReader.GetInt32(1);
                    myReader.Close();
                    // Only a strictly lower stored version triggers an update; a stored version
                    // equal to or higher than 8 leaves everything as it is.
                    if (currentVersion < myVersion)
                    {
                        // The UPDATE has no WHERE clause, so every row in databaseVersion is set
                        // to the new version.
                        SQL = "UPDATE databaseVersion SET databaseVersion.[version]=" + myVersion.ToString() + ";";
                        myCommand = new OleDbCommand(SQL);
                        myCommand.Connection = myConnection;
                        myCommand.ExecuteNonQuery();
                        myCommand.Dispose();
                        changes = 1;
                    }
                }
                else
                {
                    myReader.Close();
                    // Reached when the table has no rows at all. Exactly one row is inserted, with
                    // the version written as a quoted literal.
                    SQL = "INSERT INTO databaseVersion([version]) VALUES (";
                    SQL += "'" + myVersion.ToString() + "');";
                    myCommand = new OleDbCommand(SQL);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    changes = 1;
                }
            }
            catch (Exception e)
            {
                errorT = e.Message;
            }


            // The createTable and createField calls below check for each table and column first,
            // so running this block again only adds what is missing.
            if (changes == 1)
            {
                //create Table
                createTable(ref myConnection, "Customers", "compteur");
                createField(ref myConnection, "Customers", "Title", "Long");
                createField(ref myConnection, "Customers", "FirstName", "Text(255)");
                createField(ref myConnection, "Customers", "LastName", "Text(255)");
                createField(ref myConnection, "Customers", "Address1", "Text(255)");
                createField(ref myConnection, "Customers", "Address2", "Text(255)");
                createField(ref myConnection, "Customers", "Town", "Text(255)");
                createField(ref myConnection, "Customers", "ZIP", "Text(255)");
                createField(ref myConnection, "Customers", "State", "Text(255)");
                createField(ref myConnection, "Customers", "Country", "Long");
                createField(ref myConnection, "Customers", "Language", "Long");
                createField(ref myConnection, "Customers", "Location", "Long");
                createField(ref myConnection, "Customers", "Tariff", "Long");
                createField(ref myConnection, "Customers", "Status", "Long");
                createField(ref myConnection, "Customers", "PIN", "Text(255)");

                createField(ref myConnection, "Customers", "RightStart", "datetime");
                createField(ref myConnection, "Customers", "RightEnd", "datetime");

                createField(ref myConnection, "Customers", "LocationName", "Text(255)");
                createField(ref myConnection, "Customers", "TariffName", "Text(255)");
                createField(ref myConnection, "Customers", "customerGroup", "Long");
                createField(ref myConnection, "Customers", "customerGroupName", "Text(255)");
                createField(ref myConnection, "Customers", "company", "Long");
                createField(ref myConnection, "Customers", "companyName", "Text(255)");
                createField(ref myConnection, "Customers", "kodiLanguage", "Long");

                createTable(ref myConnection, "MediasI", "compteur");

                createField(ref myConnection, "MediasI", "idTVT", "Long");
                createField(ref myConnection, "MediasI", "Title", "Text(255)");
                createField(ref myConnection, "MediasI", "filename", "Text(255)");
                createField(ref myConnection, "MediasI", "startD", "datetime");
                createField(ref myConnection, "MediasI", "endD", "datetime");
                createField(ref myConnection, "MediasI", "maxCount", "Long");

                createField(ref myConnection, "MediasI", "param1", "Memo");
                createField(ref myConnection, "MediasI", "param2", "Memo");
                createField(ref myConnection, "MediasI", "param3", "Memo");
                createField(ref myConnection, "MediasI", "param4", "Memo");

                createTable(ref myConnection, "subMediasI", "compteur");

                createField(ref myConnection, "subMediasI", "idMediasI", "Long");
                createField(ref myConnection, "subMediasI", "idComputer", "Long");
                createField(ref myConnection, "subMediasI", "startD", "datetime");
                createField(ref myConnection, "subMediasI", "endD", "datetime");
                createField(ref myConnection, "subMediasI", "maxCount", "Long");
                createField(ref myConnection, "subMediasI", "curCount", "Long");

                createField(ref myConnection, "subMediasI", "param1", "Memo");
                createField(ref myConnection, "subMediasI", "param2", "Memo");
                createField(ref myConnection, "subMediasI", "param3", "Memo");
                createField(ref myConnection, "subMediasI", "param4", "Memo");

                createTable(ref myConnection, "Besat", "compteur");

                createField(ref myConnection, "Besat", "idMEI", "Long");
                createField(ref myConnection, "Besat", "idSEI", "Long");
                createField(ref myConnection, "Besat", "nbreP", "Long");
                createField(ref myConnection, "Besat", "nbreR", "Long");


                createTable(ref myConnection, "BesatLogs", "compteur");

                createField(ref myConnection, "BesatLogs", "idMEI", "Long");
                createField(ref myConnection, "BesatLogs", "idSEI", "Long");
                createField(ref myConnection, "BesatLogs", "dateDiff", "datetime");
                createField(ref myConnection, "BesatLogs", "mode", "Long");

            }

        }


        /// <summary>
        /// Returns the key column of the company whose companyID equals id, or "0" when none is
        /// found, ok is not 1, or an error occurs (errorT then holds the message). insertPlayerPC
        /// and findAndroid treat "0" as "no key" and keep their default licence limit.
        /// </summary>
        public string searchKey(int id, ref string errorT)
        {
            if (typeDB == 1)
            {
                return searchKeyCE(id, ref errorT);
            }
            else
                if (typeDB == 2)
            {
                return searchKeySQL(id, ref errorT);
            }
            else
            {
                string key = "0";
                OleDbConnection myConnection = null;

                // Returns the same "0" sentinel used for "not found", so the caller cannot tell
                // the two apart from the return value.
                if (ok != 1)
                {
                    return key;
                }

                try
                {
                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);
                    if (myConnection != null)
                    {
                        myConnection.Open();

                        //tries to connect
                        string SQL = "SELECT * FROM Companies WHERE ((Companies.companyID)=" + id.ToString() + ");";

                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        myCommand.Connection = myConnection;

                        // Closing the reader also closes the connection because of
                        // CloseConnection.
                        OleDbDataReader myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                        if (myReader.Read())
                        {
                            // Stored key text from the first matching row; a DBNull value becomes
                            // an empty string through ToString.
                            key = myReader["key"].ToString();
                        }

                        myReader.Close();
                    }
                }
                catch (Exception e)
                {
                    errorT = e.Message;
                }
                finally
                {
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }
                return key;
            }
        }
        /// <summary>
        /// Sets the Name and password of the company with the given id. The JET branch returns "not
        /// ok" only when ok is not 1. Otherwise it returns "OK changeCompany" even when the update
        /// threw, so success must be judged from errorT.
        /// </summary>
        public string changeCompany(int id, string company, string password, ref string errorT)
        {
            if (typeDB == 1)
            {
                return changeCompanyCE(id, company, password, ref errorT);
            }
            else
                if (typeDB == 2)
            {
                return changeCompanySQL(id, company, password, ref errorT);
            }
            else
            {
                OleDbConnection myConnection = null;

                if (ok != 1)
                {
                    return "not ok";
                }

                try
                {
                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);
                    if (myConnection != null)
                    {
                        myConnection.Open();

                        //tries to connect
                        string SQL = "UPDATE Companies SET Companies.[Name]=?, Companies.[password]=? WHERE ((Companies.companyID)=" + id.ToString() + ");";

                        // Name and password are positional "?" parameters in that order, while the
                        // id is concatenated into the WHERE clause.
                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        myCommand.Parameters.AddWithValue("@Name", (object)company ?? "");
                        myCommand.Parameters.AddWithValue("@password", (object)password ?? "");
                        myCommand.Connection = myConnection;

                        myCommand.ExecuteNonQuery();
                        myCommand.Dispose();
                    }
                }
                catch (Exception e)
                {
                    errorT = e.Message;
                }
                finally
                {
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }
                // Also reached after an exception or when no row matched the id; errorT tells the
                // cases apart.
                return "OK changeCompany";

            }
        }


        /// <summary>
        /// Overwrites Name, password and key in the Companies table. Returns true only when
        /// ExecuteNonQuery completed. Unlike the other JET methods, it clears the error string at
        /// the start of the JET branch.
        /// </summary>
        public bool forceCompany(string company, string password, string key, ref string error)
        {
            if (typeDB == 1)
            {
                return forceCompanyCE(company, password, key, ref error);
            }
            else
                if (typeDB == 2)
            {
                return forceCompanySQL(company, password, key, ref error);
            }
            else
            {
                OleDbConnection myConnection = null;
                bool ok1 = false;
                // Reset before the ok check, so even the early false return leaves error as "".
                error = "";

                if (ok != 1)
                {
                    return false;
                }

                try
                {
                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);
                    if (myConnection != null)
                    {
                        myConnection.Open();

                        //tries to connect
                        string SQL = "UPDATE Companies SET Companies.[Name]=?, "
                                    + "Companies.[password]=?,"
                                    + "Companies.[key]=?;";


                        // The UPDATE has no WHERE clause, so the new name, password and key are
                        // written to every row of Companies.
                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        myCommand.Parameters.AddWithValue("@Name", (object)company ?? "");
                        myCommand.Parameters.AddWithValue("@password", (object)password ?? "");
                        // A null or empty key is sent as an empty string with a declared size of
                        // 50.
                        if (key == null || key == "")
                        {
                            myCommand.Parameters.Add("@key", OleDbType.Char, 50).Value = "";
                        }
                        else
                        {
                            // The declared parameter size is twice the length plus one. For
                            // example, a 4-character key gives ll = 5 and a size of 10.
                            int ll = key.Length; ll++;
                            myCommand.Parameters.Add("@key", OleDbType.Char, ll * 2).Value = key;
                        }

                        myCommand.Connection = myConnection;

                        myCommand.ExecuteNonQuery();
                        myCommand.Dispose();
                        // Reached only after the command ran; any exception skips this and leaves
                        // false as the result.
                        ok1 = true;
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                finally
                {
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }
                return ok1;

            }
        }
        /// <summary>
        /// Replaces the key of the company with the given id, using the same parameter sizing as
        /// forceCompany. Apart from "not ok" when ok is not 1, it always returns "OK
        /// changeCompany", so failures show only in errorT.
        /// </summary>
        public string changeKey(int id, string name, ref string errorT)
        {
            if (typeDB == 1)
            {
                return changeKeyCE(id, name, ref errorT);
            }
            else
                if (typeDB == 2)
            {
                return changeKeySQL(id, name, ref errorT);
            }
            else
            {
                OleDbConnection myConnection = null;

                if (ok != 1)
                {
                    return "not ok";
                }

                try
                {
                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);
                    if (myConnection != null)
                    {
                        myConnection.Open();

                        string SQL = "UPDATE Companies SET Companies.[key]=?";
                        SQL += " WHERE ((Companies.companyID)=" + id.ToString() + ");";

                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        // An empty or null key is stored as an empty string with a declared size
                        // of 50.
                        if (name == null || name == "")
                        {
                            myCommand.Parameters.Add("@key", OleDbType.Char, 50).Value = "";
                        }
                        else
                        {
                            // Example: a 10-character key gives ll = 11 and a declared size of 22.
                            int ll = name.Length; ll++;
                            myCommand.Parameters.Add("@key", OleDbType.Char, ll * 2).Value = name;
                        }


                        myCommand.Connection = myConnection;
                        myCommand.ExecuteNonQuery();
                        myCommand.Dispose();
                    }
                }
                catch (Exception e)
                {
                    errorT = e.Message;
                }
                finally
                {
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }
                return "OK changeCompany";

            }
        }

        /// <summary>
        /// Reads the passwordforRegister column for the given company id. It returns "0" when the
        /// row is missing, ok is not 1, or the query fails.
        /// </summary>
        public string findCompanyRegisterPassword(int myCompanyID, ref string errorT)
        {
            if (typeDB == 1)
            {
                return findCompanyRegisterPasswordCE(myCompanyID, ref errorT);
            }
            else
                if (typeDB == 2)
            {
                return findCompanyRegisterPasswordSQL(myCompanyID, ref errorT);
            }
            else
            {
                // The "0" default is also what a caller sees when the JET path is not enabled.
                string pass = "0";
                OleDbConnection myConnection = null;

                if (ok != 1)
                {
                    return pass;
                }

                try
                {
                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);
                    if (myConnection != null)
                    {
                        myConnection.Open();

                        //tries to connect
                        string SQL = "SELECT * FROM Companies WHERE (((Companies.companyID)=" + myCompanyID.ToString() + "));";

                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        myCommand.Connection = myConnection;

                        OleDbDataReader myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection);

                        if (myReader.Read())
                        {
                            pass = myReader["passwordforRegister"].ToString();
                        }

                        myReader.Close();
                    }
                }
                catch (Exception e)
                {
                    errorT = e.Message;
                }
                finally
                {
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }
                return pass;
            }
        }

        /// <summary>
        /// Registers a device in Computers, or finds it if already present, and returns its
        /// counterID as text ("0" on failure). nameComplet may hold several names separated by '¤'.
        /// The first name is matched and inserted as is; each further name becomes an extra row
        /// named first-name + "-" + next name. The licence limit comes from the company key,
        /// defaults to 2, and is never below 2.
        /// </summary>
        public string insertPlayerPC(string machineCode, string nameComplet, int type, int myCompanyID, ref string errorT)
        {
            if (typeDB == 1)
            {
                return insertPlayerPCCE(machineCode, nameComplet, type, myCompanyID, ref errorT);
            }
            else
                if (typeDB == 2)
            {
                return insertPlayerPCSQL(machineCode, nameComplet, type, myCompanyID, ref errorT);
            }
            else
            {
                int myCompID = 0;
                OleDbConnection myConnection = null;

                // Returns "0" without touching errorT when the JET path is not enabled.
                if (ok != 1)
                {
                    return myCompID.ToString();
                }

                try
                {
                    /* find out the license maximum */
                    int pos = nameComplet.IndexOf('¤');
                    // The text before the first '¤' (or the whole string when there is none) is
                    // the name used for the lookup and the main row.
                    string nameOne;
                    if (pos != -1)
                    {
                        nameOne = nameComplet.Substring(0, pos);
                    }
                    else
                    {
                        nameOne = nameComplet;
                    }

                    // Default limit, used when no key is found, the key cannot be decoded, or its
                    // value does not parse.
                    int licenseComputers = 2;
                    string key = searchKey(myCompanyID, ref errorT);
                    // searchKey has already written errorT in the failure case, so this branch
                    // adds nothing.
                    if (key == "0")
                    {
                        //errorT is alreay filled
                    }
                    else
                    {
                        string var1 = "";
                        string var2 = "";
                        string var3 = "";
                        string var4 = "";
                        string var5 = "";
                        string buf_var7Decode = "";
                        string buf_var8Decode = "";

                        // Decodes the key into several fields; only var3 is used here, as the
                        // device limit for this method.
                        bool foundS = extraitMatru(key, ref var1, ref var2, ref var3, ref var4, ref var5, ref buf_var7Decode, ref buf_var8Decode, ref errorT);

                        if (foundS == false)
                        {
                            //error is already filled
                        }
                        else
                        {
                            try
                            {
                                // A value that myIntParse rejects leaves the default of 2 through
                                // the empty catch.
                                licenseComputers = myIntParse(var3);
                            }
                            catch
                            {
                                //not used
                            }
                        }
                    }
                    // Raises any parsed limit below 2, including 0 or negatives, to 2.
                    if (licenseComputers < 2) licenseComputers = 2;

                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);

                    if (myConnection != null)
                    {
                        myConnection.Open();

                        //tries to find if the installID already exist 
                        string SQL = "SELECT * FROM Computers WHERE (((Computers.PCName)=?) AND ((Computers.machineCode)=?) AND ((Computers.type)=" + type.ToString() + "));";

                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        myCommand.Parameters.AddWithValue("@PCName", (object)nameOne ?? "");
                        myCommand.Parameters.AddWithValue("@machineCode", (object)machineCode ?? "");
                        myCommand.Connection = myConnection;

                        // The reader is opened without CloseConnection because the same connection
                        // is reused for the count and inserts below.
                        OleDbDataReader myReader = myCommand.ExecuteReader();

                        // An existing row with the same first name, machine code and type is
                        // reused and its counterID returned; no licence check or insert happens
                        // then.
                        if (myReader.Read())
                        {
                            //we found it
                            myCompID = myIntParse(myReader["counterID"].ToString());
                            myReader.Close();
                        }
                        else
                        {
                            //doesn't exist

                            myReader.Close();

                            //first count if license ok
                            int numD = 0;

                            // The limit counts all rows of the same type, regardless of company.
                            SQL = "SELECT Count(Computers.counterID) as amount FROM Computers WHERE ((Computers.type)=" + type.ToString() + ");";
                            try
                            {
                                myCommand = new OleDbCommand(SQL);
                                myCommand.Connection = myConnection;
                                // If the count fails, numD stays 0 and errorT is set, but the
                                // insert path below still runs because 0 is below any limit.
                                numD = (int)myCommand.ExecuteScalar();
                            }
                            catch (Exception e)
                            {
                                errorT = "insertPlayerPC error getting number of devices in Computers " + e.Message;
                            }

                            // The limit is checked once, before the first insert; the extra names
                            // inserted below are not counted against it in this call.
                            if (numD >= licenseComputers)
                            {
                                errorT = "insertPlayerPC error inserting Device: too many devices! (" + numD.ToString() + "/" + licenseComputers.ToString() + ")";
                            }
                            else
                            {

                                ///////////// add to Computers ///////////////////////
                                SQL = "INSERT INTO Computers([PCName], [machineCode],[type],[company_ID]) VALUES (?, ?,'" + type.ToString() + "','" + myCompanyID.ToString() + "');";

                                // Both text parameters are declared as Char with size 50, while
                                // type and company id are concatenated as quoted literals.
                                myCommand = new OleDbCommand(SQL);
                                myCommand.Parameters.Add("@PCName", OleDbType.Char, 50).Value = nameOne;
                                myCommand.Parameters.Add("@machineCode", OleDbType.Char, 50).Value = machineCode;
                                myCommand.Connection = myConnection;
                                myCommand.ExecuteNonQuery();

                                // @@Identity on the same connection returns the counter value of
                                // the row just inserted; that id becomes the return value. Rows
                                // for the extra names inserted afterwards do not change it.
                                string selistring = "Select @@Identity";
                                myCommand.CommandText = selistring;
                                myCompID = (int)myCommand.ExecuteScalar();


                                myCommand.Dispose();

                                /* insert all other names too */
                                pos = nameComplet.IndexOf('¤');
                                // Example: "PC¤A¤B" gives nameOne "PC" and inserts two more rows,
                                // "PC-A" and "PC-B", with the same machine code, type and company.
                                if (pos != -1)
                                {
                                    nameComplet = nameComplet.Substring(pos + 1);

                                    // The loop ends when the last segment (the one with no further
                                    // '¤') has been consumed and nameComplet is set to null.
                                    while (nameComplet != null)
                                    {
                                        pos = nameComplet.IndexOf('¤');
                                        string nameNext;
                                        if (pos != -1)
                                        {
                                            nameNext = nameComplet.Substring(0, pos);
                                            nameComplet = nameComplet.Substring(pos + 1);
                                        }
                                        else
                                        {
                                            nameNext = nameComplet;
                                            nameComplet = null;
                                        }

                                        //insert into Computers
                                        SQL = "INSERT INTO Computers([PCName], [machineCode],[type],[company_ID]) VALUES (?, ?,'" + type.ToString() + "','" + myCompanyID.ToString() + "');";

                                        myCommand = new OleDbCommand(SQL);
                                        myCommand.Parameters.Add("@PCName", OleDbType.Char, 50).Value = nameOne + "-" + nameNext;
                                        myCommand.Parameters.Add("@machineCode", OleDbType.Char, 50).Value = machineCode;
                                        myCommand.Connection = myConnection;
                                        myCommand.ExecuteNonQuery();

                                        myCommand.Dispose();
                                    }
                                }
                            } // end if licensenumber	
                        }
                    }
                }
                catch (Exception e)
                {
                    // A null nameComplet also lands here, since IndexOf on null throws before any
                    // connection is opened.
                    errorT = e.Message;
                }
                finally
                {
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }

                // Still returns the id found or inserted so far, even when errorT was set later in
                // the method.
                return myCompID.ToString();
            }
        }
        /// <summary>
        /// Finds an Android-type device (type 2) by name or inserts it, returning its counterID as
        /// text ("0" on failure). mustSetIP is only ever set to true here, never cleared, so the
        /// caller supplies its initial value. It becomes true when the stored IP or MAC argument
        /// differs from ipC or mac, or when a new row is inserted.
        /// </summary>
        public string findAndroid(string name, string machineCode, string mac, int myCompanyID, string ipC, ref bool mustSetIP, ref string errorT)
        {
            if (typeDB == 1)
            {
                return findAndroidCE(name, machineCode, mac, myCompanyID, ipC, ref mustSetIP, ref errorT);
            }
            else
                if (typeDB == 2)
            {
                return findAndroidSQL(name, machineCode, mac, myCompanyID, ipC, ref mustSetIP, ref errorT);
            }
            else
            {
                int AndroidID = 0;
                OleDbConnection myConnection = null;


                // An empty machine code is replaced by "Android", which the comparison below
                // treats as matching any stored code.
                if (machineCode == "") machineCode = "Android";

                // New rows from this method always get type 2; the count below also includes types
                // 4 and 5.
                int type = 2;

                if (ok != 1)
                {
                    return AndroidID.ToString();
                }

                /* find out the license maximum */
                string var1 = "";
                string var2 = "";
                string var3 = "";
                string var4 = "";
                string var5 = "";
                string buf_var7Decode = "";
                string buf_var8Decode = "";
                // Same default and floor of 2 as in insertPlayerPC, but this limit is taken from
                // var2 of the decoded key.
                int licenseAndroidPlayers = 2;

                string key = searchKey(myCompanyID, ref errorT);
                if (key == "0")
                {
                    //errorT is alreay filled
                }
                else
                {
                    bool foundS = extraitMatru(key, ref var1, ref var2, ref var3, ref var4, ref var5, ref buf_var7Decode, ref buf_var8Decode, ref errorT);
                    if (foundS == false)
                    {
                        //error is already filled
                    }
                    else
                    {
                        try
                        {
                            // A value myIntParse rejects leaves the default through the empty
                            // catch.
                            licenseAndroidPlayers = myIntParse(var2);
                        }
                        catch
                        {
                            //not used
                        }
                    }
                }
                // Raises any decoded value below 2 to 2.
                if (licenseAndroidPlayers < 2) licenseAndroidPlayers = 2;

                try
                {
                    //tries to open the connection
                    myConnection = new OleDbConnection(myConnectionString);
                    if (myConnection != null)
                    {
                        myConnection.Open();

                        /////////////////////// try to find out if the android already exists to avoild creating second entry ///////////////////

                        //tries to find if the name already exist with this type!!!
                        string SQL = "SELECT * FROM Computers WHERE (((Computers.PCName)=?) AND ((Computers.type)=" + type.ToString() + "));";

                        // The lookup is by name and type only, so a device with the same name but
                        // a different machine code is still found here.
                        OleDbCommand myCommand = new OleDbCommand(SQL);
                        myCommand.Parameters.AddWithValue("@PCName", (object)name ?? "");
                        myCommand.Connection = myConnection;
                        string var = "";
                        string buf_var7 = "";
                        string buf_var8 = "";

                        OleDbDataReader myReader = myCommand.ExecuteReader();

                        // When a row is found, its id is returned even if the machine-code check
                        // below sets an error.
                        if (myReader.Read())
                        {
                            //found it
                            try
                            {
                                AndroidID = myIntParse(myReader["counterID"].ToString());
                                //look if same machineCode!
                                var = myReader["machineCode"].ToString();
                                buf_var7 = myReader["S4"].ToString();
                                buf_var8 = myReader["S5"].ToString();
                                myReader.Close();
                            }
                            catch (Exception e)
                            {
                                errorT = "findAndroid: error in Parse " + e.Message;
                            }
                            // The mismatch error is raised only when both the incoming and the
                            // stored machine code are real codes (neither is "Android") and they
                            // differ.
                            if (machineCode != "Android")
                            {
                                if (machineCode != var && var != "Android")
                                {
                                    errorT = "findAndroid error: same device name, but not the same uniqueID in database. Cannot connect.";
                                }
                            }

                            /* atempt to find out if somebody changed the IP address (be carreful installID can be the same as ID!) */

                            string ipS = "";
                            // Argument 4 of the S4 text is compared with ipC. An empty ipC never
                            // triggers the flag when S4 has content, while an empty S4 triggers it
                            // for any non-empty ipC.
                            if (buf_var7 != null && buf_var7 != "")
                            {
                                // See getArgument for the "number,value¤number,value" format this
                                // reads.
                                ipS = getArgument(buf_var7, 4);
                                if (ipC != "" && ipS != ipC)
                                {
                                    mustSetIP = true;
                                }
                            }
                            else
                            {
                                if (ipC != "")
                                {
                                    mustSetIP = true;
                                }
                            }
                            // Argument 1 of S5 is compared with mac; a missing S5 gives "", so any
                            // non-empty mac sets the flag.
                            string macS = getArgument(buf_var8, 1);
                            if (mac != macS)
                            {
                                mustSetIP = true;
                            }

                        }
                        else
                        {
                            //doesn't exist
                            myReader.Close();

                            //first count if license ok
                            int numD = 0;

                            // Counts every device of types 2, 4 and 5 together against the Android
                            // limit, regardless of company.
                            SQL = "SELECT Count(Computers.counterID) as amount FROM Computers WHERE ((Computers.type=2) OR (Computers.type=4) OR (Computers.type=5)) ;";
                            try
                            {
                                myCommand = new OleDbCommand(SQL);
                                myCommand.Connection = myConnection;
                                // If this throws, numD stays 0 and errorT is set, but the insert
                                // below is still attempted.
                                numD = (int)myCommand.ExecuteScalar();
                            }
                            catch (Exception e)
                            {
                                errorT = " findAndroid error getting number of device in Computers " + e.Message;
                            }

                            // The message includes three of the decoded key fields to help
                            // diagnose the limit that was applied.
                            if (numD >= licenseAndroidPlayers)
                            {
                                errorT = " findAndroid error inserting Device: too many android devices! (" + numD.ToString() + "/" + licenseAndroidPlayers.ToString() + ") var=" + var2 + " var2=" + var3 + " var3=" + var4;
                            }
                            else
                            {
                                // Set before the insert, so it stays true even if the insert below
                                // fails.
                                mustSetIP = true;
                                /* insert Android into db */
                                SQL = "INSERT INTO Computers([PCName], [machineCode],[type],[company_ID]) VALUES (?, ?,'" + type.ToString() + "','" + myCompanyID.ToString() + "');";

                                myCommand = new OleDbCommand(SQL);
                                myCommand.Parameters.Add("@PCName", OleDbType.Char, 50).Value = name;
                                myCommand.Parameters.Add("@machineCode", OleDbType.Char, 50).Value = machineCode;

                                try
                                {
                                    myCommand.Connection = myConnection;
                                    myCommand.ExecuteNonQuery();

                                    // Reads the counter of the new row on the same connection; it
                                    // becomes the returned AndroidID.
                                    string selistring = "Select @@Identity";
                                    myCommand.CommandText = selistring;
                                    AndroidID = (int)myCommand.ExecuteScalar();

                                    myCommand.Dispose();
                                }
                                catch (Exception e)
                                {
                                    // Any insert failure is reported with this fixed explanation
                                    // followed by the provider's message; AndroidID stays 0.
                                    errorT = " findAndroid error inserting Device: must be already inserted with a different company or different machine code error=" + e.Message;
                                }

                            }
                        } //end of empty Computers " FROM Computers

                    }
                }
                catch (Exception e)
                {
                    errorT = "findAndroid " + e.Message;
                }
                finally
                {
                    if (myConnection != null && myConnection.State == ConnectionState.Open) myConnection.Close();
                }

                return AndroidID.ToString();
            }
        }


        /// <summary>
        /// Reads the value with number num from text shaped like "n1,value1¤n2,value2¤…", scanning
        /// entries in order. It returns "" when the number is absent, when a larger number is met
        /// first (so entries must be in ascending order), or on any parse error. Example:
        /// ("1,abc¤4,xyz", 4) skips entry 1, then finds "4" and returns "xyz".
        /// </summary>
        public string getArgument(string source, int num)
        {
            int pstart = -1;

            int pos;
            int nu;

            try
            {
                // Null or empty input returns "" before any scanning.
                if (source == null || source == "") return "";

                while (true)
                {
                    // pstart marks the '¤' before the current entry, starting at -1 so the first
                    // search begins at index 0.
                    pos = source.IndexOf(',', pstart + 1);
                    if (pos == -1)
                        return "";

                    // The entry number is the text between the previous '¤' and the comma; a
                    // non-numeric number makes int.Parse throw, which the catch turns into "".
                    string buf = source.Substring(pstart + 1, pos - pstart - 1);
                    nu = int.Parse(buf);
                    // Because entries are assumed ascending, a number above the target ends the
                    // search early.
                    if (nu > num)
                    {
                        return "";
                    }
                    else if (nu == num)
                    {
                        // The value runs from after the comma to the next '¤', or to the end of
                        // the string for the last entry.
                        pstart = source.IndexOf('¤', pos + 1);
                        if (pstart == -1)
                        {
                            return source.Substring(pos + 1);
                        }
                        else
                        {
                            return source.Substring(pos + 1, pstart - pos - 1);
                        }

                    }

                    // Moves to the next entry; with no further '¤', the requested number is not
                    // present.
                    pstart = source.IndexOf('¤', pos + 1);
                    if (pstart == -1)
                    {
                        return "";
                    }

                }
            }
            catch
            {
            }
            // Reached only after an exception, since every other path returns inside the loop.
            return "";
        }
    }
}
