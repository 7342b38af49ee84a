/*
 * Immutable records, with value equality, for a manifest holding locale, UI mode, chunk size and
 * an asset array.
 */
namespace Brivilix.Launcher;

public sealed record DesktopManifest(string Locale, string LocaleVersion, string UiMode, int ChunkSize, DesktopAsset[] Fs);

public sealed record DesktopAsset(string Path, string Url, long Length, string[] ChunkHashes, bool Required, string Sha256);
