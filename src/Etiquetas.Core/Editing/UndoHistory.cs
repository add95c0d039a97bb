using Etiquetas.Core.Model;
using Etiquetas.Core.Storage;

namespace Etiquetas.Core.Editing;

/// <summary>
/// Deshacer/rehacer por instantáneas. Cada paso es el JSON completo del
/// documento: captura lo mismo que guarda el archivo.
/// </summary>
public sealed class UndoHistory {
    /// <summary>
    /// Once there are more than 200 steps, the oldest is dropped. The undo list is trimmed at its
    /// start and popped at its end.
    /// </summary>
    private const int MaxSteps = 200;

    private readonly LinkedList<string> _undo = [];
    private readonly Stack<string> _redo = [];
    private string _current = "";
    private string _saved = "";

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Hay cambios respecto al último estado guardado — el «modificado».</summary>
    public bool IsDirty => _current != _saved;

    /// <summary>Fija el estado base (al cargar o guardar) y vacía la historia.</summary>
    public void Reset(LabelDocument doc) {
        _undo.Clear();
        _redo.Clear();
        _current = _saved = LabelFile.ToJson(doc);
    }

    /// <summary>Registra el estado actual. Devuelve false si no había cambios.</summary>
    public bool Checkpoint(LabelDocument doc) {
        string now = LabelFile.ToJson(doc);
        // Comparing the serialized JSON means a checkpoint with no effective change adds no step.
        if (now == _current) return false;
        _undo.AddLast(_current);
        if (_undo.Count > MaxSteps) _undo.RemoveFirst();
        // A new change discards the redo branch.
        _redo.Clear();
        _current = now;
        return true;
    }

    /// <summary>Guarda un checkpoint primero para no perder los cambios por deshacer.</summary>
    public void MarkSaved(LabelDocument doc) {
        Checkpoint(doc);
        _saved = _current;
    }

    /// <summary>Deshace un paso; devuelve el JSON que restaurar, o null.</summary>
    public string? Undo() {
        // Undo and Redo move _current but never _saved, so stepping back to the saved JSON clears
        // IsDirty again.
        if (_undo.Last is null) return null;
        _redo.Push(_current);
        _current = _undo.Last.Value;
        _undo.RemoveLast();
        return _current;
    }

    /// <summary>Rehace un paso; devuelve el JSON que restaurar, o null.</summary>
    public string? Redo() {
        if (_redo.Count == 0) return null;
        _undo.AddLast(_current);
        _current = _redo.Pop();
        return _current;
    }
}
