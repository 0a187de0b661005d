/*
 * Turns an FMI 2.0 model description XML into an FmuMeta by reading root attributes, the
 * CoSimulation element, DefaultExperiment and ModelVariables with LINQ to XML. The platform list
 * is not read from the XML; it is taken from the caller and copied into the result. Missing or
 * unparsable optional data becomes an empty string, null, false or zero rather than an error. The
 * attribute helpers parse numbers with the invariant culture, so "0.001" reads the same on any
 * machine locale. Scalar variables without a name or a recognised type child are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;

namespace RalmeLix.Fmi.Fmi2;

/// <summary>
/// Parses an FMI 2.0 <c>modelDescription.xml</c> into an <see cref="FmuMeta"/>.
/// Only attributes/elements required by RalmeLix are materialized — unknown
/// elements are silently ignored so a future-version XML does not fail to load.
/// </summary>
public static class ModelDescriptionParser
{
    /// <summary>
    /// Throws only when the file is missing or has no root element; every other absent piece has a
    /// fallback value.
    /// </summary>
    public static FmuMeta Parse(string modelDescriptionXmlPath, IReadOnlyList<string> platforms)
    {
        if (!File.Exists(modelDescriptionXmlPath))
        {
            throw new FileNotFoundException("modelDescription.xml not found.", modelDescriptionXmlPath);
        }

        var doc = XDocument.Load(modelDescriptionXmlPath);
        var root = doc.Root;
        if (root is null)
        {
            throw new InvalidOperationException("modelDescription.xml has no root element.");
        }

        // A missing modelName or guid becomes an empty string, and a missing fmiVersion is
        // reported as "2.0".
        var modelName = (string?)root.Attribute("modelName") ?? string.Empty;
        var guid = (string?)root.Attribute("guid") ?? string.Empty;
        var fmiVersion = (string?)root.Attribute("fmiVersion") ?? "2.0";
        var generationTool = (string?)root.Attribute("generationTool");
        var generationDate = (string?)root.Attribute("generationDateAndTime");
        var description = (string?)root.Attribute("description");

        // coSim is null when there is no CoSimulation element; modelIdentifier then becomes empty
        // and capabilities take their defaults.
        var coSim = root.Element("CoSimulation");
        var modelIdentifier = (string?)coSim?.Attribute("modelIdentifier") ?? string.Empty;
        var capabilities = ParseCapabilities(coSim);

        var defaultExperiment = ParseDefaultExperiment(root.Element("DefaultExperiment"));
        var variables = ParseVariables(root.Element("ModelVariables"));

        return new FmuMeta
        {
            ModelName = modelName,
            FmiVersion = fmiVersion,
            Guid = guid,
            ModelIdentifier = modelIdentifier,
            GenerationTool = generationTool,
            GenerationDate = generationDate,
            Description = description,
            DefaultExperiment = defaultExperiment,
            Capabilities = capabilities,
            Platforms = platforms,
            Variables = variables,
        };
    }

    private static CoSimCapabilities ParseCapabilities(XElement? coSim)
    {
        if (coSim is null)
        {
            // A default-constructed instance is returned, so callers never receive null
            // capabilities.
            return new CoSimCapabilities();
        }

        return new CoSimCapabilities
        {
            CanHandleVariableCommunicationStepSize = ReadBoolAttr(coSim, "canHandleVariableCommunicationStepSize"),
            CanInterpolateInputs = ReadBoolAttr(coSim, "canInterpolateInputs"),
            CanGetAndSetFMUstate = ReadBoolAttr(coSim, "canGetAndSetFMUstate"),
            CanSerializeFMUstate = ReadBoolAttr(coSim, "canSerializeFMUstate"),
            CanBeInstantiatedOnlyOncePerProcess = ReadBoolAttr(coSim, "canBeInstantiatedOnlyOncePerProcess"),
            CanNotUseMemoryManagementFunctions = ReadBoolAttr(coSim, "canNotUseMemoryManagementFunctions"),
            MaxOutputDerivativeOrder = ReadIntAttr(coSim, "maxOutputDerivativeOrder") ?? 0,
        };
    }

    private static DefaultExperiment? ParseDefaultExperiment(XElement? de)
    {
        if (de is null)
        {
            return null;
        }

        // Each attribute is read on its own, so stopTime="10" gives 10.0 while an absent tolerance
        // stays null.
        return new DefaultExperiment
        {
            StartTime = ReadDoubleAttr(de, "startTime"),
            StopTime = ReadDoubleAttr(de, "stopTime"),
            Tolerance = ReadDoubleAttr(de, "tolerance"),
            StepSize = ReadDoubleAttr(de, "stepSize"),
        };
    }

    private static IReadOnlyList<FmuVariable> ParseVariables(XElement? modelVariables)
    {
        if (modelVariables is null)
        {
            return Array.Empty<FmuVariable>();
        }

        var output = new List<FmuVariable>();
        // Only direct ScalarVariable children are visited, and their document order is kept in the
        // output list.
        foreach (var sv in modelVariables.Elements("ScalarVariable"))
        {
            var name = (string?)sv.Attribute("name");
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // A missing or unparsable valueReference becomes 0, which is the same value an
            // explicit valueReference="0" produces.
            var valueReference = ReadUIntAttr(sv, "valueReference") ?? 0u;
            // An absent causality attribute is treated as "local".
            var causality = MapCausality((string?)sv.Attribute("causality") ?? "local");
            var desc = (string?)sv.Attribute("description");

            // The first child with one of the five type names is used; other children are ignored.
            // Matching on LocalName means any XML namespace on the element is disregarded.
            var typeElement = sv.Elements().FirstOrDefault(e =>
                e.Name.LocalName is "Real" or "Integer" or "Boolean" or "String" or "Enumeration");
            if (typeElement is null)
            {
                continue;
            }

            var type = MapType(typeElement.Name.LocalName);
            // Units are kept only for Real variables; the unit of any other type is dropped.
            var unit = type == FmiType.Real ? (string?)typeElement.Attribute("unit") : null;
            var start = ParseStart(type, (string?)typeElement.Attribute("start"));

            output.Add(new FmuVariable(
                ValueReference: valueReference,
                Name: name,
                Causality: causality,
                Type: type,
                Description: desc,
                Unit: unit,
                Start: start));
        }

        return output;
    }

    /// <summary>
    /// calculatedParameter, independent and any unrecognised value all collapse to Local.
    /// </summary>
    private static FmiCausality MapCausality(string causality) => causality switch
    {
        "input" => FmiCausality.Input,
        "output" => FmiCausality.Output,
        "parameter" => FmiCausality.Parameter,
        "calculatedParameter" => FmiCausality.Local,
        "independent" => FmiCausality.Local,
        "local" => FmiCausality.Local,
        _ => FmiCausality.Local,
    };

    /// <summary>
    /// The throwing arm cannot be reached from ParseVariables, because that method filters for
    /// exactly these five names first.
    /// </summary>
    private static FmiType MapType(string localName) => localName switch
    {
        "Real" => FmiType.Real,
        "Integer" => FmiType.Integer,
        "Boolean" => FmiType.Boolean,
        "String" => FmiType.String,
        "Enumeration" => FmiType.Enumeration,
        _ => throw new InvalidOperationException($"Unknown FMI scalar type '{localName}'."),
    };

    /// <summary>
    /// Values that cannot be parsed become null instead of throwing. For example, a Real start of
    /// "1,000.5" gives 1000.5 because thousands separators are allowed, while an Integer start of
    /// "2.5" gives null.
    /// </summary>
    private static object? ParseStart(FmiType type, string? raw)
    {
        if (raw is null) return null;
        return type switch
        {
            FmiType.Real => double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d) ? d : null,
            FmiType.Integer or FmiType.Enumeration => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null,
            FmiType.Boolean => ParseBoolean(raw),
            FmiType.String => raw,
            _ => raw,
        };
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "False" in any case; anything else counts as true only when
    /// its trimmed text is "1", so "0" and "yes" both give false.
    /// </summary>
    private static bool ParseBoolean(string raw)
    {
        return bool.TryParse(raw, out var b) ? b : raw.Trim() == "1";
    }

    private static bool ReadBoolAttr(XElement el, string name)
    {
        var raw = (string?)el.Attribute(name);
        // An absent attribute reads as false.
        return raw is not null && ParseBoolean(raw);
    }

    private static int? ReadIntAttr(XElement el, string name)
    {
        var raw = (string?)el.Attribute(name);
        // Returns null when the attribute is absent or not an integer; the caller decides the
        // default.
        return raw is not null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    private static uint? ReadUIntAttr(XElement el, string name)
    {
        var raw = (string?)el.Attribute(name);
        // Negative text such as "-1" fails the unsigned parse and yields null.
        return raw is not null && uint.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    private static double? ReadDoubleAttr(XElement el, string name)
    {
        var raw = (string?)el.Attribute(name);
        // Uses the same number styles as ParseStart for Real values, so both accept exponents and
        // thousands separators alike.
        return raw is not null && double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
