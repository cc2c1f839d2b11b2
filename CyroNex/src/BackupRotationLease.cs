/*
 * Two small holders used around rotation. The lease pairs an identity folder with an open lock
 * stream, and disposing the lease closes that stream. The journal state keeps the recovered
 * operation id, identity, three backup flags and commit flag as read-only values set once by its
 * constructor.
 */
using System;
using System.IO;

namespace CyroNex;

/// <summary>
/// Holds the per-identity lock while the newly committed rotation is cleaned up.
/// </summary>
internal sealed class BackupRotationLease : IDisposable
{
    private readonly FileStream _lockStream;

    internal string IdentityDirectory { get; }

    internal BackupRotationLease(string identityDirectory, FileStream lockStream)
    {
        IdentityDirectory = identityDirectory;
        // The lease takes over the stream passed in. Dispose closes it, which releases the lock,
        // and a null stream is tolerated.
        _lockStream = lockStream;
    }

    public void Dispose()
    {
        _lockStream?.Dispose();
    }
}

/// <summary>An immutable copy of the recovered rotation decision.</summary>
internal sealed class BackupRotationJournalState
{
    internal Guid OperationId { get; }
    internal string StableIdentity { get; }
    internal bool HadBackup1 { get; }
    internal bool HadBackup2 { get; }
    internal bool HadBackup3 { get; }
    internal bool IsCommitted { get; }

    internal BackupRotationJournalState(
        Guid operationId,
        string stableIdentity,
        bool hadBackup1,
        bool hadBackup2,
        bool hadBackup3,
        bool isCommitted)
    {
        OperationId = operationId;
        StableIdentity = stableIdentity;
        HadBackup1 = hadBackup1;
        HadBackup2 = hadBackup2;
        HadBackup3 = hadBackup3;
        IsCommitted = isCommitted;
    }
}
