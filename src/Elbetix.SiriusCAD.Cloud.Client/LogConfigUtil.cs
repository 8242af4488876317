/*
 * Configures log4net in code. Callers adjust the shared Current instance's directory, backup
 * count, root level and per-logger levels, then call Init. Init shuts down the calling assembly's
 * repository, builds a date-rolling file appender, applies the levels and attaches the appender.
 * Changes made after Init take effect only when Init runs again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Elbetix.SiriusCAD.Cloud.Client {
  public class LogConfigUtil {
    #region Logger Item type
    /// <summary>
    /// One named logger and the level Init assigns to it; a null Level is applied as Off.
    /// </summary>
    public class LoggerItem {
      public LoggerItem(string name, Level level) {
        Name = name;
        Level = level;
      }
      public string Name { get; set; }
      public Level Level { get; set; }
    }
    #endregion

    #region Singlton fabric
    public static readonly LogConfigUtil Current = new LogConfigUtil();
    #endregion

    #region Private fields
    private string _logDir;
    private int _maxSizeRollBackups = 7;
    private Level _rootLevel = Level.Off;

    private readonly List<LoggerItem> _loggers = new List<LoggerItem>();
    #endregion

    #region Constructors
    public LogConfigUtil() {
      // The default directory is a logs folder under the user's Personal folder.
      _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"www.vendor.example", "logs");
    }
    #endregion

    #region Properties
    public string LogDir {
      get { return _logDir; }
      set {
        if (string.IsNullOrEmpty(value)) {
          // A null or empty value falls back to the current directory as it is at the moment of
          // assignment, not at Init.
          _logDir = Environment.CurrentDirectory;
        }
        else {
          _logDir = value;
        }
      }
    }

    public int MaxSizeRollBackups {
      get { return _maxSizeRollBackups; }
      set {
        // Zero and negative values are ignored, so the count stays at its previous value, 7 by
        // default.
        if (value > 0) {
          _maxSizeRollBackups = value;
        }
      }
    }

    public Level RootLevel {
      get { return _rootLevel; }
      // Null is stored as Off, so with defaults every logger without its own entry writes nothing.
      set { _rootLevel = value ?? Level.Off; }
    }

    public List<LoggerItem> Loggers {
      get { return _loggers; }
    }
    #endregion

    #region Public methods
    public void Init() {
      // Uses the repository of the assembly that calls Init, so the call site decides which
      // repository is reset.
      var hierarchy = LogManager.GetRepository(Assembly.GetCallingAssembly()) as Hierarchy;

      hierarchy.Shutdown();

      var appender = new RollingFileAppender();

      appender.Layout = new PatternLayout("%date{HH:mm:ss:fff} %level %logger - %message%newline");
      appender.DatePattern = "'log_'dd-MM-yyyy'.txt'";
      var logFile = _logDir;
      // File is a directory ending in a separator and StaticLogFileName is false, so file names
      // come from DatePattern: a day's file is log_ followed by the day-month-year date and .txt.
      if (!logFile.EndsWith(Path.DirectorySeparatorChar.ToString())) logFile += Path.DirectorySeparatorChar;
      appender.File = logFile;
      appender.AppendToFile = true;
      appender.RollingStyle = RollingFileAppender.RollingMode.Date;
      appender.MaxSizeRollBackups = _maxSizeRollBackups;
      appender.StaticLogFileName = false;
      appender.Threshold = Level.All;
      appender.ActivateOptions();

      //root configiguration
      var rootLogger = hierarchy.Root;
      rootLogger.Additivity = true;
      rootLogger.Level = _rootLevel;

      // Items with a null or empty name are skipped. Every other item gets its own level, or Off
      // if that level is null.
      foreach (var item in _loggers) {
        if (string.IsNullOrEmpty(item.Name)) {
          continue;
        }
        var logger = hierarchy.GetLogger(item.Name) as Logger;
        logger.Additivity = true;
        logger.Level = item.Level ?? Level.Off;
      }
      BasicConfigurator.Configure(hierarchy, appender);
    }
    #endregion
  }
}
