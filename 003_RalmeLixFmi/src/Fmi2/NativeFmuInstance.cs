/*
 * One loaded FMI 2.0 Co-Simulation model: it binds the fmi2 functions of the model's shared
 * library once, then forwards each IFmuInstance call to them with the component made by
 * fmi2Instantiate. A status of fmi2Error or fmi2Fatal becomes an exception that names the function
 * and the status. The instance owns the extracted archive and the library until Dispose.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;
using RalmeLix.Fmi.Common;
using Serilog;

namespace RalmeLix.Fmi.Fmi2;

/// <summary>
/// Runtime access to an FMI 2.0 Co-Simulation FMU through its native binary.
/// </summary>
public sealed unsafe class NativeFmuInstance : IFmuInstance
{
    /// <summary>
    /// This is the fmi2Type value for co-simulation (fmi2ModelExchange is 0). It is passed to
    /// fmi2Instantiate so that the model is created for co-simulation.
    /// </summary>
    private const int CoSimulation = 1;

    /// <summary>
    /// The archive is disposed last in Dispose. The library path was taken from it by
    /// NativeFmuLoader, and the library itself is freed just before the archive.
    /// </summary>
    private readonly FmuArchive _archive;
    private readonly IntPtr _library;
    /// <summary>
    /// This is zero until Instantiate succeeds and again after Dispose. Component and Terminate
    /// read it to tell whether a model instance exists.
    /// </summary>
    private IntPtr _component;
    /// <summary>The fmi2CallbackFunctions struct, kept in unmanaged memory while the model may use it.</summary>
    private IntPtr _callbacks;

    /// <summary>
    /// The function pointers are bound once in the constructor and follow the fmi2 C prototypes:
    /// each fmi2Status comes back as int, fmi2Boolean is int, fmi2ValueReference is uint and size_t
    /// is nuint.
    /// </summary>
    private readonly delegate* unmanaged[Cdecl]<IntPtr, int, IntPtr, IntPtr, IntPtr, int, int, IntPtr> _instantiate;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, void> _freeInstance;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, int, double, double, int, double, int> _setupExperiment;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, int> _enterInitializationMode;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, int> _exitInitializationMode;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, int> _terminate;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, int> _reset;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, double, double, int, int> _doStep;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, double*, int> _getReal;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, double*, int> _setReal;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int> _getInteger;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int> _setInteger;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int> _getBoolean;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int> _setBoolean;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, IntPtr*, int> _getString;
    private readonly delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, IntPtr*, int> _setString;

    /// <summary>Binds the fmi2 functions; a missing export frees the library and throws.</summary>
    internal NativeFmuInstance(FmuMeta meta, FmuArchive archive, IntPtr library)
    {
        Meta = meta;
        _archive = archive;
        _library = library;
        // If an export is missing, the constructor frees only the library. The archive is disposed
        // by the catch in NativeFmuLoader.Load, which gets the rethrown exception.
        try
        {
            _instantiate = (delegate* unmanaged[Cdecl]<IntPtr, int, IntPtr, IntPtr, IntPtr, int, int, IntPtr>)Bind("fmi2Instantiate");
            _freeInstance = (delegate* unmanaged[Cdecl]<IntPtr, void>)Bind("fmi2FreeInstance");
            _setupExperiment = (delegate* unmanaged[Cdecl]<IntPtr, int, double, double, int, double, int>)Bind("fmi2SetupExperiment");
            _enterInitializationMode = (delegate* unmanaged[Cdecl]<IntPtr, int>)Bind("fmi2EnterInitializationMode");
            _exitInitializationMode = (delegate* unmanaged[Cdecl]<IntPtr, int>)Bind("fmi2ExitInitializationMode");
            _terminate = (delegate* unmanaged[Cdecl]<IntPtr, int>)Bind("fmi2Terminate");
            _reset = (delegate* unmanaged[Cdecl]<IntPtr, int>)Bind("fmi2Reset");
            _doStep = (delegate* unmanaged[Cdecl]<IntPtr, double, double, int, int>)Bind("fmi2DoStep");
            _getReal = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, double*, int>)Bind("fmi2GetReal");
            _setReal = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, double*, int>)Bind("fmi2SetReal");
            _getInteger = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int>)Bind("fmi2GetInteger");
            _setInteger = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int>)Bind("fmi2SetInteger");
            _getBoolean = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int>)Bind("fmi2GetBoolean");
            _setBoolean = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, int*, int>)Bind("fmi2SetBoolean");
            _getString = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, IntPtr*, int>)Bind("fmi2GetString");
            _setString = (delegate* unmanaged[Cdecl]<IntPtr, uint*, nuint, IntPtr*, int>)Bind("fmi2SetString");
        }
        catch
        {
            NativeLibrary.Free(library);
            throw;
        }
    }

    public FmuMeta Meta { get; }

    /// <summary>
    /// NativeLibrary.GetExport throws when the name is not exported, so a model missing any one of
    /// these functions cannot be loaded.
    /// </summary>
    private IntPtr Bind(string name) => NativeLibrary.GetExport(_library, name);

    /// <summary>The component made by fmi2Instantiate; the calls below need one.</summary>
    private IntPtr Component => _component != IntPtr.Zero
        ? _component
        : throw new InvalidOperationException("The FMU is not instantiated.");

    /// <summary>
    /// Only statuses 3 and 4 throw, so 0, 1, 2 and 5 all return normally. For example, DoStep
    /// getting 3 throws "fmi2DoStep returned fmi2Error."
    /// </summary>
    private static void Check(string function, int status)
    {
        // fmi2Warning and fmi2Discard pass; fmi2Error (3) and fmi2Fatal (4) fail the call.
        if (status is 3 or 4)
        {
            throw new InvalidOperationException($"{function} returned {(status == 3 ? "fmi2Error" : "fmi2Fatal")}.");
        }
    }

    /// <summary>
    /// Instantiate must come first. Every call except Terminate and Dispose reads Component, which
    /// throws while no instance exists. A second call after success does nothing.
    /// </summary>
    public void Instantiate()
    {
        if (_component != IntPtr.Zero) return;
        // Kept from an earlier attempt whose fmi2Instantiate returned no instance.
        if (_callbacks == IntPtr.Zero) _callbacks = Marshal.AllocHGlobal(5 * IntPtr.Size);
        // The block holds the five pointer-sized fields of fmi2CallbackFunctions: logger,
        // allocateMemory, freeMemory, stepFinished and componentEnvironment. The callbacks are
        // static UnmanagedCallersOnly methods, so their addresses stay valid with no delegate to
        // keep alive.
        var slots = (IntPtr*)_callbacks;
        slots[0] = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, int, IntPtr, IntPtr, void>)&OnLog;
        slots[1] = (IntPtr)(delegate* unmanaged[Cdecl]<nuint, nuint, IntPtr>)&Allocate;
        slots[2] = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, void>)&Free;
        slots[3] = IntPtr.Zero; // stepFinished: steps run synchronously
        slots[4] = IntPtr.Zero; // componentEnvironment

        var name = Marshal.StringToCoTaskMemUTF8(Meta.ModelName);
        var guid = Marshal.StringToCoTaskMemUTF8(Meta.Guid);
        var resources = Marshal.StringToCoTaskMemUTF8(new Uri(_archive.ResourcesPath).AbsoluteUri);
        try
        {
            // The last two arguments are visible = 0 and loggingOn = 0.
            _component = _instantiate(name, CoSimulation, guid, resources, _callbacks, 0, 0);
        }
        finally
        {
            // The three UTF-8 buffers are freed even if fmi2Instantiate throws.
            Marshal.FreeCoTaskMem(name);
            Marshal.FreeCoTaskMem(guid);
            Marshal.FreeCoTaskMem(resources);
        }

        // The callbacks block is not freed on this path. The next Instantiate reuses it, and
        // Dispose frees it.
        if (_component == IntPtr.Zero)
        {
            throw new InvalidOperationException($"fmi2Instantiate of '{Meta.ModelIdentifier}' returned no instance.");
        }
    }

    /// <summary>
    /// The arguments go in the C order: toleranceDefined, tolerance, startTime, stopTimeDefined,
    /// stopTime. For example, SetupExperiment(0, 10, null) passes 0, 0, 0, 1, 10.
    /// </summary>
    public void SetupExperiment(double startTime, double? stopTime, double? tolerance)
        => Check("fmi2SetupExperiment", _setupExperiment(Component, tolerance.HasValue ? 1 : 0,
            tolerance ?? 0, startTime, stopTime.HasValue ? 1 : 0, stopTime ?? 0));

    public void EnterInitializationMode() => Check("fmi2EnterInitializationMode", _enterInitializationMode(Component));

    public void ExitInitializationMode() => Check("fmi2ExitInitializationMode", _exitInitializationMode(Component));

    /// <summary>
    /// The last argument, noSetFMUStatePriorToCurrentPoint = 1, tells the model that it will not be
    /// rolled back before this point.
    /// </summary>
    public void DoStep(double currentCommunicationPoint, double stepSize)
        => Check("fmi2DoStep", _doStep(Component, currentCommunicationPoint, stepSize, 1));

    /// <summary>
    /// Each accessor passes a single value reference by address with a count of 1. vr and value are
    /// locals, so their addresses stay valid for the whole call.
    /// </summary>
    public double GetReal(uint vr)
    {
        double value;
        Check("fmi2GetReal", _getReal(Component, &vr, 1, &value));
        return value;
    }

    public void SetReal(uint vr, double value) => Check("fmi2SetReal", _setReal(Component, &vr, 1, &value));

    public int GetInteger(uint vr)
    {
        int value;
        Check("fmi2GetInteger", _getInteger(Component, &vr, 1, &value));
        return value;
    }

    public void SetInteger(uint vr, int value) => Check("fmi2SetInteger", _setInteger(Component, &vr, 1, &value));

    public bool GetBoolean(uint vr)
    {
        int value;
        Check("fmi2GetBoolean", _getBoolean(Component, &vr, 1, &value));
        // fmi2Boolean is an int, and any nonzero value reads as true.
        return value != 0;
    }

    public void SetBoolean(uint vr, bool value)
    {
        var raw = value ? 1 : 0;
        Check("fmi2SetBoolean", _setBoolean(Component, &vr, 1, &raw));
    }

    /// <summary>
    /// The returned pointer belongs to the model. It is copied into a managed string at once, and a
    /// null pointer gives an empty string.
    /// </summary>
    public string GetString(uint vr)
    {
        IntPtr value;
        Check("fmi2GetString", _getString(Component, &vr, 1, &value));
        return Marshal.PtrToStringUTF8(value) ?? string.Empty;
    }

    public void SetString(uint vr, string value)
    {
        // The UTF-8 copy of value is freed after fmi2SetString returns, even when Check throws.
        var raw = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            Check("fmi2SetString", _setString(Component, &vr, 1, &raw));
        }
        finally
        {
            Marshal.FreeCoTaskMem(raw);
        }
    }

    /// <summary>Does nothing before Instantiate, as there is nothing to terminate.</summary>
    public void Terminate()
    {
        // This reads _component rather than Component so that it does not throw when no instance
        // was made.
        if (_component != IntPtr.Zero) Check("fmi2Terminate", _terminate(_component));
    }

    public void Reset() => Check("fmi2Reset", _reset(Component));

    /// <summary>
    /// The steps run in order. The instance is freed while the library's code and the callbacks
    /// block are still in place, since fmi2FreeInstance runs in the library and the model may still
    /// call back through that block. Only then are the block, the library and the archive released.
    /// Dispose does not call fmi2Terminate.
    /// </summary>
    public void Dispose()
    {
        if (_component != IntPtr.Zero)
        {
            _freeInstance(_component);
            _component = IntPtr.Zero;
        }
        if (_callbacks != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_callbacks);
            _callbacks = IntPtr.Zero;
        }
        NativeLibrary.Free(_library);
        _archive.Dispose();
    }

    /// <summary>fmi2CallbackLogger; the printf arguments after the message are not read.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnLog(IntPtr environment, IntPtr instanceName, int status, IntPtr category, IntPtr message)
    {
        // The static callback has no instance to reach, so it logs through the global Log.Logger
        // that App sets. The environment argument is the zero componentEnvironment slot.
        var log = Log.ForContext<NativeFmuInstance>();
        // Status 0 maps to Debug, 1 and 2 to Warning, and 3 and above to Error. For example, a
        // message with status 4 (fmi2Fatal) is logged as Error.
        var level = status >= 3 ? Serilog.Events.LogEventLevel.Error
            : status >= 1 ? Serilog.Events.LogEventLevel.Warning : Serilog.Events.LogEventLevel.Debug;
        // The message is logged as a raw format string, so placeholders such as %g appear as they
        // are.
        log.Write(level, "FMU {Instance} [{Category}]: {Message}", Marshal.PtrToStringUTF8(instanceName),
            Marshal.PtrToStringUTF8(category), Marshal.PtrToStringUTF8(message));
    }

    /// <summary>fmi2CallbackAllocateMemory: zeroed memory, like calloc.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static IntPtr Allocate(nuint count, nuint size) => (IntPtr)NativeMemory.AllocZeroed(count, size);

    /// <summary>
    /// This frees memory the model got from Allocate. NativeMemory.Free does nothing for a null
    /// pointer, as free does.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void Free(IntPtr pointer) => NativeMemory.Free((void*)pointer);
}
