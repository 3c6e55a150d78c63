/*
 * Wraps the proxy's environment enum; ToString returns the enum member's name.
 */
namespace DSATray
{
    public class SourceEnvironment
    {
        public DSACommunicationServiceProxy.SourceEnvironment EnvironmentEnum { get; set; }

        public override string ToString()
        {
            return EnvironmentEnum.ToString();
        }
    }
}
