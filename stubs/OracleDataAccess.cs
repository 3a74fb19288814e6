// Stand-in for Oracle's unmanaged ODP.NET client (Oracle.DataAccess.dll), which is not on this machine.
// Declarations only, so that DBOracle (001 src/Database/GT.DB.Generic.cs) compiles; there is no Oracle here.
// At run time the provider is looked up by name ("Oracle.DataAccess.Client") and is not found.
namespace Oracle.DataAccess.Client
{
    /// <summary>Oracle column types; only the members 001 sets (values as ODP.NET's).</summary>
    public enum OracleDbType
    {
        Byte = 103,
        Clob = 105
    }

    /// <summary>An ODP.NET command parameter: the members DBOracle.ProcessParameters uses.</summary>
    public sealed class OracleParameter
    {
        public object Value { get; set; }
        public OracleDbType OracleDbType { get; set; }
    }
}
