/*
 * Text element with font, style, alignment and fitting options; its Summary shows a shortened
 * first line of the content.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

/// <summary>
/// Texto. El resumen visible es la primera línea del contenido.
/// </summary>
public partial class TextObject : LabelObject {
    public override string KindName => "Texto";

    public override string Summary {
        get {
            // Only the text before the first '\n' counts, and Trim also drops a trailing '\r' left
            // by Windows line endings; a null Text counts as empty.
            string first = (Text ?? "").Split('\n')[0].Trim();
            // A 50-character first line gives its first 40 characters plus "…"; a blank first line
            // gives «Texto vacío» even when later lines have text.
            return first.Length == 0 ? "Texto vacío" : first.Length > 40 ? first[..40] + "…" : first;
        }
    }

    [ObservableProperty] private string text = "Texto";
    [ObservableProperty] private string fontFamily = "Arial";
    [ObservableProperty] private double fontSize = 12;
    [ObservableProperty] private bool bold;
    [ObservableProperty] private bool italic;
    [ObservableProperty] private bool underline;
    [ObservableProperty] private TextAlign align;
    [ObservableProperty] private VerticalAlign verticalAlign;
    [ObservableProperty] private bool wrap = true;
    [ObservableProperty] private bool shrinkToFit;
    [ObservableProperty] private bool inverse;
}
