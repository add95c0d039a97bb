using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using Etiquetas.App.ViewModels;
using Etiquetas.Core;
using Etiquetas.Core.Editing;
using Etiquetas.Core.Model;
using Etiquetas.Core.Rendering;
using SkiaSharp;

namespace Etiquetas.App.Controls;

/// <summary>
/// Visual label editing surface. The document is drawn with the *same* Skia renderer as
/// print and PDF, in label millimetres, so what is seen here
/// is what prints. Interaction is plain mouse: the active tool places an object, a drag
/// selects many (with selection handles), modifiers extend it. The control owns nothing
/// but geometry — the document model is bound, everything else is composited on top.
/// </summary>
public sealed class LabelCanvas : Control
{
	private readonly LabelRenderer _renderer = new();

	private long _lastClickTime;

	private LabelObject? _lastClickObject;

	public static readonly StyledProperty<LabelDocument?> DocumentProperty =
		AvaloniaProperty.Register<LabelCanvas, LabelDocument?>(nameof(Document));

	public static readonly StyledProperty<LabelObject?> SelectedObjectProperty =
		AvaloniaProperty.Register<LabelCanvas, LabelObject?>(
			nameof(SelectedObject), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	public static readonly StyledProperty<ObservableCollection<LabelObject>?> SelectedObjectsProperty =
		AvaloniaProperty.Register<LabelCanvas, ObservableCollection<LabelObject>?>(nameof(SelectedObjects));

	/// <summary>Zoom factor; 1 shows the label at its physical size on a 96 dpi screen.</summary>
	public static readonly StyledProperty<double> ZoomProperty =
		AvaloniaProperty.Register<LabelCanvas, double>(nameof(Zoom), 2.0);

	public static readonly StyledProperty<bool> ShowGridProperty =
		AvaloniaProperty.Register<LabelCanvas, bool>(nameof(ShowGrid), true);

	public static readonly StyledProperty<bool> SnapToGridProperty =
		AvaloniaProperty.Register<LabelCanvas, bool>(nameof(SnapToGrid), true);

	public static readonly StyledProperty<double> GridSizeProperty =
		AvaloniaProperty.Register<LabelCanvas, double>(nameof(GridSize), 1.0);

	/// <summary>
	/// The object type the next drag creates ("texto", "codigo", "qr" … as MainViewModel.CreateForTool reads them), or empty for click editing.
	/// Bound — not an exposed field — so it cannot be left stale by the toolbox.
	/// </summary>
	public static readonly StyledProperty<string> ActiveToolProperty =
		AvaloniaProperty.Register<LabelCanvas, string>(nameof(ActiveTool), "");

	private DocumentChangeTracker? _tracker;

	/// <summary>The rendered label. Rebuilt only when the document changes.</summary>
	private SKPicture? _picture;

	/// <summary>
	/// The picture replaced since the last render. The render thread may still draw it, so the
	/// next draw operation frees it once Avalonia disposes that operation.
	/// </summary>
	private SKPicture? _oldPicture;

	private DragMode _drag = DragMode.None;

	private int _handle;

	private Point _dragStartMm;

	private Point _dragCurrentMm;

	private bool _dragMoved;

	private bool _bandAdds;

	/// <summary>
	/// Label extents held constant for the duration of a drag, so the label cannot shift (and
	/// the whole drawing with it) while an object is being resized across the bounding box.
	/// </summary>
	private Rect? _frozenExtents;

	private readonly Dictionary<LabelObject, Rect> _dragStartFrames = [];

	private Point _origin = new(LabelMargin, LabelMargin);

	private TextBox? _editor;

	private TextObject? _editing;

	public event EventHandler? InteractionStarted;

	public event EventHandler? InteractionCompleted;

	public event EventHandler<Point?>? PointerMmChanged;

	public event EventHandler<LabelObject>? ObjectDoubleClicked;

	public event EventHandler<int>? ZoomRequested;

	public event EventHandler<Rect>? PlaceRequested;

	public event EventHandler? TextEditEnded;

	/// <summary>Blank space kept on every side of the label inside the page.</summary>
	public const double LabelMargin = 28;

	/// <summary>Side of a selection resize handle in device pixels.</summary>
	private const double HandleSize = 8;

	private const double ScreenDpi = 96;

	public LabelDocument? Document
	{
		get => GetValue(DocumentProperty);
		set => SetValue(DocumentProperty, value);
	}

	public LabelObject? SelectedObject
	{
		get => GetValue(SelectedObjectProperty);
		set => SetValue(SelectedObjectProperty, value);
	}

	/// <summary>
	/// The selection, fully: every selected object. <see cref="SelectedObject"/> is just the
	/// primary (the last one added) and is what the properties panel binds to.
	/// </summary>
	public ObservableCollection<LabelObject>? SelectedObjects
	{
		get => GetValue(SelectedObjectsProperty);
		set => SetValue(SelectedObjectsProperty, value);
	}

	public double Zoom
	{
		get => GetValue(ZoomProperty);
		set => SetValue(ZoomProperty, value);
	}

	public bool ShowGrid
	{
		get => GetValue(ShowGridProperty);
		set => SetValue(ShowGridProperty, value);
	}

	public bool SnapToGrid
	{
		get => GetValue(SnapToGridProperty);
		set => SetValue(SnapToGridProperty, value);
	}

	public double GridSize
	{
		get => GetValue(GridSizeProperty);
		set => SetValue(GridSizeProperty, value);
	}

	public string ActiveTool
	{
		get => GetValue(ActiveToolProperty);
		set => SetValue(ActiveToolProperty, value);
	}

	static LabelCanvas()
	{
		AffectsMeasure<LabelCanvas>(ZoomProperty, DocumentProperty);
		AffectsRender<LabelCanvas>(SelectedObjectProperty, ShowGridProperty, GridSizeProperty, ZoomProperty);
		FocusableProperty.OverrideDefaultValue<LabelCanvas>(true);
	}

	public LabelCanvas()
	{
	}

	public double PixelsPerMm => Zoom * ScreenDpi / 25.4;

	/// <summary>
	/// The selection, whether it's a single object or a SelectedObjects collection. Falls back to
	/// <see cref="SelectedObject"/> when no SelectedObjects collection is bound.
	/// </summary>
	private IList<LabelObject> Selection
	{
		get
		{
			if (SelectedObjects is { } many)
			{
				return many;
			}
			if (SelectedObject is { } single)
			{
				return [single];
			}
			return [];
		}
	}

	private void OnTrackerChanged(object? sender, EventArgs e)
	{
		OnDocumentChanged();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == DocumentProperty)
		{
			_tracker?.Dispose();
			_tracker = null;
			if (Document is { } document)
			{
				_tracker = new DocumentChangeTracker(document);
				_tracker.Changed += OnTrackerChanged;
			}
			OnDocumentChanged();
			return;
		}
		if (change.Property == SelectedObjectsProperty)
		{
			if (change.OldValue is INotifyCollectionChanged oldCollection)
			{
				oldCollection.CollectionChanged -= OnSelectionChanged;
			}
			if (change.NewValue is INotifyCollectionChanged newCollection)
			{
				newCollection.CollectionChanged += OnSelectionChanged;
			}
			InvalidateVisual();
			return;
		}
		if (change.Property == ActiveToolProperty)
		{
			Cursor = string.IsNullOrEmpty(ActiveTool) ? Cursor.Default : new Cursor(StandardCursorType.Cross);
		}
	}

	private void OnSelectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		InvalidateVisual();
	}

	private void OnDocumentChanged()
	{
		_oldPicture ??= _picture;
		_picture = null;
		InvalidateMeasure();
		InvalidateArrange();
		InvalidateVisual();
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		if (Document is null)
		{
			return new Size(0, 0);
		}
		// The margin frame holds the label plus a fixed LabelMargin of free space on each
		// side, so the drawing stays clear of it. Extended objects widen it as usual.
		if (_editor is not null && TryGetEditorRect() is { } rect)
		{
			_editor.Measure(rect.Size);
		}
		Rect extents = ContentExtents();
		return new Size(
			extents.Width * PixelsPerMm + LabelMargin * 2,
			extents.Height * PixelsPerMm + LabelMargin * 2);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		if (Document is { } document)
		{
			Rect extents = ContentExtents();
			// Centre the label, but never so far that any part of it — even one poking
			// outside it — comes nearer the control's edge than LabelMargin.
			Point origin = new(
				Place(finalSize.Width, document.WidthMm, extents.Left, extents.Right),
				Place(finalSize.Height, document.HeightMm, extents.Top, extents.Bottom));
			if (origin != _origin)
			{
				_origin = origin;
				InvalidateVisual();
			}
		}
		if (_editor is not null && _editing is not null && TryGetEditorRect() is { } editorRect)
		{
			ApplyEditorStyle();
			_editor.Arrange(editorRect);
			_editor.RenderTransform =
				_editing.Rotation == Rotation.Deg0 ? null : new RotateTransform((int)_editing.Rotation);
			_editor.RenderTransformOrigin = RelativePoint.Center;
		}
		return finalSize;

		double Place(double size, double labelMm, double minMm, double maxMm)
		{
			double min = LabelMargin - minMm * PixelsPerMm;
			double max = size - LabelMargin - maxMm * PixelsPerMm;
			double centred = (size - labelMm * PixelsPerMm) / 2;
			return Math.Max(min, Math.Min(max, centred));
		}
	}

	public TextObject? EditingText => _editing;

	/// <summary>Where the label's own edges currently are.</summary>
	public Point LabelOrigin => _origin;

	/// <summary>
	/// Bounding box over the label, every object and anything going on the page right now, so
	/// nothing ever moves out of the control. Frozen while a drag is in progress: otherwise
	/// resizing an object past the box would move the box itself, and the label would shift
	/// under the pointer.
	/// </summary>
	private Rect ContentExtents()
	{
		if (_frozenExtents is { } frozen)
		{
			return frozen;
		}
		LabelDocument document = Document!;
		Rect extents = new(0, 0, document.WidthMm, document.HeightMm);
		foreach (LabelObject o in document.Objects)
		{
			extents = extents.Union(Frame(o));
		}
		return extents;
	}

	public void BeginTextEdit(TextObject text, bool selectAll = false)
	{
		if (ReferenceEquals(_editing, text))
		{
			return;
		}
		EndTextEdit();
		_editing = text;
		_editor = new TextBox { AcceptsReturn = true };
		_editor.Padding = new Thickness(0);
		_editor.MinHeight = 0;
		_editor.MinWidth = 0;
		_editor.BorderThickness = new Thickness(0);
		_editor.CornerRadius = new CornerRadius(0);
		_editor.Classes.Add("inplace");
		_editor.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(nameof(TextObject.Text))
		{
			Source = text,
			Mode = Avalonia.Data.BindingMode.TwoWay
		});
		_editor.KeyDown += OnEditorKeyDown;
		_editor.LostFocus += OnEditorLostFocus;
		text.PropertyChanged += OnEditingPropertyChanged;
		ApplyEditorStyle();
		VisualChildren.Add(_editor);
		LogicalChildren.Add(_editor);
		_oldPicture ??= _picture;
		_picture = null;
		InvalidateMeasure();
		InvalidateArrange();
		InvalidateVisual();
		Dispatcher.UIThread.Post(() =>
		{
			TextBox? editor = _editor;
			if (editor is null)
			{
				return;
			}
			editor.Focus();
			if (selectAll)
			{
				editor.SelectAll();
			}
			else
			{
				editor.CaretIndex = editor.Text?.Length ?? 0;
			}
		}, DispatcherPriority.Loaded);
	}

	public void EndTextEdit()
	{
		if (_editor is null || _editing is null)
		{
			return;
		}
		TextBox editor = _editor;
		_editing.PropertyChanged -= OnEditingPropertyChanged;
		editor.KeyDown -= OnEditorKeyDown;
		editor.LostFocus -= OnEditorLostFocus;
		_editor = null;
		_editing = null;
		VisualChildren.Remove(editor);
		LogicalChildren.Remove(editor);
		_oldPicture ??= _picture;
		_picture = null;
		InvalidateVisual();
		TextEditEnded?.Invoke(this, EventArgs.Empty);
	}

	private void OnEditorKeyDown(object? sender, KeyEventArgs e)
	{
		bool commit =
				e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
				e.KeyModifiers.HasFlag(KeyModifiers.Meta);
		if (e.Key == Key.Escape ||
				(e.Key == Key.Enter && commit))
		{
			EndTextEdit();
			Focus();
			e.Handled = true;
		}
	}

	private void OnEditorLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// Losing focus to another control ends editing; losing it briefly to a popup or
		// descendant must not.
		Dispatcher.UIThread.Post(() =>
		{
			if (_editor is not null && !_editor.IsKeyboardFocusWithin)
			{
				EndTextEdit();
			}
		});
	}

	private void OnEditingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		InvalidateArrange();
	}

	private void ApplyEditorStyle()
	{
		if (_editor is null || _editing is not { } text)
		{
			return;
		}
		_editor.FontFamily = Options.FontFamilies
			.FirstOrDefault(f => f.Name.Equals(text.FontFamily, StringComparison.OrdinalIgnoreCase))
			?.Preview
			?? new FontFamily(string.IsNullOrWhiteSpace(text.FontFamily) ? "Arial" : text.FontFamily);
		_editor.FontSize = Math.Max(1, Units.PtToMm(text.FontSize) * PixelsPerMm);
		_editor.FontWeight = text.Bold ? FontWeight.Bold : FontWeight.Normal;
		_editor.FontStyle = text.Italic ? FontStyle.Italic : FontStyle.Normal;
		_editor.TextAlignment = text.Align switch
		{
			TextAlign.Center => TextAlignment.Center,
			TextAlign.Right => TextAlignment.Right,
			_ => TextAlignment.Left
		};
		_editor.VerticalContentAlignment = text.VerticalAlign switch
		{
			VerticalAlign.Middle => VerticalAlignment.Center,
			VerticalAlign.Bottom => VerticalAlignment.Bottom,
			_ => VerticalAlignment.Top
		};
		_editor.TextWrapping = text.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
		_editor.Classes.Set("inverse", text.Inverse);
		_editor.CaretBrush = text.Inverse ? Brushes.White : Brushes.Black;
	}

	public Point ToMm(Point p) => new(
		(p.X - _origin.X) / PixelsPerMm,
		(p.Y - _origin.Y) / PixelsPerMm);

	private Rect? TryGetEditorRect()
	{
		if (_editing is not { } text)
		{
			return null;
		}
		Rect r = ToScreen(Frame(text));
		// The editor is turned by a render transform, so its unrotated size is the frame's swapped.
		bool swapped = text.Rotation is Rotation.Deg90 or Rotation.Deg270;
		double w = swapped ? r.Height : r.Width;
		double h = swapped ? r.Width : r.Height;
		return new Rect(r.Center.X - w / 2, r.Center.Y - h / 2, Math.Max(4, w), Math.Max(4, h));
	}

	private Rect ToScreen(Rect mm) => new(
		_origin.X + mm.X * PixelsPerMm,
		_origin.Y + mm.Y * PixelsPerMm,
		mm.Width * PixelsPerMm,
		mm.Height * PixelsPerMm);

	private static Rect Frame(LabelObject o) => new(o.X, o.Y, o.Width, o.Height);

	private static Rect Normalize(Point a, Point b) => new(
		Math.Min(a.X, b.X),
		Math.Min(a.Y, b.Y),
		Math.Abs(a.X - b.X),
		Math.Abs(a.Y - b.Y));

	public override void Render(DrawingContext context)
	{
		LabelDocument? doc = Document;
		if (doc is null)
		{
			return;
		}

		context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

		// Paper with a soft shadow.
		Rect labelRect = ToScreen(new Rect(0, 0, doc.WidthMm, doc.HeightMm));
		context.DrawRectangle(
			Brushes.White,
			null,
			labelRect,
			boxShadows: new BoxShadows(new BoxShadow
			{
				OffsetX = 0,
				OffsetY = 4,
				Blur = 18,
				Color = Color.FromArgb(55, 5, 12, 69)
			}));
		context.FillRectangle(Brushes.White, labelRect);
		_picture ??= RecordPicture(doc);

		// The recorded picture is drawn on the render thread, moved to the label origin
		// and scaled from millimetres to screen pixels.
		context.Custom(new SkiaDrawOperation(
			new Rect(Bounds.Size), _picture, _oldPicture, _origin, PixelsPerMm,
			doc.WidthMm, doc.HeightMm, ShowGrid ? GridSize : 0));
		_oldPicture = null;

		// Label border.
		context.DrawRectangle(new Pen(new SolidColorBrush(Color.FromRgb(150, 150, 150)), 1), labelRect);

		// Text reference frames, very light.
		Pen frame = new(new SolidColorBrush(Color.FromArgb(90, 35, 53, 154)), 1)
		{
			DashStyle = new DashStyle(new double[] { 3, 3 }, 0)
		};
		foreach (TextObject text in doc.Objects.OfType<TextObject>())
		{
			context.DrawRectangle(frame, ToScreen(Frame(text)));
		}

		List<LabelObject> selection = Selection.Where(doc.Objects.Contains).ToList();
		LabelObject? primary = SelectedObject;
		// While a text object is being edited in place, the editor control draws it, so it
		// gets no selection frame either.
		foreach (LabelObject sel in selection)
		{
			if (!ReferenceEquals(sel, _editing))
			{
				DrawSelection(context, sel, selection.Count == 1, ReferenceEquals(sel, primary));
			}
		}

		if (_drag is DragMode.Band or DragMode.Place && _dragMoved)
		{
			Rect rubber = ToScreen(Normalize(_dragStartMm, _dragCurrentMm));
			Color accent = Color.FromRgb(35, 53, 154);
			context.DrawRectangle(
				new SolidColorBrush(Color.FromArgb(30, accent.R, accent.G, accent.B)),
				new Pen(
					new SolidColorBrush(accent, 1), 1,
					_drag == DragMode.Band ? new DashStyle(new double[] { 4, 2 }, 0) : null),
				rubber);
		}
	}

	/// <summary>
	/// The whole label, recorded once into the picture the canvas reuses until the document
	/// changes. The object being edited in place is left out.
	/// </summary>
	private SKPicture RecordPicture(LabelDocument doc)
	{
		using SKPictureRecorder recorder = new();
		SKRect bounds = new(-1000, -1000, (float)doc.WidthMm + 1000, (float)doc.HeightMm + 1000);
		SKCanvas recordingCanvas = recorder.BeginRecording(bounds);
		_renderer.Render(recordingCanvas, doc, new Etiquetas.Core.Rendering.RenderOptions
		{
			Values = doc.SampleValues(),
			DrawBackground = false,
			Exclude = _editing
		});
		return recorder.EndRecording();
	}

	private void DrawSelection(DrawingContext context, LabelObject sel, bool handles, bool primary)
	{
		Color accent = Color.FromRgb(35, 53, 154);
		Rect frame = ToScreen(Frame(sel));
		context.DrawRectangle(
			new Pen(new SolidColorBrush(accent, 1), primary ? 1.5 : 1, new DashStyle([4, 2], 0)),
			frame);

		if (!handles || sel.Locked)
		{
			return;
		}
		Pen outline = new(new SolidColorBrush(accent, 1), 1);
		foreach (Point h in HandlePoints(frame))
		{
			context.DrawRectangle(
				Brushes.White,
				outline,
				new Rect(h.X - HandleSize / 2, h.Y - HandleSize / 2, HandleSize, HandleSize));
		}
	}

	// Index order (0 = top-left, clockwise) is the one HitHandle, ResizeFrame and UpdateCursor use.
	private static Point[] HandlePoints(Rect r) =>
	[
		r.TopLeft,
		new Point(r.Center.X, r.Top),
		r.TopRight,
		new Point(r.Right, r.Center.Y),
		r.BottomRight,
		new Point(r.Center.X, r.Bottom),
		r.BottomLeft,
		new Point(r.Left, r.Center.Y)
	];

	private void SelectOnly(LabelObject? obj)
	{
		if (SelectedObjects is { } list)
		{
			list.Clear();
			if (obj is not null)
			{
				list.Add(obj);
			}
		}
		SelectedObject = obj;
	}

	private void ToggleSelection(LabelObject obj)
	{
		if (SelectedObjects is not { } list)
		{
			SelectedObject = obj;
			return;
		}
		if (list.Contains(obj))
		{
			list.Remove(obj);
			// The panel sits on the primary selection — never leave it pointing at a hole.
			SelectedObject = list.LastOrDefault();
		}
		else
		{
			list.Add(obj);
			SelectedObject = obj;
		}
	}

	/// <summary>The handle under screen point <paramref name="p"/>, or -1.</summary>
	private int HitHandle(Point p)
	{
		IList<LabelObject> selection = Selection;
		// Resizing applies to one object; a group moves and is scaled later through its panel.
		if (selection.Count != 1 || selection[0].Locked)
		{
			return -1;
		}
		Point[] points = HandlePoints(ToScreen(Frame(selection[0])));
		for (int i = 0; i < points.Length; i++)
		{
			if (Math.Abs(p.X - points[i].X) <= HandleSize && Math.Abs(p.Y - points[i].Y) <= HandleSize)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>Topmost object under screen point <paramref name="p"/>, or null.</summary>
	public LabelObject? HitObject(Point p)
	{
		if (Document is null)
		{
			return null;
		}
		Point mm = ToMm(p);
		// A small band on the object's edge keeps thin objects grabbable.
		double slop = 4 / PixelsPerMm;
		for (int i = Document.Objects.Count - 1; i >= 0; i--)
		{
			LabelObject o = Document.Objects[i];
			Rect frame = Frame(o).Inflate(slop);
			if (frame.Contains(mm))
			{
				return o;
			}
		}
		return null;
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		EndTextEdit();
		Focus();
		PointerPoint pt = e.GetCurrentPoint(this);
		if (pt.Properties.IsRightButtonPressed)
		{
			// A right click opens the menu; keep an existing selection so the menu works on it.
			if (string.IsNullOrEmpty(ActiveTool))
			{
				LabelObject? under = HitObject(pt.Position);
				if (under is not null && !Selection.Contains(under))
				{
					SelectOnly(under);
				}
			}
			return;
		}
		if (!pt.Properties.IsLeftButtonPressed)
		{
			return;
		}
		Point position = pt.Position;
		bool toggle =
			e.KeyModifiers.HasFlag(KeyModifiers.Shift) ||
			e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
			e.KeyModifiers.HasFlag(KeyModifiers.Meta);

		// A tool in hand: the drag puts that object type on the label — nothing else is
		// hit-tested, so no objects are expected at pointer-down.
		if (!string.IsNullOrEmpty(ActiveTool))
		{
			StartDrag(DragMode.Place, position, e, notify: false);
			return;
		}

		_handle = HitHandle(position);
		if (_handle >= 0)
		{
			StartDrag(DragMode.Resize, position, e);
			return;
		}

		LabelObject? hit = HitObject(position);
		if (hit is null)
		{
			if (!toggle)
			{
				SelectOnly(null);
			}
			_bandAdds = toggle;
			StartDrag(DragMode.Band, position, e, notify: false);
			return;
		}

		// Toggling never starts a drag — it reshapes the selection.
		if (toggle)
		{
			ToggleSelection(hit);
			return;
		}

		if (!Selection.Contains(hit))
		{
			SelectOnly(hit);
		}
		else
		{
			SelectedObject = hit;
		}

		// A second click shortly after a first on the same object means editing, not a
		// fresh selection: the overlay shows at once, under the pointer.
		long now = Environment.TickCount64;
		bool doubleClick = e.ClickCount >= 2 || (ReferenceEquals(hit, _lastClickObject) && now - _lastClickTime < 500);
		_lastClickObject = doubleClick ? null : hit;
		_lastClickTime = now;
		if (doubleClick)
		{
			if (hit is TextObject text && !hit.Locked)
			{
				BeginTextEdit(text);
				e.Handled = true;
				return;
			}
			ObjectDoubleClicked?.Invoke(this, hit);
			return;
		}

		// Locked objects cannot be moved; the selection itself still changes above.
		if (Selection.Any(o => !o.Locked))
		{
			StartDrag(DragMode.Move, position, e);
		}
	}

	private void StartDrag(DragMode mode, Point p, PointerPressedEventArgs e, bool notify = true)
	{
		_drag = mode;
		_dragStartMm = _dragCurrentMm = ToMm(p);
		_dragStartFrames.Clear();
		foreach (LabelObject o in Selection)
		{
			_dragStartFrames[o] = Frame(o);
		}
		_dragMoved = false;
		if (mode is DragMode.Move or DragMode.Resize && Document is not null)
		{
			_frozenExtents = default;
			_frozenExtents = ContentExtents();
		}
		e.Pointer.Capture(this);
		if (notify)
		{
			InteractionStarted?.Invoke(this, EventArgs.Empty);
		}
		e.Handled = true;
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		Point p = e.GetPosition(this);
		Point mm = ToMm(p);
		PointerMmChanged?.Invoke(this, mm);
		if (_drag == DragMode.None)
		{
			UpdateCursor(p);
			return;
		}
		// Moving and resizing change the document, which redraws through the change tracker;
		// the band and place frames are redrawn here.
		_dragCurrentMm = mm;
		Vector delta = mm - _dragStartMm;
		if (!_dragMoved && Math.Abs(delta.X) * PixelsPerMm < 2 && Math.Abs(delta.Y) * PixelsPerMm < 2)
		{
			return;
		}
		_dragMoved = true;
		bool snap = SnapToGrid && !e.KeyModifiers.HasFlag(KeyModifiers.Alt) && GridSize > 0;

		switch (_drag)
		{
			case DragMode.Move:
				MoveSelection(delta, snap);
				break;
			case DragMode.Resize when SelectedObject is { } sel && _dragStartFrames.TryGetValue(sel, out Rect start):
				ResizeFrame(sel, start, delta, snap);
				break;
			default:
				InvalidateVisual();
				break;
		}
	}

	private void MoveSelection(Vector delta, bool snap)
	{
		// Delta is measured off the primary object (the one the panel follows) and every
		// part of the selection moves by it, so a group keeps its shape.
		Rect start = SelectedObject is { } primary && _dragStartFrames.TryGetValue(primary, out Rect anchor)
			? anchor
			: _dragStartFrames.Values.First();
		double nx = start.X + delta.X;
		double ny = start.Y + delta.Y;
		if (snap)
		{
			nx = Snap(nx);
			ny = Snap(ny);
		}
		Vector applied = new(nx - start.X, ny - start.Y);
		foreach ((LabelObject o, Rect s) in _dragStartFrames)
		{
			if (!o.Locked)
			{
				o.X = Round(s.X + applied.X);
				o.Y = Round(s.Y + applied.Y);
			}
		}
	}

	private void ResizeFrame(LabelObject sel, Rect start, Vector delta, bool snap)
	{
		double left = start.Left;
		double top = start.Top;
		double right = start.Right;
		double bottom = start.Bottom;
		if (_handle is 0 or 6 or 7)
		{
			left = Math.Min(right - 0.2, Snap(left + delta.X, snap));
		}
		if (_handle is 2 or 3 or 4)
		{
			right = Math.Max(left + 0.2, Snap(right + delta.X, snap));
		}
		if (_handle is 0 or 1 or 2)
		{
			top = Math.Min(bottom - 0.2, Snap(top + delta.Y, snap));
		}
		if (_handle is 4 or 5 or 6)
		{
			bottom = Math.Max(top + 0.2, Snap(bottom + delta.Y, snap));
		}
		sel.X = Round(left);
		sel.Y = Round(top);
		sel.Width = Round(right - left);
		sel.Height = Round(bottom - top);
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		if (_drag == DragMode.None)
		{
			return;
		}
		DragMode mode = _drag;
		_drag = DragMode.None;
		e.Pointer.Capture(null);
		if (_frozenExtents is not null)
		{
			_frozenExtents = null;
			InvalidateMeasure();
		}
		switch (mode)
		{
			case DragMode.Band:
				if (_dragMoved)
				{
					SelectInBand(Normalize(_dragStartMm, _dragCurrentMm));
				}
				InvalidateVisual();
				break;
			case DragMode.Place:
				// A click with nothing dragged still places an object, at the default size.
				Rect placed = _dragMoved
					? Normalize(_dragStartMm, _dragCurrentMm)
					: new Rect(_dragStartMm, new Size(0, 0));
				if (SnapToGrid && GridSize > 0)
				{
					placed = new Rect(Snap(placed.X), Snap(placed.Y), Snap(placed.Width), Snap(placed.Height));
				}
				// The drawn frame is cleared; the caller places the object.
				InvalidateVisual();
				PlaceRequested?.Invoke(this, placed);
				break;
			default:
				InteractionCompleted?.Invoke(this, EventArgs.Empty);
				break;
		}
		e.Handled = true;
	}

	private void SelectInBand(Rect band)
	{
		if (Document is null)
		{
			return;
		}
		List<LabelObject> hits = Document.Objects.Where(o => band.Intersects(Frame(o))).ToList();
		if (SelectedObjects is { } list)
		{
			if (!_bandAdds)
			{
				list.Clear();
			}
			foreach (LabelObject o in hits)
			{
				if (!list.Contains(o))
				{
					list.Add(o);
				}
			}
			SelectedObject = list.LastOrDefault();
		}
		else
		{
			SelectedObject = hits.LastOrDefault();
		}
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		base.OnPointerExited(e);
		if (_drag == DragMode.None)
		{
			PointerMmChanged?.Invoke(this, null);
		}
	}

	protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
	{
		if (e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
			e.KeyModifiers.HasFlag(KeyModifiers.Meta))
		{
			ZoomRequested?.Invoke(this, e.Delta.Y > 0 ? 1 : -1);
			e.Handled = true;
			return;
		}
		base.OnPointerWheelChanged(e);
	}

	private void UpdateCursor(Point p)
	{
		if (!string.IsNullOrEmpty(ActiveTool))
		{
			// The tool's crosshair, set in the property changed handler.
			return;
		}
		Cursor = HitHandle(p) switch
		{
			0 or 4 => new Cursor(StandardCursorType.TopLeftCorner),
			2 or 6 => new Cursor(StandardCursorType.TopRightCorner),
			1 or 5 => new Cursor(StandardCursorType.SizeNorthSouth),
			3 or 7 => new Cursor(StandardCursorType.SizeWestEast),
			_ when HitObject(p) is { Locked: false } => new Cursor(StandardCursorType.SizeAll),
			_ => Cursor.Default
		};
	}

	private double Snap(double v) => Math.Round(v / GridSize) * GridSize;

	private double Snap(double v, bool snap) => snap ? Snap(v) : v;

	private static double Round(double v) => Math.Round(v, 2);

	/// <summary>
	/// Runs on the render thread. Draws the (already recorded) picture through the same renderer
	/// that produces print and PDF, with a millimetre → screen matrix.
	/// </summary>
	private sealed class SkiaDrawOperation(
		Rect bounds,
		SKPicture picture,
		SKPicture? replacedPicture,
		Point origin,
		double scale,
		double widthMm,
		double heightMm,
		double gridMm) : ICustomDrawOperation
	{
		public Rect Bounds { get; } = bounds;

		public bool HitTest(Point p) => false;

		public bool Equals(ICustomDrawOperation? other) => false;

		public void Dispose()
		{
			// The picture is recorded once per document and owned elsewhere. The one it
			// replaced was drawn only by operations disposed before this one.
			replacedPicture?.Dispose();
		}

		public void Render(ImmediateDrawingContext context)
		{
			if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } feature)
			{
				return;
			}
			using ISkiaSharpApiLease lease = feature.Lease();
			SKCanvas canvas = lease.SkCanvas;
			canvas.Save();
			canvas.Translate((float)origin.X, (float)origin.Y);
			canvas.Scale((float)scale);
			if (gridMm > 0)
			{
				DrawGrid(canvas);
			}
			canvas.DrawPicture(picture);
			canvas.Restore();
		}

		private void DrawGrid(SKCanvas canvas)
		{
			// Never draw a line less than ~6 device pixels apart.
			double grid = gridMm;
			while (grid * scale < 6)
			{
				grid *= grid < 5 ? 5 : 2;
			}
			using SKPaint minor = new() { Color = new SKColor(0, 0, 0, 18), StrokeWidth = 0, IsAntialias = false };
			using SKPaint major = new() { Color = new SKColor(0, 0, 0, 40), StrokeWidth = 0, IsAntialias = false };
			float w = (float)widthMm;
			float h = (float)heightMm;
			for (int i = 1; i * grid < widthMm; i++)
			{
				float x = (float)(i * grid);
				canvas.DrawLine(x, 0, x, h, IsMajor(i * grid) ? major : minor);
			}
			for (int i = 1; i * grid < heightMm; i++)
			{
				float y = (float)(i * grid);
				canvas.DrawLine(0, y, w, y, IsMajor(i * grid) ? major : minor);
			}
		}

		private static bool IsMajor(double mm) => Math.Abs(mm / 10 - Math.Round(mm / 10)) < 0.000001;
	}

	private enum DragMode
	{
		None,
		Move,
		Resize,
		Band,
		Place
	}
}
