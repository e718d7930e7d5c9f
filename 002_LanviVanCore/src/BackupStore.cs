/*
 * Records describing backed-up files and their stored versions, with sizes, timestamps and SHA-256
 * hashes.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Text.Json.Serialization;

namespace LanviVan.Core;

public sealed record BackupFile(string Path, DateTimeOffset LastBackup, long Size, int Versions, bool ExistsNow);
public sealed record BackupVersion(long Id, string Path, DateTimeOffset Time, long Size, string Sha256);
