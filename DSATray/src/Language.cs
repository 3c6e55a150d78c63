/*
 * Holds a language's display name, native name and proxy enum value; ToString joins the names as
 * "Name - NativeName".
 */
namespace DSATray
{
    public class Language
    {
        public string Name { get; set; }

        public DSACommunicationServiceProxy.LanguageSetting LanguageEnum { get; set; }

        public string NativeName { get; set; }

        public override string ToString()
        {
            return Name + " - " + NativeName;
        }
    }
}
