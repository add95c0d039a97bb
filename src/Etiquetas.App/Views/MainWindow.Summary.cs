using Avalonia.Controls;
using Etiquetas.App.Services;

namespace Etiquetas.App.Views;

/// <summary>
/// Ventana de la app.
/// Implementa <see cref="IDialogService"/>.
/// </summary>
public partial class MainWindow : Window, IDialogService
{
}
