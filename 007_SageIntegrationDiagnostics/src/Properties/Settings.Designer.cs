using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Sage.Integration.Diagnostics.Properties
{
  [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));

    public static Settings Default
    {
      get
      {
        return defaultInstance;
      }
    }

    [ApplicationScopedSetting]
    [DebuggerNonUserCode]
    [DefaultSettingValue("True")]
    public bool EnableServer
    {
      get
      {
        return ((bool)(this["EnableServer"]));
      }
    }

    [DebuggerNonUserCode]
    [DefaultSettingValue("True")]
    [ApplicationScopedSetting]
    public bool EnableMessaging
    {
      get
      {
        return ((bool)(this["EnableMessaging"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableAdapter
    {
      get
      {
        return ((bool)(this["EnableAdapter"]));
      }
    }

    [DefaultSettingValue("True")]
    [ApplicationScopedSetting]
    [DebuggerNonUserCode]
    public bool EnableRegistration
    {
      get
      {
        return ((bool)(this["EnableRegistration"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableConversion
    {
      get
      {
        return ((bool)(this["EnableConversion"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableService
    {
      get
      {
        return ((bool)(this["EnableService"]));
      }
    }

    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    public bool EnableInstall
    {
      get
      {
        return ((bool)(this["EnableInstall"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableConsumer
    {
      get
      {
        return ((bool)(this["EnableConsumer"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableSystem
    {
      get
      {
        return ((bool)(this["EnableSystem"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableMessages
    {
      get
      {
        return ((bool)(this["EnableMessages"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableCommon
    {
      get
      {
        return ((bool)(this["EnableCommon"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableMessageQueue
    {
      get
      {
        return ((bool)(this["EnableMessageQueue"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableVerbose
    {
      get
      {
        return ((bool)(this["EnableVerbose"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableGeneral
    {
      get
      {
        return ((bool)(this["EnableGeneral"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableIssue
    {
      get
      {
        return ((bool)(this["EnableIssue"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableDebug
    {
      get
      {
        return ((bool)(this["EnableDebug"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableException
    {
      get
      {
        return ((bool)(this["EnableException"]));
      }
    }

    [ApplicationScopedSetting]
    [DefaultSettingValue("True")]
    [DebuggerNonUserCode]
    public bool EnableWarning
    {
      get
      {
        return ((bool)(this["EnableWarning"]));
      }
    }
  }
}
