/*
 * Reads and writes rows of three SQL Server tables, GCMSiteUsers, capteurs and IPX800, through
 * System.Data.SqlClient, turning each row into an object by column position. The read methods
 * connect with myConnectionStringRead, and the insert, update and delete methods connect with
 * myConnectionString. The public wrappers open their own connection, run one statement and close
 * it in finally. The overloads that take a SqlConnection expect the caller to pass a connection
 * that is already open, and they leave it open, so several of them can run on one connection.
 * Exceptions raised while running SQL are caught: the message goes into the shared error field and
 * to the logger's AjouteDebug, and the caller gets an empty or partial list, 0 or nothing.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuaviZo.sources
{
    public partial class BraraLinLocalDatabase
    {
        /// <summary>
        /// Connection string used by every insert, update and delete path, including the wrappers
        /// that then hand their open connection to the SqlConnection overloads.
        /// </summary>
        public string myConnectionString;
        /// <summary>
        /// Connection string used only by the three get methods. It may point to the same database
        /// as myConnectionString or to a different one.
        /// </summary>
        public string myConnectionStringRead;
        /// <summary>
        /// Message of the most recent caught exception, shared by all methods. Nothing here resets
        /// it after a successful call, so it can still hold an earlier failure's text.
        /// </summary>
        public string error;
        /// <summary>
        /// Logger that receives every AjouteDebug message and whose traceDuration flag decides
        /// whether elapsed times are logged. It must be non-null before any method runs, since each
        /// one calls it on error or for tracing.
        /// </summary>
        masterTELREVEXClass TELREVEX;
        /// <summary>
        /// Read-only alias that returns the same logger object held in TELREVEX.
        /// </summary>
        masterTELREVEXClass TVT { get { return TELREVEX; } }

        /// <summary>
        /// Only stores its arguments. No connection is opened here, because each method creates and
        /// opens its own or uses the one passed by its caller.
        /// </summary>
        public BraraLinLocalDatabase(masterTELREVEXClass logger, string connectionString, string connectionStringRead)
        {
            TELREVEX = logger;
            myConnectionString = connectionString;
            myConnectionStringRead = connectionStringRead;
        }


        // *********************************
        // GCMSiteUsers
        // *********************************
        public List<GCMSiteUser> getGCMSiteUsersSQL(int idSite, int id)
        {
            List<GCMSiteUser> myGCMSiteUsers = new List<GCMSiteUser>();
            SqlConnection myConnection = null;
            // TickCount goes negative after the counter wraps, and masking with Int32.MaxValue
            // clears the sign bit so the start value stays in 0..Int32.MaxValue. For example, a
            // TickCount of -5 becomes 2147483643.
            int startTime = Environment.TickCount & Int32.MaxValue;
            try
            {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                {
                    myConnection.Open();
                    string sqlString;
                    // An id of 0 returns every row of site idSite. Any other id returns at most
                    // the single row whose compteur equals id, and idSite is then ignored. For
                    // example, (5, 0) lists site 5's rows, while (5, 12) returns only row 12.
                    if (id == 0)
                        sqlString = "SELECT * FROM GCMSiteUsers WHERE (((GCMSiteUsers.idSite)=" + idSite.ToString() + "));";
                    else
                        sqlString = "SELECT * FROM GCMSiteUsers WHERE (((GCMSiteUsers.compteur)=" + id.ToString() + "));";
                    SqlCommand myCommand = new SqlCommand(sqlString);
                    myCommand.Connection = myConnection;
                    SqlDataReader myReader;
                    myReader = myCommand.ExecuteReader();
                    // Columns are read by ordinal, so the table's columns 0..2 must be compteur,
                    // idSite and idUser, in that order and of int type. A NULL column leaves that
                    // field as the new object set it. A type mismatch throws inside the loop, and
                    // the list then keeps only the rows read before it.
                    while (myReader.Read())
                    {
                        GCMSiteUser user = new GCMSiteUser();
                        if (!myReader.IsDBNull(0)) user.compteur = myReader.GetInt32(0);
                        if (!myReader.IsDBNull(1)) user.idSite = myReader.GetInt32(1);
                        if (!myReader.IsDBNull(2)) user.idUser = myReader.GetInt32(2);
                        myGCMSiteUsers.Add(user);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            catch (Exception e)
            {
                // The list is still returned after an error, so callers get an empty or partial
                // list instead of an exception.
                error = e.Message;
                TELREVEX.AjouteDebug("getGCMSiteUsersSQL: error=" + error);
            }
            finally
            {
                // The connection is closed only if Open succeeded. A failed Open leaves it in
                // another state, and it is then only disposed.
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            // Timing is taken after finally, so the logged duration covers open, query and close,
            // and it is logged even when the query failed.
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("getCCFUniteNotablesSQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
            return myGCMSiteUsers;
        }
        /// <summary>
        /// Sets idSite and idUser of the row whose compteur equals user.compteur. If no row
        /// matches, nothing changes and no error is raised.
        /// </summary>
        public void GCMSiteUserUpdateSQL(GCMSiteUser user)
        {
            SqlConnection myConnection = null;
            int startTime = Environment.TickCount & Int32.MaxValue;


            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    // The two ints are written as quoted literals, which SQL Server converts to
                    // the column type on assignment.
                    string sqlString = "UPDATE GCMSiteUsers SET GCMSiteUsers.[idSite]='" + user.idSite.ToString() + "',GCMSiteUsers.[idUser]='" + user.idUser.ToString() + "'";
                    sqlString = sqlString + " WHERE ((GCMSiteUsers.compteur)=" + user.compteur.ToString() + ");";
                    SqlCommand myCommand = new SqlCommand(sqlString);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("GCMSiteUserUpdateSQL: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("GCMSiteUserUpdateSQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
        }
        /// <summary>
        /// Removes every row of GCMSiteUsers with no filter, and logs no timing.
        /// </summary>
        public void GCMSiteUserDeleteAllSQL()
        {
            SqlConnection myConnection = null;

            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    string sqlString = "DELETE FROM GCMSiteUsers;";
                    SqlCommand myCommand = new SqlCommand(sqlString);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" GCMSiteUserDeleteAllSQL: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }
        /// <summary>
        /// Deletes the one row whose compteur equals id. An id that matches no row deletes nothing
        /// without error.
        /// </summary>
        public void GCMSiteUserDeleteSQL(int id)
        {
            SqlConnection myConnection = null;

            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    string sqlString = "DELETE FROM GCMSiteUsers WHERE (((GCMSiteUsers.compteur)=" + id.ToString() + "));";
                    SqlCommand myCommand = new SqlCommand(sqlString);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" GCMSiteUserDeleteSQ: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }
        /// <summary>
        /// Inserts a row with user's idSite and idUser, then stores the new identity value back
        /// into user.compteur. On failure user.compteur keeps its previous value.
        /// </summary>
        public void GCMSiteUserAddSQL(GCMSiteUser user)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();

                    string sqlString = "INSERT INTO GCMSiteUsers([idSite],[idUser]) VALUES (";
                    sqlString = sqlString + "'" + user.idSite.ToString() + "',";
                    sqlString = sqlString + "'" + user.idUser.ToString() + "');";

                    SqlCommand myCommand = new SqlCommand(sqlString);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    // @@Identity is per session, so it has to run on the same open connection
                    // right after the INSERT to return the value just generated.
                    sqlString = "Select @@Identity";
                    myCommand.CommandText = sqlString;
                    // ExecuteScalar returns the identity as a numeric object, and Convert.ToInt32
                    // narrows it to the int field.
                    user.compteur = Convert.ToInt32(myCommand.ExecuteScalar());
                    myCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" GCMSiteUserAddSQL: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }

        // *********************************
        // capteurs
        // *********************************
        public List<capteur> getCapteursSQL(int site, int mode)
        {
            List<capteur> mycapteurs = new List<capteur>();
            SqlConnection myConnection = null;
            int startTime = Environment.TickCount & Int32.MaxValue;
            try
            {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                {
                    myConnection.Open();
                    string sqlString;
                    if (mode == 0)
                        sqlString = "SELECT * FROM capteurs WHERE ((capteurs.batID)=" + site.ToString() + ") ORDER BY capteurs.name;";
                    else
                        sqlString = "SELECT * FROM capteurs WHERE ((capteurs.compteur)=" + site.ToString() + ");";
                    SqlCommand myCommand = new SqlCommand(sqlString);
                    myCommand.Connection = myConnection;
                    SqlDataReader myReader;
                    myReader = myCommand.ExecuteReader();
                    // Columns 0..18 are read by position, so the table's column order and types
                    // must match these getters exactly. NULL columns leave the field untouched.
                    while (myReader.Read())
                    {
                        capteur user = new capteur();
                        if (!myReader.IsDBNull(0)) user.id = myReader.GetInt32(0);
                        if (!myReader.IsDBNull(1)) user.IEEE = myReader.GetString(1);
                        if (!myReader.IsDBNull(2)) user.name = myReader.GetString(2);
                        if (!myReader.IsDBNull(3)) user.batID = myReader.GetInt32(3);
                        if (!myReader.IsDBNull(4)) user.roomID = myReader.GetInt32(4);
                        if (!myReader.IsDBNull(5)) user.bat = myReader.GetInt32(5);
                        // GetDateTime needs a datetime-typed column at positions 6, 8 and 9. Any
                        // other type throws, and the rows read so far are returned.
                        if (!myReader.IsDBNull(6)) user.batDate = myReader.GetDateTime(6);
                        if (!myReader.IsDBNull(7)) user.occupancy = myReader.GetInt32(7);
                        if (!myReader.IsDBNull(8)) user.occupancyDate = myReader.GetDateTime(8);
                        if (!myReader.IsDBNull(9)) user.lastMessage = myReader.GetDateTime(9);
                        if (!myReader.IsDBNull(10)) user.Param1 = myReader.GetString(10);
                        if (!myReader.IsDBNull(11)) user.Param2 = myReader.GetString(11);
                        if (!myReader.IsDBNull(12)) user.Param3 = myReader.GetString(12);
                        if (!myReader.IsDBNull(13)) user.Param4 = myReader.GetString(13);
                        if (!myReader.IsDBNull(14)) user.Param5 = myReader.GetString(14);
                        if (!myReader.IsDBNull(15)) user.Flags = myReader.GetInt32(15);
                        if (!myReader.IsDBNull(16)) user.ctype = myReader.GetInt32(16);
                        if (!myReader.IsDBNull(17)) user.ipx800ID = myReader.GetInt32(17);
                        if (!myReader.IsDBNull(18)) user.ipx800Port = myReader.GetInt32(18);

                        mycapteurs.Add(user);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("getcapteursSQL: error=" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("getcapteursSQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
            return mycapteurs;
        }
        /// <summary>
        /// Opens a write connection and delegates to the overload that takes a SqlConnection. That
        /// overload catches its own SQL errors, so this catch mainly sees failures to open the
        /// connection.
        /// </summary>
        public void capteurUpdateSQL(capteur user)
        {
            SqlConnection myConnection = null;
            int startTime = Environment.TickCount & Int32.MaxValue;


            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    // The inner call logs its own error, and does not rethrow it here.
                    capteurUpdateSQL(myConnection, user);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("capteurUpdateSQL: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("capteurUpdateSQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
        }
        /// <summary>
        /// Needs an open connection from the caller and does not close it. It rewrites every
        /// editable column of row user.id, but leaves bat, batDate, occupancy, occupancyDate and
        /// lastMessage untouched; those change through gereCapteurCommande.
        /// </summary>
        public void capteurUpdateSQL(SqlConnection myConnection, capteur user)
        {


            try
            {
                // String columns go through named parameters, while int columns are built into the
                // text as quoted literals.
                string sqlString = "UPDATE capteurs SET capteurs.[IEEE]=@IEEE";
                sqlString += ",capteurs.[name]=@name";
                sqlString = sqlString + ",capteurs.[batID]='" + user.batID.ToString() + "'";
                sqlString = sqlString + ",capteurs.[roomID]='" + user.roomID.ToString() + "'";
                sqlString += ",capteurs.[Param1]=@Param1";
                sqlString += ",capteurs.[Param2]=@Param2";
                sqlString += ",capteurs.[Param3]=@Param3";
                sqlString += ",capteurs.[Param4]=@Param4";
                sqlString += ",capteurs.[Param5]=@Param5";
                sqlString = sqlString + ",capteurs.[flags]='" + user.Flags.ToString() + "'";
                sqlString = sqlString + ",capteurs.[ctype]='" + user.ctype.ToString() + "'";
                sqlString = sqlString + ",capteurs.[ipx800ID]='" + user.ipx800ID.ToString() + "'";
                sqlString = sqlString + ",capteurs.[ipx800Port]='" + user.ipx800Port.ToString() + "'";
                sqlString = sqlString + " WHERE ((capteurs.compteur)=" + user.id.ToString() + ");";
                // The logged text shows the @ placeholders, not the parameter values.
                TELREVEX.AjouteDebug("capteurUpdateCE:" + sqlString);

                SqlCommand myCommand = new SqlCommand(sqlString);
                // With SqlClient, a parameter whose Value is null counts as not supplied, so a null
                // string field is passed as DBNull and stored as NULL.
                myCommand.Parameters.Add("@IEEE", System.Data.SqlDbType.NVarChar, 255).Value = (object)user.IEEE ?? DBNull.Value;
                // The declared sizes are 255 for IEEE and name and 4000 for the Param columns.
                // SqlClient sends at most that many characters of each value.
                myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = (object)user.name ?? DBNull.Value;
                myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param1 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param2 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param3 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param4 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param5 ?? DBNull.Value;
                // The command is bound to the caller's connection only after the parameters are
                // added, and it runs once.
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("capteurUpdateCE error:" + error);
            }
        }
        /// <summary>
        /// Deletes the capteur whose compteur equals id on the caller's open connection, which
        /// stays open afterwards.
        /// </summary>
        public void capteurDeleteSQL(SqlConnection myConnection, int id)
        {

            try
            {
                string sqlString = "DELETE FROM capteurs WHERE (((capteurs.compteur)=" + id.ToString() + "));";
                SqlCommand myCommand = new SqlCommand(sqlString);
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();

            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("capteurDeleteSQL: duration of SQL: " + e.Message);
            }
        }
        /// <summary>
        /// Deletes every capteur whose batID equals id, not the whole table, on the caller's open
        /// connection.
        /// </summary>
        public void capteurDeleteAllSQL(SqlConnection myConnection, int id)
        {

            try
            {
                string sqlString = "DELETE FROM capteurs WHERE (((capteurs.batID)=" + id.ToString() + "));";
                SqlCommand myCommand = new SqlCommand(sqlString);
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("capteurDeleteAllSQL error:" + e.Message);
            }
        }
        /// <summary>
        /// Opens a write connection, inserts through the overload that takes a SqlConnection, and
        /// returns the new compteur, or 0 when the insert was skipped or failed.
        /// </summary>
        public int capteurAddSQL(capteur user)
        {
            int myCapteurID = 0;
            SqlConnection myConnection = null;
            int startTime = Environment.TickCount & Int32.MaxValue;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    myCapteurID = capteurAddSQL(myConnection, user);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("capteurUpdateSQL: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("capteurUpdateSQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
            return myCapteurID;
        }
        public int capteurAddSQL(SqlConnection myConnection, capteur user)
        {


            try
            {
                // A sensor with both IEEE and name equal to "" is not inserted, and 0 is returned
                // with user.id unchanged. Null is not equal to "", so a sensor with IEEE "" and
                // name null is still inserted.
                if ((user.IEEE == "") && (user.name == ""))
                    return 0;


                // The VALUES list below must follow this column order one for one: the two
                // parameters, the six quoted ints, then Param1..Param5. bat, occupancy and the
                // date columns are not listed, so they get the table's default or NULL.
                string sqlString = "INSERT INTO capteurs([IEEE],[name],[batID],[roomID],[flags],[ctype],[ipx800ID],[ipx800Port],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES (";
                sqlString += "@IEEE,";
                sqlString += "@name,";
                sqlString = sqlString + "'" + user.batID.ToString() + "',";
                sqlString = sqlString + "'" + user.roomID.ToString() + "',";
                sqlString = sqlString + "'" + user.Flags.ToString() + "',";
                sqlString = sqlString + "'" + user.ctype.ToString() + "',";
                sqlString = sqlString + "'" + user.ipx800ID.ToString() + "',";
                sqlString = sqlString + "'" + user.ipx800Port.ToString() + "',";
                sqlString += "@Param1,";
                sqlString += "@Param2,";
                sqlString += "@Param3,";
                sqlString += "@Param4,";
                sqlString += "@Param5);";
                TELREVEX.AjouteDebug("capteurAddSql:" + sqlString);
                SqlCommand myCommand = new SqlCommand(sqlString);
                // The placeholder names added here must match the ones written into the VALUES
                // text exactly, or the command fails for a missing parameter.
                myCommand.Parameters.Add("@IEEE", System.Data.SqlDbType.NVarChar, 255).Value = (object)user.IEEE ?? DBNull.Value;
                myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = (object)user.name ?? DBNull.Value;
                myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param1 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param2 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param3 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param4 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param5 ?? DBNull.Value;
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                // The same command object is reused for the identity query, on the same session as
                // the INSERT, so @@Identity returns that row's value.
                sqlString = "Select @@Identity";
                myCommand.CommandText = sqlString;
                user.id = Convert.ToInt32(myCommand.ExecuteScalar());
                myCommand.Dispose();
                // The new id is both written into user.id and returned.
                return user.id;
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("capteurAddSql: error:" + error);
            }
            // Reached only after a caught exception, so a failed insert and a skipped empty sensor
            // both return 0.
            return 0;
        }


        /// <summary>
        /// numCom picks which columns of capteur idCapteur to set: 1 sets ctype, 2 sets bat and
        /// batDate, 3 sets occupancy, occupancyDate and batDate, and 4 sets Param1. numParam is the
        /// value for ctype, bat or occupancy, and dt is the timestamp for cases 2 and 3. Any other
        /// numCom opens and closes the connection without writing anything.
        /// </summary>
        public void gereCapteurCommande(int idCapteur, int numCom, int numParam, DateTime dt, string Param1)
        {
            SqlConnection myConnection = null;


            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    string sqlString;
                    SqlCommand myCommand;
                    switch (numCom)
                    {
                        case 1: // modif ctype
                            sqlString = "UPDATE capteurs SET ";
                            // numParam becomes the new ctype, and dt and Param1 are ignored in
                            // this case.
                            sqlString = sqlString + "capteurs.[ctype]='" + numParam.ToString() + "'";
                            sqlString = sqlString + " WHERE ((capteurs.compteur)=" + idCapteur.ToString() + ");";
                            myCommand = new SqlCommand(sqlString);
                            myCommand.Connection = myConnection;
                            myCommand.ExecuteNonQuery();
                            myCommand.Dispose();
                            break;
                        case 2: // modif bat
                            sqlString = "UPDATE capteurs SET ";
                            // Stores the battery value, and stamps batDate with the caller's dt,
                            // not with the database clock.
                            sqlString = sqlString + "capteurs.[bat]='" + numParam.ToString() + "'";
                            sqlString += ",capteurs.[batDate]=@batDate";
                            sqlString = sqlString + " WHERE ((capteurs.compteur)=" + idCapteur.ToString() + ");";
                            myCommand = new SqlCommand(sqlString);
                            myCommand.Parameters.Add("@batDate", System.Data.SqlDbType.DateTime).Value = dt;
                            myCommand.Connection = myConnection;
                            myCommand.ExecuteNonQuery();
                            myCommand.Dispose();
                            break;
                        case 3: // modif occupancy
                            sqlString = "UPDATE capteurs SET ";
                            // For example, numParam 1 with dt at 10:00 sets occupancy to 1, and
                            // sets both occupancyDate and batDate to 10:00. bat itself is not
                            // changed.
                            sqlString = sqlString + "capteurs.[occupancy]='" + numParam.ToString() + "'";
                            sqlString += ",capteurs.[occupancyDate]=@occupancyDate";
                            sqlString += ",capteurs.[batDate]=@batDate";
                            sqlString = sqlString + " WHERE ((capteurs.compteur)=" + idCapteur.ToString() + ");";
                            myCommand = new SqlCommand(sqlString);
                            myCommand.Parameters.Add("@occupancyDate", System.Data.SqlDbType.DateTime).Value = dt;
                            myCommand.Parameters.Add("@batDate", System.Data.SqlDbType.DateTime).Value = dt;
                            myCommand.Connection = myConnection;
                            myCommand.ExecuteNonQuery();
                            myCommand.Dispose();
                            // Only the occupancy case logs on success, recording the sensor id and
                            // its new value.
                            TELREVEX.AjouteDebug("gereCapteurCommande: id=" + idCapteur.ToString() + " occupancy=" + numParam.ToString());
                            break;
                        case 4: // modif Param1
                            sqlString = "UPDATE capteurs SET ";
                            // Only Param1 is changed, and numParam and dt are ignored in this
                            // case.
                            sqlString += "capteurs.[Param1]=@param1";
                            sqlString = sqlString + " WHERE ((capteurs.compteur)=" + idCapteur.ToString() + ");";
                            myCommand = new SqlCommand(sqlString);
                            // A null Param1 is stored as NULL.
                            myCommand.Parameters.Add("@param1", System.Data.SqlDbType.NVarChar, 4000).Value = (object)Param1 ?? DBNull.Value;
                            myCommand.Connection = myConnection;
                            myCommand.ExecuteNonQuery();
                            myCommand.Dispose();
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("gereCapteurCommande: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }
        // *********************************
        // IPX800
        // *********************************
        public List<IPX800> getIPX800SQL(int site, int mode)
        {
            List<IPX800> myIPX800 = new List<IPX800>();
            SqlConnection myConnection = null;
            int startTime = Environment.TickCount & Int32.MaxValue;
            try
            {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                {
                    myConnection.Open();
                    string sqlString;
                    if (mode == 0)
                        sqlString = "SELECT * FROM IPX800 WHERE ((IPX800.batimentId)=" + site.ToString() + ") ORDER BY IPX800.name;";
                    else
                        sqlString = "SELECT * FROM IPX800 WHERE ((IPX800.compteur)=" + site.ToString() + ");";
                    SqlCommand myCommand = new SqlCommand(sqlString);
                    myCommand.Connection = myConnection;
                    SqlDataReader myReader;
                    myReader = myCommand.ExecuteReader();
                    // Columns 0..17 are mapped by position, so the table layout must match: ints
                    // at 0, 1, 4, 5 and 11, and 13..16, strings at 2, 3 and 6..10, and datetimes
                    // at 12 and 17.
                    while (myReader.Read())
                    {
                        IPX800 user = new IPX800();
                        if (!myReader.IsDBNull(0)) user.id = myReader.GetInt32(0);
                        if (!myReader.IsDBNull(1)) user.batimentId = myReader.GetInt32(1);
                        if (!myReader.IsDBNull(2)) user.name = myReader.GetString(2);
                        if (!myReader.IsDBNull(3)) user.description = myReader.GetString(3);
                        if (!myReader.IsDBNull(4)) user.Flags1 = myReader.GetInt32(4);
                        if (!myReader.IsDBNull(5)) user.Flags2 = myReader.GetInt32(5);
                        if (!myReader.IsDBNull(6)) user.Param1 = myReader.GetString(6);
                        if (!myReader.IsDBNull(7)) user.Param2 = myReader.GetString(7);
                        if (!myReader.IsDBNull(8)) user.Param3 = myReader.GetString(8);
                        if (!myReader.IsDBNull(9)) user.Param4 = myReader.GetString(9);
                        if (!myReader.IsDBNull(10)) user.Param5 = myReader.GetString(10);
                        if (!myReader.IsDBNull(11)) user.state = myReader.GetInt32(11);
                        if (!myReader.IsDBNull(12)) user.stateLastModified = myReader.GetDateTime(12);
                        if (!myReader.IsDBNull(13)) user.output1 = myReader.GetInt32(13);
                        if (!myReader.IsDBNull(14)) user.output2 = myReader.GetInt32(14);
                        if (!myReader.IsDBNull(15)) user.input1 = myReader.GetInt32(15);
                        if (!myReader.IsDBNull(16)) user.input2 = myReader.GetInt32(16);
                        if (!myReader.IsDBNull(17)) user.valsLastModified = myReader.GetDateTime(17);

                        myIPX800.Add(user);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("getIPX800SQL: error=" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("getIPX800SQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
            return myIPX800;
        }
        /// <summary>
        /// Opens a write connection and delegates to the overload that takes a SqlConnection, which
        /// catches and logs its own SQL errors.
        /// </summary>
        public void IPX800UpdateSQL(IPX800 user)
        {
            SqlConnection myConnection = null;
            int startTime = Environment.TickCount & Int32.MaxValue;


            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    IPX800UpdateSQL(myConnection, user);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("IPX800UpdateSQL: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("IPX800UpdateSQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
        }
        /// <summary>
        /// Rewrites name, Description, Flags1, Flags2 and Param1..Param5 of row user.id on the
        /// caller's open connection. batimentId, state, the output and input values and both
        /// timestamps keep their stored values.
        /// </summary>
        public void IPX800UpdateSQL(SqlConnection myConnection, IPX800 user)
        {


            try
            {
                string sqlString = "UPDATE IPX800 SET IPX800.[name]=@name";
                sqlString += ",IPX800.[Description]=@Description";
                sqlString = sqlString + ",IPX800.[Flags1]='" + user.Flags1.ToString() + "'";
                sqlString = sqlString + ",IPX800.[Flags2]='" + user.Flags2.ToString() + "'";
                sqlString += ",IPX800.[Param1]=@Param1";
                sqlString += ",IPX800.[Param2]=@Param2";
                sqlString += ",IPX800.[Param3]=@Param3";
                sqlString += ",IPX800.[Param4]=@Param4";
                sqlString += ",IPX800.[Param5]=@Param5";
                sqlString = sqlString + " WHERE ((IPX800.compteur)=" + user.id.ToString() + ");";
                TELREVEX.AjouteDebug("IPX800UpdateSQL:" + sqlString);
                // Logs Param1's value separately, because the SQL text above shows only its
                // placeholder.
                TELREVEX.AjouteDebug("IPX800UpdateSQL Param1:" + user.Param1);
                SqlCommand myCommand = new SqlCommand(sqlString);
                myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = (object)user.name ?? DBNull.Value;
                myCommand.Parameters.Add("@Description", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.description ?? DBNull.Value;
                myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param1 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param2 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param3 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param4 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param5 ?? DBNull.Value;
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("IPX800UpdateSQL error:" + error);
            }
        }
        /// <summary>
        /// Deletes the IPX800 whose compteur equals id, and leaves the caller's connection open.
        /// </summary>
        public void IPX800DeleteSQL(SqlConnection myConnection, int id)
        {

            try
            {
                string sqlString = "DELETE FROM IPX800 WHERE (((IPX800.compteur)=" + id.ToString() + "));";
                SqlCommand myCommand = new SqlCommand(sqlString);
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();

            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("IPX800DeleteSQL: duration of SQL: " + e.Message);
            }
        }
        /// <summary>
        /// Deletes every IPX800 belonging to building id, that is, the rows whose batimentId equals
        /// id.
        /// </summary>
        public void IPX800DeleteAllSQL(SqlConnection myConnection, int id)
        {

            try
            {
                string sqlString = "DELETE FROM IPX800 WHERE (((IPX800.batimentId)=" + id.ToString() + "));";
                SqlCommand myCommand = new SqlCommand(sqlString);
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                myCommand.Dispose();
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("IPX800DeleteAllSQL error:" + e.Message);
            }
        }
        /// <summary>
        /// Opens a write connection, inserts through the overload that takes a SqlConnection, and
        /// returns the new id, or 0 after a failure.
        /// </summary>
        public int IPX800AddSQL(IPX800 user)
        {
            int myIPX800ID = 0;
            SqlConnection myConnection = null;
            int startTime = Environment.TickCount & Int32.MaxValue;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    myIPX800ID = IPX800AddSQL(myConnection, user);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("IPX800UpdateSQL: error:" + error);
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                }
            }
            if (TELREVEX.traceDuration)
            {
                int durationTime = (Environment.TickCount & Int32.MaxValue) - startTime;
                TELREVEX.AjouteDebug("IPX800UpdateSQL: duration of SQL: " + durationTime.ToString() + "ms");
            }
            return myIPX800ID;
        }
        /// <summary>
        /// batimentId is set only here, because the update never writes it. state, the outputs, the
        /// inputs and the timestamps are left to the table's default or NULL. Unlike capteurAddSQL,
        /// there is no check for empty input.
        /// </summary>
        public int IPX800AddSQL(SqlConnection myConnection, IPX800 user)
        {


            try
            {
                string sqlString = "INSERT INTO IPX800([name],[batimentId],[Description],[Flags1],[Flags2],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES (";
                sqlString += "@name,";
                sqlString = sqlString + "'" + user.batimentId.ToString() + "',";
                // The placeholder is @description in lower case, which matches the parameter name
                // added below. The update method uses @Description for the same column.
                sqlString += "@description,";
                sqlString = sqlString + "'" + user.Flags1.ToString() + "',";
                sqlString = sqlString + "'" + user.Flags2.ToString() + "',";
                sqlString += "@Param1,";
                sqlString += "@Param2,";
                sqlString += "@Param3,";
                sqlString += "@Param4,";
                sqlString += "@Param5);";
                TELREVEX.AjouteDebug("IPX800AddSql:" + sqlString);
                SqlCommand myCommand = new SqlCommand(sqlString);
                myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = (object)user.name ?? DBNull.Value;
                myCommand.Parameters.Add("@description", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.description ?? DBNull.Value;
                myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param1 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param2 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param3 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param4 ?? DBNull.Value;
                myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param5 ?? DBNull.Value;
                myCommand.Connection = myConnection;
                myCommand.ExecuteNonQuery();
                sqlString = "Select @@Identity";
                myCommand.CommandText = sqlString;
                // The identity comes from the same session as the INSERT. It is stored in user.id
                // and returned, while a caught exception falls through to return 0.
                user.id = Convert.ToInt32(myCommand.ExecuteScalar());
                myCommand.Dispose();
                return user.id;
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("IPX800AddSql: error:" + error);
            }
            return 0;
        }
    }
}
