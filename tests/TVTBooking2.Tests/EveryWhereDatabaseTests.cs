/*
 * Checks the everyWhere database class on both back ends, type 1 on a SQL Server CE file and type
 * 2 on SQL Server, giving each test a database of its own. Open seeds one company and two options,
 * then builds a second instance, because options are read when an instance is built. Execute
 * writes seed rows over a plain connection, outside the class under test.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using everyWhereDatabase;
using Xunit;

namespace TVTBooking2.Tests
{
    public class EveryWhereDatabaseTests
    {
        const string Login = "User ID=sa;Password=standin";

        /// <summary>SQL Server through the stand-in (type 2), or a SQL Server CE file (type 1) with the tables a CE file ships with.</summary>
        static BraraLinEveryWhereDatabase Open(int type)
        {
            string source = StandIns.NewSqlServer();
            string error = null;
            // A CE file gets its three tables here, before the class is built, since the seed
            // inserts below need them.
            if (type == 1)
            {
                source = Path.Combine(StandIns.Folder, Guid.NewGuid().ToString("N") + ".sdf");
                Directory.CreateDirectory(StandIns.Folder);
                Execute(type, source,
                    "CREATE TABLE Companies (companyID INTEGER PRIMARY KEY AUTOINCREMENT, Name nvarchar(255), password nvarchar(255), [key] nvarchar(255), passwordforRegister nvarchar(255))",
                    "CREATE TABLE Computers (counterID INTEGER PRIMARY KEY AUTOINCREMENT, PCName nvarchar(50), machineCode nvarchar(50), type int, company_ID int, S4 ntext, S5 ntext)",
                    "CREATE TABLE Options (compteur INTEGER PRIMARY KEY AUTOINCREMENT, optionS ntext, optionV int)");
            }
            // This first instance sets up the schema on an empty SQL Server database, as the next
            // test shows, so the inserts can run; it is not used afterwards.
            BraraLinEveryWhereDatabase db = new BraraLinEveryWhereDatabase(source, type, Login, ref error);
            Assert.Null(error);
            Execute(type, source, "INSERT INTO Companies(Name, password, [key], passwordforRegister) VALUES ('acme', 'secret', 'ABCD-1234', 'reg')",
                "INSERT INTO Options(optionS, optionV) VALUES ('first', 1), ('second', 2)");
            error = null;
            // error is reset first, so it reports only the second instance's failures; that
            // instance reads the seeded options when built.
            return new BraraLinEveryWhereDatabase(source, type, Login, ref error);
        }

        static void Execute(int type, string source, params string[] statements)
        {
            // Opens a CE connection for type 1 or a SQL Server connection on the braralinEVW
            // catalog otherwise, and runs the statements in order.
            System.Data.Common.DbConnection c = type == 1 ? (System.Data.Common.DbConnection)new SqlCeConnection("Data Source=" + source + ";")
                : new System.Data.SqlClient.SqlConnection("Data Source=" + source + ";" + Login + ";Initial Catalog=braralinEVW");
            using (c)
            {
                c.Open();
                foreach (string sql in statements)
                {
                    var command = c.CreateCommand();
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void SchemaIsCreatedOnAnEmptySqlServerDatabase()
        {
            string source = StandIns.NewSqlServer(), error = null;
            BraraLinEveryWhereDatabase db = new BraraLinEveryWhereDatabase(source, 2, Login, ref error);
            Assert.Null(error);
            Assert.Equal(1, db.ok);
            using (var c = new System.Data.SqlClient.SqlConnection("Data Source=" + source + ";" + Login + ";Initial Catalog=braralinEVW"))
            {
                c.Open();
                // ok is 1 and the schema version is 8; SELECT COUNT throws on any missing table,
                // which fails the test.
                Assert.Equal(8, Convert.ToInt32(new System.Data.SqlClient.SqlCommand("SELECT version FROM databaseVersion", c).ExecuteScalar()));
                foreach (string table in new[] { "Customers", "MediasI", "subMediasI", "Besat", "BesatLogs", "Companies", "Computers" })
                    new System.Data.SqlClient.SqlCommand("SELECT COUNT(*) FROM " + table, c).ExecuteScalar();
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void OptionsAreLoaded(int type)
        {
            BraraLinEveryWhereDatabase db = Open(type);
            Assert.Equal(1, db.ok);
            // bufSX and bufVX hold option text and value by row order, so the second row gives
            // "second" and 2.
            Assert.Equal(new[] { "first", "second" }, new[] { db.bufSX[0], db.bufSX[1] });
            Assert.Equal(2, db.bufVX[1]);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void CompanyLoginKeyAndPasswords(int type)
        {
            BraraLinEveryWhereDatabase db = Open(type);
            string error = null;
            // Connect takes the password before the company name and returns the company id as
            // text, or "0" when the pair does not match.
            string id = db.Connect("secret", "acme", ref error);
            Assert.NotEqual("0", id);
            Assert.Equal("0", db.Connect("wrong", "acme", ref error));
            Assert.Equal("ABCD-1234", db.searchKey(int.Parse(id), ref error));
            Assert.Equal("0", db.searchKey(999, ref error));
            Assert.Equal("reg", db.findCompanyRegisterPassword(int.Parse(id), ref error));

            // After a rename, the old pair gives "0" and only the new one logs in. forceCompany
            // then overwrites the name, password and key of the one existing company, which keeps
            // its id.
            Assert.Equal("OK changeCompany", db.changeCompany(int.Parse(id), "acme2", "secret2", ref error));
            Assert.Equal("0", db.Connect("secret", "acme", ref error));
            Assert.Equal(id, db.Connect("secret2", "acme2", ref error));
            db.changeKey(int.Parse(id), "NEW-KEY", ref error);
            Assert.Equal("NEW-KEY", db.searchKey(int.Parse(id), ref error));
            Assert.True(db.forceCompany("acme3", "pw3", "K3", ref error));
            Assert.Equal(id, db.Connect("pw3", "acme3", ref error));
            Assert.Equal("K3", db.searchKey(int.Parse(id), ref error));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void DevicesAreRegisteredUpToTheLicenceCount(int type)
        {
            BraraLinEveryWhereDatabase db = Open(type);
            string error = null;
            int company = int.Parse(db.Connect("secret", "acme", ref error));
            // m1 is registered once under two names joined by ¤. Asking again for m1 returns the
            // same id, and by then m1 fills both places, so a new machine m3 is refused with 2/2
            // in error.
            string first = db.insertPlayerPC("m1", "pc1¤screen2", 1, company, ref error);
            Assert.NotEqual("0", first);
            Assert.Equal(first, db.insertPlayerPC("m1", "pc1", 1, company, ref error));
            error = null;
            Assert.Equal("0", db.insertPlayerPC("m3", "pc3", 1, company, ref error));
            Assert.Contains("too many devices! (2/2)", error);

            bool mustSetIP = false;
            // Given a MAC and an address, findAndroid sets mustSetIP; the second tablet fills both
            // android places.
            string android = db.findAndroid("tab1", "u1", "mac1", company, "10.0.0.5", ref mustSetIP, ref error);
            Assert.NotEqual("0", android);
            Assert.True(mustSetIP);
            Assert.NotEqual("0", db.findAndroid("tab2", "u2", "", company, "", ref mustSetIP, ref error));
            mustSetIP = false;
            error = null;
            // A known MAC with another uniqueID still returns the first tablet's id, with a
            // warning in error, while a third new tablet is refused.
            Assert.Equal(android, db.findAndroid("tab1", "other", "mac1", company, "", ref mustSetIP, ref error));
            Assert.Contains("not the same uniqueID", error);
            error = null;
            Assert.Equal("0", db.findAndroid("tab3", "u3", "", company, "", ref mustSetIP, ref error));
            Assert.Contains("too many android devices! (2/2)", error);
        }

        [Fact]
        public void EveryJobRefusesUntilTheOptionsAreLoaded()
        {
            string file = Path.Combine(StandIns.Folder, Guid.NewGuid().ToString("N") + ".sdf"), error = null;
            Directory.CreateDirectory(StandIns.Folder);
            // A CE file with no tables leaves ok at 0 and error naming Options; each call after
            // that answers with its refusal value.
            BraraLinEveryWhereDatabase db = new BraraLinEveryWhereDatabase(file, 1, "", ref error);
            Assert.Equal(0, db.ok);
            Assert.Contains("Options", error);
            Assert.Equal("0", db.Connect("secret", "acme", ref error));
            Assert.Equal("not ok", db.changeKey(1, "k", ref error));
            Assert.Equal("0", db.insertPlayerPC("m", "pc", 1, 1, ref error));
        }
    }
}
