using DSASharedCore.Interfaces;

namespace DSASharedCore.Controllers
{
    /// <summary>
    /// The kind of build, fixed when built: a production build unless built with DEV_BUILD or BETA_BUILD defined.
    /// </summary>
    public class BuildKindController : IBuildKind
    {
#if DEV_BUILD
        private const string Kind = "Dev";
#elif BETA_BUILD
        private const string Kind = "Beta";
#else
        private const string Kind = "Prod";
#endif

        public bool IsBetaBuild() => Kind == "Beta";

        public bool IsDevBuild() => Kind == "Dev";

        public bool IsProdBuild() => Kind == "Prod";
    }
}
