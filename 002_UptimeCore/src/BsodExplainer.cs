/*
 * Turns a numeric kernel stop code into a BsodExplanation written in English or Turkish. Explain
 * first settles the language, either from its argument or from the shared Localizer setting. Zero
 * gets a fixed "No code" card. A code found in the static Known table gets that entry's name,
 * meaning and suggestion. Any other code gets a generic card that quotes the code as hexadecimal
 * text.
 */
namespace Uptime.Core;

/// <summary>
/// Turns a kernel bugcheck (stop) code into a plain-language reading.
/// </summary>
public static class BsodExplainer
{
#pragma warning disable CA1861
    /// <summary>
    /// Catalog keyed by the exact stop code, with each entry holding a symbolic name plus English
    /// and Turkish meaning and suggestion texts. Related codes such as 0x0A and 0xD1 are separate
    /// keys, so each needs its own entry. Indexer initializers assign through the setter, so a
    /// repeated key would silently replace the earlier entry rather than throw.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<long, (string Name, string MeaningEn, string MeaningTr, string SuggestionEn, string SuggestionTr)>
#pragma warning restore CA1861
        Known = new()
        {
            [0x0000000A] = ("IRQL_NOT_LESS_OR_EQUAL", "A driver accessed an illegal kernel-mode memory address (same as 0xa).", "Bir sürücü yasak bir bellek adresine erişmeye çalıştı.", "A recently installed network, graphics or storage driver is a common cause; grab a dump and update or roll it back.", "Yeni kurulan bir PCMCIA / ağ veya grafik sürücüsü bu hataya yol açmış olabilir."),
            [0x0000001A] = ("MEMORY_MANAGEMENT", "The memory manager found inconsistent pages; RAM is the prime suspect.", "Bellek yönetiminde bir uyuşmazlık oluştu — çoğu zaman RAM.", "Check the memory modules; the blue screen parameters hint at the failing subsystem.", "Önce belleğinizi, sonra Windows Bellek Tanılayıcısı ve SMART/SSD sağlığını test edin."),
            [0x0000001E] = ("KMODE_EXCEPTION_NOT_HANDLED", "A kernel exception was not caught by any handler — often a driver bug.", "Çekirdek modunda işlenmeyen bir istisna oluştu.", "Record the faulting address and module; if a device was just installed, remove it and retest.", "Bir sürücü güncellemesinden sonra bu hata geldiyse önceki sürüme dönün."),
            [0x0000003B] = ("SYSTEM_SERVICE_EXCEPTION", "An exception happened inside a system service routine, usually a driver bug.", "Kernel hizmetinde bir istisna; genelde sürücü hatası.", "Check recent device and driver changes; gather a full dump for the exact faulting module.", "Yeni veya güncellenmiş sürücüleri kontrol edin, olası cihazları devre dışı bırakın."),
            [0x0000007E] = ("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "A system thread hit an unhandled exception and halted the machine.", "Bir sistem iş parçacığı yakalanmayan bir hatayla durdu.", "Identify the module named in the parameters; clean-boot or update that driver.", "Yeni yüklenmiş bir sürücü (ekran kartı, ağ, depolama) bunun nedenidir."),
            [0x0000009F] = ("DRIVER_POWER_STATE_FAILURE", "A driver did not complete a power-state change in time (sleep, wake or shutdown).", "Bir sürücü güç durumu değişikliğini (uyku, uyanma, kapanma) zamanında tamamlamadı.", "Update chipset, network and graphics drivers; check devices that fail around sleep or shutdown.", "Yonga seti, ağ ve ekran kartı sürücülerini güncelleyin; uyku veya kapanma sırasında sorun çıkaran aygıtlara bakın."),
            [0x000000BE] = ("ATTEMPTED_WRITE_TO_READONLY_MEMORY", "A driver tried to write to read-only memory.", "Bir sürücü salt okunur belleğe yazmaya çalıştı.", "Update or remove recently installed drivers; test the RAM if it repeats.", "Yeni kurulan sürücüleri güncelleyin veya kaldırın; tekrarlarsa RAM'i test edin."),
            [0x00000050] = ("PAGE_FAULT_IN_NONPAGED_AREA", "Invalid system memory was referenced — usually a driver or RAM fault.", "Çekirdek bellek hatası; istenen bellek sayfası mevcut değil.", "The blue screen's premature page reference names a module; suspect memory or that driver.", "Antivirüs veya somut bir aygıt sürücüsünü geçici olarak kaldırıp yeniden test edin."),
            [0x000000D1] = ("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "Same as 0xa: a driver touched pageable or invalid memory at elevated IRQL.", "Bir sürücü çok yüksek IRQL'de erişim yapmaya çalıştı.", "The third parameter names the offending driver; update or remove it.", "Bu hatayı çıkaran sürücüyü kaldırın, güncelleyin veya önceki sürüme dönün."),
            [0x000000EF] = ("CRITICAL_PROCESS_DIED", "A critical OS process terminated; Windows cannot recover and bugchecks.", "Olmazsa olmaz bir Windows süreci sonlandı.", "A system process died; check disk/RAM health and run SFC and CHKDSK.", "Genelde dosya sistemi / RAM sorunu; `sfc /scannow` ve `chkdsk` çalıştırın."),
            [0x00000116] = ("VIDEO_TDR_FAILURE", "The graphics driver stopped responding and could not be reset.", "Ekran kartı sürücüsü yanıt vermeyi bıraktı ve sıfırlanamadı.", "Clean-install the graphics driver; check GPU temperature and remove any overclock.", "Ekran kartı sürücüsünü temiz kurun; GPU sıcaklığını kontrol edin, hız aşırtmayı kaldırın."),
            [0x00000124] = ("WHEA_UNCORRECTABLE_ERROR", "Hardware reported an uncorrectable error — often CPU, motherboard or RAM.", "Donanım (WHEA) düzeyinde düzeltilemeyen hata.", "A hardware fault forced a panic; run memory/CPU diagnostics and check WHEA details for the component.", "Aşırı ısınma/aşırı hız (overclock) varsa standart ayarlarda test edin; olay günlüğünün ayrıntılarına bakın."),
            [0x00000133] = ("DPC_WATCHDOG_VIOLATION", "A DPC/ISR took too long, usually a buggy driver or disk driver stalling the system.", "Çok uzun süre süren bir kesme servisi (DPC) zaman aşımı yaptı.", "Watch for disk, network or storage driver stalls during heavy I/O and update candidates.", "Yüksek disk/ağ kullanımı sırasında de oluyorsa en yeni depolama sürücünüzü güncelleyin."),
            [0x00000139] = ("KERNEL_SECURITY_CHECK_FAILURE", "The kernel detected corruption of a critical data structure.", "Çekirdek kritik bir veri yapısında bozulma algıladı.", "Update drivers, run SFC and CHKDSK, and test the RAM.", "Sürücüleri güncelleyin, sfc ve chkdsk çalıştırın, RAM'i test edin."),
        };

    /// <summary>
    /// Explains a single stop code. Codes we do not recognize get a generic
    /// reading that points at the official crash-code reference.
    /// </summary>
    public static BsodExplanation Explain(long code, string? language = null)
    {
        // Only "en", compared case-insensitively, selects English, and every other value selects
        // Turkish. For example, "EN" gives English while "de" gives Turkish. A null argument falls
        // back to the process-wide Localizer language, so callers can force a language per call
        // without changing the global setting.
        var english = string.Equals(language ?? Localizer.Instance.Language, "en", StringComparison.OrdinalIgnoreCase);
        // Lowercase hex padded to at least eight digits, so 0xD1 becomes "0x000000d1". Longer
        // values print in full. A negative long is formatted as its two's-complement bits, so -1
        // becomes "0xffffffffffffffff".
        var hex = "0x" + code.ToString("x8");
        // Zero is handled before the table lookup, so it never reaches the generic fallback. Its
        // card passes the literal "No code" and a dash in place of the hex text and name.
        if (code == 0)
        {
            // Only the meaning and suggestion texts switch with the language. The "No code" and
            // dash strings stay the same in both languages.
            return new BsodExplanation(0, "No code", "—",
                english ? "Kernel abruptly stopped — common with outdated BIOS or an unsuccessful driver load." : "Çekirdek normal dışı şekilde durdu.",
                english ? "Check whether the PC restarted on its own and look for Event ID 1001 (LiveDump) and 6008." : "PC kendi kendine yeniden başladıysa Event ID 1001 (LiveDump) ve 6008 olaylarına bakın.");
        }

        // The lookup is an exact match on the full long value. A code with extra high bits set
        // will miss the table and fall through to the generic card.
        if (Known.TryGetValue(code, out var entry))
        {
            // A catalogued code always keeps its English symbolic name. Only the meaning and
            // suggestion follow the chosen language.
            return new BsodExplanation(
                code,
                hex,
                entry.Name,
                english ? entry.MeaningEn : entry.MeaningTr,
                english ? entry.SuggestionEn : entry.SuggestionTr);
        }

        // Fallback for any nonzero code missing from Known. The name is fixed as "Uncataloged",
        // and both texts embed the formatted hex so the user can search for the exact value. The
        // English text reads "roughly 100 (hex)" while the Turkish text gives the threshold as
        // 0x64, so the two languages do not state the same cutoff.
        return new BsodExplanation(
            code,
            hex,
            "Uncataloged",
            english
                ? $"This UptimeWatch build does not carry a plain-language card for {hex}. Kernel codes below roughly 100 (hex) usually point at driver faults, those above point at CPU/RAM or thermal stress."
                : $"UptimeWatch'un bu sürümünde {hex} için açıklama kartı yok. Genelde ~0x64 altı sürücü kaynaklı, üstü donanım / aşırı ısınma eğilimindedir.",
            english
                ? "Search Microsoft's stop-code tables for this value and collect the code together with the third parameter; the driver or component there is the culprit."
                : "Microsoft'un çekirdek durdurma kod sayfalarında bu kodu aratın ve üçüncü parametreyle birlikte olay kimliğini not alın.");
    }
}
