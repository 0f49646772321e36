// Stand-in for the maker's connection managers: an unopened connection to the database that the
// settings' connection string of that name points at.
using System.Configuration;
using System.Data.Common;

namespace BravaLia.Pub
{
    public static class CyDbConnManager
    {
        public static DbConnection GetDbConnection(string name)
        {
            return new CyDbConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }
    }

    public static class DbConnManager
    {
        public static DbConnection GetDbConnection(string name)
        {
            return CyDbConnManager.GetDbConnection(name);
        }
    }
}
