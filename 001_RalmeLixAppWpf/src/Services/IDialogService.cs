namespace RalmeLix.App.Wpf.Services;

/// <summary>Diálogos nativos de archivo y confirmación; seam para tests.</summary>
public interface IDialogService
{
    /// <summary>Selector de .fmu; null si se cancela.</summary>
    string? OpenFmu();

    /// <summary>Selector de proyecto .hvp; null si se cancela.</summary>
    string? OpenProject();

    /// <summary>Guardar proyecto como .hvp; null si se cancela.</summary>
    string? SaveProjectAs(string suggestedName);

    /// <summary>Exportar SCL; null si se cancela.</summary>
    string? SaveScl(string suggestedName);

    /// <summary>Exportar lista de señales (.xlsx/.csv); null si se cancela.</summary>
    string? SaveSignalsFile(string suggestedName);

    /// <summary>Importar lista de señales (.xlsx/.csv); null si se cancela.</summary>
    string? OpenSignalsFile();

    /// <summary>Selector de carpeta; null si se cancela.</summary>
    string? PickFolder(string title);

    /// <summary>Confirmación sí/no (descartar cambios, etc.).</summary>
    bool Confirm(string message, string title);

    /// <summary>Aviso informativo (p. ej. operación completada).</summary>
    void Info(string message, string title);

    /// <summary>Ventana "Acerca de".</summary>
    void ShowAbout();

    /// <summary>Ventana de opciones (idioma); devuelve el código elegido o null si se cancela.</summary>
    string? ShowOptions(string currentLanguage);

    /// <summary>Ventana de navegación del servidor OPC remoto; devuelve el NodeId elegido o null.</summary>
    string? ShowBrowse(RalmeLix.Core.Ports.IOpcBrowser connectedBrowser);
}
