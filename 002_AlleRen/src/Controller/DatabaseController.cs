/*
 * Keeps a local SQLite file of devices, measured values, RF values and named Modbus text entries,
 * and serves reads and writes for them. Measured values are not written by the caller:
 * SaveDeviceValues and SaveRFDeviceValues only enqueue rows, and two writer threads started by
 * ControlLoop drain the queues in batched transactions. Every database operation takes _dbLock and
 * opens its own short-lived connection, so the writer threads, the periodic cleanup and the public
 * calls never use the database at the same time. OnBeforeStart must run first, as it builds the
 * connection string, creates or migrates the schema and creates the queues.
 */
using AlleRen.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AlleRen.Model.WebService;
using Microsoft.Data.Sqlite;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring;

namespace AlleRen.Controller
{
    public class DatabaseController : Base.BaseController
    {
        /// <summary>
        /// Serializes all database access in this class. It is held for a whole operation or batch,
        /// including connection open and commit, so a large write batch delays public reads until
        /// it finishes.
        /// </summary>
        private readonly object _dbLock;

        /// <summary>
        /// Unbounded queue of pending [Values] rows, filled by SaveDeviceValues and drained only by
        /// WriteLoop; null until OnBeforeStart runs.
        /// </summary>
        private BlockingCollection<AlleRen.Model.Database.Value> _writeQueue;
        /// <summary>
        /// Unbounded queue of pending [RFValues] rows, filled by SaveRFDeviceValues and drained
        /// only by WriteRFLoop; null until OnBeforeStart runs.
        /// </summary>
        private BlockingCollection<AlleRen.Model.Database.RFValue> _writeRFQueue;
        

        /// <summary>
        /// Set once in InitCreateDatabase; OpenDb uses it for every connection.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// File name of the database, resolved next to AppContext.BaseDirectory.
        /// </summary>
        public static readonly string DBFILENAME = "alleren.db";
        /// <summary>
        /// Retention window: CleanDb deletes rows older than now minus seven days from both value
        /// tables.
        /// </summary>
        public static readonly TimeSpan KEEPTIME = TimeSpan.FromDays(7);

        /// <summary>
        /// Category passed to CLog for this controller's log lines.
        /// </summary>
        protected override string LOG_CAT { get { return "Database"; } }


        public DatabaseController()
        {
            this._dbLock = new object();
        }

        /// <summary>
        /// Prepares the database before any loop runs. The queues are created here, so enqueue
        /// calls made before this point would hit null fields.
        /// </summary>
        protected override void OnBeforeStart()
        {
            this.InitCreateDatabase();
            this._writeQueue = new BlockingCollection<Model.Database.Value>();
            this._writeRFQueue = new BlockingCollection<Model.Database.RFValue>();
            
        }

        protected override void OnAfterStop()
        {
            
        }

        /// <summary>
        /// Starts the two writer threads, runs cleanup on the calling thread until AbortEvent is
        /// signalled, then drains both queues before returning.
        /// </summary>
        protected override void ControlLoop()
        {
            Thread writeThread = new Thread(WriteLoop);
            Thread writeRFThread = new Thread(WriteRFLoop);
            writeThread.Start();
            writeRFThread.Start();

            // Starting seven hours in the past makes the first cleanup happen about one hour after
            // start: the first check sees 7 h and skips, the wait times out after 1 h, and the
            // second check sees 8 h. After that cleanup runs on the first hourly check at least 8
            // h after the previous one, so roughly every 8 to 9 hours.
            DateTime lastClean = DateTime.UtcNow.AddHours(-7);

            do
            {
                if ((DateTime.UtcNow - lastClean).TotalHours >= 8)
                {
                    this.CleanDb();
                    CleanDebugOut();
                    lastClean = DateTime.UtcNow;
                }
            } while (!AbortEvent.Wait(TimeSpan.FromHours(1)));

            // CompleteAdding lets each GetConsumingEnumerable end once its queue is empty, so rows
            // already queued are still written before the Join calls return. Enqueuing after this
            // point throws.
            this._writeQueue.CompleteAdding();
            this._writeRFQueue.CompleteAdding();
            writeThread.Join();
            writeRFThread.Join();
        }

        /// <summary>
        /// Consumer for _writeQueue: blocks for the first row, then gathers more into one batch so
        /// that many rows share one transaction.
        /// </summary>
        private void WriteLoop()
        {
            foreach (Model.Database.Value val in this._writeQueue.GetConsumingEnumerable())
            {                
                List<Model.Database.Value> queueValues = new List<Model.Database.Value>() { val };

                AlleRen.Model.Database.Value nextVal = null;
                // A batch ends at 1000 rows or when no row arrives within 1000 ms. Example: 2500
                // rows already queued are written as 1000, 1000 and 500. A steady trickle of one
                // row every 500 ms keeps the batch open until it reaches 1000.
                while (queueValues.Count < 1000 && this._writeQueue.TryTake(out nextVal, 1000))
                {
                    queueValues.Add(nextVal);
                }
                    

                // The lock is taken only after the batch is gathered, so waiting for more rows
                // never blocks other database users.
                lock (this._dbLock)
                {
                    
                    using (SqliteConnection con = this.OpenDb())
                    {
                        // One transaction per batch; if any insert throws, the transaction is
                        // disposed without Commit and none of the batch's rows are kept.
                        using (var tran = con.BeginTransaction())
                        using (SqliteCommand cmd = con.CreateCommand())
                        {                       
                            foreach (Model.Database.Value qVal in queueValues)
                            {
                                cmd.CommandText = "INSERT INTO [Values] (DeviceSQLID, Timestamp, ProbeIdx, ValueType, Val, ValueIdx) VALUES (@devsqlid, @ts, @probeidx, @valuetype, @value, @valueidx)";

                                // Parameters are cleared for each row because the same command
                                // object is reused for the whole batch.
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@devsqlid", qVal.DeviceSQLID);
                                // Timestamp is bound with SqliteType.Real, so it is stored as a
                                // number. CleanDb, SaveRemoteLogValues and the range reads bind
                                // their bounds the same way, which keeps comparisons against
                                // stored timestamps numeric; a change here must be made
                                // everywhere.
                                cmd.Parameters.Add("@ts", SqliteType.Real).Value = qVal.Timestamp;
                                cmd.Parameters.AddWithValue("@probeidx", qVal.ProbeIdx);
                                cmd.Parameters.AddWithValue("@valuetype", qVal.ValueType);
                                // When Val.nDef() is true the column is written as NULL;
                                // ReaderToValue turns NULL back into float.NaN.
                                cmd.Parameters.AddWithValue("@value", qVal.Val.nDef() ? DBNull.Value : (object)qVal.Val);
                                cmd.Parameters.AddWithValue("@valueidx", qVal.ValueIdx);

                                cmd.ExecuteNonQuery();
                            }
                            tran.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same batching as WriteLoop, for [RFValues], but it waits up to 2000 ms for each further
        /// row.
        /// </summary>
        private void WriteRFLoop()
        {
            foreach (Model.Database.RFValue val in this._writeRFQueue.GetConsumingEnumerable())
            {
                List<Model.Database.RFValue> queueValues = new List<Model.Database.RFValue>() { val };

                AlleRen.Model.Database.RFValue nextVal = null;
                // Example: with RF rows arriving every 1.5 s, this batch keeps growing toward
                // 1000, whereas a 1000 ms wait would commit each row on its own.
                while (queueValues.Count < 1000 && this._writeRFQueue.TryTake(out nextVal, 2000))
                {
                    queueValues.Add(nextVal);
                }


                lock (this._dbLock)
                {

                    using (SqliteConnection con = this.OpenDb())
                    {
                        using (var tran = con.BeginTransaction())
                        using (SqliteCommand cmd = con.CreateCommand())
                        {
                            foreach (Model.Database.RFValue qVal in queueValues)
                            {
                                cmd.CommandText = "INSERT INTO [RFValues] (DeviceSerial, Timestamp, ValueIdx, ValueType, Val) VALUES (@devserial, @ts, @valueidx, @valuetype, @value)";

                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@devserial", qVal.DeviceSerial);
                                cmd.Parameters.Add("@ts", SqliteType.Real).Value = qVal.Timestamp;
                                cmd.Parameters.AddWithValue("@valueidx", qVal.ValueIdx);
                                cmd.Parameters.AddWithValue("@valuetype", qVal.ValueType);
                                cmd.Parameters.AddWithValue("@value", qVal.Val.nDef() ? DBNull.Value : (object)qVal.Val);

                                cmd.ExecuteNonQuery();
                            }
                            tran.Commit();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Deletes rows older than KEEPTIME from both value tables in one transaction, so either
        /// both deletes are kept or neither is.
        /// </summary>
        private void CleanDb()
        {
            lock (this._dbLock)
            {
                AlleRen.Tools.CLog.Instance.Write("Cleaning", LOG_CAT);
                using (SqliteConnection con = OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        string query = "DELETE FROM [Values] WHERE Timestamp < @limit";
                        cmd.CommandText = query;
                        // Example: run at noon UTC on day 10, this removes rows stamped before
                        // noon on day 3. The limit is computed again for the second table, so the
                        // two cut-offs differ by the time the first delete took.
                        cmd.Parameters.Add("@limit", SqliteType.Real).Value = DateTime.UtcNow.Subtract(KEEPTIME);
                        cmd.ExecuteNonQuery();

                        cmd.Parameters.Clear();
                        query = "DELETE FROM [RFValues] WHERE Timestamp < @limit";
                        cmd.CommandText = query;
                        cmd.Parameters.Add("@limit", SqliteType.Real).Value = DateTime.UtcNow.Subtract(KEEPTIME);
                        cmd.ExecuteNonQuery();

                        tran.Commit();
                    }
                }
                AlleRen.Tools.CLog.Instance.Write("Cleaning done", LOG_CAT);
            }
        }

        /// <summary>
        /// Deletes the two rotated console log files next to the application. Any exception, such
        /// as a file still in use, is caught here, so a failure in this step does not stop
        /// ControlLoop.
        /// </summary>
        private static void CleanDebugOut()
        {
            try
            {
                // Paths are resolved from AppContext.BaseDirectory, the same folder
                // InitCreateDatabase uses for the database file.
                string exeDir = Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath);
                string file = Path.Combine(exeDir, "alleren-stdout.log.1");
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                exeDir = Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath);
                file = Path.Combine(exeDir, "alleren-stderr.log.1");
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {

            }
        }
        
        /// <summary>
        /// Makes [Devices] match the server list. Rows whose SQLID is not listed are deleted;
        /// listed devices are inserted when missing or rewritten when any compared field differs.
        /// Returns true if anything was deleted, inserted or updated, and all of it runs in one
        /// transaction.
        /// </summary>
        public bool SyncConfig(List<AlleRen.Model.WebService.MonitoringConfig> serverConfigs)
        {
            lock (_dbLock)
            {
                bool changed = false;

                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        // The ids are formatted straight into the statement text, which works
                        // because they are ints. Example: ids 4 and 9 give DELETE FROM [Devices]
                        // WHERE SQLID NOT IN (4, 9).
                        int[] swIds = serverConfigs.Select((sc) => sc.Id).ToArray();

                        string stmt = ("DELETE FROM [Devices] WHERE SQLID NOT IN ({0})");
                        stmt = string.Format(stmt, string.Join(", ", (swIds)));

                        cmd.CommandText = stmt;
                        cmd.Parameters.Clear();
                        int rows = cmd.ExecuteNonQuery();

                        changed |= rows > 0;

                        foreach (MonitoringConfig serverConfig in serverConfigs)
                        {
                            // Only the first row with this SQLID is read, and that row is what
                            // gets compared with the server config.
                            stmt = ("SELECT ID, SQLID, Serial, Intervall, Mode, IpAddress, Slave, SlaveAddress, UsedProbes, Properties FROM [Devices] WHERE SQLID = @id");
                            cmd.CommandText = stmt;
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@id", serverConfig.Id);

                            Model.Database.Device storedDev = null;
                            using (SqliteDataReader reader = cmd.ExecuteReader())
                            {                                
                                if (reader.Read())
                                {
                                    storedDev = ReaderToDevice(reader);
                                }
                            }

                            // No stored row for this SQLID, so the device is inserted with the
                            // parameters built by WebDeviceToParams.
                            if (storedDev == null)
                            {                                
                                stmt = ("INSERT INTO [Devices] (SQLID, Serial, Intervall, Mode, IpAddress, Slave, SlaveAddress, UsedProbes, Properties) VALUES (@sqlid, @serial, @intervall, @mode, @ipaddress, @slave, @slaveaddress, @used, @props)");
                                cmd.CommandText = stmt;
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddRange(WebDeviceToParams(serverConfig));
                                    
                                int inserted = cmd.ExecuteNonQuery();
                                changed |= inserted > 0;                                
                            }
                            else
                            {                                
                                // Any difference in these fields triggers a full UPDATE of all
                                // columns. UsedProbes is compared in order, so [1, 3] and [3, 1]
                                // count as different. Properties uses ByteArrayEquals, which
                                // treats two nulls as equal.
                                bool checkChangedDev = (
                                    !object.Equals(storedDev.Serial, serverConfig.Serial) ||
                                    !object.Equals(storedDev.Intervall, (Int32)serverConfig.Intervall) ||
                                    !object.Equals(storedDev.DriverType, (Int32)serverConfig.Address.DriverType) ||
                                    !object.Equals(storedDev.IpAddress, serverConfig.Address.IpAddress) ||
                                    !object.Equals(storedDev.SlaveAddress, serverConfig.Address.SlaveAddress) ||
                                    !object.Equals(storedDev.IsSlave, serverConfig.Address.IsSlave) ||
                                    !storedDev.UsedProbes.SequenceEqual(serverConfig.UsedProbes) ||
                                    !ByteArrayEquals(storedDev.Properties, serverConfig.Properties)
                                    );

                                if (checkChangedDev)
                                {
                                    changed = true;
                                    // The UPDATE matches on SQLID, so every row with that SQLID is
                                    // rewritten, not only the one compared above.
                                    stmt = ("UPDATE [Devices] SET Serial = @serial, Intervall = @intervall, Mode = @mode, IpAddress = @ipaddress, Slave = @slave, SlaveAddress = @slaveaddress, UsedProbes = @used, Properties = @props WHERE SQLID = @sqlid");
                                    cmd.CommandText = stmt;
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.AddRange(WebDeviceToParams(serverConfig));

                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // One commit covers the delete, every insert and every update together.
                        tran.Commit();
                    }
                }

                return changed;
            }
        }

        /// <summary>
        /// Returns every [Devices] row in the order SQLite yields them, since no ORDER BY is given.
        /// The transaction only reads and is disposed without Commit.
        /// </summary>
        public List<Device> LoadDevices()
        {
            lock (_dbLock)
            {
                List<Device> res = new List<Device>();

                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ID, SQLID, Serial, Intervall, Mode, IpAddress, Slave, SlaveAddress, UsedProbes, Properties FROM [Devices]";

                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Device currDevice = ReaderToDevice(reader);
                                res.Add(currDevice);
                            }
                        }
                    }
                }

                return res;
            }
        }

        /// <summary>
        /// Flattens the device's probes and values into one queued row each, with ProbeIdx and
        /// ValueIdx being the list positions. Example: 2 probes with 3 values each enqueue 6 rows,
        /// (0,0) through (1,2), all with the same timestamp. Rows reach the database only when
        /// WriteLoop next commits, so a read right after this call may not see them.
        /// </summary>
        public void SaveDeviceValues(BaseDevice dev, DateTime timeStamp)
        {
            for (int pi = 0; pi < dev.Probes.Count; pi++)
            {
                for (int vi = 0; vi < dev.Probes[pi].Values.Count; vi++)
                {
                    Model.Database.Value dbVal = new Model.Database.Value();
                    dbVal.DeviceSQLID = dev.SQLID;
                    dbVal.Timestamp = timeStamp;
                    dbVal.ProbeIdx = pi;
                    dbVal.ValueIdx = vi;
                    dbVal.ValueType = (UInt16)dev.Probes[pi].Values[vi].Type;
                    dbVal.Val = dev.Probes[pi].Values[vi].Value;

                    // The queue is unbounded, so TryAdd does not block. It needs OnBeforeStart to
                    // have run and must not be called after ControlLoop has called CompleteAdding.
                    this._writeQueue.TryAdd(dbVal);
                }
            }
        }

        /// <summary>
        /// RF counterpart of SaveDeviceValues: one queued row per measured value, keyed by the
        /// serial and the value's position as ValueIdx.
        /// </summary>
        public void SaveRFDeviceValues(wDevicePortable.Driver.Measurement.MeasurementData_Rf meas)
        {
            for (int vi = 0; vi < meas.Values.Length; vi++)
            {
                Model.Database.RFValue dbVal = new Model.Database.RFValue();
                // The serial is cast to int for the DeviceSerial column, while GetAllRfValues
                // takes it as uint.
                dbVal.DeviceSerial = (int)meas.Serial;
                dbVal.Timestamp = meas.MeasureTime;
                dbVal.ValueIdx = vi;
                dbVal.ValueType = (UInt16)meas.Values[vi].ValueType;
                dbVal.Val = meas.Values[vi].Value;

                this._writeRFQueue.TryAdd(dbVal);
            }
        }

        /// <summary>
        /// Replaces a span of stored values with the given rows, written directly in one
        /// transaction rather than through the queue. Null or empty input returns without touching
        /// the database.
        /// </summary>
        public void SaveRemoteLogValues(List<AlleRen.Model.Database.Value> remoteData)
        {
            if (remoteData == null || remoteData.Count == 0)
                return;

            lock (this._dbLock)
            {

                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        // The span comes from the first and last item, so the list must be sorted
                        // by Timestamp and hold a single device. Example: rows for device 3 from
                        // 10:00 to 10:05 delete every stored device 3 row stamped between 10:00
                        // and 10:05 inclusive, then insert the whole list.
                        int devSqlId = remoteData[0].DeviceSQLID;
                        DateTime dtFrom = remoteData[0].Timestamp;
                        DateTime dtTo = remoteData[remoteData.Count - 1].Timestamp;

                        cmd.CommandText = "DELETE FROM [Values] WHERE DeviceSQLID = @devsqlid AND Timestamp >= @from AND Timestamp <= @to";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@devsqlid", devSqlId);
                        cmd.Parameters.Add("@from", SqliteType.Real).Value = dtFrom;
                        cmd.Parameters.Add("@to", SqliteType.Real).Value = dtTo;

                        cmd.ExecuteNonQuery();

                        foreach (AlleRen.Model.Database.Value qVal in remoteData)
                        {
                            cmd.CommandText = "INSERT INTO [Values] (DeviceSQLID, Timestamp, ProbeIdx, ValueType, Val, ValueIdx) VALUES (@devsqlid, @ts, @probeidx, @valuetype, @value, @valueidx)";

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@devsqlid", qVal.DeviceSQLID);
                            cmd.Parameters.Add("@ts", SqliteType.Real).Value = qVal.Timestamp;
                            cmd.Parameters.AddWithValue("@probeidx", qVal.ProbeIdx);
                            cmd.Parameters.AddWithValue("@valuetype", qVal.ValueType);
                            cmd.Parameters.AddWithValue("@value", qVal.Val.nDef() ? DBNull.Value : (object)qVal.Val);
                            cmd.Parameters.AddWithValue("@valueidx", qVal.ValueIdx);

                            cmd.ExecuteNonQuery();
                        }

                        tran.Commit();
                    }
                }
            }
        }
        
        /// <summary>
        /// Overwrites only the Properties blob of every row with this SQLID; if no row matches,
        /// nothing changes.
        /// </summary>
        public void SaveDevicePropertiees(UInt32 deviceId, byte[] data)
        {
            lock (this._dbLock)
            {

                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "UPDATE [Devices] SET Properties = @props WHERE SQLID = @sqlid";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add(new SqliteParameter("@sqlid", deviceId));
                        cmd.Parameters.Add(new SqliteParameter("@props", data));


                        cmd.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
            }
        }


        /// <summary>
        /// Lists Modbus entry names in ID order, which is the order they were inserted. NULL or
        /// empty names are left out.
        /// </summary>
        public List<string> GetModbusDevices()
        {
            List<string> resList = new List<string>();

            lock (this._dbLock)
            {
                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Name FROM [Modbus] ORDER BY ID";
                        cmd.Parameters.Clear();

                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string fileName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    resList.Add(fileName);
                                }
                            }
                        }
                    }
                }
            }

            return resList;
        }

        /// <summary>
        /// Returns the Data of the first row with this name, or an empty string when there is no
        /// such row or its Data is NULL.
        /// </summary>
        public string ReadModbusDevice(string name)
        {
            string resString = string.Empty;

            lock (this._dbLock)
            {
                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Data FROM [Modbus] WHERE Name = @fileName";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@fileName", name);

                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                resString = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                            }
                        }
                    }
                }
            }

            return resString;
        }

        /// <summary>
        /// Deletes every row with this name; a name that does not exist is not an error.
        /// </summary>
        public void DeleteModbusDevice(string name)
        {
            lock (this._dbLock)
            {
                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM [Modbus] WHERE Name = @fileName";
                        cmd.Parameters.AddWithValue("@fileName", name);

                        cmd.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Updates Data only when the name already exists and returns the number of rows changed,
        /// so 0 means there was no entry with that name. The check and the update share one
        /// transaction and the lock.
        /// </summary>
        public int SaveModbusDevice(string name, string data)
        {
            int result = 0;

            lock (this._dbLock)
            {
                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    {
                        if (ReadModbusDeviceExist(con, name))
                        {
                            result = this.UpdateModbusDevice(con, name, data);
                        }

                        tran.Commit();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Renames only when name exists and newName is free, and returns the rows changed,
        /// otherwise 0. Example: renaming a to b while b already exists leaves both entries
        /// unchanged and returns 0.
        /// </summary>
        public int RenameModbusDevice(string name, string newName)
        {
            int result = 0;

            lock (this._dbLock)
            {
                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    {
                        bool modExists = ReadModbusDeviceExist(con, name);
                        if (modExists)
                        {
                            modExists = !ReadModbusDeviceExist(con, newName);
                        }
                        if (modExists)
                        {
                            // Calls the overload that takes the open connection, so the update
                            // stays inside this transaction.
                            result = this.RenameModbusDevice(con, name, newName);
                        }

                        tran.Commit();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts only when no row has this name, returning 1 on insert and 0 if the name was
        /// taken. Names stay unique only as long as every insert goes through this check.
        /// </summary>
        public int AddModbusDevice(string name, string data)
        {
            int result = 0;

            lock (this._dbLock)
            {
                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    {

                        if (!ReadModbusDeviceExist(con, name))
                        {
                            result = InsertModbusDevice(con, name, data);
                        }

                        tran.Commit();
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Existence check on its own connection, without a transaction.
        /// </summary>
        public bool ModbusDeviceExist(string name)
        {
            bool result = false;

            lock (this._dbLock)
            {
                using (SqliteConnection con = this.OpenDb())
                {
                    result = ReadModbusDeviceExist(con, name);
                }
            }

            return result;
        }
        
        #region ModbusDBHelper

        /// <summary>
        /// A name counts as present when its first matching row has an ID above zero; AUTOINCREMENT
        /// IDs start at 1, so any stored row counts. Callers pass a connection they opened while
        /// holding _dbLock.
        /// </summary>
        private static bool ReadModbusDeviceExist(SqliteConnection con, string name)
        {
            bool result = false;

            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT ID FROM [Modbus] WHERE Name = @fileName";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@fileName", name);

                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        result = reader.GetInt32(0) > 0;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs on the caller's connection and transaction and takes no lock itself, so callers
        /// must hold _dbLock. Returns the number of rows renamed.
        /// </summary>
        public int RenameModbusDevice(SqliteConnection con, string name, string newName)
        {
            int result = 0;

            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "UPDATE [Modbus] SET Name = @newName WHERE Name = @fileName";
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqliteParameter("@fileName", name));
                cmd.Parameters.Add(new SqliteParameter("@newName", newName));
                result = cmd.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// Same contract as the renaming overload: runs on the caller's connection and returns the
        /// number of rows whose Data was replaced.
        /// </summary>
        public int UpdateModbusDevice(SqliteConnection con, string name, string data)
        {
            int result = 0;

            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "UPDATE [Modbus] SET Data = @xmlData WHERE Name = @fileName";
                cmd.Parameters.Clear();
                cmd.Parameters.Add(new SqliteParameter("@fileName", name));
                cmd.Parameters.Add(new SqliteParameter("@xmlData", data));
                result = cmd.ExecuteNonQuery();
            }

            return result;
        }
        
        /// <summary>
        /// Adds a row without checking for an existing name; AddModbusDevice does that check first.
        /// </summary>
        private static int InsertModbusDevice(SqliteConnection con, string name, string data)
        {
            int result = 0;

            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO [Modbus] (Name, Data) VALUES (@fileName, @xmlData)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@fileName", name);
                cmd.Parameters.AddWithValue("@xmlData", data);
                result = cmd.ExecuteNonQuery();
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Returns the device's rows with Timestamp between fromUnix and toUnix, both ends
        /// included, oldest first. The bounds are bound as Real to match how timestamps are
        /// written.
        /// </summary>
        public List<Value> GetAllValues(int devId, DateTime fromUnix, DateTime toUnix)
        {
            lock (_dbLock)
            {
                List<AlleRen.Model.Database.Value> res = new List<AlleRen.Model.Database.Value>();

                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ID, DeviceSQLID, Timestamp, ProbeIdx, ValueType, Val, ValueIdx FROM [Values] WHERE DeviceSQLID = @devicesqlid AND Timestamp >= @from AND Timestamp <= @to ORDER BY Timestamp";
                        cmd.Parameters.AddWithValue("@devicesqlid", devId);
                        cmd.Parameters.Add("@from", SqliteType.Real).Value = fromUnix;
                        cmd.Parameters.Add("@to", SqliteType.Real).Value = toUnix;

                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                AlleRen.Model.Database.Value currVal = ReaderToValue(reader);
                                res.Add(currVal);
                            }
                        }
                    }
                }

                return res;
            }
        }

        /// <summary>
        /// RF counterpart of GetAllValues: filters by DeviceSerial, with the same inclusive range
        /// and ordering.
        /// </summary>
        public List<AlleRen.Model.Database.RFValue> GetAllRfValues(uint serial, DateTime fromUnix, DateTime toUnix)
        {
            lock (_dbLock)
            {
                List<AlleRen.Model.Database.RFValue> res = new List<AlleRen.Model.Database.RFValue>();

                using (SqliteConnection con = this.OpenDb())
                {
                    using (var tran = con.BeginTransaction())
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ID, DeviceSerial, Timestamp, ValueIdx, ValueType, Val FROM [RFValues] WHERE DeviceSerial = @deviceserial AND Timestamp >= @from AND Timestamp <= @to ORDER BY Timestamp";
                        cmd.Parameters.AddWithValue("@deviceserial", serial);
                        cmd.Parameters.Add("@from", SqliteType.Real).Value = fromUnix;
                        cmd.Parameters.Add("@to", SqliteType.Real).Value = toUnix;

                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                AlleRen.Model.Database.RFValue currVal = ReaderToRFValue(reader);
                                res.Add(currVal);
                            }
                        }
                    }
                }

                return res;
            }
        }

        #region SQL

        /// <summary>
        /// Builds the connection string for the database file beside the application and discards a
        /// file that fails to open with either of two error codes. It then creates missing tables
        /// and indexes and adds columns that older schemas lack.
        /// </summary>
        private void InitCreateDatabase()
        {            
            string exeDir = Path.GetDirectoryName(new Uri(AppContext.BaseDirectory).LocalPath);
            string filePath = Path.Combine(exeDir, DBFILENAME);

            SqliteConnectionStringBuilder sb = new SqliteConnectionStringBuilder();
            sb.DataSource = filePath;      
            
            _connectionString = sb.ToString();

            // Test open: if it fails with one of the two error codes checked below, the file is
            // deleted so the next OpenDb creates an empty database. Any other SqliteException is
            // caught here, and the open below then decides.
            try
            {
                var conTest = this.OpenDb();
                conTest.Close();
            }
            catch (SqliteException err)
            {
                if (err.ErrorCode == 26)
                {
                    File.Delete(filePath);
                }
                else if (err.ErrorCode == 11)
                {
                    File.Delete(filePath);
                }
            }

            // CREATE ... IF NOT EXISTS makes this step repeatable on every start; all statements
            // commit together.
            using (SqliteConnection con = this.OpenDb())
            {             
                using (var tran = con.BeginTransaction())
                {
                    List<string> commands = new List<string>();

                    commands.Add(@"CREATE TABLE IF NOT EXISTS [Devices] (
                                                ID integer NOT NULL PRIMARY KEY AUTOINCREMENT,
                                                SQLID integer,
                                                Serial integer,
                                                Intervall integer,
                                                Mode integer,
                                                IpAddress text,
                                                Slave integer,
                                                SlaveAddress text,
                                                UsedProbes text,
                                                Properties blob
                                                );");
                    commands.Add("CREATE INDEX IF NOT EXISTS devices_idx_sqlid ON [Devices] (SQLID)");

                    commands.Add(@"CREATE TABLE IF NOT EXISTS [Values] (
                                               ID integer NOT NULL PRIMARY KEY AUTOINCREMENT, 
	                                           DeviceSQLID integer, 
	                                           Timestamp datetime, 
	                                           ProbeIdx integer,
	                                           ValueType integer, 
	                                           Val real,
                                               ValueIdx integer);");
                    // The index covers only Timestamp, which serves CleanDb's range delete and the
                    // timestamp ranges in the reads.
                    commands.Add("CREATE INDEX IF NOT EXISTS values_ts_sqlid ON [Values] (Timestamp)");

                    commands.Add(@"CREATE TABLE IF NOT EXISTS [RFValues] (
                                               ID integer NOT NULL PRIMARY KEY AUTOINCREMENT, 
	                                           DeviceSerial integer, 
	                                           Timestamp datetime, 
	                                           ValueIdx integer, 
	                                           ValueType integer, 
	                                           Val real);");
                    commands.Add("CREATE INDEX IF NOT EXISTS rfvalues_ts_sqlid ON [RFValues] (Timestamp)");


                    commands.Add(@"CREATE TABLE IF NOT EXISTS [Modbus] (
                                                ID integer NOT NULL PRIMARY KEY AUTOINCREMENT,
                                                Name text,
                                                Data text
                                                );");

                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        foreach (string command in commands)
                        {
                            cmd.CommandText = command;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    tran.Commit();
                }                                         
            }

            //check columns
            using (SqliteConnection con = this.OpenDb())
            {
                // Migration: adds UsedProbes when an older [Devices] table lacks it. The
                // transaction is committed only when the column was added; otherwise it is
                // disposed with nothing to undo.
                using (var tran = con.BeginTransaction())
                {
                    //'UsedProbes'
                    bool containsColumn = false;
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA table_info('Devices')";
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string current = reader.IsDBNull(1) ? (string)null : reader.GetString(1);
                                if (object.Equals("UsedProbes", current))
                                {
                                    containsColumn = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!containsColumn)
                    {
                        using (SqliteCommand cmd = con.CreateCommand())
                        {
                            cmd.CommandText = $"ALTER TABLE [Devices] ADD COLUMN UsedProbes text";
                            cmd.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }
            }
            // Same check-and-add step for the Properties blob column of [Devices].
            using (SqliteConnection con = this.OpenDb())
            {
                using (var tran = con.BeginTransaction())
                {
                    //'Properties'
                    bool containsColumn = false;
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA table_info('Devices')";
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string current = reader.IsDBNull(1) ? (string)null : reader.GetString(1);
                                if (object.Equals("Properties", current))
                                {
                                    containsColumn = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!containsColumn)
                    {
                        using (SqliteCommand cmd = con.CreateCommand())
                        {
                            cmd.CommandText = $"ALTER TABLE [Devices] ADD COLUMN Properties blob";
                            cmd.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }
            }

            // Same step for [Values].ValueIdx; rows stored before the column existed hold NULL
            // there, which ReaderToValue reads as 0.
            using (SqliteConnection con = this.OpenDb())
            {
                using (var tran = con.BeginTransaction())
                {
                    //'Values.ValueIdx'
                    bool containsColumn = false;
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = $"PRAGMA table_info('Values')";
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string current = reader.IsDBNull(1) ? (string)null : reader.GetString(1);
                                if (object.Equals("ValueIdx", current))
                                {
                                    containsColumn = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!containsColumn)
                    {
                        using (SqliteCommand cmd = con.CreateCommand())
                        {
                            cmd.CommandText = $"ALTER TABLE [Values] ADD COLUMN ValueIdx integer";
                            cmd.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new connection on every call, and each caller disposes it with using. Needs
        /// InitCreateDatabase to have set the connection string.
        /// </summary>
        private SqliteConnection OpenDb()
        {
            SqliteConnection con = new SqliteConnection(this._connectionString);
            con.Open();
            return con;
        }

        #region DB To Device

        /// <summary>
        /// Expects the column order ID, SQLID, Serial, Intervall, Mode, IpAddress, Slave,
        /// SlaveAddress, UsedProbes, Properties used by both SELECTs, so those statements must keep
        /// that order. The Mode column is read into DriverType.
        /// </summary>
        private static Model.Database.Device ReaderToDevice(SqliteDataReader reader)
        {
            Model.Database.Device currDevice = new Model.Database.Device();

            currDevice.ID = reader.GetInt32(0);
            currDevice.SQLID = reader.GetInt32(1);
            currDevice.Serial = reader.GetInt32(2);
            currDevice.Intervall = reader.GetInt16(3);
            currDevice.DriverType = reader.GetByte(4);
            currDevice.IpAddress = reader.IsDBNull(5) ? null : reader.GetString(5);
            currDevice.IsSlave = reader.GetBoolean(6);
            currDevice.SlaveAddress = reader.IsDBNull(7) ? null : reader.GetString(7);
            // UsedProbes is stored as ints joined by ';'. Example: "1;3;4" gives [1, 3, 4]; an
            // empty string gives an empty list because empty entries are dropped, and NULL also
            // gives an empty list.
            currDevice.UsedProbes = reader.IsDBNull(8) ? new List<Int32>() : reader.GetString(8).Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select((x) => Int32.Parse(x)).ToList();
            // The as cast yields null when the column is NULL.
            currDevice.Properties = reader.GetValue(9) as byte[];

            return currDevice;
        }

        /// <summary>
        /// Expects GetAllValues' column order. A NULL Val becomes float.NaN, the reverse of how the
        /// writers store nDef values, and a NULL ValueIdx becomes 0.
        /// </summary>
        private static Model.Database.Value ReaderToValue(SqliteDataReader reader)
        {
            Model.Database.Value currVal = new Model.Database.Value()
            {
                ID = reader.GetInt32(0),
                DeviceSQLID = reader.GetInt32(1),
                Timestamp = reader.GetDateTime(2),
                ProbeIdx = reader.GetInt32(3),
                ValueType = reader.GetInt32(4),
                Val = reader.IsDBNull(5) ? float.NaN : Convert.ToSingle(reader.GetDouble(5)),
                ValueIdx = reader.IsDBNull(6) ? 0 : reader.GetInt32(6)
            };
            return currVal;
        }

        /// <summary>
        /// Expects GetAllRfValues' column order; a NULL Val becomes float.NaN.
        /// </summary>
        private static Model.Database.RFValue ReaderToRFValue(SqliteDataReader reader)
        {
            Model.Database.RFValue currVal = new Model.Database.RFValue()
            {
                ID = reader.GetInt32(0),
                DeviceSerial = reader.GetInt32(1),
                Timestamp = reader.GetDateTime(2),
                ValueIdx = reader.GetInt32(3),
                ValueType = reader.GetInt32(4),
                Val = reader.IsDBNull(5) ? float.NaN : Convert.ToSingle(reader.GetDouble(5))
            };
            return currVal;
        }

        #endregion

        #region Device To DB

        /// <summary>
        /// Builds the parameters shared by the INSERT and UPDATE in SyncConfig. It changes the
        /// passed config: when a Modbus file name is set, that name is stored in the SlaveAddress
        /// column and sc.Address.DriverType is set to none.
        /// </summary>
        private static SqliteParameter[] WebDeviceToParams(MonitoringConfig sc)
        {
            string slaveAddress = sc.Address.SlaveAddress;
            int driverId = sc.Address.DriverId;
            if (!string.IsNullOrEmpty(sc.Address.ModbusFileName))
            {
                slaveAddress = sc.Address.ModbusFileName;
                sc.Address.DriverType = MonitoringAddress.ConverterDriverType.none;
            }

            // A DriverId of 0 falls back to DriverType, read after the Modbus branch above.
            // Example: DriverId 0 with a Modbus file name stores (int)none in Mode, while DriverId
            // 5 stores 5 whatever the type.
            if (driverId == 0)
            {
                driverId = (int)sc.Address.DriverType;
            }

            // UsedProbes is joined with ';', the format ReaderToDevice splits. Null strings and a
            // null Properties array are stored as NULL.
            return new SqliteParameter[]
            {
               new SqliteParameter("@sqlid", sc.Id),
               new SqliteParameter("@serial", sc.Serial),
               new SqliteParameter("@intervall", sc.Intervall),
               new SqliteParameter("@mode", driverId),
               new SqliteParameter("@ipaddress", sc.Address.IpAddress ?? (object)DBNull.Value),
               new SqliteParameter("@slave", sc.Address.IsSlave),
               new SqliteParameter("@slaveaddress", slaveAddress ?? (object)DBNull.Value),
               new SqliteParameter("@used", string.Join(";", (sc.UsedProbes.ToArray()))), 
               new SqliteParameter("@props", sc.Properties ?? (object)DBNull.Value)
            };
        }

        #endregion

        #region Misc

        /// <summary>
        /// Null-aware comparison: two nulls are equal, exactly one null is not, and otherwise the
        /// contents are compared element by element.
        /// </summary>
        private static bool ByteArrayEquals(byte[] ba1, byte[] ba2)
        {
            if (ba1 == null && ba2 == null)
                return true;
            if (ba1 != null && ba2 == null)
                return false;
            if (ba1 == null && ba2 != null)
                return false;

            return ba1.SequenceEqual(ba2);
        }

        #endregion

        #endregion
    }
}
