/*
 * Logging contract: Log takes an explicit message type, LogEx records an exception, and LogE, LogW
 * and LogI fix the type to error, warning or info.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace ace.Crm.Engine
{
  public interface ILoggingService
  {
    void Log(CRMLog.TypOptions typ, string titel, string beschreibung = null, string user = null);

    void LogEx(Exception ex, string user = null);

    void LogE(string titel, string beschreibung = null, string user = null);

    void LogW(string titel, string beschreibung = null, string user = null);

    void LogI(string titel, string beschreibung = null, string user = null);
  }
}
