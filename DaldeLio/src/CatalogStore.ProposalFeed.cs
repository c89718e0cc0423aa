using Microsoft.Data.Sqlite;

namespace DaldeLio;

public sealed partial class CatalogStore
{
    /// <summary>
    /// Every row of one owner inbox query, page after page inside the caller's read transaction, so
    /// an export sees one database state from its first row to its last.
    /// </summary>
    IEnumerable<ProposalInboxItem> ProposalFeed(SqliteConnection db, SqliteTransaction tx, IntentAccountStore accounts, string actor, ProposalInboxRead query)
    {
        for (var page = ReadProposalInboxInternal(db, tx, accounts, actor, query); ; page = ReadProposalInboxInternal(db, tx, accounts, actor, query with { Cursor = page.NextCursor }))
        {
            foreach (var item in page.Items) yield return item;
            if (page.End) yield break;
        }
    }
}
