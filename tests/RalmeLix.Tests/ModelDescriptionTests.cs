/*
 * Checks that the model description parser turns the sample XML into metadata, and that the FMU
 * archive handles a zip built on the spot. The parser test covers names, platforms, the variable
 * list with causality, type, unit and typed start values, the default experiment and the
 * capability flags. The archive test covers unpacking, the platform list taken from the binaries
 * folder, the paths it hands out and the removal of its unpacked folder on dispose.
 */
using System.IO.Compression;
using RalmeLix.Core.Enums;
using RalmeLix.Fmi.Common;
using RalmeLix.Fmi.Fmi2;

namespace RalmeLix.Tests;

/// <summary>The modelDescription parser's rules and the FMU archive.</summary>
public class ModelDescriptionTests
{
    /// <summary>
    /// The same XML also feeds the default signals in ProjectAndSclTests and SignalTableIoTests, so
    /// editing it changes what those tests expect.
    /// </summary>
    internal static string DataFile => Path.Combine(AppContext.BaseDirectory, "Data", "modelDescription.xml");

    [Fact]
    public void Parse_maps_causality_types_starts_experiment_and_capabilities()
    {
        // The second argument comes back unchanged as Platforms.
        var meta = ModelDescriptionParser.Parse(DataFile, ["linux64"]);

        Assert.Equal("TestPlant", meta.ModelName);
        Assert.Equal("TestPlant", meta.ModelIdentifier);
        Assert.Equal(["linux64"], meta.Platforms);
        // Variables without a name or a type element are skipped.
        Assert.Equal([1u, 2, 3, 4, 5, 6, 7, 8, 9], meta.Variables.Select(v => v.ValueReference));
        var byName = meta.Variables.ToDictionary(v => v.Name);
        Assert.Equal(FmiCausality.Input, byName["pump speed"].Causality);
        Assert.Equal(FmiCausality.Output, byName["level"].Causality);
        Assert.Equal(FmiCausality.Parameter, byName["mode"].Causality);
        Assert.Equal(FmiCausality.Local, byName["gain"].Causality);
        Assert.Equal(FmiCausality.Local, byName["time"].Causality);
        Assert.Equal(FmiType.Enumeration, byName["mode"].Type);
        Assert.Equal("rpm", byName["pump speed"].Unit);

        // Start values keep the variable's type: a double for Real, a bool for Boolean, an int for
        // Integer and Enumeration, and a string for String.
        Assert.Equal(1.5, byName["pump speed"].Start);
        Assert.Equal(true, byName["2nd.valve"].Start);
        Assert.Equal(7, byName["count"].Start);
        Assert.Equal(2, byName["mode"].Start);
        Assert.Equal("abc", byName["label"].Start);
        // A real start value that fails to parse yields null rather than an exception.
        Assert.Null(byName["gain"].Start);   // unparsable real
        Assert.Null(byName["level"].Start);  // none given

        Assert.Equal(0.5, meta.DefaultExperiment!.StartTime);
        Assert.Equal(0.002, meta.DefaultExperiment.StepSize);
        Assert.Null(meta.DefaultExperiment.Tolerance);
        Assert.True(meta.Capabilities.CanHandleVariableCommunicationStepSize);
        Assert.True(meta.Capabilities.CanGetAndSetFMUstate);
        Assert.False(meta.Capabilities.CanInterpolateInputs);
        Assert.Equal(2, meta.Capabilities.MaxOutputDerivativeOrder);
    }

    [Fact]
    public void Archive_lists_binary_platforms_and_rejects_a_missing_file()
    {
        // Only entry names matter here: the two binaries are empty entries, and only their
        // extracted paths are checked.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var fmu = Path.Combine(dir, "m.fmu");
        using (var zip = ZipFile.Open(fmu, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(DataFile, "modelDescription.xml");
            zip.CreateEntry("binaries/win64/TestPlant.dll");
            zip.CreateEntry("binaries/linux64/TestPlant.so");
        }

        string root;
        // RootPath is read inside the using block because the folder it names is gone once the
        // archive is disposed, as the assert after the block checks.
        using (var archive = FmuArchive.Open(fmu))
        {
            root = archive.RootPath;
            // The platforms come back sorted, although win64 was added before linux64.
            Assert.Equal(["linux64", "win64"], archive.Platforms);
            Assert.True(File.Exists(archive.ModelDescriptionPath));
            // A library is packed for both win64 and linux64, so this lookup finds a file on
            // either platform.
            Assert.True(File.Exists(archive.GetNativeLibraryPath("TestPlant")));
        }
        Assert.False(Directory.Exists(root));
        // A missing archive throws FileNotFoundException instead of failing later inside the zip
        // reader.
        Assert.Throws<FileNotFoundException>(() => FmuArchive.Open(Path.Combine(dir, "none.fmu")));
    }
}
