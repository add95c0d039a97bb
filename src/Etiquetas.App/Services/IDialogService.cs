using Etiquetas.Core.Model;

namespace Etiquetas.App.Services;

/// <summary>Respuesta a «¿Guardar los cambios?».</summary>
public enum SaveChangesAnswer { Save, Discard, Cancel }

/// <summary>Los diálogos que MainViewModel le pide a la ventana.</summary>
public interface IDialogService
{
    /// <summary>
    /// Patterns are glob filters such as "*.etq"; null means the picker was cancelled.
    /// </summary>
    Task<string?> PickOpenFileAsync(string title, string filterName, params string[] patterns);
    /// <summary>
    /// The extension includes the leading dot, as in ".png".
    /// </summary>
    Task<string?> PickSaveFileAsync(string title, string suggestedName, string extension, string filterName);
    Task<SaveChangesAnswer> AskSaveChangesAsync(string documentName);
    Task ShowMessageAsync(string title, string message);
    /// <summary>
    /// True when the setup was accepted. NewAsync only replaces the document on true.
    /// </summary>
    Task<bool> EditLabelSetupAsync(LabelDocument doc, bool initialSetup);
    Task ShowPrintDialogAsync(LabelDocument doc, string documentName);
    Task<string?> GetClipboardTextAsync();
    Task SetClipboardTextAsync(string text);
}
