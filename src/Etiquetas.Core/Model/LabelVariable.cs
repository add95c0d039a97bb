using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Etiquetas.Core.Model;

/// <summary>
/// Campo del documento: lo que un texto o código nombra como {Nombre}. Su valor sale de un
/// texto fijo, un contador, una columna de planilla o la fecha de impresión.
/// </summary>
public partial class LabelVariable : ObservableObject
{
    [ObservableProperty] private string name = "";
    [ObservableProperty] private VariableKind kind;
    [ObservableProperty] private string sampleValue = "";
    [ObservableProperty] private string columnName = "";
    [ObservableProperty] private string dateFormat = "dd/MM/yyyy";
    [ObservableProperty] private int dayOffset;
    [ObservableProperty] private int monthOffset;
    /// <summary>
    /// Counter value = CounterStart + index × CounterStep: start 1, step 1, index 6 gives 7. With
    /// Digits 4 that is "0007", and -7 is "-0007".
    /// </summary>
    [ObservableProperty] private long counterStart = 1;
    [ObservableProperty] private long counterStep = 1;
    /// <summary>Completa con ceros: con 4 dígitos, 7 sale 0007.</summary>
    [ObservableProperty] private int digits;

    /// <summary>Fechas con los nombres de los meses en castellano ("dic 2026").</summary>
    private static readonly DateTimeFormatInfo Spanish = CreateSpanish();

    /// <summary>El valor del campo en la etiqueta número <paramref name="index"/> (desde 0).</summary>
    public string ValueFor(long index) => Kind switch
    {
        VariableKind.Counter => (CounterStart + index * CounterStep).ToString("D" + Math.Max(0, Digits), CultureInfo.InvariantCulture),
        VariableKind.Date => DateTime.Now.AddDays(DayOffset).AddMonths(MonthOffset)
                                 .ToString(string.IsNullOrWhiteSpace(DateFormat) ? "dd/MM/yyyy" : DateFormat, Spanish),
        _ => SampleValue,
    };

    private static DateTimeFormatInfo CreateSpanish()
    {
        // The invariant culture's format info is read-only, hence the clone.
        var info = (DateTimeFormatInfo)CultureInfo.InvariantCulture.DateTimeFormat.Clone();
        // DateTimeFormatInfo needs 13 month names; the 13th is empty.
        string[] months = ["enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto",
                           "septiembre", "octubre", "noviembre", "diciembre", ""];
        info.MonthNames = info.MonthGenitiveNames = months;
        // Abbreviations are the first three letters: "septiembre" gives "sep".
        info.AbbreviatedMonthNames = info.AbbreviatedMonthGenitiveNames =
            months.Select(m => m.Length > 3 ? m[..3] : m).ToArray();
        // Day arrays start on Sunday, matching DayOfWeek.
        info.DayNames = ["domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado"];
        info.AbbreviatedDayNames = ["dom", "lun", "mar", "mié", "jue", "vie", "sáb"];
        return info;
    }
}
