/*
 * Turns Windows Event Log levels and messages into Italian, Russian or English display text,
 * choosing by a language code where "it" and "ru" are matched and any other code gives English.
 * LocalizeMessage is the entry point: service-lifecycle IDs first go through TryLocaliseService,
 * which matches the raw message against English, Italian or Russian regex patterns, pulls out the
 * service name and other values, and rebuilds the sentence in the target language. Error reasons
 * found in those messages are mapped by LocReason. Other known IDs get a fixed sentence, and
 * anything unmatched returns the original message text or, if that is empty, the provider name.
 */
using System.Text.RegularExpressions;

namespace Uptime.Core;

/// <summary>
/// Localisation logic for Event Log entries:
///   - 7000/7001/7009/7011/7022/7023/7024/7026/7031/7032/7034
///   - 41 kernel-power, 6008 unexpected shutdown, 10010/10016 DistributedCOM,
///     1001 BugCheck, 1014 DNS timeout.
/// </summary>
public static partial class EventLogLocalizer
{
    /// <summary>
    /// A plain substring test, so any level text containing "Crit" or "Крит" in any letter case
    /// counts as critical, and everything else is not.
    /// </summary>
    public static bool IsCriticalLevel(string rawLevel)
    {
        // Null, empty or whitespace-only levels are treated as non-critical.
        if (string.IsNullOrWhiteSpace(rawLevel)) return false;
        // "Critical" / "Critico" / "Критическая"
        return rawLevel.Contains("Crit", StringComparison.OrdinalIgnoreCase)
            || rawLevel.Contains("Крит", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// There are only two outcomes, so every non-critical level, including an empty one, is shown
    /// as a warning label.
    /// </summary>
    public static string LocalizeLevel(string rawLevel, string lang)
    {
        bool isCrit = IsCriticalLevel(rawLevel);
        return lang switch
        {
            "it" => isCrit ? "CRITICO" : "ATTENZIONE",
            "ru" => isCrit ? "КРИТИЧЕСКАЯ" : "ПРЕДУПРЕЖДЕНИЕ",
            _    => isCrit ? "CRITICAL"  : "WARNING",
        };
    }

    /// <summary>
    /// Returns the localized text for a given (EventID, raw message) pair.
    /// For service-lifecycle IDs the raw message cites a service name; we
    /// translate the canonical patterns into a localized one while keeping
    /// the dynamic service name and any trailing diagnostic intact.
    /// </summary>
    public static string LocalizeMessage(int eventId, string provider, string rawMessage, string lang)
    {
        // Null becomes empty, and trimming lets the service regexes, which are anchored with ^ and
        // $, match messages that have leading or trailing whitespace.
        string raw = (rawMessage ?? string.Empty).Trim();

        // Service-lifecycle event IDs: try to extract and localize.
        if (SvcIds.Contains(eventId))
        {
            // Only a non-empty result is used. IDs 7011, 7022, 7024, 7026 and 7032 have no case in
            // TryLocaliseService, so they always return null and drop through to the switch and
            // the raw-text fallback.
            if (TryLocaliseService(eventId, raw, lang) is { Length: > 0 } svcMsg)
                return svcMsg;
        }

        // The switch matches on the event ID alone; the language is chosen by the inner switch in
        // each case. A 1001 event whose provider does not contain "BugCheck" matches no case and
        // falls through to the raw message.
        switch (eventId, lang)
        {
            // Kernel-Power unexpected reboot
            case (41, _):
                return lang switch
                {
                    "it" => "Riavvio imprevisto del sistema (Kernel-Power)",
                    "ru" => "Непредвиденная перезагрузка системы (Kernel-Power)",
                    _    => "Unexpected system reboot (Kernel-Power)",
                };

            // Kernel-General unexpected shutdown
            case (6008, _):
                return lang switch
                {
                    "it" => "Arresto imprevisto del sistema",
                    "ru" => "Непредвиденное завершение работы системы",
                    _    => "Unexpected system shutdown",
                };

            // DistributedCOM 10010 timeout
            case (10010, _):
                return lang switch
                {
                    "it" => "Timeout DCOM: il server non si è registrato in tempo",
                    "ru" => "Тайм-аут DCOM: сервер не зарегистрировался вовремя",
                    _    => "DCOM timeout: the server did not register in time",
                };

            // DistributedCOM 10016 (DCOM activation)
            case (10016, _):
                return lang switch
                {
                    "it" => "Autorizzazione di attivazione DCOM negata",
                    "ru" => "Отказано в разрешении на активацию DCOM",
                    _    => "DCOM activation permission denied",
                };

            // BugCheck (BSOD)
            case (1001, _) when provider.Contains("BugCheck", StringComparison.OrdinalIgnoreCase):
                return lang switch
                {
                    "it" => "Schermata blu di morte rilevata",
                    "ru" => "Обнаружен BSOD",
                    _    => "BSOD detected",
                };

            // DNS resolver timeout
            case (1014, _):
                return lang switch
                {
                    "it" => "Timeout nella risoluzione dei nomi DNS",
                    "ru" => "Истекло время ожидания разрешения имени DNS",
                    _    => "DNS name resolution timed out",
                };
        }

        // The fallback applies to unlisted IDs and to service messages that none of the patterns
        // recognised, so untranslatable text is shown unchanged.
        return string.IsNullOrWhiteSpace(raw) ? provider : raw;
    }

    /// <summary>
    /// This set decides which IDs are offered to TryLocaliseService before the fixed-message switch
    /// is tried.
    /// </summary>
    private static readonly HashSet<int> SvcIds = new() { 7000, 7001, 7009, 7011, 7022, 7023, 7024, 7026, 7031, 7032, 7034 };

    /// <summary>
    /// Returns null when the ID has no case here or when no pattern matches. Every break leads to
    /// that null, which the caller treats as "not localised".
    /// </summary>
    private static string? TryLocaliseService(int eventId, string raw, string lang)
    {
        switch (eventId)
        {
            case 7000:
            {
                // Patterns are tried in the order English, Italian, Russian, and the first
                // successful match supplies the groups. This lets a message logged in any of these
                // languages be re-rendered in any target language.
                var m = EvEnStart().Match(raw);
                if (!m.Success) m = EvItStart().Match(raw);
                if (!m.Success) m = EvRuStart().Match(raw);
                if (m.Success)
                {
                    var svc = m.Groups["svc"].Value.Trim();
                    // The captured reason goes through LocReason, so known error codes are
                    // translated while unknown reasons are kept verbatim after the colon.
                    var reason = LocReason(m.Groups["reason"].Value.Trim(), lang);
                    return lang switch
                    {
                        "it" => $"Il servizio '{svc}' non è riuscito ad avviarsi: {reason}",
                        "ru" => $"Сбой запуска службы '{svc}': {reason}",
                        _    => $"Service '{svc}' failed to start: {reason}",
                    };
                }
                break;
            }
            case 7009:
            {
                var m = EvEnStop7009().Match(raw);
                if (!m.Success) m = EvItStop7009().Match(raw);
                if (!m.Success) m = EvRuStop7009().Match(raw);
                if (m.Success)
                {
                    // The millisecond value is copied as the digit string captured from the
                    // message, so it is never parsed and cannot overflow.
                    var ms = m.Groups["ms"].Value;
                    var svc = m.Groups["svc"].Value.Trim();
                    return lang switch
                    {
                        "it" => $"Timeout ({ms} ms) durante l'attesa della connessione del servizio '{svc}'.",
                        "ru" => $"Таймаут ({ms} мс) ожидания подключения службы '{svc}'.",
                        _    => $"A timeout ({ms} ms) was reached while waiting for the service '{svc}' to connect.",
                    };
                }
                break;
            }
            case 7023:
            {
                var m = EvEnEndErr().Match(raw);
                if (!m.Success) m = EvItEndErr().Match(raw);
                if (m.Success)
                {
                    var svc = m.Groups["svc"].Value.Trim();
                    var reason = LocReason(m.Groups["reason"].Value.Trim(), lang);
                    return lang switch
                    {
                        "it" => $"Il servizio '{svc}' è terminato con errore: {reason}",
                        "ru" => $"Служба '{svc}' завершилась с ошибкой: {reason}",
                        _    => $"Service '{svc}' terminated with error: {reason}",
                    };
                }
                break;
            }
            // Both IDs share one crash pattern, which captures only the service name. Any text
            // after "terminated unexpectedly" is dropped from the output.
            case 7031 or 7034:
            {
                var m = EvEnCrash().Match(raw);
                if (!m.Success) m = EvItCrash().Match(raw);
                if (m.Success)
                {
                    var svc = m.Groups["svc"].Value.Trim();
                    return lang switch
                    {
                        "it" => $"Il servizio '{svc}' è terminato in modo inatteso",
                        "ru" => $"Служба '{svc}' завершилась неожиданно",
                        _    => $"Service '{svc}' terminated unexpectedly",
                    };
                }
                break;
            }
            case 7001:
            {
                var m = EvEnDepFail().Match(raw);
                if (!m.Success) m = EvItDepFail().Match(raw);
                if (m.Success)
                {
                    var svc = m.Groups["svc"].Value.Trim();
                    var dep = m.Groups["dep"].Value.Trim();
                    var reason = LocReason(m.Groups["reason"].Value.Trim(), lang);
                    return lang switch
                    {
                        "it" => $"Il servizio '{svc}' dipende da '{dep}' che non è riuscito ad avviarsi: {reason}",
                        "ru" => $"Служба '{svc}' зависит от '{dep}', который не смог запуститься: {reason}",
                        _    => $"Service '{svc}' depends on '{dep}', which failed to start: {reason}",
                    };
                }
                break;
            }
        }
        return null;
    }

    /// <summary>
    /// The checks run in a fixed order and the first hit wins, so a reason containing both "non
    /// esiste" and "percorso" becomes "does not exist". For example, a reason containing
    /// "ERROR_PATH_NOT_FOUND" with lang "it" gives "il percorso non è stato trovato". Empty or
    /// whitespace reasons and unrecognised ones are returned unchanged.
    /// </summary>
    private static string LocReason(string reason, string lang)
    {
        if (string.IsNullOrWhiteSpace(reason)) return reason;
        // Each group matches the error code name or a French or Italian phrase from the localised
        // message text.
        if (reason.Contains("SERVICE_DOES_NOT_EXIST", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("n'existe pas", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("non esiste", StringComparison.OrdinalIgnoreCase))
            return lang == "it" ? "il servizio non esiste" : lang == "ru" ? "служба не существует" : "the service does not exist";

        if (reason.Contains("ERROR_PATH_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("chemin d'accès", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("percorso", StringComparison.OrdinalIgnoreCase))
            return lang == "it" ? "il percorso non è stato trovato" : lang == "ru" ? "не найден путь" : "the path was not found";

        if (reason.Contains("ERROR_ACCESS_DENIED", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("accès est refusé", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("negato", StringComparison.OrdinalIgnoreCase))
            return lang == "it" ? "accesso negato" : lang == "ru" ? "доступ запрещен" : "access denied";

        if (reason.Contains("ERROR_SERVICE_DISABLED", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("désactivé", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("disattivato", StringComparison.OrdinalIgnoreCase))
            return lang == "it" ? "servizio disattivato" : lang == "ru" ? "служба отключена" : "service disabled";

        // The match on "exécution" alone is enough to select this branch for any reason that
        // contains that word.
        if (reason.Contains("ERROR_DEPENDENT_SERVICES_RUNNING", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("exécution", StringComparison.OrdinalIgnoreCase)
         || reason.Contains("in esecuzione", StringComparison.OrdinalIgnoreCase))
            return lang == "it" ? "servizi dipendenti in esecuzione" : lang == "ru" ? "зависимые службы запущены" : "dependent services are running";

        return reason;
    }

    // ---- Pre-compiled regexes for the Windows service messages ---------
    [GeneratedRegex(@"^The (?<svc>.+?) service failed to start due to the following error:\s*(?<reason>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvEnStart();

    /// <summary>
    /// Like the English pattern above, the service name is captured lazily, so it stops at the
    /// first occurrence of the fixed phrase. Singleline lets the reason group run across line
    /// breaks up to the end of the message.
    /// </summary>
    [GeneratedRegex(@"^Il servizio (?<svc>.+?) non è riuscito ad avviarsi a causa del seguente errore:\s*(?<reason>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvItStart();

    [GeneratedRegex(@"^Сбой при запуске службы (?<svc>.+?) из-за следующей ошибки:\s*(?<reason>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvRuStart();

    /// <summary>
    /// Worked example: "A timeout was reached (30000 milliseconds) while waiting for the Foo
    /// service to connect." gives ms "30000" and svc "Foo". The optional final period keeps the dot
    /// out of the service name.
    /// </summary>
    [GeneratedRegex(@"^A timeout was reached \((?<ms>\d+) milliseconds\) while waiting for the (?<svc>.+?) service to connect\.?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvEnStop7009();

    /// <summary>
    /// Here the name comes last, and the lazy group with \.?$ leaves any trailing period out of
    /// svc.
    /// </summary>
    [GeneratedRegex(@"^Timeout \((?<ms>\d+) millisecondi\) durante l'attesa della connessione del servizio (?<svc>.+?)\.?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvItStop7009();

    [GeneratedRegex(@"^Таймаут \((?<ms>\d+) мс\) ожидания подключения службы (?<svc>.+?)\.?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvRuStop7009();

    /// <summary>
    /// The reason group takes everything after the colon and any following whitespace, to the end
    /// of the message.
    /// </summary>
    [GeneratedRegex(@"^The (?<svc>.+?) service terminated with the following error:\s*(?<reason>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvEnEndErr();

    [GeneratedRegex(@"^Il servizio (?<svc>.+?) è terminato con il seguente errore:\s*(?<reason>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvItEndErr();

    /// <summary>
    /// This pattern has no $ anchor, so it matches any message that starts with the phrase,
    /// whatever follows it.
    /// </summary>
    [GeneratedRegex(@"^The (?<svc>.+?) service terminated unexpectedly", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvEnCrash();

    /// <summary>
    /// Like the English crash pattern, this one is not end-anchored and captures only the service
    /// name.
    /// </summary>
    [GeneratedRegex(@"^Il servizio (?<svc>.+?) è terminato in modo imprevisto", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvItCrash();

    /// <summary>
    /// Both names are lazy. svc ends at the first " service depends on the ", and dep ends at the
    /// first " service which failed...".
    /// </summary>
    [GeneratedRegex(@"^The (?<svc>.+?) service depends on the (?<dep>.+?) service which failed to start because of the following error:\s*(?<reason>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvEnDepFail();

    /// <summary>
    /// This is the Italian form of the dependency message. It yields the same svc, dep and reason
    /// groups that the 7001 case reads.
    /// </summary>
    [GeneratedRegex(@"^Il servizio (?<svc>.+?) dipende dal servizio (?<dep>.+?) che non è riuscito ad avviarsi a causa del seguente errore:\s*(?<reason>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex EvItDepFail();
}
