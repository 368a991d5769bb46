/*
 * Reads and writes the SQL Server tables for scheduled jobs, languages, user groups, schedules and
 * their elements, and imports an exported set of schedule levels, schedules, elements and element
 * items under a chosen destination level. Methods without a connection argument open their own
 * SqlConnection (myConnectionStringRead for the two list readers, myConnectionString otherwise),
 * catch any exception into the shared error field and close the connection in finally. Overloads
 * that take a connection by ref run on the caller's open connection and let exceptions reach the
 * caller. After each INSERT, the new row id is fetched with Select @@Identity on the same
 * connection and written back into the object passed in. The import runs in stages, and each stage
 * turns exported ids into new ones through the tempId fields filled in by the stage before, so the
 * stages must run in that order.
 */
using System;
using System.Web.Services;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using System.Text;
using Newtonsoft.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using Google.Apis.Http;
using Google.Apis.Download;




namespace QuaviZo.sources
{
    public partial class BraraLinLocalDatabase {
		/// <summary>
		/// Inserts one scheduledJobs row for company_ID and stores its new identity in
		/// user.compteur. level, type, recurType and recurInterval are written into the SQL text as
		/// quoted literals, while name and Param1 to Param5 go through parameters, where null
		/// becomes DBNull. On any failure the message lands in error and is passed to
		/// TVT.AjouteDebug; nothing is thrown and user.compteur keeps its previous value.
		/// </summary>
		public void ScheduledJobsAddSQL(ScheduledJobs user, Int32 company_ID) {
			System.Data.SqlClient.SqlConnection myConnection = null;
			// Masking with Int32.MaxValue clears the sign bit, so the start tick stays
			// non-negative after Environment.TickCount has wrapped; the difference taken at the
			// end is the elapsed time in milliseconds.
			var myDuration = (Environment.TickCount & Int32.MaxValue);
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
				if (myConnection != null) {
					myConnection.Open();
					String myString = "";
					myString = "INSERT INTO scheduledJobs([company_ID],[level],[name],[type],[recurType],[recurInterval],[beginDate],[endDate],[jobDate],[lastExecuted],[Param1],[Param2],[Param3],[Param4],[Param5]) VALUES (";
					myString += "\'" + company_ID + "\',";
					myString += "\'" + user.level + "\',";
					myString += "@name,";
					myString += "\'" + user.type + "\',";
					myString += "\'" + user.recurType + "\',";
					myString += "\'" + user.recurInterval + "\',";
					myString += "@maDate1,";
					myString += "@maDate2,";
					myString += "@maDate3,";
					myString += "@maDate4,";
					myString += "@Param1,";
					myString += "@Param2,";
					myString += "@Param3,";
					myString += "@Param4,";
					myString += "@Param5);";

					System.DateTime myDate1;
					System.DateTime myDate2;
					System.DateTime myDate3;
					System.DateTime myDate4;

					// Null dates are replaced before binding: beginDate, jobDate and lastExecuted
					// share one fixed default and endDate gets a later one, so all four DateTime
					// parameters always carry a value.
					if (user.beginDate != null) myDate1 = (System.DateTime)user.beginDate;
					else myDate1 = new System.DateTime(2000, 1, 1);

					if (user.endDate != null) myDate2 = (System.DateTime)user.endDate;
					else myDate2 = new System.DateTime(2040, 1, 1);

					if (user.jobDate != null) myDate3 = (System.DateTime)user.jobDate;
					else myDate3 = new System.DateTime(2000, 1, 1);

					if (user.lastExecuted != null) myDate4 = (System.DateTime)user.lastExecuted;
					else myDate4 = new System.DateTime(2000, 1, 1);

					TVT.AjouteDebug("ScheduledJobsAdd:" + user.name);
					System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(myString);
					myCommand.Parameters.Add("@maDate1", System.Data.SqlDbType.DateTime).Value = myDate1;
					myCommand.Parameters.Add("@maDate2", System.Data.SqlDbType.DateTime).Value = myDate2;
					myCommand.Parameters.Add("@maDate3", System.Data.SqlDbType.DateTime).Value = myDate3;
					myCommand.Parameters.Add("@maDate4", System.Data.SqlDbType.DateTime).Value = myDate4;
					myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = (object)user.name ?? DBNull.Value;
					myCommand.Parameters.Add("@Param1", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param1 ?? DBNull.Value;
					myCommand.Parameters.Add("@Param2", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param2 ?? DBNull.Value;
					myCommand.Parameters.Add("@Param3", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param3 ?? DBNull.Value;
					myCommand.Parameters.Add("@Param4", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param4 ?? DBNull.Value;
					myCommand.Parameters.Add("@Param5", System.Data.SqlDbType.NVarChar, 4000).Value = (object)user.Param5 ?? DBNull.Value;

					myCommand.Connection = myConnection;
					myCommand.ExecuteNonQuery();
					// @@Identity returns the last identity value generated in this connection's
					// session, so it must run on the same connection right after the INSERT;
					// reusing myCommand keeps that connection attached.
					myString = "Select @@Identity";
					myCommand.CommandText = myString;
					user.compteur = Convert.ToInt32(myCommand.ExecuteScalar());
					myCommand.Dispose();

				}
			} catch (Exception e) {
				error = e.Message;
				TVT.AjouteDebug("ScheduledJobsAdd: error: " + error);
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
			// The duration is reported only when TVT.traceDuration is set, and it is measured
			// whether the insert succeeded or failed.
			if (TVT.traceDuration) {
				var myDuration2 = (Environment.TickCount & Int32.MaxValue) - myDuration;
				TVT.AjouteDebug("ScheduledJobsAdd: duration of SQL: " + myDuration2 + "ms");
			}
		}

		/// <summary>
		/// Returns every Languages row ordered by order1, mapping columns by position (0 compteur,
		/// 1 name, 2 extension, 3 Default, 4 filename, 5 order), so changing the table's column
		/// order changes what lands in each field. A NULL column leaves the TVTLangue default in
		/// place. On error, the returned list holds whatever rows were read before the failure.
		/// </summary>
		public List<TVTLangue> getTVTLangueSQL() {
			List<TVTLangue> myList = new List<TVTLangue>();
			System.Data.SqlClient.SqlConnection myConnection = null;
			var myDuration = (Environment.TickCount & Int32.MaxValue);
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionStringRead);
				if (myConnection != null) {
					myConnection.Open();

					String myString = "";
					myString = "SELECT * FROM Languages ORDER BY Languages.order1;";

					System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(myString);
					myCommand.Connection = myConnection;

					System.Data.SqlClient.SqlDataReader myReader = myCommand.ExecuteReader();
					while (myReader.Read()) {

						TVTLangue myTVTLangue = new TVTLangue();
						if (!myReader.IsDBNull(0)) myTVTLangue.compteur = myReader.GetInt32(0);
						if (!myReader.IsDBNull(1)) myTVTLangue.name = myReader.GetString(1);
						if (!myReader.IsDBNull(2)) myTVTLangue.extension = myReader.GetString(2);
						if (!myReader.IsDBNull(3)) myTVTLangue.Default = myReader.GetInt32(3);
						if (!myReader.IsDBNull(4)) myTVTLangue.filename = myReader.GetString(4);
						if (!myReader.IsDBNull(5)) myTVTLangue.order = myReader.GetInt32(5);
						myList.Add(myTVTLangue);

					}
					myReader.Close(); myReader.Dispose();

					// An empty table is seeded with one French row, so a reachable database always
					// yields at least one language. The read connection is closed here because
					// myConnection is about to be replaced by a connection on myConnectionString,
					// and only that replacement is closed by the finally block.
					if (myList.Count == 0) {
						// créer au moins ligne
						if (myConnection.State == ConnectionState.Open) myConnection.Close();
						myConnection.Dispose();

						myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
						if (myConnection != null) {
							myConnection.Open();
							myString = "INSERT INTO Languages([name],[extension ],[filename]) VALUES (";
							myString += "@name,";
							myString += "@extension,";
							myString += "@filename);";
							myCommand = new System.Data.SqlClient.SqlCommand(myString);
							myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 50).Value = "Français";
							myCommand.Parameters.Add("@extension", System.Data.SqlDbType.NVarChar, 50).Value = "FR";
							myCommand.Parameters.Add("@filename", System.Data.SqlDbType.NVarChar, 50).Value = "France.png";
							myCommand.Connection = myConnection;
							myCommand.ExecuteNonQuery();
							myString = "Select @@Identity";
							myCommand.CommandText = myString;
							// The returned item mirrors the inserted row, with the id from
							// @@Identity; Default and order stay at the TVTLangue defaults because
							// the INSERT does not set them.
							TVTLangue myTVTLangue = new TVTLangue();
							myTVTLangue.compteur = Convert.ToInt32(myCommand.ExecuteScalar());
							myTVTLangue.name = "Français";
							myTVTLangue.extension = "FR";
							myTVTLangue.filename = "France.png";
							myList.Add(myTVTLangue);
							myCommand.Dispose();
						}
					}

				}
			} catch (Exception e) {
				error = e.Message;
				TVT.AjouteDebug("getTVTLangueCE: error:" + error);
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
			// This duration is logged whether the read succeeded or failed.
			if (TVT.traceDuration) {
				var myDuration2 = (Environment.TickCount & Int32.MaxValue) - myDuration;
				TVT.AjouteDebug("getTVTDashboardList: duration of SQL: " + myDuration2 + "ms");
			}
			return myList;
		}
		/// <summary>
		/// Saves the edits held in dashboard over one connection. Each ldi entry with compteur 0 is
		/// inserted and gets its new id written back into the same object; any other entry updates
		/// the row with that compteur; then each ldiD entry deletes the row with its compteur. The
		/// result is true only if at least one insert ran, so a call that only updates or deletes
		/// returns false. Statements run one by one without a transaction: an exception stops the
		/// loop, keeps the rows already written and is recorded only in error.
		/// </summary>
		public bool TVTLangueUpdateAllSQL(HeadTVTLangue dashboard) {
			System.Data.SqlClient.SqlConnection myConnection = null;
			var myDuration = (Environment.TickCount & Int32.MaxValue);
			bool resultat = false;
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
				if (myConnection != null) {
					myConnection.Open();
					// A null or empty ldi skips straight to the deletions.
					if (dashboard.ldi != null && dashboard.ldi.Count > 0) {
						for (int i = 0; i < dashboard.ldi.Count; i++) {

							TVTLangue myTVTLangue = dashboard.ldi[i];
							if (myTVTLangue.compteur == 0) {
								// Default and order are written as quoted literals that SQL Server
								// converts to the column types, while the three text fields go
								// through parameters.
								String myString = "INSERT INTO Languages([Default],[order1],[name],[extension],[filename]) VALUES (";
								myString += "\'" + myTVTLangue.Default + "\',";
								myString += "\'" + myTVTLangue.order + "\',";
								myString += "@name,";
								myString += "@extension,";
								myString += "@filename);";
								var myCommand = new System.Data.SqlClient.SqlCommand(myString);
								myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = myTVTLangue.name;
								myCommand.Parameters.Add("@extension", System.Data.SqlDbType.NVarChar, 255).Value = myTVTLangue.extension;
								myCommand.Parameters.Add("@filename", System.Data.SqlDbType.NVarChar, 255).Value = myTVTLangue.filename;
								myCommand.Connection = myConnection;
								myCommand.ExecuteNonQuery();
								myString = "Select @@Identity";
								myCommand.CommandText = myString;
								myTVTLangue.compteur = Convert.ToInt32(myCommand.ExecuteScalar());
								myCommand.Dispose();
								resultat = true;
							} else {
								String myString = "UPDATE Languages SET Languages.[name]=@name";
								myString += ",Languages.[Default]=\'" + myTVTLangue.Default + "\'";
								myString += ",Languages.[order1]=\'" + myTVTLangue.order + "\'";
								myString += ",Languages.[extension]=@extension";
								myString += ",Languages.[filename]=@filename";
								// Rows are matched on Compteur; an id with no row updates nothing
								// and raises no error.
								myString += " WHERE ((Languages.Compteur)=" + myTVTLangue.compteur + ");";
								var myCommand = new System.Data.SqlClient.SqlCommand(myString);
								myCommand.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 255).Value = myTVTLangue.name;
								myCommand.Parameters.Add("@extension", System.Data.SqlDbType.NVarChar, 4000).Value = myTVTLangue.extension;
								myCommand.Parameters.Add("@filename", System.Data.SqlDbType.NVarChar, 4000).Value = myTVTLangue.filename;
								myCommand.Connection = myConnection;
								myCommand.ExecuteNonQuery();
								myCommand.Dispose();
							}
						}
					}

					// Deletions run after all inserts and updates, and only the compteur of each
					// ldiD entry is used.
					if (dashboard.ldiD != null && dashboard.ldiD.Count > 0) {
						for (int i = 0; i < dashboard.ldiD.Count; i++) {
							TVTLangue myTVTLangue = dashboard.ldiD[i];
							String myString = "DELETE FROM Languages WHERE (((Languages.compteur)=" + myTVTLangue.compteur + "));";
							var myCommand = new System.Data.SqlClient.SqlCommand(myString);
							myCommand.Connection = myConnection;
							myCommand.ExecuteNonQuery();
							myCommand.Dispose();
						}
					}
				}
			} catch (Exception e) {
				error = e.Message;
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
			if (TVT.traceDuration) {
				var myDuration2 = (Environment.TickCount & Int32.MaxValue) - myDuration;
				TVT.AjouteDebug("TVTDashboardUpdate: duration of SQL: " + myDuration2 + "ms");
			}
			return resultat;
		}

		/// <summary>
		/// Reads all usersgroups rows ordered by name. Columns 0 to 3 fill Compteur, Name,
		/// description and log, and the columns after them are read as booleans into Rights.
		/// </summary>
		public List<TVTUserGroup> getTVTUserGroupListSQL() {
			List<TVTUserGroup> myList = new List<TVTUserGroup>();
			System.Data.SqlClient.SqlConnection myConnection = null;
			var myDuration = (Environment.TickCount & Int32.MaxValue);
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionStringRead);
				if (myConnection != null) {
					myConnection.Open();

					String myString = "";
					myString = "SELECT * FROM usersgroups ORDER BY usersgroups.name;";

					System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(myString);
					myCommand.Connection = myConnection;

					System.Data.SqlClient.SqlDataReader myReader = myCommand.ExecuteReader();
					while (myReader.Read()) {

						TVTUserGroup myDevice = new TVTUserGroup();
						if (!myReader.IsDBNull(0)) myDevice.Compteur = myReader.GetInt32(0);
						if (!myReader.IsDBNull(1)) myDevice.Name = myReader.GetString(1);
						if (!myReader.IsDBNull(2)) myDevice.description = myReader.GetString(2);
						if (!myReader.IsDBNull(3)) myDevice.log = myReader.GetInt32(3);
						var i = 0;
						// Rights[i] comes from column 3 + i, so Rights[1] is read from column 4
						// and Rights[39] from column 42; Rights must therefore hold at least 40
						// entries, and Rights[0] is never set here. The loop stops at the first
						// NULL rights column, and later entries keep their previous values.
						for (i = 1; i < 40; i++) {
							if (!myReader.IsDBNull(3 + i)) myDevice.Rights[i] = myReader.GetBoolean(3 + i);
							else break;
						}

						myList.Add(myDevice);
					}
					myReader.Close(); myReader.Dispose();
				}
			} catch (Exception e) {
				error = e.Message;
				TVT.AjouteDebug("getTVTUserGroupListCE: error:" + error);
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
			if (TVT.traceDuration) {
				var myDuration2 = (Environment.TickCount & Int32.MaxValue) - myDuration;
				TVT.AjouteDebug("getTVTUserGroupList: duration of SQL: " + myDuration2 + "ms");
			}
			return myList;
		}

		/// <summary>
		/// Builds a Schedule from the reader's current row, so the caller must already have called
		/// Read() and got true. Columns 0 to 6 are read without a NULL check and must hold values
		/// of the expected types; column 7 (lastModified) may be NULL. STypeTrouve and
		/// TrouveCompteurS start at 0 for every schedule read.
		/// </summary>
		public Schedule readScheduleSQL(System.Data.SqlClient.SqlDataReader myReader) {
			Schedule mySchedule = new Schedule();

			mySchedule.CompteurS = myReader.GetInt32(0);
			mySchedule.SName = myReader.GetString(1);
			mySchedule.SDay = myReader.GetDateTime(2);
			mySchedule.SDefaultSchedule = myReader.GetInt32(3);
			mySchedule.SType = myReader.GetInt32(4);
			mySchedule.SDValid = myReader.GetDateTime(5);
			mySchedule.SLevel = myReader.GetInt32(6);

			if (!myReader.IsDBNull(7)) mySchedule.lastModified = myReader.GetDateTime(7);

			mySchedule.STypeTrouve = 0;
			mySchedule.TrouveCompteurS = 0;
			return mySchedule;
		}

		/// <summary>
		/// Inserts a Schedules row on the caller's open connection, sets lastModifiedDate to the
		/// current time and writes the new identity into mySchedule.CompteurS. This method neither
		/// opens nor closes the connection, and exceptions from the insert reach the caller.
		/// </summary>
		public void creeScheduleSQL(ref System.Data.SqlClient.SqlConnection myConnection, ref Schedule mySchedule, Int32 idUser) {
			String myString = "INSERT INTO Schedules([SName],[SDay],[SDefaultSchedule],[SType],[SDValid],[lastModifiedDate],[SLevel]) VALUES (";
			myString += "@SName,";
			myString += "@maDate1,";
			myString += "\'" + mySchedule.SDefaultSchedule + "\',";
			myString += "\'" + mySchedule.SType + "\',";
			myString += "@maDate2,";
			myString += "@maDate3,";
			myString += "\'" + mySchedule.SLevel + "\');";

			// A null SName becomes an empty string on the caller's object as well, because the
			// NVarChar parameter is bound straight from that field.
			if (mySchedule.SName == null) mySchedule.SName = "";

			System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(myString);
			myCommand.Parameters.Add("@maDate1", System.Data.SqlDbType.DateTime).Value = mySchedule.SDay;
			myCommand.Parameters.Add("@maDate2", System.Data.SqlDbType.DateTime).Value = mySchedule.SDValid;
			myCommand.Parameters.Add("@maDate3", System.Data.SqlDbType.DateTime).Value = System.DateTime.Now;
			myCommand.Parameters.Add("@SName", System.Data.SqlDbType.NVarChar, 50).Value = mySchedule.SName;
			myCommand.Connection = myConnection;
			myCommand.ExecuteNonQuery();
			myString = "Select @@Identity";
			myCommand.CommandText = myString;
			mySchedule.CompteurS = Convert.ToInt32(myCommand.ExecuteScalar());
			myCommand.Dispose();

			//insertion du log
			if (idUser != 0) {
				// The log row (type 1) is written only for a non-zero idUser, with the day
				// formatted as dd/MM/yyyy under fr-FR. Errors from the log insert are swallowed,
				// so the schedule row stays in place and the caller never sees them.
				try {
					logs myLogs = new logs();
					myLogs.dt = System.DateTime.Now;
					myLogs.idElt = mySchedule.CompteurS;
					myLogs.idUser = idUser;
					myLogs.type = 1;
					System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
					myLogs.Param1 = "create schedule name=" + mySchedule.SName + " date=" + mySchedule.SDay.ToString("dd/MM/yyyy", provider) + ",level=" + mySchedule.SLevel;
					logsInsertSQL(myConnection, myLogs);
				} catch { }
			}
		}

		/// <summary>
		/// Opens its own connection and hands it to the overload below; an id of 0 or less returns
		/// before any connection is opened. Because the overload catches its own SQL errors, the
		/// catch here mainly sees failures to open the connection.
		/// </summary>
		public void updateScheduleLastModifiedSQL(int id, DateTime dt) {
			if (id <= 0) return;
			System.Data.SqlClient.SqlConnection myConnection = null;
			var myDuration = (Environment.TickCount & Int32.MaxValue);
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
				if (myConnection != null) {
					myConnection.Open();
					updateScheduleLastModifiedSQL(ref myConnection, id, dt);
				}
			} catch (Exception e) {
				error = e.Message;
				TVT.AjouteDebug("updateScheduleLastModifiedSQL error1:" + e.Message);
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Sets only lastModifiedDate, to dt, on the schedule whose CompteurS equals id, using the
		/// caller's connection. Failures go to TVT.AjouteDebug and are swallowed, error is not set,
		/// and the caller cannot tell whether the row changed.
		/// </summary>
		public void updateScheduleLastModifiedSQL(ref System.Data.SqlClient.SqlConnection myConnection, int id, DateTime dt) {
			if (id <= 0) return;
			TVT.AjouteDebug("updateScheduleLastModifiedSQL id=" + id);
			try
			{
				String myString = "UPDATE Schedules SET Schedules.[lastModifiedDate]=@maDate";
				myString += " WHERE ((Schedules.CompteurS)=" + id + ");";
				System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(myString);
				myCommand.Parameters.Add("@maDate", System.Data.SqlDbType.DateTime).Value = dt;
				myCommand.Connection = myConnection;
				myCommand.ExecuteNonQuery();
				myCommand.Dispose();
			} catch (Exception e) {
				TVT.AjouteDebug("updateScheduleLastModifiedSQL error:" + e.Message);
			}				
		}


		/// <summary>
		/// Rewrites every column of the Schedules row whose CompteurS matches mySchedule and sets
		/// lastModifiedDate to the current time. A CompteurS with no matching row updates nothing
		/// and raises no error. Logging follows the same rule as creeScheduleSQL and also uses type
		/// 1.
		/// </summary>
		public void updateScheduleSQL(ref System.Data.SqlClient.SqlConnection myConnection, ref Schedule mySchedule, Int32 idUser) {
			String myString = "UPDATE Schedules SET Schedules.[SName]=@SName,";
			myString += " Schedules.[SDay]=@maDate1,";
			myString += " Schedules.[SDefaultSchedule]=\'" + mySchedule.SDefaultSchedule + "\',";
			myString += " Schedules.[SType]=\'" + mySchedule.SType + "\',";
			myString += " Schedules.[SDValid]=@maDate2,";
			myString += " Schedules.[lastModifiedDate]=@maDate3,";
			myString += " Schedules.[SLevel]=\'" + mySchedule.SLevel + "\'";
			myString += " WHERE ((Schedules.CompteurS)=" + mySchedule.CompteurS + ");";

			if (mySchedule.SName == null) mySchedule.SName = "";

			System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(myString);
			myCommand.Parameters.Add("@maDate1", System.Data.SqlDbType.DateTime).Value = mySchedule.SDay;
			myCommand.Parameters.Add("@maDate2", System.Data.SqlDbType.DateTime).Value = mySchedule.SDValid;
			myCommand.Parameters.Add("@maDate3", System.Data.SqlDbType.DateTime).Value = System.DateTime.Now;
			myCommand.Parameters.Add("@SName", System.Data.SqlDbType.NVarChar, 50).Value = mySchedule.SName;
			myCommand.Connection = myConnection;
			myCommand.ExecuteNonQuery();
			myCommand.Dispose();

			//insertion du log
			if (idUser != 0) {
				try {
					logs myLogs = new logs();
					myLogs.dt = System.DateTime.Now;
					myLogs.idElt = mySchedule.CompteurS;
					myLogs.idUser = idUser;
					myLogs.type = 1;
					System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("fr-FR");
					myLogs.Param1 = "update schedule " + mySchedule.SName + " date=" + mySchedule.SDay.ToString("dd/MM/yyyy", provider) + ",level=" + mySchedule.SLevel;
					logsInsertSQL(myConnection, myLogs);
				} catch { }
			}
		}

		/// <summary>
		/// Chooses by CompteurS: 0 means a new schedule to insert, and any other value an existing
		/// row to update. Runs on its own connection and records any exception in error instead of
		/// throwing.
		/// </summary>
		public void updateScheduleOuCreeSQL(ref Schedule mySchedule, Int32 idUser) {
			System.Data.SqlClient.SqlConnection myConnection = null;
			var myDuration = (Environment.TickCount & Int32.MaxValue);
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
				if (myConnection != null) {
					myConnection.Open();
					if (mySchedule.CompteurS == 0) {
						creeScheduleSQL(ref myConnection, ref mySchedule, idUser);
					} else {
						updateScheduleSQL(ref myConnection, ref mySchedule, idUser);
					}
				}
			} catch (Exception e) {
				error = e.Message;
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Makes the same choice as the overload above, but on the caller's connection, so
		/// exceptions reach the caller.
		/// </summary>
		public void updateScheduleOuCreeSQL(ref System.Data.SqlClient.SqlConnection myConnection, ref Schedule mySchedule, Int32 idUser) {
			if (mySchedule.CompteurS == 0) {
				creeScheduleSQL(ref myConnection, ref mySchedule, idUser);
			} else {
				updateScheduleSQL(ref myConnection, ref mySchedule, idUser);
			}
		}

		/// <summary>
		/// Deletes the schedule with id compteurS, together with its elements and their items, on
		/// the caller's connection; compteurS 0 does nothing. When except is non-zero, the element
		/// whose CompteurSE equals except is left in place along with its items.
		/// </summary>
		public void detruitScheduleSQL(ref System.Data.SqlClient.SqlConnection myConnection, Int32 compteurS, Int32 idUser, Int32 except) {

			if (compteurS == 0) return;
			TVT.AjouteDebug("doit detruire Schedule Compteur:" + compteurS);

			String myString = "SELECT ScheduleElements.* FROM ScheduleElements WHERE (((ScheduleElements.ScheduleID)=" + compteurS + "));";
			System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(myString);
			myCommand.Connection = myConnection;
			System.Data.SqlClient.SqlDataReader myReader = myCommand.ExecuteReader();

			List<int> idList = new List<int>();

			// Ids are collected and the reader closed before any DELETE runs, because a
			// SqlConnection serves only one open data reader at a time unless multiple active
			// result sets are enabled.
			while (myReader.Read()) {
				SElement myElement = readSElementSQL(myReader);
				if (except != 0) {
					if (myElement.CompteurSE != except) {
						idList.Add(myElement.CompteurSE);
					}
				} else {
					idList.Add(myElement.CompteurSE);
				}
			}
			myReader.Close();
			myReader.Dispose();

			if (idList.Count > 0) {
				for (int i = 0; i < idList.Count; i++) {
					// delete les enegistrements de item pour chaque element
					myString = "DELETE FROM ScheduleElementItems WHERE SEID=" + idList[i] + ";";
					myCommand = new System.Data.SqlClient.SqlCommand(myString);
					myCommand.Connection = myConnection;
					myCommand.ExecuteNonQuery();
					myCommand.Dispose();

					// delete les elements
					myString = "DELETE FROM ScheduleElements WHERE (((ScheduleElements.CompteurSE)=" + idList[i] + "));";
					myCommand = new System.Data.SqlClient.SqlCommand(myString);
					myCommand.Connection = myConnection;
					myCommand.ExecuteNonQuery();
					myCommand.Dispose();
				}
			}

			// The schedule row goes last, after all of its elements except the one kept by except.
			myString = "DELETE FROM Schedules WHERE ((CompteurS)=" + compteurS + ");";
			myCommand = new System.Data.SqlClient.SqlCommand(myString);
			myCommand.Connection = myConnection;
			myCommand.ExecuteNonQuery();
			myCommand.Dispose();

			// The log row (type 6) has no local catch here, unlike in creeScheduleSQL, so a
			// failure reaches the caller after the deletions are already done.
			if (idUser != 0) {
				logs myLog = new logs();
				myLog.dt = System.DateTime.Now;
				myLog.idElt = compteurS;
				myLog.idUser = idUser;
				myLog.type = 6;
				logsInsertSQL(myConnection, myLog);
			}
		}

		/// <summary>
		/// Opens a connection, runs the ref overload with the same arguments and then, for a
		/// non-zero idUser, logs type 12 against the destination CompteurS. An exception from the
		/// copy skips the log and ends up in error.
		/// </summary>
		public void copyScheduleElementsSQL(Int32 copyCompteurS, Int32 CompteurS, Int32 idUser, Int32 mode = 0, Int32 scheduleLevelDest = 0) {
			System.Data.SqlClient.SqlConnection myConnection = null;
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
				if (myConnection != null) {
					myConnection.Open();
					copyScheduleElementsSQL(ref myConnection, copyCompteurS, CompteurS, idUser, mode, scheduleLevelDest);

					if (idUser != 0) {
						logs myLog = new logs();
						myLog.dt = System.DateTime.Now;
						myLog.idElt = CompteurS;
						myLog.idUser = idUser;
						myLog.type = 12;
						logsInsertSQL(myConnection, myLog);
					}

				}
			} catch (Exception e) {
				error = e.Message;
				TVT.AjouteDebug("copyScheduleElementsSQL error:" + error);
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Runs the import below on its own connection. Any exception from the import is recorded
		/// in error and passed to TVT.AjouteDebug, and rows written before the failure stay in the
		/// database.
		/// </summary>
		public void importerDatabasePartieSQL(exportDatabaseParameters myParams, Int32 myCompanyID) {
			TVT.AjouteDebug("importerDatabasePartieSQL P1");
			System.Data.SqlClient.SqlConnection myConnection = null;
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
				if (myConnection != null) {
					myConnection.Open();
					importerDatabasePartieSQL(ref myConnection, myParams, myCompanyID);
				} else {
					TVT.AjouteDebug("importerDatabasePartieSQL P2");
				}
			} catch (Exception e) {
				error = e.Message;
				TVT.AjouteDebug("importerDatabasePartieSQL error:" + error);
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Wraps the export for schedule compteurS the same way: own connection, with errors
		/// recorded in error and passed to TVT.AjouteDebug.
		/// </summary>
		public void exportScheduleElementsSQL(exportDatabaseParameters myParams, Int32 compteurS) {
			System.Data.SqlClient.SqlConnection myConnection = null;
			try {
				myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
				if (myConnection != null) {
					myConnection.Open();
					exportScheduleElementsSQL(ref myConnection, myParams, compteurS);
				}
			} catch (Exception e) {
				error = e.Message;
				TVT.AjouteDebug("exportScheduleElementsSQL error:" + error);
			} finally {
				if (myConnection != null) {
					if (myConnection.State == ConnectionState.Open) myConnection.Close();
					myConnection.Dispose();
				}
			}
		}

		/// <summary>
		/// Recreates the exported tree under myParams.destScheduleLevel in stages: schedule levels,
		/// schedules, elements, then element items. Each stage keeps a record's exported id in
		/// tempId and stores its new id in the record's normal id field. The next stage finds a
		/// child's new parent by matching the child's exported parent id against those tempIds.
		/// Records whose parent or media item cannot be mapped are reported through TVT.AjouteDebug
		/// and skipped. idUser is passed as 0 throughout, so no log rows are written.
		/// </summary>
		public void importerDatabasePartieSQL(ref System.Data.SqlClient.SqlConnection myConnection, exportDatabaseParameters myParams, Int32 myCompanyID) {
			TVT.AjouteDebug("importerDatabasePartieSQL");
			if (myParams != null) {
				///// ******** schedule Levels
				if (myParams.scheduleLevels != null && myParams.scheduleLevels.Count > 0) {

					for (int i = 0; i < myParams.scheduleLevels.Count; i++) {

						// First pass: every level is created under destScheduleLevel before any
						// parent is resolved, because a level may appear before its parent in the
						// list. tempId keeps the exported id and tempLevelId the exported parent
						// id.
						ScheduleLevels mySL = myParams.scheduleLevels[i];
						myParams.scheduleLevels[i].tempId = mySL.compteur;
						myParams.scheduleLevels[i].tempLevelId = mySL.level;

						// ScheduleLevelsAddSubLevelSQL is not given myConnection; the new id it
						// returns replaces compteur.
						myParams.scheduleLevels[i].compteur = ScheduleLevelsAddSubLevelSQL(myCompanyID, myParams.destScheduleLevel,
							mySL.name, mySL.paramSL, myParams.destScheduleLevel);

					}
					TVT.AjouteDebug("importerDatabasePartieSQL have created " + myParams.scheduleLevels.Count + " schedule levels");

					// update les level
					for (int i = 0; i < myParams.scheduleLevels.Count; i++) {
						// on cherche le nouveau level pour chacun
						int level = 0;
						// Second pass, worked example: exported level A (id 10, listed in
						// scheduleLevelIDs) and level B (id 11, parent 10) were created as 101 and
						// 102. A is hung directly under destScheduleLevel, while B finds the entry
						// whose tempId is 10 and takes 101 as its parent. A level whose exported
						// parent is 0 also goes under destScheduleLevel, but it is reported as
						// unexpected.
						ScheduleLevels mySL = myParams.scheduleLevels[i];
						if (mySL.level == 0) {
							level = myParams.destScheduleLevel;
							TVT.AjouteDebug("!!! not normal importerDatabasePartieSQL head level found for " + mySL.name);
						} else {
							if (myParams.scheduleLevelIDs != null && myParams.scheduleLevelIDs.Count > 0) {
								for (int j = 0; j < myParams.scheduleLevelIDs.Count; j++) {
									if (myParams.scheduleLevelIDs[j] == mySL.tempId) {
										level = myParams.destScheduleLevel;
										break;
									}
								}
							}
						}
						if (level == 0) {
							for (int j = 0; j < myParams.scheduleLevels.Count; j++) {
								if (myParams.scheduleLevels[j].tempId == mySL.tempLevelId) {
									level = myParams.scheduleLevels[j].compteur;
									break;
								}
							}
						}

						// A level whose parent is found nowhere keeps the parent given at creation
						// and is only reported. Otherwise both its row and its level link are
						// rewritten, with masterLevel set to destScheduleLevel.
						if (level == 0) {
							TVT.AjouteDebug("!!! not normal1 importerDatabasePartieSQL for " + mySL.name);
						} else {
							mySL.level = level;
							mySL.masterLevel = myParams.destScheduleLevel;
							ScheduleLevelsUpdateSQL(mySL, 0);
							ScheduleLevelsUpdateLevelSQL(mySL, 0);
						}
					}
				}
				///// ******** schedule
				if (myParams.schedules != null && myParams.schedules.Count > 0) {
					TVT.AjouteDebug("myParams.schedules.Count=" + myParams.schedules.Count);

					// update les nouveau schedulelevels
					for (int i = 0; i < myParams.schedules.Count; i++) {
						// Maps the schedule's exported SLevel to the new level id. The loop has no
						// break, so if two entries share a tempId the last one wins. A schedule
						// with no match is reported and skipped, and its tempId is not set.
						int SLevel = 0;
						Schedule mySchedule = myParams.schedules[i];
						for (int j = 0; j < myParams.scheduleLevels.Count; j++) {
							if (myParams.scheduleLevels[j].tempId == mySchedule.SLevel) {
								SLevel = myParams.scheduleLevels[j].compteur;
							}
						}
						if (SLevel == 0) {
							TVT.AjouteDebug("!!! not normal2 importerDatabasePartieSQL SLevel=0 for " + mySchedule.CompteurS + " level=" + mySchedule.SLevel + " last Modified=" + mySchedule.lastModified.ToShortDateString());
						} else {
							// tempId keeps the exported CompteurS for the element stage.
							// creeScheduleSQL then replaces CompteurS with the new id, and
							// updateScheduleSQL rewrites the same fields on that new row.
							mySchedule.tempId = mySchedule.CompteurS;
							mySchedule.tempLevelId = mySchedule.SLevel;

							mySchedule.SLevel = SLevel;
							creeScheduleSQL(ref myConnection, ref mySchedule, 0);
							updateScheduleSQL(ref myConnection, ref mySchedule, 0);
						}
					}
				}
				///// ******** elements
				if (myParams.selements != null && myParams.selements.Count > 0) {
					TVT.AjouteDebug("myParams.selements.Count=" + myParams.selements.Count);

					// update les nouveau SE
					for (int i = 0; i < myParams.selements.Count; i++) {
						// Each element takes the new CompteurS and new SLevel of the schedule
						// whose tempId equals its exported ScheduleID, with the last match
						// winning; without both values it is reported and skipped.
						int ScheduleLevel = 0;
						int schedueID = 0;
						SElement mySE = myParams.selements[i];
						for (int j = 0; j < myParams.schedules.Count; j++) {
							if (myParams.schedules[j].tempId == mySE.ScheduleID) {
								schedueID = myParams.schedules[j].CompteurS;
								ScheduleLevel = myParams.schedules[j].SLevel;
							}
						}

						if ((schedueID == 0) || (ScheduleLevel == 0)) {
							TVT.AjouteDebug("!!! not normal3 importerDatabasePartieSQL SLevel=0 for " + mySE.CompteurSE);
						} else {
							// The exported CompteurSE is kept in tempId; once these two calls have
							// run, the item stage below reads CompteurSE as the element's id.
							mySE.tempId = mySE.CompteurSE;
							mySE.scheduleLevel = ScheduleLevel;
							mySE.ScheduleID = schedueID;

							creeSElementSQL(ref myConnection, ref mySE);
							updateSElementSQL(ref myConnection, ref mySE);
						}
					}
				}

				// For media items the roles are reversed: compteur holds the exported id and
				// tempId the id in this database. This method reads tempId but never sets it.
				// Items with tempId 0 are only reported here; any SEItem pointing at them is
				// skipped below as not normal5.
				for (int i = 0; i < myParams.mediaItems.Count; i++) {
					if (myParams.mediaItems[i].tempId == 0) {
						TVT.AjouteDebug("!!! pas trouvé tempID for=" + myParams.mediaItems[i].compteur + " name=" + myParams.mediaItems[i].name);
					}
				}

				if (myParams.seitems != null && myParams.seitems.Count > 0) {

					//ici il faut update les SEItem
					for (int i = 0; i < myParams.seitems.Count; i++) {
						// Each SEItem needs its element's new CompteurSE, ScheduleID and
						// scheduleLevel, matched through the element's tempId with the last match
						// winning, plus the local id of its media item. A missing element value is
						// reported as not normal4 and a missing media item as not normal5; either
						// way the item is not inserted.
						int seid = 0;
						int scheduleid = 0;
						int scheduleLevel = 0;
						int MediaItemID = 0;
						SEItem mySEItem = myParams.seitems[i];
						for (int j = 0; j < myParams.selements.Count; j++) {
							if (myParams.selements[j].tempId == mySEItem.SEID) {
								seid = myParams.selements[j].CompteurSE;
								scheduleid = myParams.selements[j].ScheduleID;
								scheduleLevel = myParams.selements[j].scheduleLevel;
							}
						}
						for (int j = 0; j < myParams.mediaItems.Count; j++) {
							if (myParams.mediaItems[j].compteur == mySEItem.MediaItemID) {
								MediaItemID = myParams.mediaItems[j].tempId;
								break;
							}
						}

						if ((scheduleid == 0) || (scheduleLevel == 0) || (seid == 0)) {
							TVT.AjouteDebug("!!! not normal4 importerDatabasePartieSQL for " + mySEItem.CompteurSEI);
						} else {
							if (MediaItemID == 0) {
								TVT.AjouteDebug("!!! not normal5 importerDatabasePartieSQL MediaItemID=0 for " + mySEItem.CompteurSEI);
							} else {
								// The item's SEID, MediaItemID and scheduleLevel are overwritten
								// only after every id has been mapped, so a skipped item keeps its
								// exported ids.
								mySEItem.scheduleLevel = scheduleLevel;
								mySEItem.SEID = seid;
								mySEItem.MediaItemID = MediaItemID;
								creeSEItemSQL(ref myConnection, ref mySEItem);
								updateSEItemSQL(ref myConnection, ref mySEItem);
							}
						}
					}
				}
			}

		}

	}
}
