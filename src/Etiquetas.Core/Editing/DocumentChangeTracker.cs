/*
 * Raises one Changed event whenever the document, its print settings, its object or variable
 * collections, or any object or variable inside them reports a change. The constructor hooks the
 * document-level sources and every item already present. After that, collection changes unhook
 * removed items and hook added ones, so later edits to new items are also seen. Dispose detaches
 * all of these handlers.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Etiquetas.Core.Model;

namespace Etiquetas.Core.Editing;

/// <summary>
/// Detecta cualquier cambio sobre el modelo (propiedades, objetos, variables,
/// config de impresión) para que la UI sepa que hay cosas sin guardar. Escucha
/// también cada objeto: añadir/quitar objetos suscribe y desuscribe solo.
/// </summary>
public sealed class DocumentChangeTracker : IDisposable {
    private readonly LabelDocument _doc;
    /// <summary>
    /// Prevents hooking the same item twice, which would raise Changed twice for one edit, and
    /// records which items Dispose must unhook.
    /// </summary>
    private readonly HashSet<INotifyPropertyChanged> _watched = [];

    public event EventHandler? Changed;

    public DocumentChangeTracker(LabelDocument doc) {
        _doc = doc;
        _doc.PropertyChanged += OnPropertyChanged;
        _doc.Print.PropertyChanged += OnPropertyChanged;
        _doc.Objects.CollectionChanged += OnCollectionChanged;
        _doc.Variables.CollectionChanged += OnCollectionChanged;
        foreach (LabelObject o in _doc.Objects) Watch(o);
        foreach (LabelVariable v in _doc.Variables) Watch(v);
    }

    private void Watch(INotifyPropertyChanged item) {
        if (_watched.Add(item)) item.PropertyChanged += OnPropertyChanged;
    }

    private void Unwatch(INotifyPropertyChanged item) {
        if (_watched.Remove(item)) item.PropertyChanged -= OnPropertyChanged;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) {
        // A Reset, such as one from Clear, carries no OldItems, so the set is rebuilt from both
        // collections; ToList copies the set because Unwatch removes entries during the loop.
        if (e.Action == NotifyCollectionChangedAction.Reset) {
            foreach (INotifyPropertyChanged item in _watched.ToList()) Unwatch(item);
            foreach (LabelObject o in _doc.Objects) Watch(o);
            foreach (LabelVariable v in _doc.Variables) Watch(v);
        } else {
            foreach (INotifyPropertyChanged old in e.OldItems?.OfType<INotifyPropertyChanged>()
                         ?? []) Unwatch(old);
            foreach (INotifyPropertyChanged added in e.NewItems?.OfType<INotifyPropertyChanged>()
                         ?? []) Watch(added);
        }
        // Raised for every collection action, after the subscriptions have been updated.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        // «Summary» es un cálculo derivado: no cuenta como cambio propio.
        if (e.PropertyName == nameof(LabelObject.Summary)) return;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() {
        _doc.PropertyChanged -= OnPropertyChanged;
        _doc.Print.PropertyChanged -= OnPropertyChanged;
        _doc.Objects.CollectionChanged -= OnCollectionChanged;
        _doc.Variables.CollectionChanged -= OnCollectionChanged;
        foreach (INotifyPropertyChanged item in _watched) item.PropertyChanged -= OnPropertyChanged;
        _watched.Clear();
    }
}
