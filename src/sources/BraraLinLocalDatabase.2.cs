/*
 * Reads, inserts, updates and deletes rows in the SQL Server tables CCFUniteNotables3,
 * CCFUniteNotables4, CCF, GCMSites and GCMSiteUsers, and maps them to and from CCFUniteNotable and
 * GCMSite objects. Every method except getGCMSitesOnlyOneSQL opens its own SqlConnection from the
 * class's connection strings and releases it in a finally block. Pure reads use
 * myConnectionStringRead; methods that write use myConnectionString. Exceptions stay inside each
 * method: the message goes into the shared error field and is logged through TVT.AjouteDebug, so
 * callers learn of failure only from error or from empty results. Insert methods write the new
 * identity back into the object's compteur, and getGCMSites1SQL lends its open connection to
 * getGCMSitesOnlyOneSQL for a series of single-site lookups.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Data;
using System.Data.SqlClient;
namespace QuaviZo.sources
    {
    public partial class BraraLinLocalDatabase
        {
        // CCFUniteNotables3 Update SQL
        public void CCFUniteNotable3UpdateSQL(CCFUniteNotable user)
            {
            SqlConnection myConnection = null;
            // Environment.TickCount counts milliseconds and turns negative after it wraps. Masking
            // with Int32.MaxValue clears the sign bit so the reading is non-negative; for example,
            // -5 becomes 2147483643. The elapsed time is logged after the finally block only when
            // TVT.traceDuration is set.
            int startTick = Environment.TickCount & Int32.MaxValue;
            try
                {
                // The write connection string is used here. The connection serves this single
                // UPDATE and is closed in the finally block below.
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    // Name, dt, unite and Objet are passed as SqlParameters. Color, styleText and
                    // order are inlined as quoted literals from their ToString. For example, Color
                    // 3, styleText 1 and order 12 append
                    // [Color]='3',[styleText]='1',[myorder]='12'. The order field is stored in the
                    // column myorder.
                    string mstrSQL = "UPDATE CCFUniteNotables3 SET CCFUniteNotables3.[Name]=@Name";
                    mstrSQL += ",CCFUniteNotables3.[dt]=@dt";
                    mstrSQL += ",CCFUniteNotables3.[unite]=@unite";
                    mstrSQL += ",CCFUniteNotables3.[Objet]=@objet";
                    mstrSQL += ",CCFUniteNotables3.[Color]='" + user.Color.ToString() + "'";
                    mstrSQL += ",CCFUniteNotables3.[styleText]='" + user.styleText.ToString() + "'";
                    mstrSQL += ",CCFUniteNotables3.[myorder]='" + user.order.ToString() + "'";
                    // The row is chosen by user.compteur. A compteur that matches no row makes the
                    // UPDATE change nothing and raises no error, so the caller sees no difference
                    // from success.
                    mstrSQL += " WHERE ((CCFUniteNotables3.compteur)=" + user.compteur.ToString() + ");";
                    // The statement is logged under the FloorsUpdateSQL label. The logged text
                    // shows the inlined Color, styleText, order and compteur values, but only the
                    // placeholder names for the parameterised fields.
                    TVT.AjouteDebug("FloorsUpdateSQL:" + mstrSQL);
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    // A null string becomes DBNull.Value, which sets the column to SQL NULL. The
                    // sizes 255, 512 and 4000 fix the NVarChar parameter lengths.
                    myCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myCommand.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    myCommand.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    myCommand.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    myCommand.Connection = myConnection;
                    // The count of affected rows returned by ExecuteNonQuery is discarded.
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }
                }

            catch (Exception x)
                {
                // The error field is written only on failure. After a successful call it still
                // holds whatever an earlier failing call left there.
                error = x.Message;
                TVT.AjouteDebug("CCFUniteNotableUpdate3SQL: error:" + error);
                }
            finally
                {
                // This runs on success, on failure and on an early return from the try block. The
                // State check skips Close when Open never succeeded, and Dispose releases the
                // connection either way.
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            if (TVT.traceDuration)
                {
                // Elapsed milliseconds between the two masked readings; for example, a start of
                // 1000 and an end of 1350 log 350ms.
                int duration = (Environment.TickCount & Int32.MaxValue) - startTick;
                TVT.AjouteDebug("CCFUniteNotable3UpdateSQL: duration of SQL: " + duration + "ms");
                }
            }
        /// <summary>
        /// Removes every row of CCFUniteNotables3, since the DELETE has no WHERE clause. It returns
        /// nothing; a failure reaches only the error field and the debug log.
        /// </summary>
        public void CCFUniteNotable3DeleteAllSQL()
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL = "DELETE FROM CCFUniteNotables3;";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);

                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" CCFUniteNotable3DeleteAllSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }

                }
            }
        /// <summary>
        /// Deletes the rows whose compteur equals id. For id 42 the statement ends with
        /// compteur)=42));. An id that matches nothing deletes no rows.
        /// </summary>
        public void CCFUniteNotable3DeleteSQL(int id)
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL = "DELETE FROM CCFUniteNotables3 WHERE (((CCFUniteNotables3.compteur)=" + id.ToString() + "));";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" CCFUniteNotable3DeleteSQ: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }

                }
            }
        ///// CCFUniteNotable3 add SQL
        public void CCFUniteNotable3AddSQL(CCFUniteNotable user)
            {
            SqlConnection myConnection = null;
            try
                {
                // A fresh connection is opened per insert, so the INSERT and the identity query
                // below share one session.
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    // The connection is opened before the Name check, so a skipped entry still
                    // costs one open and close.
                    myConnection.Open();
                    // An entry with an empty or null Name is silently skipped, and user.compteur
                    // keeps its old value. The finally block still closes the connection that was
                    // already opened.
                    if (string.IsNullOrEmpty(user.Name))
                        {
                        return;
                        }
                    // The column list and the VALUES list must stay in the same order: Name,
                    // Color, styleText, myorder, dt, unite, Objet. Three of the values are inlined
                    // as quoted text, for example '4'; the other four are parameters.
                    String mstrSQL = "INSERT INTO CCFUniteNotables3([Name],[Color],[styleText],[myorder],[dt],[unite],[Objet]) VALUES (";
                    mstrSQL += "@name,";
                    mstrSQL += "'" + user.Color.ToString() + "',";
                    mstrSQL += "'" + user.styleText.ToString() + "',";
                    mstrSQL += "'" + user.order.ToString() + "',";
                    mstrSQL += "@dt,";
                    mstrSQL += "@unite,";
                    mstrSQL += "@Objet);";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    // The parameters follow the update method: a null string becomes SQL NULL, and
                    // the sizes match those used there.
                    myCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myCommand.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    myCommand.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    myCommand.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    // @@Identity is scoped to the session, so it must run right after the INSERT
                    // on the same open connection. Reusing myCommand keeps that connection. The
                    // query returns the last identity value generated in the session.
                    mstrSQL = "Select @@Identity";
                    myCommand.CommandText = mstrSQL;
                    // After this line, user.compteur names the inserted row, so a later update or
                    // delete with this object targets that row. If the INSERT throws, compteur
                    // keeps its previous value.
                    user.compteur = Convert.ToInt32(myCommand.ExecuteScalar());
                    myCommand.Dispose();
                    }
                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" CCFUniteNotable3AddSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            }
        // CCFUniteNotables4 get SQL
        public List<CCFUniteNotable> getCCFUniteNotables4SQL(int id)
            {
            // The list is created before the try block. The caller therefore gets an empty list
            // when the connection fails, and a partial list when reading fails partway through.
            // The result is never null.
            List<CCFUniteNotable> new4_list = new List<CCFUniteNotable>();
            SqlConnection myConnection = null;
            int startTick = Environment.TickCount & Int32.MaxValue;
            try
                {
                // Reads use the separate read connection string.
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL;
                    // An id of 0 returns every row, sorted by myorder. Any other id selects the
                    // rows with that compteur; for example, id 7 gives WHERE compteur=7. A row
                    // whose compteur is 0 therefore cannot be fetched on its own.
                    if (id == 0)
                        mstrSQL = "SELECT * FROM CCFUniteNotables4 ORDER BY CCFUniteNotables4.myorder;";
                    else
                        mstrSQL = "SELECT * FROM CCFUniteNotables4 WHERE (((CCFUniteNotables4.compteur)=" + id.ToString() + "));";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    myCommand.Connection = myConnection;
                    // Columns are read by position from SELECT *. The table must keep the order
                    // compteur, Name, dt, unite, Objet, Color, styleText, myorder. An added or
                    // reordered column shifts every mapping, or makes a typed getter throw and end
                    // the read.
                    SqlDataReader myReader = myCommand.ExecuteReader();
                    while (myReader.Read())
                        {
                        CCFUniteNotable new1 = new CCFUniteNotable();
                        // A NULL column leaves the field at the value the CCFUniteNotable
                        // constructor gave it. Color, styleText and order are read as Int32, which
                        // matches the quoted digits that the insert and update methods write.
                        if (!(myReader.IsDBNull(0))) new1.compteur = myReader.GetInt32(0);
                        if (!(myReader.IsDBNull(1))) new1.Name = myReader.GetString(1);
                        if (!(myReader.IsDBNull(2))) new1.dt = myReader.GetDateTime(2);
                        if (!(myReader.IsDBNull(3))) new1.unite = myReader.GetString(3);
                        if (!(myReader.IsDBNull(4))) new1.Objet = myReader.GetString(4);

                        if (!(myReader.IsDBNull(5))) new1.Color = myReader.GetInt32(5);
                        if (!(myReader.IsDBNull(6))) new1.styleText = myReader.GetInt32(6);
                        if (!(myReader.IsDBNull(7))) new1.order = myReader.GetInt32(7);
                        // Rows are appended in reader order, so when id is 0 the list follows
                        // myorder.
                        new4_list.Add(new1);
                        }
                    // The reader is closed here, before the finally block closes the connection.
                    myReader.Close();
                    myReader.Dispose();

                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug("getCCFUniteNotables4SQL: error=" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            // Duration is measured around the whole call, including connection open and row
            // mapping.
            if (TVT.traceDuration)
                {
                int duration = (Environment.TickCount & Int32.MaxValue) - startTick;
                TVT.AjouteDebug("getCCFUniteNotables4SQL: duration of SQL: " + duration + "ms");
                }
            return new4_list;
            }
        // CCFUniteNotables4 Update SQL
        public void CCFUniteNotable4UpdateSQL(CCFUniteNotable user)
            {
            SqlConnection myConnection = null;
            // Same masked-tick timing as CCFUniteNotable3UpdateSQL.
            int startTick = Environment.TickCount & Int32.MaxValue;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    // Mirrors the table-3 update against CCFUniteNotables4: the same four
                    // parameters and three inlined values, keyed on compteur.
                    string mstrSQL = "UPDATE CCFUniteNotables4 SET CCFUniteNotables4.[Name]=@Name";
                    mstrSQL += ",CCFUniteNotables4.[dt]=@dt";
                    mstrSQL += ",CCFUniteNotables4.[unite]=@unite";
                    mstrSQL += ",CCFUniteNotables4.[Objet]=@objet";
                    mstrSQL += ",CCFUniteNotables4.[Color]='" + user.Color.ToString() + "'";
                    mstrSQL += ",CCFUniteNotables4.[styleText]='" + user.styleText.ToString() + "'";
                    mstrSQL += ",CCFUniteNotables4.[myorder]='" + user.order.ToString() + "'";
                    mstrSQL += " WHERE ((CCFUniteNotables4.compteur)=" + user.compteur.ToString() + ");";
                    // This statement is also logged under the FloorsUpdateSQL label, before it
                    // runs.
                    TVT.AjouteDebug("FloorsUpdateSQL:" + mstrSQL);
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    // A null Name, unite or Objet is stored as SQL NULL; dt is passed as given.
                    myCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myCommand.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    myCommand.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    myCommand.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    myCommand.Connection = myConnection;
                    // A compteur that matches no row leaves CCFUniteNotables4 unchanged and raises
                    // no error.
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }
                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug("CCFUniteNotable4UpdateSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            if (TVT.traceDuration)
                {
                int duration = (Environment.TickCount & Int32.MaxValue) - startTick;
                TVT.AjouteDebug("CCFUniteNotable4UpdateSQL: duration of SQL: " + duration + "ms");
                }
            }
        /// <summary>
        /// Empties CCFUniteNotables4 completely; nothing filters the DELETE.
        /// </summary>
        public void CCFUniteNotable4DeleteAllSQL()
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL = "DELETE FROM CCFUniteNotables4;";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);

                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" CCFUniteNotable4DeleteAllSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }

                }
            }
        public void CCFUniteNotable4DeleteSQL(int id)
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    // For example, id 15 deletes the rows of CCFUniteNotables4 whose compteur is
                    // 15; any other rows are untouched.
                    string mstrSQL = "DELETE FROM CCFUniteNotables4 WHERE (((CCFUniteNotables4.compteur)=" + id.ToString() + "));";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" CCFUniteNotable4DeleteSQ: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }

                }
            }

        ///// CCFUniteNotable4 add SQL
        public void CCFUniteNotable4AddSQL(CCFUniteNotable user)
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    // A null or empty Name makes the method return at once. The finally block
                    // still closes the connection, and user.compteur is left unchanged.
                    myConnection.Open();
                    if (string.IsNullOrEmpty(user.Name))
                        {
                        return;
                        }
                    // The column and value order matches the table-3 insert; only the target table
                    // differs.
                    String mstrSQL = "INSERT INTO CCFUniteNotables4([Name],[Color],[styleText],[myorder],[dt],[unite],[Objet]) VALUES (";
                    mstrSQL += "@name,";
                    mstrSQL += "'" + user.Color.ToString() + "',";
                    mstrSQL += "'" + user.styleText.ToString() + "',";
                    mstrSQL += "'" + user.order.ToString() + "',";
                    mstrSQL += "@dt,";
                    mstrSQL += "@unite,";
                    mstrSQL += "@Objet);";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    myCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myCommand.Parameters.Add("@dt", SqlDbType.DateTime).Value = user.dt;
                    myCommand.Parameters.Add("@unite", SqlDbType.NVarChar, 512).Value = (object)user.unite ?? DBNull.Value;
                    myCommand.Parameters.Add("@Objet", SqlDbType.NVarChar, 4000).Value = (object)user.Objet ?? DBNull.Value;
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    // The identity query runs on the same connection as the INSERT so that
                    // @@Identity refers to this session's insert.
                    mstrSQL = "Select @@Identity";
                    myCommand.CommandText = mstrSQL;
                    // The new compteur goes back into the caller's object, so it can be passed
                    // straight to CCFUniteNotable4UpdateSQL.
                    user.compteur = Convert.ToInt32(myCommand.ExecuteScalar());
                    myCommand.Dispose();
                    }
                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" CCFUniteNotable4AddSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            }
        public DateTime CCFgetModifiedTimeSQL()
            {
            // Callers receive 1900-01-01 when CCF has no rows, when the query fails, or when the
            // first row's column 1 is NULL, because GetDateTime throws on NULL and the catch
            // absorbs it.
            DateTime onlinetime = new DateTime(1900, 1, 1) ;
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    // Sorting by dt in descending order puts the most recent row first, and only
                    // that row is read. Column 1 is read as the timestamp, so the method relies on
                    // dt being the second column of CCF.
                    string mstrSQL = "SELECT * FROM CCF ORDER BY CCF.dt DESC;";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    myCommand.Connection = myConnection;
                    
                    // The reader must be closed before the connection; the finally block then
                    // closes the connection.
                    SqlDataReader myReader = myCommand.ExecuteReader();
                    if (myReader.Read())
                        {
                        onlinetime = myReader.GetDateTime(1);
                        }
                    myReader.Close();
                    myReader.Dispose();

                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug("CCFgetModifiedTimeSQL: error=" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }

            return onlinetime;
            }
        public void CCFsetModifiedTimeSQL()
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL;
                    SqlCommand myCommand;
                    // AddMode is cleared only when CCF already has a row. A row is therefore
                    // inserted only when the table is empty; otherwise the row with the latest dt
                    // gets the new time.
                    bool AddMode = true;
                    int id = 0;
                    mstrSQL = "SELECT * FROM CCF ORDER BY CCF.dt DESC;";
                    myCommand = new SqlCommand(mstrSQL);
                    myCommand.Connection = myConnection;
                    SqlDataReader myReader = myCommand.ExecuteReader();
                    if (myReader.Read())
                        {
                        AddMode = false;
                        // Column 0 is taken as compteur. If it is NULL, id stays 0 and the UPDATE
                        // below targets compteur 0.
                        if (!(myReader.IsDBNull(0))) id = myReader.GetInt32(0);
                        }
                    // The reader must be closed before the next command runs on this connection. A
                    // SqlConnection allows only one open reader at a time unless multiple active
                    // result sets are enabled.
                    myReader.Close();
                    myReader.Dispose();
                    if (AddMode)
                        {
                        mstrSQL = "INSERT INTO CCF([dt]) VALUES (";
                        mstrSQL += "@dt);";
                        myCommand = new SqlCommand(mstrSQL);
                        // DateTime.Now is the local clock of the machine running this code, not
                        // the server clock. CCFgetModifiedTimeSQL later returns this stored value.
                        myCommand.Parameters.Add("@dt", SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Connection = myConnection;
                        myCommand.ExecuteNonQuery();

                        }
                    else
                        {
                        mstrSQL = "UPDATE CCF SET CCF.[dt]=@dt";
                        // The id comes from the read above; for example, a newest row with
                        // compteur 3 gives WHERE ((CCF.compteur)=3).
                        mstrSQL += " WHERE ((CCF.compteur)=" + id.ToString() + ");";
                        myCommand = new SqlCommand(mstrSQL);
                        myCommand.Parameters.Add("@dt", SqlDbType.DateTime).Value = DateTime.Now;
                        myCommand.Connection = myConnection;
                        myCommand.ExecuteNonQuery();
                        myCommand.Dispose();
                        }
                    }
                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" CCFsetModifiedTimeSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            }
        // GCMSites get SQL
        public List<GCMSite> getGCMSitesSQL(int id)
            {
            // Same result rule as getCCFUniteNotables4SQL: empty on connection failure, partial on
            // mid-read failure, never null.
            List<GCMSite> new4_list = new List<GCMSite>();
            SqlConnection myConnection = null;
            int startTick = Environment.TickCount & Int32.MaxValue;
            try
                {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL;
                    SqlCommand myCommand;
                    // An id of 0 loads all sites sorted by Name. Any other id loads the rows whose
                    // compteur equals it.
                    if (id == 0)
                        {
                        mstrSQL = "SELECT * FROM GCMSites ORDER BY GCMSites.Name;";
                        myCommand = new SqlCommand(mstrSQL);
                        myCommand.Connection = myConnection;
                        }
                    else
                        {
                        mstrSQL = "SELECT * FROM GCMSites WHERE (((GCMSites.compteur)=" + id.ToString() + "));";
                        myCommand = new SqlCommand(mstrSQL);
                        myCommand.Connection = myConnection;
                        }
                    // Columns are mapped by position: 0 compteur, 1 Name, 2 Centre, 3 Designation,
                    // 4 Centre1, 5 fermetures, 6 jour, 7 specialite, 8 horaire, 9 telephone. Every
                    // column except compteur is read as a string, so GCMSites must keep this
                    // column order.
                    SqlDataReader myReader = myCommand.ExecuteReader();
                    while (myReader.Read())
                        {
                        GCMSite new1 = new GCMSite();
                        if (!(myReader.IsDBNull(0))) new1.compteur = myReader.GetInt32(0);
                        if (!(myReader.IsDBNull(1))) new1.Name = myReader.GetString(1);
                        if (!(myReader.IsDBNull(2))) new1.Centre = myReader.GetString(2);
                        if (!(myReader.IsDBNull(3))) new1.Designation = myReader.GetString(3);
                        if (!(myReader.IsDBNull(4))) new1.Centre1 = myReader.GetString(4);
                        if (!(myReader.IsDBNull(5))) new1.fermetures =
                            myReader.GetString(5);
                        if (!(myReader.IsDBNull(6))) new1.jour = myReader.GetString(6);
                        if (!(myReader.IsDBNull(7))) new1.specialite = myReader.GetString(7);
                        if (!(myReader.IsDBNull(8))) new1.horaire = myReader.GetString(8);
                        if (!(myReader.IsDBNull(9))) new1.telephone = myReader.GetString(9);
                        new4_list.Add(new1);
                        }
                    myReader.Close();
                    myReader.Dispose();

                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                // In the debug log, errors and durations from this method appear under the label
                // getCCFUniteNotablesSQL.
                TVT.AjouteDebug("getCCFUniteNotablesSQL: error=" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            if (TVT.traceDuration)
                {
                int duration = (Environment.TickCount & Int32.MaxValue) - startTick;
                TVT.AjouteDebug("getCCFUniteNotablesSQL: duration of SQL: " + duration + "ms");
                }
            return new4_list;
            }
        // GCMSites get SQL
        public GCMSite getGCMSitesOnlyOneSQL(SqlConnection myConnection, int id)
            {
            // Runs on the caller's connection, which must already be open. This method neither
            // opens nor closes it, so the caller owns its lifetime. The method returns null when
            // no row matches, or when the query fails before a row is built.
            GCMSite new1 = null;
            try
                {
                string mstrSQL;
                mstrSQL = "SELECT * FROM GCMSites WHERE (((GCMSites.compteur)=" + id.ToString() + "));";
                SqlCommand myCommand = new SqlCommand(mstrSQL);
                myCommand.Connection = myConnection;
                SqlDataReader myReader = myCommand.ExecuteReader();
                // Each row replaces new1 with a fresh object. When several rows share the
                // compteur, the last one read is returned.
                while (myReader.Read())
                    {
                    new1 = new GCMSite();
                    if (!(myReader.IsDBNull(0))) new1.compteur = myReader.GetInt32(0);
                    if (!(myReader.IsDBNull(1))) new1.Name = myReader.GetString(1);
                    if (!(myReader.IsDBNull(2))) new1.Centre = myReader.GetString(2);
                    if (!(myReader.IsDBNull(3))) new1.Designation = myReader.GetString(3);
                    if (!(myReader.IsDBNull(4))) new1.Centre1 = myReader.GetString(4);
                    if (!(myReader.IsDBNull(5))) new1.fermetures =
                        myReader.GetString(5);
                    if (!(myReader.IsDBNull(6))) new1.jour = myReader.GetString(6);
                    if (!(myReader.IsDBNull(7))) new1.specialite = myReader.GetString(7);
                    if (!(myReader.IsDBNull(8))) new1.horaire = myReader.GetString(8);
                    if (!(myReader.IsDBNull(9))) new1.telephone = myReader.GetString(9);
                    }
                // Closing the reader frees the connection for the caller's next command, which the
                // loop in getGCMSites1SQL depends on.
                myReader.Close();
                myReader.Dispose();
                }

            catch (Exception x)
                {
                // No finally block is needed here, because the connection belongs to the caller.
                // Errors are logged under the getCCFUniteNotablesSQL label, and a null return does
                // not by itself distinguish a failure from a missing row.
                error = x.Message;
                TVT.AjouteDebug("getCCFUniteNotablesSQL: error=" + error);
                }

            return new1;
            }
        // GCMSites1 get SQL
        public List<GCMSite> getGCMSites1SQL(int id)
            {
            List<GCMSite> new4_list = new List<GCMSite>();
            SqlConnection myConnection = null;
            int startTick = Environment.TickCount & Int32.MaxValue;
            try
                {
                myConnection = new SqlConnection(myConnectionStringRead);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL;
                    SqlCommand myCommand;
                    List<int> list = new List<int>();
                    // First pass: collect the site ids linked to user id in GCMSiteUsers. Column 1
                    // is taken as the site id, and rows with NULL there are skipped.
                    mstrSQL = "SELECT * FROM GCMSiteUsers WHERE (((GCMSiteUsers.idUser)=" + id.ToString() + "));";
                    myCommand = new SqlCommand(mstrSQL);
                    myCommand.Connection = myConnection;
                    SqlDataReader myReader = myCommand.ExecuteReader();
                    
                    while (myReader.Read())
                        {
                        if (!(myReader.IsDBNull(1)))
                            {
                            int id1 = myReader.GetInt32(1);
                            list.Add(id1);
                            }
                        }
                    // The reader has to be closed before the lookups below reuse the same
                    // connection.
                    myReader.Close();
                    myReader.Dispose();
                    // One extra query runs per collected id. For example, ids 4, 9, 4 trigger
                    // three lookups and site 4 appears twice in the result. An id whose site no
                    // longer exists yields null and is left out. The list follows the order of
                    // GCMSiteUsers rows.
                    if (list.Count > 0)
                        {
                        for (int i = 0; i < list.Count; i++)
                            {
                            // A failure inside getGCMSitesOnlyOneSQL is caught there, so the loop
                            // moves on to the next id instead of aborting.
                            GCMSite new1 = getGCMSitesOnlyOneSQL(myConnection, list[i]);
                            if (new1 != null) new4_list.Add(new1);
                            }
                        }
                    }
                }

            catch (Exception x)
                {
                error = x.Message;
                // Errors from the first pass are logged under the getGCMSiteUsersSQL label.
                TVT.AjouteDebug("getGCMSiteUsersSQL: error=" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            return new4_list;
            }
        /// GCMSite Update SQL
        public void GCMSiteUpdateSQL(GCMSite user)
            {
            SqlConnection myConnection = null;
            // Same masked-tick timing as the other update methods.
            int startTick = Environment.TickCount & Int32.MaxValue;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    // All nine columns are parameterised. Only the key, user.compteur, is inlined
                    // in the WHERE clause.
                    string mstrSQL = "UPDATE GCMSites SET GCMSites.[Name]=@Name";
                    mstrSQL += ",GCMSites.[Centre]=@Centre";
                    mstrSQL += ",GCMSites.[Designation]=@Designation";
                    mstrSQL += ",GCMSites.[Centre1]=@Centre1";
                    mstrSQL += ",GCMSites.[fermetures]=@fermetures";
                    mstrSQL += ",GCMSites.[jour]=@jour";
                    mstrSQL += ",GCMSites.[specialite]=@specialite";
                    mstrSQL += ",GCMSites.[horaire]=@horaire";
                    mstrSQL += ",GCMSites.[telephone]=@telephone";
                    mstrSQL += " WHERE ((GCMSites.compteur)=" + user.compteur.ToString() + ");";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    // Name, Centre and Designation pass null through as SQL NULL, unlike the six
                    // fields below.
                    myCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myCommand.Parameters.Add("@Centre", SqlDbType.NVarChar, 255).Value = (object)user.Centre ?? DBNull.Value;
                    myCommand.Parameters.Add("@Designation", SqlDbType.NVarChar, 255).Value = (object)user.Designation ?? DBNull.Value;
                    // These six fields are replaced by empty strings on the caller's object
                    // itself. After the call that object holds "" instead of null, and the columns
                    // receive '' rather than NULL. The replacement has to happen before the
                    // parameters below read the fields.
                    if (user.Centre1 == null) user.Centre1 = "";
                    if (user.fermetures == null) user.fermetures = "";
                    if (user.jour == null) user.jour = "";
                    if (user.horaire == null) user.horaire = "";
                    if (user.specialite == null) user.specialite = "";
                    if (user.telephone == null) user.telephone = "";
                    myCommand.Parameters.Add("@Centre1", SqlDbType.NVarChar, 255).Value = user.Centre1;
                    // fermetures and horaire get 4000-character parameters; the other fields get
                    // 255.
                    myCommand.Parameters.Add("@fermetures", SqlDbType.NVarChar, 4000).Value = user.fermetures;
                    myCommand.Parameters.Add("@jour", SqlDbType.NVarChar, 255).Value = user.jour;
                    myCommand.Parameters.Add("@horaire", SqlDbType.NVarChar, 4000).Value = user.horaire;
                    myCommand.Parameters.Add("@specialite", SqlDbType.NVarChar, 255).Value = user.specialite;
                    myCommand.Parameters.Add("@telephone", SqlDbType.NVarChar, 255).Value = user.telephone;
                    myCommand.Connection = myConnection;
                    // An update whose compteur matches no site changes nothing and sets no error.
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }
                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug("GCMSiteUpdateSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            if (TVT.traceDuration)
                {
                int duration = (Environment.TickCount & Int32.MaxValue) - startTick;
                TVT.AjouteDebug("GCMSiteUpdateSQL: duration of SQL: " + duration + "ms");
                }
            }
        /// <summary>
        /// Removes every row of GCMSites. Any GCMSiteUsers rows that point at those sites are left
        /// in place by this method.
        /// </summary>
        public void GCMSiteDeleteAllSQL()
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    string mstrSQL = "DELETE FROM GCMSites;";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);

                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" GCMSiteDeleteAllSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }

                }
            }
        public void GCMSiteDeleteSQL(int id)
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    myConnection.Open();
                    // For example, id 8 removes the site with compteur 8. getGCMSites1SQL then
                    // skips that id, because the single-site lookup returns null.
                    string mstrSQL = "DELETE FROM GCMSites WHERE (((GCMSites.compteur)=" + id.ToString() + "));";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                    }

                }

            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" GCMSiteDeleteSQ: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }

                }
            }
        ///// GCMSite add SQL
        public void GCMSiteAddSQL(GCMSite user)
            {
            SqlConnection myConnection = null;
            try
                {
                myConnection = new SqlConnection(myConnectionString);
                if (myConnection != null)
                    {
                    // The connection is opened before the Name check, so an entry with no Name
                    // still opens and closes a connection.
                    myConnection.Open();
                    if (string.IsNullOrEmpty(user.Name))
                        {
                        return;
                        }
                    // The nine columns and the nine placeholders must stay in the same order.
                    String mstrSQL = "INSERT INTO GCMSites([Name],[Centre],[Designation],[Centre1],[fermetures],[jour],[specialite],[horaire],[telephone]) VALUES (";
                    mstrSQL += "@Name,";
                    mstrSQL += "@Centre,";
                    mstrSQL += "@Designation,";
                    mstrSQL += "@Centre1,";
                    mstrSQL += "@fermetures,";
                    mstrSQL += "@jour,";
                    mstrSQL += "@specialite,";
                    mstrSQL += "@horaire,";
                    mstrSQL += "@telephone);";
                    SqlCommand myCommand = new SqlCommand(mstrSQL);
                    myCommand.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = (object)user.Name ?? DBNull.Value;
                    myCommand.Parameters.Add("@Centre", SqlDbType.NVarChar, 255).Value = (object)user.Centre ?? DBNull.Value;
                    myCommand.Parameters.Add("@Designation", SqlDbType.NVarChar, 255).Value = (object)user.Designation ?? DBNull.Value;
                    // Same null-to-empty normalisation as GCMSiteUpdateSQL, and it also changes
                    // the caller's object.
                    if (user.Centre1 == null) user.Centre1 = "";
                    if (user.fermetures == null) user.fermetures = "";
                    if (user.jour == null) user.jour = "";
                    if (user.horaire == null) user.horaire = "";
                    if (user.specialite == null) user.specialite = "";
                    if (user.telephone == null) user.telephone = "";
                    myCommand.Parameters.Add("@Centre1", SqlDbType.NVarChar, 255).Value = user.Centre1;
                    myCommand.Parameters.Add("@fermetures", SqlDbType.NVarChar, 4000).Value = user.fermetures;
                    myCommand.Parameters.Add("@jour", SqlDbType.NVarChar, 255).Value = user.jour;
                    myCommand.Parameters.Add("@horaire", SqlDbType.NVarChar, 4000).Value = user.horaire;
                    myCommand.Parameters.Add("@specialite", SqlDbType.NVarChar, 255).Value = user.specialite;
                    myCommand.Parameters.Add("@telephone", SqlDbType.NVarChar, 255).Value = user.telephone;
                    myCommand.Connection = myConnection;
                    myCommand.ExecuteNonQuery();
                    // The identity query runs on the same connection right after the INSERT, so
                    // @@Identity returns this session's new key, which becomes user.compteur.
                    mstrSQL = "Select @@Identity";
                    myCommand.CommandText = mstrSQL;
                    user.compteur = Convert.ToInt32(myCommand.ExecuteScalar());
                    myCommand.Dispose();
                    }
                }
            catch (Exception x)
                {
                error = x.Message;
                TVT.AjouteDebug(" GCMSiteAddSQL: error:" + error);
                }
            finally
                {
                if (myConnection != null)
                    {
                    if (myConnection.State == ConnectionState.Open)
                        myConnection.Close();
                    myConnection.Dispose();
                    }
                }
            }
        }
    }
