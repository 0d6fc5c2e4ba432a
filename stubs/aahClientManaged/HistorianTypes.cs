/*
 * Stand-in for the historian client SDK (aahClientManaged.dll, namespace ArchestrA): the argument,
 * status, tag, value and error types and the enums that 001_Studio's ADO/StWWConnection.cs uses.
 * Written from those callers; HistorianAccess.cs holds the store behind them.
 */
using System;
using System.Collections.Specialized;
using System.Security;

namespace ArchestrA
{
    public enum HistorianDataType { Boolean, Int32, Float32, String, WString }

    public enum HistorianStorageType { NotSpecified }

    /// <summary>
    /// Cyclic: the value in effect at start and at every Resolution milliseconds up to end.
    /// Delta: the stored values between start and end that differ from the one before.
    /// Full: every stored value between start and end.
    /// </summary>
    public enum HistorianRetrievalMode { Cyclic, Delta, Full }

    public enum HistorianDataCategory { StreamingActiveInsert }

    public class HistorianAccessError
    {
        public enum ErrorValue { NoError, UnKnown, NotConnected, InvalidArgument, Storage }

        public ErrorValue ErrorCode { get; set; } = ErrorValue.NoError;
        public string ErrorDescription { get; set; } = "";

        internal static HistorianAccessError Of(ErrorValue code, string description)
        {
            return new HistorianAccessError { ErrorCode = code, ErrorDescription = description };
        }
    }

    public class HistorianConnectionArgs
    {
        public string ServerName { get; set; } = "";
        public ushort TcpPort { get; set; }
        public string UserName { get; set; } = "";
        public SecureString SecurePassword { get; set; }
        public bool IntegratedSecurity { get; set; }
        public bool AllowUnTrustedConnection { get; set; }
        public bool ReadOnly { get; set; } = true;
        public uint MinStoreForwardDuration { get; set; }
        public string StoreForwardPath { get; set; } = "";
    }

    public class HistorianConnectionStatus
    {
        public bool Pending { get; set; }
        public bool ConnectedToServer { get; set; }
        public bool ErrorOccurred { get; set; }
        public HistorianAccessError Error { get; set; } = new HistorianAccessError();
    }

    public class HistorianTag
    {
        public string TagName { get; set; } = "";
        public HistorianDataType TagDataType { get; set; } = HistorianDataType.Float32;
        public HistorianStorageType TagStorageType { get; set; }
        public double MinEU { get; set; }
        public double MaxEU { get; set; } = 100;
        public double MinRaw { get; set; }
        public double MaxRaw { get; set; } = 100;
        public string EngineeringUnit { get; set; } = "";
        public string TagDescription { get; set; } = "";
        public uint TagKey { get; set; }
    }

    public class HistorianTagStatus
    {
        public string TagName { get; set; } = "";
        public bool Pending { get; set; } = true;
    }

    public class HistorianDataValue
    {
        public uint TagKey { get; set; }
        public HistorianDataType DataValueType { get; set; }
        public long OpcQuality { get; set; }
        public double Value { get; set; }
        public string StringValue { get; set; }
        public DateTime StartDateTime { get; set; }
    }

    public class HistorianDataValueList
    {
    }

    public class HistoryQueryArgs
    {
        public StringCollection TagNames { get; set; } = new StringCollection();
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public HistorianRetrievalMode RetrievalMode { get; set; }
        /// <summary>Milliseconds between the rows of a cyclic query.</summary>
        public uint Resolution { get; set; }
    }

    public class HistoryQueryResult
    {
        public string TagName { get; internal set; }
        public double Value { get; internal set; }
        public string StringValue { get; internal set; }
        public long OpcQuality { get; internal set; }
        public DateTime EndDateTime { get; internal set; }
    }
}
