namespace Maestro.Service
{
    public enum DBConnectionType
    {
        Invalid,
        SQLConnection_Local,
        SQLConnection_DedicatedServer,
        OLEDBConnection
    }
}
