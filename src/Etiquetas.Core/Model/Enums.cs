namespace Etiquetas.Core.Model;

/// <summary>De dónde sale el valor de un campo.</summary>
public enum VariableKind { Text, Counter, DataColumn, Date }

/// <summary>Giro de un objeto; el valor es el ángulo en grados.</summary>
public enum Rotation { Deg0 = 0, Deg90 = 90, Deg180 = 180, Deg270 = 270 }

public enum LineDirection { Horizontal, Vertical, DiagonalDown, DiagonalUp }

public enum TextAlign { Left, Center, Right }

public enum VerticalAlign { Top, Middle, Bottom }

public enum Symbology { Code128, Code39, Code93, Ean13, Ean8, UpcA, UpcE, Itf, Codabar, Gs1_128, QrCode, DataMatrix, Pdf417 }

/// <summary>Nivel de corrección de errores del QR.</summary>
public enum QrErrorLevel { L, M, Q, H }

public enum PrinterLanguage { Zpl, Tspl, Dpl }

public enum PrinterConnection { Windows, Network }

/// <summary>Tipo de rollo: etiquetas separadas por un espacio, con marca negra o papel continuo.</summary>
public enum MediaType { Gap, BlackMark, Continuous }
