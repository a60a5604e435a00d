/*
 * Supplies fixed access and subscription messages in English or Spanish according to Loc.Language,
 * falling back to Portuguese for any other language code.
 */
using TelleZo.Localization;
using TelleZo.Metadata;

namespace TelleZo.App;

internal static class DesktopAccessText
{
    /// <summary>
    /// Expired status takes precedence over the day count. Otherwise the plural suffix is dropped
    /// only when exactly one day remains, so 0 reads as "0 days".
    /// </summary>
    public static string Subscription(PremierLicenseStatus license)
        => license.SubscriptionExpired
            ? Loc.Language switch { "en" => "Subscription expired", "es" => "Suscripción vencida", _ => "Assinatura expirada" }
            : Loc.Language switch { "en" => $"Expires in {license.DaysRemaining} day{(license.DaysRemaining == 1 ? "" : "s")}", "es" => $"Vence en {license.DaysRemaining} día{(license.DaysRemaining == 1 ? "" : "s")}", _ => $"Expira em {license.DaysRemaining} dia{(license.DaysRemaining == 1 ? "" : "s")}" };

    public static string Connect => Loc.Language switch
    {
        "en" => "Connect to renew access",
        "es" => "Conéctate para renovar el acceso",
        _ => "Conecte para renovar o acesso"
    };

    /// <summary>
    /// Each read re-evaluates Loc.Language, so a language change takes effect on the next access.
    /// </summary>
    public static string OfflineStart => Loc.Language switch
    {
        "en" => "Your offline access is active. Open a previously authorized project or recover a lesson. Creating a new project requires a connection to protect it with its own key.",
        "es" => "Tu acceso sin conexión está activo. Abre un proyecto ya autorizado o recupera una clase. Crear un proyecto nuevo requiere conexión para protegerlo con su propia clave.",
        _ => "Seu acesso offline está ativo. Abra um projeto já autorizado ou recupere uma aula. Para criar um projeto novo, conecte à internet para protegê-lo com sua chave exclusiva."
    };
}
