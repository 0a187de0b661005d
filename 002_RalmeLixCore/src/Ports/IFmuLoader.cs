using RalmeLix.Core.Models;

namespace RalmeLix.Core.Ports;

/// <summary>
/// Loads FMI 2.0 Co-Simulation FMUs from disk (native or managed backend).
/// </summary>
public interface IFmuLoader
{
    /// <summary>
    /// Parses modelDescription.xml without instantiating the native binary.
    /// </summary>
    FmuMeta ReadMetadata(string fmuPath);

    /// <summary>
    /// Loads the FMU and returns an instance ready for instantiation.
    /// </summary>
    IFmuInstance Load(string fmuPath);
}
