using System.Globalization;
using System.Resources;

namespace RalmeLix.App.Wpf.Resources;

/// <summary>
/// Acceso fuertemente tipado a los textos localizados.
/// </summary>
public static class Strings
{
    private static readonly ResourceManager Rm = new(
        "RalmeLix.App.Wpf.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>Cultura usada al resolver los textos; null = cultura actual.</summary>
    public static CultureInfo? Culture { get; set; }

    private static string Get(string name) => Rm.GetString(name, Culture) ?? name;

    public static string AppTitle => Get("AppTitle");
    public static string File => Get("File");
    public static string NewProject => Get("NewProject");
    public static string OpenProject => Get("OpenProject");
    public static string Save => Get("Save");
    public static string SaveAs => Get("SaveAs");
    public static string Recent => Get("Recent");
    public static string Language => Get("Language");
    public static string LoadFmu => Get("LoadFmu");
    public static string Start => Get("Start");
    public static string Stop => Get("Stop");
    public static string SimStart => Get("SimStart");
    public static string SimStop => Get("SimStop");
    public static string StartOpc => Get("StartOpc");
    public static string StopOpc => Get("StopOpc");
    public static string ResumeQuestion => Get("ResumeQuestion");
    public static string ResumeTitle => Get("ResumeTitle");
    public static string GenerateScl => Get("GenerateScl");
    public static string SpeedFactor => Get("SpeedFactor");
    public static string OpcRole => Get("OpcRole");
    public static string RoleServer => Get("RoleServer");
    public static string RoleClient => Get("RoleClient");
    public static string StepSize => Get("StepSize");
    public static string ServerEndpoint => Get("ServerEndpoint");
    public static string ClientEndpoint => Get("ClientEndpoint");
    public static string Namespace => Get("Namespace");
    public static string ExposeParameters => Get("ExposeParameters");
    public static string SecFmuInfo => Get("SecFmuInfo");
    public static string SecSignals => Get("SecSignals");
    public static string SecOpcStatus => Get("SecOpcStatus");
    public static string SecRuntime => Get("SecRuntime");
    public static string SecLog => Get("SecLog");
    public static string ModelName => Get("ModelName");
    public static string FmiVersion => Get("FmiVersion");
    public static string Guid => Get("Guid");
    public static string ModelIdentifier => Get("ModelIdentifier");
    public static string GenerationTool => Get("GenerationTool");
    public static string GenerationDate => Get("GenerationDate");
    public static string Description => Get("Description");
    public static string Platforms => Get("Platforms");
    public static string Inputs => Get("Inputs");
    public static string Outputs => Get("Outputs");
    public static string Parameters => Get("Parameters");
    public static string DefaultExperiment => Get("DefaultExperiment");
    public static string Capabilities => Get("Capabilities");
    public static string ColName => Get("ColName");
    public static string ColCausality => Get("ColCausality");
    public static string ColFmiType => Get("ColFmiType");
    public static string ColOpcType => Get("ColOpcType");
    public static string ColExposed => Get("ColExposed");
    public static string ColValue => Get("ColValue");
    public static string ColNodeId => Get("ColNodeId");
    public static string State => Get("State");
    public static string Endpoint => Get("Endpoint");
    public static string ConnectedClients => Get("ConnectedClients");
    public static string ExposedNodes => Get("ExposedNodes");
    public static string Uptime => Get("Uptime");
    public static string LastError => Get("LastError");
    public static string Session => Get("Session");
    public static string MonitoredItems => Get("MonitoredItems");
    public static string Reconnects => Get("Reconnects");
    public static string ServerInfo => Get("ServerInfo");
    public static string SimTime => Get("SimTime");
    public static string Steps => Get("Steps");
    public static string LoopHz => Get("LoopHz");
    public static string Reads => Get("Reads");
    public static string Writes => Get("Writes");
    public static string LastUpdate => Get("LastUpdate");
    public static string MinLevel => Get("MinLevel");
    public static string ClearLog => Get("ClearLog");
    public static string NoFmuLoaded => Get("NoFmuLoaded");
    public static string RestartRequired => Get("RestartRequired");
    public static string RestartTitle => Get("RestartTitle");
    public static string Ready => Get("Ready");
    public static string MenuData => Get("MenuData");
    public static string MenuHelp => Get("MenuHelp");
    public static string ExportSignals => Get("ExportSignals");
    public static string ImportSignals => Get("ImportSignals");
    public static string About => Get("About");
    public static string AboutCompany => Get("AboutCompany");
    public static string Version => Get("Version");
    public static string ColTime => Get("ColTime");
    public static string ColLevel => Get("ColLevel");
    public static string ColMessage => Get("ColMessage");
    public static string SimPause => Get("SimPause");
    public static string SimResume => Get("SimResume");
    public static string Options => Get("Options");
    public static string Cancel => Get("Cancel");
    public static string AboutTagline => Get("AboutTagline");
    public static string AboutCopyright => Get("AboutCopyright");
    public static string AboutDisclaimer => Get("AboutDisclaimer");
    public static string AboutThirdParty => Get("AboutThirdParty");
    public static string BrowseServer => Get("BrowseServer");
    public static string AutoMap => Get("AutoMap");
    public static string AutoMapOverwrite => Get("AutoMapOverwrite");
    public static string AutoMapResult => Get("AutoMapResult");
    public static string ClientEndpointMissing => Get("ClientEndpointMissing");
    public static string BrowseHint => Get("BrowseHint");
}
