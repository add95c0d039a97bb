using System;

namespace Etiquetas.App;

/// <summary>
/// Datos de contacto de Vellavo para pedir insumos de etiquetas. El enlace de WhatsApp abre con
/// el telefono fijo y un mensaje de saludo ya cargado; el resto de los datos se muestra tal cual.
/// </summary>
public static class VellavoContact
{
    /// <summary>Telefono en formato internacional sin "+" ni espacios (forma que usa wa.me).</summary>
    public const string WhatsAppNumber = "5491100000000";

    /// <summary>Telefono como se muestra en la interfaz.</summary>
    public const string PhoneDisplay = "+54 9 11 0000-0000";

    /// <summary>Sitio oficial, donde se solicitan los insumos.</summary>
    public const string Website = "https://www.insumos-tienda.example/";

    /// <summary>Nombre corto del sitio, como se muestra en la interfaz.</summary>
    public const string WebsiteDisplay = "insumos-tienda.example";

    /// <summary>Perfil oficial de Instagram.</summary>
    public const string Instagram = "https://www.instagram.com/tienda_insumos_demo/";

    /// <summary>Usuario de Instagram, como se muestra en la interfaz.</summary>
    public const string InstagramDisplay = "@tienda_insumos_demo";

    /// <summary>
    /// Written unescaped because WhatsAppLink runs it through Uri.EscapeDataString, turning each
    /// space into %20 and the comma into %2C. Encoding it here as well would escape each "%" again
    /// as "%25", and the chat would show the codes as literal text.
    /// </summary>
    private const string Greeting = "Hola Vellavo, quiero pedir insumos para mis etiquetas.";

    /// <summary>
    /// Enlace de WhatsApp (wa.me) con el telefono fijo y el mensaje de saludo listo para enviar.
    /// </summary>
    public static string WhatsAppLink =>
        "https://wa.me/" + WhatsAppNumber + "?text=" + Uri.EscapeDataString(Greeting);
}
