/*
 * Exposes a loaded model's lifecycle, its stepping and typed value access by value reference. The
 * methods mirror the FMI 2.0 Co-Simulation functions, whose standard order is instantiate, set up
 * the experiment, enter and then exit initialization mode, step repeatedly, and terminate.
 */
using RalmeLix.Core.Models;

namespace RalmeLix.Core.Ports;

/// <summary>
/// Runtime interface to a loaded and instantiated FMI 2.0 Co-Simulation FMU.
/// </summary>
public interface IFmuInstance : IDisposable
{
    FmuMeta Meta { get; }
    void Instantiate();
    void SetupExperiment(double startTime, double? stopTime, double? tolerance);
    void EnterInitializationMode();
    void ExitInitializationMode();
    void DoStep(double currentCommunicationPoint, double stepSize);
    double GetReal(uint vr);
    void SetReal(uint vr, double value);
    int GetInteger(uint vr);
    void SetInteger(uint vr, int value);
    bool GetBoolean(uint vr);
    void SetBoolean(uint vr, bool value);
    string GetString(uint vr);
    void SetString(uint vr, string value);
    void Terminate();
    void Reset();
}
