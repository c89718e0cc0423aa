/*
 * Keeps key-registered accounts, their owner principals and operator verification records in the
 * shared SQLite database, and adds an email one-time-code sign-in that binds device keys to
 * accounts. Initialize and InitializeEmailLogin each take a backup, then create their tables in
 * one immediate transaction and stamp meta keys. Every other entry point first checks those stamps
 * through EnsureInitialized or RequireEmailReady. OwnerAccount is the central read: it derives L1
 * and L2 assurance from stored status, source and expiry, and the Require, review and sign-in
 * methods build on it. Operator writes carry an expected version in their WHERE clause and append
 * an audit event in the same transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using CalbeNix.Node;

namespace DaldeLio;

/// <summary>
/// testOnly selects both the meta mode the database must carry and which verification sources
/// count: synthetic_fixture and email_otp_fixture when true, manual_evidence and email_otp
/// otherwise. Assurance labels then carry a _test_only suffix.
/// </summary>
public sealed class IntentAccountStore(Store store, bool testOnly = false)
{
    /// <summary>
    /// Meta key whose value must equal SchemaVersion before any account operation proceeds; the
    /// account migration writes it in the same transaction as the tables.
    /// </summary>
    private const string SchemaKey = "intent_accounts_schema";
    /// <summary>
    /// Meta key holding test_only or real_review; EnsureInitialized rejects a store whose value
    /// disagrees with testOnly, so one database cannot be served in both modes.
    /// </summary>
    private const string ModeKey = "intent_accounts_mode";
    private const string SchemaVersion = "1";
    /// <summary>
    /// Meta key that EmailReady compares with the literal 1; it gates every access to the email
    /// challenge, link and device tables.
    /// </summary>
    private const string EmailSchemaKey = "intent_email_login_schema";
    private readonly Store store = store;
    private readonly bool testOnly = testOnly;
    internal bool TestOnly => testOnly;

    /// <summary>
    /// Compares object identity rather than configuration, so two Store instances over the same
    /// file still fail with 409.
    /// </summary>
    internal void RequireStore(Store expected)
    {
        if (!ReferenceEquals(store, expected))
            throw Fault("intent_account_store_mismatch", "Account and card storage must be the same initialized database.", 409);
    }

    /// <summary>
    /// Runs in two phases. A probe outside any transaction decides whether migration is needed.
    /// Only for a fresh database is a backup taken and the schema created, inside an immediate
    /// transaction that re-checks the same conditions, since another process may have migrated
    /// between the probe and the lock.
    /// </summary>
    public object Initialize(string backupDestination)
    {
        var alreadyAccounts = false;
        var alreadyEmail = false;
        using (var db = store.Open())
        {
            // A present schema stamp means migration already ran. EnsureInitialized then verifies
            // version and mode, so a database stamped in the other mode throws here instead of
            // reporting success.
            var existing = Scalar(db, null, "SELECT v FROM meta WHERE k=$k", ("$k", SchemaKey)) as string;
            if (existing != null)
            {
                EnsureInitialized(db, null);
                alreadyAccounts = true;
                // Decided on this connection but acted on after it is disposed, because
                // InitializeEmailLogin opens its own connections and transaction.
                alreadyEmail = IntentReaderCompatibility.HasEmailDomain(db, null);
            }
            else if (Convert.ToInt64(Scalar(db, null, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN('accounts','principals','account_principals','intent_verification_events')")) != 0)
                throw Fault("intent_account_existing_tables", "Existing account tables require an explicit compatibility mapping; no table was changed.", 409);
        }
        if (alreadyAccounts)
        {
            if (alreadyEmail)
            {
                // When the email tables already exist, the email migration is rerun so its
                // reader-floor update is applied; its result is nested under email.
                var email = InitializeEmailLogin(backupDestination);
                return new { schemaVersion = SchemaVersion, migrated = false, testOnly, email };
            }
            return new { schemaVersion = SchemaVersion, migrated = false, testOnly };
        }
        // Checked only on the migration path, so an already initialized store never needs a backup
        // path and never writes one.
        if (!Path.IsPathFullyQualified(backupDestination))
            throw Fault("intent_account_backup_required", "Use a new absolute consistent-backup path before migration.");
        // The backup is taken before the transaction opens, so a migration that later throws
        // leaves both the copy and the unchanged original.
        store.Backup(backupDestination);

        using var conn = store.Open();
        // deferred: false starts an immediate transaction, taking the write lock up front so the
        // re-check below and the CREATE statements see one consistent state.
        using var tx = conn.BeginTransaction(deferred: false);
        if (Scalar(conn, tx, "SELECT v FROM meta WHERE k=$k", ("$k", SchemaKey)) != null)
        {
            EnsureInitialized(conn, tx); tx.Commit(); return new { schemaVersion = SchemaVersion, migrated = false, testOnly };
        }
        // Any one of the four table names existing without the stamp aborts the migration, and the
        // transaction is rolled back on disposal with nothing created.
        if (Convert.ToInt64(Scalar(conn, tx, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN('accounts','principals','account_principals','intent_verification_events')")) != 0)
            throw Fault("intent_account_existing_tables", "Account tables appeared before migration; original data was preserved.", 409);
        // UNIQUE public_key_sha256 lets one key back only one account, and
        // registration_receipt_json keeps the exact receipt returned so a repeated request can
        // replay it. contact_verification_source accepts only the two operator sources; email
        // sign-in sources live in intent_email_accounts and are merged in by OwnerAccount. Each
        // verification event must name an account or a principal.
        const string sql = """
CREATE TABLE accounts(
 account_id TEXT PRIMARY KEY,
 public_key_pem TEXT NOT NULL,
 public_key_sha256 TEXT NOT NULL UNIQUE,
 email TEXT NOT NULL,
 status TEXT NOT NULL CHECK(status IN('pending','active','paused','revoked')),
 contact_status TEXT NOT NULL CHECK(contact_status IN('pending','verified','revoked')),
 contact_verification_source TEXT CHECK(contact_verification_source IN('manual_evidence','synthetic_fixture')),
 contact_verified_at TEXT,
 contact_expires_at TEXT,
 version INTEGER NOT NULL DEFAULT 1 CHECK(version>0),
 registration_key TEXT NOT NULL,
 registration_digest TEXT NOT NULL,
 registration_receipt_json TEXT NOT NULL CHECK(json_valid(registration_receipt_json)),
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL,
 UNIQUE(public_key_sha256,registration_key)
);
CREATE TABLE principals(
 principal_id TEXT PRIMARY KEY,
 kind TEXT NOT NULL CHECK(kind IN('individual','organization')),
 display_name TEXT NOT NULL,
 verification_status TEXT NOT NULL CHECK(verification_status IN('unverified','verified','revoked')),
 verification_source TEXT CHECK(verification_source IN('manual_evidence','synthetic_fixture')),
 verified_at TEXT,
 verification_expires_at TEXT,
 version INTEGER NOT NULL DEFAULT 1 CHECK(version>0),
 created_at TEXT NOT NULL,
 updated_at TEXT NOT NULL
);
CREATE TABLE account_principals(
 account_id TEXT NOT NULL REFERENCES accounts(account_id),
 principal_id TEXT NOT NULL REFERENCES principals(principal_id),
 role TEXT NOT NULL CHECK(role IN('owner')),
 PRIMARY KEY(account_id,principal_id)
);
CREATE INDEX intent_principal_accounts ON account_principals(principal_id,account_id);
CREATE TABLE intent_verification_events(
 event_id TEXT PRIMARY KEY,
 account_id TEXT REFERENCES accounts(account_id),
 principal_id TEXT REFERENCES principals(principal_id),
 target_type TEXT NOT NULL CHECK(target_type IN('contact','principal','account_status')),
 decision TEXT NOT NULL,
 source TEXT NOT NULL CHECK(source IN('manual_evidence','synthetic_fixture')),
 method TEXT NOT NULL,
 reviewer TEXT NOT NULL,
 evidence_ref TEXT NOT NULL,
 checked_at TEXT NOT NULL,
 expires_at TEXT,
 recorded_at TEXT NOT NULL,
 previous_version INTEGER NOT NULL,
 new_version INTEGER NOT NULL,
 CHECK(account_id IS NOT NULL OR principal_id IS NOT NULL)
);
CREATE INDEX intent_account_verification_events ON intent_verification_events(account_id,recorded_at,event_id);
CREATE INDEX intent_principal_verification_events ON intent_verification_events(principal_id,recorded_at,event_id);
""";
        // The whole multi-statement script runs through one command; any failure throws before
        // commit, and disposing the uncommitted transaction rolls every table back.
        Run(conn, tx, sql);
        Run(conn, tx, "INSERT INTO meta(k,v) VALUES($k,$v)", ("$k", SchemaKey), ("$v", SchemaVersion));
        // The mode is fixed at migration time from this instance's testOnly; later instances must
        // be constructed with the same flag or EnsureInitialized refuses them.
        Run(conn, tx, "INSERT INTO meta(k,v) VALUES($k,$v)", ("$k", ModeKey), ("$v", testOnly ? "test_only" : "real_review"));
        using (var check = Store.Cmd(conn, "PRAGMA foreign_key_check"))
        {
            check.Transaction = tx;
            using var r = check.ExecuteReader();
            if (r.Read()) throw Fault("intent_account_integrity", "Account migration did not pass foreign-key integrity checks.", 409);
        }
        tx.Commit();
        return new { schemaVersion = SchemaVersion, migrated = true, testOnly, nextStageAvailable = true };
    }

    /// <summary>
    /// Idempotent pending registration. Inputs are normalized and validated before any database
    /// work, and then the key hash is looked up. A known key with the same idempotency key and
    /// digest replays the stored receipt, a mismatch fails with 409, and otherwise account,
    /// principal and owner link are inserted together.
    /// </summary>
    public IntentRegistrationReceipt RegisterPending(string publicKeyPem, string email, string displayName, string kind, string idempotencyKey)
    {
        var pem = CanonicalPublicKey(publicKeyPem);
        email = Email(email);
        displayName = Text(displayName, 1, 120, "display_name");
        if (kind is not ("individual" or "organization"))
            throw Fault("intent_principal_kind", "Use individual or organization.");
        Opaque(idempotencyKey, "idempotency_key");
        // Hashing the canonical PEM rather than the caller's text maps differently wrapped copies
        // of one key to the same hash.
        var hash = Hash(pem);
        // The digest covers the normalized fields, so a retry that differs only in surrounding
        // spaces of the display name or in host case still matches; the idempotency key is
        // compared separately.
        var requestDigest = Hash(Json.String(new { hash, email, displayName, kind }));
        using var conn = store.Open();
        // The immediate transaction serializes the lookup and the inserts, so two concurrent
        // registrations of one key cannot both pass the lookup.
        using var tx = conn.BeginTransaction(deferred: false);
        EnsureInitialized(conn, tx);
        using (var existing = Store.Cmd(conn, "SELECT registration_key,registration_digest,registration_receipt_json FROM accounts WHERE public_key_sha256=$k", ("$k", hash)))
        {
            existing.Transaction = tx;
            using var row = existing.ExecuteReader();
            if (row.Read())
            {
                // Example: the same key registered again with the same idempotency key but a
                // different display name yields a different digest and the 409 conflict, never a
                // second account.
                if (row.GetString(0) != idempotencyKey || row.GetString(1) != requestDigest)
                    throw Fault("intent_registration_conflict", "This key is already associated with a different registration request.", 409);
                return JsonSerializer.Deserialize<IntentRegistrationReceipt>(row.GetString(2), Json.Options)
                    ?? throw Fault("intent_registration_receipt", "The private registration receipt is unavailable.", 409);
            }
        }
        // The receipt is pending with not_L1 assurance in both modes; registering a key never
        // grants L1, only contact verification and activation do.
        var receipt = new IntentRegistrationReceipt(Id("acct-"), Id("principal-"), 1, 1, "pending", "not_L1", testOnly);
        // Timestamps are stored as round-trip "O" text throughout, and the SQL range checks in
        // this class compare them as strings.
        var now = DateTimeOffset.UtcNow.ToString("O");
        Run(conn, tx, "INSERT INTO accounts(account_id,public_key_pem,public_key_sha256,email,status,contact_status,version,registration_key,registration_digest,registration_receipt_json,created_at,updated_at)\nVALUES($id,$pem,$hash,$email,'pending','pending',1,$key,$digest,$receipt,$now,$now)", ("$id", receipt.AccountId), ("$pem", pem), ("$hash", hash), ("$email", email), ("$key", idempotencyKey), ("$digest", requestDigest), ("$receipt", Json.String(receipt)), ("$now", now));
        Run(conn, tx, "INSERT INTO principals(principal_id,kind,display_name,verification_status,version,created_at,updated_at) VALUES($id,$kind,$name,'unverified',1,$now,$now)", ("$id", receipt.PrincipalId), ("$kind", kind), ("$name", displayName), ("$now", now));
        // The owner link is the only path OwnerAccount uses to find principals, so without it the
        // principal would never appear in any account view.
        Run(conn, tx, "INSERT INTO account_principals(account_id,principal_id,role) VALUES($account,$principal,'owner')", ("$account", receipt.AccountId), ("$principal", receipt.PrincipalId));
        tx.Commit();
        return receipt;
    }

    /// <summary>
    /// Returns the PEM a caller may verify signatures against, or null. An explicit device key id
    /// resolves only through the email device table. An account whose root key came through email
    /// sign-in is also resolved as a device, so its key stops working once that device expires or
    /// is revoked. Otherwise the registered root key is returned.
    /// </summary>
    public string? Key(string accountId, string? deviceKeyId = null)
    {
        Opaque(accountId, "account_id");
        using var db = store.Open();
        EnsureInitialized(db, null);
        if (deviceKeyId != null)
            return EmailDeviceKey(db, accountId, deviceKeyId);
        if (EmailRootIsDevice(db, accountId))
        {
            // For such accounts the stored public_key_sha256 doubles as the device key id, since
            // CompleteEmailCode writes the same Hash(pem) into both tables.
            var key = Scalar(db, null, "SELECT public_key_sha256 FROM accounts WHERE account_id=$id", ("$id", accountId)) as string;
            return key == null ? null : EmailDeviceKey(db, accountId, key);
        }
        // Only revoked is excluded here, so a pending or paused account still yields its root key.
        return Scalar(db, null, "SELECT public_key_pem FROM accounts WHERE account_id=$id AND status<>'revoked'", ("$id", accountId)) as string;
    }
    /// <summary>
    /// The public wrappers open their own connection and a deferred transaction, so the account
    /// row, email link and principals are read from one snapshot.
    /// </summary>
    public IntentOwnerAccountView OwnerAccount(string accountId)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: true); var view = OwnerAccount(db, tx, accountId); tx.Commit(); return view;
    }

    public IntentOwnerAccountView RequireL1(string accountId)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: true); var view = RequireL1(db, tx, accountId); tx.Commit(); return view;
    }

    public IntentPrincipalAccountView RequireL2(string accountId, string principalId)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: true); var view = RequireL2(db, tx, accountId, principalId); tx.Commit(); return view;
    }

    /// <summary>
    /// Assurance already requires active status and effective contact; the extra status test keeps
    /// pending and paused accounts out with the same 403.
    /// </summary>
    internal IntentOwnerAccountView RequireL1(
        SqliteConnection db,
        SqliteTransaction tx,
        string accountId)
    {
        var account = OwnerAccount(db, tx, accountId);
        // Both label forms are accepted, but OwnerAccount only ever produces the one matching this
        // instance's testOnly.
        if (account.Status != "active" ||
            account.Assurance is not ("L1" or "L1_test_only"))
            throw Fault(
                "intent_l1_required",
                "Verified account control and contact are required; pending key registration does not grant L1.",
                403);
        return account;
    }

    internal IntentPrincipalAccountView RequireL2(
        SqliteConnection db,
        SqliteTransaction tx,
        string accountId,
        string principalId)
    {
        Opaque(principalId, "principal_id");
        var account = RequireL1(db, tx, accountId);
        // OwnerAccount lists only principals linked to this account as owner, so a valid principal
        // id of another account is reported as not found. The account and principal primary key
        // rules out duplicates for SingleOrDefault.
        var principal = account.Principals.SingleOrDefault(p => p.PrincipalId == principalId)
            ?? throw Fault("not_found", "The principal is unavailable.", 404);
        if (principal.Assurance is not ("L2" or "L2_test_only"))
            throw Fault("intent_l2_required", "An independently reviewed principal identity is required; email or key control is not L2.", 403);
        return principal;
    }

    /// <summary>
    /// Builds the account view and derives assurance. L1 needs status active and an effective
    /// contact. Each principal gets L2 only if the account itself qualifies and the principal's own
    /// verification is effective.
    /// </summary>
    internal IntentOwnerAccountView OwnerAccount(SqliteConnection db, SqliteTransaction tx, string accountId)
    {
        Opaque(accountId, "account_id"); EnsureInitialized(db, tx);
        string email, status, contact; string? contactSource, contactVerifiedAt, contactExpires;
        int version;
        using (var cmd = Store.Cmd(db, "SELECT email,status,contact_status,contact_verification_source,contact_verified_at,contact_expires_at,version FROM accounts WHERE account_id=$id", ("$id", accountId)))
        {
            cmd.Transaction = tx;
            using var row = cmd.ExecuteReader(); if (!row.Read()) throw Fault("not_found", "The account is unavailable.", 404);
            email = row.GetString(0); status = row.GetString(1); contact = row.GetString(2); contactSource = Nullable(row, 3); contactVerifiedAt = Nullable(row, 4); contactExpires = Nullable(row, 5); version = row.GetInt32(6);
        }
        // An email sign-in link for the current address overrides the stored contact source and
        // time and clears the expiry, because email verification carries none. If the account
        // email has since changed, no link matches and the stored operator values are used.
        if (EmailContactVerification(db, tx, accountId, email, contact) is var (emailSource, emailVerifiedAt))
        {
            contactSource = emailSource;
            contactVerifiedAt = emailVerifiedAt;
            contactExpires = null;
        }
        // Example: status active, contact verified, source email_otp and no expiry in a
        // real-review store gives L1; a synthetic_fixture source in that store does not, because
        // Effective expects manual_evidence there.
        var accountVerified = status == "active" && ContactEffective(contact, contactSource, contactExpires);
        var principals = new List<IntentPrincipalAccountView>();
        using (var cmd = Store.Cmd(db, "SELECT p.principal_id,p.kind,p.display_name,p.verification_status,p.verification_source,p.verified_at,p.verification_expires_at,p.version FROM principals p JOIN account_principals ap ON ap.principal_id=p.principal_id WHERE ap.account_id=$id AND ap.role='owner' ORDER BY p.principal_id", ("$id", accountId)))
        {
            cmd.Transaction = tx;
            using var values = cmd.ExecuteReader();
            while (values.Read())
            {
                var source = Nullable(values, 4);
                var expires = Nullable(values, 6);
                // Unparsable dates become null through Date. For the expiry this matters in
                // Effective, where a non-null value that cannot be parsed fails the comparison and
                // counts as expired.
                principals.Add(new IntentPrincipalAccountView(values.GetString(0), values.GetString(1), values.GetString(2), values.GetString(3), source, Date(Nullable(values, 5)), Date(expires), values.GetInt32(7), accountVerified && Effective(values.GetString(3), source, expires) ? (testOnly ? "L2_test_only" : "L2") : "not_L2", testOnly));
            }
        }
        return new IntentOwnerAccountView(accountId, email, status, contact, contactSource, Date(contactVerifiedAt), Date(contactExpires), version, accountVerified ? (testOnly ? "L1_test_only" : "L1") : "not_L1", testOnly, principals.ToArray());
    }

    /// <summary>
    /// Records an operator decision on contact control. Validation runs before the database opens.
    /// The expected version is checked against the read view and again in the UPDATE's WHERE, so a
    /// concurrent change either fails Version or updates zero rows.
    /// </summary>
    internal IntentOwnerAccountView ReviewContactForOperator(
        string accountId,
        int expectedVersion,
        string decision,
        IntentOperatorVerification audit)
    {
        // The audit method must be email_control; a verified decision also requires any expiry to
        // lie in the future.
        ReviewDecision(decision); Audit(audit, "email_control", decision == "verified");
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        var account = OwnerAccount(db, tx, accountId); Version(account.Version, expectedVersion);
        if (account.Status == "revoked") throw Fault("intent_account_revoked", "A revoked account cannot be verified.", 409);
        // The CASE expressions copy evidence fields only for verified. A revoked decision keeps
        // the earlier source and times but sets contact_status revoked, which ContactEffective
        // treats as not verified. A pending account becomes active only on verification; a paused
        // one stays paused.
        var changed = Run(db, tx, "UPDATE accounts SET contact_status=$decision,\n contact_verification_source=CASE WHEN $decision='verified' THEN $source ELSE contact_verification_source END,\n contact_verified_at=CASE WHEN $decision='verified' THEN $checked ELSE contact_verified_at END,\n contact_expires_at=CASE WHEN $decision='verified' THEN $expires ELSE contact_expires_at END,\n status=CASE WHEN status='pending' AND $decision='verified' THEN 'active' ELSE status END,version=version+1,updated_at=$now\nWHERE account_id=$id AND version=$version", ("$decision", decision), ("$source", audit.Source), ("$checked", audit.CheckedAt.ToString("O")), ("$expires", audit.ExpiresAt?.ToString("O")), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$id", accountId), ("$version", expectedVersion));
        if (changed != 1) throw Conflict();
        // The event records expectedVersion and its successor, matching the version bump just
        // made.
        Event(db, tx, accountId, null, "contact", decision, audit, expectedVersion);
        // Re-read inside the same transaction, so the returned view shows the new version and
        // recomputed assurance.
        var updated = OwnerAccount(db, tx, accountId); tx.Commit(); return updated;
    }

    /// <summary>
    /// Kind is read first because the required audit method depends on it: organization principals
    /// need organization_and_representative, individuals need individual_identity.
    /// </summary>
    internal IntentPrincipalAccountView ReviewPrincipalForOperator(
        string principalId,
        int expectedVersion,
        string decision,
        IntentOperatorVerification audit)
    {
        Opaque(principalId, "principal_id"); ReviewDecision(decision);
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false); EnsureInitialized(db, tx);
        string kind; int version;
        using (var cmd = Store.Cmd(db, "SELECT kind,version FROM principals WHERE principal_id=$id", ("$id", principalId)))
        {
            cmd.Transaction = tx;
            using var row = cmd.ExecuteReader(); if (!row.Read()) throw Fault("not_found", "The principal is unavailable.", 404);
            kind = row.GetString(0); version = row.GetInt32(1);
        }
        Audit(audit, kind == "organization" ? "organization_and_representative" : "individual_identity", decision == "verified");
        Version(version, expectedVersion);
        var changed = Run(db, tx, "UPDATE principals SET verification_status=$decision,verification_source=CASE WHEN $decision='verified' THEN $source ELSE verification_source END,verified_at=CASE WHEN $decision='verified' THEN $checked ELSE verified_at END,verification_expires_at=CASE WHEN $decision='verified' THEN $expires ELSE verification_expires_at END,version=version+1,updated_at=$now WHERE principal_id=$id AND version=$version", ("$decision", decision), ("$source", audit.Source), ("$checked", audit.CheckedAt.ToString("O")), ("$expires", audit.ExpiresAt?.ToString("O")), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$id", principalId), ("$version", expectedVersion));
        if (changed != 1) throw Conflict();
        Event(db, tx, null, principalId, "principal", decision, audit, expectedVersion);
        // The view comes from the first owning account by id order; the principal's assurance in
        // it still depends on that account being L1.
        var account = Scalar(db, tx, "SELECT account_id FROM account_principals WHERE principal_id=$id AND role='owner' ORDER BY account_id LIMIT 1", ("$id", principalId)) as string ?? throw Fault("intent_principal_owner", "The principal has no owner association.", 409);
        var view = OwnerAccount(db, tx, account).Principals.Single(p => p.PrincipalId == principalId); tx.Commit(); return view;
    }

    /// <summary>
    /// Changes account status under the same version and audit rules. Revoked is final, and
    /// activation requires an effective contact.
    /// </summary>
    internal IntentOwnerAccountView SetAccountStatusForOperator(
        string accountId,
        int expectedVersion,
        string status,
        IntentOperatorVerification audit)
    {
        if (status is not ("active" or "paused" or "revoked"))
            throw Fault("intent_account_status", "Use active, paused or revoked.");
        // verified: false means the expiry only has to follow the check time and may already have
        // passed.
        Audit(audit, "account_status", verified: false);
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        var current = OwnerAccount(db, tx, accountId); Version(current.Version, expectedVersion);
        if (current.Status == "revoked") throw Fault("intent_account_revoked", "A revoked account cannot be silently restored.", 409);
        // The view already includes any email-based source, so an account verified through email
        // sign-in can be reactivated, while one whose manual evidence has expired cannot.
        if (status == "active" && !ContactEffective(current.ContactStatus, current.ContactVerificationSource, current.ContactExpiresAt?.ToString("O")))
            throw Fault("intent_contact_required", "Activating an account cannot substitute for verified contact control.", 403);
        var changed = Run(db, tx, "UPDATE accounts SET status=$status,version=version+1,updated_at=$now WHERE account_id=$id AND version=$version", ("$status", status), ("$now", DateTimeOffset.UtcNow.ToString("O")), ("$id", accountId), ("$version", expectedVersion));
        if (changed != 1) throw Conflict();
        Event(db, tx, accountId, null, "account_status", status, audit, expectedVersion);
        var updated = OwnerAccount(db, tx, accountId); tx.Commit(); return updated;
    }

    /// <summary>
    /// Runs on every entry point: a missing or different schema stamp yields 503, and a mode
    /// mismatch yields 409.
    /// </summary>
    private void EnsureInitialized(SqliteConnection db, SqliteTransaction? tx)
    {
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k=$k", ("$k", SchemaKey)) as string != SchemaVersion)
            throw Fault("intent_accounts_not_initialized", "Explicit backed-up account initialization is required.", 503);
        if (Scalar(db, tx, "SELECT v FROM meta WHERE k=$k", ("$k", ModeKey)) as string != (testOnly ? "test_only" : "real_review"))
            throw Fault("intent_accounts_mode_mismatch", "Synthetic verification is confined to its explicitly initialized test-only database.", 409);
    }

    /// <summary>
    /// Example: in a real-review store, verified with manual_evidence and an expiry one day ahead
    /// is effective; the same with synthetic_fixture, or with an expiry already passed, is not.
    /// </summary>
    private bool Effective(string state, string? source, string? expires) =>
        state == "verified" && source == (testOnly ? "synthetic_fixture" : "manual_evidence") &&
        (expires == null || Date(expires) is { } value && value > DateTimeOffset.UtcNow);

    /// <summary>
    /// Accepts the email source of the current mode as well as operator evidence. The expiry test
    /// is repeated so it also covers the email source, though OwnerAccount nulls the expiry in that
    /// case.
    /// </summary>
    private bool ContactEffective(string state, string? source, string? expires) =>
        state == "verified" &&
        (source == (testOnly ? "email_otp_fixture" : "email_otp") || Effective(state, source, expires)) &&
        (expires == null || Date(expires) is { } value && value > DateTimeOffset.UtcNow);

    /// <summary>
    /// Validates operator evidence before anything is written. Examples: CheckedAt six minutes
    /// ahead fails the five-minute allowance, ExpiresAt equal to CheckedAt fails, and for a
    /// verified decision an expiry already past fails even when it follows CheckedAt.
    /// </summary>
    private void Audit(IntentOperatorVerification? audit, string method, bool verified)
    {
        if (audit == null)
            throw Fault("intent_verification_evidence_required", "An actual reviewer, opaque evidence reference and check time are required.");
        Opaque(audit.Reviewer, "reviewer");
        Opaque(audit.EvidenceRef, "evidence_ref");
        if (audit.Source != (testOnly ? "synthetic_fixture" : "manual_evidence") ||
            audit.Method != method ||
            audit.CheckedAt == default ||
            audit.CheckedAt > DateTimeOffset.UtcNow.AddMinutes(5) ||
            (audit.ExpiresAt is { } expires && (expires <= audit.CheckedAt || (verified && expires <= DateTimeOffset.UtcNow))))
            throw Fault("intent_verification_audit_invalid", "Use a matching actual check method, source and valid check/expiry times; test fixtures are not real verification.");
    }

    /// <summary>
    /// Appends one audit row. previous and previous + 1 mirror the version bump of the caller's
    /// UPDATE, and the callers here set exactly one of accountId and principalId.
    /// </summary>
    private static void Event(
        SqliteConnection db,
        SqliteTransaction tx,
        string? accountId,
        string? principalId,
        string target,
        string decision,
        IntentOperatorVerification audit,
        int previous)
    {
        Run(
            db,
            tx,
            """
INSERT INTO intent_verification_events(event_id,account_id,principal_id,target_type,decision,source,method,reviewer,evidence_ref,checked_at,expires_at,recorded_at,previous_version,new_version)
VALUES($id,$account,$principal,$target,$decision,$source,$method,$reviewer,$evidence,$checked,$expires,$now,$old,$new)
""",
            ("$id", Id("verify-")),
            ("$account", accountId),
            ("$principal", principalId),
            ("$target", target),
            ("$decision", decision),
            ("$source", audit.Source),
            ("$method", audit.Method),
            ("$reviewer", audit.Reviewer),
            ("$evidence", audit.EvidenceRef),
            ("$checked", audit.CheckedAt.ToString("O")),
            ("$expires", audit.ExpiresAt?.ToString("O")),
            ("$now", DateTimeOffset.UtcNow.ToString("O")),
            ("$old", previous),
            ("$new", previous + 1));
    }

    /// <summary>
    /// Cheap text checks run first: a 2048-character cap, the PUBLIC KEY header, and no PRIVATE
    /// marker anywhere. The key is then parsed and re-encoded, so storage and hashing use one
    /// canonical PEM form.
    /// </summary>
    private static string CanonicalPublicKey(string pem)
    {
        if (pem == null || pem.Length > 2048 || !pem.StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal) || pem.Contains("PRIVATE", StringComparison.Ordinal))
            throw Fault("intent_public_key_required", "Supply only a P-256 public key; never a private key.");
        try
        {
            return PemEncoding.WriteString("PUBLIC KEY", NodeIdentityKey.SubjectPublicKeyInfo(pem));
        }
        // A readable key on another curve is refused with CryptographicException, unreadable input with ArgumentException.
        catch (CryptographicException) { throw Fault("intent_p256_required", "A P-256 public key is required."); }
        catch (ArgumentException)
        {
            throw Fault("intent_public_key_invalid", "The P-256 public key could not be read.");
        }
    }

    private static string Email(string value)
    {
        if (value == null || value.Length is < 3 or > 254 || value != value.Trim() || value.Any(char.IsWhiteSpace) || !MailAddress.TryCreate(value, out var address) || address.Address != value || !address.Host.Contains('.'))
            throw Fault("intent_email_invalid", "Use an email address without display names or whitespace; this does not verify it.");
        return $"{address.User}@{address.Host.ToLowerInvariant()}";
    }

    /// <summary>
    /// Control characters fail anywhere. The minimum applies after trimming but the maximum to the
    /// untrimmed value. Example with 1 and 120: "  Ann  " returns Ann, and 119 letters plus two
    /// spaces fail.
    /// </summary>
    private static string Text(string value, int min, int max, string field)
    {
        if (value == null || value.Any(char.IsControl) || value.Trim().Length < min || value.Length > max)
            throw Fault("intent_account_field_invalid", $"Invalid {field} length or characters.");
        return value.Trim();
    }

    /// <summary>
    /// Requires 8 to 160 characters, an alphanumeric first character, then only letters, digits,
    /// dot, underscore, colon or hyphen. Example: anything with a slash or space fails, while ids
    /// from Id pass.
    /// </summary>
    private static void Opaque(string value, string field)
    {
        if (value == null || value.Length is < 8 or > 160 || !Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9._:-]*$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            throw Fault("intent_account_reference_invalid", $"Use an opaque {field} reference, never private source text or a URL.");
    }

    /// <summary>
    /// Decisions are limited to verified and revoked; nothing here resets a record back to
    /// unverified or pending.
    /// </summary>
    private static void ReviewDecision(string value)
    {
        if (value is not ("verified" or "revoked")) throw Fault("intent_verification_decision", "Use verified or revoked; a missing check must remain unverified.");
    }

    /// <summary>
    /// An expected version below 1 is refused outright, since stored versions start at 1 and the
    /// schema requires them to be positive.
    /// </summary>
    private static void Version(int actual, int expected) { if (expected < 1 || actual != expected) throw Conflict(); }
    private static ApiFault Conflict() => Fault("version_conflict", "The account or principal changed; read its current version before reviewing again.", 409);
    /// <summary>
    /// The "N" format gives 32 lowercase hex digits, so generated ids always satisfy Opaque.
    /// </summary>
    private static string Id(string prefix) => prefix + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Produces 64 lowercase hex digits, the shape EmailDeviceKey checks for device key ids.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static string? Nullable(SqliteDataReader row, int index) => row.IsDBNull(index) ? null : row.GetString(index);
    private static DateTimeOffset? Date(string? value) => value != null && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : null;
    /// <summary>
    /// Converts DBNull to null so callers can use as string and null tests; for example
    /// max(created_at) over no rows returns NULL.
    /// </summary>
    private static object? Scalar(
        SqliteConnection db,
        SqliteTransaction? tx,
        string sql,
        params (string, object?)[] parameters)
    {
        using var cmd = Store.Cmd(db, sql, parameters); cmd.Transaction = tx; var result = cmd.ExecuteScalar(); return result is DBNull ? null : result;
    }

    /// <summary>
    /// Returns the affected row count, which the optimistic version checks compare with 1.
    /// </summary>
    private static int Run(
        SqliteConnection db,
        SqliteTransaction? tx,
        string sql,
        params (string, object?)[] parameters)
    {
        using var cmd = Store.Cmd(db, sql, parameters); cmd.Transaction = tx; return cmd.ExecuteNonQuery();
    }

    private static ApiFault Fault(string code, string message, int status = 400) => new(status, code, message);

    private bool EmailReady(SqliteConnection db, SqliteTransaction? tx) =>
        Scalar(db, tx, "SELECT v FROM meta WHERE k=$k", ("$k", EmailSchemaKey)) as string == "1";

    /// <summary>
    /// The account stamps are checked first, so an email operation on a store without the account
    /// migration reports that migration rather than the email one.
    /// </summary>
    private void RequireEmailReady(SqliteConnection db, SqliteTransaction? tx)
    {
        EnsureInitialized(db, tx);
        if (!EmailReady(db, tx))
            throw Fault("email_login_not_initialized", "Email login requires its explicit backed-up migration.", 503);
    }

    /// <summary>
    /// Follows the same two-phase pattern as Initialize. The store must already be
    /// account-initialized and its intent_reader_floor accepted by IntentReaderCompatibility. When
    /// the email tables already exist, only the floor is raised if needed; otherwise a backup is
    /// taken and the four email tables are created.
    /// </summary>
    public object InitializeEmailLogin(string backupDestination)
    {
        using (var probe = store.Open())
        {
            EnsureInitialized(probe, null);
            var existingFloor = Scalar(probe, null, "SELECT v FROM meta WHERE k='intent_reader_floor'") as string;
            if (!IntentReaderCompatibility.SupportsFloor(existingFloor))
                throw Fault("intent_reader_incompatible", "A different private-data reader is required; no email state was changed.", 409);
            // The or patterns bind to existingFloor alone, so this returns early only when the
            // email tables exist and the floor is one of the listed values; no backup is taken
            // then.
            if (IntentReaderCompatibility.HasEmailDomain(probe, null) && existingFloor is "pelnoro.intent-privacy.v2" or "pelnoro.intent-publication.v1" or "pelnoro.content-moderation.v1" or "pelnoro.catalog-source.v1" or "pelnoro.catalog-evidence.v1" or "pelnoro.candidate-evidence.v1")
                return new { schemaVersion = 1, migrated = false, testOnly };
        }
        if (!Path.IsPathFullyQualified(backupDestination))
            throw Fault("intent_account_backup_required", "Use a new absolute consistent backup path.");
        store.Backup(backupDestination);
        using var conn = store.Open();
        using var tx = conn.BeginTransaction(deferred: false);
        EnsureInitialized(conn, tx);
        // The floor is read again under the write lock, because it may have changed since the
        // probe.
        var transactionFloor = Scalar(conn, tx, "SELECT v FROM meta WHERE k='intent_reader_floor'") as string;
        if (!IntentReaderCompatibility.SupportsFloor(transactionFloor))
            throw Fault("intent_reader_incompatible", "A different private-data reader is required; no email state was changed.", 409);
        if (IntentReaderCompatibility.HasEmailDomain(conn, tx))
        {
            if (transactionFloor is "pelnoro.intent-privacy.v2" or "pelnoro.intent-publication.v1" or "pelnoro.content-moderation.v1" or "pelnoro.catalog-source.v1" or "pelnoro.catalog-evidence.v1" or "pelnoro.candidate-evidence.v1")
                { tx.Commit(); return new { schemaVersion = 1, migrated = false, testOnly }; }
            // The upsert keeps an existing floor that is one of the five listed values and
            // otherwise writes the privacy floor, so the floor never moves back from those values.
            Run(conn, tx, "INSERT INTO meta(k,v) VALUES('intent_reader_floor',$floor) ON CONFLICT(k) DO UPDATE SET v=CASE WHEN meta.v IN('pelnoro.intent-publication.v1','pelnoro.content-moderation.v1','pelnoro.catalog-source.v1','pelnoro.catalog-evidence.v1','pelnoro.candidate-evidence.v1') THEN meta.v ELSE excluded.v END", ("$floor", "pelnoro.intent-privacy.v2"));
            tx.Commit();
            return new { schemaVersion = 1, migrated = false, privacyFloorUpdated = true, testOnly, nextStageAvailable = true };
        }
        // email_key is the fully lowercased address and maps to at most one account. Challenges
        // store only an HMAC of the code. Device rows are keyed by account and key hash, so the
        // schema alone allows one key under several accounts, which CompleteEmailCode rejects in
        // code.
        const string sql = """
CREATE TABLE intent_email_accounts(
 email_key TEXT PRIMARY KEY,account_id TEXT NOT NULL UNIQUE REFERENCES accounts(account_id),
 verification_source TEXT NOT NULL CHECK(verification_source IN('email_otp','email_otp_fixture')),
 verified_at TEXT NOT NULL,created_via_otp INTEGER NOT NULL CHECK(created_via_otp IN(0,1))
);
CREATE TABLE intent_email_challenges(
 challenge_id TEXT PRIMARY KEY,email_key TEXT NOT NULL,email TEXT NOT NULL,
 device_key_pem TEXT NOT NULL,device_key_id TEXT NOT NULL,code_mac TEXT NOT NULL,
 remember_device INTEGER NOT NULL CHECK(remember_device IN(0,1)),
 attempts INTEGER NOT NULL DEFAULT 0 CHECK(attempts>=0),
 state TEXT NOT NULL CHECK(state IN('reserved','sent','failed','consumed')),
 created_at TEXT NOT NULL,expires_at TEXT NOT NULL,completed_at TEXT
);
CREATE INDEX intent_email_resend ON intent_email_challenges(email_key,created_at);
CREATE TABLE intent_account_devices(
 account_id TEXT NOT NULL REFERENCES accounts(account_id),device_key_id TEXT NOT NULL,
 public_key_pem TEXT NOT NULL,created_at TEXT NOT NULL,expires_at TEXT NOT NULL,revoked_at TEXT,
 PRIMARY KEY(account_id,device_key_id)
);
CREATE INDEX intent_device_expiry ON intent_account_devices(expires_at);
CREATE TABLE intent_email_auth_events(
 event_id TEXT PRIMARY KEY,account_id TEXT REFERENCES accounts(account_id),
 challenge_id TEXT REFERENCES intent_email_challenges(challenge_id),device_key_id TEXT,
 action TEXT NOT NULL CHECK(action IN('email_verified','device_login','device_logout')),
 source TEXT NOT NULL CHECK(source IN('email_otp','email_otp_fixture')),recorded_at TEXT NOT NULL
);
CREATE INDEX intent_email_owner_events ON intent_email_auth_events(account_id,recorded_at,event_id);
""";
        Run(conn, tx, sql);
        Run(conn, tx, "INSERT INTO meta(k,v) VALUES($k,'1')", ("$k", EmailSchemaKey));
        Run(conn, tx, "INSERT INTO meta(k,v) VALUES('intent_reader_floor',$floor) ON CONFLICT(k) DO UPDATE SET v=CASE WHEN meta.v IN('pelnoro.intent-publication.v1','pelnoro.content-moderation.v1','pelnoro.catalog-source.v1','pelnoro.catalog-evidence.v1','pelnoro.candidate-evidence.v1') THEN meta.v ELSE excluded.v END", ("$floor", "pelnoro.intent-privacy.v2"));
        using (var check = Store.Cmd(conn, "PRAGMA foreign_key_check"))
        {
            check.Transaction = tx;
            using var values = check.ExecuteReader();
            if (values.Read()) throw Fault("email_login_integrity", "Email login migration failed foreign-key checks.", 409);
        }
        tx.Commit();
        return new { schemaVersion = 1, migrated = true, testOnly, nextStageAvailable = true };
    }

    /// <summary>
    /// Creates a challenge in the reserved state and returns the plain code for the caller to send.
    /// EmailSent must then mark it sent, because CompleteEmailCode accepts only sent challenges.
    /// Code, id and MAC are computed before the database opens.
    /// </summary>
    internal IntentEmailReservation ReserveEmailCode(string email, string proposedKey, bool remember, byte[] macKey, DateTimeOffset now, int dailyLimit)
    {
        email = Email(email); var emailKey = email.ToLowerInvariant();
        var pem = CanonicalPublicKey(proposedKey); var keyId = Hash(pem);
        // GetInt32(1_000_000) yields 0 to 999999, and D6 pads it, so 4271 becomes 004271.
        var id = Id("email-"); var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        // The MAC binds the code to challenge id, email key and device key id, so a code does not
        // verify for another device or address.
        var expires = now.AddMinutes(10); var mac = CodeMac(macKey, id, emailKey, keyId, code);
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false);
        RequireEmailReady(db, tx);
        // This is a budget across all addresses, counted from UTC midnight of now. Example: with
        // dailyLimit 100 and 100 challenges already created today, the next request fails with
        // 429.
        if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM intent_email_challenges WHERE created_at>=$day", ("$day", new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero).ToString("O")))) >= dailyLimit)
            throw Fault("email_channel_daily_limit", "The configured daily email budget is exhausted; existing signed-in accounts remain usable. No paid retry was attempted.", 429);
        var previous = Scalar(db, tx, "SELECT max(created_at) FROM intent_email_challenges WHERE email_key=$email", ("$email", emailKey)) as string;
        // Example: a previous challenge 45 seconds before now is later than now minus 60 seconds
        // and gets the cooldown 429; at 61 seconds it passes.
        if (Date(previous) is { } p && p > now.AddSeconds(-60)) throw Fault("email_code_cooldown", "Please wait before requesting another email code.", 429);
        // At most 10 challenges per address in the trailing hour. The counts here ignore state, so
        // failed and consumed challenges still count toward every limit.
        if (Convert.ToInt32(Scalar(db, tx, "SELECT count(*) FROM intent_email_challenges WHERE email_key=$email AND created_at>$after", ("$email", emailKey), ("$after", now.AddHours(-1).ToString("O")))) >= 10) throw Fault("email_code_rate_limited", "Please try email sign-in later.", 429);
        Run(db, tx, "INSERT INTO intent_email_challenges(challenge_id,email_key,email,device_key_pem,device_key_id,code_mac,remember_device,state,created_at,expires_at)\nVALUES($id,$emailkey,$email,$pem,$keyid,$mac,$remember,'reserved',$now,$expires)", ("$id", id), ("$emailkey", emailKey), ("$email", email), ("$pem", pem), ("$keyid", keyId), ("$mac", mac), ("$remember", remember ? 1 : 0), ("$now", now.ToString("O")), ("$expires", expires.ToString("O")));
        // The reservation repeats the 60-second cooldown and expiry so the caller can show them;
        // the plain code leaves only through this return value.
        tx.Commit(); return new(new(id, expires, 60, testOnly), email, code);
    }

    /// <summary>
    /// Moves only reserved challenges. A repeated call, or one for an unknown id, changes no row
    /// and raises no error. A failed send leaves the challenge unusable but still counted.
    /// </summary>
    internal void EmailSent(string challengeId, bool success)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false); RequireEmailReady(db, tx);
        Run(db, tx, "UPDATE intent_email_challenges SET state=$state WHERE challenge_id=$id AND state='reserved'", ("$state", success ? "sent" : "failed"), ("$id", challengeId)); tx.Commit();
    }

    /// <summary>
    /// Verifies a code and signs the device in. The account is resolved in order: an existing email
    /// link, then one legacy account with this address and recorded contact verification, then a
    /// pending account registered with this device key, and otherwise a new active account. The
    /// device is then attached, the challenge consumed and two events logged, all in one
    /// transaction.
    /// </summary>
    internal IntentEmailLoginReceipt CompleteEmailCode(string challengeId, string email, string proposedKey, string code, byte[] macKey, DateTimeOffset now)
    {
        // Inputs are normalized exactly as in ReserveEmailCode, so the recomputed email key and
        // device key id must equal the challenge row.
        Opaque(challengeId, "challenge_id"); email = Email(email); var emailKey = email.ToLowerInvariant(); var pem = CanonicalPublicKey(proposedKey); var keyId = Hash(pem);
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false); RequireEmailReady(db, tx);
        string challengeEmail, challengeDevice, challengeMac, challengeState, challengeExpires; int attempts, remember;
        using (var cmd = Store.Cmd(db, "SELECT email_key,device_key_id,code_mac,state,expires_at,attempts,remember_device FROM intent_email_challenges WHERE challenge_id=$id", ("$id", challengeId))) { cmd.Transaction = tx; using var r = cmd.ExecuteReader(); if (!r.Read()) throw BadEmailCode(); challengeEmail = r.GetString(0); challengeDevice = r.GetString(1); challengeMac = r.GetString(2); challengeState = r.GetString(3); challengeExpires = r.GetString(4); attempts = r.GetInt32(5); remember = r.GetInt32(6); }
        // Every reason shares BadEmailCode, so callers cannot tell an expired challenge from a
        // foreign one. The attempt count is checked before the code, so after five wrong codes
        // even the right one fails.
        if (challengeEmail != emailKey || challengeDevice != keyId || challengeState != "sent" || attempts >= 5 || Date(challengeExpires) is not { } expiresAt || expiresAt <= now)
            throw BadEmailCode();
        // Format is checked before the MAC. Either failure increments attempts and commits before
        // throwing, so the count survives the exception. FixedTimeEquals compares the hex MACs
        // without an early exit.
        if (code == null || code.Length != 6 || code.Any(c => c is < '0' or > '9') || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(challengeMac), Encoding.ASCII.GetBytes(CodeMac(macKey, challengeId, emailKey, keyId, code))))
        { Run(db, tx, "UPDATE intent_email_challenges SET attempts=attempts+1 WHERE challenge_id=$id", ("$id", challengeId)); tx.Commit(); throw BadEmailCode(); }
        var accountId = Scalar(db, tx, "SELECT account_id FROM intent_email_accounts WHERE email_key=$email", ("$email", emailKey)) as string;
        var createdViaOtp = false;
        if (accountId == null)
        {
            var candidates = new List<string>();
            // Matching is case-insensitive on the stored email and needs some recorded contact
            // verification. More than one match is refused, so historical accounts are never
            // merged.
            using (var lookup = Store.Cmd(db, "SELECT account_id FROM accounts WHERE lower(email)=$email AND (contact_verified_at IS NOT NULL OR contact_verification_source IS NOT NULL)", ("$email", emailKey)))
            {
                lookup.Transaction = tx; using var r = lookup.ExecuteReader();
                while (r.Read()) candidates.Add(r.GetString(0));
            }
            if (candidates.Count > 1) throw Fault("email_account_ambiguous", "This address has conflicting historical accounts; none was merged or changed. Use an existing authorized key while the conflict is resolved.", 409);
            if (candidates.Count == 1)
                accountId = candidates[0];
            else
            {
                // An account already holding this device key is reused only if it is pending with
                // the same address. Any other owner of the key is a conflict. createdViaOtp marks
                // the reuse, so Key later treats its root key as a device.
                using (var find = Store.Cmd(db, "SELECT account_id,email,status,contact_status FROM accounts WHERE public_key_sha256=$key", ("$key", keyId))) { find.Transaction = tx; using var r = find.ExecuteReader(); if (r.Read()) { if (r.GetString(1).ToLowerInvariant() != emailKey || r.GetString(2) != "pending" || r.GetString(3) != "pending") throw Fault("email_device_key_conflict", "Use a fresh device key for this email sign-in.", 409); accountId = r.GetString(0); createdViaOtp = true; } }
                if (accountId == null)
                {
                // The challenge id serves as the registration key and its hash as the digest,
                // which keeps the NOT NULL registration columns filled.
                accountId = Id("acct-"); var principalId = Id("principal-"); var stamp = now.ToString("O");
                var receipt = new IntentRegistrationReceipt(accountId, principalId, 1, 1, "active", testOnly ? "L1_test_only" : "L1", testOnly);
                // The new account is active with contact verified and a verification time but no
                // contact source; the email link written below supplies the source in
                // OwnerAccount.
                Run(db, tx, "INSERT INTO accounts(account_id,public_key_pem,public_key_sha256,email,status,contact_status,contact_verified_at,version,registration_key,registration_digest,registration_receipt_json,created_at,updated_at)\nVALUES($id,$pem,$hash,$email,'active','verified',$now,1,$reg,$digest,$receipt,$now,$now)", ("$id", accountId), ("$pem", pem), ("$hash", keyId), ("$email", email), ("$now", stamp), ("$reg", challengeId), ("$digest", Hash(challengeId)), ("$receipt", Json.String(receipt)));
                Run(db, tx, "INSERT INTO principals(principal_id,kind,display_name,verification_status,version,created_at,updated_at) VALUES($id,'individual','Member','unverified',1,$now,$now)", ("$id", principalId), ("$now", stamp));
                Run(db, tx, "INSERT INTO account_principals(account_id,principal_id,role) VALUES($account,$principal,'owner')", ("$account", accountId), ("$principal", principalId));
                createdViaOtp = true;
                }
            }
            // The state is checked before the link is written, so a paused or revoked account, or
            // a revoked contact, is never linked.
            var owner = OwnerAccount(db, tx, accountId); var state = owner.Status;
            if (state is "paused" or "revoked" || owner.ContactStatus == "revoked") throw Fault("email_account_unavailable", "Email sign-in cannot restore a paused or revoked account/contact.", 403);
            // email_key is the primary key, so each address links to one account, and later
            // sign-ins take the first lookup branch.
            Run(db, tx, "INSERT INTO intent_email_accounts(email_key,account_id,verification_source,verified_at,created_via_otp) VALUES($email,$id,$source,$now,$created)", ("$email", emailKey), ("$id", accountId), ("$source", testOnly ? "email_otp_fixture" : "email_otp"), ("$now", now.ToString("O")), ("$created", createdViaOtp ? 1 : 0));
        }
        // Repeated for every path, including accounts linked by an earlier sign-in, whose state
        // may have changed since.
        var auth = OwnerAccount(db, tx, accountId); {
        var state = auth.Status;
        if (state is "paused" or "revoked" || auth.ContactStatus == "revoked") throw Fault("email_account_unavailable", "Email sign-in cannot restore a paused or revoked account/contact.", 403); }
        // Throwing here rolls back everything since the last commit, including a link written in
        // this call.
        if (auth.Email.ToLowerInvariant() != emailKey) throw Fault("email_account_changed", "The account email changed; this challenge cannot attach a device.", 409);
        // The key must not be another account's root key or device; on the same account it is
        // refreshed below.
        if (Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM accounts WHERE public_key_sha256=$key AND account_id<>$id", ("$key", keyId), ("$id", accountId))) != 0 ||
            Convert.ToInt64(Scalar(db, tx, "SELECT count(*) FROM intent_account_devices WHERE device_key_id=$key AND account_id<>$id", ("$key", keyId), ("$id", accountId))) != 0)
            throw Fault("email_device_key_conflict", "Use a fresh device key for this email sign-in.", 409);
        // Devices last 30 days with remember set and 1 day otherwise.
        var deviceExpires = now.AddDays(remember == 1 ? 30 : 1);
        Run(db, tx, "UPDATE intent_email_accounts SET verified_at=$now WHERE account_id=$id", ("$now", now.ToString("O")), ("$id", accountId));
        // Sign-in also activates the account and verifies the contact. Times are set only where no
        // operator source exists, so operator evidence times are kept. The version bump makes an
        // operator's earlier read version stale.
        Run(db, tx, "UPDATE accounts SET status='active',contact_status='verified',contact_verified_at=CASE WHEN contact_verification_source IS NULL THEN $now ELSE contact_verified_at END,contact_expires_at=CASE WHEN contact_verification_source IS NULL THEN NULL ELSE contact_expires_at END,version=version+1,updated_at=$now WHERE account_id=$id", ("$now", now.ToString("O")), ("$id", accountId));
        // Signing in again with the same key extends the expiry and clears any earlier revocation.
        Run(db, tx, "INSERT INTO intent_account_devices(account_id,device_key_id,public_key_pem,created_at,expires_at) VALUES($id,$key,$pem,$now,$expires)\nON CONFLICT(account_id,device_key_id) DO UPDATE SET expires_at=excluded.expires_at,revoked_at=NULL", ("$id", accountId), ("$key", keyId), ("$pem", pem), ("$now", now.ToString("O")), ("$expires", deviceExpires.ToString("O")));
        // The state guard means a challenge is consumed once; the immediate transaction keeps a
        // parallel completion from passing the earlier check.
        Run(db, tx, "UPDATE intent_email_challenges SET state='consumed',completed_at=$now WHERE challenge_id=$id AND state='sent'", ("$now", now.ToString("O")), ("$id", challengeId));
        foreach (var action in new[] { "email_verified", "device_login" })
            Run(db, tx, "INSERT INTO intent_email_auth_events(event_id,account_id,challenge_id,device_key_id,action,source,recorded_at) VALUES($event,$id,$challenge,$key,$action,$source,$now)", ("$event", Id("email-event-")), ("$id", accountId), ("$challenge", challengeId), ("$key", keyId), ("$action", action), ("$source", testOnly ? "email_otp_fixture" : "email_otp"), ("$now", now.ToString("O")));
        // Principals come in id order, so First returns the lowest principal id; the assurance is
        // read after activation.
        var completed = OwnerAccount(db, tx, accountId); var principal = completed.Principals.First(); tx.Commit();
        return new(accountId, principal.PrincipalId, completed.Assurance, keyId, deviceExpires, testOnly);
    }

    /// <summary>
    /// OwnerAccount is called only for its checks, which validate the id and require the account to
    /// exist. Revoking an already revoked or unknown device updates no row and returns 404.
    /// </summary>
    public object RevokeEmailDevice(string accountId, string deviceKeyId)
    {
        using var db = store.Open(); using var tx = db.BeginTransaction(deferred: false); RequireEmailReady(db, tx); OwnerAccount(db, tx, accountId);
        var now = DateTimeOffset.UtcNow.ToString("O");
        if (Run(db, tx, "UPDATE intent_account_devices SET revoked_at=$now WHERE account_id=$id AND device_key_id=$key AND revoked_at IS NULL", ("$now", now), ("$id", accountId), ("$key", deviceKeyId)) != 1) throw Fault("email_device_unavailable", "This device is unavailable.", 404);
        // The logout event carries no challenge id, which its nullable column allows.
        Run(db, tx, "INSERT INTO intent_email_auth_events(event_id,account_id,device_key_id,action,source,recorded_at) VALUES($event,$id,$key,'device_logout',$source,$now)", ("$event", Id("email-event-")), ("$id", accountId), ("$key", deviceKeyId), ("$source", testOnly ? "email_otp_fixture" : "email_otp"), ("$now", now));
        tx.Commit(); return new { ok = true };
    }

    /// <summary>
    /// Returns the email link's source and time only when the contact is verified, the email tables
    /// exist, and the link matches the account's current address.
    /// </summary>
    private (string Source, string VerifiedAt)? EmailContactVerification(
        SqliteConnection db,
        SqliteTransaction tx,
        string accountId,
        string email,
        string contact)
    {
        if (contact != "verified" || !EmailReady(db, tx)) return null;
        using var cmd = Store.Cmd(db, "SELECT verification_source,verified_at FROM intent_email_accounts WHERE account_id=$id AND email_key=$email", ("$id", accountId), ("$email", email.ToLowerInvariant()));
        cmd.Transaction = tx; using var values = cmd.ExecuteReader(); return !values.Read() ? null : (values.GetString(0), values.GetString(1));
    }

    /// <summary>
    /// True when the email tables exist and the account was either created or adopted through a
    /// sign-in link, or has a device row whose id equals its root key hash.
    /// </summary>
    private bool EmailRootIsDevice(SqliteConnection db, string accountId)
    {
        return EmailReady(db, null) && Convert.ToInt64(Scalar(db, null, "SELECT count(*) FROM accounts a WHERE a.account_id=$id AND (EXISTS(SELECT 1 FROM intent_email_accounts e WHERE e.account_id=a.account_id AND e.created_via_otp=1) OR EXISTS(SELECT 1 FROM intent_account_devices d WHERE d.account_id=a.account_id AND d.device_key_id=a.public_key_sha256))", ("$id", accountId))) == 1;
    }

    /// <summary>
    /// Ids that do not have the shape of Hash output, 64 lowercase hex digits, return null without
    /// a query. A returned device must be unrevoked, unexpired by string comparison of timestamps,
    /// and belong to an active account.
    /// </summary>
    private string? EmailDeviceKey(SqliteConnection db, string accountId, string keyId)
    {
        if (!EmailReady(db, null) || keyId.Length != 64 || keyId.Any(c => !char.IsAsciiHexDigitLower(c))) return null;
        return Scalar(db, null, "SELECT d.public_key_pem FROM intent_account_devices d JOIN accounts a ON a.account_id=d.account_id WHERE d.account_id=$id AND d.device_key_id=$key AND d.revoked_at IS NULL AND d.expires_at>$now AND a.status='active'", ("$id", accountId), ("$key", keyId), ("$now", DateTimeOffset.UtcNow.ToString("O"))) as string;
    }
    /// <summary>
    /// Fields are joined with newlines, so each field's boundaries are fixed in the MAC input.
    /// </summary>
    private static string CodeMac(byte[] secret, string id, string email, string keyId, string code) => Convert.ToHexStringLower(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{id}\n{email}\n{keyId}\n{code}")));
    /// <summary>
    /// Uses 401 and one message for every failure, so the response does not reveal which check
    /// failed.
    /// </summary>
    private static ApiFault BadEmailCode() => Fault("email_code_invalid", "The code is invalid, expired, exhausted, already used, or belongs to a different sign-in request.", 401);
}
