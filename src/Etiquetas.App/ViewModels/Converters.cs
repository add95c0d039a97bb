/*
 * Holds shared converters that XAML bindings reference as static fields.
 */
using System;
using Avalonia.Data.Converters;
using Etiquetas.Core.Model;

namespace Etiquetas.App.ViewModels;

/// <summary>
/// Converters usados por los bindings XAML.
/// </summary>
public static class Converters
{
    /// <summary>
    /// True only for the Text and DataColumn kinds; every other kind yields false.
    /// </summary>
    public static readonly IValueConverter ShowsSampleValue =
        new FuncValueConverter<VariableKind, bool>(k =>
            k == VariableKind.Text || k == VariableKind.DataColumn);

    /// <summary>
    /// Compares the string forms ordinally, so two nulls match and letter case matters.
    /// </summary>
    public static readonly IValueConverter IsEqual =
        new FuncValueConverter<object?, object?, bool>((value, parameter) =>
            string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal));
}
