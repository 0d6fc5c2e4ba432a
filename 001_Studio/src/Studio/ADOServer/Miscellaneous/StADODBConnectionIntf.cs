/*
 * Logging contract with its severity levels, plus connection kinds; severities ascend from trace
 * at -1 to error at 30, with gaps between levels.
 */
namespace Studio.ADOServer.Miscellaneous
{
    interface ILogger
    {
        void Log(LogType type, long clientID, int connID, string message, string detail);
    }

    public enum LogType
    {
        trace = -1,
        none = 0,
        information = 10,
        warning = 20,
        error = 30
    }

    public enum StConnectionType
    {
        Unknown,
        StudioADO,
        StDB
    }

}
