namespace PcToPhoneWindow.MultiLanguage
{
    /// <summary>
    /// Keys of the language strings that name pages opened in the browser (About window:
    /// service hotline, official website). EvritraBusiness.OpenUrlOnDefaultbrowser takes the key.
    /// </summary>
    public static class Languages
    {
        public const string KEY_evritra_service_me = "evritra_service_me";
        public const string KEY_evritra_website = "evritra_website";
    }
}
