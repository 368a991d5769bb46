/*
 * Reads, writes and prunes rows in the logs, logsStats, Journal, ComputersStates,
 * ComputersProblems and three CCFUniteNotables tables of a SQL Server database through ADO.NET, as
 * one part of the partial class BraraLinLocalDatabase. Several operations come in pairs: a public
 * wrapper creates a fresh SqlConnection, calls the overload that takes an open connection, then
 * closes and disposes the connection in finally, while the connection overloads can also run on a
 * connection the caller already owns. Reads use myConnectionStringRead and writes use
 * myConnectionString. Almost every method catches its own exceptions, stores the message in the
 * shared error field and passes it to TELREVEX.AjouteDebug instead of throwing, so a caller sees
 * an empty or partial list, an unchanged object or no effect and must check error. The
 * CCFUniteNotables methods open and close their connection inline, and some add a millisecond
 * duration trace when TELREVEX.traceDuration is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace QuaviZo.sources
{
    public partial class BraraLinLocalDatabase
    {
        public void logsDeleteSQL(SqlConnection myConnection, Int32 id, Int32 type, Int32 mode)
        {
            try
            {
                string myCommand = "";
                // Any mode other than 0, 1 or 2 leaves myCommand empty, so ExecuteNonQuery throws
                // and the catch below records the message instead of deleting anything.
                switch (mode)
                {
                    case 0:
                        myCommand = "DELETE FROM logs WHERE (((logs.idUser)=@id));";
                        break;
                    case 1:
                        myCommand = "DELETE FROM logs WHERE (((logs.id)=@id) AND ((logs.type)=@type));";
                        break;
                    case 2:
                        myCommand = "DELETE FROM logs;";
                        break;
                }
                SqlCommand Command = new SqlCommand(myCommand);
                Command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                Command.Parameters.Add("@type", SqlDbType.Int).Value = type;
                Command.Connection = myConnection;
                Command.ExecuteNonQuery();
                Command.Dispose();
            }
            catch (Exception ex)
            {
                // The exception is swallowed: the message overwrites any earlier value in error,
                // goes to AjouteDebug, and the method returns normally, so a caller that needs the
                // outcome must inspect error.
                error = ex.Message;
                TELREVEX.AjouteDebug("logsDeleteSQL: duration of SQL: " + ex.Message + "");
            }
        }
        public void logsDeleteAllSQL(SqlConnection myConnection, int user)
        {
            try
            {
                string myCommand = "DELETE FROM logs WHERE ((logs.idUser)=@user);";
                SqlCommand Command = new SqlCommand(myCommand);
                Command.Parameters.Add("@user", SqlDbType.Int).Value = user;
                Command.Connection = myConnection;
                Command.ExecuteNonQuery();
                Command.Dispose();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TELREVEX.AjouteDebug("logsDeleteAllSQL error:" + ex.Message);
            }
        }

        /// <summary>
        /// Opens its own write connection, runs the pruning overload, and always releases the
        /// connection in finally, whether Open failed, the pruning failed or everything succeeded.
        /// </summary>
        public void logsCleanSQL()
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    // If Open throws, control jumps to the catch, which records the message, and
                    // the finally still disposes the connection object.
                    myConnection.Open();
                    logsCleanSQL(myConnection);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("logsCleanSQL: error:" + error + "");
            }
            finally
            {
                // The State check closes only a connection that actually opened; Dispose then
                // releases the object in both cases.
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Prunes old rows from five tables in a fixed sequence on the caller's open connection:
        /// logs older than 90 days, ComputersStates and ComputersProblems older than 60 days,
        /// logsStats older than 365 days and Journal older than 60 days. All five statements share
        /// one try, so when one DELETE fails, for example by running past its timeout, the tables
        /// after it are not pruned in that call and the message lands in error.
        /// </summary>
        public void logsCleanSQL(SqlConnection myConnection)
        {
            try
            {
                string myCommand;
                SqlCommand Command;
                // GESTION DES LOGS
                DateTime maDate = DateTime.Now;
                // The cutoff keeps the current time of day: a call at 14:00 removes logs whose dt
                // is at or before 14:00 exactly 90 days earlier, not everything before midnight of
                // that day.
                maDate = maDate.AddDays(-90);

                myCommand = "DELETE FROM logs WHERE (logs.dt<=@maDate);";
                Command = new SqlCommand(myCommand);
                Command.Connection = myConnection;
                // CommandTimeout is in seconds, so each of these deletes may run for up to five
                // minutes before failing; the Journal delete at the end is allowed ten.
                Command.CommandTimeout = 300;
                Command.Parameters.Add("@maDate", SqlDbType.DateTime).Value = maDate;
                Command.ExecuteNonQuery();
                Command.Dispose();

                // GESTION DES STATES
                maDate = DateTime.Now;
                // This 60-day cutoff is also the one compared against ComputersProblems next,
                // because maDate is not reassigned between the two statements; changing this
                // window changes both unless a separate date is computed.
                maDate = maDate.AddDays(-60);
                myCommand = "DELETE FROM ComputersStates WHERE (ComputersStates.stateDate<=@maDate);";
                Command = new SqlCommand(myCommand);
                Command.Connection = myConnection;
                Command.CommandTimeout = 300;
                Command.Parameters.Add("@maDate", SqlDbType.DateTime).Value = maDate;
                Command.ExecuteNonQuery();
                Command.Dispose();

                // GESTION DES PROBLEMES
                myCommand = "DELETE FROM ComputersProblems WHERE (ComputersProblems.stateDate<=@maDate);";
                // Reuses the maDate computed for ComputersStates, here matched against
                // ComputersProblems.stateDate.
                Command = new SqlCommand(myCommand);
                Command.Connection = myConnection;
                Command.CommandTimeout = 300;
                Command.Parameters.Add("@maDate", SqlDbType.DateTime).Value = maDate;
                Command.ExecuteNonQuery();
                Command.Dispose();

                // GESTION DES LOGStATS
                maDate = DateTime.Now;
                // AddDays(-365) counts days rather than calendar years, so when a 29 February
                // falls inside the span the cutoff lands one calendar day later than the same date
                // a year ago.
                maDate = maDate.AddDays(-365);
                myCommand = "DELETE FROM logsStats WHERE (logsStats.dt<=@maDate);";
                Command = new SqlCommand(myCommand);
                Command.Connection = myConnection;
                Command.CommandTimeout = 300;
                Command.Parameters.Add("@maDate", SqlDbType.DateTime).Value = maDate;
                Command.ExecuteNonQuery();
                Command.Dispose();

                // GESTION DU JOURNAL
                maDate = DateTime.Now;
                maDate = maDate.AddDays(-60);
                // Journal rows are aged by connexionDate rather than a dt column, and this delete
                // gets the longest timeout of the five, 600 seconds.
                myCommand = "DELETE FROM Journal WHERE (Journal.connexionDate<=@maDate);";
                Command = new SqlCommand(myCommand);
                Command.Connection = myConnection;
                Command.CommandTimeout = 600;
                Command.Parameters.Add("@maDate", SqlDbType.DateTime).Value = maDate;
                Command.ExecuteNonQuery();
                Command.Dispose();
            }
            catch (Exception ex)
            {
                // The five statements are not wrapped in a transaction, so tables pruned before a
                // failure stay pruned and only the remaining ones are skipped.
                error = ex.Message;
                TELREVEX.AjouteDebug("logsCleanSQL error:" + ex.Message);
            }
        }


        /// <summary>
        /// Opens a read connection from myConnectionStringRead and returns what the overload reads.
        /// When Open fails the empty list created here comes back; when the query fails partway the
        /// overload returns whatever rows it had already read.
        /// </summary>
        public List<logsStats> getlogsStatsSQL(Int32 id, Int32 mode)
        {
            List<logsStats> users = new List<logsStats>();
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                {
                    myConnection.Open();
                    users = getlogsStatsSQL(myConnection, id, mode);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("getlogsStatsSQL: error=" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();
                }
            }
            return users;
        }

        /// <summary>
        /// Reads the logsStats rows of one user in ascending dt order on a caller-opened
        /// connection. Mode 0 is the only mode with a statement; any other value leaves the text
        /// empty, ExecuteReader throws, and an empty list is returned with error set.
        /// </summary>
        public List<logsStats> getlogsStatsSQL(SqlConnection myConnection, Int32 id, Int32 mode)
        {
            List<logsStats> users = new List<logsStats>();
            Int32 start1 = (Environment.TickCount & Int32.MaxValue);
            try
            {
                string myCommand = "";
                SqlCommand Command;
                switch (mode)
                {
                    case 0: // par id
                        myCommand = "SELECT * FROM logsStats WHERE (((logsStats.idUser)=@id)) ORDER BY logsStats.dt;";
                        break;
                }
                Command = new SqlCommand(myCommand);
                Command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                Command.Connection = myConnection;

                // Each row is mapped by column position, and SELECT * returns columns in table
                // order, so the table must hold id, idUser, dt, compteur1 to compteur4, Param1 and
                // Param2 in that order for the fields below to be filled correctly.
                SqlDataReader myReader = Command.ExecuteReader();
                while (myReader.Read())
                {
                    logsStats newUser = new logsStats();
                    // A NULL column is skipped, which leaves the matching field at the initial
                    // value of a new logsStats.
                    if (!myReader.IsDBNull(0)) newUser.id = myReader.GetInt32(0);
                    if (!myReader.IsDBNull(1)) newUser.idUser = myReader.GetInt32(1);
                    if (!myReader.IsDBNull(2)) newUser.dt = myReader.GetDateTime(2);
                    if (!myReader.IsDBNull(3)) newUser.compteur1 = myReader.GetInt32(3);
                    if (!myReader.IsDBNull(4)) newUser.compteur2 = myReader.GetInt32(4);
                    if (!myReader.IsDBNull(5)) newUser.compteur3 = myReader.GetInt32(5);
                    if (!myReader.IsDBNull(6)) newUser.compteur4 = myReader.GetInt32(6);
                    if (!myReader.IsDBNull(7)) newUser.Param1 = myReader.GetString(7);
                    if (!myReader.IsDBNull(8)) newUser.Param2 = myReader.GetString(8);
                    users.Add(newUser);
                }
                // Closing the reader frees the connection for the next command, since a
                // SqlConnection carries only one open reader at a time unless multiple active
                // result sets are enabled.
                myReader.Close();
                myReader.Dispose();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TELREVEX.AjouteDebug("getlogsStatsSQL: error=" + error + "");
            }
            // Rows read before an exception stay in the list, so a failed read can return a
            // partial result together with a non-empty error.
            return users;
        }

        /// <summary>
        /// Write-side wrapper around the insert overload; the identity returned by that overload is
        /// discarded here, and because the overload has no catch of its own, its exceptions arrive
        /// in this catch.
        /// </summary>
        public void logsStatsInsertSQL(logsStats user)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    logsStatsInsertSQL(myConnection, user);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("logsStatsInsertSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }
        public Int32 logsStatsInsertSQL(SqlConnection myConnection, logsStats user)
        {
            if (user == null) return 0;
            // The column list leaves out id, which the database assigns; each value below is bound
            // as a named parameter in the same order.
            string myCommand = "INSERT INTO logsStats([idUser],[dt],[compteur1],[compteur2],[compteur3],[compteur4],[Param1],[Param2]) VALUES (";
            myCommand += "@idUser,";
            myCommand += "@dt,";
            myCommand += "@compteur1,";
            myCommand += "@compteur2,";
            myCommand += "@compteur3,";
            myCommand += "@compteur4,";
            myCommand += "@Param1,";
            myCommand += "@Param2);";
            SqlCommand Command = new SqlCommand(myCommand);
            Command.Parameters.Add("@idUser", SqlDbType.Int).Value = user.idUser;
            Command.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
            Command.Parameters.Add("@compteur1", SqlDbType.Int).Value = user.compteur1;
            Command.Parameters.Add("@compteur2", SqlDbType.Int).Value = user.compteur2;
            Command.Parameters.Add("@compteur3", SqlDbType.Int).Value = user.compteur3;
            Command.Parameters.Add("@compteur4", SqlDbType.Int).Value = user.compteur4;
            // NVarChar size 4000 is the largest non-max nvarchar parameter size. A null string
            // here is stored as NULL.
            Command.Parameters.Add("@Param1", SqlDbType.NVarChar, 4000).Value = (object)user.Param1 ?? DBNull.Value;
            Command.Parameters.Add("@Param2", SqlDbType.NVarChar, 4000).Value = (object)user.Param2 ?? DBNull.Value;
            Command.Connection = myConnection;
            Command.ExecuteNonQuery();
            // The same command object, still carrying its eight parameters, is re-run with new
            // text, so the identity is read in the session that just performed the insert.
            myCommand = "Select @@Identity";
            Command.CommandText = myCommand;
            // Convert.ToInt32 turns the numeric value returned for @@Identity into an int, so a
            // result of 42 becomes 42.
            Int32 newid = Convert.ToInt32(Command.ExecuteScalar());
            Command.Dispose();
            return newid;
        }
        /// <summary>
        /// Opens a write connection for logsStatsDeleteSQL and disposes it in finally; the overload
        /// already catches its own errors, so this catch only sees failures in creating or opening
        /// the connection.
        /// </summary>
        public void logsStatsDeleteSQL(Int32 id, Int32 type, Int32 mode)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();
                    logsStatsDeleteSQL(myConnection, id, type, mode);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("logsStatsDeleteSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }
        /// <summary>
        /// Mode 0 deletes by user, mode 1 by id (logsStats has no type column), and mode 2 deletes every statistics row.
        /// </summary>
        public void logsStatsDeleteSQL(SqlConnection myConnection, Int32 id, Int32 type, Int32 mode)
        {
            // A mode other than 0, 1 or 2 leaves myCommand empty; ExecuteNonQuery then throws and
            // the only effect is a new message in error.
            try
            {
                string myCommand = "";
                switch (mode)
                {
                    case 0:
                        myCommand = "DELETE FROM logsStats WHERE (((logsStats.idUser)=@id));";
                        break;
                    case 1:
                        myCommand = "DELETE FROM logsStats WHERE (((logsStats.id)=@id));";
                        break;
                    case 2:
                        myCommand = "DELETE FROM logsStats;";
                        break;
                }
                SqlCommand Command = new SqlCommand(myCommand);
                Command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                Command.Parameters.Add("@type", SqlDbType.Int).Value = type;
                Command.Connection = myConnection;
                Command.ExecuteNonQuery();
                Command.Dispose();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TELREVEX.AjouteDebug("logsStatsDeleteSQL: duration of SQL: " + ex.Message + "");
            }
        }
        public void logsStatsDeleteAllSQL(SqlConnection myConnection, int user)
        {
            try
            {
                string myCommand = "DELETE FROM logsStats WHERE ((logsStats.idUser)=@user);";
                SqlCommand Command = new SqlCommand(myCommand);
                Command.Parameters.Add("@user", SqlDbType.Int).Value = user;
                Command.Connection = myConnection;
                Command.ExecuteNonQuery();
                Command.Dispose();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TELREVEX.AjouteDebug("logsStatsDeleteAllSQL error:" + ex.Message);
            }
        }

        /// <summary>
        /// Reads CCFUniteNotables on its own read connection. With id 0 and nbreJours 0 it returns
        /// every row newest first; with id 0 and a day count it returns rows dated from midnight
        /// that many days ago onward, newest first; any other id returns the row whose compteur
        /// equals id. Failures give an empty or partial list and set error, and when
        /// TELREVEX.traceDuration is on the elapsed milliseconds are passed to AjouteDebug.
        /// </summary>
        public List<CCFUniteNotable> getCCFUniteNotablesSQL(Int32 id, Int32 nbreJours)
        {
            List<CCFUniteNotable> blog = new List<CCFUniteNotable>();
            SqlConnection myConnection = null;
            // Masking with Int32.MaxValue clears the sign bit so the tick value stays non-negative
            // after Environment.TickCount wraps; for example a start1 of 1000 and a later reading
            // of 1250 give a duration of 250 ms.
            Int32 start1 = (Environment.TickCount & Int32.MaxValue);
            try
            {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myCommand;
                    SqlCommand Command;
                    SqlDataReader myReader;

                    // id 0 picks one of the list queries; a non-zero id picks the single-row query
                    // by compteur and ignores nbreJours.
                    if (id == 0)
                    {
                        if (nbreJours == 0)
                        {
                            myCommand = "SELECT * FROM CCFUniteNotables ORDER BY CCFUniteNotables.dt DESC;";
                            Command = new SqlCommand(myCommand);
                            Command.Connection = myConnection;
                        }
                        else
                        {
                            DateTime maDate = DateTime.Now;
                            // Rebuilding the date from year, month and day drops the time, so the
                            // window starts at midnight: called at 15:30 with nbreJours 7, the
                            // cutoff is 00:00 seven days before today, covering all of that day
                            // through now. A negative nbreJours moves the cutoff into the future.
                            maDate = new DateTime(maDate.Year, maDate.Month, maDate.Day);
                            maDate = maDate.AddDays(-nbreJours);
                            myCommand = "SELECT * FROM CCFUniteNotables ";
                            myCommand += " WHERE (CCFUniteNotables.dt>=@maDate) ";
                            myCommand += " ORDER BY CCFUniteNotables.dt DESC;";
                            Command = new SqlCommand(myCommand);
                            Command.Connection = myConnection;
                            Command.Parameters.Add("@maDate", SqlDbType.DateTime).Value = maDate;
                        }
                    }
                    else
                    {
                        myCommand = "SELECT * FROM CCFUniteNotables WHERE (((CCFUniteNotables.compteur)=@id));";
                        Command = new SqlCommand(myCommand);
                        Command.Connection = myConnection;
                        Command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    }

                    // Columns are read by position as compteur, Name, dt, unite, Objet, Color and
                    // styleText; a table with its columns in another order would fill the wrong
                    // fields or throw on a type mismatch.
                    myReader = Command.ExecuteReader();
                    while (myReader.Read())
                    {
                        CCFUniteNotable newUser = new CCFUniteNotable();
                        if (!myReader.IsDBNull(0)) newUser.compteur = myReader.GetInt32(0);
                        if (!myReader.IsDBNull(1)) newUser.Name = myReader.GetString(1);
                        if (!myReader.IsDBNull(2)) newUser.dt = myReader.GetDateTime(2);
                        if (!myReader.IsDBNull(3)) newUser.unite = myReader.GetString(3);
                        if (!myReader.IsDBNull(4)) newUser.Objet = myReader.GetString(4);
                        if (!myReader.IsDBNull(5)) newUser.Color = myReader.GetInt32(5);
                        if (!myReader.IsDBNull(6)) newUser.styleText = myReader.GetInt32(6);
                        blog.Add(newUser);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TELREVEX.AjouteDebug("getCCFUniteNotablesSQL: error=" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
            // The trace is taken after the connection is closed, so the figure covers Open, the
            // query, the read loop and Close.
            if (TELREVEX.traceDuration)
            {
                Int32 stop = (Environment.TickCount & Int32.MaxValue) - start1;
                TELREVEX.AjouteDebug("getCCFUniteNotablesSQL: duration of SQL: " + stop.ToString() + "ms");
            }
            return blog;
        }


        /// <summary>
        /// Overwrites every editable column of the CCFUniteNotables row whose compteur equals
        /// user.compteur with the values held in user; a compteur with no matching row updates
        /// nothing and raises no error. Null strings are stored as NULL.
        /// </summary>
        public void CCFUniteNotableUpdateSQL(CCFUniteNotable user)
        {
            SqlConnection myConnection = null;
            Int32 start1 = (Environment.TickCount & Int32.MaxValue);
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myCommand = "UPDATE CCFUniteNotables SET CCFUniteNotables.[Name]=@Name";
                    myCommand += ",CCFUniteNotables.[dt]=@dt";
                    myCommand += ",CCFUniteNotables.[unite]=@unite";
                    myCommand += ",CCFUniteNotables.[Objet]=@objet";
                    myCommand += ",CCFUniteNotables.[Color]=@Color";
                    myCommand += ",CCFUniteNotables.[styleText]=@styleText";
                    myCommand += " WHERE ((CCFUniteNotables.compteur)=@compteur);";
                    // The full statement text is passed to AjouteDebug on every call, regardless
                    // of traceDuration; parameter values are not part of that text.
                    TELREVEX.AjouteDebug("FloorsUpdateSQL:" + myCommand + "");
                    SqlCommand Command = new SqlCommand(myCommand);
                    // Size caps each string parameter, at 255 characters for Name, 512 for unite
                    // and 4000 for Objet, and ADO.NET sends no more than that many characters of a
                    // longer value.
                    Command.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    Command.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    Command.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    Command.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    Command.Parameters.Add("@Color", SqlDbType.Int).Value = user.Color;
                    Command.Parameters.Add("@styleText", SqlDbType.Int).Value = user.styleText;
                    Command.Parameters.Add("@compteur", SqlDbType.Int).Value = user.compteur;
                    Command.Connection = myConnection;
                    Command.ExecuteNonQuery();
                    Command.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("CCFUniteNotableUpdateSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
            if (TELREVEX.traceDuration)
            {
                Int32 stop = (Environment.TickCount & Int32.MaxValue) - start1;
                TELREVEX.AjouteDebug("CCFUniteNotableUpdateSQL: duration of SQL: " + stop.ToString() + "ms");
            }
        }

        /// <summary>
        /// Empties CCFUniteNotables with one unconditional DELETE on a write connection; there is
        /// no filter and no confirmation step.
        /// </summary>
        public void CCFUniteNotableDeleteAllSQL()
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myUpdateCommand = "DELETE FROM CCFUniteNotables;";
                    SqlCommand UpdateCommand = new SqlCommand(myUpdateCommand);
                    UpdateCommand.Connection = myConnection;
                    UpdateCommand.ExecuteNonQuery();
                    UpdateCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" CCFUniteNotableDeleteAllSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
        }

        /// <summary>
        /// Deletes the single CCFUniteNotables row whose compteur equals id; an id that matches
        /// nothing deletes nothing and sets no error.
        /// </summary>
        public void CCFUniteNotableDeleteSQL(Int32 id)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myUpdateCommand = "DELETE FROM CCFUniteNotables WHERE (((CCFUniteNotables.compteur)=@id));";
                    SqlCommand UpdateCommand = new SqlCommand(myUpdateCommand);
                    UpdateCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    UpdateCommand.Connection = myConnection;
                    UpdateCommand.ExecuteNonQuery();
                    UpdateCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" CCFUniteNotableDeleteSQ: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
        }

        /// <summary>
        /// Inserts one CCFUniteNotables row and, on success, writes the new identity back into
        /// user.compteur, so the same object can then be passed to CCFUniteNotableUpdateSQL or
        /// CCFUniteNotableDeleteSQL. A null user throws on the Name check, and that exception is
        /// caught and recorded like any other failure.
        /// </summary>
        public void CCFUniteNotableAddSQL(CCFUniteNotable user)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    // An empty or null Name skips the insert. The check runs after Open, and the
                    // finally block still closes the connection.
                    if (string.IsNullOrEmpty(user.Name))
                    {
                        return;
                    }
                    // The INSERT lists its columns in a different order from the one the readers
                    // use; each value pairs with its column by position within this statement
                    // only, not by table order.
                    string myInsertCommand = "INSERT INTO CCFUniteNotables([Name],[Color],[styleText],[dt],[unite],[Objet]) VALUES (";
                    myInsertCommand += "@name,";
                    myInsertCommand += "@Color,";
                    myInsertCommand += "@styleText,";
                    myInsertCommand += "@dt,";
                    myInsertCommand += "@unite,";
                    myInsertCommand += "@Objet);";
                    SqlCommand myInsertCmd = new SqlCommand(myInsertCommand);
                    myInsertCmd.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myInsertCmd.Parameters.Add("@Color", SqlDbType.Int).Value = user.Color;
                    myInsertCmd.Parameters.Add("@styleText", SqlDbType.Int).Value = user.styleText;
                    myInsertCmd.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    myInsertCmd.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    myInsertCmd.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    myInsertCmd.Connection = myConnection;
                    myInsertCmd.ExecuteNonQuery();
                    // Re-running the same command with SELECT @@Identity reads the identity from
                    // the session that just inserted the row.
                    myInsertCommand = "Select @@Identity";
                    myInsertCmd.CommandText = myInsertCommand;
                    // When the insert throws, the catch runs before this line, so user.compteur
                    // keeps whatever value it had before the call.
                    user.compteur = Convert.ToInt32(myInsertCmd.ExecuteScalar());
                    myInsertCmd.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" CCFUniteNotableAddSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
        }

        /// <summary>
        /// Same rules as getCCFUniteNotablesSQL, applied to CCFUniteNotables2: id 0 with nbreJours
        /// 0 lists everything newest first, id 0 with a day count filters from midnight that many
        /// days back, and any other id fetches one row by compteur, all mapped into CCFUniteNotable
        /// objects.
        /// </summary>
        public List<CCFUniteNotable> getCCFUniteNotables2SQL(Int32 id, Int32 nbreJours)
        {
            List<CCFUniteNotable> blog = new List<CCFUniteNotable>();
            SqlConnection myConnection = null;
            Int32 start1 = (Environment.TickCount & Int32.MaxValue);
            try
            {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myCommand;
                    SqlCommand Command;
                    SqlDataReader myReader;

                    if (id == 0)
                    {
                        if (nbreJours == 0)
                        {
                            myCommand = "SELECT * FROM CCFUniteNotables2 ORDER BY CCFUniteNotables2.dt DESC;";
                            Command = new SqlCommand(myCommand);
                            Command.Connection = myConnection;
                        }
                        else
                        {
                            DateTime maDate = DateTime.Now;
                            // Midnight cutoff as for the first table: nbreJours 1 at any hour
                            // today returns rows from yesterday 00:00 onward.
                            maDate = new DateTime(maDate.Year, maDate.Month, maDate.Day);
                            maDate = maDate.AddDays(-nbreJours);
                            myCommand = "SELECT * FROM CCFUniteNotables2 ";
                            myCommand += " WHERE (CCFUniteNotables2.dt>=@maDate) ";
                            myCommand += " ORDER BY CCFUniteNotables2.dt DESC;";
                            Command = new SqlCommand(myCommand);
                            Command.Connection = myConnection;
                            Command.Parameters.Add("@maDate", SqlDbType.DateTime).Value = maDate;
                        }
                    }
                    else
                    {
                        myCommand = "SELECT * FROM CCFUniteNotables2 WHERE (((CCFUniteNotables2.compteur)=@id));";
                        Command = new SqlCommand(myCommand);
                        Command.Connection = myConnection;
                        Command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    }

                    // The seven columns are mapped by position exactly as for CCFUniteNotables, so
                    // both tables must keep the same column order.
                    myReader = Command.ExecuteReader();
                    while (myReader.Read())
                    {
                        CCFUniteNotable newUser = new CCFUniteNotable();
                        if (!myReader.IsDBNull(0)) newUser.compteur = myReader.GetInt32(0);
                        if (!myReader.IsDBNull(1)) newUser.Name = myReader.GetString(1);
                        if (!myReader.IsDBNull(2)) newUser.dt = myReader.GetDateTime(2);
                        if (!myReader.IsDBNull(3)) newUser.unite = myReader.GetString(3);
                        if (!myReader.IsDBNull(4)) newUser.Objet = myReader.GetString(4);
                        if (!myReader.IsDBNull(5)) newUser.Color = myReader.GetInt32(5);
                        if (!myReader.IsDBNull(6)) newUser.styleText = myReader.GetInt32(6);
                        blog.Add(newUser);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TELREVEX.AjouteDebug("getCCFUniteNotables2SQL: error=" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
            // The duration spans the whole call, including opening and closing the read
            // connection.
            if (TELREVEX.traceDuration)
            {
                Int32 stop = (Environment.TickCount & Int32.MaxValue) - start1;
                TELREVEX.AjouteDebug("getCCFUniteNotables2SQL: duration of SQL: " + stop.ToString() + "ms");
            }
            return blog;
        }


        /// <summary>
        /// Full-row update of CCFUniteNotables2 keyed by compteur, with the same columns, sizes and
        /// NULL handling as CCFUniteNotableUpdateSQL; a compteur with no matching row changes
        /// nothing.
        /// </summary>
        public void CCFUniteNotable2UpdateSQL(CCFUniteNotable user)
        {
            SqlConnection myConnection = null;
            Int32 start1 = (Environment.TickCount & Int32.MaxValue);
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myCommand = "UPDATE CCFUniteNotables2 SET CCFUniteNotables2.[Name]=@Name";
                    myCommand += ",CCFUniteNotables2.[dt]=@dt";
                    myCommand += ",CCFUniteNotables2.[unite]=@unite";
                    myCommand += ",CCFUniteNotables2.[Objet]=@objet";
                    myCommand += ",CCFUniteNotables2.[Color]=@Color";
                    myCommand += ",CCFUniteNotables2.[styleText]=@styleText";
                    myCommand += " WHERE ((CCFUniteNotables2.compteur)=@compteur);";
                    // As in the first table's update, the statement text goes to AjouteDebug on
                    // every call, independent of traceDuration.
                    TELREVEX.AjouteDebug("FloorsUpdateSQL:" + myCommand + "");
                    SqlCommand Command = new SqlCommand(myCommand);
                    Command.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    Command.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    Command.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    Command.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    Command.Parameters.Add("@Color", SqlDbType.Int).Value = user.Color;
                    Command.Parameters.Add("@styleText", SqlDbType.Int).Value = user.styleText;
                    Command.Parameters.Add("@compteur", SqlDbType.Int).Value = user.compteur;
                    Command.Connection = myConnection;
                    Command.ExecuteNonQuery();
                    Command.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug("CCFUniteNotable2UpdateSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
            if (TELREVEX.traceDuration)
            {
                Int32 stop = (Environment.TickCount & Int32.MaxValue) - start1;
                TELREVEX.AjouteDebug("CCFUniteNotable2UpdateSQL: duration of SQL: " + stop.ToString() + "ms");
            }
        }

        /// <summary>
        /// Empties CCFUniteNotables2 with one unconditional DELETE; failures are caught and
        /// recorded in error.
        /// </summary>
        public void CCFUniteNotable2DeleteAllSQL()
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myUpdateCommand = "DELETE FROM CCFUniteNotables2;";
                    SqlCommand UpdateCommand = new SqlCommand(myUpdateCommand);
                    UpdateCommand.Connection = myConnection;
                    UpdateCommand.ExecuteNonQuery();
                    UpdateCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" CCFUniteNotable2DeleteAllSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
        }

        /// <summary>
        /// Deletes the one CCFUniteNotables2 row whose compteur equals id; an unknown id deletes
        /// nothing.
        /// </summary>
        public void CCFUniteNotable2DeleteSQL(Int32 id)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myUpdateCommand = "DELETE FROM CCFUniteNotables2 WHERE (((CCFUniteNotables2.compteur)=@id));";
                    SqlCommand UpdateCommand = new SqlCommand(myUpdateCommand);
                    UpdateCommand.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    UpdateCommand.Connection = myConnection;
                    UpdateCommand.ExecuteNonQuery();
                    UpdateCommand.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" CCFUniteNotable2DeleteSQ: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
        }

        /// <summary>
        /// Inserts one CCFUniteNotables2 row, skipping the insert when Name is null or empty, and
        /// on success stores the new identity in user.compteur.
        /// </summary>
        public void CCFUniteNotable2AddSQL(CCFUniteNotable user)
        {
            SqlConnection myConnection = null;
            try
            {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    if (string.IsNullOrEmpty(user.Name))
                    {
                        return;
                    }
                    string myInsertCommand = "INSERT INTO CCFUniteNotables2([Name],[Color],[styleText],[dt],[unite],[Objet]) VALUES (";
                    myInsertCommand += "@name,";
                    myInsertCommand += "@Color,";
                    myInsertCommand += "@styleText,";
                    myInsertCommand += "@dt,";
                    myInsertCommand += "@unite,";
                    myInsertCommand += "@Objet);";
                    SqlCommand myInsertCmd = new SqlCommand(myInsertCommand);
                    myInsertCmd.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myInsertCmd.Parameters.Add("@Color", SqlDbType.Int).Value = user.Color;
                    myInsertCmd.Parameters.Add("@styleText", SqlDbType.Int).Value = user.styleText;
                    myInsertCmd.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    myInsertCmd.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    myInsertCmd.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    myInsertCmd.Connection = myConnection;
                    myInsertCmd.ExecuteNonQuery();
                    myInsertCommand = "Select @@Identity";
                    myInsertCmd.CommandText = myInsertCommand;
                    // The identity is fetched on the same connection and command that did the
                    // insert, and only reached when the insert succeeded.
                    user.compteur = Convert.ToInt32(myInsertCmd.ExecuteScalar());
                    myInsertCmd.Dispose();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                TELREVEX.AjouteDebug(" CCFUniteNotable2AddSQL: error:" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
        }

        /// <summary>
        /// Reads CCFUniteNotables3 on a read connection: id 0 returns every row in ascending
        /// myorder, and any other id returns the row whose compteur equals id. This table has no
        /// day filter, and an eighth column is read into order.
        /// </summary>
        public List<CCFUniteNotable> getCCFUniteNotables3SQL(Int32 id)
        {
            List<CCFUniteNotable> blog = new List<CCFUniteNotable>();
            SqlConnection myConnection = null;
            Int32 start1 = (Environment.TickCount & Int32.MaxValue);
            try
            {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                {
                    myConnection.Open();  // #GLOBALCONTROL
                    string myCommand;

                    if (id == 0) myCommand = "SELECT * FROM CCFUniteNotables3 ORDER BY CCFUniteNotables3.myorder;";
                    else myCommand = "SELECT * FROM CCFUniteNotables3 WHERE (((CCFUniteNotables3.compteur)=@id));";
                    SqlCommand Command = new SqlCommand(myCommand);
                    // @id is attached in both branches; the id 0 statement does not reference it.
                    Command.Parameters.Add("@id", SqlDbType.Int).Value = id;
                    Command.Connection = myConnection;

                    SqlDataReader myReader = Command.ExecuteReader();
                    while (myReader.Read())
                    {
                        CCFUniteNotable newUser = new CCFUniteNotable();
                        if (!myReader.IsDBNull(0)) newUser.compteur = myReader.GetInt32(0);
                        if (!myReader.IsDBNull(1)) newUser.Name = myReader.GetString(1);
                        if (!myReader.IsDBNull(2)) newUser.dt = myReader.GetDateTime(2);
                        if (!myReader.IsDBNull(3)) newUser.unite = myReader.GetString(3);
                        if (!myReader.IsDBNull(4)) newUser.Objet = myReader.GetString(4);
                        if (!myReader.IsDBNull(5)) newUser.Color = myReader.GetInt32(5);
                        if (!myReader.IsDBNull(6)) newUser.styleText = myReader.GetInt32(6);
                        // The eighth column, taken by position, fills order.
                        if (!myReader.IsDBNull(7)) newUser.order = myReader.GetInt32(7);
                        blog.Add(newUser);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TELREVEX.AjouteDebug("getCCFUniteNotables3SQL: error=" + error + "");
            }
            finally
            {
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open) myConnection.Close();
                    myConnection.Dispose();  // #GLOBALCONTROL
                }
            }
            // The duration is computed after the connection is released, so it includes Open and
            // Close.
            if (TELREVEX.traceDuration)
            {
                Int32 stop = (Environment.TickCount & Int32.MaxValue) - start1;
                TELREVEX.AjouteDebug("getCCFUniteNotables3SQL: duration of SQL: " + stop.ToString() + "ms");
            }
            // An empty list means either no matching rows or a failure in Open; a failure while
            // reading leaves the rows already read, so error is the only reliable signal.
            return blog;
        }
    }
}
