/*
 * Checks how EventLogLocalizer turns raw event-log entries into short texts in the asked language.
 * Service messages are recognised in English or Italian and retold, a few event IDs get fixed
 * texts, and anything unmatched falls back to the raw message, or to the provider when the message
 * is blank. Level checks cover critical detection and the label shown per language.
 */
using Uptime.Core;

namespace Uptime.Tests.Core;

public class EventLogLocalizerTests
{
    [Fact]
    public void Service_messages_in_english_or_italian_are_retold_in_the_asked_language()
    {
        // Italian target from an English message: the error constant at the end of the raw text
        // becomes a phrase in the asked language.
        Assert.Equal(
            "Il servizio 'Foo' non è riuscito ad avviarsi: il servizio non esiste",
            EventLogLocalizer.LocalizeMessage(7000, "Service Control Manager",
                "The Foo service failed to start due to the following error:\r\nERROR_SERVICE_DOES_NOT_EXIST", "it"));
        // Italian input retold in English: the surrounding spaces are trimmed and the trailing
        // sentence that counts occurrences is not kept.
        Assert.Equal(
            "Service 'Bar' terminated unexpectedly",
            EventLogLocalizer.LocalizeMessage(7034, "Service Control Manager",
                "  Il servizio Bar è terminato in modo imprevisto. Ha eseguito questa operazione 1 volta.  ", "en"));
        // The provider is not the service manager here, yet the text is still matched, and the
        // 30000 ms figure is carried into the Russian text.
        Assert.Equal(
            "Таймаут (30000 мс) ожидания подключения службы 'Foo'.",
            EventLogLocalizer.LocalizeMessage(7009, "x",
                "A timeout was reached (30000 milliseconds) while waiting for the Foo service to connect.", "ru"));
        Assert.Equal(
            "Service 'A' depends on 'B', which failed to start: access denied",
            EventLogLocalizer.LocalizeMessage(7001, "x",
                "The A service depends on the B service which failed to start because of the following error: ERROR_ACCESS_DENIED", "en"));
    }

    [Fact]
    public void Unknown_reasons_stay_verbatim()
    {
        Assert.Equal(
            "Il servizio 'Foo' è terminato con errore: Something odd",
            EventLogLocalizer.LocalizeMessage(7023, "x", "The Foo service terminated with the following error: Something odd", "it"));
    }

    [Fact]
    public void Known_ids_get_fixed_texts_and_the_rest_fall_back_to_the_raw_message_or_provider()
    {
        Assert.Equal("Arresto imprevisto del sistema", EventLogLocalizer.LocalizeMessage(6008, "EventLog", "raw", "it"));
        // French is not one of the languages, so the fixed text comes in English. The next line
        // shows that 1001 from another provider keeps its raw text.
        Assert.Equal("BSOD detected", EventLogLocalizer.LocalizeMessage(1001, "BugCheck", "raw", "fr"));
        Assert.Equal("raw text", EventLogLocalizer.LocalizeMessage(1001, "Windows Error Reporting", "raw text", "en"));
        Assert.Equal("Сбой службы 7011", EventLogLocalizer.LocalizeMessage(7011, "x", "Сбой службы 7011", "ru"));
        // A blank message gives the provider name instead.
        Assert.Equal("Disk", EventLogLocalizer.LocalizeMessage(153, "Disk", "   ", "en"));
    }

    [Fact]
    public void Levels_are_critical_or_warning_in_the_three_languages()
    {
        Assert.True(EventLogLocalizer.IsCriticalLevel("Критическая"));
        Assert.False(EventLogLocalizer.IsCriticalLevel(" "));
        Assert.Equal("CRITICO", EventLogLocalizer.LocalizeLevel("Critical", "it"));
        // "Error" maps to the warning label, not the critical one. An empty level in an
        // unsupported language gets the English warning label.
        Assert.Equal("ПРЕДУПРЕЖДЕНИЕ", EventLogLocalizer.LocalizeLevel("Error", "ru"));
        Assert.Equal("WARNING", EventLogLocalizer.LocalizeLevel("", "de"));
    }
}
