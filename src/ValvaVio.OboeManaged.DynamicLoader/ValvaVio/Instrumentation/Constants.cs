namespace ValvaVio.Instrumentation
{
  public class InstallerConstants
  {
    public const string NAMESPACE_PREFIX_PRODUCT = "ValteMex.Apm";
    public const string HTTP_MODULE_NAME = "ValteMexAPMInstrumentation";
    public const string CFG_AGENT_KEY = "ApmAgent";
    public const string CFG_AGENT_SUB_KEY = "apmAgent";
    /// <summary>
    /// OpenTelemetry start up mode. If it's set to true, we will
    /// use Opentelemetry trace parent ID header
    /// Default true
    /// </summary>
    public static bool OpenTelemetry { get; set; } = true;
    /// <summary>
    /// Environment variable prefix follows the OpenTelemetry switch: "SW_APM" when it is true,
    /// "VALVAVIO" when it is false.
    /// </summary>
    public static string ENVIRONMENT_VARIABLE_PREFIX
    {
      get { return OpenTelemetry ? VALTEMEX : VALVAVIO; }
    }
    public static readonly string VALTEMEX = "SW_APM";
    public static readonly string VALVAVIO = "VALVAVIO";
    /// <summary>
    /// With the default OpenTelemetry=true this reads "SW_APM_HOME_DOTNET", otherwise
    /// "VALVAVIO_HOME_APM_DOTNET".
    /// </summary>
    public static string HOME_ENVIRONMENT_VARIABLE { 
      get {return OpenTelemetry ? VALTEMEX +"_HOME_DOTNET" : VALVAVIO +"_HOME_APM_DOTNET";}
    }
    public static string APP_CONFIG_FILENAME
    {
      get { return OpenTelemetry ? "valtemex_apm.config" : "agent.config"; }
    }

  }
  
  public class AgentVersion
  {
    /// <summary>
    /// Must match the strong-name suffix DynamicLoader appends to assembly names, or Assembly.Load
    /// binds a different identity.
    /// </summary>
    public const string ASSEMBLY_INFO = ", Version=5.3.5.0, Culture=neutral, PublicKeyToken=0f268bfac2721a2c";
    public const string MIN_OBOE_VERSION = "5.1.0.0";
    public const string CUSTOM_API_VERSION = "5.3.5.0";
    public const string VERSION_LINE_SHORT = "5_3_5";
    public const string VERSION_DOT_LONG = "5.3.5.0";
  }
}
