/*
 * Defines a shared string constant naming the agent's home environment variable.
 */
namespace ValvaVio.Agent {
    public class Constants {
        public const string HOME_ENVIRONMENT_VARIABLE = "VALVAVIO_HOME";
    }
}
