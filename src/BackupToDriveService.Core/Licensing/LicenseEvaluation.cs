/*
 * Holds the result of a license check as init-only properties, so values are fixed once an object
 * initializer sets them; BackupsAllowed carries the yes/no answer, and every nullable field stays
 * null unless the initializer sets it.
 */
using System.Security.Cryptography;
using BackupToDriveService.Core.Models;

namespace BackupToDriveService.Core.Licensing;

public sealed class LicenseEvaluation
{
    public string Headline { get; init; } = string.Empty;

    public LicenseState State { get; init; }

    public LicenseIssue Issue { get; init; }

    public bool BackupsAllowed { get; init; }

    public string? Detail { get; init; }

    public string? LicenseId { get; init; }

    public string? Customer { get; init; }

    public LicenseEdition? Edition { get; init; }

    public int? MaxJobs { get; init; }

    public DateTimeOffset? ExpiresUtc { get; init; }

    public DateTimeOffset? GraceEndsUtc { get; init; }

    public int? DaysLeft { get; init; }

    public string? MismatchDescription { get; init; }

    public bool ClockLooksRolledBack { get; init; }
}
