/*
 * Runs the repository jobs against a real PostgreSQL database, each test creating its own named
 * repository through TestInstance. One test checks a fresh repository, connects to it and then
 * deletes it, expecting no public tables to be left. The other makes a repository look older by
 * hand and checks that UpgradeGTBase brings it forward.
 */
using System.Collections.Generic;
using Brarora;
using Soldebex.GT.Database;
using Xunit;

namespace GT.Tests
{
    /// <summary>BraroRa's repository jobs: Init, Test, Upgrade and Drop, on PostgreSQL.</summary>
    [Collection("database")]
    public class RepositoryTests
    {
        [Fact]
        public void InitTestConnectThenDrop()
        {
            var p = TestInstance.CreateRepository("gt_repo_init");
            // TestDB is expected to return 31 on a freshly created repository and to leave the
            // error string empty.
            Assert.Equal(31, DBServerFactory.TestDB(p, true, out string err));
            Assert.Equal("", err);

            DB db = DB.CreateAndConnectDB(p, true, out err);
            Assert.IsType<DBPostgreSQL>(db);
            db.Disconnect();

            // The deletion is checked through information_schema: after DeleteGTBase, no table may
            // remain in the public schema.
            DBServerFactory.CreateDBServer(DBFactory.POSTGRESQL).DeleteGTBase(p, out List<string> errs);
            Assert.Empty(errs);
            Assert.Equal(0L, TestInstance.Scalar("gt_repo_init", "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'public'"));
        }

        [Fact]
        public void UpgradeFrom29EndsAt30()
        {
            var p = TestInstance.CreateRepository("gt_repo_upg");
            // Setting the stored version to 29 and dropping GRP_PRIVILEGE makes the repository
            // look older, so the upgrade must bring the column back before the final check can
            // query it.
            TestInstance.Scalar("gt_repo_upg", "UPDATE T_VERSION_VER SET VER_VERSION = 29");
            TestInstance.Scalar("gt_repo_upg", "ALTER TABLE T_GROUP_GRP DROP COLUMN GRP_PRIVILEGE");

            DBServerFactory.CreateDBServer(DBFactory.POSTGRESQL).UpgradeGTBase(p, out string err);
            Assert.Equal("", err);
            Assert.Equal(30, DBServerFactory.TestDB(p, true, out err));
            // The upgrade below 30 recomputes each group's privilege from its rights.
            Assert.Equal(0L, TestInstance.Scalar("gt_repo_upg", "SELECT COUNT(*) FROM T_GROUP_GRP WHERE GRP_PRIVILEGE IS NULL"));
        }
    }
}
