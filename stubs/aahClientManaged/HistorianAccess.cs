/*
 * Stand-in for the historian client SDK (aahClientManaged.dll, namespace ArchestrA): HistorianAccess
 * and HistoryQuery, with only the members that 001_Studio's ADO/StWWConnection.cs calls. No historian
 * server can be had here, so this assembly keeps the server's store itself: one folder per server
 * name under a root folder given by the environment variable HISTORIAN_STORE, else by the appSettings
 * key "HistorianStore" of the host program's .config, else "HistorianStore" beside this assembly.
 * A server folder holds tags.bin (the tags with their types, ranges, units and descriptions; a tag's
 * key is its place in the file, from 1) and <key>.bin per tag (its values: time, quality, value).
 * Times are kept in UTC and handed to the caller in local time, as the caller sends them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace ArchestrA
{
    public class HistorianAccess : IDisposable
    {
        /// <summary>Serializes every file access of this process to the stores.</summary>
        private static readonly object m_storeLock = new object();

        private HistorianConnectionArgs m_args;
        private string m_folder;
        private HistorianConnectionStatus m_status = new HistorianConnectionStatus();

        private class Sample
        {
            public long Ticks;
            public long Quality;
            public double Value;
            public string Text;
        }

        internal static string StoreRoot
        {
            get
            {
                return Environment.GetEnvironmentVariable("HISTORIAN_STORE")
                    ?? ConfigurationManager.AppSettings["HistorianStore"]
                    ?? Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "HistorianStore");
            }
        }

        public bool OpenConnection(HistorianConnectionArgs connectionArgs, out HistorianAccessError error)
        {
            string folder;
            error = Reach(connectionArgs, out folder);
            bool connected = error.ErrorCode == HistorianAccessError.ErrorValue.NoError;
            m_status = new HistorianConnectionStatus { ConnectedToServer = connected, ErrorOccurred = !connected, Error = error };
            m_args = connected ? connectionArgs : null;
            m_folder = connected ? folder : null;
            return connected;
        }

        /// <summary>Checks that the server could be reached with these arguments, leaving this object as it is.</summary>
        public bool TestConnection(HistorianConnectionArgs connectionArgs, out HistorianAccessError error)
        {
            string folder;
            error = Reach(connectionArgs, out folder);
            return error.ErrorCode == HistorianAccessError.ErrorValue.NoError;
        }

        /// <summary>
        /// A server is reached when it is named, a way to sign in is given and its store folder can
        /// be opened; host names are case-insensitive, so is the folder name.
        /// </summary>
        private static HistorianAccessError Reach(HistorianConnectionArgs connectionArgs, out string folder)
        {
            folder = null;
            string server = (connectionArgs.ServerName ?? "").Trim().ToLowerInvariant();
            if (server.Length == 0 || server.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || server.Trim('.').Length == 0)
                return HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "Invalid server name \"" + connectionArgs.ServerName + "\".");
            if (!connectionArgs.IntegratedSecurity && string.IsNullOrEmpty(connectionArgs.UserName))
                return HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "No user name given and integrated security is off.");
            try
            {
                lock (m_storeLock)
                {
                    folder = Directory.CreateDirectory(Path.Combine(StoreRoot, server)).FullName;
                }
                return new HistorianAccessError();
            }
            catch (Exception e)
            {
                return HistorianAccessError.Of(HistorianAccessError.ErrorValue.Storage, "The store of server \"" + server + "\" cannot be opened: " + e.Message);
            }
        }

        public bool CloseConnection(out HistorianAccessError error)
        {
            if (!Connected(out error))
                return false;
            m_status = new HistorianConnectionStatus();
            m_args = null;
            m_folder = null;
            return true;
        }

        public void Dispose()
        {
            HistorianAccessError error;
            CloseConnection(out error);
        }

        /// <summary>Every call here finishes before it returns, so the status is never pending.</summary>
        public void GetConnectionStatus(ref HistorianConnectionStatus connectionStatus)
        {
            connectionStatus.Pending = m_status.Pending;
            connectionStatus.ConnectedToServer = m_status.ConnectedToServer;
            connectionStatus.ErrorOccurred = m_status.ErrorOccurred;
            connectionStatus.Error = m_status.Error;
        }

        private bool Connected(out HistorianAccessError error)
        {
            error = m_status.ConnectedToServer ? new HistorianAccessError()
                : HistorianAccessError.Of(HistorianAccessError.ErrorValue.NotConnected, "Not connected to a server.");
            return m_status.ConnectedToServer;
        }

        /// <summary>
        /// Creates the tag, or gives an existing tag of that name (case-insensitive) the new type,
        /// range, unit and description; the key is the tag's place in the server's tag file.
        /// </summary>
        public bool AddTag(HistorianTag tag, out uint tagKey, out HistorianAccessError error)
        {
            tagKey = 0;
            if (!Connected(out error))
                return false;
            if (string.IsNullOrEmpty(tag.TagName))
            {
                error = HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "A tag needs a name.");
                return false;
            }
            lock (m_storeLock)
            {
                List<HistorianTag> tags = ReadTags();
                int index = tags.FindIndex(t => string.Equals(t.TagName, tag.TagName, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    index = tags.Count;
                    tags.Add(tag);
                }
                else
                {
                    tags[index] = tag;
                }
                using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(m_folder, "tags.bin"))))
                {
                    foreach (HistorianTag t in tags)
                    {
                        writer.Write(t.TagName);
                        writer.Write((int)t.TagDataType);
                        writer.Write((int)t.TagStorageType);
                        writer.Write(t.MinEU);
                        writer.Write(t.MaxEU);
                        writer.Write(t.MinRaw);
                        writer.Write(t.MaxRaw);
                        writer.Write(t.EngineeringUnit ?? "");
                        writer.Write(t.TagDescription ?? "");
                    }
                }
                tagKey = (uint)index + 1;
            }
            return true;
        }

        /// <summary>Tags are created before AddTag returns, so their status is never pending.</summary>
        public void GetTagStatusByName(ref HistorianTagStatus tagStatus)
        {
            tagStatus.Pending = false;
        }

        public HistoryQuery CreateHistoryQuery()
        {
            return new HistoryQuery(this);
        }

        public HistorianDataValueList CreateHistorianDataValueList(HistorianDataCategory category)
        {
            return new HistorianDataValueList();
        }

        /// <summary>
        /// Stores the value under its tag key as the tag's type holds it (bool as 0 or 1, Int32
        /// rounded, Float32 in single precision, strings as text); a value at a time already stored
        /// replaces the older one.
        /// </summary>
        public bool AddStreamedValue(HistorianDataValue dataValue, out HistorianAccessError error)
        {
            if (!Connected(out error))
                return false;
            if (m_args.ReadOnly)
            {
                error = HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "The connection is read-only.");
                return false;
            }
            lock (m_storeLock)
            {
                List<HistorianTag> tags = ReadTags();
                if (dataValue.TagKey < 1 || dataValue.TagKey > tags.Count)
                {
                    error = HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "Unknown tag key " + dataValue.TagKey + ".");
                    return false;
                }
                HistorianTag tag = tags[(int)dataValue.TagKey - 1];
                double value = dataValue.Value;
                try
                {
                    switch (tag.TagDataType)
                    {
                        case HistorianDataType.Boolean: value = value != 0 ? 1 : 0; break;
                        case HistorianDataType.Int32: value = checked((int)Math.Round(value)); break;
                        case HistorianDataType.Float32: value = (float)value; break;
                        default: value = 0; break;
                    }
                }
                catch (OverflowException)
                {
                    error = HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "Value " + dataValue.Value + " does not fit tag " + tag.TagName + ".");
                    return false;
                }
                string text = IsText(tag) ? dataValue.StringValue ?? "" : null;
                using (BinaryWriter writer = new BinaryWriter(new FileStream(ValuesFile(dataValue.TagKey), FileMode.Append)))
                {
                    writer.Write(dataValue.StartDateTime.ToUniversalTime().Ticks);
                    writer.Write(dataValue.OpcQuality);
                    writer.Write(value);
                    writer.Write(text != null);
                    if (text != null)
                        writer.Write(text);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the asked tags' values between start and end by the query's retrieval mode; the
        /// rows come tag by tag, in the order the tags were asked. Null when the query cannot run.
        /// </summary>
        internal List<HistoryQueryResult> Read(HistoryQueryArgs queryArgs, out HistorianAccessError error)
        {
            if (!Connected(out error))
                return null;
            if (!Enum.IsDefined(typeof(HistorianRetrievalMode), queryArgs.RetrievalMode) ||
                (queryArgs.RetrievalMode == HistorianRetrievalMode.Cyclic && queryArgs.Resolution == 0))
            {
                error = HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "Retrieval mode " + queryArgs.RetrievalMode + " with resolution " + queryArgs.Resolution + " is not supported.");
                return null;
            }
            long start = queryArgs.StartDateTime.ToUniversalTime().Ticks;
            long end = queryArgs.EndDateTime.ToUniversalTime().Ticks;
            List<HistoryQueryResult> rows = new List<HistoryQueryResult>();
            lock (m_storeLock)
            {
                List<HistorianTag> tags = ReadTags();
                foreach (string name in queryArgs.TagNames)
                {
                    int index = tags.FindIndex(t => string.Equals(t.TagName, name, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        error = HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "Unknown tag " + name + ".");
                        return null;
                    }
                    IList<Sample> samples = ReadSamples((uint)index + 1).Values;
                    if (queryArgs.RetrievalMode == HistorianRetrievalMode.Cyclic)
                    {
                        // The value in effect at each cycle is the last one stored at or before it.
                        int last = -1;
                        for (long cycle = start; cycle <= end; cycle += queryArgs.Resolution * TimeSpan.TicksPerMillisecond)
                        {
                            while (last + 1 < samples.Count && samples[last + 1].Ticks <= cycle)
                                last++;
                            if (last >= 0)
                                rows.Add(Row(tags[index], samples[last], cycle));
                        }
                        continue;
                    }
                    Sample previous = null;
                    foreach (Sample sample in samples)
                    {
                        if (sample.Ticks < start || sample.Ticks > end)
                            continue;
                        if (queryArgs.RetrievalMode == HistorianRetrievalMode.Delta && previous != null &&
                            previous.Value == sample.Value && previous.Text == sample.Text && previous.Quality == sample.Quality)
                            continue;
                        rows.Add(Row(tags[index], sample, sample.Ticks));
                        previous = sample;
                    }
                }
            }
            return rows;
        }

        private static HistoryQueryResult Row(HistorianTag tag, Sample sample, long ticks)
        {
            return new HistoryQueryResult
            {
                TagName = tag.TagName,
                Value = sample.Value,
                StringValue = sample.Text,
                OpcQuality = sample.Quality,
                EndDateTime = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime()
            };
        }

        private static bool IsText(HistorianTag tag)
        {
            return tag.TagDataType == HistorianDataType.String || tag.TagDataType == HistorianDataType.WString;
        }

        private string ValuesFile(uint tagKey)
        {
            return Path.Combine(m_folder, tagKey + ".bin");
        }

        private List<HistorianTag> ReadTags()
        {
            List<HistorianTag> tags = new List<HistorianTag>();
            string path = Path.Combine(m_folder, "tags.bin");
            if (!File.Exists(path))
                return tags;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    tags.Add(new HistorianTag
                    {
                        TagName = reader.ReadString(),
                        TagDataType = (HistorianDataType)reader.ReadInt32(),
                        TagStorageType = (HistorianStorageType)reader.ReadInt32(),
                        MinEU = reader.ReadDouble(),
                        MaxEU = reader.ReadDouble(),
                        MinRaw = reader.ReadDouble(),
                        MaxRaw = reader.ReadDouble(),
                        EngineeringUnit = reader.ReadString(),
                        TagDescription = reader.ReadString(),
                        TagKey = (uint)tags.Count + 1
                    });
                }
            }
            return tags;
        }

        /// <summary>The tag's values in time order; of two values at one time the later stored wins.</summary>
        private SortedList<long, Sample> ReadSamples(uint tagKey)
        {
            SortedList<long, Sample> samples = new SortedList<long, Sample>();
            string path = ValuesFile(tagKey);
            if (!File.Exists(path))
                return samples;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    Sample sample = new Sample { Ticks = reader.ReadInt64(), Quality = reader.ReadInt64(), Value = reader.ReadDouble() };
                    sample.Text = reader.ReadBoolean() ? reader.ReadString() : null;
                    samples[sample.Ticks] = sample;
                }
            }
            return samples;
        }
    }

    public class HistoryQuery
    {
        private readonly HistorianAccess m_access;
        private List<HistoryQueryResult> m_rows;
        private int m_pos;

        internal HistoryQuery(HistorianAccess access)
        {
            m_access = access;
        }

        public HistoryQueryResult QueryResult { get; private set; }

        public bool StartQuery(HistoryQueryArgs queryArgs, out HistorianAccessError error)
        {
            m_rows = m_access.Read(queryArgs, out error);
            m_pos = -1;
            QueryResult = null;
            return m_rows != null;
        }

        public bool MoveNext(out HistorianAccessError error)
        {
            error = new HistorianAccessError();
            if (m_rows == null || m_pos + 1 >= m_rows.Count)
                return false;
            QueryResult = m_rows[++m_pos];
            return true;
        }

        public bool EndQuery(out HistorianAccessError error)
        {
            error = m_rows != null ? new HistorianAccessError()
                : HistorianAccessError.Of(HistorianAccessError.ErrorValue.InvalidArgument, "No query was started.");
            bool started = m_rows != null;
            m_rows = null;
            return started;
        }
    }
}
