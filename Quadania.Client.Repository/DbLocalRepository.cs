/*
 * Keeps the client's local state in an SQLite file beside the program: one status row for the
 * start, end and reporting of an application inventory, the inventory rows themselves, usage rows
 * per process, the client's last stored time and client usage sessions. Each method that touches
 * the database first calls GetConnectionString, which creates the file and its tables if the file
 * is missing. It then opens its own pooled connection and runs its statements in a transaction, so
 * nothing is held between calls. Date columns use Globals.EmptyDate to mean not set, and rows are
 * found as open, undeleted or unreported by comparing against it. InitDb uses the time last stored
 * by SetClientTime to close whatever the previous run left open, then opens a new client session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using Quadania.Client.Data;
using Quadania.Common;

namespace Quadania.Client.Repository
{
    /// <summary>
    /// Implementation for local repository
    /// Logic on database and sql is implemented here. No logic on data and no business rules.
    /// </summary>
    public class DbLocalRepository : ILocalDbRepository
    {
        /// <summary>
        /// Relative file name. GetConnectionString and RemoveLocalDatabase both join it to the
        /// application base directory, so the database sits beside the running program, not in the
        /// working directory.
        /// </summary>
        private const string DATABASENAME = @"local.db";

        /// <summary>
        /// Selects, updates, inserts and deletes each take their transaction level from one of
        /// these four fields. All four are Serializable, so read-only calls open the same kind of
        /// transaction as the writes.
        /// </summary>
        private readonly IsolationLevel _selectIsolationLevel = IsolationLevel.Serializable;
        private readonly IsolationLevel _updateIsolationLevel = IsolationLevel.Serializable;
        private readonly IsolationLevel _insertIsolationLevel = IsolationLevel.Serializable;
        private readonly IsolationLevel _deleteIsolationLevel = IsolationLevel.Serializable;

        /// <summary>
        /// Holds no state. Each method opens, uses and disposes its own connection, so an instance
        /// needs no setup call before use.
        /// </summary>
        public DbLocalRepository()
        {

        }

        /// <summary>
        /// Initializes the database by updating the client usage entries. Sets last shutdown time and inserts new client usage entry.
        /// Also sets any unfinished application usage entries to the last shutdown time.
        /// </summary>
        public void InitDb()
        {
            // Read first, before anything else in this method. It is the time the previous run
            // last stored through SetClientTime, and InitClientUsage uses it as that run's
            // shutdown time. GetClientTime falls back to the current time when the client row is
            // missing or NULL.
            DateTime currentTime = GetClientTime();
            InitClientUsage(currentTime);
            // Closes any usage row still open, with the same time. Example: SetClientTime last
            // stored 10:15:00 and the program then stopped at 10:17 without closing anything. On
            // the next start, both the old session and its open usage rows end at 10:15:00.
            SetAllApplicationUsageEnd(currentTime);
        }

        /// <summary>
        /// Sets the current time of client
        /// </summary>
        public void SetClientTime()
        {
            // Uses the current local time; the overload below truncates it to whole seconds before
            // storing it.
            SetClientTime(System.DateTime.Now);
        }

        /// <summary>
        /// Sets the time of client
        /// </summary>
        public void SetClientTime(System.DateTime datetime)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // No WHERE clause, so every row of client gets the value; CreateDatabase
                        // seeds exactly one. The more recently this ran before the process
                        // stopped, the closer InitDb's recorded end for that run is to the real
                        // one.
                        cmd.CommandText = @"UPDATE client SET currenttime = @now;";
                        cmd.Parameters.Add("@now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(datetime);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the last stored time value, used to see if time on client has changed
        /// </summary>
        private DateTime GetClientTime()
        {
            // Default returned when the client table has no row or currenttime is NULL.
            DateTime currentTime = DateTime.Now;
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT currenttime FROM client;";
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        // Loops over all rows, so if there were more than one, the last row read
                        // would win.
                        while (dr.Read())
                        {
                            if (!dr.IsDBNull(dr.GetOrdinal("currenttime")))
                                currentTime = Convert.ToDateTime(dr["currenttime"]);
                        }

                    }
                    tran.Commit();
                }

            }
            return currentTime;

        }

        /// <summary>
        /// Shuts down the client usage, ends the current  usage with a shutdown time
        /// </summary>
        public void SetClientUsageEnd()
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Closes only sessions still open, meaning ended equals Globals.EmptyDate,
                        // and sets their end to the current time truncated to seconds. Ended
                        // sessions keep their value; if nothing is open, no row changes.
                        cmd.CommandText = @"UPDATE client_usage SET ended = @Now WHERE ended = @MinDate";
                        cmd.Parameters.Add("@Now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Initializes the client usage by setting previous last ended time for the previous client usage. Insert a new record for
        /// the current client usage.
        /// </summary>
        /// <param name="lastShutdownTime">Current client time</param>
        /// <returns>Id for this clients inventory usage</returns>
        private int InitClientUsage(DateTime lastShutdownTime)
        {
            int id = 0;
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // First step: close any session still open from the previous run. Without
                        // it, such a session would stay open and would later be closed by
                        // SetClientUsageEnd together with the new one, getting the wrong end time.
                        cmd.CommandText = @"UPDATE client_usage SET ended = @shutdownTime WHERE ended = @MinDate";
                        cmd.Parameters.Add("@shutdownTime", DbType.DateTime).Value = lastShutdownTime;
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();

                        // Second step: the new session starts now and is marked open with
                        // Globals.EmptyDate. The command object is reused, so @shutdownTime stays
                        // bound but is not referenced, and @MinDate from the UPDATE is reused.
                        cmd.CommandText = @"INSERT INTO client_usage (started, ended) VALUES (@now, @MinDate)";
                        cmd.Parameters.Add("@now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.ExecuteNonQuery();

                        // last_insert_rowid() is tracked per connection, so it must run on this
                        // connection right after the INSERT. It returns the AUTOINCREMENT id of
                        // the new client_usage row; for example, after sessions 1 to 4 it returns
                        // 5. All three statements commit together or not at all.
                        cmd.CommandText = @"SELECT last_insert_rowid() AS newId";
                        id = Convert.ToInt32(cmd.ExecuteScalar());

                    }
                    tran.Commit();
                }
            }
            return id;
        }

        /// <summary>
        /// DateTime for last application inventory ended
        /// </summary>
        public DateTime GetLatestInventoryEnd()
        {
            // Returned unchanged when status has no row or the column is NULL, so callers get
            // Globals.EmptyDate rather than an exception. Only the first row is read;
            // CreateDatabase seeds exactly one.
            DateTime lastInventoryEnd = Globals.EmptyDate;
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT app_inventory_end FROM status";
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(dr.GetOrdinal("app_inventory_end")))
                                lastInventoryEnd = Convert.ToDateTime(dr["app_inventory_end"]);
                        }

                    }
                    tran.Commit();
                }

            }
            return lastInventoryEnd;
        }

        /// <summary>
        /// Sets the status to indicate that application inventory has started. Sets this status before any application inventory has been done
        /// </summary>
        public void SetApplicationInventoryStart()
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Starts a new inventory round in the status row: start becomes now, and
                        // end and reported go back to Globals.EmptyDate. From here on,
                        // HasApplicationInventoryEnded and ShouldApplicationInventoryBeReported
                        // return false until SetApplicationInventoryEnd runs.
                        cmd.CommandText = @"UPDATE status SET app_inventory_start = @Now, app_inventory_end = @MinDate, app_inventory_reported = @MinDate";
                        cmd.Parameters.Add("@Now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Gets an application information from the local database cache, using the application filename
        /// </summary>
        /// <param name="name">Application filename</param>
        /// <returns>An application information object</returns>
        public ApplicationInformation GetApplicationByName(string name)
        {
            // Stays null when no row matches. GetApplication behaves differently and returns an
            // empty object instead.
            ApplicationInformation app = null; 
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT Id, FullPath, Filename, Size, CompanyName, ProductName, FileDescription, FileVersion, Language, Added, Deleted, Reported, IsInventoried
                            FROM app_inventory WHERE Filename = @Filename";
                        // Matches on file name only. The same name stored at several paths gives
                        // several rows, and only the first row the reader returns is used.
                        cmd.Parameters.Add("@Filename", DbType.String).Value = name;
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            app = CreateApplicationFromDataReader(dr);
                        }

                    }
                    tran.Commit();
                }

            }
            return app;
        }

        /// <summary>
        /// Retrieves all application inventory entries from the local database cache
        /// </summary>
        /// <returns>All application information entries</returns>
        public List<ApplicationInformation> GetAllApplications()
        {
            // Holds every row, deleted and reported ones included. An empty table gives an empty
            // list, never null.
            List<ApplicationInformation> applications = new List<ApplicationInformation>();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT Id, FullPath, Filename, Size, CompanyName, ProductName, FileDescription, FileVersion, Language, Added, Deleted, Reported, IsInventoried
                            FROM app_inventory";
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            ApplicationInformation app = CreateApplicationFromDataReader(dr);
                            applications.Add(app);
                        }
                    }
                    tran.Commit();
                }

            }
            return applications;
        }

        /// <summary>
        /// Marks an application as deleted in the local database cache
        /// </summary>
        /// <param name="application">Application information that has been deleted</param>
        public void MarkApplicationAsDeleted(ApplicationInformation application)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Rows are picked by path and version, not by Id, so every row with that
                        // pair is marked. Reported goes back to Globals.EmptyDate, so
                        // GetRemovedApplications (Deleted set, Reported not) picks up the deletion
                        // even if the arrival was reported earlier.
                        cmd.CommandText = @"UPDATE app_inventory SET Deleted = @Now, Reported = @MinDate WHERE FullPath = @FullPath AND FileVersion = @FileVersion";
                        cmd.Parameters.Add("@FullPath", DbType.String).Value = application.FullPath;
                        cmd.Parameters.Add("@FileVersion", DbType.String).Value = application.FileVersion;
                        cmd.Parameters.Add("@Now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Saves a list of application informations in the local database cache
        /// </summary>
        /// <param name="applications">List of application informations</param>
        public void SaveApplications(List<ApplicationInformation> applications)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_insertIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // One command is prepared once and run again for each item with new
                        // values, all in one transaction. If any insert throws before Commit,
                        // disposing the transaction rolls back the whole list.
                        cmd.CommandText = @"INSERT INTO app_inventory
                            (Id, FullPath, Filename, Size, CompanyName, ProductName, FileDescription, FileVersion, Language, Added, Deleted, Reported, IsInventoried)
                           VALUES
                            (@Id, @FullPath, @Filename, @Size, @CompanyName, @ProductName, @FileDescription, @FileVersion, @Language, @Added, @Deleted, @Reported, @IsInventoried)";
                        // Id comes from the caller. The app_inventory table declares no key or
                        // unique constraint, so saving the same Id twice creates two rows.
                        cmd.Parameters.Add("@Id", DbType.Int32);
                        cmd.Parameters.Add("@FullPath", DbType.String);
                        cmd.Parameters.Add("@Filename", DbType.String);
                        cmd.Parameters.Add("@Size", DbType.Int32);
                        cmd.Parameters.Add("@CompanyName", DbType.String);
                        cmd.Parameters.Add("@ProductName", DbType.String);
                        cmd.Parameters.Add("@FileDescription", DbType.String);
                        cmd.Parameters.Add("@FileVersion", DbType.String);
                        cmd.Parameters.Add("@Language", DbType.String);
                        // These three values are set once, before the loop. Every row in one call
                        // gets the same Added time, and Deleted and Reported start at
                        // Globals.EmptyDate, which is what GetNewApplications filters on.
                        cmd.Parameters.Add("@Added", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.Parameters.Add("@Deleted", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.Parameters.Add("@Reported", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.Parameters.Add("@IsInventoried", DbType.Int32);

                        foreach (var app in applications)
                        {
                            cmd.Parameters["@Id"].Value = app.Id;
                            cmd.Parameters["@FullPath"].Value = app.FullPath;
                            cmd.Parameters["@Filename"].Value = app.Filename;
                            cmd.Parameters["@Size"].Value = app.Size;
                            cmd.Parameters["@CompanyName"].Value = app.CompanyName;
                            cmd.Parameters["@ProductName"].Value = app.ProductName;
                            cmd.Parameters["@FileDescription"].Value = app.FileDescription;
                            cmd.Parameters["@FileVersion"].Value = app.FileVersion;
                            cmd.Parameters["@Language"].Value = app.Language;
                            // A bool bound to an Int32 parameter. CreateApplicationFromDataReader
                            // turns the stored integer back into a bool.
                            cmd.Parameters["@IsInventoried"].Value = app.IsInventoried;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Updates/modifies a list of application informations in the local database cache
        /// </summary>
        /// <param name="applications">List of application informations</param>
        public void UpdateApplications(List<ApplicationInformation> applications)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_insertIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // A row is found by Id, FullPath and Filename together. An item whose
                        // triple matches no row changes nothing and raises no error, because the
                        // row count from ExecuteNonQuery is not checked.
                        cmd.CommandText = @"UPDATE app_inventory SET
                            Size = @Size,
                            CompanyName = @Companyname,
                            ProductName = @ProductName,
                            FileDescription = @FileDescription,
                            FileVersion = @FileVersion,
                            Language = @Language,
                            Added = @Added,
                            Deleted = @Deleted,
                            Reported = @Reported,
                            IsInventoried = @IsInventoried
                           WHERE
                            Id = @Id AND FullPath = @FullPath AND Filename = @Filename";
                        cmd.Parameters.Add("@Id", DbType.Int32);
                        cmd.Parameters.Add("@FullPath", DbType.String);
                        cmd.Parameters.Add("@Filename", DbType.String);
                        cmd.Parameters.Add("@Size", DbType.Int32);
                        cmd.Parameters.Add("@Companyname", DbType.String);
                        cmd.Parameters.Add("@ProductName", DbType.String);
                        cmd.Parameters.Add("@FileDescription", DbType.String);
                        cmd.Parameters.Add("@FileVersion", DbType.String);
                        cmd.Parameters.Add("@Language", DbType.String);
                        // Set once and not taken from the items. Every updated row gets Added =
                        // now, and Deleted and Reported reset to Globals.EmptyDate, whatever the
                        // objects hold. An updated row therefore matches GetNewApplications'
                        // filter again.
                        cmd.Parameters.Add("@Added", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.Parameters.Add("@Deleted", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.Parameters.Add("@Reported", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.Parameters.Add("@IsInventoried", DbType.Int32);

                        foreach (var app in applications)
                        {
                            cmd.Parameters["@Id"].Value = app.Id;
                            cmd.Parameters["@FullPath"].Value = app.FullPath;
                            cmd.Parameters["@Filename"].Value = app.Filename;
                            cmd.Parameters["@Size"].Value = app.Size;
                            cmd.Parameters["@Companyname"].Value = app.CompanyName;
                            cmd.Parameters["@ProductName"].Value = app.ProductName;
                            cmd.Parameters["@FileDescription"].Value = app.FileDescription;
                            cmd.Parameters["@FileVersion"].Value = app.FileVersion;
                            cmd.Parameters["@Language"].Value = app.Language;
                            cmd.Parameters["@IsInventoried"].Value = app.IsInventoried;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Sets the application information date to indicate that the inventory has ended
        /// </summary>
        public void SetApplicationInventoryEnd()
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Only the end is set. Start and reported keep what
                        // SetApplicationInventoryStart wrote, so the status row now reads start
                        // set, end set and reported empty, which is the state
                        // ShouldApplicationInventoryBeReported checks for.
                        cmd.CommandText = @"UPDATE status SET app_inventory_end = @Now";
                        cmd.Parameters.Add("@Now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Checks if the application inventory has ended
        /// </summary>
        /// <returns>True if ended, false otherwise</returns>
        public bool HasApplicationInventoryEnded()
        {
            bool ended = false;
            DateTime applicationInventoryEnd = Globals.EmptyDate;
            DateTime emptyDate = Globals.EmptyDate;

            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT app_inventory_end FROM status";
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(dr.GetOrdinal("app_inventory_end")))
                                applicationInventoryEnd = Convert.ToDateTime(dr["app_inventory_end"]);
                        }
                    }
                    tran.Commit();
                }
            }

            // Compared as parsed DateTime values, so any end later than Globals.EmptyDate counts
            // as ended. An empty status table or a NULL value keeps the default and gives false.
            if (applicationInventoryEnd > emptyDate)
            {
                ended = true;
            }

            return ended;
        }

        /// <summary>
        /// Checks if the application inventory has been reported
        /// </summary>
        /// <returns>True if has been reported, false otherwise</returns>
        public bool IsApplicationInventoryReported()
        {
            bool reported = false;
            DateTime applicationInventoryReported = Globals.EmptyDate;
            DateTime emptyDate = Globals.EmptyDate;

            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT app_inventory_reported FROM status";
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(dr.GetOrdinal("app_inventory_reported")))
                                applicationInventoryReported = Convert.ToDateTime(dr["app_inventory_reported"]);
                        }
                    }
                    tran.Commit();
                }
            }

            // Same rule as HasApplicationInventoryEnded, applied to app_inventory_reported.
            if (applicationInventoryReported > emptyDate)
            {
                reported = true;
            }

            return reported;
        }

        /// <summary>
        /// Checks if the application inventory is done and should be reported
        /// </summary>
        /// <returns>True if ready to be reported, false otherwise</returns>
        public bool ShouldApplicationInventoryBeReported()
        {
            bool shouldBeReported = false;
            DateTime applicationInventoryStart = Globals.EmptyDate;
            DateTime applicationInventoryEnd = Globals.EmptyDate;
            DateTime applicationInventoryReported = Globals.EmptyDate;
            DateTime emptyDate = Globals.EmptyDate;

            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT app_inventory_start, app_inventory_end, app_inventory_reported  FROM status";
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(dr.GetOrdinal("app_inventory_start")))
                                applicationInventoryStart = Convert.ToDateTime(dr["app_inventory_start"]);
                            if (!dr.IsDBNull(dr.GetOrdinal("app_inventory_end")))
                                applicationInventoryEnd = Convert.ToDateTime(dr["app_inventory_end"]);
                            if (!dr.IsDBNull(dr.GetOrdinal("app_inventory_reported")))
                                applicationInventoryReported = Convert.ToDateTime(dr["app_inventory_reported"]);

                        }
                    }
                    tran.Commit();
                }
            }

            // True only when a round has started and ended but has not been reported. Example:
            // start 09:00:00, end 09:05:00 and reported at Globals.EmptyDate gives true. Once
            // SetApplicationInventoryReported sets reported, it gives false until
            // SetApplicationInventoryStart resets the row.
            if (applicationInventoryStart != emptyDate && applicationInventoryEnd != emptyDate && applicationInventoryReported == emptyDate)
            {
                shouldBeReported = true;
            }

            return shouldBeReported;
        }

        /// <summary>
        /// Returns all new applications not previously reported detected during the latest inventory. Only returns any files which are not marked as deleted
        /// or reported. If more than one file has been updated for an application, only the file with the lowest full path is returned.
        /// </summary>
        /// <returns>List of application information entries for new applications during the latest inventory</returns>
        public List<ApplicationInformation> GetNewApplications()
        {
            // Passes onlyUsed = false, so applications with no usage rows are included.
            return GetNewApplications(false);
        }

        /// <summary>
        /// Returns all new applications not previously reported detected during the latest inventory. This method can be used
        /// to only return all new applications that has been used if onlyUsed parameter is set to true, otherwise all applications will be returned.
        /// </summary>
        /// <param name="onlyUsed">If set to true only used applications are returned</param>
        public List<ApplicationInformation> GetNewApplications(bool onlyUsed)
        {
            List<ApplicationInformation> applications = new List<ApplicationInformation>();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Both queries apply the same Deleted, Reported and smallest-path filter;
                        // the only difference is the join on app_usage.
                        if (onlyUsed)
                        {
                            // With onlyUsed, the JOIN keeps only apps that have at least one
                            // app_usage row with the same Id; DISTINCT returns each once however
                            // many usage rows it has.
                            cmd.CommandText = @"SELECT DISTINCT a1.Id, a1.FullPath, a1.Filename, a1.Size, a1.CompanyName, a1.ProductName, a1.FileDescription, a1.FileVersion, a1.Language, a1.Added, a1.Deleted, a1.Reported, a1.IsInventoried from app_inventory a1
                                JOIN app_usage au ON a1.Id = au.Id
                                where a1.Deleted = @MinDate AND a1.Reported = @MinDate
                                AND a1.FullPath = (select min(a2.fullpath) from app_inventory a2 where a1.Id = a2.Id )";
                        }
                        else
                        {
                            // The correlated subquery keeps, for each Id, only the row whose
                            // FullPath is the smallest text among all rows with that Id. Example:
                            // Id 7 stored as a/x.exe and b/x.exe returns only a/x.exe. The minimum
                            // is taken before the Deleted and Reported filter, so if that row is
                            // deleted or reported, no row for Id 7 is returned.
                            cmd.CommandText = @"SELECT a1.Id, a1.FullPath, a1.Filename, a1.Size, a1.CompanyName, a1.ProductName, a1.FileDescription, a1.FileVersion, a1.Language, a1.Added, a1.Deleted, a1.Reported, a1.IsInventoried from app_inventory a1
                                where a1.Deleted = @MinDate AND a1.Reported = @MinDate
                                AND a1.FullPath = (select min(a2.fullpath) from app_inventory a2 where a1.Id = a2.Id )";
                        }
                        // Bound after the text is chosen because both queries use the same
                        // @MinDate parameter.
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            ApplicationInformation app = CreateApplicationFromDataReader(dr);
                            applications.Add(app);
                        }
                    }
                    tran.Commit();
                }
            }
            return applications;
        }

        /// <summary>
        /// Marks the input application informations as reported to their Reported DateTime property
        /// </summary>
        /// <param name="applications">List of application informations</param>
        public void MarkApplicationsAsReported(List<ApplicationInformation> applications)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Marks by Id only, so every inventory row with that Id, at any path, gets
                        // Reported, not just the row GetNewApplications returned. All items in one
                        // call share one timestamp. GetApplicationUsage then includes usage for
                        // these Ids.
                        cmd.CommandText = @"UPDATE app_inventory SET Reported = @Now
                            WHERE Id = @Id ";
                        cmd.Parameters.Add("@Id", DbType.Int32);
                        cmd.Parameters.Add("@Now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);

                        foreach (ApplicationInformation app in applications)
                        {
                            cmd.Parameters["@Id"].Value = app.Id;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Returns all applications marked as removed/deleted but not reported
        /// </summary>
        public List<ApplicationInformation> GetRemovedApplications()
        {
            List<ApplicationInformation> applications = new List<ApplicationInformation>();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Deleted set but Reported still at Globals.EmptyDate: deletions flagged
                        // by MarkApplicationAsDeleted since they were last reported. The columns
                        // are TEXT, so > compares the stored text, which follows time order only
                        // while every value is written in the same format.
                        cmd.CommandText = @"SELECT Id, FullPath, Filename, Size, CompanyName, ProductName, FileDescription, FileVersion, Language, Added, Deleted, Reported, IsInventoried
                            FROM app_inventory WHERE Deleted > @MinDate AND Reported = @MinDate";
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            ApplicationInformation app = CreateApplicationFromDataReader(dr);
                            applications.Add(app);
                        }
                    }
                    tran.Commit();
                }
            }
            return applications;
        }

        /// <summary>
        /// Delete all application inventory entries marked as both removed/deleted and reported
        /// </summary>
        public void DeleteRemovedApplications()
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_deleteIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Removes rows only once both Deleted and Reported are set, that is, after
                        // MarkApplicationsAsReported has covered a deletion. Deleted rows still
                        // waiting to be reported stay.
                        cmd.CommandText = @"DELETE FROM app_inventory WHERE Deleted > @MinDate AND Reported > @MinDate";
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }

        }

        /// <summary>
        /// Sets the application information date to indicate that the inventory its results has been reported
        /// </summary>
        public void SetApplicationInventoryReported()
        {
            // Uses the current local time; the overload below truncates it to whole seconds.
            SetApplicationInventoryReported(System.DateTime.Now);
        }

        /// <summary>
        /// Sets the application information date to indicate that the inventory its results has been reported
        /// </summary>
        /// <param name="dateTime">Reported time</param>
        public void SetApplicationInventoryReported(DateTime dateTime)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Writes the status row with no WHERE clause. Afterwards
                        // IsApplicationInventoryReported is true and
                        // ShouldApplicationInventoryBeReported is false, until
                        // SetApplicationInventoryStart clears the value.
                        cmd.CommandText = @"UPDATE status SET app_inventory_reported = @Now";
                        cmd.Parameters.Add("@Now", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(dateTime);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Gets an application by its id from the local databse cache
        /// </summary>
        /// <param name="id">Id</param>
        public ApplicationInformation GetApplication(int id)
        {
            // Returned as is when no row has that Id, so callers get an object with default values
            // rather than null. GetApplicationByName returns null in that case instead.
            var app = new ApplicationInformation();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT Id, FullPath, Filename, Size, CompanyName, ProductName, FileDescription, FileVersion, Language, Added, Deleted, Reported, IsInventoried from app_inventory
                            where Id = @id";
                        cmd.Parameters.Add("@id", DbType.Int32).Value = id;
                        SQLiteDataReader dr = cmd.ExecuteReader();

                        // With several rows for the Id, each one overwrites the previous, so the
                        // last row read is returned.
                        while (dr.Read())
                        {
                            app = CreateApplicationFromDataReader(dr);
                        }
                    }
                    tran.Commit();
                }
            }
            return app;
        }

        /// <summary>
        /// Sets the application usage ending DateTime using the input endTime
        /// </summary>
        /// <param name="endTime">DateTime to set the application usage ending time value to</param>
        public void SetAllApplicationUsageEnd(DateTime endTime)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Closes every usage row still open, across all processes, with one shared
                        // end time truncated to seconds. InitDb passes the previous run's last
                        // stored client time.
                        cmd.CommandText = @"UPDATE app_usage SET ended = @EndTime WHERE ended = @MinDate";
                        cmd.Parameters.Add("@EndTime", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(endTime);
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Sets a starting usage event for an application. Stores start time and end time. 
        /// </summary>
        /// <param name="au">Application usage information</param>
        public void SetApplicationUsageStart(ApplicationUsage au)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_insertIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // au.Ended is stored as given. SetApplicationUsageEnd and
                        // SetAllApplicationUsageEnd find open rows by ended = Globals.EmptyDate,
                        // so a row is closed later only if it starts with that value. The usage
                        // queries join on Id, so a row appears in them only when its Id matches an
                        // app_inventory Id.
                        cmd.CommandText = @"INSERT INTO app_usage (id, filename, fullpath, user, pid, started, ended)
                              VALUES (@id, @filename, @fullpath, @user, @pid, @started, @ended)";
                        cmd.Parameters.Add("@id", DbType.Int32).Value = au.Id;
                        cmd.Parameters.Add("@filename", DbType.String).Value = au.Filename;
                        cmd.Parameters.Add("@fullpath", DbType.String).Value = au.FullPath;
                        cmd.Parameters.Add("@user", DbType.String).Value = au.Username;
                        cmd.Parameters.Add("@pid", DbType.Int32).Value = au.Pid;
                        cmd.Parameters.Add("@started", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(au.Started);
                        cmd.Parameters.Add("@ended", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(au.Ended);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Sets the application usage ending DateTime to the current time for the specified process id
        /// </summary>
        /// <param name="pid">Application usage process id</param>
        public void SetApplicationUsageEnd(int pid)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_updateIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Matches the open usage row of that pid. Rows that already ended, of an
                        // earlier process with the same pid, keep their end time.
                        cmd.CommandText = @"UPDATE app_usage SET ended = @currtime WHERE pid = @pid AND ended = @MinDate";
                        cmd.Parameters.Add("@pid", DbType.Int32).Value = pid;
                        // The end time is taken here and truncated to seconds, not passed in. If
                        // no open row has this pid, nothing changes.
                        cmd.Parameters.Add("@currtime", DbType.DateTime).Value = GetDateTimeWithoutMillisecond(DateTime.Now);
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }

        }

        /// <summary>
        /// Returns all client usage entries, sorted ascending by id and the started DateTime
        /// </summary>
        public List<ClientUsage> GetClientUsage()
        {
            List<ClientUsage> entries = new List<ClientUsage>();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // id is AUTOINCREMENT and grows with each InitClientUsage, so ordering by
                        // id already gives start order. Since id is unique, started never decides
                        // the order.
                        cmd.CommandText = @"SELECT id, started, ended
                                        FROM client_usage
                                        ORDER BY id, started ASC
                                        ";
                        ClientUsage ce = null;
                        SQLiteDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            // NULL columns leave the ClientUsage defaults in place.
                            ce = new ClientUsage();
                            if (!dr.IsDBNull(dr.GetOrdinal("id")))
                                ce.Id = Convert.ToInt32(dr["id"]);
                            if (!dr.IsDBNull(dr.GetOrdinal("started")))
                                ce.Started = Convert.ToDateTime(dr["started"]);
                            if (!dr.IsDBNull(dr.GetOrdinal("ended")))
                                ce.Ended = Convert.ToDateTime(dr["ended"]);
                            entries.Add(ce);
                        }
                    }
                    tran.Commit();
                }
            }
            return entries;
        }

        /// <summary>
        /// Cleanup the client usage table for ended entries
        /// </summary>
        public void DeleteEndedClientUsages()
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_deleteIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Keeps only sessions still open, such as the one InitClientUsage created
                        // for this run. After this call, GetClientUsage returns only open
                        // sessions.
                        cmd.CommandText = @"DELETE FROM client_usage WHERE ended > @MinDate";
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                cnn.Close();
            }

        }

        /// <summary>
        /// Retrieves all ended application usage entries for applications that have been reported, sorted by filename and started DateTime
        /// </summary>
        /// <returns>List of application usage information</returns>
        public List<ApplicationUsage> GetApplicationUsage()
        {
            List<ApplicationUsage> entries = new List<ApplicationUsage>();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {

                        // Returns only finished usage for apps whose inventory row has been
                        // reported. Usage of unreported apps stays in the table until the app
                        // itself is reported. DISTINCT returns each usage once when several
                        // inventory rows (the same file at other paths) share its Id.
                        cmd.CommandText = @"SELECT DISTINCT au.id, au.filename, au.fullpath, au.user, au.pid, au.started, au.ended
                            FROM app_usage au
                            JOIN app_inventory ai ON au.Id = ai.Id
                            WHERE au.ended > @MinDate AND ai.Reported > @MinDate
                            ORDER BY au.filename, au.started ASC
                            ";
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        SQLiteDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            // Each column is copied only when it is not NULL; otherwise the
                            // ApplicationUsage default stays. Text columns are cast directly to
                            // string, so a non-text value stored in them makes the cast throw.
                            ApplicationUsage ae = new ApplicationUsage();
                            if (!dr.IsDBNull(dr.GetOrdinal("id")))
                                ae.Id = Convert.ToInt32(dr["id"]);
                            if (!dr.IsDBNull(dr.GetOrdinal("filename")))
                                ae.Filename = (string)dr["filename"];
                            if (!dr.IsDBNull(dr.GetOrdinal("fullpath")))
                                ae.FullPath = (string)dr["fullpath"];
                            if (!dr.IsDBNull(dr.GetOrdinal("user")))
                                ae.Username = (string)dr["user"];
                            if (!dr.IsDBNull(dr.GetOrdinal("pid")))
                                ae.Pid = Convert.ToInt32(dr["pid"]);
                            if (!dr.IsDBNull(dr.GetOrdinal("started")))
                                ae.Started = Convert.ToDateTime(dr["started"]);
                            if (!dr.IsDBNull(dr.GetOrdinal("ended")))
                                ae.Ended = Convert.ToDateTime(dr["ended"]);
                            entries.Add(ae);
                        }
                    }
                    tran.Commit();
                }
            }
            return entries;
        }

        /// <summary>
        /// Deletes application usage entries for a specific id and pid
        /// </summary>
        /// <param name="usageList">List of application usage </param>
        public void DeleteApplicationUsage(List<ApplicationUsage> usageList)
        {
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_deleteIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Deletes every row with this pid and Id pair, whatever its start or end,
                        // including a row of the same pair that is still open. The parameter
                        // objects are kept in locals and only their values change per item. One
                        // transaction covers the whole list.
                        cmd.CommandText = @"DELETE FROM app_usage WHERE pid = @pid AND id = @id";
                        SQLiteParameter pidParam = cmd.Parameters.Add("@pid", DbType.Int32);
                        SQLiteParameter idParam = cmd.Parameters.Add("@id", DbType.Int32);

                        foreach (ApplicationUsage au in usageList)
                        {
                            pidParam.Value = au.Pid;
                            idParam.Value = au.Id;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Selects all used application information entries with ended usage that have not been reported
        /// </summary>
        /// <returns>List of application information entries</returns>
        public List<ApplicationInformation> GetUsedApplicationsNotReported()
        {
            List<ApplicationInformation> applications = new List<ApplicationInformation>();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Joins each ended usage row to inventory rows with the same Id whose
                        // Reported is still Globals.EmptyDate. The GROUP BY collapses many usage
                        // rows of one application into one result. Columns outside the GROUP BY,
                        // such as FullPath, Deleted and IsInventoried, come from a row of the
                        // group that SQLite picks.
                        cmd.CommandText = @"SELECT ai.Id, ai.FullPath, ai.Filename, ai.Size, ai.CompanyName, ai.ProductName, ai.FileDescription, ai.FileVersion, ai.Language, ai.Added, ai.Deleted, ai.Reported, ai.IsInventoried FROM app_usage au
                                        JOIN app_inventory ai
                                        ON au.id = ai.Id
                                        WHERE au.Ended <> @MinDate AND ai.Reported = @MinDate
                                        GROUP BY ai.id, ai.filename, ai.Size, ai.CompanyName, ai.ProductName, ai.FileDescription, ai.FileVersion, ai.Language";
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        SQLiteDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            ApplicationInformation app = CreateApplicationFromDataReader(dr);
                            applications.Add(app);
                        }
                    }
                    tran.Commit();
                }
            }
            return applications;
        }

        /// <summary>
        /// Selects all used application information entries
        /// </summary>
        /// <returns>List of application information entries</returns>
        public List<ApplicationInformation> GetUsedApplicationInformation()
        {
            List<ApplicationInformation> applications = new List<ApplicationInformation>();
            using (var cnn = new SQLiteConnection(GetConnectionString()))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction(_selectIsolationLevel))
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // Same join and grouping as GetUsedApplicationsNotReported but with no
                        // date filter. Each inventory entry with at least one usage row, open or
                        // ended, reported or not, comes back once per group.
                        cmd.CommandText = @"SELECT ai.Id, ai.FullPath, ai.Filename, ai.Size, ai.CompanyName, ai.ProductName, ai.FileDescription, ai.FileVersion, ai.Language, ai.Added, ai.Deleted, ai.Reported, ai.IsInventoried FROM app_usage au
                                        JOIN app_inventory ai
                                        ON au.id = ai.Id
                                        GROUP BY ai.id, ai.filename, ai.Size, ai.CompanyName, ai.ProductName, ai.FileDescription, ai.FileVersion, ai.Language";
                        SQLiteDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            ApplicationInformation app = CreateApplicationFromDataReader(dr);
                            applications.Add(app);
                        }
                    }
                    tran.Commit();
                }
            }
            return applications;
        }

        /// <summary>
        /// Removes the local database
        /// </summary>
        public void RemoveLocalDatabase()
        {
            string dbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DATABASENAME);
            // Pooled connections keep the file open: Windows would refuse the delete, elsewhere they keep the old tables.
            SQLiteConnection.ClearAllPools();
            // An absent file, or one that cannot be deleted, raises nothing; in the second case
            // the old data stays. Once the file is gone, the next database call recreates empty
            // tables through GetConnectionString.
            if (File.Exists(dbFile))
            {
                try
                {
                    File.Delete(dbFile);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds a connection string and returns it
        /// </summary>
        private static string GetConnectionString()
        {
            // Runs on every database call: it rebuilds the string and checks for the file each
            // time, so a file removed while the program runs is recreated with empty tables on the
            // next call.
            string dbFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DATABASENAME);
            // Pooling lets the open-and-dispose pattern of every method reuse connections. Those
            // pooled connections are also why RemoveLocalDatabase clears the pools before deleting
            // the file.
            SQLiteConnectionStringBuilder scsb = new SQLiteConnectionStringBuilder
            {
                DataSource = dbFile,
                DefaultTimeout = 100,
                Pooling = true,
                CacheSize = 4000
            };

            // Only existence is checked, not the schema, so an existing file with other or missing
            // tables is used as is. Opening a connection to a missing file makes SQLite create it,
            // and CreateDatabase then adds the tables.
            if (!File.Exists(dbFile))
            {
                CreateDatabase(scsb.ToString());
            }

            return scsb.ToString();
        }

        /// <summary>
        /// Creates the database tables
        /// </summary>
        private static void CreateDatabase(string connectionString)
        {
            using (var cnn = new SQLiteConnection(connectionString))
            {
                cnn.Open();
                using (SQLiteTransaction tran = cnn.BeginTransaction())
                {
                    using (SQLiteCommand cmd = cnn.CreateCommand())
                    {
                        // All statements run in one ExecuteNonQuery call and share the same
                        // parameters, inside one transaction. Status is seeded with one row whose
                        // three times are Globals.EmptyDate, so a new database reads as no
                        // inventory started. Client gets one row whose currenttime is the creation
                        // time. Dates are stored in TEXT columns.
                        cmd.CommandText = @"

CREATE TABLE status (
app_inventory_start TEXT,
app_inventory_end TEXT,
app_inventory_reported TEXT
);
INSERT INTO status VALUES (@MinDate, @MinDate, @MinDate);

CREATE TABLE app_inventory (
Id INTEGER,
FullPath TEXT,
Filename TEXT,
Size INTEGER,
CompanyName TEXT,
ProductName TEXT,
FileDescription TEXT,
FileVersion TEXT,
Language TEXT,
Added TEXT,
Deleted TEXT,
Reported TEXT,
IsInventoried INTEGER
);

CREATE TABLE app_usage (
Id INTEGER,
Filename TEXT,
FullPath TEXT,
user TEXT,
pid INTEGER,
started TEXT,
ended TEXT
);

CREATE TABLE client (clientId TEXT NOT NULL, currenttime TEXT);

INSERT INTO client VALUES (@ClientId, @Now);

CREATE TABLE client_usage (
id INTEGER PRIMARY KEY AUTOINCREMENT,
started TEXT,
ended TEXT
);

";
                        cmd.Parameters.Add("@MinDate", DbType.DateTime).Value = Globals.EmptyDate;
                        cmd.Parameters.Add("@ClientId", DbType.String).Value = "not used";
                        cmd.Parameters.Add("@Now", DbType.DateTime).Value = DateTime.Now;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Copies all application inventory entry values from input SQLiteDataReader to an ApplicationInformation object
        /// </summary>
        private ApplicationInformation CreateApplicationFromDataReader(SQLiteDataReader dr)
        {
            // Columns are read by name, so any query passed in must select all thirteen inventory
            // columns under these names, or GetOrdinal fails. A NULL column leaves the
            // ApplicationInformation default.
            ApplicationInformation app = new ApplicationInformation();
            if (!dr.IsDBNull(dr.GetOrdinal("Id")))
                app.Id = Convert.ToInt32(dr["Id"]);
            if (!dr.IsDBNull(dr.GetOrdinal("FullPath")))
                app.FullPath = (string)dr["FullPath"];
            if (!dr.IsDBNull(dr.GetOrdinal("Filename")))
                app.Filename = (string)dr["Filename"];
            if (!dr.IsDBNull(dr.GetOrdinal("Size")))
                app.Size = Convert.ToInt32(dr["Size"]);
            if (!dr.IsDBNull(dr.GetOrdinal("CompanyName")))
                app.CompanyName = (string)dr["CompanyName"];
            if (!dr.IsDBNull(dr.GetOrdinal("ProductName")))
                app.ProductName = (string)dr["ProductName"];
            if (!dr.IsDBNull(dr.GetOrdinal("FileDescription")))
                app.FileDescription = (string)dr["FileDescription"];
            if (!dr.IsDBNull(dr.GetOrdinal("FileVersion")))
                app.FileVersion = (string)dr["FileVersion"];
            if (!dr.IsDBNull(dr.GetOrdinal("Language")))
                app.Language = (string)dr["Language"];
            if (!dr.IsDBNull(dr.GetOrdinal("Added")))
                app.Added = Convert.ToDateTime(dr["Added"]);
            if (!dr.IsDBNull(dr.GetOrdinal("Deleted")))
                app.Deleted = Convert.ToDateTime(dr["Deleted"]);
            if (!dr.IsDBNull(dr.GetOrdinal("Reported")))
                app.Reported = Convert.ToDateTime(dr["Reported"]);
            // SQLite returns the stored integer; Convert.ToBoolean gives true for any non-zero
            // value and false for 0.
            if (!dr.IsDBNull(dr.GetOrdinal("IsInventoried")))
                app.IsInventoried = Convert.ToBoolean(dr["IsInventoried"]);
            return app;
        }

        /// <summary>
        /// Removes any milliseconds from input DateTime, needed to not toss out 000 as millisecond value when converted to strings
        /// </summary>
        /// <param name="datetime">DateTime to remove millisecond from</param>
        /// <returns>DateTime without millisecond values</returns>
        private DateTime GetDateTimeWithoutMillisecond(DateTime datetime)
        {
            // Formatting to whole seconds and parsing back drops the fraction: 12:30:45.678
            // becomes 12:30:45 on the same day. The result has Kind Unspecified because the text
            // carries no time zone. Values written this way compare equal in the TEXT columns.
            return DateTime.Parse(datetime.ToString("yyyy-MM-dd HH:mm:ss"));
        }

    }
}
