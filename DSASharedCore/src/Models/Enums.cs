namespace DSASharedCore.Models
{
    /// <summary>
    /// The language setting; stored in the registry by member name.
    /// </summary>
    public enum LanguageSetting
    {
        Unknown,
        unset,
        en,
        fr,
        de,
        es,
        it,
        pt_br,
        ko,
        ja,
        ru,
        zh_cn,
        zh_tw
    }

    /// <summary>
    /// The language of the web page that called the REST API.
    /// </summary>
    public enum UserLanguage
    {
        en,
        fr,
        de,
        es,
        it,
        pt_br,
        ko,
        ja,
        ru,
        zh_cn,
        zh_tw
    }

    /// <summary>
    /// Which backend the program talks to.
    /// </summary>
    public enum SourceEnvironment
    {
        Prod,
        Beta,
        Dev
    }

    /// <summary>
    /// How often the service scans in the background.
    /// </summary>
    public enum AutoCheckScanFrequency
    {
        Never,
        Daily,
        Weekly,
        Monthly
    }
}
