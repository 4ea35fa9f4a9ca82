// Stand-in for the ERP's stored procedures on SQL Server: an EXEC of one of them runs the method of
// the same name here, with the database and the EXEC's arguments in order. Each does what its
// caller expects, written plainly.
namespace Cloud.Public
{
    public static partial class ErpProcedures
    {
    }
}
