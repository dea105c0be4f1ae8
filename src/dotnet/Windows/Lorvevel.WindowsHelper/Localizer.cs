/*
 * Looks up user-facing text by key in one of four fixed tables, chosen from the current UI
 * culture's two-letter language code, with English as the fallback. Current is evaluated again on
 * every lookup, so a change to CurrentUICulture shows up on the next Get or Format call without
 * any reset. Format fills the looked-up text's positional placeholders with the caller's values,
 * formatting them with that same culture.
 */
using System.Globalization;
namespace Lorvevel.WindowsHelper;
internal static class Localizer
{
    /// <summary>
    /// Only the language part of the culture counts, so "de-AT" and "de-CH" both get German, and
    /// "es-MX" gets Spanish. Any other language, such as "it" or "ja", falls to English.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Current => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
    {
        "de" => German,
        "fr" => French,
        "es" => Spanish,
        _ => English
    };
    /// <summary>
    /// A key missing from the selected table falls back to the English entry. A key missing from
    /// English too makes the dictionary indexer throw KeyNotFoundException. For example, under
    /// fr-FR, Get("quit") returns "Quitter". Under it-IT, Current is English, so Get("quit")
    /// returns "Quit".
    /// </summary>
    public static string Get(string key) => Current.TryGetValue(key, out string? value) ? value : English[key];
    /// <summary>
    /// Only "pairingCode" and "networkError" hold a placeholder, and each expects one value. For
    /// example, Format("pairingCode", "123456") under en-US gives "Pairing code: 123456".
    /// string.Format throws FormatException if the text refers to more values than are passed.
    /// Extra values are ignored.
    /// </summary>
    public static string Format(string key, params object[] values) => string.Format(CultureInfo.CurrentUICulture, Get(key), values);
    /// <summary>
    /// English is the last fallback for every lookup, so it must contain every key that any caller
    /// uses. A key left out here throws instead of showing text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> English = new Dictionary<string, string>
    {
        ["starting"] = "Lorvevel is starting…",
        ["pairingCode"] = "Pairing code: {0}",
        ["allowActions"] = "Allow system actions",
        ["startAtLogin"] = "Start at login",
        ["newCode"] = "Generate new pairing code",
        ["quit"] = "Quit",
        ["startupFailed"] = "The startup entry could not be changed.",
        ["visible"] = "Visible on the local network",
        ["networkError"] = "Network error: {0}",
        ["wrongCode"] = "The pairing code is incorrect.",
        ["saveKey"] = "The key could not be saved.",
        ["unauthenticated"] = "The command is not authenticated.",
        ["softwareUnauthenticated"] = "The app list is not authenticated.",
        ["softwareTrigger"] = "The app trigger could not be enabled.",
        ["scheduleNotFound"] = "The schedule was not found.",
        ["invalidSchedule"] = "The schedule is not allowed or is invalid.",
        ["unsupported"] = "This action is not yet supported on Windows.",
        ["confirmationExpired"] = "The confirmation has expired. Please try again.",
        ["actionsLocked"] = "System actions are disabled in the helper.",
        ["unknownCommand"] = "Unknown command.",
        ["invalidSize"] = "Invalid message size."
    };
    /// <summary>
    /// German holds the same keys as English. A key missing here would quietly show English text
    /// rather than fail. Translations must keep {0} where English has it, because Format fills
    /// values by position.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> German = new Dictionary<string, string>
    {
        ["starting"] = "Lorvevel wird gestartet …",
        ["pairingCode"] = "Kopplungscode: {0}",
        ["allowActions"] = "Systemaktionen erlauben",
        ["startAtLogin"] = "Bei Anmeldung starten",
        ["newCode"] = "Neuen Kopplungscode erzeugen",
        ["quit"] = "Beenden",
        ["startupFailed"] = "Der Autostart-Eintrag konnte nicht geändert werden.",
        ["visible"] = "Im lokalen Netzwerk sichtbar",
        ["networkError"] = "Netzwerkfehler: {0}",
        ["wrongCode"] = "Kopplungscode ist falsch.",
        ["saveKey"] = "Schlüssel konnte nicht gespeichert werden.",
        ["unauthenticated"] = "Befehl ist nicht authentifiziert.",
        ["softwareUnauthenticated"] = "Programmliste ist nicht authentifiziert.",
        ["softwareTrigger"] = "Softwaresteuerung konnte nicht aktiviert werden.",
        ["scheduleNotFound"] = "Zeitplan wurde nicht gefunden.",
        ["invalidSchedule"] = "Zeitplan ist nicht erlaubt oder ungültig.",
        ["unsupported"] = "Diese Aktion wird unter Windows noch nicht unterstützt.",
        ["confirmationExpired"] = "Die Bestätigung ist abgelaufen. Bitte erneut versuchen.",
        ["actionsLocked"] = "Systemaktionen sind im Helper gesperrt.",
        ["unknownCommand"] = "Unbekannter Befehl.",
        ["invalidSize"] = "Ungültige Nachrichtengröße."
    };
    /// <summary>
    /// French is picked for any "fr" culture, such as fr-FR or fr-CA. It keeps the same keys and
    /// the same single {0} in the two entries that take a value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> French = new Dictionary<string, string>
    {
        ["starting"] = "Démarrage d’Lorvevel…",
        ["pairingCode"] = "Code de jumelage : {0}",
        ["allowActions"] = "Autoriser les actions système",
        ["startAtLogin"] = "Démarrer à la connexion",
        ["newCode"] = "Générer un nouveau code",
        ["quit"] = "Quitter",
        ["startupFailed"] = "Impossible de modifier le démarrage automatique.",
        ["visible"] = "Visible sur le réseau local",
        ["networkError"] = "Erreur réseau : {0}",
        ["wrongCode"] = "Le code de jumelage est incorrect.",
        ["saveKey"] = "Impossible d’enregistrer la clé.",
        ["unauthenticated"] = "La commande n’est pas authentifiée.",
        ["softwareUnauthenticated"] = "La liste des apps n’est pas authentifiée.",
        ["softwareTrigger"] = "Impossible d’activer le déclenchement par app.",
        ["scheduleNotFound"] = "Planification introuvable.",
        ["invalidSchedule"] = "La planification n’est pas autorisée ou est invalide.",
        ["unsupported"] = "Cette action n’est pas encore prise en charge sous Windows.",
        ["confirmationExpired"] = "La confirmation a expiré. Réessayez.",
        ["actionsLocked"] = "Les actions système sont désactivées dans le helper.",
        ["unknownCommand"] = "Commande inconnue.",
        ["invalidSize"] = "Taille de message non valide."
    };
    /// <summary>
    /// Spanish is picked for any "es" culture. As with the other translations, a renamed or dropped
    /// key falls back to English without an error, so the key names must match the English table
    /// exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Spanish = new Dictionary<string, string>
    {
        ["starting"] = "Iniciando Lorvevel…",
        ["pairingCode"] = "Código de enlace: {0}",
        ["allowActions"] = "Permitir acciones del sistema",
        ["startAtLogin"] = "Iniciar al abrir sesión",
        ["newCode"] = "Generar código nuevo",
        ["quit"] = "Salir",
        ["startupFailed"] = "No se pudo cambiar el inicio automático.",
        ["visible"] = "Visible en la red local",
        ["networkError"] = "Error de red: {0}",
        ["wrongCode"] = "El código de enlace es incorrecto.",
        ["saveKey"] = "No se pudo guardar la clave.",
        ["unauthenticated"] = "La orden no está autenticada.",
        ["softwareUnauthenticated"] = "La lista de apps no está autenticada.",
        ["softwareTrigger"] = "No se pudo activar el disparador por app.",
        ["scheduleNotFound"] = "No se encontró la programación.",
        ["invalidSchedule"] = "La programación no está permitida o no es válida.",
        ["unsupported"] = "Esta acción aún no es compatible con Windows.",
        ["confirmationExpired"] = "La confirmación ha caducado. Inténtalo de nuevo.",
        ["actionsLocked"] = "Las acciones del sistema están desactivadas en el helper.",
        ["unknownCommand"] = "Orden desconocida.",
        ["invalidSize"] = "Tamaño de mensaje no válido."
    };
}
