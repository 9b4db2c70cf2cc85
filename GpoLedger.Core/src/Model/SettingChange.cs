/*
 * Immutable record of one setting difference at a path, with nullable old and new values.
 */
namespace GpoLedger.Core.Model;

public sealed record SettingChange(ChangeKind Kind, string Path, string? Old, string? New);
