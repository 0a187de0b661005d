using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RalmeLix.Fmi.Common;

/// <summary>
/// Disposable handle to an extracted `.fmu` zip. Owns a temporary SCRATCH directory
/// that holds the unzipped contents. The directory is removed on <see cref="Dispose"/>.
/// </summary>
public sealed class FmuArchive : IDisposable
{
    private bool _disposed;

    private FmuArchive(string rootPath, IReadOnlyList<string> platforms)
    {
        RootPath = rootPath;
        Platforms = platforms;
    }

    /// <summary>Absolute path to the extracted root (contains modelDescription.xml + binaries/).</summary>
    public string RootPath { get; }

    /// <summary>Path to modelDescription.xml inside the extracted root.</summary>
    public string ModelDescriptionPath => Path.Combine(RootPath, "modelDescription.xml");

    /// <summary>Path to the FMU resources directory (optional per FMI 2.0).</summary>
    public string ResourcesPath => Path.Combine(RootPath, "resources");

    /// <summary>Directory names inside <c>binaries/</c>, ordered alphabetically (e.g. "win64").</summary>
    public IReadOnlyList<string> Platforms { get; }

    /// <summary>
    /// Extract <paramref name="fmuPath"/> into a fresh temporary directory and returns a handle.
    /// The caller must <see cref="Dispose"/> the handle exactly once to release the directory.
    /// </summary>
    public static FmuArchive Open(string fmuPath)
    {
        if (string.IsNullOrWhiteSpace(fmuPath))
        {
            throw new ArgumentException("FMU path must be provided.", nameof(fmuPath));
        }

        if (!File.Exists(fmuPath))
        {
            throw new FileNotFoundException("FMU file not found.", fmuPath);
        }

        var scratchRoot = Path.Combine(Path.GetTempPath(), "RalmeLix", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratchRoot);

        try
        {
            ZipFile.ExtractToDirectory(fmuPath, scratchRoot);
        }
        catch
        {
            TryDelete(scratchRoot);
            throw;
        }

        var platforms = DiscoverPlatforms(scratchRoot);
        return new FmuArchive(scratchRoot, platforms);
    }

    /// <summary>Resolves the path to the win64 native DLL for the given model identifier.</summary>
    public string GetNativeLibraryPath(string modelIdentifier)
    {
        if (string.IsNullOrWhiteSpace(modelIdentifier))
        {
            throw new ArgumentException("Model identifier must be provided.", nameof(modelIdentifier));
        }

        // FMI 2.0 places Windows 64-bit binaries at binaries/win64/<ModelIdentifier>.dll.
        return Path.Combine(RootPath, "binaries", "win64", modelIdentifier + ".dll");
    }

    private static IReadOnlyList<string> DiscoverPlatforms(string root)
    {
        var binariesPath = Path.Combine(root, "binaries");
        if (!Directory.Exists(binariesPath))
        {
            return Array.Empty<string>();
        }

        return Directory.GetDirectories(binariesPath)
            .Select(d => Path.GetFileName(d))
            .Where(n => !string.IsNullOrEmpty(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        TryDelete(RootPath);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Swallow: scratch cleanup is best-effort.
        }
    }
}
