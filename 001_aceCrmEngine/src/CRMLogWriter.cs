/*
 * Writes log records as ace_log entities through an organization service taken from the factory
 * given to the constructor. Log builds the record and fills in the title, type, description, user
 * and executing assembly name, each cut to its length constant. It then creates the record with a
 * service obtained for a null user id, and it swallows every exception raised inside it, so a
 * failed write never reaches the caller. LogEx turns an exception chain into a title and a
 * multi-line description. LogE, LogW and LogI only fix the type before delegating to Log.
 */
using System;
using System.Text;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using System.Web.Services.Protocols;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;


namespace ace.Crm.Engine
{
  /// <summary>
  /// Implementierung des Loggings in eine CRM Entität
  /// </summary>
  internal sealed class CRMLogWriter : ILoggingService
  {
    // Größe dürfte vom Server aus begrenzt sein
    public const int TITEL_LENGTH = 200;
    public const int BESCHREIBUNG_LENGTH = 100000;
    public const int USER_LENGTH = 50;
    public const int ASSEMBLY_LENGTH = 200;

    /// <summary>
    /// Logical name of the log entity; AttrNames holds the names of the fields that Log fills in.
    /// </summary>
    public const string LOGICALNAME = "ace_log";

    /// <summary>
    /// Attributnamen
    /// </summary>
    internal sealed class AttrNames
    {
      public const string ace_titel = "ace_titel";
      public const string ace_typ = "ace_typ";
      public const string ace_beschreibung = "ace_beschreibung";
      public const string ace_user = "ace_user";
      public const string ace_assembly = "ace_assembly";
    }

    /// <summary>
    /// Set only by the constructor, which rejects null; every Log call creates a new organization
    /// service from it.
    /// </summary>
    private IOrganizationServiceFactory _serviceFactory;

    public CRMLogWriter(IOrganizationServiceFactory orgServiceFactory)
    {
      if (orgServiceFactory == null)
        throw new ArgumentNullException("orgServiceFactory");

      this._serviceFactory = orgServiceFactory;
    }

    /// <summary>
    /// Neues CRMLog Objekt speichern
    /// </summary>
    public void Log(CRMLog.TypOptions typ, string titel, string beschreibung = null, string user = null)
    {
      try
      {
        Entity logEnt = new Entity(LOGICALNAME);

        // Wenn kein User übergeben wurde, den aktuellen User holen
        if (user == null)
        {
          try
          {
            // Without an explicit user, the name of the Windows identity the process runs under is
            // used; if reading it is denied, user stays null.
            user = WindowsIdentity.GetCurrent().Name;
          }
          catch (SecurityException)
          {
            // Keine Berechtigung
          }
        }

        // Attribute befüllen (Textfelder mit der von CRM vorgegebenen Größe abschneiden)
        logEnt.Attributes[AttrNames.ace_titel] = titel.Limit(TITEL_LENGTH);
        // The enum's integer value is stored directly as the option value, so the TypOptions
        // members must keep matching the option set defined on the entity.
        logEnt.Attributes[AttrNames.ace_typ] = new OptionSetValue((int)typ);
        logEnt.Attributes[AttrNames.ace_beschreibung] = beschreibung.Limit(BESCHREIBUNG_LENGTH);
        logEnt.Attributes[AttrNames.ace_user] = user.Limit(USER_LENGTH);
        // GetExecutingAssembly returns the assembly that contains this writer, not the assembly of
        // the plugin that called it.
        logEnt.Attributes[AttrNames.ace_assembly] = Assembly.GetExecutingAssembly().FullName.Limit(ASSEMBLY_LENGTH);

        // A failure here or in Create falls into the catch below, and the record is silently lost.
        var orgService = _serviceFactory.CreateOrganizationService(null);
        orgService.Create(logEnt);
      }
      catch (Exception)
      {
        // Logging ist dahingehend nicht zu beeinflussen
      }
    }

    /// <summary>
    /// Exception loggen
    /// </summary>
    public void LogEx(Exception ex, string user = null)
    {
      // With a null exception a record is still written, with an empty title and an empty
      // description.
      string titel = String.Empty;
      // This is only an initial capacity, not a cap; the text is cut to BESCHREIBUNG_LENGTH later,
      // in Log.
      StringBuilder beschreibung = new StringBuilder(BESCHREIBUNG_LENGTH);

      if (ex != null)
      {
        // The title uses only the outermost exception, for example "InvalidOperationException: Bad
        // state".
        titel = String.Format("{0}: {1}", ex.GetType().Name, ex.Message);

        Exception scanEx = ex;
        // Walks the InnerException chain from the outermost exception inward; each level adds its
        // type, message and stack trace, any SOAP or organization-fault details, and then a blank
        // separator line.
        while (scanEx != null)
        {
          beschreibung.AppendFormat("{0}: ", scanEx.GetType().Name);
          beschreibung.AppendLine(scanEx.Message);
          beschreibung.AppendLine(scanEx.StackTrace);

          // SoapException Behandlung
          if (scanEx is SoapException)
          {
            SoapException soapEx = (SoapException)scanEx;
            if (soapEx.Detail != null)
            {
              beschreibung.AppendLine();
              beschreibung.AppendLine("SoapException.Detail.InnerXml:");
              beschreibung.AppendLine(soapEx.Detail.InnerXml);
            }
          }
          // FaultException<OrganizationServiceFault> Behandlung
          else if (scanEx is FaultException<OrganizationServiceFault>)
          {
            FaultException<OrganizationServiceFault> faultEx = (FaultException<OrganizationServiceFault>)scanEx;
            beschreibung.AppendLine(String.Format(" Timestamp: {0}", faultEx.Detail.Timestamp));
            beschreibung.AppendLine(String.Format(" Code: {0}", faultEx.Detail.ErrorCode));
            beschreibung.AppendLine(String.Format(" Message: {0}", faultEx.Detail.Message));
            beschreibung.AppendLine(String.Format(" Trace: {0}", faultEx.Detail.TraceText));
            // Only the presence of an inner fault is recorded; its content is not expanded.
            beschreibung.AppendLine(String.Format(" Inner Fault: {0}", (null == faultEx.Detail.InnerFault) ? "No Inner Fault" : "Has Inner Fault"));
          }

          beschreibung.AppendLine();

          scanEx = scanEx.InnerException;
        }
      }

      // Hauptlog
      Log(CRMLog.TypOptions.Error, titel, beschreibung.ToString(), user);
    }

    /// <summary>
    /// LogE, LogW and LogI differ only in the TypOptions value they pass to Log.
    /// </summary>
    public void LogE(string titel, string beschreibung = null, string user = null)
    {
      Log(CRMLog.TypOptions.Error, titel, beschreibung, user);
    }

    public void LogW(string titel, string beschreibung = null, string user = null)
    {
      Log(CRMLog.TypOptions.Warning, titel, beschreibung, user);
    }

    public void LogI(string titel, string beschreibung = null, string user = null)
    {
      Log(CRMLog.TypOptions.Info, titel, beschreibung, user);
    }
  }
}
