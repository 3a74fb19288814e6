/*
 * Classifies a database object as a table or a view; Unknown is the default value 0.
 */
namespace Soldebex.GT.Database
{
    public enum DBTableType
    {
        Unknown,
        Table,
        View
    }
}
