/*
 * The native FMI 2.0 backend's entry: reads a model's metadata from its archive, or opens the
 * archive, loads the model's shared library and hands both to a NativeFmuInstance.
 */
using System.Runtime.InteropServices;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;
using RalmeLix.Fmi.Common;

namespace RalmeLix.Fmi.Fmi2;

/// <summary>
/// Loads FMI 2.0 Co-Simulation FMUs from disk through their native binary.
/// </summary>
public sealed class NativeFmuLoader : IFmuLoader
{
    /// <inheritdoc />
    public FmuMeta ReadMetadata(string fmuPath)
    {
        using var archive = FmuArchive.Open(fmuPath);
        return ModelDescriptionParser.Parse(archive.ModelDescriptionPath, archive.Platforms);
    }

    /// <inheritdoc />
    public IFmuInstance Load(string fmuPath)
    {
        var archive = FmuArchive.Open(fmuPath);
        try
        {
            var meta = ModelDescriptionParser.Parse(archive.ModelDescriptionPath, archive.Platforms);
            var libraryPath = archive.GetNativeLibraryPath(meta.ModelIdentifier);
            if (!File.Exists(libraryPath))
            {
                throw new FileNotFoundException(
                    $"The FMU holds no binary at '{libraryPath}' (platforms in the FMU: " +
                    $"{(meta.Platforms.Count == 0 ? "none" : string.Join(", ", meta.Platforms))}).", libraryPath);
            }

            return new NativeFmuInstance(meta, archive, NativeLibrary.Load(libraryPath));
        }
        catch
        {
            archive.Dispose();
            throw;
        }
    }
}
