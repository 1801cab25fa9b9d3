namespace ace.Crm.Engine
{
  /// <summary>
  /// Logging für Plugins
  /// </summary>
  public sealed class CRMLog
  {
    /// <summary>
    /// Guards the lazy creation in LoggingService so concurrent first calls build only one
    /// instance.
    /// </summary>
    private static readonly object _syncObject = new object();
    private static ILoggingServiceFactory _factory = new CRMLogServiceFactory();
    private static ILoggingService _instance = null;

    /// <summary>
    /// Meldungstypen
    /// Muss mit einer OptionSet Entität aus CRM übereinstimmen
    /// </summary>
    public enum TypOptions
    {
      /// <summary>
      /// Values must match the option set values of the log type field in the system, since they
      /// are written as OptionSetValue.
      /// </summary>
      Error = 100000000,
      Warning = 100000001,
      Info = 100000002,
      Success = 100000003,
      Value = 100000004
    }

    /// <summary>
    /// Liefert den Logging Service
    /// </summary>
    public static ILoggingService LoggingService
    {
      get
      {
        if (_instance == null)
        {
          lock (_syncObject)
          {
            // Second null check inside the lock keeps a thread that waited on the lock from
            // creating a second instance.
            if (_instance == null)
              _instance = _factory.CreateLoggingService();
          }
        }

        return _instance;
      }
    }

    /// <summary>
    /// Registriert eine andere Factory für den Logging Service
    /// </summary>
    public static void RegisterLogServiceFactory(ILoggingServiceFactory factory)
    {
      // Clearing the cached instance makes the next LoggingService call use the new factory; the
      // reset runs under the lock, so an instance still being built from the old factory cannot
      // be stored after it.
      lock (_syncObject)
      {
        _factory = factory;
        _instance = null;
      }
    }
  }
}
