/*
 * Issues and redeems emailed sign-in codes tied to a browser public key. IntentEmailLogin reserves
 * a code in IntentAccountStore, gives it to a sender, and records whether sending worked.
 * Completion goes back to the store with the same MAC key and clock. A test-only sender can only
 * pair with a test-only store.
 */
namespace DaldeLio;

/// <summary>
/// Holds the receipt returned to the caller, plus the email and code handed to the sender.
/// </summary>
internal sealed record IntentEmailReservation(IntentEmailChallenge Receipt, string Email, string Code);

/// <summary>Rate-limited native email path: email supplies possession; the browser P-256 key remains the signer.</summary>
public sealed class IntentEmailLogin
{
    private readonly IntentAccountStore accounts;
    private readonly IIntentEmailCodeSender sender;
    /// <summary>
    /// Both reservation and completion get these same bytes, so codes reserved here can only be
    /// checked with this key.
    /// </summary>
    private readonly byte[] macKey;
    private readonly TimeProvider clock;
    private readonly int dailyLimit;
    public bool TestOnly => sender.TestOnly;
    public IntentEmailLogin(IntentAccountStore accounts, IIntentEmailCodeSender sender, byte[] macKey, TimeProvider? clock = null, int dailyLimit = 100)
    {
        // Secrets shorter than 32 bytes are refused at construction, before any code can be
        // issued.
        if (macKey.Length < 32) throw new ArgumentException("Email code MAC secret must have at least 32 bytes.");
        if (dailyLimit is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(dailyLimit),
            "This adapter only supports a bounded free-channel budget up to100 attempts/day.");
        // Fails when exactly one side is test-only, so the fixture outbox cannot serve a real
        // account database.
        if (accounts.TestOnly != sender.TestOnly) throw new InvalidOperationException(
            "A fixture email sender may only use a test-only account database.");
        // ToArray copies the key, so later changes to the caller's array do not change it.
        this.accounts = accounts; this.sender = sender; this.macKey = macKey.ToArray();
        this.clock = clock ?? TimeProvider.System; this.dailyLimit = dailyLimit;
    }
    public async Task<IntentEmailChallenge> BeginAsync(string email, string publicKeyPem, bool remember, CancellationToken token)
    {
        // The store reserves the code before any delivery, applying the daily limit at the current
        // clock time.
        var reservation = accounts.ReserveEmailCode(email, publicKeyPem, remember, macKey, clock.GetUtcNow(), dailyLimit);
        try
        {
            await sender.SendAsync(reservation.Email, reservation.Code, reservation.Receipt, token);
            accounts.EmailSent(reservation.Receipt.ChallengeId, true);
        }
        catch
        {
            // The bare catch also covers cancellation. Failure is recorded, then the original
            // exception is replaced by a 503.
            accounts.EmailSent(reservation.Receipt.ChallengeId, false);
            throw new ApiFault(503, "email_delivery_unavailable",
                "A code could not be sent; no account was activated. Try later.");
        }
        return reservation.Receipt;
    }
    /// <summary>
    /// Completion is delegated whole to the store, with the same MAC key and the current time.
    /// </summary>
    public IntentEmailLoginReceipt Complete(string id, string email, string publicKeyPem, string code)
        => accounts.CompleteEmailCode(id, email, publicKeyPem, code, macKey, clock.GetUtcNow());
}

/// <summary>
/// Writes each code to a JSON file instead of sending mail. It always reports TestOnly.
/// </summary>
public sealed class IntentLocalEmailOutbox : IIntentEmailCodeSender
{
    private readonly string root;
    public bool TestOnly => true;
    public IntentLocalEmailOutbox(string root, string databasePath)
    {
        if (!Path.IsPathFullyQualified(root)) throw new InvalidOperationException("The isolated fixture outbox must be absolute.");
        this.root = Path.GetFullPath(root);
        var database = Path.GetDirectoryName(Path.GetFullPath(databasePath)) + Path.DirectorySeparatorChar;
        // The database directory ends in a separator, so for a database at C:\data\app.db,
        // C:\data\outbox passes while C:\data2\outbox and C:\data itself fail.
        if (!this.root.StartsWith(database, StringComparison.OrdinalIgnoreCase) || File.Exists(this.root)) throw new InvalidOperationException(
            "The fixture outbox must be below this isolated test database's directory.");
        // Walks from the outbox up through every ancestor, refusing any existing one that is a
        // reparse point.
        for (var parent = new DirectoryInfo(this.root); parent is not null; parent = parent.Parent)
            if (parent.Exists && parent.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidOperationException(
                "Fixture outbox reparse paths are refused.");
        Directory.CreateDirectory(this.root);
    }
    /// <summary>
    /// The file is named by ChallengeId, so a second send for the same challenge overwrites the
    /// first.
    /// </summary>
    public Task SendAsync(string email, string code, IntentEmailChallenge challenge, CancellationToken token)
        => File.WriteAllTextAsync(Path.Combine(root, challenge.ChallengeId + ".json"), Json.String(new {
            testMessageOnly=true,delivered=false,to=email,code,reference=challenge.ChallengeId,
            expiresAt=challenge.ExpiresAt}), token);
}
