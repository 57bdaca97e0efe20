namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Adressregeln für die Kontoanlage: Sperrliste der Wegwerfanbieter und kanonische Form der Adresse.
/// </summary>
internal static class EmailRules
{
    /// <summary>Adresse in kanonischer Form: Plus-Zusatz im Namensteil entfernt, googlemail.com als gmail.com, bei Gmail ohne Punkte im Namensteil; was eine Regel nicht kennt, bleibt unverändert.</summary>
    internal static string Canonical(string email)
    {
        // LastIndexOf splits at the final "@", so a local part containing "@" stays whole.
        var at = email.LastIndexOf('@');
        // Covers a missing "@" (-1) and an empty local part (0); the input is returned as given.
        if (at <= 0)
        {
            return email;
        }

        var local = email[..at];
        var domain = email[(at + 1)..];

        var plus = local.IndexOf('+');
        if (plus > 0)
        {
            local = local[..plus];
        }

        // Domain comparisons are case-sensitive; "GMail.com" is left unchanged by these rules.
        if (domain == "googlemail.com")
        {
            domain = "gmail.com";
        }

        if (domain == "gmail.com")
        {
            local = local.Replace(".", "", StringComparison.Ordinal);
        }

        return local + "@" + domain;
    }

    /// <summary>Wegwerfanbieter: gesperrt ist die Domain selbst und jede Unterdomain (sub.yopmail.com fällt unter yopmail.com).</summary>
    internal static readonly IReadOnlySet<string> DisposableDomains = new HashSet<string>(StringComparer.Ordinal)
    {
        "10minutemail.com", "10minutemail.net", "20minutemail.com", "33mailbox.com", "anonbox.net",
        "burnermail.io", "byom.de", "discard.email", "dispostable.com", "einrot.com", "emailondeck.com",
        "fakeinbox.com", "getairmail.com", "getnada.com", "grr.la", "guerrillamail.biz", "guerrillamail.com",
        "guerrillamail.de", "guerrillamail.net", "guerrillamail.org", "guerrillamailblock.com", "inboxkitten.com",
        "mailcatch.com", "maildrop.cc", "mailinator.com", "mailnesia.com", "mintemail.com", "mohmal.com",
        "muellmail.com", "mytemp.email", "nada.email", "sharklasers.com", "sofort-mail.de", "spambog.com",
        "spambog.de", "spamgourmet.com", "temp-mail.io", "temp-mail.org", "tempmail.com", "tempmail.net",
        "tempmailo.com", "tempr.email", "throwawaymail.com", "trash-mail.com", "trashmail.com", "trashmail.de",
        "trashmail.net", "wegwerfemail.de", "wegwerfmail.de", "wegwerfmail.net", "yopmail.com", "yopmail.fr",
        "yopmail.net",
    };

    /// <summary>Ist die Domain der Adresse oder eine übergeordnete Domain in DisposableDomains oder den zusätzlichen Domains gesperrt?</summary>
    internal static bool IsBlocked(string email, IReadOnlyList<string> extraDomains)
    {
        // The address domain itself is not lower-cased, so only lower-case spellings match the
        // lists.
        var domain = email[(email.LastIndexOf('@') + 1)..];
        // Extra domains are normalised: " @Foo.de" compares as "foo.de".
        var extra = extraDomains.Select(d => d.Trim().TrimStart('@').ToLowerInvariant());
        foreach (var candidate in Suffixes(domain))
        {
            if (DisposableDomains.Contains(candidate) || extra.Contains(candidate, StringComparer.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> Suffixes(string domain)
    {
        // Stops once no dot remains, so a bare top-level label is never checked:
        // "a.sub.yopmail.com" yields "a.sub.yopmail.com", "sub.yopmail.com", "yopmail.com".
        for (var rest = domain; rest.Contains('.'); rest = rest[(rest.IndexOf('.') + 1)..])
        {
            yield return rest;
        }
    }
}
